/*
 * Exercises folder onboarding, scanning, checksums and the file watcher against real folders on
 * disk. Each test builds its own app with TestApp.NewAsync and its own folder with
 * TestApp.NewFolder. Onboarding tests go through the folder picker commands and then read counts
 * and statuses off the scan tree nodes. Scan and checksum tests register a top level folder in the
 * repository first, hand its tree node to FileServices.Scan, and read the stored file rows back.
 * The watcher test starts watching a registered folder and polls with TestApp.Eventually, because
 * the watcher reacts to disk changes in the background.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PeltaRio.Core;
using PeltaRio.Core.Models;
using PeltaRio.Core.Services;
using Xunit;

namespace PeltaRio.Tests
{
    public class FileModuleTests
    {
        /// <summary>
        /// The picker is shown before the add command is sent. The returned node is then looked up
        /// in the scan tree by the same path string the command used.
        /// </summary>
        private static async Task<TreeFolder> OnboardingFolder(App app, string path)
        {
            app.Onboarding.ShowFolderPicker();
            await app.FolderPickerCommand("add " + path);
            return app.ScanTree.FindNode(path);
        }

        [Fact]
        public async Task OnboardingTreeListsAPickedFolderWithItsPhotos()
        {
            var app = await TestApp.NewAsync();
            var path = TestApp.NewFolder("Holiday");
            TestApp.Jpeg(path, "a.jpg", 1);
            TestApp.Png(path, "b.png", 2);
            // A text file sits beside the two images, so a count of 2 shows that only picture
            // files are counted.
            File.WriteAllText(Path.Combine(path, "notes.txt"), "not a photo");

            var node = await OnboardingFolder(app, path);

            Assert.Equal(2, node.PictureCount);
            Assert.Equal("2 Pictures", node.Description);
            // Adding the same name and path a second time returns false, so a folder picked once
            // cannot be added again.
            Assert.False(app.Onboarding.AddNewFolder("Holiday", path));
        }

        [Fact]
        public async Task PickedFolderIsSavedWithoutItsExcludedSubfolder()
        {
            var app = await TestApp.NewAsync();
            var path = TestApp.NewFolder("Trips");
            var sub = Path.Combine(path, "Rome");
            Directory.CreateDirectory(sub);
            TestApp.Jpeg(path, "a.jpg", 1);
            TestApp.Jpeg(sub, "b.jpg", 2);
            TestApp.Jpeg(sub, "c.jpg", 3);
            // The tree is checked before the exclusion: the root counts 3 pictures, its own a.jpg
            // plus the subfolder's two.
            var root = await OnboardingFolder(app, path);
            var child = app.ScanTree.FindNode(sub);
            Assert.Same(root, child.Parent);
            Assert.Equal(3, root.PictureCount);

            // After the exclusion is saved, the root count drops from 3 to 1, leaving only a.jpg,
            // and the subfolder node is marked Ignored with the not-selected description.
            await app.FolderPickerCommand("exclude " + sub);
            await app.Onboarding.SaveTopLevelFolders();

            Assert.Equal(1, root.PictureCount);
            Assert.Equal(TreeFolder.NodeStatus.Ignored, child.Status);
            Assert.Equal(Resources.Common_NotSelectdForUpload, child.Description);
            // Folder records are keyed by drive serial number together with path, so both lookups
            // below need the serial of the picked folder.
            var drive = DriveSerialNumber.Instance.GetSerialNumber(path);
            Assert.True(await app.Repository.IsTopLevelFolder(drive, path));
            Assert.Contains(await app.Repository.GetIgnoreFoldersAsync(), f => f.Path == sub && f.DriveSerialNumber == drive);
        }

        [Fact]
        public async Task ScanStoresEachPhotoWithItsChecksumAndDateTaken()
        {
            var app = await TestApp.NewAsync();
            var path = TestApp.NewFolder("Scanned");
            var jpeg = TestApp.Jpeg(path, "a.jpg", 11);
            var png = TestApp.Png(path, "b.png", 12);
            // This four-byte file is stored with a "File To Small" error status and is not
            // counted, so three files give a FoundCount of 2.
            File.WriteAllBytes(Path.Combine(path, "tiny.jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            var drive = DriveSerialNumber.Instance.GetSerialNumber(path);
            // The folder is registered in the repository before its tree node is made, because
            // AddTopLevelParent takes the new TopLevelFolderId.
            var topLevel = await app.Repository.AddTopLevelFolderAsync("Scanned", drive, path);
            var node = await app.ScanTree.AddTopLevelParent("Scanned", path, topLevel.TopLevelFolderId);

            // A photo another program holds open for reading is still read.
            using (File.Open(jpeg, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var scan = app.NotificationManager.Begin(ScanType.InitialScan, 0))
            {
                await app.FileServices.Scan(node, scan);
                Assert.Equal(2, scan.FoundCount);
            }

            var files = await app.Repository.GetFilesAsync(drive, path);
            var jpegFile = files.Single(f => f.FullPath == jpeg);
            Assert.Equal(Common.FileStates.Ready, jpegFile.Status);
            Assert.NotNull(jpegFile.SampleHash);
            // The JPEG's DateTaken matches the fixed time its helper writes. The PNG's DateTaken
            // equals the file's last write time, compared at whole-second precision through the
            // sortable s format.
            Assert.Equal(new DateTime(2015, 6, 1, 14, 30, 0), jpegFile.DateTaken);
            Assert.Equal(File.GetLastWriteTime(png).ToString("s"), files.Single(f => f.FullPath == png).DateTaken.Value.ToString("s"));
            Assert.StartsWith("Error: File To Small", files.Single(f => f.Name == "tiny.jpg").Status);
            // The scan also leaves a folder record for the scanned path under the same drive
            // serial number.
            Assert.Equal(drive, (await app.Repository.GetUploadrFolder(drive, path)).DriveSerialNumber);
        }

        [Fact]
        public async Task JpegChecksumCoversOnlyTheImageData()
        {
            var app = await TestApp.NewAsync();
            var path = TestApp.NewFolder("Copies");
            var original = new UploadrFile { FullPath = TestApp.Jpeg(path, "a.jpg", 21) };
            // b.jpg shares seed 21 with a.jpg but carries another date value and 40 trailing
            // bytes. Equal SampleHash values show that these differences do not reach the JPEG
            // checksum, while c.jpg with seed 22 hashes differently.
            var edited = new UploadrFile { FullPath = TestApp.Jpeg(path, "b.jpg", 21, "2016:01:02 03:04:05", trailing: 40) };
            var other = new UploadrFile { FullPath = TestApp.Jpeg(path, "c.jpg", 22) };
            // The Hasher is built directly from a JPEGServices instance and the app logger, not
            // taken from the app.
            var hasher = new PeltaRio.FileModule.Hasher(new PeltaRio.MiscModule.JPEGServices(), app.Logger);

            var png = new UploadrFile { FullPath = TestApp.Png(path, "d.png", 23) };

            // Files another program holds open for reading are still hashed.
            using (File.Open(original.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (File.Open(png.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                hasher.CalculateChecksumJPEG(original);
                // The PNG goes through the general CalculateChecksum; the JPEGs go through
                // CalculateChecksumJPEG.
                hasher.CalculateChecksum(png);
            }
            hasher.CalculateChecksumJPEG(edited);
            hasher.CalculateChecksumJPEG(other);

            // Ready status on both held-open files shows that an open read share did not make
            // hashing fail.
            Assert.Equal(Common.FileStates.Ready, original.Status);
            Assert.Equal(Common.FileStates.Ready, png.Status);
            Assert.Equal(original.SampleHash, edited.SampleHash);
            Assert.NotEqual(original.SampleHash, other.SampleHash);
        }

        [Fact]
        public async Task WatchedFolderQueuesNewAndDeletedPhotosForTheEngine()
        {
            var app = await TestApp.NewAsync();
            // The passes the watcher starts only take in the changes; this app is not signed in.
            app.Settings.PausedUntil = DateTime.MaxValue;
            var path = TestApp.NewFolder("Watched");
            Directory.CreateDirectory(Path.Combine(path, "Trip"));
            Directory.CreateDirectory(Path.Combine(path, "Trip2"));
            var drive = DriveSerialNumber.Instance.GetSerialNumber(path);
            var topLevel = await app.Repository.AddTopLevelFolderAsync("Watched", drive, path);
            // After InitPreferences the scan tree already holds the registered folder, so the
            // lookup succeeds without a scan.
            await TestApp.InitPreferences(app);
            Assert.NotNull(app.ScanTree.FindNode(path));
            app.FileWatcher.StartWatching(topLevel);

            var photo = TestApp.Jpeg(path, "new.jpg", 31);
            // Eventually polls the condition. Either the existence check or a listing of the
            // folder's rows counts as seen, and ?. with == true treats a null listing as not yet
            // seen.
            Assert.True(await TestApp.Eventually(async () => await app.Repository.FileExistsAsync(drive, photo) || (await app.Repository.GetFilesAsync(drive, path))?.Any(f => f.FullPath == photo) == true));

            File.Delete(photo);
            // All over an empty list is true, so a folder with no rows left also passes once the
            // deleted photo's row is gone.
            Assert.True(await TestApp.Eventually(async () => (await app.Repository.GetFilesAsync(drive, path)).All(f => f.FullPath != photo)));

            // A renamed folder takes its new path; a sibling whose name begins the same keeps its own.
            Directory.Move(Path.Combine(path, "Trip"), Path.Combine(path, "Holiday"));
            // The lookup is wrapped in Task.FromResult because Eventually takes an asynchronous
            // condition.
            Assert.True(await TestApp.Eventually(() => Task.FromResult(app.ScanTree.FindNode(Path.Combine(path, "Holiday")) != null)));
            Assert.NotNull(app.ScanTree.FindNode(Path.Combine(path, "Trip2")));
            app.FileWatcher.Stop();
        }
    }
}
