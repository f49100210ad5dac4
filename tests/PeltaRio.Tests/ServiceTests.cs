/*
 * Runs sign-in, signed API calls, upload passes and duplicate detection against a local HTTP
 * service started by TestService.Start. SignIn drives the OAuth steps in order, and ScannedFolder
 * registers, builds and scans a one-photo folder. In the upload tests, InitPreferences comes after
 * scanning and before RunEngineAsync. The tests then check stored file statuses, open tickets, and
 * the albums and photo counts the service reports. A photo's seed decides its content, so equal
 * seeds make identical files, which the duplicate tests rely on.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using PeltaRio.Core;
using PeltaRio.Core.Models;
using PeltaRio.Core.Services;
using PeltaRio.Core.Storage;
using PeltaRio.StorageModule;
using Xunit;

namespace PeltaRio.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Signs the app in through the stand-in: request token, the authorize redirect, the
        /// callback address and the access token; settings start a stand-in of their own.
        /// </summary>
        public static async Task<bool> SignIn(App app, string settings = "")
        {
            TestService.Start(settings);
            // A false from any step ends sign-in. The request token must be obtained before
            // GenerateAuthURI can build the authorize address.
            if (!await app.OAuth.GetRequestTokenAsync())
                return false;
            // Redirects are not followed, so the authorize response's Location header, which is
            // the callback address, can be read and handed to HandleAuthURL.
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var redirect = await client.GetAsync(app.OAuth.GenerateAuthURI());
                // The && keeps GetAccessTokenAsync from running when HandleAuthURL rejects the
                // callback.
                return app.OAuth.HandleAuthURL(redirect.Headers.Location.ToString()) && await app.OAuth.GetAccessTokenAsync();
            }
        }

        [Fact]
        public async Task SignInStoresTheUser()
        {
            var app = await TestApp.NewAsync();

            Assert.True(await SignIn(app));

            var stored = await app.Repository.GetSettingsAsync();
            Assert.Equal("peltario", stored.UserName);
            Assert.Equal("PeltaRio User", stored.FullNameOrUserName);
            Assert.Equal(app.Settings.OAuthToken, stored.OAuthToken);
            Assert.Equal(SystemStates.Authenticated, stored.SystemState);
        }

        [Fact]
        public async Task RefusedSignatureFailsSignIn()
        {
            var app = await TestApp.NewAsync();
            ((Settings)app.Settings).ConsumerSecret = "not the consumer secret";

            Assert.False(await SignIn(app));
            Assert.Contains(await app.Logger.GetLogEntriesAsync(LogEntry.LogLevel.Error), e => e.Message == "Non success code in GetRequestTokenAsync");
        }

        [Fact]
        public async Task WronglySignedCallIsRefused()
        {
            var app = await TestApp.NewAsync();
            Assert.True(await SignIn(app));
            // Changing only the token secret after sign-in leaves the app signed in but breaks
            // later signed calls. The refusal comes back as stat "fail" with no person, rather
            // than as an exception.
            app.Settings.OAuthTokenSecret = "not the token secret";

            var info = await app.People.GetUserInfoAsync();

            Assert.Equal("fail", info.stat);
            Assert.Null(info.person);
        }

        /// <summary>
        /// A top level folder with one photo, scanned as the program scans it.
        /// </summary>
        public static async Task<string> ScannedFolder(App app, string name, int seed)
        {
            var path = TestApp.NewFolder(name);
            var photo = TestApp.Jpeg(path, "photo.jpg", seed);
            // The folder is registered before its tree node is made, because AddTopLevelParent
            // takes its TopLevelFolderId.
            var topLevel = await app.Repository.AddTopLevelFolderAsync(name, DriveSerialNumber.Instance.GetSerialNumber(path), path);
            var node = await app.ScanTree.AddTopLevelParent(name, path, topLevel.TopLevelFolderId);
            // The scan runs inside a notification scope opened as a user-added folder scan, and
            // disposing the scope ends it.
            using (var scan = app.NotificationManager.Begin(ScanType.UserAddedNewFolder, 0))
                await app.FileServices.Scan(node, scan);
            return photo;
        }

        private static async Task<UploadrFile> StoredFile(App app, string photo)
        {
            var folder = Path.GetDirectoryName(photo);
            // Single fails the test unless the folder holds exactly one stored file, which
            // ScannedFolder's one photo provides.
            return (await app.Repository.GetFilesAsync(DriveSerialNumber.Instance.GetSerialNumber(folder), folder)).Single();
        }

        [Fact]
        public async Task ScannedPhotoIsUploadedIntoAnAlbumNamedAfterItsFolder()
        {
            var app = await TestApp.NewAsync();
            Assert.True(await SignIn(app));
            // A random six-character suffix keeps this album title distinct from titles already on
            // the service.
            var name = "Album" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var photo = await ScannedFolder(app, name, 41);
            await TestApp.InitPreferences(app);

            await app.RunEngineAsync();

            var file = await StoredFile(app, photo);
            Assert.Equal(Common.FileStates.Uploaded, file.Status);
            Assert.NotNull(file.DranorelPhotoId);
            // After the pass, the uploaded file has no open ticket left.
            Assert.DoesNotContain(await app.Repository.GetOpenTicketsAsync(), t => t.FileId == file.FileId);
            var album = (await app.PhotoSets.GetAllAlbums()).Single(a => a.title._content == name);
            var listed = await app.PhotoSets.GetPhotoListForSetAsync(album.id, 1);
            // The stored photo id is compared as a string because the set listing holds ids as
            // strings.
            Assert.Contains(listed.photoset.photo, p => p.id == file.DranorelPhotoId.ToString());
        }

        [Fact]
        public async Task FoldersOfTheSameNameGetAlbumsOfTheirOwn()
        {
            var app = await TestApp.NewAsync();
            Assert.True(await SignIn(app));
            var name = "Same" + Guid.NewGuid().ToString("N").Substring(0, 6);
            await ScannedFolder(app, name, 81);
            await TestApp.InitPreferences(app);
            await app.RunEngineAsync();

            // A second folder with the same name but a different photo gets its own album, titled
            // with " (1)" appended, for example "Same1a2b3c (1)".
            var second = await ScannedFolder(app, name, 82);
            await app.RunEngineAsync();

            var file = await StoredFile(app, second);
            Assert.Equal(Common.FileStates.Uploaded, file.Status);
            var album = (await app.PhotoSets.GetAllAlbums()).Single(a => a.title._content == name + " (1)");
            Assert.Contains((await app.PhotoSets.GetPhotoListForSetAsync(album.id, 1)).photoset.photo, p => p.id == file.DranorelPhotoId.ToString());
        }

        [Fact]
        public async Task UploadPastTheQuotaEndsThePass()
        {
            var output = new StringWriter();
            var app = await TestApp.NewAsync(output);
            // The service starts with a quota of 10000, so the account fills before all three
            // photos are sent.
            Assert.True(await SignIn(app, "--Quota 10000"));
            var photos = new[] { await ScannedFolder(app, "FullA", 91), await ScannedFolder(app, "FullB", 92), await ScannedFolder(app, "FullC", 93) };
            await TestApp.InitPreferences(app);

            await app.RunEngineAsync();

            // One refusal stops the pass: the photos it did not try stay ready.
            Assert.Single(output.ToString().Split('\n'), line => line.StartsWith("The account is full"));
            // Result blocks on the asynchronous lookup because Contains takes a plain predicate.
            Assert.Contains(photos, photo => StoredFile(app, photo).Result.Status == Common.FileStates.Ready);
            // Even after the refusal, the tooltip status ends on Done.
            Assert.Equal(Resources.Common_Done, app.ToolTip.CurrentStatus);
        }

        [Fact]
        public async Task CopyOfAnUploadedPhotoIsNotSentAgain()
        {
            var app = await TestApp.NewAsync();
            Assert.True(await SignIn(app));
            await ScannedFolder(app, "First", 51);
            await TestApp.InitPreferences(app);
            await app.RunEngineAsync();
            // The account's photo count is taken before the copy is scanned. An unchanged count
            // after the second pass shows that nothing new was sent.
            var count = (await app.People.GetUserInfoAsync()).person.photos.count._content;

            // Seed 51 again makes an identical photo in another folder, and the scan marks it
            // PreviouslyUploaded before any pass runs.
            var copy = await ScannedFolder(app, "Second", 51);
            Assert.Equal(Common.FileStates.PreviouslyUploaded, (await StoredFile(app, copy)).Status);
            await app.RunEngineAsync();

            Assert.Equal(count, (await app.People.GetUserInfoAsync()).person.photos.count._content);
            Assert.Equal(Common.FileStates.PreviouslyUploaded, (await StoredFile(app, copy)).Status);
        }

        [Fact]
        public async Task PhotoTheServiceAlreadyHoldsIsMarkedPreviouslyUploaded()
        {
            var app = await TestApp.NewAsync();
            Assert.True(await SignIn(app));
            var photo = await ScannedFolder(app, "Held", 61);
            await TestApp.InitPreferences(app);
            await app.RunEngineAsync();

            // Without its local record, as on a new computer, only the service's checksums know it.
            await app.Repository.DeleteFileAsync(await StoredFile(app, photo));
            // The update must succeed before the rescan, because the scan of "Again" matches the
            // photo only against the checksums it brings in.
            Assert.True(await app.Dedup.UpdateChecksumsAsync(true));
            var again = await ScannedFolder(app, "Again", 61);

            Assert.Equal(Common.FileStates.PreviouslyUploaded, (await StoredFile(app, again)).Status);
        }
    }
}
