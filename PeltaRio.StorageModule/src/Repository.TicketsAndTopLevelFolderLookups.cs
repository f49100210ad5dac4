/*
 * Manages top-level folder records and upload tickets in the SQLite store. Removing a top-level
 * folder deletes its row and its ignored-folder rows, optionally deletes its folders and their
 * files, and clears the cached top-level folder list. Re-parenting moves a folder subtree to a new
 * top-level id. Upload tickets are inserted with status "New" and get their generated id back,
 * then are listed while unfinished and updated in full on each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite.Net;
using SQLite.Net.Async;
using SQLite.Net.Interop;
using System.Diagnostics;

using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;

namespace PeltaRio.StorageModule
{
    public partial class Repository : IRepository
    {
        public async Task RemoveTopLevelFolderById(long topLevelFolderId, bool removeAllChildren)
        {
            var conn = await GetConnection();
            
            await conn.ExecuteAsync("delete from TopLevelFolder where TopLevelFolderId = ?", topLevelFolderId);
            await conn.ExecuteAsync("delete from IgnoredFolder where TopLevelFolderId = ?", topLevelFolderId);

            // Files go before folders because the subquery finds the files by joining to Folder;
            // once the folders are gone, those files could no longer be matched.
            if (removeAllChildren)
            {
                await conn.ExecuteAsync(
                    "delete from Files where FileId in (select f.FileId from Files f join Folder on Folder.FolderId = f.FolderId and Folder.TopLevelFolderId = ?)",
                    topLevelFolderId);

                await conn.ExecuteAsync("delete from Folder where TopLevelFolderId = ?", topLevelFolderId);
            }

            // Dropping the cache means the next read has to reload top-level folders instead of
            // returning the one just removed.
            _topLevelFolderCache = null;
        }

        public async Task UpdateTopLevelFolderIdAndRelatedChildren(string parentPath, TreeFolder newTopLevelFolder, TreeFolder parentFolder)
        {
            var conn = await GetConnection();
           
            // Matches the parent path itself by equality and, through the LikeablePath pattern,
            // the paths that pattern covers, both case-insensitively, and only within the parent's
            // current top-level id. Only the TopLevelFolderId of the two TreeFolder arguments is
            // used.
            await conn.ExecuteAsync(@"update 
  Folder set TopLevelFolderId = ? 
  where TopLevelFolderId = ? 
    and (FullPath like ? collate nocase or FullPath = ? collate nocase)", 
    newTopLevelFolder.TopLevelFolderId, parentFolder.TopLevelFolderId, StringPathHelpers.LikeablePath(parentPath), parentPath);
        }

        public async Task<TopLevelFolder> GetTopLevelFolderById(long id)
        {
            var conn = await GetConnection();
            var result = await conn.QueryAsync<TopLevelFolder>("select * from TopLevelFolder where TopLevelFolderId = ? order by Path collate nocase", id);

            // Returns default (null for a class) when no row has this id.
            return result.FirstOrDefault();
        }

        public async Task<List<TopLevelFolder>> GetAllTopLevelFolders()
        {
            var conn = await GetConnection();
            // Sorted by path ignoring case, so "a" and "B" come out in that order.
            var result = await conn.QueryAsync<TopLevelFolder>("select * from TopLevelFolder order by Path collate nocase");

            return result;
        }

        public async Task<DranorelUploadTicket> AddDranorelUploadTicket(UploadrFile file)
        {
            var conn = await GetConnection();
            var upload = new DranorelUploadTicket
            {
                FileId = file.FileId,
                CreateDate = DateTime.Now,
                ModDate = DateTime.Now,
                Status = "New",
            };

            var connection = GetLocalConnection();
            using (connection.Lock())
            {
                var sql = @"insert into DranorelUploadTicket(FileId, Status, CreateDate, ModDate, Attempts)
                                                  values(?, ?, ?, ?, ?)";

                
                // The nullable Attempts is boxed by hand so an unset count is written as NULL.
                connection.Execute(sql, new object[] { upload.FileId, upload.Status, upload.CreateDate, upload.ModDate, upload.Attempts.HasValue ? (object)upload.Attempts.Value : null });
                // sqlite_sequence holds the last AUTOINCREMENT value issued for the table. Reading
                // it while still holding the connection lock keeps the read paired with the insert
                // above.
                upload.DranorelTicketId = connection.ExecuteScalar<int>("select seq from sqlite_sequence where name = 'DranorelUploadTicket'");
            }
     
            return upload;
        }

        public async Task<List<DranorelUploadTicket>> GetInProgressDranorelUploads()
        {
            // Only tickets whose status is not one of the listed final states are returned.
            string sql = string.Format("select distinct * from DranorelUploadTicket where not Status in('{0}', '{1}', '{2}')", 
                "Completed", "Aborted", "Completed");

            var conn = await GetConnection();
            return await conn.QueryAsync<DranorelUploadTicket>(sql);
        }

        public async Task UpdateDranorelUploadTicket(DranorelUploadTicket ticket)
        {
            // The new time is set on the caller's object, so the caller's ticket shows the same
            // ModDate as the stored row.
            ticket.ModDate = DateTime.Now;
            string sql = @"update DranorelUploadTicket
                             set Status = ?,
                                 ModDate = ?,
                                 Attempts = ?,
                                 Ticket = ?
                                 where DranorelTicketId = ?";

            var conn = await GetConnection();

            // All four columns are overwritten from the ticket, so it must carry its current
            // values for every field, not just the ones that changed.
            await conn.ExecuteAsync(sql, ticket.Status, ticket.ModDate,  ticket.Attempts, ticket.Ticket, ticket.DranorelTicketId);
        }

        /// <summary>
        /// Failures from AddException surface through the awaited task.
        /// </summary>
        public async Task LogException(ExceptionEntry exceptionEntry)
        {
            // The Exceptions table holds the entries; AddException writes them there.
            await AddException(exceptionEntry);
        }
    }
}
