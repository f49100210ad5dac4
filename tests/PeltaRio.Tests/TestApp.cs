using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeltaRio.Tests
{
    /// <summary>
    /// The program's own wiring on one database for the test run, under a temporary local
    /// application data folder; the repository shares one connection per process.
    /// </summary>
    public static class TestApp
    {
        /// <summary>
        /// A fresh GUID in the folder name keeps each test run's data apart from earlier runs and
        /// from other processes.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "peltario-tests-" + Guid.NewGuid().ToString("N"));
        private static App _shared;

        static TestApp()
        {
            // A static constructor runs before the first use of Shared or NewAsync, so every App
            // built here sees these variables.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            // Until a test starts the stand-in service, calls go to a closed local port.
            Environment.SetEnvironmentVariable("DRANOREL_SERVICE_URL", "http://127.0.0.1:9");
        }

        public static App Shared
        {
            // Created on first access and kept for the whole process; .Result blocks until
            // CreateAsync finishes.
            get { return _shared ?? (_shared = NewAsync().Result); }
        }

        public static Task<App> NewAsync(TextWriter output = null)
        {
            // The empty reader gives the program no console input, and output is discarded unless
            // a writer is passed.
            return App.CreateAsync(new StringReader(""), output ?? TextWriter.Null);
        }

        /// <summary>
        /// The preferences window's start, as the program makes it once signed in.
        /// </summary>
        public static Task InitPreferences(App app)
        {
            return app.Preferences.Init(app.ScanTree, app.FileServices, app.FileWatcher, app.People, app.Logger, app.Repository, app.Settings, app.NotificationManager, App.AppVersion);
        }

        /// <summary>
        /// A new empty folder under the test root.
        /// </summary>
        public static string NewFolder(string name)
        {
            // The random 8-character parent lets two calls with the same name return different,
            // empty folders.
            var path = Path.Combine(Root, Guid.NewGuid().ToString("N").Substring(0, 8), name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A JPEG with a little-endian EXIF DateTimeOriginal and random image data; the same seed
        /// gives the same image data.
        /// </summary>
        public static string Jpeg(string folder, string name, int seed, string dateTaken = "2015:06:01 14:30:00", int trailing = 0)
        {
            var date = Encoding.ASCII.GetBytes(dateTaken + "\0");
            var tiff = new MemoryStream();
            var w = new BinaryWriter(tiff);
            w.Write(new byte[] { 0x49, 0x49 }); w.Write((ushort)42); w.Write(8u);
            // The offset 26 is the 8-byte header plus a 2-byte entry count, one 12-byte entry and
            // a 4-byte next-IFD offset of 0; the second directory starts there.
            w.Write((ushort)1); w.Write((ushort)0x8769); w.Write((ushort)4); w.Write(1u); w.Write(26u); w.Write(0u);
            // The string's offset 44 follows the same way: 26 + 2 + 12 + 4.
            w.Write((ushort)1); w.Write((ushort)0x9003); w.Write((ushort)2); w.Write((uint)date.Length); w.Write(44u); w.Write(0u);
            w.Write(date);
            var app1 = Encoding.ASCII.GetBytes("Exif\0\0");
            var image = new byte[6000];
            new Random(seed).NextBytes(image);

            var file = new MemoryStream();
            // The two length bytes are written as zeros here and filled in once the segment's size
            // is known.
            file.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, 0, 0 });
            file.Write(app1);
            file.Write(tiff.ToArray());
            // The count excludes the first four bytes but includes the two length bytes; with the
            // default date the TIFF block is 64 bytes, so 76 − 4 = 72.
            var length = (int)file.Length - 4;
            // The length is stored high byte first, then the position returns to the end so that
            // writing resumes there.
            file.Position = 4; file.WriteByte((byte)(length >> 8)); file.WriteByte((byte)length); file.Position = file.Length;
            file.Write(new byte[] { 0xFF, 0xDA, 0, 8, 1, 1, 0, 0, 0x3F, 0 });
            file.Write(image);
            file.Write(new byte[] { 0xFF, 0xD9 });
            // Optional zero bytes after the end marker, for tests that need extra data past the
            // image.
            file.Write(new byte[trailing]);
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, file.ToArray());
            return path;
        }

        public static string Png(string folder, string name, int seed)
        {
            var bytes = new byte[4000];
            new Random(seed).NextBytes(bytes);
            // Only the first 8 bytes are fixed; the rest stays random, so the same seed gives the
            // same file.
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.CopyTo(bytes, 0);
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public static async Task<bool> Eventually(Func<Task<bool>> condition, int seconds = 20)
        {
            // Ten tries per second: with the default 20 seconds that is 200 checks, and the time
            // the condition itself takes adds to the total.
            for (var wait = 0; wait < seconds * 10; wait++)
            {
                if (await condition())
                    return true;
                await Task.Delay(100);
            }
            return false;
        }
    }

    /// <summary>
    /// The stand-in photo service, started once for each set of its settings on a free 127.0.0.1
    /// port by the tests that need it; DRANOREL_SERVICE_URL then points there.
    /// </summary>
    public static class TestService
    {
        private static readonly Dictionary<string, string> _urls = new Dictionary<string, string>();

        public static string Start(string settings = "")
        {
            // The cache key is the settings string, so each distinct string launches one process
            // and repeats reuse it.
            if (!_urls.TryGetValue(settings, out var url))
                _urls[settings] = url = Launch(settings);
            // Set even on a cache hit, so returning to an earlier settings string points calls
            // back at that service.
            Environment.SetEnvironmentVariable("DRANOREL_SERVICE_URL", url);
            return url;
        }

        private static string Launch(string settings)
        {
            // Port 0 lets the system choose a free port; the listener is stopped so that the
            // service can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var url = "http://127.0.0.1:" + port;

            var service = Process.Start(new ProcessStartInfo("dotnet", "DranorelService.dll --urls " + url + " " + settings)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            // Stops the child process when the test process exits.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => service.Kill();
            // Reading the redirected output keeps the child from blocking once the pipe fills.
            service.BeginOutputReadLine();

            using (var client = new System.Net.Http.HttpClient())
            {
                var up = TestApp.Eventually(async () =>
                {
                    // A refused connection counts as not started yet rather than as a failure.
                    try { return (await client.GetAsync(url + "/services/rest")).IsSuccessStatusCode; }
                    catch (System.Net.Http.HttpRequestException) { return false; }
                }).Result;
                Assert.True(up, "the stand-in service did not start");
            }
            return url;
        }
    }
}
