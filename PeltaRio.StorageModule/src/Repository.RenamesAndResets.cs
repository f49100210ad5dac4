/*
 * Keeps stored folder and file paths in step with a folder rename, and resets upload and scan
 * state. A rename finds the folder by its old path and rewrites its path and its files' paths. It
 * then recurses into each child folder, passing the same old and new paths down, so the whole
 * subtree moves. The other methods reload the two scan caches, write out queued file adds and send
 * stalled or failed uploads back to Ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite.Net;
using SQLite.Net.Async;
using System.Threading.Tasks;
using System.Threading;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;
using PeltaRio.Core.Extensions;

namespace PeltaRio.StorageModule
{
    public partial class Repository : IRepository
    {


        public async Task RenameUploadrFolder(SQLiteAsyncConnection db, UploadrFolder fldr, String oldPath, String newPath, String newName)
        {
            // The rewrite is a plain substring replace, so it covers the renamed folder and any
            // descendant whose path contains the old path. With trimmed paths C:\A\Old and
            // C:\A\New, C:\A\Old\Sub becomes C:\A\New\Sub.
            fldr.FullPath = fldr.FullPath.Replace(oldPath.TrimEndingBS(), newPath.TrimEndingBS());
            // Only the renamed folder itself ends up equal to the new path, so descendants keep
            // their own names.
            if(fldr.FullPath==newPath.TrimEndingBS())
                fldr.Name = newName;

            await this.UpdateUploadrFolderAsync(fldr);

            // The folder row is saved first; each file's path is then rebuilt from the folder's
            // new path plus the file's own Name.
            await db.ExecuteAsync("Update Files Set FullPath = ? || '\\' || Files.Name where FolderId = ?",
                fldr.FullPath, fldr.FolderId);


            var children = await GetChildUploadrFoldersAsync(fldr.FolderId);

            foreach (var child in children)
            {
                await this.RenameUploadrFolder(db, child, oldPath, newPath, newName);
            }
        }

        public async Task ScanForFolderNameRenameAsync(String oldPath, String newPath, String newName)
        {
            var db = await GetConnection();

            var folder = await GetFolderByPathAsync(oldPath);
            if (folder != null)
            {
                // A missing old folder makes the rename a no-op.
                await RenameUploadrFolder(db, folder, oldPath, newPath.EnsureBS(), newName);
            }
        }


        public async Task RefreshScanCaches()
        {
            var db = await GetConnection();

            // Local files (FromServer = 0) go to the exists cache and server-side ones to the
            // checksum cache, so each file row lands in exactly one.
            _fileExistsCache = await db.QueryAsync<ScanCacheItem>(@"select SampleHash Checksum, DriveSerialNumber, FullPath, Status from Files where FromServer = 0");
            _fileChecksumCache = await db.QueryAsync<ScanCacheItem>(@"select SampleHash Checksum, DriveSerialNumber, FullPath, Status from Files where not FromServer = 0", "FromServer");
        }

        public async Task EndAddFileTransaction()
        {
            List<UploadrFile> files;
            // The list is swapped under the lock its writers take, so files queued during the
            // batch write land in the fresh list.
            lock (AddFileCacheLocker)
            {
                files = _addFileCache;
                _addFileCache = new List<UploadrFile>();
            }
            await this.AddFilesAsync(files, null);
        }


        public async Task RestartPendingUploads()
        {
            var db = await GetConnection();
            //if items were in a pending state, but not complete, then we need to set them back to a state that they will upload on next run
            await db.ExecuteAsync(String.Format("update Files set Status = '{0}' where Status like '{1}%' collate nocase", "Ready", "Pending Upload"));
            // Failed uploads are only retried while RetryCount is below 5; from 5 on they keep
            // their error status.
            await db.ExecuteAsync(String.Format("update Files set Status = '{0}' where Status like '{1}%' collate nocase and RetryCount < 5", "Ready", "UploadError"));        }


        public async Task UnsetPossibleErrorFolders()
        {
            var db = await GetConnection();

            // Any folder that holds at least one file whose status starts with Error loses its
            // stored count and name hash.
            var query = @"update Folder 
                 set FileCount = 0,
                     FileNameHash = null
               where FolderId in (select FolderId from Files where Status like 'Error%')";

            await db.ExecuteAsync(query);
        }

    }
}
