/*
 * Writes and reads diagnostic log and exception records, and inserts folder rows, against a
 * SQLite.Net database. Every method first awaits GetConnection. The log and exception methods then
 * run parameterized SQL on the async connection it returns. AddFolder instead works on the
 * synchronous connection from GetLocalConnection, holding its lock across the insert and the id
 * lookup. Both read methods return rows newest first.
 */
using PeltaRio.Core;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;
using SQLite.Net;
using SQLite.Net.Async;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PeltaRio.StorageModule
{
    public partial class Repository : IRepository
    {
        #region "Shared"

        public async Task AddException(ExceptionEntry exceptionEntry)
        {
            var connection = await GetConnection();

            const string query = @"insert into Exceptions(DateStamp, Area, Message, StackTrace, Details)
                                       values (?, ?, ?, ?, ?)";
            await connection.ExecuteAsync(query, exceptionEntry.DateStamp, exceptionEntry.Area, exceptionEntry.Message, exceptionEntry.StackTrace, exceptionEntry.Details);
        }

        public async Task AddLog(LogEntry logEntry)
        {
            var connection = await GetConnection();

            const string query = @"insert into LogEntries(DateStamp, Level, Message, Details)
                                         values (?, ?, ?, ?)";
            await connection.ExecuteAsync(query, logEntry.DateStamp, logEntry.Level, logEntry.Message, logEntry.Details);
        }

        /// <summary>
        /// The two deletes run as separate statements, not in one transaction, so a failure on the
        /// second leaves LogEntries already emptied.
        /// </summary>
        public async Task ClearLogAndExceptions()
        {
            var connection = await GetConnection();

            await connection.ExecuteAsync("delete from LogEntries");
            await connection.ExecuteAsync("delete from Exceptions");
        }

        public async Task ClearLogs()
        {
            var connection = await GetConnection();

            await connection.ExecuteAsync("delete from LogEntries");
        }

        public async Task ClearExceptions()
        {
            var connection = await GetConnection();

            await connection.ExecuteAsync("delete from Exceptions");
        }

        public async Task<List<ExceptionEntry>> GetExceptions()
        {
            var connection = await GetConnection();

            var exceptions = await connection.QueryAsync<ExceptionEntry>(@"select * from Exceptions order by DateStamp desc");

            return exceptions;
        }

        public async Task<List<LogEntry>> GetLog(LogEntry.LogLevel level)
        {
            var connection = await GetConnection();

            // The level is compared as its integer value, so the result includes that level and
            // every level with a lower number; for example, passing a level worth 2 returns
            // entries stored with 0, 1 or 2.
            var logs = await connection.QueryAsync<LogEntry>(@"select * from LogEntries where Level <= ? order by DateStamp desc", (int)level);

            return logs;
        }

        #endregion

        #region "Folders"

        public async Task<UploadrFolder> AddFolder(UploadrFolder folder)
        {
            // The returned connection is discarded; the call is only awaited before the local
            // connection is taken.
            await GetConnection();

            const string query = @"insert into Folder(TopLevelFolderId, ParentFolderId, DranorelPhotosetId, DriveSerialNumber, FullPath, Name, Status, FileNameHash, FileSizeHash, FileCount, LastScanDate)
              values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

            var connection = GetLocalConnection();

            // The lock spans both the insert and the sequence read, so no other locked insert on
            // this connection can change the counter between them.
            using (connection.Lock())
            {
                connection.Execute(query,
                folder.TopLevelFolderId,
                folder.ParentFolderId.HasValue ? (object)folder.ParentFolderId.Value : null,
                folder.DranorelPhotosetId,
                folder.DriveSerialNumber,
                folder.FullPath,
                folder.Name,
                folder.Status,
                folder.FileNameHash,
                folder.FileSizeHash,
                folder.FileCount,
                folder.LastScanDate.HasValue ? (object)folder.LastScanDate : null);

                // sqlite_sequence holds the last AUTOINCREMENT value for Folder, which is the row
                // just inserted; it is read as an int and then widened to long.
                folder.FolderId = (long)connection.ExecuteScalar<int>("select seq from sqlite_sequence where name = 'Folder'");
            }

            return folder;
        }

        #endregion

    }
}
