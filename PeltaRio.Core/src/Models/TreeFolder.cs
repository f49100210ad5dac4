using PeltaRio.Core.Files;
using PeltaRio.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace PeltaRio.Core.Models
{
	/// <summary>
	/// Helper class for generating the folder structure file for the upload list
	/// </summary>
	public class TreeFolder : INotifyPropertyChanged
	{
		// Store these outside the code so we don't hit the resource repeatedly
		static Uri _standardFolderImageUri = new Uri("pack://application:,,,/UserInterface;Component/Images/Onboarding/folder.png");
		static Uri _dropBoxFolderImageUri = new Uri("pack://application:,,,/UserInterface;Component/Images/Onboarding/dropbox_logo.png");
		static Uri _picturesFolderImageUri = new Uri("pack://application:,,,/UserInterface;Component/Images/Onboarding/pictures_folder.png");

		#region Constructor

		bool _isScanning;
		bool _isDirty;
		bool _isUploading;
		bool _isCompleted;
		bool _hasError;
		bool _hasScanned;
		string _folderName = string.Empty;
		private IDranorelFileServices _fileServices;
		bool _include;
		bool _includeEnabled = true;
		public IEnumerable<UploadrFile> _childFiles = null;
		int _childFolderCount;
		int _pictureCount;
		int _thisPictureCount;
		int _thisFolderCount;
		string _fullPath;
		NodeStatus _lastState = NodeStatus.New;
		NodeStatus _status = NodeStatus.New;
		bool _hasChildFiles;

		/// <summary>
		/// The file services are handed on to every child created in RefreshChildren, so one
		/// instance serves the whole tree.
		/// </summary>
		public TreeFolder(IDranorelFileServices fileServices)
		{
			_fileServices = fileServices;
		}
		#endregion

		#region Status

		/// <summary>
		/// Each of the three state setters below only acts on a real change, then asks the ScanTree
		/// to recompute icons for the whole tree, since a child's state can change every ancestor's
		/// status.
		/// </summary>
		public bool IsScanning
		{
			get
			{
				return _isScanning;
			}

			set
			{
				if (_isScanning != value)
				{
					_isScanning = value;
					FirePropertyChanged("IsScanning");
					ScanTree.RefreshStatusIcons();
				}
			}
		}

		public bool IsUploading
		{
			get
			{
				return _isUploading;
			}
			set
			{
				if (_isUploading != value)
				{
					_isUploading = value;
					FirePropertyChanged("IsUploading");
					ScanTree.RefreshStatusIcons();
				}
			}
		}

		public bool IsCompleted
		{
			get
			{
				return _isCompleted;
			}
			set
			{
				if (_isCompleted != value)
				{
					_isCompleted = value;
					FirePropertyChanged("IsCompleted");
					ScanTree.RefreshStatusIcons();
				}
			}
		}

		public bool HasError
		{
			get
			{
				return _hasError;
			}
			set
			{
				if (_hasError != value)
				{
					_hasError = value;
					FirePropertyChanged("HasError");
				}
			}
		}

		public bool HasScanned
		{
			get
			{
				return _hasScanned;
			}
			set
			{
				if (_hasScanned != value)
				{
					_hasScanned = value;
					FirePropertyChanged("HasScanned");
				}
			}
		}

		/// <summary>
		/// Uploading outranks Scanning, which outranks Completed, then Scanned, then New; an
		/// excluded folder is always Ignored whatever its children do. The level argument is passed
		/// in but never read.
		/// </summary>
		private void RefreshNodeStatus(int level)
		{
			// Determine our current state based on our internal values
			if (!Include)
			{
				// Flip to ignored
				Status = NodeStatus.Ignored;
			}
			else if (HasChildren)
			{
				// check for an uploading child
				if (Children.Any(chld => chld.Status == NodeStatus.Uploading) || IsUploading)
				{
					Status = NodeStatus.Uploading;
				}
				// then for a scanning child
				else if (Children.Any(chld => chld.Status == NodeStatus.Scanning) || IsScanning)
				{
					Status = NodeStatus.Scanning;
				}
				// then for completed with ignored
				else if (Children.All(chld => (chld.Status == NodeStatus.Completed || chld.Status == NodeStatus.Ignored) && IsCompleted))
				{
					Status = NodeStatus.Completed;
				}
				else if (HasScanned)
				{
					Status = NodeStatus.Scanned;
				}
				else
				{
					Status = NodeStatus.New;
				}
			}
			// else children are done update and icon
			else if (IsUploading)
			{
				Status = NodeStatus.Uploading;
			}
			else if (IsScanning)
			{
				Status = NodeStatus.Scanning;
			}
			else if (IsCompleted)
			{
				Status = NodeStatus.Completed;
			}
			else if (HasScanned)
			{
				Status = NodeStatus.Scanned;
			}
			else
			{
				Status = NodeStatus.New;
			}
		}

		public bool HasChildren
		{
			get
			{
				return Children != null && Children.Count > 0;
			}
		}

		/// <summary>
		/// Children are refreshed before their parent, so a parent's Any/All checks see its
		/// children's new status.
		/// </summary>
		private void RefreshStatus(TreeFolder parent, int level = 0)
		{
			level++;
			if (parent.HasChildren)
			{
				foreach (TreeFolder child in parent.Children)
				{
					RefreshStatus(child, level);
				}
			}

			parent.RefreshNodeStatus(level);
		}

		public void RefreshStatusIcons()
		{
			RefreshStatus(this, 0);
		}
		#endregion

		#region General Properties

		/// <summary>
		/// If this is the root folder, this is the serial number of the drive it represents.
		/// </summary>
		public string DriveSerialNumber { get; set; }

		public string FolderName
		{
			get
			{
				return _folderName;
			}
			set
			{
				_folderName = value;
				FirePropertyChanged("FolderName");
			}
		}

		public IScanTree ScanTree { get; set; }
		#endregion

		#region INotifyPropertyChange Members

		public event PropertyChangedEventHandler PropertyChanged;

		private void FirePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion

		/// <summary>
		/// Zero photos with zero folders reads as "no photos"; folders only, with no photos, falls
		/// through to the last line.
		/// </summary>
		public string Description
		{
			get
			{
				if (Status == NodeStatus.Ignored)
					return Resources.Common_NotSelectdForUpload;

				if (PictureCount == 0 && ChildFolderCount == 0)
					return Resources.Common_NoPhotos;

				if (ChildFolderCount == 0 && PictureCount > 0)
					return string.Format("{0} {1}", PictureCount, Resources.Common_Pictures);

				if (ChildFolderCount > 0 && PictureCount > 0)
					return string.Format("{0} {1}, {2} {3} ", ChildFolderCount, Resources.Common_Folders, PictureCount, Resources.Common_Pictures);

				return string.Format("{0} {1}", ChildFolderCount, Resources.Common_Folders);
			}
		}

		/// <summary>
		/// Same branches as Description, but the mixed case also shows ThisPictureCount, the photos
		/// directly in this folder, beside the recursive total.
		/// </summary>
		public string FullDescription
		{
			get
			{
				if (Status == NodeStatus.Ignored)
					return Resources.Common_NotSelectdForUpload;

				if (PictureCount == 0 && ChildFolderCount == 0)
					return Resources.Common_NoPhotos;

				if (ChildFolderCount == 0 && PictureCount > 0)
					return string.Format("{0} {1}", PictureCount, Resources.Common_Pictures);

				if (ChildFolderCount > 0 && PictureCount > 0)
					return string.Format("{0} {1}, {2} {3}, {4} {5}", ChildFolderCount, Resources.Common_Folders, ThisPictureCount, Resources.Common_Photos, PictureCount, Resources.Common_TotalPhotos);

				return string.Format("{0} {1}", ChildFolderCount, Resources.Common_Folders);
			}
		}

		/// <summary>
		/// Raises change notices without changing anything, so bound views re-read Include and
		/// Description.
		/// </summary>
		public void UpdateUI()
		{
			FirePropertyChanged("Include");
			FirePropertyChanged("Description");
		}
		#region Actions

		/// <summary>
		/// Setting Include resets Status to New or Ignored straight away; RefreshStatusIcons may
		/// later replace New with a status worked out from the flags.
		/// </summary>
		public bool Include
		{
			get
			{
				return _include;
			}
			set
			{
				if (_include != value)
				{
					_include = value;
					Status = value ? NodeStatus.New : NodeStatus.Ignored;
					FirePropertyChanged("Include");
					FirePropertyChanged("Description");
				}
			}
		}

		public bool IncludeEnabled
		{
			get
			{
				return _includeEnabled;
			}
			set
			{
				_includeEnabled = value;
			}
		}
		#endregion

		#region Tree Members
		public TreeFolder Parent { get; set; }

		/// <summary>
		/// Both add and remove assume Children has been created, by RefreshChildren or an
		/// assignment; after HideAllChildren it is null.
		/// </summary>
		public void AddNewChild(TreeFolder child)
		{
			Children.Add(child);
			FirePropertyChanged("Children");
		}

		public void RemoveChild(TreeFolder child)
		{
			Children.Remove(child);
			FirePropertyChanged("Children");
		}

		public ObservableCollection<TreeFolder> Children { get; set; }

		public IEnumerable<UploadrFile> ChildFiles
		{
			get
			{
				return _childFiles;
			}
			// Count() enumerates the sequence once to set HasChildFiles; a lazy query will be run
			// again by later readers.
			set
			{
				_childFiles = value;
				FirePropertyChanged("ChildFiles");
				if (_childFiles != null)
					this.HasChildFiles = _childFiles.Count() > 0;
				else
					this.HasChildFiles = false;
			}
		}
		/// <summary>
		/// Returns PictureCount, the recursive total, even when not recursive, so then it is
		/// whatever value was last stored. On a path or access error the counts keep whatever had
		/// been reached.
		/// </summary>
		int RefreshPhotoCounts(bool recursive)
		{
			try
			{
				var dirInfo = new DirectoryInfo(FullPath);
				var files = dirInfo.GetFiles().ToArray().Where(dir =>
				{
					try
					{
						return !dir.Attributes.HasFlag(FileAttributes.Hidden);
					}
					catch { }

					return false;
				});

				ThisPictureCount = 0;
				foreach (var file in files)
				{
					// Increments the property, so each photo counted raises a change notice.
					if (!file.Attributes.HasFlag(System.IO.FileAttributes.Hidden) && Common.IsPicture(file.Extension))
						ThisPictureCount++;
				}

				if (recursive)
				{
					// Example: 3 photos here plus children holding 5 and 2 gives PictureCount 10.
					PictureCount = ThisPictureCount;
					if (Children != null)
					{
						foreach (var child in Children)
						{
							PictureCount += child.RefreshPhotoCounts(recursive);
						}
					}
				}
			}
			catch (System.IO.PathTooLongException)
			{

			}
			catch (UnauthorizedAccessException)
			{
				// not allowed to see this one!
			}

			return PictureCount;
		}

		/// <summary>
		/// A folder the user may not read keeps its counts, as the photo count does; a missing
		/// folder throws to the caller.
		/// </summary>
		int RefreshFolderCounts(bool recursive)
		{
			var dirInfo = new DirectoryInfo(FullPath);
			try
			{
				ThisFolderCount = dirInfo.GetDirectories().Where(dir =>
				{
					return !dir.Attributes.HasFlag(FileAttributes.Hidden);
				}).Count();
			}
			catch (UnauthorizedAccessException)
			{
				// not allowed to see this one!
				return ChildFolderCount;
			}

			if (recursive)
			{
				ChildFolderCount = ThisFolderCount;
				if (Children != null)
				{
					foreach (var child in Children)
					{
						ChildFolderCount += child.RefreshFolderCounts(recursive);
					}
				}
			}

			return ChildFolderCount;
		}

		/// <summary>
		/// Rebuilds Children from disk each time. A folder found in distantChildren is reused with
		/// its existing state and re-parented here; it is not checked against ShouldIncludeFolder.
		/// New folders inherit drive, top-level id and ScanTree, and start included. Returns false
		/// only when this folder does not exist; a caught error still returns true, possibly with a
		/// partial list.
		/// </summary>
		public bool RefreshChildren(bool recursive, List<TreeFolder> distantChildren)
		{
			try
			{
				Children = new ObservableCollection<TreeFolder>();
				var dirInfo = new DirectoryInfo(FullPath);
				if (!dirInfo.Exists)
					return false;

				var dirs = dirInfo.GetDirectories().Where(dir =>
				{
					return !dir.Attributes.HasFlag(FileAttributes.Hidden);
				});

				foreach (var dir in dirs)
				{
					if (dir.Exists)
					{
						// do we have one in the distant children list?
						if (distantChildren != null)
						{
							var dChild = distantChildren.Where(fldr => fldr.FullPath.EqualsPath(dir.FullName)).FirstOrDefault();
							if (dChild != null)
							{
								dChild.Parent = this;
								Children.Add(dChild);
								continue;
							}
						}

						if (Common.ShouldIncludeFolder(dir.FullName))
						{
							Children.Add(new TreeFolder(_fileServices)
							{
								FolderName = dir.Name,
								FullPath = dir.FullName,
								Status = NodeStatus.New,
								DriveSerialNumber = this.DriveSerialNumber,
								TopLevelFolderId = this.TopLevelFolderId,
								Include = true,
								IsRoot = false,
								Parent = this,
								ScanTree = this.ScanTree
							});
						}
					}
				}

				// Runs whether or not recursive is set, so the whole subtree below is always
				// rebuilt.
				foreach (var child in Children)
				{
					child.RefreshChildren(recursive, distantChildren);
				}
			}
			catch (System.IO.PathTooLongException)
			{

			}
			catch (UnauthorizedAccessException)
			{
				// not allowed to see this one!
			}
			catch (FileNotFoundException ex)
			{
				ReportingTriggers.AppHandledException(ex);
			}
			catch (DirectoryNotFoundException ex)
			{
				ReportingTriggers.AppHandledException(ex);
			}


			return true;
		}
		#endregion

		/// <summary>
		/// Swaps out an old toplevel id with a new one and recursively sets all children
		/// For this to work the old and new top level IDs must be unique.  Yes, I could just change
		/// dirty state and possibly save them all... but this is safe.  If I can't ensure this,
		/// can rescan manully.  Shouldn't ever hit this case tho.
		/// </summary>
		/// <param name="oldTopLevelId"></param>
		/// <param name="newTopLevelId"></param>
		public void ResetTopLevelId(long oldTopLevelId, long newTopLevelId)
		{
			// Only a node already carrying the old id is changed, and the walk stops at any child
			// that does not, so its descendants are left as they are.
			if (this.TopLevelFolderId == oldTopLevelId)
			{
				this.TopLevelFolderId = newTopLevelId;
				if (Children != null)
				{
					foreach (var child in Children)
					{
						child.ResetTopLevelId(oldTopLevelId, newTopLevelId);
					}
				}

				// used to export
				_isDirty = true;
			}
		}

		/// <summary>
		/// When not recursive, Children is left as it is, and only this folder's own counts are
		/// refreshed.
		/// </summary>
		public bool RescanNode(bool recursive = true, List<TreeFolder> distantChildren = null, bool refreshFileCounts = true)
		{
			var dirInfo = new DirectoryInfo(FullPath);
			if (!dirInfo.Exists)
				return false;

			if (recursive)
			{
				RefreshChildren(recursive, distantChildren);
				FirePropertyChanged("Children");
			}

			if (refreshFileCounts)
				RefreshPhotoCounts(recursive);

			RefreshFolderCounts(recursive);

			return true;
		}

		public string RowColor { get; set; }

		/// <summary>
		/// Records the number of children folders
		/// </summary>
		public int ChildFolderCount
		{
			get
			{
				return _childFolderCount;
			}
			set
			{
				if (_childFolderCount != value)
				{
					_childFolderCount = value;
					FirePropertyChanged("ChildFolderCount");
					FirePropertyChanged("Description");
				}
			}
		}

		/// <summary>
		/// Adds the delta to every ancestor up to the root, not to this folder itself; a negative
		/// count subtracts.
		/// </summary>
		void AddToParentCount(TreeFolder parent, int count)
		{
			if (parent != null)
			{
				parent.PictureCount += count;
				parent.AddToParentCount(parent.Parent, count);
			}
		}

		public void AddToParentPhotoCount(int count)
		{
			AddToParentCount(this.Parent, count);
		}

		void AddToParentFolderCount(TreeFolder parent, int count)
		{
			if (parent != null)
			{
				parent.ChildFolderCount += count;
				parent.AddToParentFolderCount(parent.Parent, count);
			}
		}

		public void AddToParentFolderCount(int count)
		{
			AddToParentFolderCount(this.Parent, count);
		}

		/// <summary>
		/// Count of photos, includes children
		/// </summary>
		public int PictureCount
		{
			get
			{
				return _pictureCount;
			}
			set
			{
				_pictureCount = value;
				FirePropertyChanged("PictureCount");
				FirePropertyChanged("Description");
			}
		}

		/// <summary>
		/// Count of photos in this folder only
		/// </summary>
		public int ThisPictureCount
		{
			get
			{
				return _thisPictureCount;
			}
			set
			{
				if (_thisPictureCount != value)
				{
					_thisPictureCount = value;
					FirePropertyChanged("ThisPictureCount");
				}
			}
		}

		/// <summary>
		/// Count of folders in this folder only
		/// </summary>
		public int ThisFolderCount
		{
			get
			{
				return _thisFolderCount;
			}
			set
			{
				if (_thisFolderCount != value)
				{
					_thisFolderCount = value;
					FirePropertyChanged("ThisFolderCount");
				}
			}
		}
		/// <summary>
		/// The full path to this folder
		/// </summary>
		public string FullPath
		{
			get
			{
				return _fullPath;
			}
			set
			{
				_fullPath = value;
				FirePropertyChanged("FullPath");
			}
		}

		/// <summary>
		/// Top level folder Id that this was assigned to when we inserted (for display purposes only)
		/// (we don't store them associated to top level folders but this maintains a link to the one
		/// we set the tree upto in this iteration)
		/// </summary>
		public long? TopLevelFolderId { get; set; }

		public bool IsRoot { get; set; }
		/// <summary>
		/// _lastState records the status most recently set through this property; StartScanning
		/// writes the field directly so EndScanning can restore that status.
		/// </summary>
		public NodeStatus Status
		{
			get
			{
				return _status;
			}
			set
			{
				if (_status != value)
				{
					_lastState = value;

					_status = value;
					FirePropertyChanged("Status");
					FirePropertyChanged("Animating");
					FirePropertyChanged("Description");
				}
			}
		}

		public Uri FolderImage
		{
			get
			{
				// Compared against localized display names, so the special icons follow the
				// folder's name, not its location.
				if (FolderName == Resources.Common_Pictures)
					return _picturesFolderImageUri;
				if (FolderName == Resources.Common_DropBox)
					return _dropBoxFolderImageUri;

				return _standardFolderImageUri;
			}
		}

		public void StartScanning()
		{
			_status = NodeStatus.Scanning;
			FirePropertyChanged("Status");
			FirePropertyChanged("Animating");
		}

		public void EndScanning()
		{
			_status = _lastState;
			FirePropertyChanged("Status");
			FirePropertyChanged("Animating");
		}

		/// <summary>
		/// Leaves Children null, which HasChildren treats as no children; AddNewChild would then
		/// fail until Children is rebuilt.
		/// </summary>
		public void HideAllChildren()
		{
			Children = null;
			FirePropertyChanged("Children");
			FirePropertyChanged("Status");
			FirePropertyChanged("Description");
		}

		public void EnableAllChildren()
		{
			FirePropertyChanged("Children");
			FirePropertyChanged("Status");
			FirePropertyChanged("Description");
		}

		public bool HasChildFiles
		{
			get
			{
				return _hasChildFiles;
			}
			set
			{
				_hasChildFiles = value;
				FirePropertyChanged("HasChildFiles");
			}
		}

		public bool Animating
		{
			get
			{
				return (Status == NodeStatus.Scanning || Status == NodeStatus.Uploading);
			}
		}

		/// <summary>
		/// Each variation of this class has an Icon associated with its type
		/// </summary>
		public enum NodeStatus
		{
			New,
			Scanning,
			Scanned,
			Uploading,
			Completed,
			Warning,
			Ignored,
			/// <summary>
			/// Still holds files to upload.
			/// </summary>
			Toadd,

			/// <summary>
			/// Other names the callers use for the states above.
			/// </summary>
			Hidden = Ignored,
			None = New,
			Complete = Completed
		};
	}
}
