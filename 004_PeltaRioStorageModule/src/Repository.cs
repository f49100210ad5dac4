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
        private IEncryption _encrytion;

        private List<IgnoredFolder> _ignoredFolderCache;
        private List<TopLevelFolder> _topLevelFolderCache;
        public bool UseCache { get; set; } = true;
        private List<ScanCacheItem> _fileChecksumCache = new List<ScanCacheItem>();
        private List<ScanCacheItem> _fileExistsCache = new List<ScanCacheItem>();

        private object AddFileCacheLocker = new object();
        private List<UploadrFile> _addFileCache = new List<UploadrFile>();
        private SQLiteAsyncConnection _asyncConnection;
        private object TX_LOCKER = new object();

        /// <summary>
        /// Holds a path and whether its ignore rule also covers subfolders.
        /// </summary>
        private struct PathIgnoredInfo
        {
            public string Path;
            public bool IsRecursive;
        }

        public Repository(IEncryption encrytion)
        {
            this._encrytion = encrytion;
        }

        public static void CreateConnection()
        {
            var storagePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var folderPath = $@"{storagePath}\Dranorel\PeltaRio";
            
            // The folder is created under the local application data folder on first run. It is
            // checked again afterwards so a failed creation surfaces as DB001 instead of a later
            // open error.
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);

            if (!Directory.Exists(folderPath))
                throw new Exception(Resources.Error_ErrorMsg_DB001);

            var cn = $@"{storagePath}\Dranorel\PeltaRio\20150429a.sqlite";

            try
            {
                // Passing false for storeDateTimeAsTicks makes the library store DateTime values
                // as text rather than ticks.
                _connection = new SQLiteConnectionWithLock(new SQLitePlatformWin32(), new SQLiteConnectionString(cn, false));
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

        private static string dbPath
        {
            get
            {
                var storagePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return $@"{storagePath}\Dranorel\PeltaRio\20150422.sqlite";                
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
            // The connection is created on first use and reused afterwards.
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
            var location = GetLocalConnection();
            using (location.Lock())
            {
                // StoragePatchClear marks the schema as absent, so Patch returns the full creation
                // script. The script runs under the connection lock.
                var patcher = new FolderStorage(_encrytion);

                // tell patcher system that the table does not exist
                patcher.StoragePatchClear();
                location.Execute(patcher.Patch());
            }
        }

        /// <summary>
        /// Removes all tables - used for testing support
        /// </summary>
        public async Task DropAllTablesAsync()
        {
            var location = GetLocalConnection();
            using (location.Lock())
            {
                try
                {
                    // Mapped tables are dropped through the ORM, and unmapped ones by name with
                    // "if exists" so absent tables don't fail.
                    var result = location.DropTable<DbPending>();
                    result = location.DropTable<UploadrFile>();
                    result = location.DropTable<UploadrFolder>();
                    result = location.DropTable<TopLevelFolder>();
                    result = location.DropTable<IgnoredFolder>();
                    result = location.DropTable<UploadrScanQueue>();
                    result = location.DropTable<StoragePatch>();

                    // many tables
                    result = location.Execute("drop table if exists _storage_setting");
                    result = location.Execute("drop table if exists _storage_lock");
                    result = location.Execute("drop table if exists _storage_backup");
                    result = location.Execute("drop table if exists _storage_setting_changes");

                    result = location.Execute("drop table if exists _user");
                    result = location.Execute("drop table if exists _user_setting");

                    result = location.Execute("drop table if exists logentry");
                    result = location.Execute("drop table if exists logmessage");
                    result = location.Execute("drop table if exists logtag");
                    result = location.Execute("drop table if exists logtags_applied");
                }
                catch (Exception ex)
                {
                    throw new UploadrException("DBXXX", "Error dropping all tables. This should not happen.", ex);
                }
            }
        }

        /// <summary>
        /// Removes all data from the upload queue - used for testing only
        /// </summary>
        public async Task TruncateAsync()
        {
            var location = GetLocalConnection();
            using (location.Lock())
            {
                try
                {
                    // Runs while holding the connection lock, so no other repository call can
                    // interleave with the truncation.
                    await FolderStorage.Truncate(location);
                }
                catch (Exception ex)
                {
                    throw new UploadrException("DBXXX", "Error truncating tables. This should not happen.", ex);
                }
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
            var location = GetLocalConnection();
            using (location.Lock())
            {
                // Counts a file if it is still waiting ('new', 'readytoupload', 'modified') or it
                // was created locally and already has a photo id. It belongs to the folder itself,
                // a direct child, or anything whose root parent is that folder. The WHERE filters
                // on fo columns, so files with no matching folder row drop out despite the left
                // join.
                var query = @"
                      select  
	                        count(*) as qc
                        from files f
                            left join Folders fo on fo.Id = f.FolderId
                        where (f.Status in ( 'new', 'readytoupload', 'modified' ) or (f.FromServer = 0 and f.DranorelPhotoId is not null))
                            and (fo.Id = ? or fo.ParentFolderId = ? or fo.RootParentFolderId = ?)";
                // The same id fills all three placeholders, in the order they appear in the query.
                return location.ExecuteScalar<int>(query, folderId, folderId, folderId);
            }
        }

        /// <summary>
        /// Gets files based on the path and serial number
        /// </summary>
        /// <param name="driveSerialNumber"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public async Task<List<UploadrFile>> GetFilesAsync(string driveSerialNumber, string path)
        {
            var location = GetLocalConnection();
            using (location.Lock())
            {
                const string query = @"Select * from Files where Path = ? and DriveSerialNumber = ?";
                var results = location.Query<UploadrFile>(query, path, driveSerialNumber);
                return results;
            }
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
            var location = GetLocalConnection();
            using (location.Lock())
            {
                var queryGuid = @"
                SELECT 
                    * 
                FROM Folders f 
                WHERE  
                    (FullLow64 = ? and FullHigh64 = ?) 
                    or 
                    (SampleLow64 = ? and SampleHigh64 = ?)";

                // Same matching rule as GetMatchingFilesAsync, run against the Folders table using
                // the file's hash values.
                var results = location.Query<UploadrFolder>(queryGuid, file.FullLow64 ?? 0, file.FullHigh64 ?? 0, file.SampleLow64 ?? 0, file.SampleHigh64 ?? 0);
                return results;
            }
        }

        /// <summary>
        /// Gets a single file by row id
        /// </summary>
        /// <param name="rowId"></param>
        /// <param name="cn"></param>
        /// <returns></returns>
        public async Task<UploadrFile> GetFileAsync(long rowId, IDBConnection cn = null)
        {
            var location = GetLocalConnection();
            using (location.Lock())
            {
                return location.Get<UploadrFile>(rowId);
            }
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
        }

        public async Task<bool> DoesPhotosetHaveMatch(long folderId)
        {
            return false;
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
                        if (!String.IsNullOrEmpty(file.FullPath))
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
                    location.Platform.SQLiteApi.Finalize(stmt);
                    location.Commit();

                    tcs.SetResult(count);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Performs update of everything except DriveSerialNumber and FullPath which are handled through the Move/Rename
        /// </summary>
        /// <param name="file"></param>
        /// <param name="cn"></param>
        public async Task UpdateFileAsync(UploadrFile file, IDBConnection cn = null)
        {
            var location = GetLocalConnection();
            using (location.Lock())
            {
                var query = @"UPDATE files set FolderId = ?, DranorelPhotoId = ?, FullHash = ?, FullLow64 = ?, FullHigh64 = ?, SampleHash = ?, SampleLow64 = ?, SampleHigh64 = ?, Status = ?, ModDate = ?, RetryCount = ?, DateTaken = ? where Id = ?";
                // Rows are matched by Id only, so the file must already have been read from or
                // written to the table. With storeDateTimeAsTicks false, the DateTime arguments
                // are stored as text, keeping them comparable with rows written by AddFilesAsync.
                location.Execute(query, file.FolderId, file.DranorelPhotoId, file.FullHash, file.FullLow64, file.FullHigh64, file.SampleHash, file.SampleLow64, file.SampleHigh64, file.Status, file.ModDate, file.RetryCount, file.DateTaken, file.Id);
            }
        }

        /// <summary>
        /// Returns True if the file already exists. Used for faster updates
        /// </summary>
        /// <param name="driveSerialNumber"></param>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        public async Task<bool> FileExistsAsync(string driveSerialNumber, string fullPath)
        {
            var location = GetLocalConnection();
            using (location.Lock())
            {
                var query = "select count(*) as q from Files where DriveSerialNumber = ? and FullPath = ?";
                // A count above zero means at least one row has this drive and path pair.
                // Duplicates are not distinguished.
                var result = location.ExecuteScalar<int>(query, driveSerialNumber, fullPath);
                return (result > 0);
            }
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
            // An empty result gives false. Any match whose Status is not exactly "New" counts as
            // previously uploaded. The C# comparison is case-sensitive, so the stored casing of
            // the status matters.
            return (results != null && results.Any(p => p.Status != "New"));
        }

        public async Task RenameFile(string oldFullPath, string newFullPath, string newFileName)
        {
            var location = GetLocalConnection();
            using (location.Lock())
            {
                var query = @"select * from Files where FullPath = ?";
                // Only the first row with the old path is taken. The path alone is matched,
                // without the drive serial number.
                var results = location.Query<UploadrFile>(query, oldFullPath);
                if (results != null && results.Count > 0)
                {
                    var file = results.First();
                    file.FullPath = newFullPath;
                    file.Name = newFileName;
                    await UpdateFileAsync(file);
                }
            }
        }

        public async Task<UploadrFile> GetNextToUploadAsync()
        {
            var location = GetLocalConnection();
            using (location.Lock())
            { 
                // Only rows in 'readytoupload' with a non-empty DateTaken are eligible. They come
                // oldest-taken first, because the dates are stored as "yyyy-MM-dd HH:mm:ss" text,
                // which sorts in time order. LIMIT 0,1 returns at most one row, so SingleOrDefault
                // gives null when nothing is waiting instead of throwing.
                var query = @"Select * from Files where status in ('readytoupload') and DateTaken IS NOT NULL and DateTaken <> '' ORDER BY DateTaken LIMIT 0,1";

                try
                {
                    // Any failure is rethrown with the query text attached, to show which
                    // statement failed.
                    return location.Query<UploadrFile>(query).SingleOrDefault();
                }
                catch (Exception ex)
                {
                    throw new UploadrDatabaseException("XXX", $"Error in action query: {query}", ex);
                }
            }
        }

        public async Task DeleteFileAsync(UploadrFile file)
        {
            var location = GetLocalConnection();
            using (location.Lock())
            {
                var query = @"delete from Files where id = ?";
                // Deletes by primary key, so at most one row goes.
                location.Execute(query, file.Id);
            }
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
