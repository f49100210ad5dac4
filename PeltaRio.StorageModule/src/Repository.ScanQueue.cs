/*
 * Keeps a work queue of file-system paths in the ScanQueue table and answers status queries over
 * the Files and Folder tables. EnqueuePath adds a Queued row unless that path already waits.
 * DequeueItemForProcessing then takes the Queued row whose path sorts first and marks it Pending.
 * UpdateQueueItem writes later status changes. Enqueueing uses the local connection inside a Lock
 * block, while the other methods use the async connection from GetConnection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;
using SQLite.Net;
using SQLite.Net.Async;
using SQLite.Net.Interop;
using SQLite.Net.Platform.Win32;
// ReSharper disable FormatStringProblem

namespace PeltaRio.StorageModule
{
    public partial class Repository : IRepository
    {
        /// <summary>
        /// Returns only the folder's files whose Status starts with "Error", in any letter case,
        /// not every file in the folder.
        /// </summary>
        public async Task<List<UploadrFile>> GetFilesByFolderId(long folderId)
        {
            var cn = await GetConnection();
            var results =
                await
                    cn.QueryAsync<UploadrFile>(
                        @"select * from Files where Status Like 'Error%' collate nocase and FolderId = ?", folderId);
            return results;
        }

        /// <summary>
        /// Flags are stored as -1 for true and 0 for false. When a Queued row for the path already
        /// exists, the returned object carries that row's id but the new dates.
        /// </summary>
        public async Task<ScanQueue> EnqueuePath(string path, bool isDirectory, bool isDeleted)
        {
            var cn = await GetConnection();
            var scanQueue = new ScanQueue
            {
                CreateDate = DateTime.Now,
                ModDate = DateTime.Now,
                IsDirectory = isDirectory ? -1 : 0,
                IsDeleted = isDeleted ? -1 : 0,
                Path = path,
                Status = "Queued"
            };

            using (var lockedCn = GetLocalConnection().Lock())
            {
                var localCn = GetLocalConnection();
                // NOT EXISTS makes a repeat enqueue a no-op while a Queued row for the same path
                // exists, comparing without case. For example, enqueuing "C:\A" and then "c:\a"
                // leaves one row. After that row is dequeued and becomes Pending, a new Queued row
                // can be added.
                localCn.Execute(@"insert into ScanQueue(Path, IsDirectory, IsDeleted, Status, CreateDate, ModDate) 
    select ?, ?, ?, ?, ?, ?
WHERE NOT EXISTS (SELECT 1 FROM ScanQueue WHERE Path= ? collate nocase and Status = ?);", path, scanQueue.IsDirectory,
                    scanQueue.IsDeleted, scanQueue.Status, scanQueue.CreateDate, scanQueue.ModDate, path, scanQueue.Status);
                // Reads the id of the Queued row for this path, the one just added or the one
                // already waiting, while the lock is still held.
                scanQueue.ScanQueueId =
                    localCn.ExecuteScalar<int>("select ScanQueueId from ScanQueue where Path = ? collate nocase and Status = ?", path, scanQueue.Status);
            }
            return scanQueue;
        }

        /// <summary>
        /// Returns null when nothing is Queued. The object that comes back still holds Status
        /// "Queued" and its old ModDate, although the stored row now says Pending.
        /// </summary>
        private static ScanQueue GetQueueItemForProcessing(SQLiteConnection cn)
        {
            var scanQueue = cn.Query<ScanQueue>(string.Format(@"select * 
                                      from ScanQueue 
                                      where Status = '{0}' 
                                      order by Path collate nocase limit 1", "Queued"))
                .FirstOrDefault();
            if (scanQueue == null) return null;
            cn.Execute(
                string.Format(@"update ScanQueue set Status = '{0}', ModDate = ? where ScanQueueId = ?", "Pending"), DateTime.Now, scanQueue.ScanQueueId);
            return scanQueue;
        }
        public async Task<ScanQueue> DequeueItemForProcessing()
        {
            var cn = await GetConnection();
            ScanQueue scanQueue = null;
            // Running the select and the update in one transaction commits the pick and its status
            // change together.
            await cn.RunInTransactionAsync(connection => scanQueue = GetQueueItemForProcessing(connection));
            return scanQueue;
        }

        /// <summary>
        /// Only ModDate and Status are written. Changes to any other field of the object are not
        /// saved.
        /// </summary>
        public async Task UpdateQueueItem(ScanQueue scanQueue)
        {
            var cn = await GetConnection();
            scanQueue.ModDate = DateTime.Now;
            await
                cn.ExecuteAsync(
                    @"update ScanQueue
                                       set ModDate = ?,
                                           Status = ?
                                       where ScanQueueId = ?",
                    scanQueue.ModDate, scanQueue.Status, scanQueue.ScanQueueId);

        }

        /// <summary>
        /// Yields one row per distinct ScanQueue status. For example, three Queued rows and one
        /// Pending row give two counts, 3 and 1.
        /// </summary>
        public async Task<List<FileStatusCounts>> GetTotals()
        {
            var cn = await GetConnection();
            var countSql = @"select count(*) FileCount, status FileStatus
 from ScanQueue
group by status";
            var results = await cn.QueryAsync<FileStatusCounts>(countSql);
            return results;
        }

        /// <summary>
        /// The status argument is a LIKE pattern, so "Error%" matches every error status. Each
        /// folder path appears once.
        /// </summary>
        public async Task<List<string>> GetProblemFolders(string status)
        {
            var cn = await GetConnection();
            var sql = @"SELECT distinct(Folder.FullPath)
                            FROM Files 
                            join Folder on Files.FolderId = Folder.FolderId
                            where Files.Status like ?";
            var results = (from res in await cn.QueryAsync<UploadrFolder>(sql, status) select res.FullPath).ToList();
            return results;
        }

        /// <summary>
        /// Returns null when no folder has exactly this FullPath.
        /// </summary>
        public async Task<UploadrFolder> GetFolder(string path)
        {
            var cn = await GetConnection();
            return (await cn.QueryAsync<UploadrFolder>(@"select * from Folder where FullPath = ? ", path)).FirstOrDefault();
        }
    }
}
