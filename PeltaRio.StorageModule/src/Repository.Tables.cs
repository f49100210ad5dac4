/*
 * Builds and tears down the SQLite schema for the repository through the shared async connection
 * from GetConnection. CreateTables issues twelve create-if-not-exists table statements and then
 * three indexes on the Files table. It wraps any failure in an UploadrException with a DB code.
 * DropTables removes the same twelve tables and lets errors surface unwrapped. Running
 * CreateTables after DropTables yields an empty schema, because SQLite drops a table's indexes
 * along with it.
 */
using System;
using System.Threading.Tasks;
using PeltaRio.Core;
using PeltaRio.Core.Exceptions;
using PeltaRio.Core.Storage;
using SQLite.Net;
using SQLite.Net.Async;

namespace PeltaRio.StorageModule
{
    public partial class Repository : IRepository
    {
        /// <summary>
        /// The "if not exists" clauses let this run on every start without error, but an existing
        /// table is never altered, so a column added to a statement here will not appear in a
        /// database that already has that table.
        /// </summary>
        public async Task CreateTables()
        {
            try
            {
                // The connection is fetched inside the try, so a failure to open it is also
                // reported as DB004 or DB005.
                SQLiteAsyncConnection sqLiteAsyncConnection = await GetConnection();
                {
                    // FileId uses AUTOINCREMENT, so ids of deleted rows are not handed out again.
                    await sqLiteAsyncConnection.ExecuteAsync("create table if not exists Files (FileId INTEGER not null PRIMARY KEY AUTOINCREMENT, FolderId int, DranorelPhotoId int, FullHash text, FullLow64 int, FullHigh64 int, SampleHash text, SampleLow64 int, SampleHigh64 int, Status text not null, DriveSerialNumber text, FullPath text, Name Text, DateTaken text, CreateDate text not null, ModDate text not null, LastScanDate text, FromServer int, RetryCount int)");
                    await sqLiteAsyncConnection.ExecuteAsync("create table if not exists Folder (FolderId INTEGER not null PRIMARY KEY AUTOINCREMENT, TopLevelFolderId int not null, ParentFolderId int, DranorelPhotosetId text, DriveSerialNumber text, FullPath text not null, Status text not null, Name text not null, FileNameHash text, FileSizeHash int, FileCount text not null, LastScanDate text)");
                    // Columns declared String get NUMERIC affinity in SQLite, so text that looks
                    // like a number is stored as a number. This table has no key, so duplicate
                    // gallery rows can be inserted.
                    await sqLiteAsyncConnection.ExecuteAsync("create table if not exists DranorelGalleries (DranorelGalleryId String not null, Title String not null)");
                    await sqLiteAsyncConnection.ExecuteAsync("create table if not exists DranorelAlbums (DranorelPhotosetId String not null, Title String not null)");
                    await sqLiteAsyncConnection.ExecuteAsync("create table if not exists ScanQueue (ScanQueueId INTEGER not null PRIMARY KEY AUTOINCREMENT, Path String not null, IsDirectory int not null, IsDeleted int not null, Status String not null, CreateDate String not null, ModDate String not null)");
                    await sqLiteAsyncConnection.ExecuteAsync("create table if not exists IgnoredFolder (IgnoredFolderId INTEGER not null PRIMARY KEY AUTOINCREMENT, TopLevelFolderId int, DriveSerialNumber text, Path text not null)");
                    await sqLiteAsyncConnection.ExecuteAsync("create table if not exists TopLevelFolder (TopLevelFolderId INTEGER not null PRIMARY KEY AUTOINCREMENT, Name text, DriveSerialNumber text, Path text, Status text, TotalChildDirectoryCount int, TotalFileCount int, LastScanCompleted text)");
                    await sqLiteAsyncConnection.ExecuteAsync("create table if not exists LogEntries (LogEntryId INTEGER not null PRIMARY KEY AUTOINCREMENT, DateStamp text not null, Level int not null, Message text, Details text)");
                    await sqLiteAsyncConnection.ExecuteAsync("create table if not exists Exceptions (ExceptionId INTEGER not null PRIMARY KEY AUTOINCREMENT, DateStamp text not null, Area text not null, Message text, StackTrace text, Details text)");
                    await sqLiteAsyncConnection.ExecuteAsync("create table if not exists DranorelUploadTicket (DranorelTicketId INTEGER PRIMARY KEY AUTOINCREMENT, FileId int not null, Status text not null, Ticket text, CreateDate text not null, ModDate text not null, Attempts int)");
                    await sqLiteAsyncConnection.ExecuteAsync("create table if not exists PhotoSet_Files (DranorelPhotosetId String not null, DranorelPhotoId int)");
                    // Key has no unique constraint, so readers must cope with the same key
                    // appearing more than once.
                    await sqLiteAsyncConnection.ExecuteAsync("create table if not exists Config (Key text, Value text)");

                    //indexes
                    await sqLiteAsyncConnection.ExecuteAsync("CREATE UNIQUE INDEX if not exists \"main\".\"idxQuery\" ON \"files\" (\"FileId\" ASC)");
                    // SQLite matches the lowercase "files" to the Files table because table names
                    // are case-insensitive. A query filtering on FullLow64 alone, or on both
                    // columns, can use this composite index.
                    await sqLiteAsyncConnection.ExecuteAsync("CREATE INDEX if not exists \"main\".\"idxFullHash\" ON \"files\" (\"FullLow64\" ASC, \"FullHigh64\" ASC)");
                    // Built the same way as idxFullHash, for lookups on the Sample pair.
                    await sqLiteAsyncConnection.ExecuteAsync("CREATE INDEX if not exists \"main\".\"idxSampleHash\" ON \"files\" (\"SampleLow64\" ASC, \"SampleHigh64\" ASC)");
                }
            }
            catch (SQLiteException db4Ex)
            {
                // This catch must come before the general one, since SQLiteException would
                // otherwise be caught as a plain Exception and reported as DB005.
                throw new UploadrException("DB004", Resources.Error_ErrorMsg_DB004, db4Ex);
            }
            catch (Exception ex)
            {
                // Anything not thrown by SQLite, such as a failure inside GetConnection, ends up
                // here.
                throw new UploadrException("DB005", Resources.Error_ErrorMsg_DB005, ex);
            }
        }

        /// <summary>
        /// There is no try/catch here, so a SQLiteException reaches the caller as is rather than as
        /// an UploadrException.
        /// </summary>
        public async Task DropTables()
        {
            SQLiteAsyncConnection sqLiteAsyncConnection = await GetConnection();

            // With "if exists", a table that is already missing is skipped, and the remaining
            // drops still run.
            await sqLiteAsyncConnection.ExecuteAsync("drop table if exists Files");
            await sqLiteAsyncConnection.ExecuteAsync("drop table if exists Folder");
            await sqLiteAsyncConnection.ExecuteAsync("drop table if exists DranorelGalleries");
            await sqLiteAsyncConnection.ExecuteAsync("drop table if exists DranorelAlbums");
            await sqLiteAsyncConnection.ExecuteAsync("drop table if exists ScanQueue");
            await sqLiteAsyncConnection.ExecuteAsync("drop table if exists IgnoredFolder");
            await sqLiteAsyncConnection.ExecuteAsync("drop table if exists TopLevelFolder");
            await sqLiteAsyncConnection.ExecuteAsync("drop table if exists LogEntries");
            await sqLiteAsyncConnection.ExecuteAsync("drop table if exists Exceptions");
            await sqLiteAsyncConnection.ExecuteAsync("drop table if exists DranorelUploadTicket");
            await sqLiteAsyncConnection.ExecuteAsync("drop table if exists Config");
            await sqLiteAsyncConnection.ExecuteAsync("drop table if exists PhotoSet_Files");
        }
    }
}
