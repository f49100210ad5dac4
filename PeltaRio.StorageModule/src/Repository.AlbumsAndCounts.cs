/*
 * Stores album records in the SQLite database and reads summary counts of files and upload
 * tickets, using the shared Repository connection. Each method first awaits GetConnection, then
 * runs one SQL statement whose values are bound through ? placeholders where it takes any. Lookups
 * return the first matching row or the default when none matches.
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
using SQLite.Net.Interop;

namespace PeltaRio.StorageModule
{
    public partial class Repository : IRepository
    {
        public async Task<DranorelAlbum> GetDranorelAlbum(String id)
        {
            var conn = await GetConnection();

            // collate nocase makes the id match regardless of letter case; if several albums share
            // an id, only the first row returned is used.
            var albums = await conn.QueryAsync<DranorelAlbum>($"select * from DranorelAlbums where DranorelPhotoSetId = ? collate nocase",id);

            return albums.FirstOrDefault();
        }

        public async Task<DranorelAlbum> GetAlbumForFolder(string id)
        {
            var conn = await GetConnection();

            // The join finds the album whose photoset id is stored on the folder; a folder with no
            // matching album yields the default.
            var result = await conn.QueryAsync<DranorelAlbum>($@"select fa.* 
   from DranorelAlbums fa
   join Folder f on f.DranorelFotosetId = fa.DranorelPhotosetId 
   where f.FolderId = ?", id);

            return result.FirstOrDefault();
        }

        public async Task InsertDranorelAlbum(DranorelAlbum album)
        {
            var conn = await GetConnection();
            
            var command = $"insert into DranorelAlbums(DranorelPhotoSetId, Title) values(?, ?)";

            await conn.ExecuteAsync(command, album.DranorelPhotosetId, album.Title);
        }

        public async Task<int> CheckForMissingTags(int? fromFileId = null)
        {
            var conn = await GetConnection();

            if (fromFileId.HasValue)
            {
                // Counts distinct SampleHash values among Ready files, so duplicate hashes count
                // once; with fromFileId 10, only files with FileId 11 and above are counted.
                return await conn.ExecuteScalarAsync<int>("select count(Distinct(SampleHash)) from Files where status = 'Ready' and FileId > ?", fromFileId.Value);
            }
            return await conn.ExecuteScalarAsync<int>("select count(Distinct(SampleHash)) from Files where status = 'Ready'");
        }

        public async Task<int> GetMaxFileId()
        {
            var conn = await GetConnection();


            // ifnull turns the NULL max of an empty table into 0, so the scalar converts cleanly
            // to int.
            return await conn.ExecuteScalarAsync<int>("select ifnull(max(FileId),0) from Files");
        }

        public async Task<List<FileStatusCounts>> GetFileCounts()
        {
            var conn = await GetConnection();

            // The column aliases map onto FileStatusCounts properties; statuses with no files
            // produce no row.
            var sql = @"select count(*) FileCount, status FileStatus
 from Files
group by status";

            return await conn.QueryAsync<FileStatusCounts>(sql);
        }

        public async Task<List<FileStatusCounts>> GetQueueCounts()
        {
            var conn = await GetConnection();

            var sql = @"select count(*) FileCount, status FileStatus
 from DranorelUploadTicket
group by status";

            return await conn.QueryAsync<FileStatusCounts>(sql);
        }

        public async Task<List<UploadrFile>> GetFilesByStatus(string status)
        {
            var conn = await GetConnection();

            // With collate nocase, a status of "ready" still matches rows stored as 'Ready'.
            var command = $"select * from Files where Status = ? collate nocase";

            return await conn.QueryAsync<UploadrFile>(command, status);
        }
    }
}
