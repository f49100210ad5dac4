/*
 * Part of an SQLite-backed repository that empties all tables, buffers newly added files and
 * writes them in batches, counts a folder's files in the Ready or Pending Upload state, lists a
 * folder's files, and finds files or folders whose sample pair matches a given file. Each method
 * gets its connection from GetConnection before querying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite.Net;
using SQLite.Net.Async;
using SQLite.Net.Platform.Win32;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;
using SQLite.Net.Interop;

namespace PeltaRio.StorageModule
{
  public partial class Repository : IRepository
  {
    /// <summary>
    /// Each delete runs as its own statement in the order listed, and tables not named here keep
    /// their rows.
    /// </summary>
    public async Task DeleteAllData()
    {
      SQLiteAsyncConnection conn = await GetConnection();

      await conn.ExecuteAsync("delete from Files");
      await conn.ExecuteAsync("delete from Folder");
      await conn.ExecuteAsync("delete from DranorelGalleries");
      await conn.ExecuteAsync("delete from DranorelAlbums");
      await conn.ExecuteAsync("delete from ScanQueue");
      await conn.ExecuteAsync("delete from IgnoredFolder");
      await conn.ExecuteAsync("delete from TopLevelFolder");
      await conn.ExecuteAsync("delete from LogEntries");
      await conn.ExecuteAsync("delete from Exceptions");
      await conn.ExecuteAsync("delete from DranorelUploadTicket");
      await conn.ExecuteAsync("delete from PhotoSet_Files");
    }



    public async Task<UploadrFile> AddFileAsync(UploadrFile file)
    {
      // Both dates take the local clock, so a new file starts with matching creation and
      // modification times.
      file.CreateDate = DateTime.Now;
      file.ModDate = DateTime.Now;

      lock (AddFileCacheLocker)
      {
        _addFileCache.Add(file);
      }
      // Files are only buffered until more than 50 are waiting, so the 51st add triggers the
      // write; until then a returned file exists only in memory.
      if (_addFileCache.Count > 50)
      {
        // We need to create a temporary list, clear the original one, 
        // and add all entries to the new list in a single lock
        List<UploadrFile> tempList;
        lock (AddFileCacheLocker)
        {
          // Swapping in a fresh list inside the lock lets other threads keep adding to the new
          // buffer while this batch is written.
          tempList = _addFileCache;
          _addFileCache = new List<UploadrFile>();
        }


        // Commit the temporary (temporary, thread safe) list to the DB (not locked - other threads can add entries here)
        await AddFilesAsync(tempList, null);

      }


      // Returns the same instance it received, now carrying its dates, whether or not it has been
      // stored yet.
      return file;
    }

    public async Task<int> FileCountIgnoreReadyAndPendingUpload(long folderId)
    {
      SQLiteAsyncConnection conn = await GetConnection();

      // http://stackoverflow.com/questions/2635295/what-is-fastest-way-to-count-exact-records-in-a-large-mysql-myisam-table-compare

      string sql = $@"
select count(FileId) 
  from Files 
   where (Status = '{"Ready"}' or Status = '{"Pending Upload"}')
     and FolderId = ? ";


      // The folder id is bound to the single placeholder, and only rows with one of the two
      // statuses are counted.
      return await conn.ExecuteScalarAsync<int>(sql, folderId);
    }

    public async Task<List<UploadrFile>> GetUploadrFilesAsync(string driveSerialNumber, string path)
    {
      SQLiteAsyncConnection conn = await GetConnection();

      UploadrFolder folder = await GetUploadrFolder(driveSerialNumber, path);

      // A null result means the folder is unknown, whereas an empty list means the folder exists
      // but holds no files.
      if (folder == null) return null;

      return await conn.QueryAsync<UploadrFile>($"select * from Files where FolderId = ? order by {nameof(UploadrFile.Name)}", folder.FolderId);
    }


    public async Task<List<UploadrFile>> GetUploadrFilesBySampleAsync(UploadrFile file)
    {
        var sql = $@"select * 
    from Files 
    where SampleHigh64 = ? and SampleLow64 = ? 
      and (FromServer = 0 and not status = '{"Ignored"}')";


      SQLiteAsyncConnection conn = await GetConnection();

      // Both halves of the sample must match, and rows from the server or marked Ignored are left
      // out.
      return await conn.QueryAsync<UploadrFile>(sql, file.SampleHigh64, file.SampleLow64);
    }


    public async Task<List<UploadrFolder>> GetUploadrFoldersBySampleAsync(UploadrFile file)
    {
      SQLiteAsyncConnection conn = await GetConnection();


        // Distinct keeps a folder to one row even when several of its files match, and no status
        // or server filter is applied here.
        return await conn.QueryAsync<UploadrFolder>(@"select  distinct Folder.* 
                                                          from  Folder
                                                          join  Files  on files.FolderId = Folder.FolderId
                                                          where SampleHigh64 = ? and SampleLow64 = ?", file.SampleHigh64, file.SampleLow64);
    }
  }
}
