using System;
using System.Threading.Tasks;
using PeltaRio.Core.Storage;
using System.IO.Compression;
using System.IO;

namespace PeltaRio.StorageModule {
    public class Diagnostics : IDiagnostics {
        public Task<string> CompressDatabaseAndMessage(string compressDBName, string message) {
            var taskcompletion = new TaskCompletionSource<string>();
            // Any failure, such as a missing db.sqlite, reaches the caller as a faulted task
            // instead of being thrown here; the message argument is not used.
            Task.Run(() => {
                try {
                    var appdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    var uploadrdir = string.Format("{0}\\Dranorel\\PeltaRio", appdata);
                    var dbfile = string.Format("{0}\\Dranorel\\PeltaRio\\db.sqlite", appdata);
                    // The archive sits beside the database; an existing file of the same name is
                    // overwritten.
                    var compressedfile = string.Format("{0}\\{1}.gz", uploadrdir, compressDBName);
                    using (FileStream originalstream=File.OpenRead(dbfile)) {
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
