/*
 * Answers whether files and folders are ignored or included, either by querying the Files, Folder,
 * IgnoredFolder and TopLevelFolder tables through the async connection, or by matching paths in
 * memory. The folder-based methods load the ignored-folder and top-level-folder lists into shared
 * cache fields on first use, and every later call on this instance reuses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;

namespace PeltaRio.StorageModule
{
    // ====================================================
    public partial class Repository : IRepository
    {
        public async Task<bool> FileIgnored(UploadrFile file)
        {
            var asyncConn = await GetConnection();

            // The like with Path || '%' is a case-insensitive prefix match, so a folder at
            // C:\Photos\2020 matches an ignored Path C:\Photos, but only within the same top-level
            // folder.
            var strSql =
                @"select count(*)
   from Files 
   join Folder on Files.FolderId = Folder.FolderId
   join IgnoredFolder on Folder.TopLevelFolderId =  IgnoredFolder.TopLevelFolderId  and Folder.FullPath like IgnoredFolder.Path || '%' collate nocase
  where FileId = ?";

            var count = await asyncConn.ExecuteScalarAsync<int>(strSql, file.FileId);

            return count > 0;
        }

        public async Task<bool> FileIgnored2(UploadrFile file)
        {
            var topLevelFolders = await GetTopLevelFoldersAsync() ?? new List<TopLevelFolder>();
            var ignoredFolders = await GetIgnoreFoldersAsync() ?? new List<IgnoredFolder>();

            var topPath = "";
            // Keeps the longest top-level path that appears in the lowercased file path after
            // EnsureBS, so nested top-level folders resolve to the deepest one.
            foreach (var fldr in topLevelFolders)
            {
                if (file.FullPath.ToLower().Contains(StringPathHelpers.EnsureBS(fldr.Path.ToLower())) && fldr.Path.Length > topPath.Length)
                    topPath = fldr.Path;
            }
            var ignorePath = "";
            foreach (var fldr in ignoredFolders)
            {
                if (file.FullPath.ToLower().Contains(StringPathHelpers.EnsureBS(fldr.Path.ToLower())) && fldr.Path.Length > ignorePath.Length)
                    ignorePath = fldr.Path;
            }

            // With top path C:\A\B (length 6) and ignore path C:\A (length 4), the ignore path is
            // shorter and the result is true; with no matching top path, the result is false.
            if (topPath.Length == 0)
                return false;
            if (ignorePath.Length >= topPath.Length)
                return false;
            return true;
        }

       
       
        public async Task<bool> IsFolderIgnoredAsync(TreeFolder treeFolder)
        {
            if (_ignoredFolderCache == null)
                _ignoredFolderCache = await GetIgnoreFoldersAsync();

            // A folder counts as ignored when any cached ignore rule on its own top-level folder
            // contains its path.
            return _ignoredFolderCache.Where(fldr => StringPathHelpers.ContainsPath(treeFolder.FullPath, fldr.Path) && fldr.TopLevelFolderId == treeFolder.TopLevelFolderId).Any();
        }

        public async Task<bool> IgnoreFolderAsync(string driveSerialNumber, string path)
        {
            if (_ignoredFolderCache == null)
                _ignoredFolderCache = await GetIgnoreFoldersAsync();

            var ignoredCachedItems = _ignoredFolderCache.Where(fldr => StringPathHelpers.ContainsPath(path, fldr.Path) && fldr.DriveSerialNumber == driveSerialNumber)
                .Select(fldr => new PathIgnoredInfo() { Path = fldr.Path.ToLower(), Ignored = true, ToBeChecked = false });

            if (_topLevelFolderCache == null)
                _topLevelFolderCache = await GetTopLevelFoldersAsync();

            var includedCachedItems = _topLevelFolderCache.Where(fldr => StringPathHelpers.ContainsPath(path, fldr.Path) && fldr.DriveSerialNumber == driveSerialNumber).Select(fldr =>  new PathIgnoredInfo() {Path = fldr.Path.ToLower(), Ignored = false, ToBeChecked = false});

            var sortedFolders = ignoredCachedItems.Concat(includedCachedItems).ToList();

            var item = new PathIgnoredInfo { Path = path.ToLower(), Ignored = false, ToBeChecked = true };
            sortedFolders.Add(item);

            // Orders by path length, then ignored before included at equal length, with the
            // queried item last among its length. The entry just before it is then the deepest
            // covering rule, and an ignore rule and a top-level folder at the same depth leave the
            // top-level folder nearer.
            var dirs = sortedFolders.OrderBy(fldr => fldr.Path.Length).ThenBy(fldr => !fldr.Ignored).ThenBy(fldr => fldr.ToBeChecked).ToList();

            var index = dirs.IndexOf(item);

            // Given ignored C:\A and top-level C:\A\B, querying c:\a\b\c finds c:\a\b just before
            // it, so the result is false.
            return dirs[index - 1].Ignored;
        }

        public async Task<bool> IsTopLevelFolderAsync(string serialNumber, string path)
        {
            if (_topLevelFolderCache == null)
                _topLevelFolderCache = await GetTopLevelFoldersAsync();

            // Needs both the path and the drive serial number to match a cached top-level folder.
            return _topLevelFolderCache.Where(fldr => StringPathHelpers.EqualsPath(fldr.Path, path) && StringPathHelpers.EqualsDriveSerialNumber(fldr.DriveSerialNumber, serialNumber)).Any();
        }

        public async Task<bool> FileIncluded(UploadrFile file)
        {
            var asyncConn = await GetConnection();

            // The count is above zero when the file's folder belongs to any top-level folder, with
            // no check against ignore rules.
            var count = await asyncConn.ExecuteScalarAsync<int>(
                @"SELECT count(*) 
  FROM Files 
   join Folder on Files.FolderId = Folder.FolderId 
   join TopLevelFolder on TopLevelFolder.TopLevelFolderId = Folder.TopLevelFolderId
  where FileId = ?", file.FileId);

            return count > 0;
        }
    }
    // ====================================================
}
