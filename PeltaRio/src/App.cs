/*
 * Builds the repository, settings, logger, services and view models, joins their events to lines
 * written to the output, then takes commands read one per line from the input. CreateAsync must
 * finish before RunAsync; RunAsync onboards when needed, scans and watches the saved folders,
 * starts an upload pass, and then dispatches commands until quit or end of input. Every upload
 * pass goes through RunEngineAsync, and the _engine semaphore makes passes run one at a time even
 * when file watcher, drive, preferences and command triggers overlap. Async void view model
 * actions run through RunAction, whose counting synchronization context lets the caller await all
 * of their work. The upload events write _accountFull and _backoffSeconds, and the engine loop
 * reads them between files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PeltaRio.Core;
using PeltaRio.Core.Events;
using PeltaRio.Core.Models;
using PeltaRio.Core.Services;
using PeltaRio.Core.Storage;
using PeltaRio.FileModule;
using PeltaRio.MiscModule;
using PeltaRio.ServicesModule;
using PeltaRio.ServicesModule.People;
using PeltaRio.ServicesModule.Photo;
using PeltaRio.ServicesModule.PhotoSets;
using PeltaRio.StorageModule;
using PeltaRio.ViewModels.Configuration;
using PeltaRio.ViewModels.OnBoarding;
using PeltaRio.ViewModels.ToolTip;

namespace PeltaRio
{
    /// <summary>
    /// The program's start, a console stand-in for the WPF windows: it creates the real classes,
    /// joins them as the application did, and turns each window action into a command typed on
    /// its own line.
    /// </summary>
    public class App
    {
        /// <summary>
        /// Given to the Encryption that the Repository is built with.
        /// </summary>
        private const string PassPhrase = "PeltaRio";

        private readonly TextReader _in;
        private readonly TextWriter _out;
        /// <summary>
        /// One slot, so at most one engine pass runs and any others wait their turn. RunAsync takes
        /// the slot at shutdown and never gives it back.
        /// </summary>
        private readonly SemaphoreSlim _engine = new SemaphoreSlim(1, 1);
        /// <summary>
        /// OnboardAsync awaits this before signing in. The ShouldLogin handler completes it with
        /// TrySetResult, so a repeated event changes nothing.
        /// </summary>
        private readonly TaskCompletionSource<bool> _loginRequested = new TaskCompletionSource<bool>();
        /// <summary>
        /// Set by the AccountFull event while a file uploads, cleared at the start of each pass's
        /// upload loop, and checked after each file.
        /// </summary>
        private bool _accountFull;
        /// <summary>
        /// Set by CapacityBackoffForSeconds; before its next file the engine waits this many
        /// seconds and then clears it. For example, 5 gives Task.Delay(5000) once.
        /// </summary>
        private int _backoffSeconds;

        /// <summary>
        /// Passed to the upload service, the preferences and the log file.
        /// </summary>
        public static readonly string AppVersion = typeof(App).Assembly.GetName().Version.ToString();

        public Repository Repository { get; private set; }
        public ISettings Settings { get; private set; }
        public Logger Logger { get; private set; }
        public NotificationManager NotificationManager { get; private set; }
        public DranorelFileServices FileServices { get; private set; }
        public ScanTree ScanTree { get; private set; }
        public FileWatcherServices FileWatcher { get; private set; }
        public DriveDetection DriveDetection { get; private set; }
        public DranorelOAuthServices OAuth { get; private set; }
        public PeopleService People { get; private set; }
        public PhotoSetServices PhotoSets { get; private set; }
        public Dedup Dedup { get; private set; }
        public DranorelUploadService Upload { get; private set; }
        public OnboardingViewModel Onboarding { get; private set; }
        public PreferencesViewModel Preferences { get; private set; }
        public ToolTipViewModel ToolTip { get; private set; }

        /// <summary>
        /// Private, so only CreateAsync builds an App, and every property is set before any command
        /// runs.
        /// </summary>
        private App(TextReader input, TextWriter output)
        {
            _in = input;
            // Synchronized because Print is called from event handlers and pool threads while the
            // command loop is also writing.
            _out = TextWriter.Synchronized(output);
        }

        /// <summary>
        /// A WPF application registers the pack scheme at start; the view models build such Uris.
        /// </summary>
        public static void RegisterPackScheme()
        {
            // Registering a scheme that is already known throws, so a second call is skipped. The
            // port -1 means the scheme has no default port.
            if (!UriParser.IsKnownScheme("pack"))
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
        }

        /// <summary>
        /// Opens the database, loads the settings and creates and joins every part.
        /// </summary>
        public static async Task<App> CreateAsync(TextReader input, TextWriter output)
        {
            // Done before any view model is created, because they build pack Uris.
            RegisterPackScheme();
            var app = new App(input, output);

            var encryption = new Encryption(PassPhrase);
            Repository.GetLocalConnection();
            app.Repository = new Repository(encryption);
            // The storage is created before the settings are read from it, and the logger is
            // initialised with those settings.
            await app.Repository.CreateDatabaseStorageAsync();
            app.Settings = await app.Repository.GetSettingsAsync();
            app.Logger = new Logger(app.Repository);
            app.Logger.Init(app.Settings);

            var hasher = new Hasher(new JPEGServices(), app.Logger);
            app.NotificationManager = new NotificationManager();
            app.FileServices = new DranorelFileServices(app.Repository, hasher, new ExifParser(), app.Logger, app.NotificationManager);
            app.ScanTree = new ScanTree(app.Repository, app.FileServices, app.Logger);
            // ScanTree and DranorelFileServices refer to each other, so this link is set once both
            // exist.
            app.FileServices.ScanTree = app.ScanTree;
            app.FileWatcher = new FileWatcherServices(app.Repository, app.Logger, app.ScanTree);
            app.DriveDetection = new DriveDetection(app.Logger);
            app.DriveDetection.Init();
            app.OAuth = new DranorelOAuthServices(app.Repository, app.Logger, app.Settings);
            app.People = new PeopleService(app.Settings, app.Logger);
            app.PhotoSets = new PhotoSetServices(app.Repository, app.Settings, app.Logger);
            app.Dedup = new Dedup(app.Repository, app.Settings, app.Logger);
            app.Upload = new DranorelUploadService(app.Repository, app.PhotoSets, app.Dedup, app.Logger, app.Settings, AppVersion);
            app.Onboarding = new OnboardingViewModel();
            app.Onboarding.Init(app.FileServices, app.People, app.ScanTree, app.OAuth, app.Logger, app.Repository, app.Settings, app.NotificationManager);
            app.Preferences = new PreferencesViewModel();
            app.ToolTip = new ToolTipViewModel();
            app.ToolTip.Init(app.Repository, app.Settings);
            // Joined last, so that every handler target has already been created.
            app.Join();
            return app;
        }

        private void Join()
        {
            ScanTree.ScanTreeUpdatedEvent += OnScanTreeUpdated;
            NotificationManager.SendNotification += (s, message) => Print(message);
            NotificationManager.StatusMessageUpdated += (s, message) => Status(message);
            // The count is ignored; only the status changes.
            Dedup.HashDownloaded += (s, count) => Status(Resources.ToolTip_Status_RefreshPictureData_Dranorel);
            // Progress is reset to 0 for each file, so the quarter check in UploadProgess starts
            // again from the first quarter.
            Upload.FileBegin += (s, e) =>
            {
                ToolTip.CurrentStatus = Resources.ToolTip_Status_Uploading;
                Preferences.ProgressPercent = 0;
                Print(Resources.ToolTip_Status_Uploading + " " + e.File.FullPath);
            };
            Upload.UploadProgess += (s, e) =>
            {
                // A line each time the file passes a quarter; its end is the Done line.
                if (e.Progress < 100 && (int)e.Progress / 25 > (int)Preferences.ProgressPercent / 25)
                    Print(string.Format("{0} {1}: {2:0}%", Resources.ToolTip_Status_Uploading, e.File.FullPath, e.Progress));
                // Stored after the check, so the next event is compared with this one. From 20 to
                // 30 the quarter goes from 0 to 1 and a line is printed; from 30 to 45 both values
                // are in quarter 1 and nothing is printed. 100 is never printed, because
                // FileCompleted prints the Done line.
                Preferences.ProgressPercent = e.Progress;
            };
            Upload.FileCompleted += (s, e) => Print(Resources.Common_Done + " " + e.File.FullPath);
            Upload.FileFailed += (s, e) => Print("Failed " + e.File.FullPath + ": " + e.File.Status);
            // Only raises the flag; the engine loop ends after the current file.
            Upload.AccountFull += (s, e) => _accountFull = true;
            Upload.CapacityBackoffForSeconds += (s, seconds) =>
            {
                _backoffSeconds = seconds;
                Print(Resources.ToolTip_Status_ServerBusy + " (" + seconds + " s)");
            };
            Preferences.UserIconUriChanged += (s, e) => ToolTip.UserIcon = Preferences.UserIcon;
            // Each of these wakes a pass. A pass already under way makes the new one wait on the
            // semaphore rather than run alongside it.
            Preferences.WakeEngine += (s, e) => StartEngine();
            FileWatcher.ScanQueueUpdated += (s, count) => StartEngine();
            FileWatcher.FilesRemoved += (s, count) => StartEngine();
            // Sent through Background, so an error is printed instead of being lost in an async
            // void handler.
            DriveDetection.DrivesChanged += (s, e) => Background(OnDrivesChanged(e));
            Onboarding.ShouldLogin += (s, e) => _loginRequested.TrySetResult(true);
        }

        private void Print(string line)
        {
            _out.WriteLine(line);
        }

        private void Status(string message)
        {
            ToolTip.CurrentStatus = message;
            Print("Status: " + message);
        }

        private string ReadLine()
        {
            // Returns null at the end of the input; every caller treats null as the end.
            var line = _in.ReadLine();
            return line?.Trim();
        }

        /// <summary>
        /// The tree asks its owner to add and remove nodes, as the WPF layer did.
        /// </summary>
        private void OnScanTreeUpdated(object sender, ScanTreeUpdatedEventArgs e)
        {
            // Any other action is ignored.
            switch (e.Action)
            {
                case ScanTreeUpdatedEventArgs.Actions.AddChild:
                    e.Parent.AddNewChild(e.Child);
                    break;
                case ScanTreeUpdatedEventArgs.Actions.AddNode:
                    ScanTree.Add(e.Child);
                    break;
                case ScanTreeUpdatedEventArgs.Actions.DeleteNode:
                    ScanTree.RemoveFolder(e.Child);
                    break;
            }
        }

        private async Task OnDrivesChanged(DriveChangedEventArgs e)
        {
            Print(e.DriveAction + " " + e.DriveName);
            // The cache is dropped before the drive information is refreshed, so the refresh does
            // not reuse values read before the change.
            DriveSerialNumber.Instance.InvalidateCache();
            FileServices.RefreshDriveInformation();
            if (e.DriveAction == DriveChangedEventArgs.DriveActions.Removed)
            {
                // For a removed drive, its folders leave the tree; nothing is scanned and no pass
                // is started.
                ScanTree.RemoveFoldersForDrive(e.DriveSerialNumber, e.DriveName);
                return;
            }

            // For any other change, the drive's hidden folder is brought back. A null result means
            // there is nothing to scan.
            var drive = await ScanTree.ShowHiddenDrive(e.DriveSerialNumber, e.DriveName);
            if (drive != null)
            {
                // Begin is given the highest file id before the scan, and the using block ends the
                // notification when the scan finishes, even when it throws.
                using (var scan = NotificationManager.Begin(ScanType.DriveAdded, await Repository.GetMaxFileId()))
                    await FileServices.Scan(drive, scan);
                // Started after the scan, so the pass sees the files the scan found.
                StartEngine();
            }
        }

        /// <summary>
        /// Runs work started by an event and prints its error instead of ending the program.
        /// </summary>
        private async void Background(Task work)
        {
            try
            {
                await work;
            }
            catch (Exception ex)
            {
                Print("Error: " + ex.Message);
            }
        }

        #region View model actions

        /// <summary>
        /// Runs a view model action that is async void and completes once all of it has run; an
        /// error it throws is printed instead of ending the program.
        /// </summary>
        private Task RunAction(Action action)
        {
            // The context is installed and counts one operation of its own. This keeps the count
            // from reaching zero while the action is still running synchronously.
            var context = new ActionContext(this);
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            context.OperationStarted();
            try
            {
                // An async void method reports its start and end to the current context. For
                // example, one such call raises the count from 1 to 2, the finally below lowers it
                // to 1 at the first await, and when the method ends the count reaches 0 and
                // Completed finishes.
                action();
            }
            catch (Exception ex)
            {
                // Catches a plain action that throws synchronously. An async void method posts its
                // exception through Post instead.
                Print("Error: " + ex.Message);
            }
            finally
            {
                // The previous context is restored before the extra count is released, so work
                // that finishes afterwards is not counted under the wrong context.
                SynchronizationContext.SetSynchronizationContext(previous);
                context.OperationCompleted();
            }
            return context.Completed;
        }

        /// <summary>
        /// Counts the async void methods started under it and runs their continuations on the pool.
        /// </summary>
        private class ActionContext : SynchronizationContext
        {
            private readonly App _app;
            /// <summary>
            /// Continuations run asynchronously, so code awaiting Completed does not run inline on
            /// the thread whose operation brought the count to zero.
            /// </summary>
            private readonly TaskCompletionSource<bool> _completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Changed with Interlocked, because continuations end operations on pool threads.
            /// </summary>
            private int _running;

            public ActionContext(App app)
            {
                _app = app;
            }

            public Task Completed
            {
                get { return _completed.Task; }
            }

            public override void OperationStarted()
            {
                Interlocked.Increment(ref _running);
            }

            public override void OperationCompleted()
            {
                // Only the first time the count reaches zero completes the task; TrySetResult
                // ignores any later call.
                if (Interlocked.Decrement(ref _running) == 0)
                    _completed.TrySetResult(true);
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                // The callback runs on the pool with this context set again, so its continuations
                // and nested async void calls are still counted. An exception from an async void
                // method arrives here and is printed.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    SetSynchronizationContext(this);
                    try
                    {
                        d(state);
                    }
                    catch (Exception ex)
                    {
                        _app.Print("Error: " + ex.Message);
                    }
                });
            }
        }

        #endregion

        #region Run

        /// <summary>
        /// Onboarding when needed, then the signed-in commands until quit or the end of the input.
        /// </summary>
        public async Task RunAsync()
        {
            // The && means onboarding runs only when it has not been completed. If it fails or the
            // input ends, the program ends.
            if (Settings.SystemState != SystemStates.OnboardingCompleted && !await OnboardAsync())
                return;

            await Preferences.Init(ScanTree, FileServices, FileWatcher, People, Logger, Repository, Settings, NotificationManager, AppVersion);
            // Copied with ToList, because scan events can add nodes to the tree or remove them
            // while the loop runs.
            foreach (var folder in ScanTree.ToList())
            {
                using (var scan = NotificationManager.Begin(ScanType.BackgroundScan, await Repository.GetMaxFileId()))
                    await FileServices.Scan(folder, scan);
            }
            // Watching starts after the first scans, and then one pass uploads whatever those
            // scans found.
            foreach (var folder in await Repository.GetTopLevelFoldersAsync())
                FileWatcher.StartWatching(folder);
            StartEngine();

            Print("Commands: folders, add PATH, remove PATH, ignore PATH, include PATH, account, upload, recent, clear, log FILE, diagnostics NAME, quit");
            string line;
            // Ends on quit or end of input. An error in one command is printed and the loop goes
            // on.
            while ((line = ReadLine()) != null && line != "quit")
            {
                try
                {
                    await SignedInCommand(line);
                }
                catch (Exception ex)
                {
                    Print("Error: " + ex.Message);
                }
            }

            // A pass under way ends before the program does.
            await _engine.WaitAsync();
            // The watcher stops only once the engine slot is held, so no pass is still running
            // against it.
            FileWatcher.Stop();
        }

        /// <summary>
        /// Each round gets a request token, prints the sign-in address and reads the callback
        /// address. A failed callback or access token prints AUTH001 and starts another round. A
        /// failed request token or an exception ends with SYS001 and false.
        /// </summary>
        private async Task<bool> SignInAsync()
        {
            Print(Onboarding.Login_Greeting);
            try
            {
                while (await OAuth.GetRequestTokenAsync())
                {
                    Print("Open this address to sign in, then type the address the browser was sent back to:");
                    Print(OAuth.GenerateAuthURI().ToString());
                    var callback = ReadLine();
                    // At the end of the input the method returns false at once, without SYS001.
                    if (callback == null)
                        return false;
                    if (OAuth.HandleAuthURL(callback) && await OAuth.GetAccessTokenAsync())
                        return true;
                    Print(Resources.Error_ErrorMsg_AUTH001);
                }
            }
            catch (Exception ex)
            {
                await Logger.AddExceptionAsync("SignIn", ex);
            }
            Print(Resources.Error_ErrorMsg_SYS001);
            return false;
        }

        private async Task<bool> OnboardAsync()
        {
            // Past Startup the view model skips the sign-in and loads the welcome itself.
            await RunAction(Onboarding.PrepareForView);
            // Only the Startup state signs in. The login view is shown, and sign-in waits until
            // the view model raises ShouldLogin.
            if (Settings.SystemState == SystemStates.Startup)
            {
                Onboarding.ShowLoginView();
                await _loginRequested.Task;
                if (!await SignInAsync())
                    return false;
                // LoginDocumentReady comes first, then LoginCompleted is run and awaited to its
                // end.
                Onboarding.LoginDocumentReady();
                await RunAction(Onboarding.LoginCompleted);
            }
            Print(Onboarding.WelcomeMessage);
            Print(Onboarding.BodyMessage);

            await RunAction(Onboarding.ShowFolderPicker);
            Print("Commands: folders, add PATH, remove PATH, exclude PATH, include PATH, done");
            PrintFolders(Onboarding.FolderPickerList);
            string line;
            // done saves the folders and persists OnboardingCompleted. If the input ends first,
            // the method returns false and that state is never set, so the next run onboards
            // again.
            while ((line = ReadLine()) != null)
            {
                if (line == "done")
                {
                    await Onboarding.SaveTopLevelFolders();
                    Onboarding.ShowCompleted();
                    Print(Onboarding.CompletedThanksText);
                    Settings.SystemState = SystemStates.OnboardingCompleted;
                    await Repository.PutSettingsAsync(Settings);
                    return true;
                }
                await FolderPickerCommand(line);
            }
            return false;
        }

        #endregion

        #region Commands

        /// <summary>
        /// The line is already trimmed, and only the first space divides it. For example, "add
        /// C:\Photos" gives command "add" and argument "C:\Photos", while "folders" gives an empty
        /// argument.
        /// </summary>
        private static void Split(string line, out string command, out string argument)
        {
            var space = line.IndexOf(' ');
            command = space < 0 ? line : line.Substring(0, space);
            argument = space < 0 ? "" : line.Substring(space + 1).Trim();
        }

        /// <summary>
        /// The node of a folder in the tree, or null after saying why there is none.
        /// </summary>
        private TreeFolder Node(string path)
        {
            if (Missing(path))
                return null;
            // A relative argument is resolved against the current directory, so both forms find
            // the same node.
            var node = ScanTree.FindNode(Path.GetFullPath(path));
            if (node == null)
                Print("Not in the folder list: " + path);
            return node;
        }

        /// <summary>
        /// A folder the user may add, as the folder browser offered only those; null after saying
        /// why not.
        /// </summary>
        private string FolderToAdd(string path, out string name)
        {
            name = null;
            if (Missing(path))
                return null;
            path = Path.GetFullPath(path);
            if (!Common.ShouldIncludeFolder(path))
            {
                Print("No folder to upload at " + path);
                return null;
            }
            // The trailing separator is trimmed first, so "C:\Photos\" gives the name "Photos" and
            // not an empty one.
            name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            return path;
        }

        /// <summary>
        /// True after asking for the folder a command needs but was not given.
        /// </summary>
        private bool Missing(string path)
        {
            // An empty argument prints the prompt to pick a folder, and the caller stops.
            if (path.Length == 0)
                Print(Resources.Onboarding_FolderPicker_PleaseSelectFolder);
            return path.Length == 0;
        }

        /// <summary>
        /// One command of the onboarding folder picker.
        /// </summary>
        public async Task FolderPickerCommand(string line)
        {
            Split(line, out var command, out var argument);
            TreeFolder node;
            switch (command)
            {
                case "folders":
                    PrintFolders(Onboarding.FolderPickerList);
                    return;
                case "add":
                    var path = FolderToAdd(argument, out var name);
                    if (path == null)
                        return;
                    if (!Onboarding.AddNewFolder(name, path))
                    {
                        Print("Already in the folder list: " + path);
                        return;
                    }
                    // The view model adds the folder in the background.
                    for (var wait = 0; wait < 200 && (node = ScanTree.FindNode(path)) == null; wait++)
                        await Task.Delay(50);
                    // Polling stops after 200 waits of 50 ms, about ten seconds. The node is then
                    // looked up again; if it is still missing, the Where leaves nothing and
                    // nothing is printed.
                    PrintFolders(new[] { ScanTree.FindNode(path) }.Where(n => n != null));
                    return;
                case "remove":
                    if ((node = Node(argument)) != null)
                    {
                        Onboarding.RemoveTreeFolder(node);
                        Print("Removed " + node.FullPath);
                    }
                    return;
                case "exclude":
                    if ((node = Node(argument)) != null)
                    {
                        // Include is set before the view model call, so DisableChild works on a
                        // node already marked excluded; include below does the same in reverse.
                        node.Include = false;
                        Onboarding.DisableChild(node);
                        PrintFolders(new[] { node });
                    }
                    return;
                case "include":
                    if ((node = Node(argument)) != null)
                    {
                        node.Include = true;
                        Onboarding.RenableChild(node);
                        PrintFolders(new[] { node });
                    }
                    return;
                default:
                    Print("Unknown command: " + line);
                    return;
            }
        }

        /// <summary>
        /// One command of the signed-in windows.
        /// </summary>
        public async Task SignedInCommand(string line)
        {
            Split(line, out var command, out var argument);
            TreeFolder node;
            switch (command)
            {
                case "folders":
                    PrintFolders(Preferences.FolderPickerList);
                    return;
                case "add":
                    var path = FolderToAdd(argument, out var name);
                    if (path == null)
                        return;
                    // A false result means the path is already a top level folder.
                    if (!await Preferences.AddNewFolder(name, path))
                    {
                        Print("Already a top level folder: " + path);
                        return;
                    }
                    PrintFolders(new[] { ScanTree.FindNode(path) });
                    return;
                case "remove":
                    if ((node = Node(argument)) == null)
                        return;
                    // Child folders cannot be removed, only ignored, so the command stops here
                    // with a hint.
                    if (!node.IsRoot)
                    {
                        Print("Only a top level folder can be removed; ignore the folder instead: " + node.FullPath);
                        return;
                    }
                    await Preferences.RemoveFolder(node);
                    Print("Removed " + node.FullPath);
                    return;
                case "ignore":
                    if ((node = Node(argument)) != null)
                    {
                        // These view model methods are async void, so RunAction is what lets the
                        // folder be printed after they finish.
                        await RunAction(() => Preferences.AddIgnoredFolder(node));
                        PrintFolders(new[] { node });
                    }
                    return;
                case "include":
                    if ((node = Node(argument)) != null)
                    {
                        await RunAction(() => Preferences.RemoveIgnoredFolder(node));
                        PrintFolders(new[] { node });
                    }
                    return;
                case "account":
                    // The usage figures are refreshed and awaited before the messages that show
                    // them are printed.
                    await RunAction(Preferences.RefreshUsageStastics);
                    Print(Preferences.HelloMessage);
                    Print(Preferences.UsageMessage);
                    Print(Preferences.LanguageMessage);
                    Print(ToolTip.UserFullName);
                    // A pack Uri names a resource inside the application, so only an icon with any
                    // other scheme is printed.
                    if (ToolTip.UserIcon.Scheme != "pack")
                        Print(ToolTip.UserIcon.ToString());
                    return;
                case "upload":
                    // Runs a pass inline; if another pass holds the slot, this one waits for it to
                    // end.
                    await RunEngineAsync();
                    return;
                case "recent":
                    await RunAction(ToolTip.UploadMostRecentUploads);
                    Print(Resources.ToolTip_RecentUploads + " (" + ToolTip.UserFullName + ", " + ToolTip.CurrentStatus + "):");
                    // Relative Uris are skipped, because LocalPath throws for them.
                    foreach (var image in new[] { ToolTip.Image0, ToolTip.Image1, ToolTip.Image2, ToolTip.Image3, ToolTip.Image4, ToolTip.Image5, ToolTip.Image6, ToolTip.Image7, ToolTip.Image8, ToolTip.Image9 }.Where(uri => uri.IsAbsoluteUri))
                        Print("  " + image.LocalPath);
                    return;
                case "clear":
                    ToolTip.ClearPhotos();
                    Print(Resources.ToolTip_RecentUploads + ": " + ToolTip.CurrentStatus);
                    return;
                case "log":
                    if (argument.Length == 0)
                    {
                        Print("log FILE");
                        return;
                    }
                    // The path is resolved against the current directory before it is written and
                    // printed.
                    await Logger.WriteLogFile(Path.GetFullPath(argument), AppVersion);
                    Print("Log written to " + Path.GetFullPath(argument));
                    return;
                case "diagnostics":
                    if (argument.Length == 0)
                    {
                        Print("diagnostics NAME");
                        return;
                    }
                    // Called with the given name and an empty message; the value it returns is
                    // printed.
                    Print("Diagnostics written to " + await new Diagnostics().CompressDatabaseAndMessage(argument, ""));
                    return;
                default:
                    Print("Unknown command: " + line);
                    return;
            }
        }

        /// <summary>
        /// Recursive, indenting each level by two more spaces. A null list prints nothing, and
        /// ToList prints a copy of the list.
        /// </summary>
        private void PrintFolders(IEnumerable<TreeFolder> folders, string indent = "")
        {
            if (folders == null)
                return;
            foreach (var folder in folders.ToList())
            {
                Print(string.Format("{0}{1} ({2}): {3} [{4}]", indent, folder.FolderName, folder.FullPath, folder.Description, folder.Status));
                PrintFolders(folder.Children, indent + "  ");
            }
        }

        #endregion

        #region Engine

        private void StartEngine()
        {
            // Fire and forget; Background prints any error from the pass.
            Background(RunEngineAsync());
        }

        /// <summary>
        /// One pass of the upload engine; passes run one at a time.
        /// </summary>
        public async Task RunEngineAsync()
        {
            await _engine.WaitAsync();
            try
            {
                ToolTip.IsSyncActivate = true;
                ToolTip.IsSyncIdle = false;
                // The scan queue is processed before the pause check, so even a paused pass brings
                // the tree up to date.
                await FileServices.ProcessScanQueue(ScanTree);
                // A paused pass ends here; the finally block still clears the sync flags and
                // releases the slot.
                if (Settings.PausedUntil > DateTime.Now)
                {
                    Print(Resources.Common_Paused);
                    return;
                }

                if (!Settings.IsDranorelUserPrepped)
                {
                    Print(Resources.ToolTip_Status_PrepareDranorelAccount);
                    // Prepared once, and the result is saved; a false result means the next pass
                    // tries again.
                    Settings.IsDranorelUserPrepped = await Dedup.PrepUserAsync();
                    await Repository.PutSettingsAsync(Settings);
                }
                // Albums are synced before any upload.
                await PhotoSets.SyncAlbums();

                // Files a pass left waiting are ready again; each file is tried once a pass, after
                // the wait the service last asked for. A full account ends the uploads.
                await Repository.ResetPendingStatus();
                // A file returned a second time in the same pass is skipped rather than uploaded
                // again.
                var tried = new HashSet<long>();
                _accountFull = false;
                UploadrFile file;
                while ((file = await Repository.GetNextToUploadAsync()) != null)
                {
                    if (!tried.Add(file.FileId))
                        continue;
                    if (_backoffSeconds > 0)
                    {
                        await Task.Delay(_backoffSeconds * 1000);
                        _backoffSeconds = 0;
                    }
                    // BeginFileUpload, UploadAsync and EndFileUpload run in that order for each
                    // file, one file at a time.
                    await Preferences.BeginFileUpload(file);
                    await Upload.UploadAsync(file);
                    await Preferences.EndFileUpload(file);
                    if (_accountFull)
                    {
                        Print("The account is full: the files left wait for a later pass.");
                        break;
                    }
                }

                // Tickets still processing on the server are asked for again a second later.
                for (var check = 0; check < 30 && (await Repository.GetOpenTicketsAsync()).Any(ticket => ticket.Ticket != null); check++)
                {
                    // A null result stops the checks. A result of 0 waits a second before the next
                    // check, and any other count checks again at once. There are at most 30
                    // checks.
                    var finished = await Upload.ProcessTicketsAsync();
                    if (finished == null)
                        break;
                    if (finished == 0)
                        await Task.Delay(1000);
                }

                await Preferences.UploadSessionCompleted();
                // SyncComplete only when no files remain; otherwise Done.
                ToolTip.CurrentStatus = Preferences.FilesRemaining == 0 ? Resources.ToolTip_Status_SyncComplete : Resources.Common_Done;
                Print(string.Format("{0}: {1}, {2}: {3}", Resources.Common_Done, Preferences.FilesCompleted, Resources.Tray_Notify_Remaining, Preferences.FilesRemaining));
            }
            finally
            {
                // Always runs, also after a pause or an exception, so the slot is released and the
                // next pass can start.
                ToolTip.IsSyncActivate = false;
                ToolTip.IsSyncIdle = true;
                _engine.Release();
            }
        }

        #endregion
    }
}
