/*
 * Reads and writes rows of the SQLite files table and its PhotoSet_Files link table through async
 * queries. Each method awaits GetConnection and then runs one parameterized statement. Two
 * in-memory collections, _fileExistsCache and _fileChecksumCache, answer existence checks instead
 * of the database when UseCache is set. UpdateUploadrFileAsync feeds the checksum cache, so later
 * checksum lookups also see files it has just marked uploaded.
 */
namespace PeltaRio.StorageModule
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using PeltaRio.Core.Models;
    using PeltaRio.Core.Storage;
    using SQLite.Net;
    using SQLite.Net.Async;

    public partial class Repository : IRepository
    {
        /// <summary>
        /// Returns the first matching row, or null (the default for a reference type) when no row
        /// has that FileId.
        /// </summary>
        public async Task<UploadrFile> GetFileByIdAsync(long rowId)
        {
            var connection = await this.GetConnection();
            var results = await connection.QueryAsync<Core.Models.UploadrFile>("select * from files where FileId = ?", rowId);

            return results.FirstOrDefault();
        }

        /// <summary>
        /// Overwrites the listed columns of the row matched by FileId. ModDate always takes the
        /// local clock rather than a value from the file. Each nullable field is unwrapped to its
        /// value, or passed as null so that the column is cleared. A FileId with no row updates
        /// nothing, and the method still goes on to the cache step.
        /// </summary>
        public async Task UpdateUploadrFileAsync(Core.Models.UploadrFile file)
        {
            var connection = await this.GetConnection();
            await connection.ExecuteAsync("update files set " +
                                              "DranorelPhotoId = ?," +
                                              "Status = ?, " +
                                              "ModDate = ?, " +
                                              "DateTaken = ?," +
                                              "LastScanDate = ?," +
                                              "FullHash = ?," +
                                              "FullLow64 = ?," +
                                              "FullHigh64 = ?," +
                                              "SampleHash = ?," +
                                              "SampleLow64 = ?, " +
                                              "SampleHigh64 = ?," +
                                              "RetryCount = ?" +
                                              " where FileId = ?",
                new object[]
                {
                    file.DranorelPhotoId,
                    file.Status,
                    DateTime.Now,
                    file.DateTaken != null ? file.DateTaken.Value : (object)null,
                    file.LastScanDate != null ? file.LastScanDate.Value : (object)null,
                    file.FullHash != null ? file.FullHash.Value : (object)null,
                    file.FullLow64 != null ? file.FullLow64.Value : (object)null,
                    file.FullHigh64 != null ? file.FullHigh64.Value : (object)null,
                    file.SampleHash != null ? file.SampleHash.Value : (object)null,
                    file.SampleLow64 != null ? file.SampleLow64.Value : (object)null,
                    file.SampleHigh64 != null ? file.SampleHigh64.Value : (object)null,
                    file.RetryCount,
                    file.FileId
                });

            // Only writes with Status "Uploaded" touch the cache. If such a file has no
            // SampleHash, an Info log entry is written instead, because the cache is keyed by that
            // checksum.
            if (file.Status == "Uploaded")
            {
                if (file.SampleHash == null)
                {
                    await AddLogEntryAsync(new LogEntry() { DateStamp = DateTime.Now, Details = file.FullPath, Message = "Missing SampleHas value after upload", Level = LogEntry.LogLevel.Info });
                }
                else
                {
                    // The cache entry is added only after the update has completed, so an update
                    // that throws leaves the cache unchanged.
                    this._fileChecksumCache.Add(new ScanCacheItem() { Checksum = file.SampleHash.Value, FullPath = file.FullPath, DriveSerialNumber = file.DriveSerialNumber, Status = file.Status });
                }
            }
        }

        public async Task DeleteAllPhotosetFilesAsync()
        {
            var connection = await this.GetConnection();
            // Has no where clause, so every photoset link row is removed.
            await connection.ExecuteAsync("delete from PhotoSet_Files");
        }

        public async Task<bool> SamePhotosetExists(long folderId)
        {
            var connection = await this.GetConnection();

            // Local rows have FromServer = 0, and server rows have any nonzero value. A local file
            // in the folder counts once for each server row with the same SampleLow64/SampleHigh64
            // pair, multiplied by that server row's PhotoSet_Files links. For example, one local
            // file matching one server photo that sits in two photosets gives a count of 2, so the
            // method returns true.
            var count = await connection.ExecuteScalarAsync<int>("SELECT count(*) " +
                "FROM Files local" +
                "  join Files server on local.SampleLow64 = server.SampleLow64 and local.SampleHigh64 = server.SampleHigh64 " +
                "    and not server.FromServer = 0 " +
                "    and local.FromServer = 0" +
                "  join PhotoSet_Files on PhotoSet_Files.DranorelPhotoID = server.DranorelPhotoId" +
                " where local.FolderId = ?",
                new object[] { folderId });

            return count > 0;
        }

        public async Task<bool> FileExistsAsync(string driveSerialNumber, string fullPath)
        {
            // The cache path skips entries whose path or drive serial is empty, and compares
            // values with EqualsPath and EqualsDriveSerialNumber. The SQL path compares both
            // columns case-insensitively through collate nocase.
            if (UseCache)
            {
                return _fileExistsCache.Where(fldr => !(string.IsNullOrEmpty(fldr.FullPath))
                                                                && fldr.FullPath.EqualsPath(fullPath)
                                                                && !string.IsNullOrEmpty(fldr.DriveSerialNumber)
                                                                && fldr.DriveSerialNumber.EqualsDriveSerialNumber(driveSerialNumber))
                                                              .Any();
            }

            var connection = await this.GetConnection();
            var fileIds = await connection.QueryAsync<Int64>("select FileId from Files where FullPath = ? collate nocase and DriveSerialNumber = ? collate nocase", fullPath, driveSerialNumber);

            return fileIds.Any();
        }

        public async Task<bool> FileChecksumExistsAsync(UploadrFile file)
        {
            // The cache is consulted only when SampleHash has a value. Cache entries are matched
            // on Checksum, while the query below matches on the two 64-bit halves.
            if (file.SampleHash != null && UseCache)
            {
                return _fileChecksumCache.Where(fldr => fldr.Checksum == file.SampleHash.Value)
                                                              .Any();
            }

            // In SQL, "= ?" bound to null is never true, so a file with no SampleLow64 or
            // SampleHigh64 finds no match here.
            string cmd = "select * from files where SampleLow64 = ? and SampleHigh64 = ?";

            var connection = await this.GetConnection();
            var files = await connection.QueryAsync<UploadrFile>(cmd, file.SampleLow64, file.SampleHigh64);

            return files.Any();
        }

        /// <summary>
        /// Matches FullPath exactly, without collate nocase, and ignores the drive serial, so every
        /// row with that path on any drive is remapped. Neither cache is changed.
        /// </summary>
        public async Task RemapFileLocationAsync(string oldFullPath, string newFullPath, string newFileName)
        {
            var cmd = "update files set FullPath = ?, FileName = ? where FullPath = ?";
            var connection = await this.GetConnection();
            await connection.ExecuteAsync(cmd, newFullPath, newFileName, oldFullPath);
        }
    }
}
