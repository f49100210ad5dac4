using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SQLite.Net;
using SQLite.Net.Async;
using SQLite.Net.Interop;
using SQLite.Net.Platform.Win32;

using PeltaRio.Core;
using PeltaRio.Core.Exceptions;
using PeltaRio.Core.Misc;
using PeltaRio.Core.Models;
using PeltaRio.Core.Models.PhotoSets.GetListResponse;
using PeltaRio.Core.Storage;


namespace PeltaRio.StorageModule
{
    public partial class Repository : IRepository
    {
        /// <summary>
        /// One static connection is shared by every Repository instance. Its Lock() serialises
        /// access from all of them.
        /// </summary>
        private static SQLiteConnectionWithLock _connection = null;
        private static readonly object ConnectionLocker = new object();
        private IEncryption _encryption;

        private List<IgnoredFolder> _ignoredFolderCache;
        private List<TopLevelFolder> _topLevelFolderCache;
        public bool UseCache { get; set; } = true;
        private List<ScanCacheItem> _fileChecksumCache = new List<ScanCacheItem>();
        private List<ScanCacheItem> _fileExistsCache = new List<ScanCacheItem>();

        private object AddFileCacheLocker = new object();
        private List<UploadrFile> _addFileCache = new List<UploadrFile>();
        private SQLiteAsyncConnection _asyncConnection;
        private object TX_LOCKER = new object();

        public Repository(IEncryption encryption)
        {
            this._encryption = encryption;
        }

        public static void CreateConnection()
        {
            var folderPath = System.IO.Path.GetDirectoryName(dbPath);
            
            // The folder is created under the local application data folder on first run. It is
            // checked again afterwards so a failed creation surfaces as DB001 instead of a later
            // open error.
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);

            if (!Directory.Exists(folderPath))
                throw new Exception(Resources.Error_ErrorMsg_DB001);

            try
            {
                // Passing false for storeDateTimeAsTicks makes the library store DateTime values
                // as text rather than ticks.
                _connection = new SQLiteConnectionWithLock(new SQLitePlatformWin32(), new SQLiteConnectionString(dbPath, false));
                if(_connection == null)
                    throw new Exception("Did not create instance of SQL connection");
            }
            catch (SQLiteException sqlex)
            {
                // SQLite errors and other failures get separate codes so the cause can be told
                // apart.
                throw new UploadrException("DB002", Resources.Error_ErrorMsg_DB002, sqlex);
            }
            catch (Exception ex)
            {
                throw new UploadrException("DB003", Resources.Error_ErrorMsg_DB003, ex);
            }
        }

        /// <summary>
        /// The database file the connection opens; Uninstall and Diagnostics use the same file.
        /// </summary>
        internal static string dbPath
        {
            get
            {
                // Create makes the local application data folder where the system has none yet,
                // rather than giving an empty path.
                var storagePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                return System.IO.Path.Combine(storagePath, "Dranorel", "PeltaRio", "20150429a.sqlite");
            }  
        }

        public static void Uninstall()
        {
            try
            {
                var path = dbPath;
                if(File.Exists(path))
                    File.Delete(path);
            }
            catch {} // ignore failures
        }

        public static SQLiteConnectionWithLock GetLocalConnection()
        {
            // The connection is created on first use, by one caller only, and reused afterwards.
            lock (ConnectionLocker)
                if(_connection == null)
                    CreateConnection();

            return _connection;
        }

        public static void ForceCloseConnection()
        {
            if (_connection != null)
            {
                // Taking the lock first means no query holding the lock is running when the
                // connection is closed. The field is nulled so the next GetLocalConnection opens a
                // fresh one.
                using (_connection.Lock())
                {
                    _connection.Close();
                    _connection = null;
                }
            }
        }

        private Task<SQLiteAsyncConnection> GetConnection()
        {
            var tcs = new TaskCompletionSource<SQLiteAsyncConnection>();
            // The async wrapper is built once, on a pool thread. It gets GetLocalConnection as a
            // factory so it uses the same shared locked connection.
            Task.Run(() =>
            {
                if (_asyncConnection == null)
                    _asyncConnection = new SQLiteAsyncConnection(GetLocalConnection);
                tcs.SetResult(_asyncConnection);
            });

            return tcs.Task;
        }

        public long ScanQueueId { get; set; }
        public string Path { get; set; }
        public bool IsDirectory { get; set; }
        public string Status { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime ScanDate { get; set; }

        #region StorageManagement
        /// <summary>
        /// Applies any pending storage patches
        /// </summary>
        /// <returns></returns>
        public async Task CreateDatabaseStorageAsync()
        {
            // The schema is created by CreateTables, which leaves existing tables as they are.
            await CreateTables();
        }

        /// <summary>
        /// Removes all tables - used for testing support
        /// </summary>
        public async Task DropAllTablesAsync()
        {
            try
            {
                await DropTables();
            }
            catch (Exception ex)
            {
                throw new UploadrException("DBXXX", "Error dropping all tables. This should not happen.", ex);
            }
        }

        /// <summary>
        /// Removes all data from the upload queue - used for testing only
        /// </summary>
        public async Task TruncateAsync()
        {
            try
            {
                await DeleteAllData();
            }
            catch (Exception ex)
            {
                throw new UploadrException("DBXXX", "Error truncating tables. This should not happen.", ex);
            }
        }
        #endregion

        #region Backup & Restore

        /// <summary>
        /// Saves a back of the current storage to the Storage Backups folder
        /// </summary>
        /// <returns></returns>
        public Task<StorageBackup> BackupDatabaseStorageAsync()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets a list of restore points to use for backing up the storage data
        /// </summary>
        /// <returns></returns>
        public Task<List<StorageBackup>> GetBackupsAsync()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Restores the upload queue back to how it was when the backup was made
        /// </summary>
        /// <param name="backup"></param>
        /// <returns></returns>
        public Task RestoreBackupAsync(StorageBackup backup)
        {
            throw new NotImplementedException();
        }

        #endregion

        /// <summary>
        /// Called to just make sure file exists in memory. You eventually call FlushFileCache() which flushes the memory cache to the database
        /// </summary>
        /// <param name="file"></param>
        /// <param name="cn"></param>
        /// <returns></returns>
        public async Task<UploadrFile> AddFileToWriteCacheAsync(UploadrFile file, IDBConnection cn = null)
        {
            // The lock guards the shared list, because scans may add files from several threads
            // before the cache is flushed.
            lock (AddFileCacheLocker)
            {
                _addFileCache.Add(file);
            }
            return file;
        }

        /// <summary>
        /// Just allows users to know how many un-uploaded files are left for a given folder
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public async Task<int> GetUnfinishedFileCount(long folderId)
        {
            // Counts the folder's files that are still Ready or Pending Upload.
            return await FileCountIgnoreReadyAndPendingUpload(folderId);
        }

        /// <summary>
        /// Gets files based on the path and serial number
        /// </summary>
        /// <param name="driveSerialNumber"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public async Task<List<UploadrFile>> GetFilesAsync(string driveSerialNumber, string path)
        {
            return await GetUploadrFilesAsync(driveSerialNumber, path);
        }

        /// <summary>
        /// Returns a list of matching files by hash
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public async Task<List<UploadrFile>> GetMatchingFilesAsync(UploadrFile file)
        {
            var location = GetLocalConnection();
            using (location.Lock())
            {
                var queryGuid = @"
                SELECT 
                    * 
                FROM files f 
                WHERE  
                    (FullLow64 = ? and FullHigh64 = ?) 
                    or 
                    (SampleLow64 = ? and SampleHigh64 = ?)";

                // Null hash halves are passed as 0 so the query always gets four values. Rows
                // whose columns are NULL never compare equal in SQL, so a file with no hash
                // matches only rows that hold stored values. A row matches if either the full pair
                // or the sample pair agrees; both halves of a pair must be equal.
                var results = location.Query<UploadrFile>(queryGuid, file.FullLow64 ?? 0, file.FullHigh64 ?? 0, file.SampleLow64 ?? 0, file.SampleHigh64 ?? 0);
                return results;
            }
        }

        /// <summary>
        /// Gets folders that match on hash key
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public async Task<List<UploadrFolder>> GetMatchingFoldersAsync(UploadrFile file)
        {
            // Folders holding a file with the same sample hash.
            return await GetUploadrFoldersBySampleAsync(file);
        }

        /// <summary>
        /// Gets a single file by row id
        /// </summary>
        /// <param name="rowId"></param>
        /// <param name="cn"></param>
        /// <returns></returns>
        public async Task<UploadrFile> GetFileAsync(long rowId, IDBConnection cn = null)
        {
            return await GetFileByIdAsync(rowId);
        }

        public Task AddPhotosetFiles(string photoSetId, List<Photo> photos)
        {
            var tcs = new TaskCompletionSource<int>();
            Task.Run(() =>
            {
                // A destructor value of -1 is SQLITE_TRANSIENT. SQLite copies each bound string
                // before the bind call returns, so the temporary strings from ToString may be
                // released straight away.
                IntPtr transparentPtr = new IntPtr(-1);
                var location = GetLocalConnection();
                using (location.Lock())
                {
                    var insertSql = "insert into PhotoSet_Files(DranorelPhotosetId, DranorelPhotoId) values (?, ?)";
                    int count = 0;
                    var stmt = location.Platform.SQLiteApi.Prepare2(location.Handle, insertSql);

                    // All inserts run in one transaction so the batch commits or is written as a
                    // unit, rather than paying a journal sync for every row.
                    location.BeginTransaction();

                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "DranorelPhotosetId");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "DranorelPhotoId");

                    foreach (var photo in photos)
                    {
                        location.Platform.SQLiteApi.BindText16(stmt, 1, photoSetId, -1, transparentPtr);
                        location.Platform.SQLiteApi.BindInt64(stmt, 2, Convert.ToInt64(photo.id));

                        location.Platform.SQLiteApi.Step(stmt);
                        // Reset makes the prepared statement reusable for the next row. Every
                        // parameter is bound again on each pass, so no value carries over from the
                        // previous photo.
                        location.Platform.SQLiteApi.Reset(stmt);
                        count++;
                    }
                    // The statement is finalized before Commit so no open statement is left on the
                    // connection when the transaction ends.
                    location.Platform.SQLiteApi.Finalize(stmt);
                    location.Commit();

                    // The task completes with the number of rows stepped, one per photo in the
                    // list.
                    tcs.SetResult(count);
                }
            });

            return tcs.Task;
        }

        public async Task ClearPhotosetFiles()
        {
            await DeleteAllPhotosetFilesAsync();
        }

        public async Task<bool> DoesPhotosetHaveMatch(long folderId)
        {
            return await SamePhotosetExists(folderId);
        }

        /// <summary>
        /// Adds a list of files and assumes that the files do not already exist - GetFilesAsync for existing check
        /// </summary>
        /// <param name="files"></param>
        /// <param name="cn"></param>
        /// <returns></returns>
        public Task AddFilesAsync(List<UploadrFile> files, IDBConnection cn = null)
        {
            var tcs = new TaskCompletionSource<int>();
            Task.Run(() =>
            {
                var location = GetLocalConnection();
                using (location.Lock())
                {
					var sql = @"insert into files (FolderId, DranorelPhotoId, FullHash, FullLow64, FullHigh64, SampleHash, SampleLow64, SampleHigh64, Status, CreateDate, ModDate, DriveSerialNumber, FullPath, Name, DateTaken, LastScanDate, FromServer, RetryCount) 
                          values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                    int count = 0;
                    var stmt = location.Platform.SQLiteApi.Prepare2(location.Handle, sql);

                    location.BeginTransaction();

                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "FolderId");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "DranorelPhotoId");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "FullHash");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "FullLow64");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "FullHigh64");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "SampleHash");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "SampleLow64");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "SampleHigh64");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "Status");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "CreateDate");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "ModDate");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "DriveSerialNumber");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "FullPath");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "Name");
                    location.Platform.SQLiteApi.BindParameterIndex(stmt, "DateTaken");
					location.Platform.SQLiteApi.BindParameterIndex(stmt, "LastScanDate");
					location.Platform.SQLiteApi.BindParameterIndex(stmt, "FromServer");
					location.Platform.SQLiteApi.BindParameterIndex(stmt, "RetryCount");

					IntPtr transparentPtr = new IntPtr(-1);

                    // ToList iterates over a copy, so the caller's list can change during the loop
                    // without breaking the enumeration.
                    try
                    {
                        foreach (var file in files.ToList())
                        {
                            // FolderId
                            if (file.FolderId.HasValue)
                            {
                                location.Platform.SQLiteApi.BindInt64(stmt, 1, file.FolderId.Value);
                            }
                            else
                            {
                                location.Platform.SQLiteApi.BindNull(stmt, 1);
                            }
                            // DranorelPhotoId
                            if (file.DranorelPhotoId.HasValue)
                            {
                                location.Platform.SQLiteApi.BindInt64(stmt, 2, file.DranorelPhotoId.Value);
                            }
                            else
                            {
                                location.Platform.SQLiteApi.BindNull(stmt, 2);
                            }
                            // Hash
                            if (file.FullHash != null)
                            {
                                location.Platform.SQLiteApi.BindText16(stmt, 3, file.FullHash.ToString(), -1, transparentPtr);
                                location.Platform.SQLiteApi.BindInt64(stmt, 4, file.FullLow64.Value);
                                location.Platform.SQLiteApi.BindInt64(stmt, 5, file.FullHigh64.Value);                            
                            }
                            else
                            {
                                location.Platform.SQLiteApi.BindNull(stmt, 3);
                                location.Platform.SQLiteApi.BindNull(stmt, 4);
                                location.Platform.SQLiteApi.BindNull(stmt, 5);
                            }
                            // SampleHash
                            if (file.SampleHash != null)
                            {
                                location.Platform.SQLiteApi.BindText16(stmt, 6, file.SampleHash.ToString(), -1, transparentPtr);
                                location.Platform.SQLiteApi.BindInt64(stmt, 7, file.SampleLow64.Value);
                                location.Platform.SQLiteApi.BindInt64(stmt, 8, file.SampleHigh64.Value);
                            }
                            else
                            {
                                location.Platform.SQLiteApi.BindNull(stmt, 6);
                                location.Platform.SQLiteApi.BindNull(stmt, 7);
                                location.Platform.SQLiteApi.BindNull(stmt, 8);
                            }
                            // Status
                            location.Platform.SQLiteApi.BindText16(stmt, 9, file.Status, -1, transparentPtr);

                            // Date DateTime
                            location.Platform.SQLiteApi.BindText16(stmt, 10, file.CreateDate.ToString("yyyy-MM-dd HH:mm:ss"), -1, transparentPtr);
                            location.Platform.SQLiteApi.BindText16(stmt, 11, file.ModDate.ToString("yyyy-MM-dd HH:mm:ss"), -1, transparentPtr);
                        
                            // DriveSerialNumber
                            if (!String.IsNullOrEmpty(file.DriveSerialNumber))
                            {
                                location.Platform.SQLiteApi.BindText16(stmt, 12, file.DriveSerialNumber, -1, transparentPtr);                            
                            }
                            else
                            {
                                location.Platform.SQLiteApi.BindNull(stmt, 12);
                            }
                            // FullPath
                            if (!String.IsNullOrEmpty(file.FullPath))
                            {
                                location.Platform.SQLiteApi.BindText16(stmt, 13, file.FullPath, -1, transparentPtr);
                            }
                            else
                            {
                                location.Platform.SQLiteApi.BindNull(stmt, 13);
                            }
                            // File Name
                            if (!String.IsNullOrEmpty(file.Name))
                            {
                                location.Platform.SQLiteApi.BindText16(stmt, 14, file.Name, -1, transparentPtr);
                            }
                            else
                            {
                                location.Platform.SQLiteApi.BindNull(stmt, 14);
                            }
                            // Date Taken
                            if (file.DateTaken.HasValue)
                            {
                                location.Platform.SQLiteApi.BindText16(stmt, 15, file.DateTaken.Value.ToString("yyyy-MM-dd HH:mm:ss"), -1, transparentPtr);
                            }
                            else
                            {
                                location.Platform.SQLiteApi.BindNull(stmt, 15);
                            }
							// LastScanDate
							if (file.LastScanDate.HasValue)
							{
								location.Platform.SQLiteApi.BindText16(stmt, 16, file.LastScanDate.Value.ToString("yyyy-MM-dd HH:mm:ss"), -1, transparentPtr);
							}
							else
							{
								location.Platform.SQLiteApi.BindNull(stmt, 16);
							}
							// FromServer
							location.Platform.SQLiteApi.BindInt64(stmt, 17, file.FromServer);
							// RetryCount
							location.Platform.SQLiteApi.BindInt64(stmt, 18, file.RetryCount);

							// Step's result code is not checked, so a row rejected by a constraint is
							// still counted.
							location.Platform.SQLiteApi.Step(stmt);
                            location.Platform.SQLiteApi.Reset(stmt);
                            count++;
                        }
                    }
                    catch
                    {
                        // A failed row ends the batch: the statement is finalized and nothing of
                        // the batch is kept, so the connection is left ready for the next one.
                        location.Platform.SQLiteApi.Finalize(stmt);
                        location.Rollback();
                        throw;
                    }
                    location.Platform.SQLiteApi.Finalize(stmt);
                    location.Commit();

                    tcs.SetResult(count);
                }
            }).ContinueWith(run => tcs.TrySetException(run.Exception.InnerExceptions), TaskContinuationOptions.OnlyOnFaulted);

            return tcs.Task;
        }

        /// <summary>
        /// Performs update of everything except DriveSerialNumber and FullPath which are handled through the Move/Rename
        /// </summary>
        /// <param name="file"></param>
        /// <param name="cn"></param>
        public async Task UpdateFileAsync(UploadrFile file, IDBConnection cn = null)
        {
            await UpdateUploadrFileAsync(file);
        }
        
        /// <summary>
        /// Returns whether or not a file has a match based on the guid field
        /// if there are no matches this returns false
        /// this is so we can re-upload an image again the next run
        /// if it is in the repository and we do not match the dranorelPhotoId we will set the status to invalid and move it to
        /// the back of the queue
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public async Task<bool> CheckIfPreviouslyUploaded(UploadrFile file)
        {
            var results = await GetMatchingFilesAsync(file);
            // An empty result gives false. A match that already has a photo on the service, one
            // pulled from the server or one uploaded before, counts as previously uploaded; the
            // file itself, still waiting for its upload, has none.
            return (results != null && results.Any(p => p.DranorelPhotoId != null));
        }

        public async Task RenameFile(string oldFullPath, string newFullPath, string newFileName)
        {
            await RenameFilePath(oldFullPath, newFullPath, newFileName);
        }

        public async Task<UploadrFile> GetNextToUploadAsync()
        {
            return await GetNextReadyForUpload();
        }

        public async Task DeleteFileAsync(UploadrFile file)
        {
            await DeleteFile(file);
        }

        public async Task DeleteFileAsync(string driveSerialNumber, string fullPath)
        {
            var location = GetLocalConnection();
            using (location.Lock())
            {
                var query = @"delete from Files where DriveSerialNumber = ? and FullPath = ?";
                // Removes every row with this drive and path, including any duplicates.
                location.Execute(query, driveSerialNumber, fullPath);
            }
        }
    }
}
