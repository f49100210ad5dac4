/*
 * Runs the program as a separate process for a full first run, and drives signed-in apps through
 * their console commands for folders, uploads, account usage, recent uploads, logs and
 * diagnostics. SignedIn builds the common starting point with uploads paused through PausedUntil.
 * A test sets PausedUntil to DateTime.MinValue before the upload command when it needs photos
 * sent. Status reads one stored file's status by path. The last two tests check what drive serial
 * numbers and registry calls give when there is no Windows data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using PeltaRio.Core;
using PeltaRio.Core.Models;
using PeltaRio.Core.Services;
using Xunit;

namespace PeltaRio.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task FirstRunSignsInPicksAFolderAndUploadsIt()
        {
            var url = TestService.Start();
            var folder = TestApp.NewFolder("Garden");
            var photo = TestApp.Jpeg(folder, "rose.jpg", 71);
            // The built program is run with dotnet from the test output directory. Standard input
            // and output are redirected so the test can read its prompts and type answers.
            var start = new ProcessStartInfo("dotnet", "PeltaRio.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            // XDG_DATA_HOME gives the program a fresh data folder under TestApp.Root, and the
            // service URL variable points it at the service started above.
            start.Environment["XDG_DATA_HOME"] = Path.Combine(TestApp.Root, "first-run");
            start.Environment["DRANOREL_SERVICE_URL"] = url;

            using (var program = Process.Start(start))
            using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var output = new StringBuilder();
                string line;
                // Output is read line by line until the authorize address appears. If the program
                // ends first, line is null and the assert below fails.
                while ((line = await program.StandardOutput.ReadLineAsync()) != null && !line.StartsWith(url + "/services/oauth/authorize"))
                    output.AppendLine(line);
                Assert.NotNull(line);
                // The authorize address is requested without following redirects, so Location
                // carries the callback address the program waits for.
                var callback = (await browser.GetAsync(line)).Headers.Location;
                // The callback is typed first, then the commands in order: add the folder, finish
                // onboarding, upload, show recent uploads and quit. Closing standard input ends
                // the input.
                program.StandardInput.Write(callback + "\nadd " + folder + "\ndone\nupload\nrecent\nquit\n");
                program.StandardInput.Close();
                output.Append(await program.StandardOutput.ReadToEndAsync());
                // The wait is bounded at 60000 ms, so a program that never exits fails the test
                // instead of stalling it.
                Assert.True(program.WaitForExit(60000));

                var text = output.ToString();
                Assert.Contains(Resources.Onboarding_IntersitialAd1, text);
                Assert.Contains(Resources.Complete_Thanks, text);
                Assert.Contains(Resources.Common_Done + " " + photo, text);
                Assert.Contains(Resources.ToolTip_RecentUploads, text);
                // The recent list prints each uploaded path after two spaces.
                Assert.Contains("  " + photo, text);
                Assert.Equal(0, program.ExitCode);
            }
        }

        /// <summary>
        /// A signed-in app with a top level folder holding a photo and a subfolder with another.
        /// Its uploads are paused, so passes started by its commands upload nothing until a test
        /// says so.
        /// </summary>
        private static async Task<(App app, string path, string sub, StringWriter output)> SignedIn(string name)
        {
            var output = new StringWriter();
            var app = await TestApp.NewAsync(output);
            Assert.True(await ServiceTests.SignIn(app));
            await TestApp.InitPreferences(app);
            app.Settings.PausedUntil = DateTime.MaxValue;
            var path = TestApp.NewFolder(name);
            var sub = Path.Combine(path, "Inner");
            Directory.CreateDirectory(sub);
            // Seeds come from the folder name's hash code, plus one for the inner photo, so the
            // test's two photos get different seeds.
            TestApp.Jpeg(path, "top.jpg", name.GetHashCode());
            TestApp.Jpeg(sub, "inner.jpg", name.GetHashCode() + 1);
            await app.SignedInCommand("add " + path);
            return (app, path, sub, output);
        }

        private static async Task<string> Status(App app, string path)
        {
            var folder = Path.GetDirectoryName(path);
            var files = await app.Repository.GetFilesAsync(DriveSerialNumber.Instance.GetSerialNumber(folder), folder);
            // The ?. operators give null both when the folder has no rows and when no row matches
            // the path. SingleOrDefault throws if the path matches more than one row.
            return files?.SingleOrDefault(f => f.FullPath == path)?.Status;
        }

        [Fact]
        public async Task FoldersAreAddedIgnoredIncludedAndRemoved()
        {
            var (app, path, sub, output) = await SignedIn("Managed");
            var inner = Path.Combine(sub, "inner.jpg");
            Assert.True(await app.Repository.IsTopLevelFolder(DriveSerialNumber.Instance.GetSerialNumber(path), path));
            Assert.NotNull(await Status(app, inner));

            await app.SignedInCommand("ignore " + sub);
            Assert.True(await app.Repository.IsDirectoryIgnored(DriveSerialNumber.Instance.GetSerialNumber(sub), sub));
            // Ignoring a folder also covers a path beneath it, such as its 2020 child. A path of
            // that name under the parent is not covered.
            Assert.True(await app.Repository.IsDirectoryIgnored(DriveSerialNumber.Instance.GetSerialNumber(sub), Path.Combine(sub, "2020")));
            Assert.False(await app.Repository.IsDirectoryIgnored(DriveSerialNumber.Instance.GetSerialNumber(sub), Path.Combine(path, "2020")));
            Assert.Equal(TreeFolder.NodeStatus.Ignored, app.ScanTree.FindNode(sub).Status);

            await app.SignedInCommand("include " + sub);
            Assert.False(await app.Repository.IsDirectoryIgnored(DriveSerialNumber.Instance.GetSerialNumber(sub), sub));
            // After include, the inner photo's status is no longer Ignored.
            Assert.NotEqual(Common.FileStates.Ignored, await Status(app, inner));

            // Including a folder again includes the subfolders ignored under it, as it does their photos.
            await app.SignedInCommand("ignore " + sub);
            await app.SignedInCommand("ignore " + path);
            await app.SignedInCommand("include " + path);
            Assert.False(await app.Repository.IsDirectoryIgnored(DriveSerialNumber.Instance.GetSerialNumber(sub), sub));
            // The inner photo is back to Ready, not merely out of Ignored.
            Assert.Equal(Common.FileStates.Ready, await Status(app, inner));

            // remove accepts only a top level folder. For the subfolder it prints a message; for
            // the top folder the checks below find no record, no file row and no tree node.
            await app.SignedInCommand("remove " + sub);
            Assert.Contains("Only a top level folder can be removed", output.ToString());
            await app.SignedInCommand("remove " + path);
            Assert.False(await app.Repository.IsTopLevelFolder(DriveSerialNumber.Instance.GetSerialNumber(path), path));
            Assert.Null(await Status(app, inner));
            Assert.Null(app.ScanTree.FindNode(path));
            // A path that does not exist is refused with a message instead of being added.
            await app.SignedInCommand("add " + Path.Combine(path, "missing"));
            Assert.Contains("No folder to upload at", output.ToString());
        }

        [Fact]
        public async Task IgnoredFolderIsNotUploaded()
        {
            var (app, path, sub, output) = await SignedIn("Private");
            await app.SignedInCommand("ignore " + sub);

            // Unpausing before upload lets this pass send photos. The ignored inner photo stays
            // Ignored while the top photo becomes Uploaded.
            app.Settings.PausedUntil = DateTime.MinValue;
            await app.SignedInCommand("upload");

            Assert.Equal(Common.FileStates.Ignored, await Status(app, Path.Combine(sub, "inner.jpg")));
            Assert.Equal(Common.FileStates.Uploaded, await Status(app, Path.Combine(path, "top.jpg")));
        }

        [Fact]
        public async Task AccountShowsTheUsage()
        {
            var (app, path, sub, output) = await SignedIn("Usage");
            app.Settings.PausedUntil = DateTime.MinValue;
            await app.SignedInCommand("upload");

            await app.SignedInCommand("account");

            // The message is a nonzero photo count, the photos word, and the space used out of
            // 1000, for example "2 <photos word>, Used 0.5 of 1000".
            Assert.Matches("^[1-9][0-9]* " + Resources.Common_Photos + ", Used [0-9.]+ of 1000$", app.Preferences.UsageMessage);
            Assert.Contains(app.Preferences.UsageMessage, output.ToString());
            Assert.Contains(app.Settings.FullName, app.Preferences.HelloMessage);
            // The account command also stores the usage message under USAGE_INFO, where
            // GetSettingAsync reads it back.
            Assert.Equal(app.Preferences.UsageMessage, await app.Repository.GetSettingAsync("USAGE_INFO"));
        }

        [Fact]
        public async Task TooltipShowsRecentUploadsAndClears()
        {
            var (app, path, sub, output) = await SignedIn("Recent");
            app.Settings.PausedUntil = DateTime.MinValue;
            await app.SignedInCommand("upload");

            await app.SignedInCommand("recent");

            // The four tooltip image slots are read as local paths, and both uploaded photos must
            // be among them.
            var recent = new[] { app.ToolTip.Image0, app.ToolTip.Image1, app.ToolTip.Image2, app.ToolTip.Image3 }.Select(uri => uri.LocalPath).ToList();
            Assert.Contains(Path.Combine(sub, "inner.jpg"), recent);
            Assert.Contains(Path.Combine(path, "top.jpg"), recent);
            Assert.Equal("PeltaRio User", app.ToolTip.UserFullName);
            Assert.Contains(Resources.ToolTip_RecentUploads + " (PeltaRio User, ", output.ToString());

            await app.SignedInCommand("clear");
            // After clear, the first slot holds a relative URI and the status reads "-".
            Assert.False(app.ToolTip.Image0.IsAbsoluteUri);
            Assert.Equal("-", app.ToolTip.CurrentStatus);
        }

        [Fact]
        public async Task LogFileHoldsTheLogAndExceptions()
        {
            var app = await TestApp.NewAsync();
            await app.Logger.AddExceptionAsync("LogFileTest", new InvalidOperationException("logged failure"));
            // A Debug entry is added so the checks below can show that the log file leaves debug
            // entries out.
            await app.Logger.AddEntryAsync(LogEntry.LogLevel.Debug, "debug entry left out");
            var file = Path.Combine(TestApp.NewFolder("Logs"), "log.txt");

            // log writes the file to the given path. It holds the version line, the exception's
            // source and message, and a file count summary.
            await app.SignedInCommand("log " + file);

            var text = File.ReadAllText(file);
            Assert.Contains("App Version     : " + App.AppVersion, text);
            Assert.Contains("LogFileTest", text);
            Assert.Contains("logged failure", text);
            Assert.Contains("File Count Summary", text);
            Assert.DoesNotContain("debug entry left out", text);
        }

        [Fact]
        public async Task DiagnosticsArchiveHoldsTheDatabase()
        {
            var output = new StringWriter();
            var app = await TestApp.NewAsync(output);

            await app.SignedInCommand("diagnostics diag-test");

            // The command's output ends with the archive path as its last space-separated word.
            var archive = output.ToString().Trim().Split(' ').Last();
            using (var gzip = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress))
            {
                // The first 15 bytes of the decompressed archive must match the SQLite file
                // header, which shows that a database file is inside.
                var header = new byte[15];
                Assert.Equal(15, gzip.Read(header, 0, 15));
                Assert.Equal("SQLite format 3", Encoding.ASCII.GetString(header));
            }
        }

        [Fact]
        public void WithoutWindowsTheDriveKeyIsThePathRoot()
        {
            // Load reports false in this environment. After DriveDetection.Init, the serial number
            // asked for below comes from the path alone.
            Assert.False(new DiskCollection().Load());
            new PeltaRio.FileModule.DriveDetection(TestApp.Shared.Logger).Init();

            var folder = TestApp.NewFolder("Drive");
            // The expected key is the path root without trailing backslashes, upper-cased: "C:\"
            // gives "C:", and "/" stays "/". A file deeper in the folder gives the same key.
            var root = Path.GetPathRoot(folder).TrimEnd('\\').ToUpper();
            Assert.Equal(root, DriveSerialNumber.Instance.GetSerialNumber(folder));
            Assert.Equal(root, DriveSerialNumber.Instance.GetSerialNumber(Path.Combine(folder, "sub", "a.jpg")));
        }

        [Fact]
        public void WithoutWindowsTheRegistryGivesItsDefaults()
        {
            // The Set has no effect here: Get returns the default it is given, and Increment
            // returns 0 even though 5 was set.
            Registry.Set(null, "Launches", 5);
            Assert.Equal("fallback", Registry.Get("Settings", "Missing", "fallback"));
            Assert.Equal(0, Registry.Increment(null, "Launches"));
        }
    }
}
