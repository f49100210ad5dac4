using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using PeltaRio.Core;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;
using PeltaRio.ServicesModule;
using PeltaRio.StorageModule;
using Xunit;

namespace PeltaRio.Tests
{
    public class StorageTests
    {
        private readonly Repository _repo = TestApp.Shared.Repository;

        [Fact]
        public async Task SettingsAreSavedAndReadBackWhole()
        {
            var settings = await _repo.GetSettingsAsync();
            settings.OA_T = "72157720800000000-0123456789abcdef0123456789abcdef0123456789abc";
            settings.FullName = "Test User";
            settings.SystemState = SystemStates.OnboardingCompleted;
            var pausedUntil = new DateTime(2030, 5, 6, 7, 8, 9, DateTimeKind.Local);
            settings.PausedUntil = pausedUntil;
            await _repo.PutSettingsAsync(settings);
            await _repo.PutSettingAsync("USAGE_INFO", "first");
            await _repo.PutSettingAsync("USAGE_INFO", "second");

            var read = await _repo.GetSettingsAsync();

            Assert.Equal(63, read.OA_T.Length);
            Assert.Equal(settings.OA_T, read.OA_T);
            Assert.Equal("Test User", read.FullNameOrUserName);
            Assert.Equal(SystemStates.OnboardingCompleted, read.SystemState);
            Assert.Equal(pausedUntil, read.PausedUntil);
            Assert.Equal("second", await _repo.GetSettingAsync("USAGE_INFO"));
            Assert.Equal("fallback", await _repo.GetSettingAsync("NOT_STORED", "fallback"));

            await _repo.ClearSettingsAsync(read);
            Assert.Equal(SystemStates.New, (await _repo.GetSettingsAsync()).SystemState);
        }

        [Fact]
        public async Task TopLevelAndIgnoredFoldersAreAddedAndRemoved()
        {
            var path = TestApp.NewFolder("Photos");
            var sub = Path.Combine(path, "Private");
            var topLevel = await _repo.AddTopLevelFolderAsync("Photos", "/", path);
            var ignored = await _repo.AddIgnoreFolderAsync(topLevel.TopLevelFolderId, "/", sub);

            Assert.Contains(await _repo.GetTopLevelFoldersAsync(), f => f.TopLevelFolderId == topLevel.TopLevelFolderId && f.Name == "Photos");
            Assert.True(await _repo.IsTopLevelFolder("/", path));
            Assert.True(await _repo.IsDirectoryIgnored("/", Path.Combine(sub, "2020")));
            Assert.False(await _repo.IsDirectoryIgnored("/", Path.Combine(path, "2020")));

            await _repo.RemoveIgnoredFolderAsync(ignored);
            Assert.DoesNotContain(await _repo.GetIgnoreFoldersAsync(), f => f.Path == sub);

            await _repo.RemoveTopLevelFolderAsync(topLevel.TopLevelFolderId, true);
            Assert.DoesNotContain(await _repo.GetTopLevelFoldersAsync(), f => f.TopLevelFolderId == topLevel.TopLevelFolderId);
        }

        public static UploadrFile NewFile(string fullPath, Guid hash, long? folderId = null)
        {
            return new UploadrFile
            {
                FullPath = fullPath,
                Name = Path.GetFileName(fullPath),
                DriveSerialNumber = "/",
                FolderId = folderId,
                SampleHash = hash,
                Status = Common.FileStates.Ready,
                DateTaken = new DateTime(2015, 6, 1, 14, 30, 0),
                CreateDate = DateTime.Now,
                ModDate = DateTime.Now
            };
        }

        [Fact]
        public async Task FilesAddedThroughTheWriteCacheAreFoundAgain()
        {
            var path = Path.Combine(TestApp.NewFolder("Cache"), "a.jpg");
            var hash = Guid.NewGuid();
            await _repo.AddFileToWriteCacheAsync(NewFile(path, hash));

            await _repo.RefreshScanCache();
            Assert.False(await _repo.FileExistsAsync("/", path));

            await _repo.FlushFileStorageCache();
            await _repo.RefreshScanCache();
            Assert.True(await _repo.FileExistsAsync("/", path));

            var stored = (await _repo.GetMatchingFilesAsync(NewFile(path, hash))).Single();
            Assert.Equal(path, stored.FullPath);
            Assert.Equal(hash, stored.SampleHash);
            Assert.Equal(new DateTime(2015, 6, 1, 14, 30, 0), stored.DateTaken);
            Assert.Equal(path, (await _repo.GetFileAsync(stored.FileId)).FullPath);
        }

        [Fact]
        public async Task ScanQueueHandsOutEachQueuedPathOnce()
        {
            var path = TestApp.NewFolder("Queued");
            await _repo.AddScanQueueAsync(path, true);
            await _repo.AddScanQueueAsync(path, true);

            var item = await _repo.GetNextFromScanQueueAsync();
            Assert.Equal(path, item.Path);
            Assert.True(item.IsDirectory.IsTrue());
            Assert.True(item.IsDeleted.IsFalse());

            item.Status = Common.ScanQueueStates.Processed;
            await _repo.UpdateScanQueue(item);
            Assert.Null(await _repo.GetNextFromScanQueueAsync());
            Assert.Contains(await _repo.GetScanQueueCountsAsync(), c => c.FileStatus == Common.ScanQueueStates.Processed);
        }

        [Fact]
        public async Task UploadTicketIsAddedAndClosed()
        {
            var file = NewFile(Path.Combine(TestApp.NewFolder("Ticket"), "t.jpg"), Guid.NewGuid());
            file.FileId = 4242;
            var ticket = await _repo.AddDranorelUpoadTicketAsync(file);
            Assert.Contains(await _repo.GetOpenTicketsAsync(), t => t.DranorelTicketId == ticket.DranorelTicketId && t.Status == "New");

            ticket.Ticket = "abc-1";
            ticket.Status = Common.TicketStates.Uploaded;
            await _repo.UpdateDranorelTicketAsync(ticket);
            Assert.Contains(await _repo.GetOpenTicketsAsync(), t => t.Ticket == "abc-1" && t.FileId == 4242);

            ticket.Status = Common.TicketStates.Completed;
            await _repo.UpdateDranorelTicketAsync(ticket);
            Assert.DoesNotContain(await _repo.GetOpenTicketsAsync(), t => t.DranorelTicketId == ticket.DranorelTicketId);
        }

        [Fact]
        public async Task LogEntriesAndExceptionsAreStoredAndRead()
        {
            var logger = new Logger(_repo);
            var marker = Guid.NewGuid().ToString();
            await logger.AddEntryAsync(LogEntry.LogLevel.Info, "entry " + marker, "details");
            await logger.AddEntryAsync(LogEntry.LogLevel.Debug, "debug " + marker);
            await logger.AddExceptionAsync("Area", new InvalidOperationException("boom " + marker));

            var entries = await logger.GetLogEntriesAsync(LogEntry.LogLevel.Info);
            Assert.Contains(entries, e => e.Message == "entry " + marker && e.Level == LogEntry.LogLevel.Normal);
            Assert.DoesNotContain(entries, e => e.Message == "debug " + marker);
            Assert.Contains(await logger.GetExceptionsAsync(), e => e.Area == "Area" && e.Message == "boom " + marker);
        }
    }
}
