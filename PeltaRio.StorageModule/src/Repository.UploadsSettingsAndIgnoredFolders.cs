/*
 * Gives the storage module its public async repository calls for uploaded files, settings, ignored
 * folders, top level folders, upload tickets, logs and folders. A few methods run SQL themselves
 * on the SQLite.Net connection that GetConnection yields; most hand their arguments to like-named
 * helpers of the same partial class and return what those give. The key/value settings live in the
 * Config table. Writes to ignored folders or top level folders reset the shared
 * _ignoredFolderCache or _topLevelFolderCache field, so later reads do not use stale lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PeltaRio.Core;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;
using SQLite.Net;
using SQLite.Net.Async;
using SQLite.Net.Platform.Win32;

namespace PeltaRio.StorageModule
{
    public partial class Repository : IRepository
    {
        #region Uploads
        #region UploadrFile

        public async Task<List<UploadrFile>> GetMostRecentUploads(int count)
        {
            // A count of zero or less gives null rather than an empty list, so callers must check
            // for null before reading the result.
            if (count < 1) return null;
            // Uploaded files, the most recently changed first, at most count of them.
            var conn = await GetConnection();
            // FileId breaks ties between files with the same ModDate, which keeps the order fixed.
            // With count 5 and only 3 uploaded rows, all 3 come back.
            return await conn.QueryAsync<UploadrFile>("select * from Files where Status = ? order by ModDate desc, FileId desc limit ?", Common.FileStates.Uploaded, count);
        }
        #endregion
        #region DranorelAlbum

        public async Task<List<DranorelAlbum>> GetAllAlbumsAsync()
        {
            return await GetAlbums();
        }
        #endregion
        #region Order Album

        public async Task<List<UploadrFile>> GetFilesToAddToAlbumAsync()
        {
            // Uploaded files are the ones that can be added to an album.
            return await GetFilesReadyToUpload();
        }
        #endregion
        #region Find By FileName

        public async Task<List<UploadrFile>> GetAllByDranorelPhotoIdAsync(long DranorelPhotoId)
        {
            return await GetFilesWithPhotoId(DranorelPhotoId);
        }
        #endregion

        #region Settings
        /// <summary>
        /// A missing key gives defaultValue, but a row whose Value is null gives null, because only
        /// the row itself is tested.
        /// </summary>
        public async Task<string> GetSettingAsync(string key, string defaultValue = "")
        {
            var conn = await GetConnection();
            // If the key appears in more than one row, FirstOrDefault takes whichever row SQLite
            // returns first.
            var setting = (await conn.QueryAsync<ConfigSetting>("select Key, Value from Config where Key = ?", key)).FirstOrDefault();
            return setting != null ? setting.Value : defaultValue;
        }
        public async Task PutSettingAsync(string key, string value)
        {
            var conn = await GetConnection();
            // Works as an upsert: the update sets every row with this key, and its affected-row
            // count decides whether a new row is needed.
            var updated = await conn.ExecuteAsync("update Config set Value = ? where Key = ?", value, key);

            // Zero means no row had the key yet, so one row is inserted. Otherwise the table keeps
            // its row count.
            if (updated == 0)
            {
                await conn.ExecuteAsync("insert into Config (Key, Value) values (?, ?)", key, value);
            }
            return;
        }
        
        public async Task ClearChecksumsFromDranorel()
        {
            // Removes the checksums pulled from the server, the files stored with FromServer set.
            var conn = await GetConnection();
            // Rows with a FromServer of 1 or any other nonzero value are deleted. A null
            // FromServer makes the comparison null, so those rows stay.
            await conn.ExecuteAsync("delete from Files where not FromServer = ?", 0);
            return;
        }

        /// <summary>
        /// One row of the Config table.
        /// </summary>
        private class ConfigSetting
        {
            /// <summary>
            /// The property names match the selected column names, which is how QueryAsync fills
            /// Key and Value.
            /// </summary>
            public string Key { get; set; }
            public string Value { get; set; }
        }
        #endregion

        #endregion

        #region Ignored folders
        #region AddFolder

        public async Task<IgnoredFolder> AddIgnoreFolderAsync(long topLevelFolderId, string driveSerialNumber, string path)
        {
            var conn = await GetConnection();
            // Both comparisons ignore case, so "C:\Photos" and "c:\photos" on the same drive
            // serial count as one entry.
            var folder = (await conn.QueryAsync<IgnoredFolder>("select * from IgnoredFolder where Path = ? collate nocase and DriveSerialNumber = ? collate nocase", path, driveSerialNumber)).FirstOrDefault();

            // An existing entry for the same drive and path is returned as it is.
            if (folder == null)
            {
                // The new object gets its id from the insert below. Without that step
                // IgnoredFolderId would keep its default value.
                folder = new IgnoredFolder { TopLevelFolderId = topLevelFolderId, DriveSerialNumber = driveSerialNumber, Path = path };
                var connection = GetLocalConnection();
                // The insert and the id read share one locked connection, so no other statement on
                // that connection can run between them.
                using (connection.Lock())
                {
                    connection.Execute("insert into IgnoredFolder(TopLevelFolderId, DriveSerialNumber, Path) values (?, ?, ?)", topLevelFolderId, driveSerialNumber, path);
                    // sqlite_sequence holds the last AUTOINCREMENT value given out for the table,
                    // which here is the row just inserted.
                    folder.IgnoredFolderId = connection.ExecuteScalar<int>("select seq from sqlite_sequence where name = 'IgnoredFolder'");
                }
            }

            // Files waiting below the folder are set aside, the reverse of RemoveIgnoredFolderAsync.
            await conn.ExecuteAsync(@"update Files 
     set status = ? 
   where status = ? 
     and FullPath like ? collate nocase 
     and DriveSerialNumber = ?", Common.FileStates.Ignored, Common.FileStates.Ready, StringPathHelpers.LikeablePath(path), driveSerialNumber);

            // Runs whether or not the folder was new, so the cache is dropped after every call and
            // the status update above is applied again.
            _ignoredFolderCache = null;
            return folder;
        }
        #endregion
        #region GetFolders

        public async Task<List<IgnoredFolder>> GetIgnoreFoldersAsync()
        {
            var conn = await GetConnection();
            // Reads the table on every call rather than going through _ignoredFolderCache.
            return await conn.QueryAsync<IgnoredFolder>("select * from IgnoredFolder");
        }
        #endregion
        #region IsFileIgnored

        public async Task<bool> IsFileIgnored(UploadrFile file)
        {
            return await FileIgnored(file);
        }
        #endregion

        /// <summary>
        /// True when the file lies under a top level folder and under no ignored folder inside it.
        /// </summary>
        public async Task<bool> ShouldFileUploadFailproofCheck(UploadrFile file)
        {
            return await FileIgnored2(file);
        }

        public async Task<bool> IsDirectoryIgnored(string driveSerialNumber, string path)
        {
            return await IgnoreFolderAsync(driveSerialNumber, path);
        }

        public async Task<bool> IsTopLevelFolder(string serialNumber, string path)
        {
            return await IsTopLevelFolderAsync(serialNumber, path);
        }

        public async Task<bool> IsUnderExistingTopLevelFolder(UploadrFile file)
        {
            return await FileIncluded(file);
        }

        #region RemoveIgnoreFolder
        public async Task RemoveIgnoredFolderAsync(TreeFolder folder)
        {
            // AddIgnoredFolderAsync deletes the ignore entry and makes the folder's files ready
            // again.
            await AddIgnoredFolderAsync(folder);
        }
        #endregion
        #region RemoveAllIgnoredFolders
        public async Task RemoveAllIgnoredFolders()
        {
            await RemoveAllIgnoredFoldersAsync();
        }
        #endregion
        #endregion

        #region Top Level Folders

        public async Task UpdateTopLevelFolder(TopLevelFolder folder)
        {
            await UpdateTopLevelFolderAsync(folder);
        }

        #region RemoveFolder

        public async Task RemoveTopLevelFolderAsync(TopLevelFolder folder, bool removeAllChildren = false)
        {
            // Passes the folder's TopLevelFolderId to the long overload below, so a null folder
            // throws before anything is removed.
            await RemoveTopLevelFolderAsync(folder.TopLevelFolderId, removeAllChildren);
        }
        #endregion
        #region RemoveAll
        public async Task RemoveAllTopLevelFolders()
        {
            var conn = await GetConnection();
            // Only the TopLevelFolder table is touched here. Files and IgnoredFolder rows are left
            // as they are.
            await conn.ExecuteAsync("delete from TopLevelFolder");
            // Cleared after the delete, so the next lookup reads the now empty table instead of
            // the cached list.
            _topLevelFolderCache = null;
        }
        #endregion

        #region RemoveFolder

        public async Task RemoveTopLevelFolderAsync(long topLevelFolderId, bool removeAllChildren = false)
        {
            // removeAllChildren is passed on unchanged, and its default is false in both
            // overloads.
            await RemoveTopLevelFolderById(topLevelFolderId, removeAllChildren);
        }
        #endregion

        public async Task RetargetChildFolders(string parentPath, TreeFolder newTopLevelFolder, TreeFolder parentFolder)
        {
            await UpdateTopLevelFolderIdAndRelatedChildren(parentPath, newTopLevelFolder, parentFolder);
        }

        public async Task<TopLevelFolder> GetTopLevelFolderAsync(long id)
        {
            return await GetTopLevelFolderById(id);
        }

        public async Task<List<TopLevelFolder>> GetTopLevelFoldersAsync()
        {
            return await GetAllTopLevelFolders();
        }
        #endregion

        #region Dranorel Uploads
        #region UploadFile

        public async Task<DranorelUploadTicket> AddDranorelUpoadTicketAsync(UploadrFile file)
        {
            // Returns the ticket that AddDranorelUploadTicket creates for the file.
            return await AddDranorelUploadTicket(file);
        }

        public async Task<List<DranorelUploadTicket>> GetOpenTicketsAsync()
        {
            // The open tickets are the ones GetInProgressDranorelUploads returns.
            return await GetInProgressDranorelUploads();
        }

        public async Task UpdateDranorelTicketAsync(DranorelUploadTicket ticket)
        {
            await UpdateDranorelUploadTicket(ticket);
        }
        #endregion
        #endregion

        #region Logging
        #region AddException
        public async Task AddExceptionAsync(ExceptionEntry exceptionEntry)
        {
            await AddException(exceptionEntry);
        }
        public async Task AddLogEntryAsync(LogEntry logEntry)
        {
            await AddLog(logEntry);
        }
        #endregion

        public async Task ClearExceptionsAsync()
        {
            await ClearExceptions();
        }

        public async Task ClearLogAsync()
        {
            await ClearLogs();
        }
        #region GetLogs
        public async Task<List<ExceptionEntry>> GetExceptionsAsync()
        {
            return await GetExceptions();
        }

        public async Task<List<LogEntry>> GetLogEntriesAsync(LogEntry.LogLevel level = LogEntry.LogLevel.Info)
        {
            // A caller that gives no level passes LogEntry.LogLevel.Info to GetLog.
            return await GetLog(level);
        }
        #endregion
        #endregion

        #region UploadrFolder
        public async Task<UploadrFolder> AddUploadrFolder(UploadrFolder folder)
        {
            return await AddFolder(folder);
        }


        public async Task<List<UploadrFolder>> GetIncompleteFolders()
        {
            // Incomplete folders are the ones GetActiveFolders returns.
            return await GetActiveFolders();
        }

        public async Task<UploadrFolder> GetUploadrFolder(long folderId)
        {
            return await GetFolderById(folderId);
        }

        /// <summary>
        /// Overload that finds a folder by drive serial and path, where the one above finds it by
        /// numeric id.
        /// </summary>
        public async Task<UploadrFolder> GetUploadrFolder(string DriveSerialNumber, string path)
        {
            return await GetFolderByPath(DriveSerialNumber, path);
        }
        #endregion

    }
}
