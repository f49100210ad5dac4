using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using PeltaRio.Core.Events;
using PeltaRio.Core.Models;

namespace PeltaRio.Core.Files
{
    /// <summary>
    /// Interface for the tree of folders that are scanned and shown to the user.
    /// </summary>
    public interface IScanTree : IEnumerable<TreeFolder>
    {
        /// <summary>
        /// Fired when the scan tree is updated.
        /// </summary>
        event EventHandler<ScanTreeUpdatedEventArgs> ScanTreeUpdatedEvent;

        /// <summary>
        /// Initializes the tree for onboarding.
        /// </summary>
        void InitializeForOnboarding();

        /// <summary>
        /// Initializes the tree for the preferences.
        /// </summary>
        /// <returns>A Task.</returns>
        Task InitializeForPreferences();

        /// <summary>
        /// Gets the root node for the passed in path.
        /// </summary>
        /// <param name="fullPath">Full path.</param>
        /// <returns>Root node.</returns>
        TreeFolder GetRootNode(string fullPath);

        /// <summary>
        /// Finds the node holding the passed in file.
        /// </summary>
        /// <param name="file">File to find.</param>
        /// <returns>Matching node.</returns>
        TreeFolder FindNode(UploadrFile file);

        /// <summary>
        /// Finds the node for the passed in path.
        /// </summary>
        /// <param name="path">Path to find.</param>
        /// <param name="parent">Optional parent to start from.</param>
        /// <returns>Matching node.</returns>
        TreeFolder FindNode(string path, TreeFolder parent = null);

        /// <summary>
        /// Finds the distant children of the passed in path.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <returns>List of distant children.</returns>
        List<TreeFolder> FindDistantChildren(string path);

        /// <summary>
        /// Adds a top level parent to the tree.
        /// </summary>
        /// <param name="folderName">Folder name.</param>
        /// <param name="fullPath">Full path.</param>
        /// <param name="topLevelFolderId">Top level folder id; none while onboarding.</param>
        /// <param name="distantChild">Optional distant children.</param>
        /// <returns>The added node.</returns>
        Task<TreeFolder> AddTopLevelParent(string folderName, string fullPath, long? topLevelFolderId = null, List<TreeFolder> distantChild = null);

        /// <summary>
        /// Adds a folder to the tree.
        /// </summary>
        /// <param name="treeFolder">Folder to add.</param>
        void Add(TreeFolder treeFolder);

        /// <summary>
        /// Removes a folder from the tree.
        /// </summary>
        /// <param name="treeFolder">Folder to remove.</param>
        void RemoveFolder(TreeFolder treeFolder);

        /// <summary>
        /// Removes a top level folder from the tree.
        /// </summary>
        /// <param name="treeFolder">Folder to remove.</param>
        void RemoveTopLevelFolder(TreeFolder treeFolder);

        /// <summary>
        /// Saves the initial scan tree.
        /// </summary>
        /// <returns>A Task.</returns>
        Task SaveInitialScanTree();

        /// <summary>
        /// Ensures the passed in path exists below the parent.
        /// </summary>
        /// <param name="parent">Parent node.</param>
        /// <param name="path">Path.</param>
        /// <returns>The node for the path.</returns>
        TreeFolder EnsurePathExists(TreeFolder parent, string path);

        /// <summary>
        /// Refreshes all counts.
        /// </summary>
        void FullRefreshCounts();

        /// <summary>
        /// Refreshes the status icons.
        /// </summary>
        void RefreshStatusIcons();

        /// <summary>
        /// Removes a folder on the main thread.
        /// </summary>
        /// <param name="treeFolder">Folder to remove.</param>
        void RemoveOnMainThread(TreeFolder treeFolder);

        /// <summary>
        /// Indicates if the tree has default folders.
        /// </summary>
        /// <returns>True if it has default folders.</returns>
        bool HasDefaultFolders();

        /// <summary>
        /// Removes all folders for a drive.
        /// </summary>
        /// <param name="driveSerialNumber">Drive serial number.</param>
        /// <param name="driveName">Drive name.</param>
        void RemoveFoldersForDrive(string driveSerialNumber, string driveName);

        /// <summary>
        /// Refreshes the folder trees while uploading.
        /// </summary>
        /// <returns>A Task.</returns>
        Task RefreshFolderTreesForUpload(string lastUploadingFolder, string currentUploadingFolder, ObservableCollection<TreeFolder> folders = null, List<string> readyFolders = null, List<string> errorFolders = null, List<string> doneFolders = null);

        /// <summary>
        /// Shows a hidden drive.
        /// </summary>
        /// <param name="driveSerialNumber">Drive serial number.</param>
        /// <param name="driveName">Drive name.</param>
        /// <returns>The drive node.</returns>
        Task<TreeFolder> ShowHiddenDrive(string driveSerialNumber, string driveName);

        /// <summary>
        /// Renames a folder in the tree.
        /// </summary>
        void RenameFolder(string OldFullPath, string newFullPath, string newName, ObservableCollection<TreeFolder> children = null);
    }
}
