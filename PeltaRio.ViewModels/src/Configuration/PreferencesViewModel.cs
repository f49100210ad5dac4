/*
 * Backs the preferences screen. It shows the account's storage use and a random greeting, holds a
 * folder tree where the user picks which folders to watch, and keeps upload progress counts. Init
 * stores every service before any other member can use it, then loads the scan tree into
 * FolderPickerList. Folder changes go to the repository first, then to the scan tree and the file
 * watcher, and the engine is woken through WakeEngine. The upload callbacks share _previousFile to
 * move the uploading flag from one folder to the next and to recount progress.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using PeltaRio;
using PeltaRio.Core;
using PeltaRio.Core.Models; 
using PeltaRio.Core.Files;
using PeltaRio.Core.Services;
using PeltaRio.Core.Storage;
using PeltaRio.Core.Models.People;
using Resources = PeltaRio.Core.Resources;

namespace PeltaRio.ViewModels.Configuration
{
	/// <summary>
	/// Every service field stays null until Init has run, so Init must be awaited before any other
	/// method or before RefreshUsageStastics is called.
	/// </summary>
	public class PreferencesViewModel : ViewModelBase
	{
		#region Events
		/// <summary>
		/// Raised only when RefreshUsageStastics has parsed an absolute icon URI from the account
		/// info. The event args are null.
		/// </summary>
		public event EventHandler UserIconUriChanged;

		/// <summary>
		/// Raised with null args after AddNewFolder succeeds and after RemoveIgnoredFolder, once
		/// the tree, repository and watcher have been updated.
		/// </summary>
		public event EventHandler WakeEngine;
		#endregion Events

		#region Properties
		/// <summary>
		/// Exposed by VersionString, which has no setter, so its change is only announced by
		/// RefreshUsageStastics.
		/// </summary>
		private string _appVersion;

		private IPeopleService _peopleService;

		private IDranorelFileServices _fileServices;

		private ILogger _logger;

		private IRepository _repository;

		private ISettings _settings;

		private IFileWatcherServices _fileWatcher;

		private INotificationManager _notificationManager;

		private IScanTree _scanTree;

    // List of random languagues to say "Hello" and how to say
    private List<HelloInfo> _helloMessages = new List<HelloInfo>
		{
			new HelloInfo { HelloText = "Hej {0}", Language = "Dutch" },
			new HelloInfo { HelloText = "Ter {0}", Language = "Estonian"},
			new HelloInfo { HelloText = "こんにちは {0}", Language = "Japanese" },
			new HelloInfo { HelloText = "नमस्ते {0}", Language = "Hindi" },
			new HelloInfo { HelloText = "Здравствуйте {0}", Language = "Russian" },
			new HelloInfo { HelloText = "Bonjour {0}", Language = "French" },
			new HelloInfo { HelloText = "안녕하세요 {0}", Language = "Korean" },
			new HelloInfo { HelloText = "nuqneH {0}", Language = "Klingon" },
			new HelloInfo { HelloText = "Hei {0}", Language = "Norwegian" },
			new HelloInfo { HelloText = "Ciao {0}", Language = "Italian" },
			new HelloInfo { HelloText = "Γεια {0}", Language = "Greek" },
			new HelloInfo { HelloText = "Olá, {0}", Language = "Portuguese" },
			new HelloInfo { HelloText = "Hola {0}", Language = "Spanish" },
		};
		
    // Random number generator.  Seed based upon the current time
    // Used to select a random greeting language
    private Random _randomizer = new Random((Int32)DateTime.Now.Ticks);

    // Object containing information about how to greet viewer
		private static HelloInfo _helloInfo;

		/// <summary>
		/// Holds the scan tree as an ObservableCollection. It is null if the `as` cast in
		/// PopulateFolderSelector fails.
		/// </summary>
		private ObservableCollection<TreeFolder> _localScanTree;

		/// <summary>
		/// Holds a percentage: for example, 2500000000 bytes used of 10000000000 gives 25.
		/// </summary>
		private double _percentUsed;

		/// <summary>
		/// Placeholder shown until an account fetch succeeds or a cached value is read back.
		/// </summary>
		private string _usageMessage = PeltaRio.Core.Resources.Preferences_UsageInfoNotAvailable;

		private string _helloMessage = "Bonjour!";

		private string _languageMessage = string.Format(PeltaRio.Core.Resources.Preferences_Account_HowToSay, "French");

		/// <summary>
		/// Default images, shown until the account info supplies valid absolute URIs.
		/// </summary>
		private Uri _userIcon = new Uri("pack://application:,,,/UserInterface;Component/Images/preferences/usericon.png");

		private Uri _userCover = new Uri("pack://application:,,,/UserInterface;Component/Images/preferences/background.png");

		private int _filesRemaining;

		private int _filesCompleted;

		private double _progressPercent;

		private string _currentStatusMessage;

		private string _waitCursorColor = "#FFFFFF";

		/// <summary>
		/// The last file passed to BeginFileUpload. Its folder node is cleared when the upload
		/// moves to another folder or when UploadSessionCompleted resets this field to null.
		/// </summary>
		private UploadrFile _previousFile;
		#endregion Properties

		#region Methods

		/// <summary>
		/// The fields are assigned first because PopulateFolderSelector reads _repository and
		/// _scanTree.
		/// </summary>
		public async Task Init(IScanTree scanTree, IDranorelFileServices fileServices, IFileWatcherServices fileWatcher, IPeopleService peopleService, ILogger logger, IRepository repository, ISettings settings, INotificationManager notificationManager, string appVersion)
		{
			_scanTree = scanTree;

			_fileServices = fileServices;

			_peopleService = peopleService;

			_logger = logger;

			_repository = repository;

			_settings = settings;

			_fileWatcher = fileWatcher;

			_appVersion = appVersion;

			_notificationManager = notificationManager;

      // Load Folder Selector (first use of _scanTree, this will load and initialize it)
      await PopulateFolderSelector();
		}

		/// <summary>
		/// This is async void, so callers can't await it, and an exception thrown after the first
		/// await is not returned to the caller. All five read-only properties are announced at the
		/// end, whether or not the fetch succeeded.
		/// </summary>
		public async void RefreshUsageStastics()
		{
			PersonGetInfoResponse personInfo = await _peopleService.GetUserInfoAsync();

			double used;

			double total;

			double usage;

			if (personInfo != null && personInfo.person != null)
			{
				// The storage counters are converted from their content values. A total of zero
				// makes the percentage below Infinity or NaN.
				used = Convert.ToDouble(personInfo.person.storage.used._content);

				total = Convert.ToDouble(personInfo.person.storage.total._content);

				_percentUsed = used / total * 100.0;

				// Bytes to gigabytes of 1000000000 bytes, e.g. 5000000000 bytes gives 5.00, the
				// same unit as the quota on the free branch below.
				usage = used / 1000000000;

				// When ispro is nonzero, the text gives only the amount used. Otherwise it gives
				// used of quota in the same unit: 2500000000 of 10000000000 shows "2.50" and 10.
				if (personInfo.person.ispro != 0)
				{
					_usageMessage = string.Format("{0} {1}, {2}", personInfo.person.photos.count._content, Resources.Common_Photos, string.Format(Resources.Preferences_Account_UnlimitedStorage, $"{usage:0.00}"));
				}
				else
				{
					_usageMessage = string.Format("{0} {1}, {2}", personInfo.person.photos.count._content, Resources.Common_Photos, string.Format(Resources.Preferences_UsedOf, $"{usage:0.00}", total / 1000000000));
				}

				Uri iconUri;

				// TryCreate keeps the current icon when the URL is missing or relative, and the
				// change event fires only when the icon is replaced.
				if (Uri.TryCreate(personInfo.person.iconurls.medium, UriKind.Absolute, out iconUri))
				{
					UserIcon = iconUri;

					if (UserIconUriChanged != null)
					{
						UserIconUriChanged(this, null);
					}
				}

				Uri coverUri;

				if (Uri.TryCreate(personInfo.person.coverphoto_url.l, UriKind.Absolute, out coverUri))
				{
					UserCover = coverUri;
				}

				// The text is cached so that a later fetch returning no person can still show the
				// last known usage.
				await _repository.PutSettingAsync("USAGE_INFO", _usageMessage);
			}
			else
			{
				_usageMessage = await _repository.GetSettingAsync("USAGE_INFO", Resources.Preferences_UsageInfoNotAvailable);
			}

			// _helloInfo is static, so once a greeting has been picked it stays the same for every
			// instance for the rest of the process.
			if (_helloInfo == null)
			{
        // If not already greeted, select "random" greeting
				_helloInfo = _helloMessages[_randomizer.Next(_helloMessages.Count())];
			}

			// The user's name fills the {0} slot of the chosen greeting.
			_helloMessage = string.Format(_helloInfo.HelloText, _settings.FullNameOrUserName);

			_languageMessage = string.Format(Resources.Preferences_Account_HowToSay, _helloInfo.Language);

			this.RaisePropertyChanged(() => this.UsagePercent);
			this.RaisePropertyChanged(() => this.UsageMessage);
			this.RaisePropertyChanged(() => this.VersionString);
			this.RaisePropertyChanged(() => this.LanguageMessage);
			this.RaisePropertyChanged(() => this.HelloMessage);
		}

		public ObservableCollection<TreeFolder> FolderPickerList
		{
			get { return _localScanTree; }

			set { Set(ref _localScanTree, value); }
		}

		public string VersionString
		{
			get { return _appVersion; }
		}

		public double UsagePercent
		{
			get { return _percentUsed; }
		}

		public string UsageMessage
		{
			get { return _usageMessage; }
		}

		public string HelloMessage
		{
			get { return _helloMessage; }
		}

		public string LanguageMessage
		{
			get { return _languageMessage; }
		}

		public int FilesRemaining
		{
			get { return _filesRemaining; }

			set { Set(ref _filesRemaining, value); }
		}

		public int FilesCompleted
		{
			get { return _filesCompleted; }

			set { Set(ref _filesCompleted, value); }
		}

		public Uri UserIcon
		{
			get { return _userIcon; }

			set { Set(ref _userIcon, value); }
		}

		public double ProgressPercent
		{
			get { return _progressPercent; }

			set { Set(ref _progressPercent, value); }
		}

		public string CurrentStatusMessage
		{
			get { return _currentStatusMessage; }

			set { Set(ref _currentStatusMessage, value); }
		}

		public Uri UserCover
		{
			get { return _userCover; }

			set { Set(ref _userCover, value); }
		}

		/// <summary>
		/// Returns false, and starts no scan, when the path is already a top-level folder. The
		/// using block disposes the scan notification on both the early return and the normal
		/// return.
		/// </summary>
		public async Task<bool> AddNewFolder(string folderName, string path, string driveSerialNumber = null)
		{
			using (var scan = _notificationManager.Begin(ScanType.PreferencesFolder, await _repository.GetMaxFileId()))
			{
				if (string.IsNullOrEmpty(driveSerialNumber))
				{
					// When the caller gives no serial number, it is looked up from the path.
					driveSerialNumber = DriveSerialNumber.Instance.GetSerialNumber(path);
				}

				if (await _repository.IsTopLevelFolder(driveSerialNumber, path))
				{
					return false;
				}

				TopLevelFolder topLevelFolder = await _repository.AddTopLevelFolderAsync(folderName, driveSerialNumber, path);

				await _logger.AddEntryAsync(LogEntry.LogLevel.Statistics, "Added New Top Level Folder", path);

				// Taken before the tree is changed. It is used only by AddTopLevelParent in the
				// branch where no node exists for the path.
				List<TreeFolder> distantChildren = _scanTree.FindDistantChildren(path);

				var newTreeFolder = _scanTree.FindNode(path);

				// An existing node for the path is promoted to a root and re-keyed to the new
				// top-level id, and its stored child folders are retargeted. No scan is started on
				// this branch.
				if (newTreeFolder != null)
				{
					newTreeFolder.IsRoot = true;

					_scanTree.Add(newTreeFolder);

					// The cast throws if the existing node has no top-level id.
					newTreeFolder.ResetTopLevelId((long)newTreeFolder.TopLevelFolderId, topLevelFolder.TopLevelFolderId);
					
          // Do this so that all paths within DB reflect new top level folder
          await _repository.RetargetChildFolders(path, newTreeFolder, newTreeFolder.Parent);
 				}
				else
				{
					// No node exists for the path, so a new top-level node is built and scanned
					// under this method's scan notification.
					TreeFolder newTopLevelTreeFolder = await _scanTree.AddTopLevelParent(folderName, path, topLevelFolder.TopLevelFolderId, distantChildren);

					await _fileServices.Scan(newTopLevelTreeFolder, scan);
				}

        // Mark Tree to visually reflect changes
				_scanTree.RefreshStatusIcons();

        // Refresh FolderPickerList on Preferences window
        this.RaisePropertyChanged(() => this.FolderPickerList);

        // Rebuild watcher based upon new selections
        await RefreshFileWatcherService();

				ClearOverallProgress();

				if (WakeEngine != null)
				{
					WakeEngine(this, null);
				}

				return true;
			}
		}

		/// <summary>
		/// A folder with a parent loses its top-level record, if it has one, and its stored
		/// children are retargeted back to that parent. A root folder's record is removed with the
		/// extra flag set. After that, the watcher and the counts are rebuilt, a running scan is
		/// cancelled, and the node is taken out of the tree.
		/// </summary>
		public async Task RemoveFolder(TreeFolder folder)
		{
			if (folder.Parent != null)
			{
				if (folder.TopLevelFolderId != null)
				{
					await _repository.RemoveTopLevelFolderAsync((long)folder.TopLevelFolderId);
				}

				await _repository.RetargetChildFolders(folder.FullPath, folder.Parent, folder);
			}
			else if (folder.TopLevelFolderId != null)
			{
				await _repository.RemoveTopLevelFolderAsync((long)folder.TopLevelFolderId, true);
			}

			await RefreshFileWatcherService();

			await RefreshOverallProgress();

			if (folder.IsScanning)
			{
				// The cast throws if a scanning folder has no top-level id.
				_fileServices.CancelScan((long)folder.TopLevelFolderId);
			}

			_scanTree.RemoveTopLevelFolder(folder);
		}

		public string WaitCursorColor
		{
			get { return _waitCursorColor; }

			set { Set(ref _waitCursorColor, value); }
		}

		/// <summary>
		/// FromServer files are left out of the total. For example, Completed 10, Uploaded 5,
		/// FromServer 20 and some status not in the list 3 give a total of 18, 15 completed and 3
		/// remaining.
		/// </summary>
		private async Task RefreshOverallProgress()
		{
			List<FileStatusCounts> countsByStatus = await _repository.GetFileStatusCountsAsync();

			var unfinishedFiles = countsByStatus.Where(fld => "FromServer" != fld.FileStatus);

			var totalCount = unfinishedFiles.Sum(fld => fld.FileCount);

			// Set before FilesRemaining, because the next line reads it back.
			FilesCompleted = countsByStatus.Where(fld => new List<string> { "Completed", "Previously Uploaded", "Pending Upload", "Ignored", "Processing on Server", "Uploaded" }.Contains(fld.FileStatus)).Select(fld => fld.FileCount).Sum();

			FilesRemaining = totalCount - FilesCompleted;
		}

		private void ClearOverallProgress()
		{
		}

		/// <summary>
		/// When the new file's folder differs from the previous file's, the previous folder node
		/// stops showing as uploading. It is marked completed only when the repository reports no
		/// unfinished files for that folder id. After that, the current file's node is marked
		/// uploading and remembered.
		/// </summary>
		public async Task BeginFileUpload(UploadrFile file)
		{
			if (_previousFile != null)
			{
				if (file.FolderId != _previousFile.FolderId)
				{
					if (_previousFile != null)
					{
						TreeFolder mainFolder = _scanTree.FindNode(_previousFile);

						if (mainFolder != null)
						{
							mainFolder.IsUploading = false;

							if (_previousFile.FolderId != null)
							{
								mainFolder.IsCompleted = await _repository.GetUnfinishedFileCount((long)_previousFile.FolderId) == 0;
							}
							else
							{
								await _logger.AddEntryAsync(LogEntry.LogLevel.Warning, "UploadrFile should have had valid newTopLevelFolder id, but didn't " + _previousFile.FullPath);
							}
						}
						else
						{
							await _logger.AddEntryAsync(LogEntry.LogLevel.Warning, "Begin File Upload should have found node for path on new " + _previousFile.FullPath);
						}
					}
				}
			}

			TreeFolder topLevelFolder = _scanTree.FindNode(file);

			if (topLevelFolder != null)
			{
				topLevelFolder.IsUploading = true;
			}
			else
			{
				await _logger.AddEntryAsync(LogEntry.LogLevel.Warning, "Begin File Upload should have found node for path on new:  " + file.FullPath);
			}

			_previousFile = file;
		}

		/// <summary>
		/// Recounts progress after each file. Folder flags are handled by BeginFileUpload and
		/// UploadSessionCompleted.
		/// </summary>
		public async Task EndFileUpload(UploadrFile file)
		{
			await RefreshOverallProgress();
		}

		/// <summary>
		/// Does the same folder cleanup as BeginFileUpload for the last file, clears _previousFile
		/// so the next session starts fresh, then recounts.
		/// </summary>
		public async Task UploadSessionCompleted()
		{
			if (_previousFile != null)
			{
				TreeFolder treeFolder = _scanTree.FindNode(_previousFile);

				if (treeFolder != null)
				{
					treeFolder.IsUploading = false;

					if (_previousFile.FolderId != null)
					{
						treeFolder.IsCompleted = await _repository.GetUnfinishedFileCount((long)_previousFile.FolderId) == 0;
					}
					else
					{
						await _logger.AddEntryAsync(LogEntry.LogLevel.Warning, "UploadrFile should have had valid newTopLevelFolder id, but didn't " + _previousFile.FullPath);
					}
				}

				_previousFile = null;
			}

			await RefreshOverallProgress();
		}

		/// <summary>
		/// This is async void. The node is excluded and its children hidden even when it has no
		/// top-level id; only the repository record needs that id. The counts are fully recomputed
		/// before the status icons are refreshed.
		/// </summary>
		public async void AddIgnoredFolder(TreeFolder folder)
		{
			folder.Include = false;

			folder.HideAllChildren();

			await _logger.AddEntryAsync(LogEntry.LogLevel.Statistics, "Add file to be ignored", folder.FullPath);

			if (folder.TopLevelFolderId == null)
			{
				await _logger.AddEntryAsync(LogEntry.LogLevel.Statistics, "Tree FOlder Did Not Have Top Level Folder");
			}
			else
			{
				await _repository.AddIgnoreFolderAsync((long)folder.TopLevelFolderId, folder.DriveSerialNumber, folder.FullPath);
			}

			_scanTree.FullRefreshCounts();

			_scanTree.RefreshStatusIcons();
		}

		/// <summary>
		/// The distant children are taken before the node is rescanned. The node is reset to New
		/// and its ignore record removed before the scan. The icons are refreshed before and after
		/// the scan, so the tree shows its state both while the scan runs and when it ends.
		/// </summary>
		public async void RemoveIgnoredFolder(TreeFolder folder)
		{
			using (var scan = _notificationManager.Begin(ScanType.PreferencesIncludeFolder, await _repository.GetMaxFileId()))
			{
				List<TreeFolder> distantChildren = _scanTree.FindDistantChildren(folder.FullPath);

				folder.Include = true;

				folder.Status = TreeFolder.NodeStatus.New;

				folder.RescanNode(true, distantChildren);

				await _logger.AddEntryAsync(LogEntry.LogLevel.Statistics, "Remove File to be Included", folder.FullPath);

				await _repository.RemoveIgnoredFolderAsync(folder);

				_scanTree.RefreshStatusIcons();

				await _fileServices.Scan(folder, scan);

				_scanTree.RefreshStatusIcons();

				ClearOverallProgress();

				if (WakeEngine != null)
				{
					WakeEngine(this, null);
				}
			}
		}

		/// <summary>
		/// The ignore folders are awaited before the tree is initialised. FolderPickerList is
		/// announced again explicitly after being set.
		/// </summary>
		public async Task PopulateFolderSelector()
		{
			await _repository.GetIgnoreFoldersAsync();

      // Load Scan Tree (containing new files to be uploaded)
      await _scanTree.InitializeForPreferences();

			FolderPickerList = _scanTree as ObservableCollection<TreeFolder>;

			RaisePropertyChanged(() => this.FolderPickerList);
		}

		/// <summary>
		/// Stops all watching, then starts one watch for each top-level folder now in the
		/// repository, so the watchers match the stored folders after an add or remove.
		/// </summary>
		private async Task RefreshFileWatcherService()
		{
			_fileWatcher.Stop();

			List<TopLevelFolder> topLevelFolders = await _repository.GetTopLevelFoldersAsync();

			foreach (TopLevelFolder eachFolder in topLevelFolders)
			{
				_fileWatcher.StartWatching(eachFolder);
			}
		}
		
		/// <summary>
		/// HelloText is a format string whose {0} takes the user's display name. Language fills the
		/// how-to-say message.
		/// </summary>
		private class HelloInfo
		{
			public string HelloText { get; set; }

			public string Language { get; set; }
		}
		#endregion Methods
	}
}
