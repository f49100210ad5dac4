/*
 * Exposes the folder, settings, gallery, album, file-status and scan-queue operations of
 * IRepository as public async methods. All of them except ClearErrors await a single helper of the
 * partial Repository class and return its result unchanged. ClearErrors does its own work: it
 * opens a connection and resets error statuses with one parameterised SQL update.
 */
using PeltaRio.Core;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;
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
        /// <summary>
        /// Holds a path and two flags, Ignored and ToBeChecked, as plain settable properties.
        /// Nothing here sets defaults, so both flags start false and Path starts null.
        /// </summary>
        private class PathIgnoredInfo
        {
            public string Path { get; set; }
            public bool Ignored { get; set; }
            public bool ToBeChecked { get; set; }
        }

        public async Task<List<UploadrFolder>> GetTopLevelUploadrFoldersAsync(long topLevelFolderId)
        {
            return await GetTopLevelFoldersForParent(topLevelFolderId);
        }

        public async Task<List<UploadrFolder>> GetChildUploadrFoldersAsync(long parentFolderId)
        {
            return await GetFoldersForParent(parentFolderId);
        }

        public async Task UpdateUploadrFolderAsync(UploadrFolder folder)
        {
            await SaveFolder(folder);
        }

        public async Task RemoveUploadrFolderAsync(UploadrFolder folder)
        {
            await DeleteFolder(folder);
        }

        /// <summary>
        /// This overload finds the folder by its path and drive serial number rather than by an
        /// UploadrFolder instance.
        /// </summary>
        public async Task RemoveUploadrFolderAsync(string path, string driveSerialNumber)
        {
            await RemoveFolderAsync(path, driveSerialNumber);
        }

        public async Task<ISettings> GetSettingsAsync()
        {
            return await GetSettings_Internalised();
        }

        public async Task<DranorelGallery> GetGalleryByTitleAsync(string title)
        {
            return await GetDranorelGalleryByTitle(title);
        }

        public async Task TruncateGalleriesAsync()
        {
            await DeleteDranorelGalleriesAsync();
        }

        public async Task AddGallaryAsync(DranorelGallery gallery)
        {
            await AddDranorelGallaryAsync(gallery);
        }

        public async Task<DranorelAlbum> GetAlbumByTitleAsync(string title)
        {
            return await GetAlbumByTitle(title);
        }

        public async Task TruncateDranorelAlbums()
        {
            await DeleteDranorelAlbumsAsync();
        }

        public async Task<DranorelAlbum> GetAlbumAsync(string id)
        {
            return await GetDranorelAlbum(id);
        }

        public async Task<DranorelAlbum> GetAlbumForFolderIdAsync(string id)
        {
            return await GetAlbumForFolder(id);
        }

        public async Task AddAlbumAsync(DranorelAlbum album)
        {
            await InsertDranorelAlbum(album);
        }

		/// <summary>
		/// The default null fromFileId is passed to CheckForMissingTags unchanged, and that call's
		/// count becomes the result.
		/// </summary>
		public async Task<int> GetUniqueFilesRemainingForUpload(int? fromFileId = null)
		{
			return await CheckForMissingTags(fromFileId);
		}

		public async Task<List<FileStatusCounts>> GetFileStatusCountsAsync()
		{
			return await GetFileCounts();
		}

		public async Task<List<FileStatusCounts>> GetTicketStatusCountsAsync()
		{
			return await GetQueueCounts();
		}

		public async Task<List<UploadrFile>> GetFileByStatus(string status)
		{
			return await GetFilesByStatus(status);
		}

		public async Task<List<UploadrFile>> GetErrorFilesForFolder(long folderId)
		{
			return await GetFilesByFolderId(folderId);
		}

		/// <summary>
		/// isDeleted defaults to false, so a path is queued as present unless the caller says
		/// otherwise. The ScanQueue that EnqueuePath returns is handed back to the caller.
		/// </summary>
		public async Task<ScanQueue> AddScanQueueAsync(string path, bool isDirectory, bool isDeleted = false)
		{
			return await EnqueuePath(path, isDirectory, isDeleted);
		}

		public async Task<ScanQueue> GetNextFromScanQueueAsync()
		{
			return await DequeueItemForProcessing();
		}

		public async Task UpdateScanQueue(ScanQueue scanQueue)
		{
			await UpdateQueueItem(scanQueue);
		}

		public async Task<List<FileStatusCounts>> GetScanQueueCountsAsync()
		{
			return await GetTotals();
		}

		public async Task<List<string>> GetFolderPathsByStatus(string status)
		{
			return await GetProblemFolders(status);
		}

		public async Task<UploadrFolder> GetFolderByPathAsync(string path)
		{
			return await GetFolder(path);
		}

		/// <summary>
		/// The three arguments reach ScanForFolderNameRenameAsync in this order, so swapping
		/// oldPath and newPath would rename in the opposite direction.
		/// </summary>
		public async Task RenameFolderAsync(string oldPath, string newPath, string newName)
		{
			await ScanForFolderNameRenameAsync(oldPath, newPath, newName);
		}

		public async Task RefreshScanCache()
		{
			await RefreshScanCaches();
		}

		/// <summary>
		/// Flushing the cache here means ending the pending add-file transaction through
		/// EndAddFileTransaction.
		/// </summary>
		public async Task FlushFileStorageCache()
		{
			await EndAddFileTransaction();
		}

		public async Task ResetPendingStatus()
		{
			await RestartPendingUploads();
		}

		public async Task ClearErrors()
		{
			// Files in an error state are made ready again, with their retries counted afresh.
			var db = await GetConnection();
			// The ? placeholders are bound in order: the ready state first, then the two LIKE
			// patterns. The patterns match by prefix, so a Status of "ErrorTimeout" or
			// "UploadErrorRetry" is reset, while "FileError" is not. SQLite's LIKE also ignores
			// ASCII case by default.
			await db.ExecuteAsync("update Files set Status = ?, RetryCount = 0 where Status like ? or Status like ?", Common.FileStates.Ready, "Error%", "UploadError%");
		}
	}
}
