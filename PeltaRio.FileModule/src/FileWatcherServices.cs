/*
 * Watches top-level folders for picture and folder changes, records them in the repository's scan
 * queue, and reports batched counts after a quiet period. StartWatching builds four
 * FileSystemWatcher instances per folder, keyed by its path: one each for created and renamed
 * files, created and renamed folders, deleted files and deleted folders. Creations pass through
 * FileOrDirectoryChanged, which reduces a picture to its folder and queues it at most once per
 * debounce window. Deletions queue the path and count -1, and renames update stored records
 * directly. QueueEvent adds to a shared net count and restarts a 2-second one-shot timer, whose
 * handler raises ScanQueueUpdated or FilesRemoved with that count; Pause and Resume gate only the
 * creation path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PeltaRio.Core;
using PeltaRio.Core.Files;
using PeltaRio.Core.Models;
using PeltaRio.Core.Services;
using PeltaRio.Core.Storage;

namespace PeltaRio.FileModule
{
    public class FileWatcherServices : IFileWatcherServices, IDisposable
    {
        private readonly IRepository _repository;
        private readonly ILogger _logger;
        private readonly IScanTree _scanTree;
        /// <summary>
        /// Net change in the current debounce window: +1 per queued creation and -1 per queued
        /// delete. The timer handler reads it and sets it back to zero under _locker.
        /// </summary>
        private int _filesAddedCount;

        /// <summary>
        /// Paths queued since the timer last elapsed. FileOrDirectoryChanged skips a path that
        /// matches any entry, and the timer handler replaces the list to start a new window.
        /// </summary>
        private List<string> _uniqueAddedPaths = new List<string>();

        /// <summary>
        /// Guards _filesAddedCount, _uniqueAddedPaths and the timer restart; the watcher
        /// dictionaries are guarded by lock (this) instead.
        /// </summary>
        private readonly object _locker = new object();
        private readonly object _fileAccessLocker = new object();

        /// <summary>
        /// Each of the four maps is keyed by TopLevelFolder.Path with the default ordinal comparer,
        /// so paths that differ only in case get separate watchers.
        /// </summary>
        private Dictionary<String, FileSystemWatcher> _fileWatchers;
        private Dictionary<String, FileSystemWatcher> _folderWatchers;
        private Dictionary<String, FileSystemWatcher> _removedFileWatchers;
        private Dictionary<String, FileSystemWatcher> _removedFolderWatchers;


        private System.Timers.Timer _debounceTimer;

        /// <summary>
        /// Starts true, so creation events are dropped until StartWatching or Resume clears it.
        /// </summary>
        private bool _isPaused = true;

        public FileWatcherServices(IRepository repository,
            ILogger logger, IScanTree scanTree)
        {
            _repository = repository;
            _scanTree = scanTree;
            _logger = logger;
            this._fileWatchers = new Dictionary<string, FileSystemWatcher>();
            this._folderWatchers = new Dictionary<string, FileSystemWatcher>();
            this._removedFileWatchers = new Dictionary<string, FileSystemWatcher>();
            this._removedFolderWatchers = new Dictionary<string, FileSystemWatcher>();

            _debounceTimer = new System.Timers.Timer();
            // One-shot 2000 ms interval; because each QueueEvent restarts it, the handler runs
            // once, 2 seconds after the last change in a burst.
            _debounceTimer.Interval = 2000;
            _debounceTimer.AutoReset = false;
            _debounceTimer.Stop();
            _debounceTimer.Elapsed += _debounceTimer_Elapsed;
        }

        /// <summary>
        /// Runs on a timer thread. The count is swapped out and the dedupe list replaced under
        /// _locker, so events queued while the handlers run fall into the next window, and the
        /// events themselves are raised outside the lock. Adds and deletes share one net count: 3
        /// creations and 1 delete raise ScanQueueUpdated with 2, 1 creation and 3 deletes raise
        /// FilesRemoved with -2, and 2 of each raise nothing.
        /// </summary>
        private void _debounceTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                int count = 0;
                lock (_locker)
                {
                    _uniqueAddedPaths = new List<string>();
                    count = _filesAddedCount;
                    _filesAddedCount = 0;
                }

                if (ScanQueueUpdated != null && count > 0)
                {
                    ScanQueueUpdated(this, count);
                }
                else if (FilesRemoved != null && count < 0)
                {
                    FilesRemoved(this, count);
                }
            }
            catch (Exception ex)
            {
                ReportingTriggers.AppHandledException(ex);
                _logger.AddExceptionAsync("_debounceTimer_Elapsed", ex);
            }
        }

        /// <summary>
        /// async void, called without awaiting from the created-file and created-folder handlers.
        /// If the path vanished before this runs, GetAttributes throws and the last catch logs it.
        /// </summary>
        private async void FileOrDirectoryChanged(string path)
        {
            try
            {
                if ((File.GetAttributes(path) & FileAttributes.Directory) != FileAttributes.Directory)
                {
                    // A path with no dot, or whose last dot is at index 0, is ignored. For
                    // C:\Photos\beach.jpg the extension is .jpg, and if that is a picture the
                    // folder C:\Photos is what gets queued.
                    int indexOfDot = path.LastIndexOf(".");
                    if (indexOfDot > 0 && indexOfDot <= path.Length - 1)
                    {
                        String ext = path.Substring(indexOfDot);

                        if (!Common.IsPicture(ext))
                        {
                            return;
                        }
                        else
                        {
                            // get folder path
                            path = System.IO.Path.GetDirectoryName(path);
                        }
                    }
                    else return;
                }

                // The attribute check applies to a folder: either the created folder or the folder
                // holding the created picture.
                if ((File.GetAttributes(path) & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    var diskSerialNumber = DriveSerialNumber.Instance.GetSerialNumber(path);
                    // Ignore rules are looked up by the drive's serial number together with the
                    // folder path.
                    if (await _repository.IsDirectoryIgnored(diskSerialNumber, path)) return;

                    lock (_locker)
                    {
                        // The check and the add share one lock, so concurrent events see each
                        // other's entries. Once a folder is listed, later matching events return
                        // here instead of adding queue entries and counts.
                        if (_uniqueAddedPaths.Where(existingPath => StringPathHelpers.ContainsPath(path, existingPath)).Any())
                            return;

                        _uniqueAddedPaths.Add(path);
                    }

                    await _repository.AddScanQueueAsync(path, true);
                    QueueEvent(1);
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (PathTooLongException)
            {
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.AddExceptionAsync("FileOrDirectoryChanged", ex, path);
                }
            }
        }

        /// <summary>
        /// Stop then Start resets the interval: changes at 0 s, 1.5 s and 3 s produce one Elapsed
        /// at about 5 s carrying their sum.
        /// </summary>
        private void QueueEvent(int filesAdded)
        {
            lock (_locker)
            {
                _filesAddedCount += filesAdded;
                _debounceTimer.Stop();
                _debounceTimer.Start();
            }
        }

        /// <summary>
        /// Stops and disposes every watcher before the timer, then drops the file and removed-file
        /// maps.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _debounceTimer.Dispose();
            _fileWatchers = null;
            _removedFileWatchers = null;
        }

        public void Pause()
        {
            _isPaused = true;
        }

        public void Resume()
        {
            _isPaused = false;
        }

        /// <summary>
        /// Each watcher kind is created only if its key is missing, so a repeated call for the same
        /// path adds only what is absent. _isPaused is cleared at the end whether or not the
        /// directory existed or setup threw.
        /// </summary>
        public void StartWatching(TopLevelFolder path)
        {
            try
            {
                if (Directory.Exists(path.Path))
                {
                    lock (this)
                    {
                        #region InitialSetup and Bind events

                        if (!this._fileWatchers.ContainsKey(path.Path))
                        {

                            var fileWatcher = new FileSystemWatcher();
                            fileWatcher.Path = path.Path;
                            fileWatcher.EnableRaisingEvents = true;
                            fileWatcher.IncludeSubdirectories = true;
                            // The FileName filter makes Created and Renamed fire for files only;
                            // the folder watcher below uses DirectoryName for the same events on
                            // folders.
                            fileWatcher.NotifyFilter = NotifyFilters.FileName;

                            fileWatcher.Created += Watcher_FileAdded;
                            fileWatcher.Renamed += fileWatcher_Renamed;

                            this._fileWatchers.Add(path.Path, fileWatcher);
                        }

                        if (!this._folderWatchers.ContainsKey(path.Path))
                        {
                            var folderWatcher = new FileSystemWatcher();
                            folderWatcher.Path = path.Path;
                            folderWatcher.EnableRaisingEvents = true;
                            folderWatcher.IncludeSubdirectories = true;
                            folderWatcher.NotifyFilter = NotifyFilters.DirectoryName;

                            folderWatcher.Created += Watcher_FolderCreated;
                            folderWatcher.Renamed += folderWatcher_Renamed;

                            this._folderWatchers.Add(path.Path, folderWatcher);
                        }

                        if (!this._removedFileWatchers.ContainsKey(path.Path))
                        {
                            var removedFileWatcher = new FileSystemWatcher();
                            removedFileWatcher.Path = path.Path;
                            removedFileWatcher.EnableRaisingEvents = true;
                            removedFileWatcher.IncludeSubdirectories = true;
                            // Deletes are watched by separate watchers with the same two filters,
                            // and their handlers do not check _isPaused.
                            removedFileWatcher.NotifyFilter = NotifyFilters.FileName;

                            removedFileWatcher.Deleted += removedFileWatcher_Deleted;

                            this._removedFileWatchers.Add(path.Path, removedFileWatcher);
                        }

                        if (!this._removedFolderWatchers.ContainsKey(path.Path))
                        {
                            var removedFolderWatcher = new FileSystemWatcher();
                            removedFolderWatcher.Path = path.Path;
                            removedFolderWatcher.EnableRaisingEvents = true;
                            removedFolderWatcher.IncludeSubdirectories = true;
                            removedFolderWatcher.NotifyFilter = NotifyFilters.DirectoryName;

                            removedFolderWatcher.Deleted += removedFolderWatcher_Deleted;

                            this._removedFolderWatchers.Add(path.Path, removedFolderWatcher);
                        }
                        #endregion
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (PathTooLongException)
            {
            }
            catch (Exception ex)
            {
                ReportingTriggers.AppHandledException(ex);
                _logger.AddExceptionAsync("StartWatching", ex, path.Path);
            }

            _isPaused = false;
        }

        /// <summary>
        /// async void, so nothing awaits it; every failure is caught here and logged, except
        /// access and path-length errors, which are dropped.
        /// </summary>
        private async void fileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            try
            {
                // e.Name is relative to the watched top-level folder and may include subfolders.
                // Only the last segment is kept, so Trips\beach.jpg becomes beach.jpg. Renames are
                // not filtered by extension.
                string newfile = e.Name;

                if (newfile.Contains(Path.DirectorySeparatorChar))
                    newfile = newfile.Substring(newfile.LastIndexOf(Path.DirectorySeparatorChar) + 1);

                await _repository.RenameFile(e.OldFullPath, e.FullPath, newfile);
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (PathTooLongException)
            {
            }
            catch (Exception ex)
            {
                _logger.AddException("fileWatcher_renamed", ex, e.Name);
            }
        }

        private async void folderWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            try
            {
                string newfile = e.Name;

                if (newfile.Contains(Path.DirectorySeparatorChar))
                    newfile = newfile.Substring(newfile.LastIndexOf(Path.DirectorySeparatorChar) + 1);

                // The stored folder record is updated before the in-memory scan tree, using the
                // same old path, new path and last segment, so a failed store leaves both as they were.
                await _repository.RenameFolderAsync(e.OldFullPath, e.FullPath, newfile);
                _scanTree.RenameFolder(e.OldFullPath, e.FullPath, newfile, null);
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (PathTooLongException)
            {
            }
            catch (Exception ex)
            {
                _logger.AddException("fileWatcher_renamed", ex, e.Name);
            }
        }

        private async void removedFolderWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            try
            {
                // A deleted folder is queued with the second argument true, as created folders
                // are, and the third argument true, which file deletes also pass. No extension
                // filter applies here.
                await _repository.AddScanQueueAsync(e.FullPath, true, true);
                this.QueueEvent(-1);
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (PathTooLongException)
            {
            }
            catch (Exception ex)
            {
                ReportingTriggers.AppHandledException(ex);
                _logger.AddExceptionAsync("removedFolderWatcher_Deleted", ex, e.ToString());
            }

        }

        private async void removedFileWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            try
            {
                // FileInfo is used only for its extension, which still works after the file is
                // gone. Deletes of non-picture files are neither queued nor counted.
                var fi = new FileInfo(e.FullPath);

                if (PeltaRio.Core.Common.IsPicture(fi.Extension))
                {
                    await _repository.AddScanQueueAsync(e.FullPath, false, true);
                    this.QueueEvent(-1);
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (PathTooLongException)
            {
            }
            catch (Exception ex)
            {
                ReportingTriggers.AppHandledException(ex);
                _logger.AddExceptionAsync("removedFileWatcher_Deleted", ex, e.ToString());
            }
        }

        private void Watcher_FolderCreated(object sender, FileSystemEventArgs e)
        {
            // Creations that arrive while paused are dropped and are not replayed after Resume.
            if (!_isPaused)
            {
                FileOrDirectoryChanged(e.FullPath);
            }
        }

        private void Watcher_FileAdded(object sender, FileSystemEventArgs e)
        {
            if (!_isPaused)
            {
                FileOrDirectoryChanged(e.FullPath);
            }
        }

        /// <summary>
        /// Disposes all watchers under the same lock as StartWatching and clears the maps, leaving
        /// them ready for a later StartWatching. The timer keeps running, so a pending count is
        /// still reported.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                foreach (var watcher in this._removedFileWatchers.Values)
                {
                    watcher.Dispose();
                }
                foreach (var watcher in this._fileWatchers.Values)
                {
                    watcher.Dispose();
                }

                foreach (var watcher in this._removedFolderWatchers.Values)
                {
                    watcher.Dispose();
                }
                foreach (var watcher in this._folderWatchers.Values)
                {
                    watcher.Dispose();
                }

                this._folderWatchers.Clear();
                this._removedFileWatchers.Clear();
                this._fileWatchers.Clear();
                this._removedFolderWatchers.Clear();
            }
        }

        /// <summary>
        /// Removes the four watchers for one folder; a path with no watchers leaves the maps
        /// unchanged.
        /// </summary>
        public void StopWatching(TopLevelFolder path)
        {
            lock (this)
            {
                if (this._removedFileWatchers.ContainsKey(path.Path))
                {
                    var existingWatcher = this._removedFileWatchers[path.Path];
                    existingWatcher.Dispose();
                    this._removedFileWatchers.Remove(path.Path);
                }

                if (this._fileWatchers.ContainsKey(path.Path))
                {
                    var existingWatcher = this._fileWatchers[path.Path];
                    existingWatcher.Dispose();
                    this._fileWatchers.Remove(path.Path);
                }

                if (this._removedFolderWatchers.ContainsKey(path.Path))
                {
                    var existingWatcher = this._removedFolderWatchers[path.Path];
                    existingWatcher.Dispose();
                    this._removedFolderWatchers.Remove(path.Path);
                }

                if (this._folderWatchers.ContainsKey(path.Path))
                {
                    var existingWatcher = this._folderWatchers[path.Path];
                    existingWatcher.Dispose();
                    this._folderWatchers.Remove(path.Path);
                }
            }
        }

        /// <summary>
        /// Receives a window's net count when it is positive.
        /// </summary>
        public event EventHandler<int> ScanQueueUpdated;
        /// <summary>
        /// Receives a window's net count when it is negative, so the value is below zero, for
        /// example -2.
        /// </summary>
        public event EventHandler<int> FilesRemoved;
    }
}
