/*
 * Reads and changes rows of the files table, plus one albums query, through the connection from
 * GetConnection. Most methods await GetConnection and run one statement. GetNextReadyForUpload
 * instead reads and updates inside one transaction, so a file is picked and marked in a single
 * step. DeleteFile also removes the deleted file's entry from the shared _fileChecksumCache.
 */
namespace PeltaRio.StorageModule
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  using System.Data;
  using System.Threading.Tasks;

  using PeltaRio.Core.Models;
  using PeltaRio.Core.Storage;

  using SQLite.Net;
  using SQLite.Net.Async;
  using SQLite.Net.Platform.Win32;

  public partial class Repository : IRepository
  {
      public async Task RenameFilePath(string oldFullPath, string newFullPath, string newFileName)
      {
          SQLiteAsyncConnection connection = await GetConnection();
          {
              // The match on oldFullPath adds no nocase collation, unlike the delete by path
              // below, so a differently cased path may not match.
              await connection.ExecuteAsync("update files set FullPath = ?, Name = ? where FullPath = ?",
                                   newFullPath, newFileName, oldFullPath);
          }
      }

      public async Task<UploadrFile> GetNextReadyForUpload()
      {
          UploadrFile nextFile = null;
          var connection = await GetConnection();
          {
              await connection.RunInTransactionAsync((cn) =>
              {
                  // Picks the row with the earliest DateTaken whose Status is Ready or begins with
                  // UploadError, skipping rows retried five or more times; a RetryCount of 4 still
                  // qualifies.
                  var query = string.Format("select * from files where (Status = '{0}' or Status like '{1}%') and RetryCount < 5 order by DateTaken collate nocase limit 1", "Ready", "UploadError");
                  nextFile = cn.Query<UploadrFile>(query)
                              .FirstOrDefault();

                  // Setting the row to Pending Upload in the same transaction keeps a later call
                  // from picking it again; with no match, nothing is updated and null is returned.
                  if (nextFile != null)
                  {
                      cn.Execute("update files set Status = ?, ModDate = ? where FileId = ?",
                           "Pending Upload", DateTime.Now, nextFile.FileId);
                  }
              });
              return nextFile;
          }
      }

      public async Task DeleteFile(UploadrFile file)
     {
          SQLiteAsyncConnection connection = await GetConnection();
         {
              await connection.ExecuteAsync("delete from Files where FileId = ?", file.FileId);

              // Only the first cache entry whose checksum equals either the sample hash or the
              // full hash is removed.
              var checksum = _fileChecksumCache
                        .Where(dsc => dsc.Checksum == file.SampleHash || dsc.Checksum == file.FullHash)
                                  .FirstOrDefault();
              if (checksum != null)
                  _fileChecksumCache.Remove(checksum);
          }

      }

     public async Task DeleteFileByFullPath(string driveSerialNumber, string fullPath)
      {
          SQLiteAsyncConnection connection = await GetConnection();
          {
              // Both the path and the drive serial number are compared case-insensitively.
              await connection.ExecuteAsync("delete from Files where FullPath = ? collate nocase and DriveSerialNumber = ? collate nocase",
                                            fullPath, driveSerialNumber);
          }
      }

      public async Task<List<UploadrFile>> GetAll(int count = -1)
      {
          SQLiteAsyncConnection connection = await GetConnection();
          {
              // With the default count of -1, SQLite reads LIMIT -1 as no limit, so every
              // Completed row comes back, newest ModDate first.
              var sql = string.Format(string.Format("select * from files where Status = '{0}'  collate nocase order by ModDate desc limit {1}", "Completed", count));
              return await connection.QueryAsync<UploadrFile>(sql);
          }
      }

      public async Task<List<DranorelAlbum>> GetAlbums()
      {
          var connection = await GetConnection();
          {
              return await connection.QueryAsync<DranorelAlbum>("select * from DranorelAlbums");
          }
      }

      public async Task<List<UploadrFile>> GetFilesReadyToUpload()
      {
          var connection = await GetConnection();
          {
              return await connection.QueryAsync<UploadrFile>(string.Format("select * from files where Status = '{0}'", "Uploaded"));
          }
      }

      public async Task<List<UploadrFile>> GetFilesWithPhotoId(long DranorelPhotoId)
      {
          var connection = await GetConnection();
          {
              return await connection.QueryAsync<UploadrFile>("select * from Files where DranorelPhotoId = ?", DranorelPhotoId);
          }

      }
  }
}
