using System.Collections.Generic;
using System.Threading.Tasks;
using PeltaRio.Core.Models;
using PeltaRio.Core.Models.PhotoSets;

namespace PeltaRio.Core.Storage
{
    /// <summary>
    /// Interface that handles all data access for the application.
    /// </summary>
    public interface IRepository
    {
        #region Backups

        /// <summary>
        /// Gets a list of backups.
        /// </summary>
        /// <returns>Returns a list of backup storages.</returns>
        Task<StorageBackup> BackupDatabaseStorageAsync();

        /// <summary>
        /// Gets the complete file list.
        /// </summary>
        /// <returns>File list</returns>
        Task<List<StorageBackup>> GetBackupsAsync();

        /// <summary>
        /// Restores a database file.
        /// </summary>
        /// <param name="backup">File to use as the restoral base.</param>
        /// <returns></returns>
        Task RestoreBackupAsync(StorageBackup backup);
        #endregion

        #region UploadrFile

        /// <summary>
        /// Gets and sets a flag indicating if we should use an internal cache in order to consolodate database calls.  Should only be set when scanning.
        /// </summary>
        bool UseCache { get; set; }

        /// <summary>
        /// Adds a new <see cref="UploadrFile"/> to the database and write cache.
        /// </summary>
        /// <param name="file">File to add.</param>
        /// <param name="cn">Optional connection to pass in.</param>
        Task<UploadrFile> AddFileToWriteCacheAsync(UploadrFile file, IDBConnection cn = null);

        /// <summary>
        /// Adds a list of files.
        /// </summary>
        /// <param name="files">List of files to add</param>
        /// <param name="cn">Optional connection to use.</param>
        Task AddFilesAsync(List<UploadrFile> files, IDBConnection cn = null);

        /// <summary>
        /// Gets all files that are to be added to albums.
        /// </summary>
        /// <returns></returns>
        Task<List<UploadrFile>> GetFilesToAddToAlbumAsync();

        /// <summary>
        /// Gets a file from an open connection.
        /// </summary>
        /// <param name="rowId">Unique ID of the file to fetch</param>
        /// <param name="cn">Optional <see cref="IDBConnection"/> to use.</param>
        /// <returns></returns>
        Task<UploadrFile> GetFileAsync(long rowId, IDBConnection cn = null);

        /// <summary>
        /// Gets the most recently successfully uploaded files.
        /// </summary>
        /// <param name="count">Number of files to be returned.</param>
        /// <returns>Most recently successful uploads.</returns>
        Task<List<UploadrFile>> GetMostRecentUploads(int count);

        /// <summary>
        /// Gets all files associated with a <see cref="TreeFolder"/>.
        /// </summary>
        /// <param name="driveSerialNumber">Drive serial number.</param>
        /// <param name="path">Disk path.</param>
        /// <returns>A list of <see cref="UploadrFile"/></returns>
        Task<List<UploadrFile>> GetFilesAsync(string driveSerialNumber, string path);

        /// <summary>
        /// Gets all files with the specified DranorelPhotoId.
        /// </summary>
        /// <param name="photoId">Dranorel photo id.</param>
        /// <returns>May return null, or a list of upload files.</returns>
        Task<List<UploadrFile>> GetAllByDranorelPhotoIdAsync(long photoId);

        /// <summary>
        /// Updates an <see cref="UploadrFile"/> file.
        /// </summary>
        /// <param name="file">File to update.</param>
        /// <param name="cn">Optional <see cref="IDBConnection"/> to use.</param>
        Task UpdateFileAsync(UploadrFile file, IDBConnection cn = null);

        /// <summary>
        /// Gets the next file to process.
        /// </summary>
        /// <returns></returns>
        Task<UploadrFile> GetNextToUploadAsync();

        /// <summary>
        /// Deletes the file matching the unique Id.
        /// </summary>
        /// <param name="file">File.</param>
        /// <returns></returns>
        Task DeleteFileAsync(UploadrFile file);

        /// <summary>
        /// Deletes the file matching the full path.
        /// </summary>
        /// <param name="fullPath">Full path to delete.</param>
        /// <returns></returns>
        Task DeleteFileAsync(string driveSerialNumber, string fullPath);


        #endregion

        #region Ticket Methods

        /// <summary>
        /// Adds an upload ticket for a specific file.
        /// </summary>
        /// <param name="file">File to create the ticket for.</param>
        /// <returns>DranorelUploadTicket that is created for the file.</returns>
        Task<DranorelUploadTicket> AddDranorelUpoadTicketAsync(UploadrFile file);

        /// <summary>
        /// Returns a list of open tickets, and their associated files.
        /// </summary>
        /// <returns>List of files that should be uploaded/reuploaded.</returns>
        Task<List<DranorelUploadTicket>> GetOpenTicketsAsync();

        /// <summary>
        /// Gets a list of File by their processing status.
        /// </summary>
        /// <param name="status">Status to query.</param>
        /// <returns>List of UploadrFile.</returns>
        Task<List<UploadrFile>> GetFileByStatus(string status);

        /// <summary>
        /// Gets the file count for files that have state "READY" or "HASHED".
        /// </summary>
        /// <param name="folderId">Folder id to check for unfinished files.</param>
        /// <returns></returns>
        Task<int> GetUnfinishedFileCount(long folderId);

        /// <summary>
        /// Renames a file or folder on disk.
        /// </summary>
        /// <param name="oldFullPath">Old file path</param>
        /// <param name="newFullPath">New filepath</param>
        /// <param name="newFileName">New filename (filename only, everythign else passed in as part of newFullPath)</param>
        /// <returns></returns>
        Task RenameFile(string oldFullPath, string newFullPath, string newFileName);

        /// <summary>
        /// Returns true if a file exists in the uploader database, false otherwise.
        /// </summary>
        /// <param name="driveSerialNumber">drive serial number</param>
        /// <param name="fullpath">Disk path</param>
        /// <returns>True if the file exists in the uploader, false otherwise.</returns>
        Task<bool> FileExistsAsync(string driveSerialNumber, string fullPath);

        /// <summary>
        /// Updates a Dranorel Ticket
        /// </summary>
        /// <param name="flicrkUpload"><see cref="DranorelUploadTicket"/> to update.</param>
        /// <returns></returns>
        Task UpdateDranorelTicketAsync(DranorelUploadTicket flicrkUpload);

        /// <summary>
        /// Checks if the file was previously uploaded based upon checksum and folderid.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        Task<bool> CheckIfPreviouslyUploaded(UploadrFile file);

        /// <summary>
        /// Resets all non completed files to pen and deletes all ready photoset for file actions.
        /// </summary>
        Task ResetPendingStatus();

        /// <summary>
        /// Returns the number of unique files remaining for upload.
        /// </summary>
        /// <param name="fromFileId">Optional parameter to provide a range to search...files with RowId greater than this value.</param>
        /// <returns>Total count found.  May return 0.</returns>
        Task<int> GetUniqueFilesRemainingForUpload(int? fromFileId = default(int?));

        /// <summary>
        /// Returns the max file id in the database.
        /// </summary>
        /// <returns>Max file id, or 0 if not found.</returns>
        Task<int> GetMaxFileId();

        /// <summary>
        /// Clears all files with failed/error state, resetting them to PENDING
        /// </summary>
        Task ClearErrors();
        #endregion

        #region Ignore methods
        /// <summary>
        /// Adds an ignored folder for the passed in top level folder.
        /// </summary>
        /// <param name="topLevelFolderId">Id of the top level folder.</param>
        /// <param name="driveSerialNumber">Drive serial number.</param>
        /// <param name="path">Path to ignore.</param>
        Task<IgnoredFolder> AddIgnoreFolderAsync(long topLevelFolderId, string driveSerialNumber, string path);

        /// <summary>
        /// Removes an ignored a folder.
        /// </summary>
        /// <param name="folder"><see cref="IgnoredFolder"/> to remove as ignored.</param>
        Task RemoveIgnoredFolderAsync(IgnoredFolder folder);

        /// <summary>
        /// Removes an ignored folder.
        /// </summary>
        /// <param name="folder">Tree folder to remove.</param>
        /// <returns></returns>
        Task RemoveIgnoredFolderAsync(TreeFolder folder);

        /// <summary>
        /// Removes all ignored folders.
        /// </summary>
        Task RemoveAllIgnoredFolders();

        /// <summary>
        /// Indicates if the file is ignored.
        /// </summary>
        /// <param name="file">File to check.</param>
        /// <returns>True if ignored, false otherwise.</returns>
        Task<bool> IsFileIgnored(UploadrFile file);

        /// <summary>
        /// Indicates the passed in path is ignored or not.
        /// </summary>
        /// <param name="treeFolder">Folder to check</param>
        /// <returns>True if the folder is ignored, false otherwise.</returns>
        Task<bool> IsFolderIgnoredAsync(TreeFolder treeFolder);

        /// <summary>
        /// Checks whether a directory on the given drive is ignored. The path is matched together
        /// with the drive serial number, so the same path on another drive is a separate entry.
        /// </summary>
        Task<bool> IsDirectoryIgnored(string driveSerialNumber, string treeFolder);

        /// <summary>
        /// Tells whether the file's path lies under a top level folder still being watched; files
        /// outside every top level folder should not go on to upload.
        /// </summary>
        Task<bool> IsUnderExistingTopLevelFolder(UploadrFile file);

        /// <summary>
        /// Final gate before a file is queued for upload; a false result means the file must be
        /// skipped even if earlier checks passed.
        /// </summary>
        Task<bool> ShouldFileUploadFailproofCheck(UploadrFile file);

        /// <summary>
        /// Gets a list of ignored folders.
        /// </summary>
        /// <returns>List of ignored folders.</returns>
        Task<List<IgnoredFolder>> GetIgnoreFoldersAsync();
        #endregion

        #region Top Level Folders
        /// <summary>
        /// Adds a top level folder for monitoring.
        /// </summary>
        /// <param name="name">Folder name.</param>
        /// <param name="path">Path to add.</param>
        /// <param name="driveSerialNumber">Drive serial number</param>
        Task<TopLevelFolder> AddTopLevelFolderAsync(string name, string driveSerialNumber, string path);

        /// <summary>
        /// Removes a top level folder from the watch list.
        /// </summary>
        /// <param name="folde">Folder to remove.</param>
        /// <param name="removeAllChildren">Indicates that all children should be removed from the DB</param>
        Task RemoveTopLevelFolderAsync(TopLevelFolder folde, bool removeAllChildren = false);

        /// <summary>
        /// Removes a top level folder from the watch list.
        /// </summary>
        /// <param name="topLevelFolderId">Top level folder id</param>
        /// <param name="removeAllChildren">Indicates that all children should be removed from the DB</param>
        Task RemoveTopLevelFolderAsync(long topLevelFolderId, bool removeAllChildren = false);

        /// <summary>
        /// Removes every top level folder from the watch list in one call.
        /// </summary>
        Task RemoveAllTopLevelFolders();

        /// <summary>
        /// Updates a TopLevelFolder instance.
        /// </summary>
        /// <param name="folder"><see cref="TopLevelFolder"/> to update.</param>
        /// <returns></returns>
        Task UpdateTopLevelFolder(TopLevelFolder folder);

        /// <summary>
        /// Returns a list of the top level folders.
        /// </summary>
        /// <returns>List of top level folders.</returns>
        Task<List<TopLevelFolder>> GetTopLevelFoldersAsync();

        /// <summary>
        /// Gets a top level folder by its Id.
        /// </summary>
        /// <param name="id">Id of the folder</param>
        /// <returns>Found top level folder, or null if the Id doesn't exist.</returns>
        Task<TopLevelFolder> GetTopLevelFolderAsync(long id);

        /// <summary>
        /// Moves child folders under a path from the old parent to a new top level folder, so a
        /// newly added parent can take over folders that were tracked on their own.
        /// </summary>
        Task RetargetChildFolders(string path, TreeFolder newTopLevelFOlder, TreeFolder oldParentFolder);
        /// <summary>
        /// Creates the database storage; must run before any other repository call touches the
        /// tables.
        /// </summary>
        Task CreateDatabaseStorageAsync();
        /// <summary>
        /// Empties the stored data while the database storage itself stays in place.
        /// </summary>
        Task TruncateAsync();

        #endregion

        #region Settings
        /// <summary>
        /// Clears the stored checksums of uploaded photos so they can be rebuilt on the next
        /// resync.
        /// </summary>
        Task ClearChecksumsFromDranorel();

        /// <summary>
        /// Reads a single setting by key, giving back defaultValue when the key has no stored
        /// value.
        /// </summary>
        Task<string> GetSettingAsync(string key, string defaultValue = "");
        /// <summary>
        /// Stores a single setting value under the key.
        /// </summary>
        Task PutSettingAsync(string key, string value);

        #endregion

        #region Exceptions & Log
        /// <summary>
        /// Each entry is written as a new row; nothing is merged with earlier entries.
        /// </summary>
        Task AddExceptionAsync(ExceptionEntry exceptionEntry);
        Task AddLogEntryAsync(LogEntry logEntry);
        Task ClearExceptionsAsync();
        Task ClearLogAsync();
        Task<List<ExceptionEntry>> GetExceptionsAsync();
        /// <summary>
        /// Returns entries at the given level and above; by default that is Normal.
        /// </summary>
        Task<List<LogEntry>> GetLogEntriesAsync(LogEntry.LogLevel level = LogEntry.LogLevel.Normal);
        #endregion

        #region UploadrFolder
        /// <summary>
        /// Returns the stored folder, which carries the id assigned on insert.
        /// </summary>
        Task<UploadrFolder> AddUploadrFolder(UploadrFolder folder);
        Task<UploadrFolder> GetUploadrFolder(long folderId);
        /// <summary>
        /// Folders are keyed by drive serial number plus path, since the same path can exist on
        /// different drives.
        /// </summary>
        Task<UploadrFolder> GetUploadrFolder(string diskSerialNumber, string path);
        Task<List<UploadrFolder>> GetTopLevelUploadrFoldersAsync(long topLevelFolderId);
        /// <summary>
        /// Returns only the direct children of the given folder id, not the whole subtree below it.
        /// </summary>
        Task<List<UploadrFolder>> GetChildUploadrFoldersAsync(long paretnFolderId);
        /// <summary>
        /// Renames stored folders from the old path to the new one; should be kept in step with
        /// RenameFile so files and folders agree on their paths.
        /// </summary>
        Task RenameFolderAsync(string oldPath, string newPath, string newName);
        Task UpdateUploadrFolderAsync(UploadrFolder folder);
        Task RemoveUploadrFolderAsync(UploadrFolder folder);
        /// <summary>
        /// Removes the folder identified by path and drive serial number.
        /// </summary>
        Task RemoveUploadrFolderAsync(string folder, string driveSerialNumber);

        #endregion

        #region Settings

        /// <summary>
        /// Loads the settings from storage; the caller must save changes back with
        /// PutSettingsAsync.
        /// </summary>
        Task<ISettings> GetSettingsAsync();
        /// <summary>
        /// Clears the stored settings.
        /// </summary>
        Task ClearSettingsAsync(ISettings settings);
        Task PutSettingsAsync(ISettings settings);

        #endregion

        #region Galleries
        /// <summary>
        /// Finds a gallery by its title; galleries are matched by title rather than by id.
        /// </summary>
        Task<DranorelGallery> GetGalleryByTitleAsync(string title);

        /// <summary>
        /// Clears the local gallery table, typically before syncing it again from the service.
        /// </summary>
        Task TruncateGalleriesAsync();

        Task AddGallaryAsync(DranorelGallery gallery);
        #endregion

        #region Albums
        Task<DranorelAlbum> GetAlbumByTitleAsync(string title);
        Task<DranorelAlbum> GetAlbumAsync(string id);
        Task<List<DranorelAlbum>> GetAllAlbumsAsync();
        /// <summary>
        /// Finds the album linked to a folder id, passed in as a string.
        /// </summary>
        Task<DranorelAlbum> GetAlbumForFolderIdAsync(string id);
        Task TruncateDranorelAlbums();
        Task AddAlbumAsync(DranorelAlbum gallery);

        /// <summary>
        /// Tells whether the album linked to the folder already holds a matching photo.
        /// </summary>
        Task<bool> DoesPhotosetHaveMatch(long folderId);

        /// <summary>
        /// Clears the cached list of photos in albums before the album contents are loaded again.
        /// </summary>
        Task ClearPhotosetFiles();

        /// <summary>
        /// Caches the photos listed for one album; called once per page fetched from the service.
        /// </summary>
        Task AddPhotosetFiles(string photoSetId, List<Models.PhotoSets.GetListResponse.Photo> photos);
        #endregion

        #region UploadrFolder
        Task<UploadrFolder> GetFolderByPathAsync(string path);
        /// <summary>
        /// Returns the paths of folders whose status matches the given status string.
        /// </summary>
        Task<List<string>> GetFolderPathsByStatus(string status);
        #endregion

        #region File Status Counts
        /// <summary>
        /// Counts of files grouped by their processing status.
        /// </summary>
        Task<List<FileStatusCounts>> GetFileStatusCountsAsync();
        /// <summary>
        /// Counts of upload tickets grouped by their status.
        /// </summary>
        Task<List<FileStatusCounts>> GetTicketStatusCountsAsync();
        Task<List<UploadrFile>> GetErrorFilesForFolder(long folderId);
        #endregion

        #region File Cache
        /// <summary>
        /// Reloads the scan cache used while UseCache is set.
        /// </summary>
        Task RefreshScanCache();
        /// <summary>
        /// Writes cached file changes to the database; must run before the cache is dropped, or the
        /// pending writes are lost.
        /// </summary>
        Task FlushFileStorageCache();
        #endregion

        #region UI Helpers
        /// <summary>
        /// Folders that still hold files which have not finished uploading.
        /// </summary>
        Task<List<UploadrFolder>> GetIncompleteFolders();
        #endregion

        #region ScanQueue

        /// <summary>
        /// Queues a path from the file watcher for later scanning; isDeleted marks removals so the
        /// scan drops that path instead of adding it.
        /// </summary>
        Task<ScanQueue> AddScanQueueAsync(string path, bool isDirectory, bool isDeleted = false);

        /// <summary>
        /// Takes the next queued scan entry, or nothing once the queue is empty.
        /// </summary>
        Task<ScanQueue> GetNextFromScanQueueAsync();
        /// <summary>
        /// Saves the new state of a queue entry so it is not processed twice.
        /// </summary>
        Task UpdateScanQueue(ScanQueue scanQueue);

        /// <summary>
        /// Queue entry counts grouped by status; these feed the scan queue count shown to the user.
        /// </summary>
        Task<List<FileStatusCounts>> GetScanQueueCountsAsync();
        #endregion

        /// <summary>
        /// Finds stored files that match the given file, as used for duplicate checks.
        /// </summary>
        Task<List<UploadrFile>> GetMatchingFilesAsync(UploadrFile file);

        Task<List<UploadrFolder>> GetMatchingFoldersAsync(UploadrFile file);

        /// <summary>
        /// Tells whether the path on the given drive is itself a top level folder rather than a
        /// folder below one.
        /// </summary>
        Task<bool> IsTopLevelFolder(string seralNumber, string path);
    }
}
