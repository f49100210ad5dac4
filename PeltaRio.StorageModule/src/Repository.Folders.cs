/*
 * Reads, updates and deletes rows of the SQLite Folder table as UploadrFolder objects. Each method
 * first awaits GetConnection, then runs a single parameterized query or command, so no state is
 * kept between calls. Folders form a tree through ParentFolderId and TopLevelFolderId, and path
 * lookups ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;
using SQLite.Net;
using SQLite.Net.Async;
using SQLite.Net.Interop;

namespace PeltaRio.StorageModule
{
    public partial class Repository : IRepository
    {
       
        public async Task<List<UploadrFolder>> GetActiveFolders()
        {
            var conn = await GetConnection();

            // Rows whose status is "Completed" are excluded, case-insensitively.
            var results =  await conn.QueryAsync<UploadrFolder>($"select * from Folder where not status = '{"Completed"}' collate nocase");

           // A row with a null status also fails the not-equal test in SQL, so it is left out too.
           return results;

        }

        public async Task<UploadrFolder> GetFolderById(long folderId)
        {
            var conn = await GetConnection();

            var result = await conn.QueryAsync<UploadrFolder>("select * from Folder where FolderId = ?", folderId);

            // Null when no row has this id.
            return result.FirstOrDefault();
        }


        public async Task<UploadrFolder> GetFolderByPath(string DriveSerialNumber, string path)
        {
            var conn = await GetConnection();

            var result = await conn.QueryAsync<UploadrFolder>("select * from Folder where DriveSerialNumber = ? collate nocase and FullPath = ? collate nocase",
                DriveSerialNumber,
                path);

            // Both columns compare without case, so "C:\Photos" and "c:\photos" find the same row;
            // if several rows match, the first one returned is used.
            return result.FirstOrDefault();
        }

        public async Task<List<UploadrFolder>> GetTopLevelFoldersForParent(long topLevelFolderId)
        {
            var conn = await GetConnection();

            // Returns the roots under one top-level folder: rows that have this TopLevelFolderId
            // but no parent.
            var results = await conn.QueryAsync<UploadrFolder>("select * from Folder where TopLevelFolderId = ? and ParentFolderId is null", topLevelFolderId);
            return results;
        }

        public async Task<List<UploadrFolder>> GetFoldersForParent(long parentFolderId)
        {
            var conn = await GetConnection();

            // Only direct children are returned; deeper levels need repeated calls.
            var results = await conn.QueryAsync<UploadrFolder>("select * from Folder where ParentFolderId = ?", parentFolderId);

            return results;
        }

        public async Task SaveFolder(UploadrFolder folder)
        {
            var conn = await GetConnection();

            // This only updates. If no row has this FolderId, nothing is written and no row is
            // inserted. DriveSerialNumber and TopLevelFolderId are left unchanged.
            var updateCommand = @"update Folder 
                                   set FileCount = ?, 
                                       FileNameHash = ?,
                                       FileSizeHash = ?,
                                       Status = ?,
                                       LastScanDate = ?,
                                       DranorelPhotosetId = ?,
                                       ParentFolderId = ?,
                                       FullPath = ?,
                                       Name = ?
                                       where FolderId = ?";

            // Arguments bind to the ? placeholders by position, so they must follow the column
            // order above, with FolderId last.
            await conn.ExecuteAsync(updateCommand,
                folder.FileCount,
                folder.FileNameHash,
                folder.FileSizeHash,
                folder.Status,
                folder.LastScanDate,
                folder.DranorelPhotosetId,
                folder.ParentFolderId,
                folder.FullPath,
                folder.Name,
                folder.FolderId);

        }

        public async Task DeleteFolder(UploadrFolder folder)
        {
            var conn = await GetConnection();

            // This statement only names the row with this id. Rows whose ParentFolderId points to
            // it are not touched.
            await conn.ExecuteAsync("delete from Folder where FolderId = ?", folder.FolderId);
        }
    }
}
