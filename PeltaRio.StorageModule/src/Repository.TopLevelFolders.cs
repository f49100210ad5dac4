/*
 * Updates, adds and removes top-level folder rows and ignored-folder rows in the SQLite store,
 * along with the Folder and Files rows that belong to them. Files are tied to a top-level folder
 * in one of two ways: through the folder's own rows in Folder, or by drive serial number plus a
 * LIKE pattern built from the folder's path. Each method runs its SQL and then sets the matching
 * cache fields to null, so the next read rebuilds those caches from the database.
 */
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;

using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SQLite.Net;
using SQLite.Net.Async;
using SQLite.Net.Interop;
using SQLite.Net.Platform.Win32;

using TreeFolder = PeltaRio.Core.Models.TreeFolder;

namespace PeltaRio.StorageModule
{
   public partial class Repository : IRepository
    {
#pragma warning disable 1998
        /// <summary>
        /// Writes only the count, scan-time and status columns, keyed by TopLevelFolderId, so name,
        /// path and drive stay as stored. An id that matches no row changes nothing, and the
        /// affected-row count is ignored.
        /// </summary>
        public async Task UpdateTopLevelFolderAsync(TopLevelFolder folder)
        {
            var db = await GetConnection();
            var sqlStatement = @"update TopLevelFolder
                         set TotalChildDirectoryCount = ?,
                             TotalFileCount = ?,
                             LastScanCompleted = ?,
                             Status = ?
                         where TopLevelFolderId = ?";

            await
                db.ExecuteAsync(sqlStatement, folder.TotalChildDirectoryCount, folder.TotalFileCount, folder.LastScanCompleted, folder.Status,
                                folder.TopLevelFolderId);
            // The cache is cleared after the update has run, so a read made during the update
            // cannot leave the old rows cached.
            _topLevelFolderCache = null;
        }

        public async Task RemoveTopLevelFolderRelatedItemsAsync(TopLevelFolder folder)
        {
            // Passes false, so the caller's choice of children to remove is fixed for this entry
            // point.
            await RemoveTopLevelFolderAsync(folder.TopLevelFolderId, false);
        }

        public async Task RemoveAllFilesFullScanAsync()
        {
            var db = await GetConnection();

            // Each delete runs as its own statement. If one throws, the later deletes and the four
            // cache resets do not run.
            await db.ExecuteAsync("delete from Files");
            await db.ExecuteAsync("delete from Folder");
            await db.ExecuteAsync("delete from TopLevelFolder");
            await db.ExecuteAsync("delete from IgnoredFolder");

            _ignoredFolderCache = null;
            _topLevelFolderCache = null;
            _fileExistsCache = null;
            _fileChecksumCache = null;
        }

        public async Task RemoveFilesRelatedToTopLevelFolderAsync(long topLevelFolderId, bool removeAllChildren)
        {
            var db = await GetConnection();
            // With true, every Folder row of the top-level folder goes, plus every file on the
            // same drive whose path matches the folder's pattern, whatever its status. If no
            // TopLevelFolder row has that id, nothing is deleted.
            if (removeAllChildren)
            {
                var topLevelFolder =
                    await
                        db.FindWithQueryAsync<TopLevelFolder>(
                            @"select * from TopLevelFolder where TopLevelFolderId = ?", topLevelFolderId);
                if (topLevelFolder != null)
                {
                    // delete child folders
                    await
                        db.ExecuteAsync(@"delete from Folder where TopLevelFolderId = ?",
                            topLevelFolder == null ? null : (long?)topLevelFolder.TopLevelFolderId);

                    // delete files
                    await
                        db.ExecuteAsync(
                            @"delete from Files 
where DriveSerialNumber = ?
 and FullPath like ? collate nocase", topLevelFolder.DriveSerialNumber,
 StringPathHelpers.LikeablePath(topLevelFolder.Path));
                }
            }
            else
            {
                // RemoveAllChildren == false

                // Delete Files but
                // Don't remove the child files already uploaded or that have errors
                await
                    db.ExecuteAsync(
                        @"delete from Files where status <> 'Uploaded' and status not like 'Error%'
    and FolderId in (select FolderId from Folder where TopLevelFolderId = ?)", topLevelFolderId);
            }
        }

        /// <summary>
        /// Clears ignore entries for the folder itself and any path matching its pattern on the
        /// same drive, then sets that subtree's 'Ignored' files back to 'Ready'.
        /// </summary>
        public async Task AddIgnoredFolderAsync(TreeFolder folder)
        {
            var db = await GetConnection();

            // Remove previously added Children (folder was included, subfolder was excluded)
            await db.ExecuteAsync(@"delete from IgnoredFolder 
                                     where (path = ? or path like ?) and DriveSerialNumber = ? collate nocase", folder.FullPath, StringPathHelpers.LikeablePath(folder.FullPath), folder.DriveSerialNumber);

            // Now update all the Files to Ready to re-enable upload
            await
                db.ExecuteAsync(@"update Files 
     set status = 'Ready' 
   where status = 'Ignored' 
     and FullPath like ? collate nocase 
     and DriveSerialNumber = ?
     and FolderId in (select FolderId from Folder where TopLevelFolderId = ?)", StringPathHelpers.LikeablePath(folder.FullPath), folder.DriveSerialNumber, folder.TopLevelFolderId);

            // Removed some items from ignored folder and changed file status back to ready
            _ignoredFolderCache = null;
        }

        public async Task RemoveIgnoredFolderAsync(IgnoredFolder folder)
        {
            var db = await GetConnection();
            // Only the row is deleted and the ignored-folder cache cleared. Files keep their
            // current status.
            await
                db.ExecuteAsync(@"delete from IgnoredFolder where IgnoredFolderId = ?", folder.IgnoredFolderId);
            _ignoredFolderCache = null;
        }

        public async Task RemoveAllIgnoredFoldersAsync()
        {
            var db = await GetConnection();
            await db.ExecuteAsync("delete from IgnoredFolder");
            _ignoredFolderCache = null;
        }

        /// <summary>
        /// The returned object has the id, path, drive and status "New" set, but not the name, even
        /// though the name is written to the row.
        /// </summary>
        public async Task<TopLevelFolder> AddTopLevelFolderAsync(string name, string driveSerialNumber, string path)
        {
            await GetConnection();
            var topLevelFolder = new TopLevelFolder { Path = path, DriveSerialNumber = driveSerialNumber, Status = "New" };

            var connection = GetLocalConnection();
            using (connection.Lock())
            {
                // The insert and the sequence read run under one lock on the local connection, so
                // no other insert through that connection can fall between them and change the
                // value read.
                connection.Execute("insert into TopLevelFolder(Name, DriveSerialNumber, Path, Status) values (?, ?, ?, ?)", name, driveSerialNumber, path, "New");

                // Get the last row inserted
                topLevelFolder.TopLevelFolderId = connection.ExecuteScalar<int>("select seq from sqlite_sequence where name = 'TopLevelFolder'");
            }

            _topLevelFolderCache = null;
            return topLevelFolder;
        }
    }
}
