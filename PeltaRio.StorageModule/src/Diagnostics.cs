using System;
using System.Threading.Tasks;
using PeltaRio.Core.Storage;
using System.IO.Compression;
using System.IO;

namespace PeltaRio.StorageModule {
    public class Diagnostics : IDiagnostics {
        public Task<string> CompressDatabaseAndMessage(string compressDBName, string message) {
            var taskcompletion = new TaskCompletionSource<string>();
            // Any failure, such as a missing database file, reaches the caller as a faulted task
            // instead of being thrown here; the message argument is not used.
            Task.Run(() => {
                try {
                    var dbfile = Repository.dbPath;
                    var uploadrdir = Path.GetDirectoryName(dbfile);
                    // The archive sits beside the database; an existing file of the same name is
                    // overwritten.
                    var compressedfile = Path.Combine(uploadrdir, compressDBName + ".gz");
                    // The database stays open in the repository, so it is read with write sharing.
                    using (FileStream originalstream=new FileStream(dbfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                        var dbbytes = new byte[originalstream.Length];
                        originalstream.Read(dbbytes, 0, dbbytes.Length);
                        using (FileStream compressedstream=File.Create(compressedfile)) {
                            using (GZipStream gzipstream = new GZipStream(compressedstream,CompressionMode.Compress)) {
                                gzipstream.Write(dbbytes, 0, dbbytes.Length);
                            }
                        }
                    }
                    // The task completes only after the using blocks close, so the gzip trailer is
                    // flushed and the file handle released before the caller opens the archive.
                    taskcompletion.SetResult(compressedfile);
                } catch (Exception ex) {
                    taskcompletion.SetException(ex);
                }
            });
            return taskcompletion.Task;
        }
    }
}
