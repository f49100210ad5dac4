/*
 * Checks the shared test app's repository directly. Settings are written with PutSettingsAsync and
 * read back whole, and a single named setting is overwritten by a later put. The scan queue hands
 * out pending paths in the order they were queued, moving to the next only once the current one is
 * marked processed. Both tests use TestApp.Shared, so they read and write the same store.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PeltaRio.Core;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;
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
            // This 63-character token lets the length check show that a long value is stored and
            // read back whole.
            settings.OAuthToken = "72157720800000000-0123456789abcdef0123456789abcdef0123456789abc";
            settings.FullName = "Test User";
            settings.SystemState = SystemStates.OnboardingCompleted;
            var pausedUntil = new DateTime(2030, 5, 6, 7, 8, 9, DateTimeKind.Local);
            settings.PausedUntil = pausedUntil;
            await _repo.PutSettingsAsync(settings);
            await _repo.PutSettingAsync("USAGE_INFO", "first");
            // A second put to the same key replaces the first, so the read gives "second".
            await _repo.PutSettingAsync("USAGE_INFO", "second");

            var read = await _repo.GetSettingsAsync();

            Assert.Equal(63, read.OAuthToken.Length);
            Assert.Equal(settings.OAuthToken, read.OAuthToken);
            Assert.Equal("Test User", read.FullNameOrUserName);
            Assert.Equal(SystemStates.OnboardingCompleted, read.SystemState);
            Assert.Equal(pausedUntil, read.PausedUntil);
            Assert.Equal("second", await _repo.GetSettingAsync("USAGE_INFO"));
            // A key that was never stored gives the default that is passed in.
            Assert.Equal("fallback", await _repo.GetSettingAsync("NOT_STORED", "fallback"));

            // Clearing the settings resets SystemState to New.
            await _repo.ClearSettingsAsync(read);
            Assert.Equal(SystemStates.New, (await _repo.GetSettingsAsync()).SystemState);
        }

        [Fact]
        public async Task ScanQueueHandsOutEachQueuedPathOnce()
        {
            var path = TestApp.NewFolder("Queued");
            var queued = await _repo.AddScanQueueAsync(path, true);
            await _repo.AddScanQueueAsync(path + "2", true);
            // A path already waiting hands back its own row.
            Assert.Equal(queued.ScanQueueId, (await _repo.AddScanQueueAsync(path, true)).ScanQueueId);

            // The first path queued is handed out first, with its directory flag set and its
            // deleted flag clear.
            var item = await _repo.GetNextFromScanQueueAsync();
            Assert.Equal(path, item.Path);
            Assert.Equal(queued.ScanQueueId, item.ScanQueueId);
            Assert.True(item.IsDirectory.IsTrue());
            Assert.True(item.IsDeleted.IsFalse());

            // The queue moves to the next path only after the current item is marked Processed and
            // updated. Once both items are processed, the next call returns null.
            item.Status = Common.ScanQueueStates.Processed;
            await _repo.UpdateScanQueue(item);
            var second = await _repo.GetNextFromScanQueueAsync();
            Assert.Equal(path + "2", second.Path);
            second.Status = Common.ScanQueueStates.Processed;
            await _repo.UpdateScanQueue(second);
            Assert.Null(await _repo.GetNextFromScanQueueAsync());
            // The status counts then include a Processed group.
            Assert.Contains(await _repo.GetScanQueueCountsAsync(), c => c.FileStatus == Common.ScanQueueStates.Processed);
        }
    }
}
