/*
 * Scans folders of pictures into a repository in two ways: as whole trees started from a tree
 * node, or incrementally from a queue of file and directory changes. Scan and ProcessScanQueue
 * both reload the drive table and the repository's scan cache, then reach ScanFolder. ScanFolder
 * fingerprints each folder's pictures by count, total size and a checksum of their sorted names,
 * and sends files through ProcessFile only when that fingerprint differs from the stored one. File
 * records are buffered in the repository's write cache and flushed after each folder and at the
 * end of a run. Cancellation is shared state: a global flag and a locked list of top level folder
 * ids, both checked at the start of every folder.
 */
using PeltaRio.Core;
using PeltaRio.Core.Files;
using PeltaRio.Core.Misc;
using PeltaRio.Core.Models;
using PeltaRio.Core.Services;
using PeltaRio.Core.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PeltaRio.FileModule
{
    /// <summary>
    /// One instance keeps the drive table, the cancel state and the last queued add across calls,
    /// so full scans and queue runs on the same instance see each other's cancellations.
    /// </summary>
    public class DranorelFileServices : IDranorelFileServices, IDisposable
    {
        private List<string> _pictureFileTypes;
        /// <summary>
        /// Volume table keyed by drive root such as "C:". It is null until RefreshDriveInformation
        /// runs, and GetDriveSerialNumber indexes into it directly, so RefreshDriveInformation must
        /// have run before any serial number lookup.
        /// </summary>
        private DiskCollection _diskCollection;
        /// <summary>
        /// Set by the parameterless CancelScan and cleared only by ResetCancelScan. While it is
        /// set, every ScanFolder call returns at once, whatever tree it belongs to.
        /// </summary>
        private bool _isCancelled = false;
        /// <summary>
        /// Ids of top level folders whose scan was cancelled. All access locks the list itself,
        /// because CancelScan can add to it while Scan works inside Task.Run.
        /// </summary>
        private List<long> _cancelledScans = new List<long>();

        private IRepository _repo;
        private IHasher _hasher;
        private IExifParser _exifParser;
        private ILogger _logger;
        private INotificationManager _notificationManager;
        /// <summary>
        /// The last non-deleted file entry handled in the current queue run. A following file whose
        /// path ParentDirMatch pairs with it is treated as covered by that entry's directory
        /// rescan. It is reset after directory entries, after deletions and at the end of each run.
        /// </summary>
        private ScanQueue _lastAddedItem;

        public DranorelFileServices(IRepository repo, IHasher hasher, IExifParser exifParser, ILogger logger, INotificationManager notificationManager)
        {
            _repo = repo;
             _hasher = hasher;
            _exifParser = exifParser;
            _logger = logger;
            _notificationManager = notificationManager;
            _pictureFileTypes = Common.GetPictureTypes();
        }

        #region Members

        public IScanTree ScanTree
        {
            get;
            set;
        }

        /// <summary>
        /// Replaces the table with a freshly loaded one each time. When Load fails, the failure is
        /// logged and the new table is kept anyway, so lookups that miss fall back to returning the
        /// root key itself.
        /// </summary>
        public void RefreshDriveInformation()
        {
            _diskCollection = new DiskCollection();
            if (!_diskCollection.Load())
            {
                _logger.AddExceptionAsync("RefreshDriveInformation", new Exception("Unknown Error"));
            }
        }

        /// <summary>
        /// Gives ScanFolder and the queue handlers a per-drive key. When the path has no root, it
        /// logs under the name "ScanFolder" and returns null; ScanFolder and the add and delete
        /// handlers then skip all work.
        /// </summary>
        public async Task<string> GetDriveSerialNumber(string folderPath)
        {
            // Takes the path's root less a trailing backslash, upper-cased, as the drive key; for
            // "c:\Photos\2020" that is "C:", for "/home/photos" it is "/".
            var logicalPath = Path.GetPathRoot(folderPath)?.TrimEnd('\\').ToUpper();
            // Path.GetPathRoot yields an empty string for a relative path such as "photos\a" and
            // null for null input, so both end here.
            if (String.IsNullOrEmpty(logicalPath))
            {
                await _logger.AddExceptionAsync("ScanFolder", new Exception("Invalid Folder Path"), folderPath);
                return null;
            }

            // If "C:" is in the table, its volume serial number is returned; if "D:" is missing,
            // the string "D:" itself becomes the key.
            return (_diskCollection.ContainsKey(logicalPath)) ? _diskCollection[logicalPath].Volumeserialnumber : logicalPath;
        }

        /// <summary>
        /// Cancels one tree only. ScanFolder stops at the next folder of that tree, and when Scan
        /// of that tree finishes it removes the top level folder from the repository and clears the
        /// id. Until then the id stays listed, and every ScanFolder under it returns early.
        /// </summary>
        public void CancelScan(long topLevelFolderId)
        {
            lock(_cancelledScans)
                _cancelledScans.Add(topLevelFolderId);
        }

        #endregion

        /// <summary>
        /// Builds the record for one picture and returns it so ScanFolder can count it. Nothing in
        /// this method sets "Ready", so only the hasher calls, which receive the record, can move
        /// it past "New" and on to the previously uploaded check.
        /// </summary>
        private async Task<UploadrFile> ProcessFile(UploadrFolder thisFolder, FileInfo fileInfo)
        {
            UploadrFile thisFile = new UploadrFile()
            {
                Status = "New",
                DriveSerialNumber = thisFolder.DriveSerialNumber,
                CreateDate = DateTime.Now,
                ModDate = DateTime.Now,
                FullPath = fileInfo.FullName,
                Name = fileInfo.Name,
                RetryCount = 0,
                FolderId = thisFolder.FolderId
            };

            try
            {
                // A file shorter than the hasher's minimum is never opened. Its record keeps the
                // error status and still reaches the write cache.
                if (fileInfo.Length < _hasher.GetMinFileSize())
                {
                    thisFile.Status = String.Format("Error: File To Small < {0}", _hasher.GetMinFileSize());
                }
                else
                {
                    // FileShare.Read lets other readers keep the file open, and this one stream
                    // serves both the checksum and the EXIF read.
                    using (var fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        if (StringPathHelpers.IsJPEG(fileInfo.Extension))
                        {
                            _hasher.CalculateChecksumJPEG(thisFile, fileStream);

                            // Tag 0x9003 is EXIF DateTimeOriginal, stored as text with colons
                            // between year, month and day, which is why the exact format below
                            // uses colons in the date part.
                            var exifInfo = _exifParser.ReadJpegExifTags(fileStream, new List<int>() { 0x9003 });
                            if (exifInfo != null && exifInfo.Keys.Contains(0x9003))
                            {
                                // If parsing fails, DateTaken stays null, and the file's last
                                // write time is used as the fallback below.
                                if (DateTime.TryParseExact(exifInfo[0x9003], "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out DateTime dtPhotoTaken))
                                {
                                    thisFile.DateTaken = dtPhotoTaken;
                                }
                            }
                        }
                        else
                        {
                            _hasher.CalculateChecksum(thisFile, fileStream);
                        }

                        // default to the last modified date if there is no exif date time original.
                        if (thisFile.DateTaken == null)
                            thisFile.DateTaken = fileInfo.LastWriteTime;
                    }

                    // checking if the file has already been uploaded takes a while, so when 
                    // the file status is not Ready, don't bother with the checks
                    if (thisFile.Status == "Ready")
                    {
                        // if already uploaded then set the status accordingly.
                        if (await _repo.CheckIfPreviouslyUploaded(thisFile))
                        {
                            // Previously uploaded files still count as found in ScanFolder, next
                            // to Ready ones.
                            thisFile.Status = "Previously Uploaded";
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Unable to access file.
                thisFile.Status = "Error: Access Denied";
            }
            catch (Exception exc)
            {
                // Applies to any other general exception
                thisFile.Status = "Error: " + exc.GetType();
                // Only these general errors are logged, with the file's full path; access denied
                // is recorded in the status alone. The status carries the full type name, for
                // example "Error: System.IO.IOException".
                _logger.AddException("Process File:", exc, fileInfo.FullName);
            }
            // Every record, errored or not, reaches the write cache. Nothing is written to storage
            // until FlushFileStorageCache runs in ScanFolder or in its callers.
            await _repo.AddFileToWriteCacheAsync(thisFile);
            
            return thisFile;
        }

        /// <summary>
        /// Scans one tree node and then, when recurseChildren is true, its children depth first. It
        /// passes its own folder record down as the parent and hands the drive key down, so the key
        /// is looked up only once per call tree. It returns without touching IsScanning when the
        /// key is empty, the node or its top level id is null, a cancel applies, or the folder is
        /// excluded or ignored.
        /// </summary>
        private async Task ScanFolder(TopLevelFolder topLevelFolder, UploadrFolder parentFolder, TreeFolder treeFolder, INotificationAction notificationAction, bool recurseChildren = true, string driveSerialNumber = null )
        {
            if (string.IsNullOrEmpty(driveSerialNumber))
                driveSerialNumber = await GetDriveSerialNumber(treeFolder.FullPath);

            if (!string.IsNullOrEmpty(driveSerialNumber) && treeFolder != null && treeFolder.TopLevelFolderId != null)
            {
                // Both cancel checks run per folder, so a cancel takes effect at the next folder
                // reached, not partway through one.
                lock (_cancelledScans)
                    if (_cancelledScans.Contains(treeFolder.TopLevelFolderId.Value))
                        return;

                if (_isCancelled)
                    return;

                // if folder should not be included then skip
                if(!Common.ShouldIncludeFolder(treeFolder.FullPath))
                    return;

                DirectoryInfo currentDirInfo = new DirectoryInfo(treeFolder.FullPath);

                if (await _repo.IsFolderIgnoredAsync(treeFolder))
                    return;

                // Set only after every skip check has passed. It is cleared on the access denied
                // path and after all children have finished.
                treeFolder.IsScanning = true;

                // Check the hash of the folder
                bool folderHasChanged = true;

                FileInfo[] allFolderFiles;
                try
                {
                    allFolderFiles = currentDirInfo.GetFiles();
                }
                catch (UnauthorizedAccessException)
                {
                    // A folder that may not be listed is skipped; the scan goes on with the others.
                    treeFolder.IsScanning = false;
                    return;
                }
                // Hidden files and names starting with a dot are dropped before counting, so they
                // never affect the fingerprint.
                var folderFiles = allFolderFiles.Where(fil => !fil.Attributes.HasFlag(FileAttributes.Hidden) && !fil.Name.StartsWith("."))
                                        .ToList();

            // Only picture extensions count toward ThisPictureCount and the fingerprint; other
            // files are ignored entirely.
            var folderPictures = folderFiles.Where(fil => PeltaRio.Core.Common.IsPicture(fil.Extension)).ToList();

            StringBuilder strFileNames = new StringBuilder();
                int cFileCount = 0;
                long lFileLength = 0;

                treeFolder.ThisPictureCount = folderPictures.Count();

                // assuming you will sort by name all the time.
                foreach (var fil in folderPictures.OrderBy(fil => fil.Name))
                {
                    // Build a string of all the files that exist in the folder
                    strFileNames.Append(fil.Name);
                    // Names are concatenated in sorted order, so the name checksum doesn't depend
                    // on the order GetFiles returns. For example, a.jpg of 100 bytes and b.jpg of
                    // 250 bytes give "a.jpgb.jpg", 350 and 2.
                    lFileLength += fil.Length;
                    cFileCount++;
                }

                // Marks a folder record created during this call, which lets the file loop skip
                // its per-file existence lookups.
                bool isNewFolder = false;

                // Next compare against the folder in the database
                var ufolder = await _repo.GetUploadrFolder(driveSerialNumber, currentDirInfo.FullName);
                // A stored folder counts as unchanged only if it has a LastScanDate and its count,
                // total size and name checksum all match. A folder with no pictures compares its
                // name hash against the empty string instead of a checksum.
                if (ufolder != null && ufolder.LastScanDate != null)
                {
                    if (ufolder.FileCount == folderPictures.Count() && ufolder.FileSizeHash == lFileLength && ufolder.FileNameHash == (strFileNames.Length > 0 ? _hasher.CalculateChecksum(strFileNames.ToString()).ToString() : string.Empty))
                        folderHasChanged = false;
                }
                if (folderHasChanged)
                {
                    // A changed folder, or one with no LastScanDate, which is treated as never
                    // fully scanned, gets its fingerprint refreshed here and every picture in it
                    // is processed below.
                    if (ufolder != null)
                    {
                        ufolder.FileCount = cFileCount;
                        ufolder.FileSizeHash = lFileLength;
                        ufolder.FileNameHash = (strFileNames.Length > 0 ? _hasher.CalculateChecksum(strFileNames.ToString()).ToString() : string.Empty);
                    }
                    else
                    {
                        // The parent's FolderId links a child record to the record scanned just
                        // above it. A top level call passes no parent, so that link is null.
                        long? parentFolderId = null;
                        if (parentFolder != null)
                            parentFolderId = parentFolder.FolderId;
                        ufolder = new UploadrFolder() { DriveSerialNumber = driveSerialNumber, TopLevelFolderId = topLevelFolder.TopLevelFolderId, ParentFolderId = parentFolderId, FullPath = currentDirInfo.FullName, Name = currentDirInfo.Name, Status = "New", FileCount = cFileCount, FileSizeHash = lFileLength, FileNameHash = (strFileNames.Length > 0 ? _hasher.CalculateChecksum(strFileNames.ToString()).ToString() : string.Empty) };
                        isNewFolder = true;
                        // The record returned by the repository is used from here on, including
                        // its FolderId, which ProcessFile copies into each file.
                        ufolder = await _repo.AddUploadrFolder(ufolder);
                    }
                }

                try
                {
                    if (folderHasChanged)
                    {
                        // The folder is marked Ready before its files are processed. Any file
                        // whose status is neither "Ready" nor "Previously Uploaded" downgrades it
                        // to "Suspect", and one such file is enough.
                        ufolder.Status = "Ready";

                        foreach (var fileInfo in folderPictures)
                        {
                            // For an existing folder, files already stored for this drive and path
                            // are skipped, so only new pictures are hashed. A new folder skips the
                            // lookup.
                            if (!isNewFolder && await _repo.FileExistsAsync(driveSerialNumber, fileInfo.FullName))
                                continue;

                            // check for hidden attribute (skip)
                            // don't want to learn how to do GetFiles with proper native filtering
                            if (fileInfo.Attributes.HasFlag(FileAttributes.Hidden) || fileInfo.Name.StartsWith("."))
                                continue;

                            var thisFile = await ProcessFile(ufolder, fileInfo);

                            switch (thisFile.Status)
                            {
                                case "Previously Uploaded":
                                case "Ready":
                                    // FoundCount grows only for files that hashed to Ready or were
                                    // already uploaded; files with errors count nothing.
                                    notificationAction.FoundCount++;
                                    break;

                                default:
                                    ufolder.Status = "Suspect";
                                    break;
                            }
                        }

                        // LastScanDate is set only after every picture was handled. If the loop
                        // throws, the date stays as it was.
                        ufolder.LastScanDate = DateTime.Now;
                    }
                }
                catch (Exception exc)
                {
                    // With the fingerprint zeroed, a folder that holds any pictures no longer
                    // matches on the next scan and is treated as changed again.
                    ufolder.FileCount = 0;
                    ufolder.FileNameHash = String.Empty;
                    ufolder.FileSizeHash = 0;
                    _logger.AddException("Process Folder:", exc, treeFolder.FullPath);
                }

                // The record is saved whether or not it changed, then the file cache is flushed,
                // so each folder's files reach storage before its children are scanned.
                await _repo.UpdateUploadrFolderAsync(ufolder);
                await _repo.FlushFileStorageCache();

                // Counts are refreshed across the whole tree after each folder. IsCompleted is
                // true when the repository reports no unfinished files for this folder's id.
                ScanTree.FullRefreshCounts();
                treeFolder.IsCompleted = (await _repo.GetUnfinishedFileCount(ufolder.FolderId)) == 0;

                treeFolder.HasScanned = true;

                if (recurseChildren)
                {
                    if (treeFolder.Children != null)
                    {
                        // The loop runs over a snapshot of the children, so nodes added or removed
                        // while a child is awaited don't disturb it.
                        foreach (var childFolder in treeFolder.Children.ToList())
                        {
                            await this.ScanFolder(topLevelFolder, ufolder, childFolder, notificationAction, recurseChildren, driveSerialNumber);
                        }
                    }
                }

                // Cleared only after all children have finished, so a parent shows as scanning
                // while its subtree is.
                treeFolder.IsScanning = false;
            }
        }

        /// <summary>
        /// Runs a scan of the node's subtree on a thread pool task, after reloading the drive table
        /// and the scan cache that ScanFolder depends on. Nothing happens when the node has no top
        /// level id or the repository has no such top level folder.
        /// </summary>
        public async Task Scan(TreeFolder treeFolder, INotificationAction notificationAction)
        {
            await Task.Run(async () =>
            {
                // get the top level folder
                if (treeFolder != null && treeFolder.TopLevelFolderId != null)
                {
                    var topLevelFolder = await _repo.GetTopLevelFolderAsync(treeFolder.TopLevelFolderId.Value);
                    if (topLevelFolder != null)
                    {
                        RefreshDriveInformation();
                        await _repo.RefreshScanCache();
                        await ScanFolder(topLevelFolder, null, treeFolder, notificationAction);
                        await _repo.FlushFileStorageCache();

                        bool cancelled;
                        // Read under the lock because CancelScan can add the id at any moment.
                        lock (_cancelledScans)
                            cancelled = _cancelledScans.Contains(treeFolder.TopLevelFolderId.Value);
                        if (cancelled)
                        {
                            // For a cancelled tree, the found count is zeroed and the top level
                            // folder is removed. The id is then cleared, so a later scan of that
                            // folder runs again.
                            notificationAction.FoundCount = 0;
                            await _repo.RemoveTopLevelFolderAsync(treeFolder.TopLevelFolderId.Value, true);
                            lock(_cancelledScans)
                                _cancelledScans.Remove(treeFolder.TopLevelFolderId.Value);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Stops every scan until ResetCancelScan is called, and unlike the per-tree cancel it
        /// removes nothing. Only ScanFolder reads the flag, so queue handlers still run and mark
        /// their entries while folder scans return at once.
        /// </summary>
        public void CancelScan()
        {
            _isCancelled = true;
        }

        public void ResetCancelScan()
        {
            _isCancelled = false;
        }

        /// <summary>
        /// Handles a queued added or changed file by rescanning the directory that holds it, not
        /// the single file. An entry whose file is gone, or whose directory can't be placed under
        /// any root of the tree, gets "FileNoLongerExits" and is saved.
        /// </summary>
        private async Task ProcessScanQueueAddItem(ScanQueue queueItem, IScanTree scanTree, INotificationAction action)
        {
            var driveSerialNumber = await GetDriveSerialNumber(queueItem.Path);
            if (!string.IsNullOrEmpty(driveSerialNumber))
            {
                FileInfo info = new FileInfo(queueItem.Path);
                if (!info.Exists)
                {
                    queueItem.Status = "FileNoLongerExits";
                    await _logger.AddEntryAsync(LogEntry.LogLevel.Info, "Added File Does Not Exists in File System", queueItem.Path);
                    await _repo.UpdateScanQueue(queueItem);
                }
                else
                {
                    // find the tree node for this file info file.Directory.FullName;
                    var directoryInfo = info.Directory;
                    // FindNode finds only nodes already in the tree. Otherwise the root containing
                    // the path is looked up, and EnsurePathExists supplies the node for the
                    // directory under it.
                    TreeFolder thisFolder = scanTree.FindNode(directoryInfo.FullName);
                    if (thisFolder == null)
                    {
                        var rootNode = scanTree.GetRootNode(directoryInfo.FullName);

                        if (rootNode != null)
                        {
                            thisFolder = scanTree.EnsurePathExists(rootNode, directoryInfo.FullName);
                        }
                    }

                    if (thisFolder == null)
                    {
                        queueItem.Status = "FileNoLongerExits";
                        await _logger.AddEntryAsync(LogEntry.LogLevel.Info, "Added File has no root node", queueItem.Path);
                        await _repo.UpdateScanQueue(queueItem);
                    }
                    else
                    {
                        // The node is flagged for a recursive rescan before ScanFolder walks it
                        // and its children.
                        thisFolder.RescanNode(recursive: true);

                        // The parent directory's record is used as the parent folder for the
                        // rescanned directory; a top level folder's parent has none, so the
                        // tree node names the top level folder.
                        UploadrFolder thisUploadrFolder = await _repo.GetUploadrFolder(driveSerialNumber, directoryInfo.Parent.FullName);

                        // When the parent directory has no record, the tree node's top level id is
                        // used instead, and .Value throws if the node has none.
                        var topLevelFolder = await _repo.GetTopLevelFolderAsync(thisUploadrFolder?.TopLevelFolderId ?? thisFolder.TopLevelFolderId.Value);

                        await ScanFolder(topLevelFolder, thisUploadrFolder, thisFolder, action);
                        queueItem.Status = "Processed";
                        await _repo.UpdateScanQueue(queueItem);
                    }
                }
            }
        }

        /// <summary>
        /// When the file still exists, the entry is marked "DeletedItemStillExists" and nothing is
        /// removed. Otherwise the file record is deleted only if its directory is in the tree, and
        /// the entry is marked "Processed" either way.
        /// </summary>
        private async Task ProcessScanQueueDeleteItem(ScanQueue queueItem, IScanTree scanTree)
        {
            var driveSerialNumber = await GetDriveSerialNumber(queueItem.Path);
            if (!string.IsNullOrEmpty(driveSerialNumber))
            {
                FileInfo info = new FileInfo(queueItem.Path);
                if (info.Exists)
                {
                    // I dont want to have to get into this situation to constantly delete the item if
                    // it keeps coming thru, its problematic or at least it should not be.
                    await _logger.AddEntryAsync(LogEntry.LogLevel.Info, "Deleted File Still Exists in File System", queueItem.Path);
                    queueItem.Status = "DeletedItemStillExists";
                    await _repo.UpdateScanQueue(queueItem);
                }
                else
                {
                    // find the tree node for this file info file.Directory.FullName;
                    var directoryInfo = info.Directory;
                    TreeFolder thisFolder = scanTree.FindNode(directoryInfo.FullName);
                    if (thisFolder != null)
                    {
                        // Unlike an added file, a deletion flags only this node for rescan, not
                        // its children.
                        thisFolder.RescanNode();
                        await _repo.DeleteFileAsync(driveSerialNumber, queueItem.Path);
                    }

                    queueItem.Status = "Processed";
                    await _repo.UpdateScanQueue(queueItem);
                }
            }
        }

        /// <summary>
        /// The folder record is removed by path and drive key whether or not the tree had a node
        /// for it, and the entry is always marked "Processed".
        /// </summary>
        private async Task RemoveDirectory(IScanTree scanTree, ScanQueue queueItem)
        {
            // find the tree node for this file info file.Directory.FullName;
            TreeFolder thisFolder = scanTree.FindNode(queueItem.Path);
            if (thisFolder != null)
            {
                scanTree.RemoveOnMainThread(thisFolder);
            }

            var driveSerialNumber = await GetDriveSerialNumber(queueItem.Path);
            await _repo.RemoveUploadrFolderAsync(queueItem.Path, driveSerialNumber);

            queueItem.Status = "Processed";
            await _repo.UpdateScanQueue(queueItem);
        }

        /// <summary>
        /// Opens its own incremental notification action for each directory entry, and takes the
        /// drive key from DriveSerialNumber.Instance rather than from the disk table. A directory
        /// with no parent, such as a drive root, is marked "Could not find parent directory".
        /// </summary>
        private async Task ScanDirectory(IScanTree scanTree, ScanQueue queueItem)
        {
            using (var notificationAction = _notificationManager.Begin(ScanType.Incremental, await _repo.GetMaxFileId()))
            {
                DirectoryInfo info = new DirectoryInfo(queueItem.Path);
                if (!info.Exists)
                {
                    queueItem.Status = "FileNoLongerExits";
                    await _logger.AddEntryAsync(LogEntry.LogLevel.Info, "Added Directory Does Not Exists in File System", queueItem.Path);
                    await _repo.UpdateScanQueue(queueItem);
                }
                else
                {
                    string driveSerialNumber = DriveSerialNumber.Instance.GetSerialNumber(queueItem.Path);

                    // find the tree node for this file info file.Directory.FullName;
                    TreeFolder thisFolder = scanTree.FindNode(info.FullName);
                    if (thisFolder == null)
                    {
                        var rootNode = scanTree.GetRootNode(info.FullName);

                        if (rootNode != null)
                        {
                            thisFolder = scanTree.EnsurePathExists(rootNode, info.FullName);
                        }
                    }

                    if (thisFolder == null)
                    {
                        await _logger.AddEntryAsync(LogEntry.LogLevel.Info, $"not able to create scan tree item for : {info.FullName}", string.Empty);
                        queueItem.Status = "Error finding in tree";
                        await _repo.UpdateScanQueue(queueItem);
                    }
                    else
                    {
                        if (info.Parent==null)
                        {
                            await _logger.AddEntryAsync(LogEntry.LogLevel.Info, $"Directory item did not have parent: {info.FullName}", string.Empty);
                            queueItem.Status = "Could not find parent directory";
                            await _repo.UpdateScanQueue(queueItem);
                        }
                        else
                        {
                            UploadrFolder thisUploadrFolder = await _repo.GetUploadrFolder(driveSerialNumber, info.Parent.FullName);

                            // rescan the children but not this file info
                            thisFolder.RescanNode(recursive: true, distantChildren: null, refreshFileCounts: false);

                            // This exception is not caught here or in ProcessScanQueue, so it ends
                            // the whole queue run.
                            if (thisFolder.TopLevelFolderId == null)
                                throw new Exception("Tree node better have top level folder id.");
                            var topLevelFolder = await _repo.GetTopLevelFolderAsync(thisFolder.TopLevelFolderId.Value);

                            // With no record for the parent directory, the full Scan path runs: a
                            // thread pool task that also reloads the drive table and scan cache.
                            // Otherwise the parent's record is passed to ScanFolder directly.
                            if (thisUploadrFolder == null)
                                await Scan(thisFolder, notificationAction);
                            else
                                await ScanFolder(topLevelFolder, thisUploadrFolder, thisFolder, notificationAction);


                            queueItem.Status = "Processed";
                            await _repo.UpdateScanQueue(queueItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes queue entries one at a time until the repository returns none, dispatches on
        /// IsDirectory and IsDeleted, and returns how many entries it took. For example, if
        /// ParentDirMatch pairs each of three queued added files with the one before, the first
        /// rescans its directory, the other two are marked "ProcessedAsPreviousBatch", and 3 is
        /// returned.
        /// </summary>
        public async Task<int> ProcessScanQueue(IScanTree scanTree)
        {
            int cTotal = 0;

            RefreshDriveInformation();
            await _repo.RefreshScanCache();

            var ignoredFolders = await _repo.GetIgnoreFoldersAsync();

            // always get the first scan queue does not work if it loops back around and there is a folder a process
            var item = await _repo.GetNextFromScanQueueAsync();
            // An empty queue returns 0 without opening a notification action.
            if (item == null)
                return cTotal;

            using (var notificationAction = _notificationManager.Begin(ScanType.Incremental, await _repo.GetMaxFileId()))
            {
                while (item != null)
                {
                    if (item.IsDirectory.IsTrue())
                    {
                        if (item.IsDeleted.IsTrue())
                        {
                            await RemoveDirectory(scanTree, item);
                        }
                        else
                        {
                            await ScanDirectory(scanTree, item);
                        }
                        // Directory entries break a batch, so the next added file is handled on
                        // its own.
                        _lastAddedItem = null;
                    }
                    else
                    {
                        if (item.IsDeleted.IsFalse())
                        {
                            // I probably need to find a better way to find the directory
                            if (_lastAddedItem != null && StringPathHelpers.ParentDirMatch(_lastAddedItem.Path, item.Path))
                            {
                                item.Status = "ProcessedAsPreviousBatch";
                                await _repo.UpdateScanQueue(item);
                            }
                            else
                            {
                                await ProcessScanQueueAddItem(item, scanTree, notificationAction);
                            }
                            // The chain moves forward with each added file, so every later file is
                            // compared with the entry just before it, not with the one that
                            // started the batch.
                            _lastAddedItem = item;
                        }
                        else
                        {
                            await ProcessScanQueueDeleteItem(item, scanTree);
                            _lastAddedItem = null;
                        }
                    }

                    item = await _repo.GetNextFromScanQueueAsync();

                    // The count includes every entry taken, whatever its outcome.
                    cTotal++;
                }

                _lastAddedItem = null;

                // The final flush and tree-wide count refresh also cover handlers that don't
                // flush, such as the deletion ones.
                await _repo.FlushFileStorageCache();
                scanTree.FullRefreshCounts();
            }
            return cTotal;
        }

        public void Dispose()
        {
        }
    }
}
