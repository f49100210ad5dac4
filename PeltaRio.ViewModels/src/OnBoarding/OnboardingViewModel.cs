/*
 * Drives the onboarding screens by switching string states that the view binds to for each panel.
 * Each step moves one panel out and the next one in. Init must supply the services before
 * PrepareForView runs. PrepareForView resets the panels and, outside the Startup system state,
 * goes straight to LoginCompleted. LoginCompleted looks up the person to pick the welcome text,
 * ShowFolderPicker loads the shared scan tree into FolderPickerList, and SaveTopLevelFolders
 * empties the repository's folders before writing that tree back. Most steps also report progress
 * through ReportingTriggers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PeltaRio.Core;
using PeltaRio.Core.Files;
using PeltaRio.Core.Models;
using PeltaRio.Core.Models.People;
using PeltaRio.Core.Services;
using PeltaRio.Core.Storage;
using PeltaRio.ViewModels.Utils;
using System.Windows;
using PeltaRio.Core.Localization;

namespace PeltaRio.ViewModels.OnBoarding
{
    public class OnboardingViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts with the regular welcome text; LoginCompleted swaps in the unlimited variant when
        /// the person's ispro is nonzero.
        /// </summary>
        private string _welcomeMessage = Resources.Onboarding_IntersitialAd1;
        private Uri _welcomeImageUri = new Uri("pack://application:,,,/UserInterface;Component/Images/Onboarding/cloud.png");
        private string _waitCursorColor = "#FFFFFF";
        private IDranorelFileServices _fileServices;
        private ILogger _logger;
        private IRepository _repository;
        private ISettings _settings;
        private IScanTree _scanTree;
        private IDranorelOAuthServices _oauthServices;

        /// <summary>
        /// Panel states take the strings "hidden", "slideinleft", "slideoutleft", "slideinright" or
        /// "slideoutright", and each setter below raises a change notification so the view can
        /// react to every switch.
        /// </summary>
        private string _loginMenuVisible = "hidden";
        private string _loginUIVisible = "hidden";
        private string _intersitalAdVisible = "hidden";
        private string _foldePickerVisible = "hidden";
        private string _completedVisible = "hidden";
        private string _manageFoldersVisible = "hidden";

        /// <summary>
        /// Raised by ShowLoginView with null event args; nothing is raised when no handler is
        /// attached.
        /// </summary>
        public event EventHandler ShouldLogin;
        private IPeopleService _peopleService;
        private INotificationManager _notificationManager;

        /// <summary>
        /// Only stores the services. The other members assume this ran first, because the fields
        /// stay null until then and PrepareForView reads _settings right away.
        /// </summary>
        public void Init(
            IDranorelFileServices fileServices,
            IPeopleService peopleService,
            IScanTree scanTree,
            IDranorelOAuthServices oauthService,
            ILogger logger,
            IRepository repository,
            ISettings settings,
            INotificationManager notificationManager
            )
        {
            _fileServices = fileServices;
            _logger = logger;
            _repository = repository;
            _settings = settings;
            _oauthServices = oauthService;
            _scanTree = scanTree;
            _peopleService = peopleService;
            _notificationManager = notificationManager;

        }



        public void PrepareForView()
        {          
            // Returns the five onboarding panels to hidden so each showing of the view starts from
            // the same state before any step slides in.
            LoginMenuVisible = "hidden";
            LoginUIVisible = "hidden";
            IntersitalAdVisible = "hidden";
            FolderPickerVisible = "hidden";
            CompletedVisible = "hidden";

            ReportingTriggers.WelcomeDisplayed();


            // Outside the Startup state the login screens are skipped and LoginCompleted runs at
            // once, so the welcome panel slides in without ShouldLogin being raised here.
            if (_settings.SystemState != SystemStates.Startup)
            {
                LoginCompleted();
            }
        }

        /// <summary>
        /// Reached after a login or directly from PrepareForView. Being async void, the caller
        /// resumes at the first await and cannot await completion or catch its exceptions. The
        /// person lookup finishes before any panel moves, so the welcome panel appears with the
        /// text already chosen. When userInfo or its person is null, the welcome text keeps its
        /// current value.
        /// </summary>
        public async void LoginCompleted()
        {
            var started = DateTime.Now;
            if (_peopleService == null) throw new Exception("_peopleService is null");

            PersonGetInfoResponse userInfo = await _peopleService.GetUserInfoAsync();

            if (Logger == null) throw new Exception("Logger is null");
            // Duration is wall-clock seconds since the start of the method; for example, a lookup
            // taking one and a half seconds logs "Duration 1.5".
            await Logger.AddEntryAsync(Core.Models.LogEntry.LogLevel.Error, "Loaded usage info", "Duration " + (DateTime.Now - started).TotalSeconds);

            if (userInfo != null)
            {

                if (userInfo.person != null)
                {

                    // Any nonzero ispro counts as pro, so 1 and 2 both select the unlimited text
                    // and only 0 keeps the regular one. Both branches set the same image.
                    if (userInfo.person.ispro != 0)
                    {
                        var messagePro = Resources.Onboarding_IntersitalAd1_Unlimited;
                        if(messagePro == null) throw new Exception("messagePro is null");
                            
                        WelcomeImageUri = new Uri("pack://application:,,,/UserInterface;Component/Images/Onboarding/cloud.png");
                        WelcomeMessage = messagePro;
                    }
                    else
                    {
                        var messageRegular = Resources.Onboarding_IntersitialAd1;
                        if (messageRegular == null) throw new Exception("messageRegular is null");

                        WelcomeImageUri = new Uri("pack://application:,,,/UserInterface;Component/Images/Onboarding/cloud.png");
                        WelcomeMessage = messageRegular;
                    }
                }
            }


            // These slides happen even when the lookup returned nothing, so onboarding moves on
            // regardless of the response.
            LoginUIVisible = "slideoutleft";
            IntersitalAdVisible = "slideinleft";

            // Every link in the chain is checked so that a partial response skips the username
            // report instead of throwing.
            if (userInfo != null && userInfo.person != null && userInfo.person.username != null && userInfo.person.username._content != null)
            {
                ReportingTriggers.SetUsername(userInfo.person.username._content);
            }
            ReportingTriggers.WelcomeLoginComplete();
            ReportingTriggers.WelcomeIntroDisplayed();
            // Clears the busy flag that ShowLoginView set.
            IsBusy = false;
        }

        public void ShowLoginView()
        {
            IsBusy = true; // hide back button until final login step loads
            if (ShouldLogin != null)
            {
                ShouldLogin(this, null);
            }
        }

        /// <summary>
        /// The guard swaps the menu for the login UI only while the menu is not already sliding
        /// out, so repeated calls do not replay the slide. The welcome-login report still fires on
        /// every call.
        /// </summary>
        public void LoginDocumentReady()
        {
            IsBusy = false;
            if (LoginMenuVisible != "slideoutleft")
            {
                LoginMenuVisible = "slideoutleft";
                LoginUIVisible = "slideinleft";
                
            }

            ReportingTriggers.WelcomeLoginDisplayed();
        }


        public string WelcomeMessage
        {
            get
            {
                return _welcomeMessage;
            }
            set
            {
                Set(ref _welcomeMessage, value);
            }
        }

        /// <summary>
        /// This and Login_Greeting are read from resources on every get and passed through
        /// Culture.SwapNewlines; no change notification is ever raised for them.
        /// </summary>
        public string BodyMessage
        {
            get
            {
                return Culture.SwapNewlines(Resources.Onboarding_IntersitialAd2);
            }
        }

        public string Login_Greeting
        {
            get
            {
                return Culture.SwapNewlines(Resources.Login_Greeting);
            }
        }

        public Uri WelcomeImageUri
        {
            get
            {
                return _welcomeImageUri;
            }
            set
            {
                Set(ref _welcomeImageUri, value);
            }
        }

        public string WaitCursorColor
        {
            get
            {
                return _waitCursorColor;
            }
            set
            {
                Set(ref _waitCursorColor, value);
            }
        }


        /// <summary>
        /// Builds the scan tree for onboarding and hands that same object to FolderPickerList.
        /// Edits through AddNewFolder, RemoveTreeFolder, RenableChild and DisableChild therefore
        /// act on the tree the picker is bound to. The log entry records the elapsed seconds.
        /// </summary>
        public async void PopulateFolderSelector()
        {
            var started = DateTime.Now;

            _scanTree.InitializeForOnboarding();
            FolderPickerList = _scanTree;
            await Logger.AddEntryAsync(Core.Models.LogEntry.LogLevel.Error, "InitializeForOnboarding", "Duration: " + (DateTime.Now - started).TotalSeconds);

        }

        private IEnumerable<TreeFolder> _localTreeFolder;

        public IEnumerable<TreeFolder> FolderPickerList
        {
            get
            {
                return _localTreeFolder;
            }
            set
            {
                Set(ref _localTreeFolder, value);
            }
        }


        public void ShowFolderPicker()
        {
            // Returns early when the picker already reads slideinleft, so a repeated command
            // neither rebuilds the tree nor reports the screen twice.
            if (FolderPickerVisible == "slideinleft") return;

            FolderPickerVisible = "slideinleft";
            IntersitalAdVisible = "slideoutleft";

            PopulateFolderSelector();
            ReportingTriggers.WelcomeFoldersScreenDisplayed();
        }

        /// <summary>
        /// Moves the login panels back the other way. The menu then reads slideinright instead of
        /// slideoutleft, so the next LoginDocumentReady slides it out again.
        /// </summary>
        public void GoBackToLogin()
        {
            LoginUIVisible = "slideoutright";
            LoginMenuVisible = "slideinright";
            
        }

        public void ShowCompleted()
        {
            FolderPickerVisible = "slideoutleft";
            CompletedVisible = "slideinleft";
        }

        /// <summary>
        /// BrowserVisible, OnboardingNextEnabled and FolderPickerNextEnabled are only exposed for
        /// binding; nothing in this class changes them from their initial values.
        /// </summary>
        private bool _browserVisible = false;
        private bool _onboardingNextEnabled = false;
        private bool _isBusy = false;
        private bool _folderPickerNextEnabled = true;

        /// <summary>
        /// Expects PopulateFolderSelector to have set up the scan tree. It first sets
        /// FolderPickerList to null; only PopulateFolderSelector assigns it again. It then empties
        /// the repository's ignored and top-level folders before SaveInitialScanTree writes the
        /// picked tree.
        /// </summary>
        public async Task SaveTopLevelFolders()
        {


            FolderPickerList = null;

            await _repository.RemoveAllIgnoredFolders();
            await _repository.RemoveAllTopLevelFolders(); // Get rid of all default top levels, including auto-generated ones;

            // Counts folders with Include set in the in-memory tree. For example, three of five
            // folders marked Include report 3, the same rule PickedFolderCount uses.
            var count = _scanTree.Where(fldr => fldr.Include).Count();
            ReportingTriggers.WelcomeFoldersScreenComplete(count, _scanTree.HasDefaultFolders());
            
            await _scanTree.SaveInitialScanTree();
        }

        public bool AddNewFolder(string folderName, string fullPath)
        {
            // The duplicate check compares FullPath with ordinal, case-sensitive string equality,
            // so "C:\Photos" and "c:\photos" count as different folders. When a match exists, the
            // method returns false and leaves the tree unchanged.
            var exists = _scanTree.Where(fldr => fldr.FullPath == fullPath).Any();
            if (exists) return false;
            _scanTree.AddTopLevelParent(folderName, fullPath);
            return true;
        }
       


        public void RenableChild(TreeFolder treeFolder)
        {
            // Enables the children and rescans the node before refreshing icons and then counts.
            // DisableChild hides the children and refreshes only the counts.
            treeFolder.EnableAllChildren();
            treeFolder.RescanNode(true);
            _scanTree.RefreshStatusIcons();
            _scanTree.FullRefreshCounts();
        }

        public void DisableChild(TreeFolder treeFolder)
        {
            treeFolder.HideAllChildren();
            _scanTree.FullRefreshCounts();
        }


        public ILogger Logger
        {
            get
            {
                return _logger;
            }
        }


        public IDranorelOAuthServices OauthService
        {
            get
            {
                return _oauthServices;
            }
        }

        public void RemoveTreeFolder(TreeFolder folder)
        {
            _scanTree.RemoveFolder(folder);
        }

       


        /// <summary>
        /// A new SimpleCommand is built on every get with no CanExecute predicate, so the command
        /// is always enabled; the same holds for ShowCompletedCommand.
        /// </summary>
        public SimpleCommand ShowFolderPickerCommand
        {
            get
            {
                return new SimpleCommand(ShowFolderPicker);
            }
        }

        public SimpleCommand ShowCompletedCommand
        {
            get
            {
                return new SimpleCommand(ShowCompleted);
            }
        }


        public bool BrowserVisible
        {
            get
            {
                return _browserVisible;
            }
            set
            {
                Set(ref _browserVisible, value);
            }
        }


        public string LoginMenuVisible
        {
            get
            {
                return _loginMenuVisible;
            }
            set
            {
                Set(ref _loginMenuVisible, value);
            }
        }

        public string LoginUIVisible
        {
            get
            {
                return _loginUIVisible;
            }
            set
            {
                Set(ref _loginUIVisible, value);
            }
        }


        public string IntersitalAdVisible
        {
            get
            {
                return _intersitalAdVisible;
            }
            set
            {
                Set(ref _intersitalAdVisible, value);
            }
        }

        public string FolderPickerVisible
        {
            get
            {
                return _foldePickerVisible;
            }
            set
            {
                Set(ref _foldePickerVisible, value);
            }
        }

        public string CompletedVisible
        {
            get
            {
                return _completedVisible;
            }
            set
            {
                Set(ref _completedVisible, value);
            }
        }

        public string ManageFoldersVisible
        {
            get
            {
                return _manageFoldersVisible;
            }
            set
            {
                Set(ref _manageFoldersVisible, value);
            }
        }

        public bool OnboardingNextEnabled
        {
            get
            {
                return _onboardingNextEnabled;
            }
            set
            {
                Set(ref _onboardingNextEnabled, value);
            }
        }

        public bool FolderPickerNextEnabled
        {
            get
            {
                return _folderPickerNextEnabled;
            }
            set
            {
                Set(ref _folderPickerNextEnabled, value);
            }
        }

        /// <summary>
        /// Set true by ShowLoginView and set false by LoginDocumentReady and LoginCompleted.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                Set(ref _isBusy, value);
            }
        }

        private string _nowDisplay = "";
        public string NowDisplay
        {
            get
            {
                return _nowDisplay;
            }
            set
            {
                Set(ref _nowDisplay, value);
            }
        }

        public void CloseApp()
        {
        }


        /// <summary>
        /// Counts the picked folders, the entries marked Include, as the save does.
        /// </summary>
        public int PickedFolderCount
        {
            get
            {
                return _scanTree.Count(folder => folder.Include);
            }
        }

        public string CompletedThanksText
        {
            get
            {
                var name = "";
              
                return Resources.Complete_Thanks + (String.IsNullOrEmpty(name) ? "" : " ") + name + "!";
            }
        }
    }
}
