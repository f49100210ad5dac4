using PeltaRio.Core;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;
using PeltaRio.Core.Utilities;
using SQLite.Net.Async;
using SQLite.Net.Platform.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PeltaRio.StorageModule
{
    public partial class Repository : IRepository
    {
        private class PathIgnoredInfo
        {
            public string Path { get; set; }
            public bool Ignored { get; set; }
            public bool ToBeChecked { get; set; }
        }

        public async Task<List<UploadrFolder>> GetTopLevelUploadrFoldersAsync(long topLevelFolderId)
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                return await db.Table<UploadrFolder>()
                .Where(f => f.ParentFolderId == topLevelFolderId)
                .OrderBy(f => f.LocalFolderPath)
                .ToListAsync().ConfigureAwait(false);
            }
        }

        public async Task<List<UploadrFolder>> GetChildUploadrFoldersAsync(long parentFolderId)
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                return await db.Table<UploadrFolder>()
                .Where(f => f.ParentFolderId == parentFolderId)
                .OrderBy(f => f.LocalFolderPath)
                .ToListAsync().ConfigureAwait(false);
            }
        }

        public async Task UpdateUploadrFolderAsync(UploadrFolder folder)
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                await db.UpdateAsync(folder).ConfigureAwait(false);
            }
        }

        public async Task RemoveUploadrFolderAsync(UploadrFolder folder)
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                await db.DeleteAsync(folder).ConfigureAwait(false);
                await FlushFileStorageCache().ConfigureAwait(false);
            }
        }

        public async Task RemoveUploadrFolderAsync(string path, string driveSerialNumber)
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                var fldr = await db.Table<UploadrFolder>()
                .Where(f => f.LocalFolderPath == path && f.DriveSerialNumber == driveSerialNumber)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);
                await db.DeleteAsync(fldr).ConfigureAwait(false);
            }
        }

        public async Task<ISettings> GetSettingsAsync()
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                var settings = await db.Table<Settings>()
                .FirstOrDefaultAsync().ConfigureAwait(false);
                return settings;
            }
        }

        public async Task ClearSettingsAsync(ISettings settings)
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                var query = "UPDATE [Settings] SET UploadedBytes=0, " +
                "FilesUploaded=0, VideosUploaded=0, " +
                "PhotosUploaded=0;";
                await db.ExecuteAsync(query).ConfigureAwait(false);
            }
        }

        public async Task PutSettingsAsync(ISettings settings)
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                await db.UpdateAsync(settings).ConfigureAwait(false);
            }
        }

        public async Task<DranorelGallery> GetGalleryByTitleAsync(string title)
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                return await db.Table<DranorelGallery>()
                .Where(g => g.Title == title)
                .FirstOrDefaultAsync().ConfigureAwait(false);
            }
        }

        public async Task TruncateGalleriesAsync()
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                await db.ExecuteAsync("DELETE FROM DranorelGallery").ConfigureAwait(false);
            }
        }

        public async Task AddGallaryAsync(DranorelGallery gallery)
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                await db.InsertAsync(gallery).ConfigureAwait(false);
            }
        }

        public async Task<DranorelAlbum> GetAlbumByTitleAsync(string title)
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                return await db.Table<DranorelAlbum>()
                .Where(a => a.Title == title)
                .FirstOrDefaultAsync().ConfigureAwait(false);
            }
        }

        public async Task TruncateDranorelAlbums()
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                await db.ExecuteAsync("DELETE FROM DranorelAlbum").ConfigureAwait(false);
            }
        }

        public async Task<DranorelAlbum> GetAlbumAsync(string id)
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                return await db.Table<DranorelAlbum>()
                .Where(a => a.Id == id)
                .FirstOrDefaultAsync().ConfigureAwait(false);
            }
        }

        public async Task<DranorelAlbum> GetAlbumForFolderIdAsync(string id)
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                return await db.Table<DranorelAlbum>()
                .Where(a => a.UploadrFolderId == id)
                .FirstOrDefaultAsync().ConfigureAwait(false);
            }
        }

        public async Task AddAlbumAsync(DranorelAlbum album)
        {
            using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
            {
                await db.InsertAsync(album).ConfigureAwait(false);
            }
        }

		public async Task<int> GetUniqueFilesRemainingForUpload(int? fromFileId = null)
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				// 'Ignored' files are counted alongside 'Pending' ones here, so this count is not
				// the number of 'Pending' rows alone.
				var query = "SELECT COUNT(DISTINCT FileHash) FROM " +
					"(SELECT FileHash FROM UploadrFile WHERE Status IN ('Pending', 'Ignored') AND (SELECT Ignore FROM UploadrFolder WHERE Id = UploadrFile.UploadrFolderId) = 0 AND (@p0 IS NULL OR Id <= @p0));";
				return await db.ExecuteScalarAsync<int>(query, fromFileId).ConfigureAwait(false);
			}
		}

		public async Task<int> GetMaxFileId()
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				var query = "SELECT MAX(Id) FROM UploadrFile;";
				return await db.ExecuteScalarAsync<int>(query).ConfigureAwait(false);
			}
		}

		public async Task<List<FileStatusCounts>> GetFileStatusCountsAsync()
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				// Statuses beginning with 'Uploaded' are folded into one 'Uploaded' row by GROUP
				// BY 1. The inner counts match with LIKE against each distinct status, so a status
				// holding % or _ would also match other statuses.
				var query = "SELECT CASE WHEN Status LIKE 'Uploaded%' THEN 'Uploaded' ELSE Status END AS Status, " +
					"(SELECT COUNT(FileHash) FROM UploadrFile WHERE Status LIKE Uq.Status AND (SELECT Ignore from UploadrFolder WHERE UploadrFolder.Id = UploadrFile.UploadrFolderId) = 0) AS Qty, " +
					"(SELECT COUNT(DISTINCT FileHash) FROM UploadrFile WHERE Status LIKE Uq.Status AND (SELECT Ignore from UploadrFolder WHERE Id = UploadrFile.UploadrFolderId) = 0) AS [Distinct] FROM " +
					"(SELECT DISTINCT Status FROM UploadrFile WHERE (SELECT Ignore from UploadrFolder WHERE UploadrFolder.Id = UploadrFile.UploadrFolderId) = 0) AS Uq GROUP BY 1;";
				return await db.QueryAsync<FileStatusCounts>(query).ConfigureAwait(false);
			}
		}

		public async Task<List<FileStatusCounts>> GetTicketStatusCountsAsync()
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				// Only 'Pending' statuses are listed. Qty counts every pending file, while
				// Distinct counts unique hashes of the pending files that have no TicketId yet.
				var query = "SELECT CASE WHEN Status LIKE 'Uploaded%' THEN 'Uploaded' ELSE Status END AS Status, " +
						"(SELECT COUNT(FileHash) FROM UploadrFile WHERE Status LIKE Uq.Status AND (SELECT Ignore from UploadrFolder WHERE UploadrFolder.Id = UploadrFile.UploadrFolderId) = 0) AS Qty, " +
						"(SELECT COUNT(DISTINCT FileHash) FROM UploadrFile WHERE Status LIKE Uq.Status AND TicketId IS NULL AND (SELECT Ignore from UploadrFolder WHERE Id = UploadrFile.UploadrFolderId) = 0) " +
						"AS [Distinct] FROM " +
						"(SELECT DISTINCT Status FROM UploadrFile WHERE Status = 'Pending' AND (SELECT Ignore from UploadrFolder WHERE UploadrFolder.Id = UploadrFile.UploadrFolderId) = 0) AS Uq GROUP BY 1;";
				return await db.QueryAsync<FileStatusCounts>(query).ConfigureAwait(false);
			}
		}

		public async Task<List<UploadrFile>> GetFileByStatus(string status)
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				return await db.Table<UploadrFile>().Where(f => f.Status == status).ToListAsync().ConfigureAwait(false);
			}
		}

		public async Task<List<UploadrFile>> GetErrorFilesForFolder(long folderId)
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				return await db.Table<UploadrFile>().Where(f => f.Status.Contains("Error") && f.UploadrFolderId == folderId).ToListAsync().ConfigureAwait(false);
			}
		}

		public async Task<ScanQueue> AddScanQueueAsync(string path, bool isDirectory, bool isDeleted)
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				// Gathers ignored folders, ignored files and every scan queue entry as one path
				// list. UNION drops exact duplicate rows, so the same path can still appear once
				// per source.
				var query = "SELECT Id, LocalFolderPath AS Path, 1 AS Ignored, 0 AS ToBeChecked FROM UploadrFolder WHERE CAST(Ignore AS INTEGER) = 1 " +
					"UNION SELECT Id,LocalFilePath AS Path,CAST(Ignore AS INTEGER) AS Ignored,0 AS ToCheck FROM UploadrFile WHERE Ignore = 1 " +
					"UNION SELECT Id,Path,0 AS Ignored,ToBeChecked FROM ScanQueue;";
				var paths = await db.QueryAsync<PathIgnoredInfo>(query).ConfigureAwait(false);
				// Longest ignored paths come first. Any match is enough to skip the path, so the
				// order does not change the result.
				var ignoreParents = paths.Where(p => p.Ignored).OrderByDescending(p => p.Path.Length);
				// Queue entries marked ToBeChecked whose path occurs anywhere inside the new path,
				// shortest first. The shortest one is the outermost entry that already covers it.
				var pathChecks = paths.Where(p => p.ToBeChecked && path.Contains(p.Path)).OrderBy(p => p.Path.Length);

				// Every entry in pathChecks has ToBeChecked set, so the second test never rejects
				// anything. Only an ignored parent prefix stops the insert.
				if (!ignoreParents.Any(p => path.StartsWith(p.Path)) && !pathChecks.Any(p => path.Contains(p.Path) && !p.ToBeChecked))
				{
					int queueId;
					// With no covering entry to reuse, a new queue row is added. The returned
					// object is rebuilt from the given values rather than read back from the
					// table.
					if (!pathChecks.Any())
					{
						queueId = await db.InsertAsync(new ScanQueue { Path = path, IsDirectory = isDirectory, IsDeleted = isDeleted, DateScanned = DateTime.Now }).ConfigureAwait(false);
						return new ScanQueue { Id = queueId, Path = path, IsDirectory = isDirectory, IsDeleted = isDeleted, DateScanned = DateTime.Now };
					}
					else
					{
						// Reuses the outermost covering entry, clears its ToBeChecked flag and
						// refreshes its timestamp in place of adding a new row. If no row has
						// exactly that path, the method falls through and returns null.
						var pathToCheck = pathChecks.First();
						if (path.Contains(pathToCheck.Path))
						{
							var scanQueue = await db.Table<ScanQueue>().Where(s => s.Path == pathToCheck.Path).FirstOrDefaultAsync().ConfigureAwait(false);
							if (scanQueue != null)
							{
								scanQueue.IsDirectory = isDirectory;
								scanQueue.IsDeleted = isDeleted;
								scanQueue.ToBeChecked = false;
								scanQueue.DateScanned = DateTime.Now;
								await db.UpdateAsync(scanQueue).ConfigureAwait(false);
								return scanQueue;
							}
						}
					}
				}
				// Null means the path was ignored or no queue row could be matched for reuse.
				return null;
			}
		}

		public async Task<ScanQueue> GetNextFromScanQueueAsync()
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				// Oldest DateScanned first, so the queue runs first in, first out. The row is
				// deleted as it is handed out, and a caller that fails afterwards does not get it
				// back.
				var scanQueue = await db.Table<ScanQueue>().OrderBy(s => s.DateScanned).FirstOrDefaultAsync().ConfigureAwait(false);
				if (scanQueue != null)
				{
					await db.DeleteAsync(scanQueue).ConfigureAwait(false);
				}
				return scanQueue;
			}
		}

		public async Task UpdateScanQueue(ScanQueue scanQueue)
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				var sQueue = await db.Table<ScanQueue>().Where(s => s.Id == scanQueue.Id).FirstOrDefaultAsync().ConfigureAwait(false);
				if (sQueue != null)
				{
					sQueue.IsDirectory = scanQueue.IsDirectory;
					sQueue.IsDeleted = scanQueue.IsDeleted;
					await db.UpdateAsync(sQueue).ConfigureAwait(false);
				}
			}
		}

		public async Task<List<FileStatusCounts>> GetScanQueueCountsAsync()
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				// Status 0 is the total queue size and status 1 is the count still ToBeChecked.
				// The GroupId value reported as Distinct comes from one row of each group.
				var query = "SELECT 0 AS Status, Count(Id) AS Qty, GroupId AS [Distinct] FROM ScanQueue GROUP BY 1 " +
					"UNION SELECT 1 AS Status, Count(Id) AS Qty, GroupId AS [Distinct] FROM ScanQueue WHERE ToBeChecked = 1 GROUP BY 1;";
				return await db.QueryAsync<FileStatusCounts>(query).ConfigureAwait(false);
			}
		}

		public async Task<List<string>> GetFolderPathsByStatus(string status)
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				var query = "SELECT DISTINCT LocalFolderPath FROM UploadrFolder WHERE Id IN(SELECT DISTINCT UploadrFolderId " +
					"FROM UploadrFile WHERE Status = @p0);";
				return await db.QueryScalarsAsync<string>(query, status).ConfigureAwait(false);
			}
		}

		public async Task<UploadrFolder> GetFolderByPathAsync(string path)
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				return await db.Table<UploadrFolder>().Where(f => f.LocalFolderPath == path).FirstOrDefaultAsync().ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Matches by substring rather than by prefix. A path that merely holds oldPath somewhere
		/// also has every occurrence replaced.
		/// </summary>
		private async Task RenameUploadrFolder(SQLiteAsyncConnection db, UploadrFolder fldr, string oldPath, string newPath, string newName)
		{
			if (fldr.LocalFolderPath.Contains(oldPath))
			{
				fldr.LocalFolderPath = fldr.LocalFolderPath.Replace(oldPath, newPath);
				// With no new name given, the name is taken from the last path segment, unless the
				// path lies under the application data folder. GetFileNameWithoutExtension removes
				// anything after a final dot, so "Trip.2020" turns into "Trip".
				if (string.IsNullOrWhiteSpace(newName))
				{
					var appRoot = await _context.GetApplicationDataFolderPathAsync().ConfigureAwait(false);
					var fi = new FileInfo(fldr.LocalFolderPath);
					if (fi.FullName.IndexOf(appRoot) == -1 && fi.Directory != null)
					{
						fldr.Name = Path.GetFileNameWithoutExtension(fldr.LocalFolderPath);
					}
				}
				else
				{
					// The given name is applied only when the rewritten path really ends with it
					// as its last segment.
					if (fldr.LocalFolderPath.EndsWith(Path.DirectorySeparatorChar + newName))
					{
						fldr.Name = newName;
					}
				}
				await db.UpdateAsync(fldr).ConfigureAwait(false);
			}
		}

		public async Task RenameFolderAsync(string oldPath, string newPath, string newName)
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				// This lookup opens its own connection. If no folder has exactly oldPath,
				// RenameUploadrFolder receives null.
				var parentFolder = await GetFolderByPathAsync(oldPath).ConfigureAwait(false);
				// Every folder whose path holds oldPath, the renamed root included, shortest first
				// so parents are handled before children. The root is already renamed by the time
				// the loop reaches it, so its renamed path is found and that clash branch deletes
				// it.
				var folderContents = await db.Table<UploadrFolder>().Where(f => f.LocalFolderPath.Contains(oldPath)).OrderBy(f => f.LocalFolderPath.Length)
					.ToListAsync().ConfigureAwait(false);
				await RenameUploadrFolder(db, parentFolder, oldPath, newPath, newName).ConfigureAwait(false);
				foreach (var folder in folderContents)
				{
					var renamed = folder.LocalFolderPath.Replace(oldPath, newPath);
					var fldr = await db.Table<UploadrFolder>().FirstOrDefaultAsync(f => f.LocalFolderPath == renamed).ConfigureAwait(false);
					// If a folder already exists at the target path, the folder being renamed is
					// dropped instead of updated, which keeps LocalFolderPath unique.
					if (fldr == null)
					{
						await RenameUploadrFolder(db, folder, oldPath, newPath, newName).ConfigureAwait(false);
					}
					else
					{
						await _logger.LogMessage($"Rename {folder.Name} is clashing with an existing folder. Removing {folder.LocalFolderPath} from database.", LoggingLevel.Info, fileOnly: true).ConfigureAwait(false);
						await db.ExecuteAsync("DELETE FROM UploadrFolder WHERE Id = ?;", folder.Id).ConfigureAwait(false);
					}
				}
				// A second pass over folders whose files sit under oldPath even though the folder
				// path itself does not contain it.
				folderContents = await db.QueryAsync<UploadrFolder>("SELECT DISTINCT f.* FROM [UploadrFolder] f WHERE EXISTS " +
					"(SELECT * FROM UploadrFile fi WHERE fi.UploadrFolderId = f.Id AND fi.LocalFilePath LIKE ?) " +
					"ORDER BY f.LocalFolderPath ASC;", "%" + oldPath + "%").ConfigureAwait(false);
				foreach (var folder in folderContents)
				{
					var renamed = folder.LocalFolderPath.Replace(oldPath, newPath);
					var fldr = await db.Table<UploadrFolder>().FirstOrDefaultAsync(f => f.LocalFolderPath == renamed).ConfigureAwait(false);
					if (fldr == null)
					{
						await RenameUploadrFolder(db, folder, oldPath, newPath, newName).ConfigureAwait(false);
					}
					else
					{
						await _logger.LogMessage($"Rename {folder.Name} is clashing with an existing folder. Removing {folder.LocalFolderPath} from database.", LoggingLevel.Info, fileOnly: true).ConfigureAwait(false);
						await db.ExecuteAsync("DELETE FROM UploadrFolder WHERE Id = ?;", folder.Id).ConfigureAwait(false);
					}
				}
				// File paths are rewritten after the folders. LIKE in SQLite ignores case for
				// ASCII, but Replace does, so a row that differs only in case is saved unchanged.
				var files = await db.QueryAsync<UploadrFile>("SELECT fi.* FROM UploadrFile fi WHERE fi.LocalFilePath LIKE ?;", "%" + oldPath + "%").ConfigureAwait(false);
				foreach (var file in files)
				{
					file.LocalFilePath = file.LocalFilePath.Replace(oldPath, newPath);
					await db.UpdateAsync(file).ConfigureAwait(false);
				}
				// Clears file rows that no longer match any tracked folder, directory or file
				// entry after the paths moved.
				await FlushFileStorageCache().ConfigureAwait(false);
			}
		}

		public async Task RefreshScanCache()
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				// This query only decides whether the bulk update below needs to run.
				var folders = await db.QueryAsync<UploadrFolder>("SELECT * FROM UploadrFolder WHERE Id NOT IN " +
					"(SELECT DISTINCT UploadrFolderId FROM UploadrFile);").ConfigureAwait(false);
				if (folders != null && folders.Count > 0)
				{
					await db.ExecuteAsync("UPDATE UploadrFolder SET ToBeChecked = 1 WHERE Id IN " +
					"(SELECT DISTINCT Id FROM UploadrFolder WHERE Id NOT IN " +
					"(SELECT DISTINCT UploadrFolderId FROM UploadrFile));").ConfigureAwait(false);
				}
				// Folders with no SetId, or with files that are pending or in error, are marked
				// for a rescan.
				await db.ExecuteAsync("UPDATE UploadrFolder SET ToBeChecked = 1 WHERE Id IN " +
					"(SELECT DISTINCT Id FROM UploadrFolder WHERE SetId IS NULL) OR Id IN " +
					"(SELECT DISTINCT UploadrFolderId FROM UploadrFile WHERE Status LIKE '%Error%' OR Status = 'Pending');").ConfigureAwait(false);
			}
		}

		public async Task FlushFileStorageCache()
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				var watch = System.Diagnostics.Stopwatch.StartNew();
				// Keeps only file rows whose path is also a folder path, or that have both a
				// Directory entry (path plus a trailing backslash) and a File entry on the drive
				// serial taken from the first Settings row. Every other file row is deleted.
				await db.ExecuteAsync("DELETE FROM UploadrFile WHERE Id NOT IN (SELECT Id FROM (SELECT Id, LocalFilePath FROM UploadrFile fi WHERE fi.LocalFilePath " +
							"NOT IN (SELECT fo.LocalFolderPath FROM UploadrFolder fo)) results WHERE not exists (SELECT * FROM Directory WHERE path = results.LocalFilePath || '\\' " +
							"AND driveSerialNumber = (SELECT DriveSerialNumber FROM Settings LIMIT 1)) OR not exists (SELECT * FROM File WHERE filename = results.LocalFilePath " +
							"AND driveSerialNumber = (SELECT DriveSerialNumber FROM Settings LIMIT 1)));").ConfigureAwait(false);
				watch.Stop();
				var elapsedMs = watch.ElapsedMilliseconds;
				await _logger.LogMessage($"FlushFileStorageCache took {elapsedMs} ms;", Core.LoggingLevel.Verbose).ConfigureAwait(false);
			}
		}

		public async Task ResetPendingStatus()
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				// Files that hold a ticket go back to 'Pending', and their folders are flagged for
				// a rescan. TicketId is cleared last, after the folder lookup has used it.
				await db.ExecuteAsync("UPDATE [UploadrFile] SET Status = 'Pending' WHERE TicketId IS NOT NULL;").ConfigureAwait(false);
				// Only Id is read from the selected columns. The remaining columns fill the
				// UploadrFolder shape.
				var query = "SELECT DISTINCT UploadrFolderId AS Id, NULL AS FolderPath, NULL AS Name, NULL AS SetId, 1 AS ToBeChecked " +
					"FROM UploadrFile WHERE TicketId IS NOT NULL";
				var folders = await db.QueryAsync<UploadrFolder>(query).ConfigureAwait(false);
				if (folders != null && folders.Count > 0)
				{
					foreach (var folder in folders)
					{
						await db.ExecuteAsync("UPDATE UploadrFolder SET ToBeChecked = 1 WHERE Id = ?;", folder.Id).ConfigureAwait(false);
					}
				}
				// Clears TicketId on every file, not only the ones that were reset above.
				await db.ExecuteAsync("UPDATE [UploadrFile] SET TicketId = NULL;").ConfigureAwait(false);
			}
		}

		public async Task ClearErrors()
		{
			using (var db = await new AsyncDb(_context.GetDbFullname()).CreateAsyncDatabaseConnection().ConfigureAwait(false))
			{
				// Error statuses and stalled upload states all go back to 'Pending'. The ticket
				// ids tied to each stalled state are cleared as well.
				await db.ExecuteAsync("UPDATE [UploadrFile] SET Status = 'Pending' WHERE Status Like 'Error%';").ConfigureAwait(false);
				await db.ExecuteAsync("UPDATE [UploadrFile] SET Status = 'Pending', TicketId = NULL WHERE Status Like 'UploadPending:%';").ConfigureAwait(false);
				await db.ExecuteAsync("UPDATE [UploadrFile] SET Status = 'Pending', AsyncTicketId = NULL WHERE Status Like 'UploadSucessful:%';").ConfigureAwait(false);
			}
		}
	}
}
