using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;
using SQLite.Net;
using SQLite.Net.Async;
using SQLite.Net.Platform.Win32;
using PeltaRio.Core.Utility;

namespace PeltaRio.StorageModule
{
    public partial class Repository : IRepository
    {
        #region Uploads
        #region UploadrFile

        public async Task<List<UploadrFile>> GetMostRecentUploads(int count)
        {
            // A count below 1 yields null rather than an empty list.
            if (count < 1) return null;
            // Rows are ordered by DateUploaded ascending before taking count.
            var files = await _asyncConnection.Table<UploadrFile>().OrderBy(f => f.DateUploaded).Take(count).ToListAsync();
            return files;
        }
        #endregion
        #region DranorelAlbum

        public async Task<List<DranorelAlbum>> GetAllAlbumsAsync()
        {
            return await _asyncConnection.Table<DranorelAlbum>().ToListAsync();
        }
        #endregion
        #region Order Album

        public async Task<List<UploadrFile>> GetFilesToAddToAlbumAsync()
        {
            // Videos are excluded, and only files flagged for album ordering are returned.
            return await _asyncConnection.Table<UploadrFile>().Where(f => f.IsVideo == false && f.NeedsToBeOrderedIntoAlbum == true).ToListAsync();
        }
        #endregion
        #region Find By FileName

        public async Task<List<UploadrFile>> GetAllByDranorelPhotoIdAsync(long DranorelPhotoId)
        {
            return await _asyncConnection.Table<UploadrFile>().Where(f => f.DranorelPhotoId == DranorelPhotoId).ToListAsync();
        }
        #endregion
        #region GetMaxId

        public async Task<int> GetMaxId()
        {
            // Runs on the synchronous-style connection rather than the async one.
            return await _connection.ExecuteScalarAsync<int>("SELECT MAX(Id) FROM UploadrFiles;");
        }
        #endregion
        #region GetMinId

        public async Task<int> GetMinId()
        {
            return await _connection.ExecuteScalarAsync<int>("SELECT MIN(Id) FROM UploadrFiles;");
        }
        #endregion

        public async Task<List<UploadrFile>> GetAllFilesAsync()
        {
            var x = await _asyncConnection.Table<UploadrFile>().ToListAsync();

            return x;
        }
        #region Settings
        public async Task<string> GetSettingAsync(string key, string defaultValue = "")
        {
            var setting = await _asyncConnection.Table<UploaderSettings>().Where(s => s.Key == key).FirstOrDefaultAsync();
            return setting != null ? setting.Value : defaultValue;
        }
        public async Task PutSettingAsync(string key, string value)
        {
            // Updates the existing row when the key is found, otherwise inserts one, so each call
            // leaves at most one added row per key.
            var setting = await _asyncConnection.Table<UploaderSettings>().Where(s => s.Key == key).FirstOrDefaultAsync();
            
            if(setting != null)
            {
                setting.Value = value;
                await _asyncConnection.UpdateAsync(setting);
            }
            else
            {
                // A new key is stored in lower case, while lookups compare the key exactly as
                // passed in.
                setting = new UploaderSettings() {Key = key.ToLower(), Value = value};
                await _asyncConnection.InsertAsync(setting);
            }
            return;
        }
        
        public async Task ClearChecksumsFromClickr()
        {
            // Removes the stored setting whose key is exactly 'Checksums'.
            await _asyncConnection.ExecuteAsync("delete from UploaderSettings where Key = 'Checksums'");
            return;
        }
        #endregion

        #endregion

        #region Ignored folders
        #region AddFolder

        public async Task<IgnoredFolder> AddIgnoreFolderAsync(long topLevelFolderId, string driveSerialNumber, string path)
        {
            var folder = new IgnoredFolder(topLevelFolderId, driveSerialNumber, path);

            // Looks up an existing entry by TopLevelFolderId alone. If one exists it is returned,
            // and the given drive serial number and path are not stored.
            var f = await _asyncConnection.Table<IgnoredFolder>().Where(q => q.TopLevelFolderId == topLevelFolderId).FirstOrDefaultAsync();

            if (f == null)
            {
                await _asyncConnection.InsertAsync(folder);
                f = folder;
            }

            return f;
        }
        #endregion
        #region GetFolders

        public async Task<List<IgnoredFolder>> GetIgnoreFoldersAsync()
        {
            var folders = await _asyncConnection.Table<IgnoredFolder>().ToListAsync();
            return folders;
        }
        #endregion
        #region IsFileIgnored

        public async Task<bool> IsFileIgnored(UploadrFile file)
        {
            // A missing serial number is filled in from the drive letter, for example "D:\" for
            // FullPath "D:\pics\a.jpg". The object passed in is changed. A FullPath of two
            // characters or fewer leaves it empty, and the query then matches against that value.
            if (string.IsNullOrEmpty(file.DriveSerialNumber))
            {
                if (file.FullPath.Length > 2)
                {
                    file.DriveSerialNumber = Win32StorageDevice.GetVolumeSerialNumberAsString(file.FullPath[0] + @":\");
                }
            }



            // A file counts as ignored when it sits on the same volume, matched by serial number,
            // and its Path begins with an ignored folder's Path. Any folder below an ignored one
            // is therefore covered too.
            var x = await _asyncConnection.Table<IgnoredFolder>().Where(
                f => f.DriveSerialNumber == file.DriveSerialNumber && file.Path.StartsWith(f.Path)
                ).ToListAsync();

            return x.Count > 0;
        }
        #endregion

        /// <summary>
        /// Returns the opposite of IsFileIgnored, with the same serial number fill-in and the same
        /// prefix rule.
        /// </summary>
        public async Task<bool> ShouldFileUploadFailproofCheck(UploadrFile file)
        {
            if (string.IsNullOrEmpty(file.DriveSerialNumber))
            {
                if (file.FullPath.Length > 2)
                {
                    file.DriveSerialNumber = Win32StorageDevice.GetVolumeSerialNumberAsString(file.FullPath[0] + @":\");
                }
            }

            var x = await _asyncConnection.Table<IgnoredFolder>().Where(
                f => f.DriveSerialNumber == file.DriveSerialNumber && file.Path.StartsWith(f.Path)
                ).ToListAsync();

            return x.Count == 0;
        }

        public async Task<bool> IsFolderIgnoredAsync(TreeFolder treeFolder)
        {
            // StartsWith combined with equal length amounts to an exact path match. Only the
            // folder itself counts as ignored, not a folder below an ignored one.
            var x = await _asyncConnection.Table<IgnoredFolder>().Where(
                f => f.DriveSerialNumber == treeFolder.DriveSerialNumber && treeFolder.Path.StartsWith(f.Path) && treeFolder.Path.Length == f.Path.Length
                ).ToListAsync();

            return x.Count > 0;
        }

        public async Task<bool> IsDirectoryIgnored(string driveSerialNumber, string path)
        {
            if(string.IsNullOrEmpty(driveSerialNumber))
            {
                // Takes the first character of path as the drive letter, so path must start with
                // one and must not be empty.
                driveSerialNumber = Win32StorageDevice.GetVolumeSerialNumberAsString(path.Substring(0, 1) + @":\");
            }
            var x = await _asyncConnection.Table<IgnoredFolder>().Where(
                f => f.DriveSerialNumber == driveSerialNumber && path.StartsWith(f.Path)
                ).ToListAsync();

            return x.Count > 0;
        }

        public async Task<bool> IsTopLevelFolder(string serialNumber, string path)
        {
            var x = await _asyncConnection.Table<TopLevelFolder>().Where(
                f => f.DriveSerialNumber == serialNumber && f.Path == path).ToListAsync();

            return x.Count > 0;
        }

        public async Task<bool> IsUnderExistingTopLevelFolder(UploadrFile file)
        {
            if (string.IsNullOrEmpty(file.DriveSerialNumber))
            {
                if (file.FullPath.Length > 2)
                {
                    file.DriveSerialNumber = Win32StorageDevice.GetVolumeSerialNumberAsString(file.FullPath[0] + @":\");
                }
            }

            // Path is compared for equality, so this finds only a top-level folder at exactly
            // file.Path, not one above it.
            var x = await _asyncConnection.QueryAsync<TopLevelFolder>(@"SELECT * FROM TopLevelFolders WHERE 
DriveSerialNumber = ? AND Path = ? AND length(Path) <= ?",file.DriveSerialNumber, file.Path, file.Path.Length);

            return x.Count > 0;
        }

        #region RemoveIgnoreFolder
        public async Task RemoveIgnoredFolderAsync(TreeFolder folder)
        {
            // Stored ignored paths carry a trailing slash, so the path is normalised the same way
            // before the exact match.
            string path = Utils.AddTrailingSlash(folder.Path);

            await _asyncConnection.ExecuteAsync(@"DELETE FROM IgnoredFolders WHERE DriveSerialNumber = ? AND Path = ?
", folder.DriveSerialNumber, path);
        }

        public async Task RemoveIgnoredFolderAsync(IgnoredFolder folder)
        {
            await _asyncConnection.ExecuteAsync("DELETE FROM IgnoredFolders WHERE Id = ?", folder.Id);
        }
        #endregion
        #region RemoveAllIgnoredFolders
        public async Task RemoveAllIgnoredFolders()
        {
            await _asyncConnection.ExecuteAsync("DELETE FROM IgnoredFolders");
        }
        #endregion
        #endregion

        #region Top Level Folders
        #region AddFolder

        public async Task<TopLevelFolder> AddTopLevelFolderAsync(string name, string driveSerialNumber, string path)
        {
            var folder = new TopLevelFolder(name, driveSerialNumber, path);

            // Duplicates are detected by Path alone, regardless of drive serial number or name.
            var f = await _asyncConnection.Table<TopLevelFolder>().Where(q => q.Path == path).FirstOrDefaultAsync();

            if (f == null)
            {
                await _asyncConnection.InsertAsync(folder);
                return folder;
            }

            return f;

        }
        #endregion

        public async Task UpdateTopLevelFolder(TopLevelFolder folder)
        {
            await _connection.UpdateAsync(folder);
        }

        #region RemoveFolder

        public async Task RemoveTopLevelFolderAsync(TopLevelFolder folder, bool removeAllChildren = false)
        {
            // Deletes by folder.TopLevelFolderId, not by folder.Id.
            await _asyncConnection.ExecuteAsync(@"DELETE FROM TopLevelFolders WHERE Id = ?", folder.TopLevelFolderId);
        }
        #endregion
        #region RemoveAll
        public async Task RemoveAllTopLevelFolders()
        {
            await _asyncConnection.ExecuteAsync("DELETE FROM TopLevelFolders");
        }
        #endregion

        #region RemoveFolder

        public async Task RemoveTopLevelFolderAsync(long topLevelFolderId, bool removeAllChildren = false)
        {
            // Child UploadrFolders rows are deleted only on request, and they go before the parent
            // row.
            if (removeAllChildren)
            {
                await _asyncConnection.ExecuteAsync(@"DELETE FROM UploadrFolders WHERE TopLevelFolderId = ?", topLevelFolderId);
            }

            await _asyncConnection.ExecuteAsync(@"DELETE FROM TopLevelFolders WHERE Id = ?", topLevelFolderId);
        }
        #endregion

        public async Task RetargetChildFolders(string parentPath, TreeFolder newTopLevelFolder, TreeFolder parentFolder)
        {
            // Reparents every folder strictly below parentFolder.Path. The trailing '_%' needs at
            // least one more character, so the parent row itself never matches. The second pattern
            // escapes backslash, '%' and '_' with '\', so characters in the path match literally;
            // the first pattern uses the path unescaped.
            await _asyncConnection.ExecuteAsync(@"UPDATE UploadrFolders
SET TopLevelFolderId = ?,
    Path = LTRIM(Path,?)
WHERE Path like ? || '_%' OR Path like replace(replace(replace(?,'\','\\'),'%','\%'),'_','\_') || '_%' ESCAPE '\'",
                newTopLevelFolder.Id,parentPath, parentFolder.Path, parentFolder.Path);

        }

        public async Task<TopLevelFolder> GetTopLevelFolderAsync(long id)
        {
            return await _asyncConnection.Table<TopLevelFolder>().Where(f => f.Id == id).FirstOrDefaultAsync();
        }

        public async Task<List<TopLevelFolder>> GetTopLevelFoldersAsync()
        {
            var folders = await _asyncConnection.Table<TopLevelFolder>().ToListAsync();
            return folders;
        }
        #endregion

        #region Dranorel Uploads
        #region UploadFile

        public async Task<DranorelUploadTicket> AddDranorelUpoadTicketAsync(UploadrFile file)
        {
            // The ticket is built from the file and inserted, so its Id is set by the time it is
            // returned.
            var ticket = new DranorelUploadTicket(file);
            await _asyncConnection.InsertAsync(ticket);
            _asyncConnection.GetConnection();
            return ticket;
        }

        public async Task<List<DranorelUploadTicket>> GetOpenTicketsAsync()
        {
            var tickets = await _asyncConnection.Table<DranorelUploadTicket>().Where(f => f.Complete == false).ToListAsync();
            return tickets;
        }

        public async Task UpdateDranorelTicketAsync(DranorelUploadTicket flicrkUpload)
        {
            // Only Complete and Response are copied from the argument onto the stored row. Other
            // fields keep their stored values.
            var ticket = await _asyncConnection.Table<DranorelUploadTicket>().Where(f => f.Id == flicrkUpload.Id).FirstOrDefaultAsync();

            if (ticket != null)
            {
                ticket.Complete = flicrkUpload.Complete;
                ticket.Response = flicrkUpload.Response;
            }

            await _asyncConnection.UpdateAsync(ticket);
        }
        #endregion
        #endregion

        #region Logging
        #region AddException
        public async Task AddExceptionAsync(ExceptionEntry exceptionEntry)
        {
            await _asyncConnection.InsertAsync(exceptionEntry);
        }
        public async Task AddLogEntryAsync(LogEntry logEntry)
        {
            await _asyncConnection.InsertAsync(logEntry);
        }
        #endregion

        public async Task ClearLogsAsync()
        {
            await _asyncConnection.ExecuteAsync(@"DELETE FROM Logs");
        }
        public async Task ClearExceptionsAsync()
        {
            await _asyncConnection.ExecuteAsync(@"DELETE FROM Exceptions");
        }

        public async Task ClearLogAsync()
        {
            await _asyncConnection.ExecuteAsync(@"DELETE FROM LOGS");
        }
        #region GetLogs
        public async Task<List<ExceptionEntry>> GetExceptionsAsync()
        {
            return await _asyncConnection.Table<ExceptionEntry>().ToListAsync();
        }

        public async Task<List<LogEntry>> GetLogEntriesAsync(LogEntry.LogLevel level = LogEntry.LogLevel.Info)
        {
            // The level acts as a minimum, so the default Info also returns all higher levels.
            var logEntries = await _asyncConnection.Table<LogEntry>().Where(l => l.Level >= level).ToListAsync();
            return logEntries;
        }
        #endregion
        #endregion

        #region UploadrFolder
        public async Task<UploadrFolder> AddUploadrFolder(UploadrFolder folder)
        {
            // Path and drive serial together identify a folder. An existing row is returned as is
            // and nothing is inserted or counted.
            var res = await _asyncConnection.Table<UploadrFolder>().Where(f => f.Path == folder.Path && f.DriveSerialNumber == folder.DriveSerialNumber).FirstOrDefaultAsync();

            if (res == null)
            {
                await _asyncConnection.InsertAsync(folder);

                // Registers the new folder under its top-level folder. SubFolderCount then goes up
                // by one on that folder and on every ancestor up to the root, for example three
                // increments for a folder two levels deep. Only the top-level folder's own row is
                // written back.
                folder.TopLevelFolder.AddChild(folder);
                var tf = folder.TopLevelFolder.Folder;

                do
                {
                    tf.SubFolderCount++;
                    tf = tf.Parent;
                } while (tf != null);

                await _asyncConnection.UpdateAsync(folder.TopLevelFolder.Folder);

                return folder;

            }
            return res;
        }


        public async Task<List<UploadrFolder>> GetIncompleteFolders()
        {
            return await _asyncConnection.Table<UploadrFolder>().Where(f => f.Complete == false).ToListAsync();
        }

        public async Task<UploadrFolder> GetUploadrFolder(long folderId)
        {
            return await _asyncConnection.Table<UploadrFolder>().Where(f => f.Id == folderId).FirstOrDefaultAsync();
        }

        public async Task<UploadrFolder> GetUploadrFolder(string DriveSerialNumber, string path)
        {
            return await _asyncConnection.Table<UploadrFolder>().Where(f => f.Path == path && f.DriveSerialNumber == DriveSerialNumber).FirstOrDefaultAsync();
        }
        #endregion

    }
}
