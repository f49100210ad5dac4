/*
 * Keeps an in-memory tree of folders on disk and the picture files in them, and keeps it in step
 * with a repository and with upload progress. The top-level items of the collection are root
 * nodes, and each node owns a Children collection. The initialise methods, AddChildren and
 * CreateTreeFolderRecursively build each node from the file system, count the picture files in it
 * and mark folders on the ignore list as excluded. The count, status and upload-flag methods then
 * walk the finished tree again. RefreshDriveInformation must run before anything that calls
 * GetDriveSerialNumber, because that method reads _diskCollection. Some changes are not made here:
 * they are sent through ScanTreeUpdatedEvent for a handler to apply.
 */
using PeltaRio.Core;
using PeltaRio.Core.Events;
using PeltaRio.Core.Models;
using PeltaRio.Core.Services;
using PeltaRio.Core.Storage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ILogger = PeltaRio.Core.Services.ILogger;
using IScanTree = PeltaRio.Core.Files.IScanTree;
using IDranorelFileServices = PeltaRio.Core.Files.IDranorelFileServices;

namespace PeltaRio.FileModule
{
    /// <summary>
    /// Each item in this collection is a root node; nested folders are reached only through each
    /// node's Children.
    /// </summary>
    public class ScanTree : ObservableCollection<TreeFolder>, IScanTree
    {
        /// <summary>
        /// Sibling rows alternate between these two colours, and the next colour is chosen by
        /// comparing strings for equality.
        /// </summary>
        private const string ROW1_COLOR = "#FFFFFF";
        private const string ROW2_COLOR = "#F3F8FB";
        /// <summary>
        /// An entry matches a file only when it equals the file's extension lower-cased with its
        /// dot included, for example ".jpg" for "a.JPG".
        /// </summary>
        private List<string> _pictureFileTypes;
        /// <summary>
        /// Replaced on every RefreshDriveInformation call and keyed by drive root, such as "C:".
        /// </summary>
        private DiskCollection _diskCollection;

        /// <summary>
        /// Raised for additions and deletions that a handler must apply. ShowHiddenDrive,
        /// RemoveOnMainThread and RemoveFoldersForDrive invoke it without checking for a handler,
        /// so one must be attached before they are called.
        /// </summary>
        public event EventHandler<ScanTreeUpdatedEventArgs> ScanTreeUpdatedEvent;

        private IRepository _repo;
        private IDranorelFileServices _fileServices;
        private ILogger _logger;
        /// <summary>
        /// Static, so the lookup in DropboxPath runs once per process and is shared by every
        /// instance; an empty string means the folder was not found.
        /// </summary>
        private static string _dropboxPath;
        private string _lastUploadingDir;

        public ScanTree(IRepository repo, IDranorelFileServices fileServices, ILogger logger)
        {
            _repo = repo;
            _logger = logger;
            _fileServices = fileServices;
            // The picture types are read once here, and the drive information is not loaded until
            // an initialise or add method runs.
            _pictureFileTypes = Common.GetPictureTypes();
        }

        private void RefreshDriveInformation()
        {
            // A new collection is built each time, so drives attached since the last call are
            // included.
            _diskCollection = new DiskCollection();

            // When Load fails, the logged entry is the only trace, and GetDriveSerialNumber falls
            // back to returning the drive key.
            if (!_diskCollection.Load())
            {
                // Error trying to load disk info, log an error and carry on
                _logger.AddExceptionAsync("RefreshDriveInformation", new Exception("Unknown Error"), "");
            }
        }

        private string GetDriveSerialNumber(string folderPath)
        {
            // The drive key is the path's root less a trailing backslash, upper-cased, for example
            // "C:" from "c:\Users" or "/" from "/home/photos".
            var drive = Path.GetPathRoot(folderPath)?.TrimEnd('\\').ToUpper();
            // A path with no root, such as the relative "photos\2020", gives an empty root, and a
            // null path gives a null root; both return "?".
            if (string.IsNullOrEmpty(drive))
            {
                return "?";
            }

            // A drive the collection does not know about is identified by its key, so the node
            // still has a value that can be compared.
            if (!_diskCollection.ContainsKey(drive))
            {
                return drive;
            }

            return _diskCollection[drive].Volumeserialnumber;
        }

        public List<TreeFolder> FindDistantChildren(string path)
        {
            // Only the top-level items are tested, not nested nodes. InitializeForPreferences uses
            // this to reuse a root that has already been built beneath a folder it is about to
            // scan.
            return this.ToArray().Where(fldr => fldr.FullPath.ContainsPath(path) && !fldr.FullPath.EqualsPath(path)).ToList();
        }

        // Recursive function to scan directory and populate tree
        // Folders in the same level are cycled through so adjacent folder have differing
        // row colors
        private void AddChildren(TreeFolder treeFolderInfo, bool populateCounts, List<IgnoredFolder> ignoredFolders = null, List<TreeFolder> distantChild = null)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(treeFolderInfo.FullPath);
            // A folder that Common.ShouldIncludeFolder rejects gets no counts and no children; it
            // is only logged at debug level.
            if (Common.ShouldIncludeFolder(directoryInfo.FullName))
            {
                if (populateCounts)
                {
                    // Hidden files and names that start with a dot are dropped before the
                    // extensions are checked.
                    var pics = from fil in directoryInfo.GetFiles().ToArray()
                               where !fil.Attributes.HasFlag(FileAttributes.Hidden)
                                  && !fil.Name.StartsWith(".")
                               select fil;

                    // The join yields one row for each matching pair, so an extension listed twice
                    // would count each of its files twice.
                    var files = from exts in _pictureFileTypes
                                join children in pics on exts equals children.Extension.ToLower()
                                select children.FullName;

                   

                    treeFolderInfo.PictureCount = files.Count();
                    // ThisPictureCount keeps this folder's own count. PictureCount then grows with
                    // the totals of its descendants, and RefreshFileCounts rebuilds it later from
                    // ThisPictureCount.
                    treeFolderInfo.ThisPictureCount = treeFolderInfo.PictureCount;
                }

                // An I/O error here is not caught in this method. When the call comes through
                // CreateTreeFolderRecursively, its catch discards the whole node; when it comes
                // from RefreshFromNode, the error reaches the caller.
                DirectoryInfo[] childFolders = directoryInfo.GetDirectories();
                // This starts as the number of direct subfolders, hidden ones included, and the
                // loop below adds each child's descendant count.
                treeFolderInfo.ChildFolderCount = childFolders.Count();

                if (childFolders.Count() > 0)
                {
                    // Folders in the same level are cycled through so adjacent folder have differing 
                    // row colors
                    treeFolderInfo.Children = new ObservableCollection<TreeFolder>();
                    // The first child takes the opposite colour to its parent. For example, a
                    // "#FFFFFF" parent gives children "#F3F8FB", "#FFFFFF", "#F3F8FB", and so on.
                    bool rowColorToggle = treeFolderInfo.RowColor == ROW1_COLOR;
                    foreach (DirectoryInfo childFolder in childFolders.ToList())
                    {
                        if (!treeFolderInfo.Children.ToArray().Where(child => child.FullPath.EqualsPath(childFolder.FullName)).Any())
                        {
                            TreeFolder newNode = CreateTreeFolderRecursively(
                                    treeFolderInfo.TopLevelFolderId,
                                    childFolder.FullName,
                                    rowColorToggle ? ROW2_COLOR : ROW1_COLOR, ignoredFolders, populateCounts: populateCounts, distantChild: distantChild);


                            // Null comes back for hidden, filtered, missing or failed folders, and
                            // they are skipped.
                            if (newNode != null)
                            {
                                newNode.Parent = treeFolderInfo;
                                // Counts are added even when this folder is excluded, so an
                                // ignored parent still reports the totals of the subtree scanned
                                // under it.
                                if (populateCounts)
                                {
                                    treeFolderInfo.PictureCount += newNode.PictureCount;
                                    treeFolderInfo.ChildFolderCount += newNode.ChildFolderCount;
                                }
                                // An excluded parent gets no attached children. The colour flips
                                // only for a child that is attached, so visible rows keep
                                // alternating.
                                if (treeFolderInfo.Include)
                                {
                                    treeFolderInfo.Children.Add(newNode);
                                    rowColorToggle = !rowColorToggle;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                _logger.AddEntryAsync(LogEntry.LogLevel.DEBUG, "Attempt to add a phantom directory", treeFolderInfo.FullPath);
            }
        }

        // Required for onboarding
        private TreeFolder CreateTreeFolderRecursively(long? topLevelFolderId, string folderPath, string rowColor, List<IgnoredFolder> ignoredFolders = null,
            bool populateCounts = true, List<TreeFolder> distantChild = null)
        {
            // A matching node that has already been built is returned as it is: it is not
            // rescanned and its row colour is not changed, and the caller resets its Parent.
            if (distantChild != null)
            {
                var node = distantChild.ToArray().Where(chld => chld.FullPath.EqualsPath(folderPath)).FirstOrDefault();
                if (node != null)
                {
                    return node;
                }
            }



            TreeFolder treeFolderInfo;
            try
            {
                treeFolderInfo = new TreeFolder(_fileServices);
                DirectoryInfo directoryInfo = new DirectoryInfo(folderPath);
                // A missing folder, or one that ShouldIncludeFolder rejects, falls through to the
                // null return.
                if (Common.ShouldIncludeFolder(directoryInfo.FullName) && directoryInfo.Exists)
                {
                    // Hidden folders are skipped unless they have no parent, so a drive root such
                    // as "D:\" that carries the hidden attribute is still scanned.
                    if (!directoryInfo.Attributes.HasFlag(FileAttributes.Hidden) || directoryInfo.Parent == null)
                    {
                        treeFolderInfo.DriveSerialNumber = GetDriveSerialNumber(folderPath);
                        treeFolderInfo.FolderName = directoryInfo.Name;
                        treeFolderInfo.FullPath = directoryInfo.FullName;
                        treeFolderInfo.Include = true;
                        // GetParentFolderTree turns this on for the node at the top of each scan.
                        treeFolderInfo.IsRoot = false;
                        treeFolderInfo.ScanTree = this;
                        treeFolderInfo.RowColor = rowColor;

                        // With a null id, the node keeps whatever value TreeFolder starts with.
                        if (topLevelFolderId != null)
                            treeFolderInfo.TopLevelFolderId = topLevelFolderId;

                        // An ignored folder is matched by its exact path. It is still scanned
                        // below, but the children it finds are not attached.
                        if (ignoredFolders != null)
                            treeFolderInfo.Include = !ignoredFolders.ToArray().Where(fldr =>
                                fldr.Path.EqualsPath(folderPath)).Any();
                        // Filter out ignored folders
                        if (!treeFolderInfo.Include)
                        {
                            treeFolderInfo.HideAllChildren();
                            treeFolderInfo.Status = TreeFolder.NodeStatus.Hidden;
                        }
                        else
                        {
                            treeFolderInfo.Status = TreeFolder.NodeStatus.None;
                        }

                        // The recursion runs inside the try, so an exception anywhere beneath this
                        // folder discards this node and logs the path that failed.
                        AddChildren(treeFolderInfo, populateCounts, ignoredFolders, distantChild);

                        return treeFolderInfo;
                    }
                }
            }

            catch (Exception exc)
            {
                // The log notes whether the folder still exists, which separates a folder removed
                // during the scan from other failures.
                _logger.AddException("CreateTreeFolderRecursively", exc, folderPath + (Directory.Exists(folderPath) ? " Does Exist" : " Does NOT exists"));
            }

            return null;
        }

        /// <summary>
        /// Builds one root. The display name, such as the Desktop resource text, replaces the
        /// folder's own name, and the id is assigned even when it is null.
        /// </summary>
        private TreeFolder GetParentFolderTree(string topLevelName, string path, string rowColor, long? topLevelFolderId = null, List<IgnoredFolder> ignoredFolders = null, bool populateFolderCounts = true, List<TreeFolder> distantChild = null)
        {
            TreeFolder treeFolderInfo = CreateTreeFolderRecursively(
                topLevelFolderId,
                path,
                rowColor,
                ignoredFolders,
                populateFolderCounts,
                distantChild: distantChild);

            if (treeFolderInfo != null)
            {
                treeFolderInfo.FolderName = topLevelName;
                treeFolderInfo.TopLevelFolderId = topLevelFolderId;
                treeFolderInfo.IsRoot = true;

                return treeFolderInfo;
            }

            return null;
        }

        private void AddTreeFolderIfNotNull(TreeFolder folder)
        {
            if (folder != null)
                Add(folder);
        }

        /// <summary>
        /// Rebuilds the tree from nothing with a fixed set of well-known folders, with counts
        /// filled in and no ignore list.
        /// </summary>
        public void InitializeForOnboarding()
        {
            RefreshDriveInformation();
            Clear();
            AddTreeFolderIfNotNull(GetParentFolderTree(Resources.Common_Desktop, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ROW1_COLOR, null, null, true, null));

            AddTreeFolderIfNotNull(GetParentFolderTree(Resources.Common_Download, KnownFolders.GetDefaultPath(KnownFolder.Downloads), ROW2_COLOR, null, null, true, null));
            // An empty DropboxPath fails Directory.Exists, so that root is skipped when the folder
            // is absent.
            var dropboxPath = DropboxPath;
            if (Directory.Exists(dropboxPath))
            {
                AddTreeFolderIfNotNull(GetParentFolderTree(Resources.Common_DropBox, dropboxPath, ROW2_COLOR, null, null, true, null));
            }

            AddTreeFolderIfNotNull(GetParentFolderTree(Resources.Common_Pictures, Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), ROW1_COLOR, null, null, true, null));            
        }

        /// <summary>
        /// Rebuilds the tree from the stored top-level folders and applies the stored ignore list.
        /// Counts are not filled in during this scan.
        /// </summary>
        public async Task InitializeForPreferences()
        {
            RefreshDriveInformation();

            List<IgnoredFolder> ignoredFolders = await _repo.GetIgnoreFoldersAsync();

            await _repo.GetIncompleteFolders();

            Clear();
            var topLevelFolders = await _repo.GetTopLevelFoldersAsync();


            bool rowColorToggle = true;

            // The longest paths are built first. For example, "D:\Pics\2020" is added before
            // "D:\Pics", so the shorter scan finds the built node through FindDistantChildren and
            // reuses it. That node is then both a root and a child.
            foreach (var tlf in topLevelFolders.OrderByDescending(fldr => fldr.Path.Length))
            {

                var distantChildren = FindDistantChildren(tlf.Path);

                AddTreeFolderIfNotNull(GetParentFolderTree(tlf.Name,
                    tlf.Path,
                    rowColorToggle ? ROW1_COLOR : ROW2_COLOR, tlf.TopLevelFolderId, ignoredFolders, populateFolderCounts: false, distantChild: distantChildren));

                // The colour flips even when the folder could not be built, so the colours follow
                // the stored list rather than the roots that were actually added.
                rowColorToggle = !rowColorToggle;
            }
        }

        public static string DropboxPath
        {
            get
            {
                // The first check on the empty string fails, so the lookup falls back to a folder
                // named Dropbox in the user profile. If that folder is missing, an empty string is
                // cached, and a folder created later is not seen while the process runs.
                if (_dropboxPath == null)
                {
                    string db_path = "";
                    if (!Directory.Exists(db_path))
                    {
                        db_path = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                            "Dropbox");
                    }

                    if (!Directory.Exists(db_path))
                    {
                        db_path = "";
                    }

                    _dropboxPath = db_path;
                }

                return _dropboxPath;
            }
        }

        /// <summary>
        /// A node becomes Toadd when the path of any incomplete folder passes ContainsPath against
        /// the node's path; otherwise it becomes Complete. Hidden nodes keep their status, but the
        /// walk still descends into their children.
        /// </summary>
        private void MarkFoldersAsCompleted(List<UploadrFolder> incompleteFolders, IEnumerable<TreeFolder> folders = null)
        {
            if (folders == null)
                folders = this;

            foreach (TreeFolder folder in folders.ToList())
            {
                if (folder.Status != TreeFolder.NodeStatus.Hidden)
                    folder.Status = incompleteFolders.ToArray().Where(fldr => fldr.FullPath.ContainsPath(folder.FullPath)).Any() ?
                            TreeFolder.NodeStatus.Toadd : TreeFolder.NodeStatus.Complete;

                if (folder.Children != null)
                    MarkFoldersAsCompleted(incompleteFolders, folder.Children);
            }

        }

        public bool HasDefaultFolders()
        {
            // Only root nodes are checked, matched on the display names that GetParentFolderTree
            // assigns. For example, a tree whose Downloads root is excluded gives false; the
            // Dropbox root is never required.
            if (this.ToArray().Where(fldr => fldr.FolderName == Resources.Common_Pictures && fldr.Include == true).Count() == 0)
            {
                return false;
            }

            if (this.ToArray().Where(fldr => fldr.FolderName == Resources.Common_Download && fldr.Include == true).Count() == 0)
            {
                return false;
            }

            if (this.ToArray().Where(fldr => fldr.FolderName == Resources.Common_Desktop && fldr.Include == true).Count() == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Refreshes data in the scantree node passed
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public async Task RefreshFromNode(TreeFolder parent)
        {
            // Only the children of the node are rescanned, without counts and without reusing
            // nodes that were built earlier.
            List<IgnoredFolder> ignoredFolders = await _repo.GetIgnoreFoldersAsync();

            AddChildren(parent, false, ignoredFolders);
        }

        public TreeFolder FindNode(string path, TreeFolder parent = null)
        {
            // Searches one level first and then descends depth-first, returning the first match; a
            // null parent starts from the roots.
            ObservableCollection<TreeFolder> tree = (parent == null) ?
                this : parent.Children;
            var drive = GetDriveSerialNumber(path);
            if (tree != null)
            {
                var matchingNode = tree.ToArray().Where(fldr => fldr.FullPath.EqualsPath(path)).FirstOrDefault();
                if (matchingNode != null)
                    return matchingNode;
            }

            if (tree != null)
                foreach (TreeFolder subfolder in tree.ToList())
                {
                    // Subfolders without a Children collection have nothing below them and are
                    // skipped.
                    if (subfolder.Children != null)
                    {
                        var node = this.FindNode(path, subfolder);
                        if (node != null)
                            return node;
                    }
                }
            return null;
        }

        public TreeFolder FindNode(UploadrFile file)
        {
            FileInfo fi = new FileInfo(file.FullPath);

            // Looks up the folder that holds the file.
            return FindNode(fi.Directory.FullName, null);
        }

        public TreeFolder GetRootNode(string path)
        {
            var drive = GetDriveSerialNumber(path);

            // Returns the first root, in collection order, for which path.ContainsPath of the
            // root's path holds; with nested roots, that order decides which one is returned.
            var matchingNode = this.ToArray().Where(fldr => path.ContainsPath(fldr.FullPath)).FirstOrDefault();
            if (matchingNode != null)
                return matchingNode;

            return null;
        }

        public async Task<TreeFolder> AddTopLevelParent(string folderName, string fullPath, long? topLevelFolderId = null, List<TreeFolder> distantChild = null)
        {
           
            // The await lets the method hand control back to its caller before the drive reload
            // and the scan run.
            await Task.Delay(1);
            RefreshDriveInformation();

            var lastTreeFolder = this.LastOrDefault();
            // The new root takes the opposite colour to the last root, and ROW1 when the
            // collection is empty.
            string rowColor = (lastTreeFolder != null && lastTreeFolder.RowColor == ROW1_COLOR) ? ROW2_COLOR : ROW1_COLOR;

            TreeFolder newParent = GetParentFolderTree(folderName,
                fullPath,
                rowColor, topLevelFolderId, null, true, distantChild);
            // GetParentFolderTree can return null when the path is missing or hidden; only a
            // folder that was found is added.
            AddTreeFolderIfNotNull(newParent);

            return newParent;
        }

        /// <summary>
        /// Returns the number of visible nodes in the given lists and everything below them. For
        /// example, roots A (children B and C) and D give A.ChildFolderCount = 2 and a return value
        /// of 4. A hidden node is not counted and is not walked.
        /// </summary>
        public int RefreshFolderCounts(IEnumerable<TreeFolder> children = null)
        {
            if (children == null)
                children = this;

            int totalcounted = 0;
            foreach (TreeFolder parent in children.ToList())
            {
                // A node that is hidden or has no Children keeps its earlier ChildFolderCount.
                if (parent.Children != null && parent.Status != TreeFolder.NodeStatus.Hidden)
                {
                    int folderCount = RefreshFolderCounts(parent.Children);
                    totalcounted += folderCount;
                    // Add children count
                    parent.ChildFolderCount = folderCount;

                }
            }

            return totalcounted + children.ToArray().Where(fldr => fldr.Status != TreeFolder.NodeStatus.Hidden).Count();
        }

        /// <summary>
        /// Each node's total is its own count plus the totals of its visible children. For example,
        /// A with 3 pictures, visible child B with 2 and hidden child C with 5 gives A = 5.
        /// </summary>
        public int RefreshFileCounts(IEnumerable<TreeFolder> children = null)
        {
            if (children == null)
                children = this;

            foreach (TreeFolder folder in children.ToList())
            {
                if (folder.Children != null && folder.Status != TreeFolder.NodeStatus.Hidden)
                {
                    int childrenCount = RefreshFileCounts(folder.Children);
                    folder.PictureCount = childrenCount + folder.ThisPictureCount;
                }
                else
                {
                    // A hidden folder still gets its own count, but the sum below leaves it out of
                    // its parent's total.
                    folder.PictureCount = folder.ThisPictureCount;
                }
            }

            return children.ToArray().Where(fldr => fldr.Status != TreeFolder.NodeStatus.Hidden).Sum(fldr => fldr.PictureCount);
        }

        public void FullRefreshCounts()
        {
            // Both passes walk the whole tree from the roots and neither reads the other's
            // results.
            RefreshFileCounts();
            RefreshFolderCounts();
        }

        public void RefreshStatusIcons()
        {
            foreach (TreeFolder folder in this.ToList())
            {
                folder.RefreshStatusIcons();
            }
        }
        /// <summary>
        /// The status lists are loaded on the first call and passed down, so deeper calls reuse
        /// them.
        /// </summary>
        public async Task RefreshFolderTreesForUpload(string lastUploadingFolder, string uploadingFolder,
            ObservableCollection<TreeFolder> folders = null, List<string> readyFolders = null,
            List<string> errorFolders = null, List<string> doneFolders = null)
        {
            if (folders == null)
                folders = this;


            if (readyFolders == null)
                readyFolders = await _repo.GetFolderPathsByStatus("Ready");

            if (errorFolders == null)
                errorFolders = await _repo.GetFolderPathsByStatus("Error%");
            // Get all the "Error-" ledger status and if the item is in 'folders' mark with error flag

            if (doneFolders == null)
                doneFolders = await _repo.GetFolderPathsByStatus("Completed");

            List<UploadrFolder> incompleteFolders = await _repo.GetIncompleteFolders();
            
            foreach (TreeFolder child in folders.ToList())
            {
               

                // Clears the flag on the folder that was uploading before, once the uploading
                // folder has changed. For example, going from "C:\A" to "C:\B" clears A here and
                // sets B below.
                if (lastUploadingFolder != null && lastUploadingFolder != uploadingFolder && lastUploadingFolder.EqualsPath(child.FullPath))
                {
                    child.IsUploading = false;
                }

                // With no current folder, only the clearing step above applies and the other flags
                // stay as they were.
                if (uploadingFolder != null)
                    child.IsUploading = uploadingFolder.EqualsPath(child.FullPath);

                // Set on every visited node, so a folder that has left the error list loses the
                // flag.
                child.HasError = errorFolders.Any(fldr => fldr.EqualsPath(child.FullPath));
                 
                // Hidden subtrees are not visited, so their flags keep their old values.
                if (child.Status != TreeFolder.NodeStatus.Hidden && child.Children != null)
                    await RefreshFolderTreesForUpload(lastUploadingFolder, uploadingFolder, child.Children, readyFolders, errorFolders, doneFolders);
            }

            _lastUploadingDir = uploadingFolder;
            
        }

        public TreeFolder EnsurePathExists(TreeFolder root, string directoryName)
        {
            if (root == null)
                throw new Exception("root is null");

            if (directoryName == null)
                throw new Exception("directoryName is null");

            if (root.FullPath == null)
                throw new Exception("root.FullPath is null");

            // directoryName must start with root.FullPath; a shorter string makes Substring throw.
            // For example, root "C:\Pics" and "C:\Pics\May\Day1" give "\May\Day1", then the parts
            // "May" and "Day1".
            string pathUnderRoot = directoryName.Substring(root.FullPath.Length, directoryName.Length - root.FullPath.Length);
            if (pathUnderRoot == null)
                throw new Exception("pathUnderRoot is null");

            // Leading and trailing separators are trimmed, and empty names dropped, so the root's
            // own path gives no folder names and the root itself is returned.
            pathUnderRoot = pathUnderRoot.TrimStart(new char[] { Path.DirectorySeparatorChar }).TrimEnd(new char[] { Path.DirectorySeparatorChar });

            string[] parts = pathUnderRoot.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            if (parts == null)
                throw new Exception("parts is null");

            var node = root;
            for(int t=0; t<parts.Count(); t++) 
            {
                string childsFolderName = parts[t];
                TreeFolder child = null;

                if (node.Children != null)
                    child = node.Children.ToArray().Where(chld => chld.FolderName.EqualsDirectoryName(childsFolderName)).FirstOrDefault();

                // A new node is not added to node.Children here; the AddChild event is left for a
                // handler to attach. Until that happens, the next step finds no match under the
                // new node and creates another one.
                if (child == null)
                {
                    try
                    {
                        child = new TreeFolder(_fileServices)
                        {
                            DriveSerialNumber = root.DriveSerialNumber,
                            Parent = node,
                            Include = true,
                            Status = TreeFolder.NodeStatus.None,
                            TopLevelFolderId = root.TopLevelFolderId,
                            FolderName = parts[t],
                            FullPath = node.FullPath + Path.DirectorySeparatorChar + parts[t],
                            ScanTree = this
                        };
                    }
                    catch (Exception exc)
                    {
                        throw new Exception("Failed creating childNode", exc);
                    }

                    // Under an excluded parent, no event is raised and the created node is only
                    // returned.
                    if (node.Include)
                    {
                        if (node.Children == null)
                            node.Children = new ObservableCollection<TreeFolder>();

                        if (ScanTreeUpdatedEvent != null)
                            ScanTreeUpdatedEvent.Invoke(this, new ScanTreeUpdatedEventArgs()
                            {
                                Parent = node,
                                Child = child,
                                Action = ScanTreeUpdatedEventArgs.Actions.AddChild
                            });

                    }
                }

                node = child;
            }

            return node;

        }

        /// <summary>
        /// Walks depth-first, adding a record for each excluded node to one list, which is passed
        /// down and then returned.
        /// </summary>
        public List<IgnoredFolder> GetIgnoredFolders(TopLevelFolder topLevelFolder, TreeFolder folder, List<IgnoredFolder> ignoredFolders = null)
        {
            if (ignoredFolders == null)
            {
                ignoredFolders = new List<IgnoredFolder>();
            }

            if (!folder.Include)
            {
                ignoredFolders.Add(new IgnoredFolder()
                {
                    TopLevelFolderId = topLevelFolder.TopLevelFolderId,
                    Path = folder.FullPath,
                    DriveSerialNumber = folder.DriveSerialNumber,
                });
            }

            if (folder.Children != null)
            {
                foreach (TreeFolder child in folder.Children.ToList())
                {
                    ignoredFolders = GetIgnoredFolders(topLevelFolder, child, ignoredFolders);
                }
            }

            return ignoredFolders;
        }

        // Used to make sure the top level folders and ignore folders exists in the database
        public async Task SaveInitialScanTree()
        {
            // Each root is stored before its ignored folders are gathered, so every record carries
            // the id of the root it was stored under.
            List<IgnoredFolder> ignoredFolders = new List<IgnoredFolder>();
            foreach (TreeFolder folder in this.ToList())
            {
                TopLevelFolder topLevelFolder =  await _repo.AddTopLevelFolderAsync(folder.FolderName, folder.DriveSerialNumber, folder.FullPath);
                ignoredFolders.AddRange(GetIgnoredFolders(topLevelFolder, folder));
            }

            foreach(var ignoredFolder in ignoredFolders.ToList())
            {
                await _repo.AddIgnoreFolderAsync(ignoredFolder.TopLevelFolderId, ignoredFolder.DriveSerialNumber, ignoredFolder.Path);
            }

        }


        public void RemoveFolder(TreeFolder treeFolder)
        {
            // A node with a parent is removed from that parent's Children; otherwise it is removed
            // from the roots.
            if (treeFolder.Parent != null)
                treeFolder.Parent.Children.Remove(treeFolder);
            else
                Remove(treeFolder);
        }

        public void RemoveTopLevelFolder(TreeFolder treeFolder)
        {
            Remove(treeFolder);
        }

        public void RemoveOnMainThread(TreeFolder treeFolder)
        {
            // The deletion is only sent to the handler, which must remove the node itself.
            ScanTreeUpdatedEvent.Invoke(this, new ScanTreeUpdatedEventArgs() { Child = treeFolder, Action = ScanTreeUpdatedEventArgs.Actions.DeleteNode, Parent = treeFolder.Parent });
        }

        public async Task<TreeFolder> ShowHiddenDrive(string driveSerialNumber, string driveName)
        {
            // A root that is already in the tree is returned unchanged, so a repeated call adds
            // nothing.
            TreeFolder addedParent = this.ToArray().Where(tlf => tlf.DriveSerialNumber.EqualsDriveSerialNumber(driveSerialNumber) == true
                                        && tlf.FullPath.EqualsPath(driveName) == true).FirstOrDefault();
            if (addedParent != null)
            {
                return addedParent;
            }

            var topLevelFolders = await _repo.GetTopLevelFoldersAsync();
            // The stored folder must match the serial exactly, unlike the comparison with
            // EqualsDriveSerialNumber used above.
            TopLevelFolder parent = topLevelFolders.Where(tlf =>
                        tlf.DriveSerialNumber == driveSerialNumber && tlf.Path.EqualsPath(driveName)).FirstOrDefault();

            if (parent != null)
            {
                List<IgnoredFolder> ignoredFolders = await _repo.GetIgnoreFoldersAsync();
                var lastTreeFolder = this.LastOrDefault();
                // The new root takes the opposite colour to the last root, and ROW1 when the
                // collection is empty.
                string rowColor = (lastTreeFolder == null || lastTreeFolder.RowColor == ROW2_COLOR) ? ROW1_COLOR : ROW2_COLOR;

                TreeFolder newParent = GetParentFolderTree(parent.Name,
                        parent.Path,
                        rowColor, parent.TopLevelFolderId, ignoredFolders, false, null);

                if (newParent != null)
                    ScanTreeUpdatedEvent.Invoke(this, new ScanTreeUpdatedEventArgs()
                    {
                        Child = newParent,
                        Action = ScanTreeUpdatedEventArgs.Actions.AddNode
                    });

                return newParent;
            }

            return null;
        }

        public void RemoveFoldersForDrive(string driveSerialNumber, string driveName)
        {
            // Every root whose serial equals driveSerialNumber exactly is sent for deletion.
            List<TreeFolder> hideCandidates = this.ToArray().Where(tlf => tlf.DriveSerialNumber == driveSerialNumber).ToList();
            foreach (TreeFolder hideCandidate in hideCandidates)
            {
                ScanTreeUpdatedEvent.Invoke(this, new ScanTreeUpdatedEventArgs() { Child = hideCandidate, Action = ScanTreeUpdatedEventArgs.Actions.DeleteNode, Parent = null });
            }

        }

        /// <summary>
        /// Walks every node. The renamed folder takes the new path and name, and every path below
        /// it has its old prefix swapped. For example, old "C:\Pics\Old" and new "C:\Pics\New" turn
        /// "C:\Pics\Old\2020" into "C:\Pics\New\2020".
        /// </summary>
        public void RenameFolder(string oldFullPath, string newFullPath, string newName, ObservableCollection<TreeFolder> children = null)
        {
            if (children == null)
                children = this;

            foreach (TreeFolder folder in children.ToList())
            {
                // This folder is the renamed folder
                if (folder.FullPath.EqualsPath(oldFullPath))
                {
                    folder.FullPath = newFullPath;
                    folder.FolderName = newName;
                }
                else
                {
                    // A folder path above this one was renamed
                    var replaceWith = newFullPath.TrimEnd(new char[] { Path.DirectorySeparatorChar });
                    // Trailing separators are trimmed from both paths, so "C:\Pics\Old\" gives the
                    // same prefix length as "C:\Pics\Old".
                    var pathToReplace = oldFullPath.TrimEnd(new char[] { Path.DirectorySeparatorChar });
                    // Only a path below the old one, whatever its case, has its start replaced;
                    // a sibling whose name merely begins with the same text keeps its path.
                    if (folder.FullPath.ContainsPath(pathToReplace))
                        folder.FullPath = replaceWith + folder.FullPath.Substring(pathToReplace.Length);
                }

                // The walk continues below a renamed node so that its descendants are updated as
                // well.
                if (folder.Children != null)
                    RenameFolder(oldFullPath, newFullPath, newName, folder.Children);
            }
        }
    }
}
