/*
 * Uploads a local photo file to the Dranorel photo service and later polls the service for the
 * result. UploadAsync skips files the repository already counts as uploaded. It makes sure every
 * folder holding the file has a remote photoset, finding or creating one, and records one ticket
 * per matching file. It then signs the form fields with OAuth 1.0 HMAC-SHA1 and streams a
 * multipart POST built from a header stream, the image and a footer stream. The XML reply decides
 * the status of the tickets and files, which are saved through the repository, while events report
 * progress, start, completion, failure, backoff and a full account. ProcessTicketsAsync later asks
 * the service about open tickets and marks the linked files Uploaded or failed.
 */
using PeltaRio.Core.Events;
using PeltaRio.Core.Exceptions;
using PeltaRio.Core.Models;
using PeltaRio.Core.Services;
using PeltaRio.Core.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Net;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using PeltaRio.Core;
using System.Threading;
using System.Globalization;
using static PeltaRio.Core.Models.LogEntry;

namespace PeltaRio.ServicesModule
{
    public class DranorelUploadService : ServiceBase, IDranorelUploadService
    {
        /// <summary>
        /// Expression-bodied, so the base class's ServiceUrl runs on every access. UploadAsync
        /// reads it once per upload, and that same URI is both requested and signed.
        /// </summary>
        private static string UPLOAD_URL => ServiceUrl("https://bup.dranorel.com/services/upload");

        /// <summary>
        /// Raised from inside StreamCollection.CopyTo after each buffer is written, with the
        /// whole-number percentage of the request body sent so far. It runs on the uploading
        /// thread, so slow handlers hold up the upload.
        /// </summary>
        public event EventHandler<UploadProgressEventArgs> UploadProgess;

        /// <summary>
        /// Raised at the very start of UploadAsync with progress 0, before the previously-uploaded
        /// and duplicate checks, so it also fires for files that are then skipped.
        /// </summary>
        public event EventHandler<UploadProgressEventArgs> FileBegin;

        /// <summary>
        /// Raised with progress 100 only when the service accepted the upload; a refused or failed
        /// upload raises FileFailed instead.
        /// </summary>
        public event EventHandler<UploadProgressEventArgs> FileCompleted;

        /// <summary>
        /// Raised with progress 100 when the reply has a non-ok status, or when any exception is
        /// caught in UploadAsync.
        /// </summary>
        public event EventHandler<UploadProgressEventArgs> FileFailed;

        /// <summary>
        /// Carries the seconds from a positive integer wait element in the upload reply, whether
        /// the upload succeeded or not.
        /// </summary>
        public event EventHandler<int> CapacityBackoffForSeconds;

        /// <summary>
        /// Raised with null event arguments when the reply carries error code 7; the file status is
        /// left as it was.
        /// </summary>
        public event EventHandler AccountFull;

        private string _appVersion;

        private IRepository _repository;

        private ILogger _logger;

        private IPhotoSetServices _photosetServices;

        private IDedup _dedupService;
        
        /// <summary>
        /// Stores the collaborators used by the upload and ticket code. Settings and logger also go
        /// to the base class, and appVersion is later reported as client_version in the upload
        /// extras.
        /// </summary>
        public DranorelUploadService(IRepository repository, IPhotoSetServices photosetService, IDedup dedupService
            , ILogger logger, ISettings settings, string appVersion) : base(settings, logger)
        {
            _repository = repository;
            _logger = logger;
            _photosetServices = photosetService;
            _dedupService = dedupService;
            _appVersion = appVersion;
        }

        /// <summary>
        /// Percent-encodes the value by passing it to Uri.EscapeDataString in slices of at most
        /// 2000 characters and joining the results, so no single call sees a longer string. For a
        /// 4500-character value, loops is 2 and the slices are 0–1999, 2000–3999 and 4000–4499. For
        /// exactly 4000 characters the last slice is empty and adds nothing. The builder starts at
        /// one and a half times the input length to leave room for escapes.
        /// </summary>
        private static string EscapeDataString(string value)
        {
            const int limit = 2000;
            StringBuilder sb = new StringBuilder(value.Length + (value.Length / 2));
            int loops = value.Length / limit;

            for (int i = 0; i <= loops; i++)
            {
                if (i < loops)
                {
                    sb.Append(Uri.EscapeDataString(value.Substring(limit * i, limit)));
                }
                else
                {
                    sb.Append(Uri.EscapeDataString(value.Substring(limit * i)));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Post-processes EscapeDataString output into the form used for signing, so "a b(c)" ends
        /// as "a%20b%28c%29". Upper-casing the hex matters because the HMAC runs over the exact
        /// text: "%2f" and "%2F" give different signatures. OAuthCalculateSignature applies this to
        /// each value, to the URL and to the joined pair string, so all of them are escaped the
        /// same way.
        /// </summary>
        private static string EscapeOAuthString(string text)
        {
            string esctext = text;

            esctext = EscapeDataString(esctext);

            // EscapeDataString does not fully convert spaces
            // which are legal in RFC3986 html alloted to '+' as 
            esctext = esctext.Replace("+", "%20");

            // EscapeDataString does not make hex letters upper case
            esctext = Regex.Replace(esctext, "(%[0-9a-f][0-9a-f])", c => c.Value.ToUpper());

            // But EscapeDataString does not exclude normal charaters
            esctext = esctext.Replace("(", "%28");
            esctext = esctext.Replace(")", "%29");
            esctext = esctext.Replace("$", "%24");
            esctext = esctext.Replace("!", "%21");
            esctext = esctext.Replace("*", "%2A");
            esctext = esctext.Replace("'", "%27");

            // Here, you might deal with "reserved" characters
            // However, this is the only one I used is '~' so
            // I just added this. But you might have a different scenario
            esctext = esctext.Replace("%7E", "~");
            return esctext;
        }

        /// <summary>
        /// Returns a stream that supports Length and Position, since StreamCollection needs both. A
        /// seekable stream is rewound and returned itself, so the collection later disposes that
        /// same stream. Any other stream is read to its end in 1 KB reads into a new MemoryStream,
        /// which is rewound and returned, while the source is left open.
        /// </summary>
        private static Stream ConvertNonSeekableStreamToByteArray(Stream nonSeekableStream)
        {
            if (nonSeekableStream.CanSeek)
            {
                nonSeekableStream.Position = 0;
                return nonSeekableStream;
            }
            else
            {
                MemoryStream ms = new MemoryStream();
                byte[] buffer = new byte[1024];
                int count;

                while ((count = nonSeekableStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, count);
                }
                ms.Position = 0;
                return ms;
            }
        }

        /// <summary>
        /// Builds the OAuth 1.0 HMAC-SHA1 signature. Parameters are sorted by name, each value is
        /// escaped, and the pairs are joined as name=value with &amp;. The base string is the
        /// method, the escaped URL and the escaped pair string joined by &amp;. The key is the
        /// consumer secret and the token secret joined by &amp;, and the Base64 of the 20-byte hash
        /// is returned. With b=2 and a=1 the pair string is "a=1&amp;b=2", which is escaped again
        /// into "a%3D1%26b%3D2". Names are appended unescaped, so they must already be plain.
        /// </summary>
        public string OAuthCalculateSignature(string method, string url, Dictionary<string, string> parameters, string tokenSecret)
        {
            string normalized = "";
            string key = Settings.ConsumerSecret + "&" + tokenSecret;

            byte[] keyBytes = Encoding.UTF8.GetBytes(key);

            // SortedList orders the names with the default string comparer; a duplicate key would
            // throw, which a Dictionary source cannot produce.
            var sortedParameters = new SortedList<string, string>();

            foreach (var pair in parameters)
            {
                sortedParameters.Add(pair.Key, pair.Value);
            }

            var paraToSign = new StringBuilder();

            foreach (var pair in sortedParameters)
            {
                paraToSign.Append(pair.Key);
                paraToSign.Append("=");
                paraToSign.Append(DranorelUploadService.EscapeOAuthString(pair.Value));
                paraToSign.Append("&");
            }

            paraToSign.Remove(paraToSign.Length - 1, 1);
            normalized = method + "&" + DranorelUploadService.EscapeOAuthString(url) + "&" + DranorelUploadService.EscapeOAuthString(paraToSign.ToString());

            var algo = new HMACSHA1(keyBytes);
            byte[] normalizedBytes = Encoding.UTF8.GetBytes(normalized);
            byte[] hashNormalized = algo.ComputeHash(normalizedBytes);

            return Convert.ToBase64String(hashNormalized);
        }

        /// <summary>
        /// Builds the multipart/form-data body as three streams. The header holds one form-data
        /// part per parameter, in sorted name order, and then the opening of the photo part; next
        /// comes the image; the footer closes the last boundary. Only the file name, without its
        /// folder, goes into filename, and the part is always labelled image/jpeg whatever the file
        /// holds. The boundary must match the one sent in the request's Content-Type header.
        /// </summary>
        private StreamCollection CreateUploadData(Stream imageStream, string fileName, Dictionary<string, string> parameters, string boundary)
        {
            string[] keyArray = new string[parameters.Keys.Count];
            parameters.Keys.CopyTo(keyArray, 0);
            Array.Sort(keyArray);

            // The writers are flushed but not disposed, because disposing a StreamWriter closes
            // the MemoryStream under it, and that stream must stay open for Length and reading.
            // UTF8Encoding(false) keeps a byte-order mark out of the body.
            MemoryStream           headerStream       = new MemoryStream();
            StreamWriter           headerStreamWriter = new StreamWriter(headerStream, new UTF8Encoding(false));
            
            foreach (string key in keyArray)
            {
                headerStreamWriter.Write("--" + boundary + "\r\n");
                headerStreamWriter.Write("Content-Disposition: form-data; name=\"" + key + "\"\r\n");
                headerStreamWriter.Write("\r\n");
                headerStreamWriter.Write(parameters[key] + "\r\n");
            }

            headerStreamWriter.Write("--" + boundary + "\r\n");
            headerStreamWriter.Write("Content-Disposition: form-data; name=\"photo\"; filename=\"" + Path.GetFileName(fileName) + "\"\r\n");
            headerStreamWriter.Write("Content-Type: image/jpeg\r\n");
            headerStreamWriter.Write("\r\n");
            // Flush moves the buffered text into headerStream; without it the stream would be
            // short or empty when its Length is summed.
            headerStreamWriter.Flush();

            var            newImageStream     = ConvertNonSeekableStreamToByteArray(imageStream);
            MemoryStream   footerStream       = new MemoryStream();
            StreamWriter   footerStreamWriter = new StreamWriter(footerStream, new UTF8Encoding(false));
            
            // The leading CRLF ends the image data, and the trailing -- marks this boundary as the
            // last one.
            footerStreamWriter.Write("\r\n--" + boundary + "--\r\n");
            footerStreamWriter.Flush();

            StreamCollection streamCollection = new StreamCollection(
                new Stream[]
                {
                    headerStream,
                    newImageStream,
                    footerStream
                });

            return streamCollection;
        }

        /// <summary>
        /// Presents several seekable streams as one request body. Length is their summed lengths,
        /// CopyTo writes them in list order, and Dispose disposes each of them, so the collection
        /// owns every stream handed to it.
        /// </summary>
        internal class StreamCollection : IDisposable
        {
            /// <summary>
            /// Receives, after every buffer CopyTo writes, the integer percentage sent, converted
            /// to a double.
            /// </summary>
            public EventHandler<double> UploadProgress;

            public List<Stream> Streams { get; private set; }

            public StreamCollection(IEnumerable<Stream> streams)
            {
                Streams = new List<Stream>(streams);
            }

            public void ResetPosition()
            {
                // Setting Position fails on a non-seekable stream, which is why CreateUploadData
                // converts the image stream first.
                Streams.ForEach(s => s.Position = 0);
            }

            /// <summary>
            /// Recomputed on every read from the current stream lengths.
            /// </summary>
            public long Length
            {
                get
                {
                    long length = 0;

                    foreach (Stream stream in Streams)
                    {
                        length += stream.Length;
                    }
                    return length;
                }
            }

            /// <summary>
            /// Rewinds every stream, then copies each one to the target in bufferSize reads,
            /// flushing after each source. Progress is written*100/totalLength in integer math:
            /// 50,000 of 200,000 bytes gives 25, and 199,999 gives 99, so 100 appears only after
            /// the last byte. The header stream always holds boundary text, so totalLength is never
            /// zero for a collection built by CreateUploadData.
            /// </summary>
            public void CopyTo(Stream stream, int bufferSize = 16384)
            {
                ResetPosition();

                byte[] buffer = new byte[bufferSize];
                ulong totalLength = (ulong)Length;
                ulong written = 0;
                int count;

                foreach (Stream source in Streams)
                {
                    while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        written += (ulong)count;
                        stream.Write(buffer, 0, count);

                        if (UploadProgress != null)
                        {
                            ulong percent = written * 100 / totalLength;
                            UploadProgress.Invoke(this, percent);
                        }
                    }
                    stream.Flush();
                }
                stream.Flush();
            }

            /// <summary>
            /// Null entries are skipped. When the image stream was seekable, the FileStream opened
            /// in UploadAsync is in this list, so it is disposed here as well as by its own using
            /// block.
            /// </summary>
            public void Dispose()
            {
                Streams.ForEach(s =>
                {
                    if (s != null)
                    {
                        s.Dispose();
                    }
                });
            }
        }
        
        /// <summary>
        /// Serialized as the upload_extras JSON field. The property names become the JSON keys as
        /// written, so renaming one changes what the service receives. Every value is a string,
        /// dates included.
        /// </summary>
        public class UploadExtras
        {
            public string file_date_created { get; set; }
            public string file_date_modified { get; set; }
            public string file_date_taken { get; set; }
            public string file_device_fullusername { get; set; }
            public string file_device_name { get; set; }
            public string file_device_type { get; set; }
            public string file_device_username { get; set; }
            public string file_name { get; set; }
            public string file_path { get; set; }
            public string file_path_extension { get; set; }
            public string file_path_relative { get; set; }
            public string client_os { get; set; }
            public string client_os_version { get; set; }
            public string client_build { get; set; }
            public string client_version { get; set; }
        }

        /// <summary>
        /// Fills UploadExtras from the file on disk, the machine, the user and the running
        /// assembly, then serializes it to a JSON string. Dates are whole seconds since 1970-01-01,
        /// taken from the DateTime values as they are, without time-zone conversion: 2000-01-01
        /// 00:00:00 becomes "946684800". The date taken falls back to the record's CreateDate when
        /// DateTaken is null.
        /// </summary>
        private string GetUploadExtras(FileInfo fileInfo, UploadrFile file)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            // client_build comes from the file version of the assembly this code is in, while
            // client_version is the appVersion given to the constructor.
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(executingAssembly.Location);

            UploadExtras extras = new UploadExtras()
            {
                file_name = Path.GetFileNameWithoutExtension(fileInfo.Name)
                ,
                file_path = fileInfo.FullName
                ,
                file_path_extension = fileInfo.Extension
                ,
                file_device_fullusername = Settings.FullName
                ,
                file_device_name = Environment.MachineName
                ,
                file_device_type = "Windows"
                ,
                file_device_username = Environment.UserName
                ,
                client_os = "Windows"
                ,
                client_build = fileVersionInfo.FileVersion
                ,
                client_version = _appVersion
                ,
                client_os_version = Environment.OSVersion.Version.ToString()
            };

            if (file.DateTaken == null)
            {
                extras.file_date_taken = Convert.ToInt64((file.CreateDate - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            }
            else
            {
                extras.file_date_taken = Convert.ToInt64((file.DateTaken.Value - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            }

            extras.file_date_created = Convert.ToInt64((fileInfo.CreationTime - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            extras.file_date_modified = Convert.ToInt64((fileInfo.LastWriteTime - new DateTime(1970, 1, 1)).TotalSeconds).ToString();

            // Strips the parent directory of each top-level folder from the full path, so the
            // relative path keeps the top-level folder's own name. With a top-level folder
            // C:\Photos\Trip, C:\Photos\Trip\a.jpg becomes Trip\a.jpg. Replace removes every
            // occurrence, and a path under none of the listed roots stays absolute.
            string filePathRelative = fileInfo.FullName;

            // Result blocks this thread until the repository task completes, since this method is
            // synchronous and cannot await.
            foreach (var topLevel in _repository.GetTopLevelFoldersAsync().Result)
            {
                string topFolder = Path.GetDirectoryName(topLevel.Path);
                
                // GetDirectoryName returns null for a root path such as C:\, and such a folder is
                // skipped.
                if (topFolder != null)
                {
                    if (!topFolder.EndsWith(Path.DirectorySeparatorChar))
                    {
                        topFolder += Path.DirectorySeparatorChar;
                    }
                    filePathRelative = filePathRelative.Replace(topFolder, "");
                }
            }

            extras.file_path_relative = filePathRelative;

            //now serialize:
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // Writing to a MemoryStream and reading it back as text yields the JSON string.
                // The serializer writes UTF-8, which StreamReader reads by default.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UploadExtras));
                serializer.WriteObject(memoryStream, extras);
                memoryStream.Seek(0, SeekOrigin.Begin);
                StreamReader reader = new StreamReader(memoryStream);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns the photoset id of the album titled with the file's folder name, creating the
        /// album with this file when the repository has none. A null creation result throws, and a
        /// created album is stored before its id is returned. FolderId must have a value, or .Value
        /// throws.
        /// </summary>
        private async Task<string> GetPhotoSetIds(UploadrFile file)
        {
            UploadrFolder folder = await _repository.GetUploadrFolder(file.FolderId.Value);

            var found = await _repository.GetAlbumByTitleAsync(folder.Name);
            
            // Null when no album was found; the branch below then replaces it.
            string setIds = found?.DranorelPhotosetId;

            if(found == null)
            {
                // Create the photoset, newly created photosets need to have one photo present.
                string descriptionValue = string.Format(Resources.DefaultGalleryDescription,
                    folder.FullPath, Environment.MachineName);

                var result = await _photosetServices.CreateAlbum(
                    folder.Name,
                    file,
                    descriptionValue);

                if (result != null)
                {
                    await _repository.AddAlbumAsync(result);
                }
                else
                {
                    throw new Exception("Could not create album");
                }

                setIds = result.DranorelPhotosetId;
            }
            
            return setIds;
        }

        /// <summary>
        /// Assembles the form fields for the POST and signs them. The signature covers every field
        /// added before it, including the JSON extras and set_ids, for the method POST and the
        /// absolute upload URL. oauth_signature is added last, so it is not part of what it signs,
        /// and any field added or changed after signing would no longer match the signature. The
        /// upload is marked asynchronous, bulk and not public, friend or family, with duplicate
        /// checking requested.
        /// </summary>
        private Dictionary<string, string> CreateUploadParameters(UploadrFile file, FileInfo fileInfo, Uri uploadUri, string setIds)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
        
            parameters.Add("async", "1");
            parameters.Add("is_public", "0");
            parameters.Add("is_friend", "0");
            parameters.Add("is_family", "0");
            parameters.Add("upload_extras", GetUploadExtras(fileInfo, file));
            // date_taken_hint uses the file system creation time, not the DateTaken used in the
            // extras.
            parameters.Add("date_taken_hint", fileInfo.CreationTime.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("dedup_check", "1");
            parameters.Add("set_ids", setIds);
            parameters.Add("bulk", "1");
            parameters.Add("oauth_token", Settings.OAuthToken);
            parameters.Add("oauth_consumer_key", Settings.ConsumerKey);
            parameters.Add("oauth_timestamp", TimeStampNow);
            parameters.Add("oauth_signature_method", "HMAC-SHA1");
            parameters.Add("oauth_version", "1.0");
            parameters.Add("oauth_nonce", nonce);

            string signature = this.OAuthCalculateSignature("POST", uploadUri.AbsoluteUri, parameters, Settings.OAuthTokenSecret);

            parameters.Add("oauth_signature", signature);

            return parameters;
        }

        /// <summary>
        /// Decides whether the remote photoset setId holds this folder's files. The repository's
        /// photoset file table is cleared, every page of the set's photo list is stored in it, and
        /// DoesPhotosetHaveMatch compares it with the folder. A reply with stat fail and code 1, or
        /// an empty first page, counts as a match at once, so the caller takes over such a set.
        /// </summary>
        private async Task<bool> IsSetMatch(UploadrFolder folder, string setId)
        {
            await _repository.ClearPhotosetFiles();

            int failedAttempts = 0;
            int pages = 1;
            int page = 1;

            while (page <= pages)
            {
                var response = await _photosetServices.GetPhotoListForSetAsync(setId, page);

                // A null reply repeats the same page with no delay. The sixth null in one call
                // throws, because failedAttempts is compared before it is incremented: 0 through 4
                // continue and 5 throws. Nulls after successful pages count toward the same total.
                if (response == null)
                {
                    if (failedAttempts++ == 5)
                    {
                        throw new Exception("Could not find photosets for set id: " + setId + " probably connectivity error, try again later.");
                    }
                    continue;
                }

                if (response.stat == "fail" && response.code == 1)
                {
                    return true;
                }

                if (response.photoset.photo.Count() == 0 && page == 1)
                {
                    return true;
                }

                await _repository.AddPhotosetFiles(setId, response.photoset.photo);

                // pages comes from each reply, so the loop stops after the last page the service
                // reports.
                pages = response.photoset.pages;
                page++;
            }

            return await _repository.DoesPhotosetHaveMatch(folder.FolderId);
        }
        
        /// <summary>
        /// Returns the tickets saved for this upload, an empty list when the file is skipped as
        /// already uploaded, or null when the upload failed, was refused or the photoset lookup
        /// gave up. Every path except that lookup give-up saves the status changes to the
        /// repository before returning.
        /// </summary>
        public async Task<List<DranorelUploadTicket>> UploadAsync(UploadrFile file)
        {
            // dispatch our begin event - handlers update ui
            if (FileBegin != null)
            {
                FileBegin.Invoke(this, UploadProgressEventArgs.Create(file, 0));
            }

            var now = DateTime.Now;
            // The boundary is the fixed prefix plus fourteen digits of local time to the second,
            // with a 12-hour hour and no AM/PM marker. The same string is used in the body parts
            // and in the Content-Type header.
            string boundary = "DRANOREL_UPLODR_" + now.ToString("yyyyMMddhhmmss", DateTimeFormatInfo.InvariantInfo);

            //**** First of all check if previously uploaded
            if (await _repository.CheckIfPreviouslyUploaded(file))
            {
                // A file the repository already counts as uploaded is saved as Previously Uploaded
                // and gets an empty list, not null.
                file.Status = "Previously Uploaded";
                await _repository.UpdateFileAsync(file);

                //we're all done .. bail!
                return new List<DranorelUploadTicket>();
            }
            
            //**** Second check if we have already tried to upload this same file
            //so we know for cetain we aren't double uploading
            //-------Start Check for Duplicate
            List<UploadrFile> matchingFiles = await _repository.GetMatchingFilesAsync(file);
            
            // If any file matching this one has finished or is being processed on the server,
            // every match still Pending Upload or Ready is marked Previously Uploaded and saved,
            // and nothing is sent. Other statuses, such as errors, are left unchanged.
            if(matchingFiles.Where(dupFile => dupFile.Status == "Previously Uploaded"
            || dupFile.Status == "Processing on Server"
            || dupFile.Status == "Uploaded").Any())
            {
                foreach (var duplicate in matchingFiles)
                {
                    if (duplicate.Status == "Pending Upload" || duplicate.Status == "Ready")
                    {
                        duplicate.Status = "Previously Uploaded";
                        await _repository.UpdateFileAsync(duplicate);
                    }
                }
                return new List<DranorelUploadTicket>();
            }
            
            List<DranorelUploadTicket> dranorelUploadTickets = new List<DranorelUploadTicket>();

            try
            {
                // Every folder the file is matched to needs a photoset id before the upload,
                // because all of them go into set_ids.
                var matchingFolders = await _repository.GetMatchingFoldersAsync(file);
                bool checksumsUpdated = false;

                foreach (var folder in matchingFolders)
                {
                    if (string.IsNullOrEmpty(folder.DranorelPhotosetId))
                    {
                        // Checksums are refreshed at most once per call, and only when some folder
                        // still lacks a photoset id.
                        if (!checksumsUpdated)
                        {
                            checksumsUpdated = true;
                            await _dedupService.UpdateChecksumsAsync(false);
                        }

                        string folderNameNormalized = folder.Name;
                        
                        //Dranorel doesnt understand "0" as a valid name, so add an asterix, otherwise user cant type in photoset name if they have a "0" folder in their sync list
                        if (folderNameNormalized == "0")
                        {
                            folderNameNormalized += "*";
                        }
                                
                        string descriptionValue = string.Format(Resources.DefaultGalleryDescription
                            , folder.FullPath
                            , Environment.MachineName);

                        // nameSuffix numbers the names tried when a name is taken. failedLookups
                        // counts null replies from ExistsAsync since the last non-null one.
                        int nameSuffix = 1;
                        int failedLookups = 0;
                        List<string> existingSetIds = await _photosetServices.ExistsAsync(folderNameNormalized, descriptionValue);

                        // look for an existing photoset holding this folder, trying numbered names while the name is taken
                        while ((existingSetIds == null || existingSetIds.Any())
                            && nameSuffix < 100
                            && string.IsNullOrEmpty(folder.DranorelPhotosetId))
                        {
                            // The loop runs while the lookup failed (null) or found sets under the
                            // current name, fewer than 99 numbered names have been tried, and no
                            // match has been found. Seven null lookups in a row wait five seconds
                            // and return null from UploadAsync at once. That skips the repository
                            // saves at the end, so the file keeps its old status.
                            if (existingSetIds == null)
                            {
                                if (failedLookups++ > 5)
                                {
                                    await Task.Delay(5000);
                                    return null;
                                }
                            }
                            else
                            {
                                // Each returned id is checked with IsSetMatch. The loop does not
                                // stop at a match, so when several sets match, the last one
                                // checked is kept.
                                foreach (string setId in existingSetIds)
                                {
                                    if (await IsSetMatch(folder, setId))
                                    {
                                        folder.DranorelPhotosetId = setId;
                                    }
                                }

                                // Numbered names are built from folder.Name, not from the
                                // normalized name, so a folder named 0 is tried as 0*, then 0 (1),
                                // 0 (2) and so on. The name also advances after a match, which
                                // costs one more lookup before the loop ends.
                                folderNameNormalized = string.Format("{0} ({1})", folder.Name, nameSuffix++);
                                failedLookups = 0;
                            }

                            existingSetIds = await _photosetServices.ExistsAsync(folderNameNormalized, descriptionValue);
                        }

                        //else createit, and add it to our list
                        if (string.IsNullOrEmpty(folder.DranorelPhotosetId))
                        {
                            // Reached when no existing set matched. When the loop ended on an
                            // empty lookup, folderNameNormalized is a name the service just
                            // reported as unused.
                            var result = await _photosetServices.CreateAsync(folderNameNormalized
                                , string.Format(Resources.DefaultGalleryDescription, folder.FullPath, Environment.MachineName));

                            if (result == null)
                            {
                                throw new Exception("Could not create album");
                            }

                            folder.DranorelPhotosetId = result.DranorelPhotosetId;
                        }

                        // The folder is saved whether its id came from a match or from a new set.
                        await _repository.UpdateUploadrFolderAsync(folder);
                    }
                }

                // One ticket per matching file is added before anything is sent. The tickets are
                // saved again with their final status only if the service accepts the upload.
                foreach (UploadrFile matchingFile in matchingFiles)
                {
                    dranorelUploadTickets.Add(await _repository.AddDranorelUpoadTicketAsync(matchingFile));
                }
                
                StringBuilder sb = new StringBuilder();

                foreach (var folder in matchingFolders)
                {
                    // set_ids is the comma-separated list of each matching folder's photoset id,
                    // for example 111,222 for two folders.
                    sb.AppendFormat("{0}{1}", sb.Length > 0 ? "," : string.Empty, folder.DranorelPhotosetId);
                }
                
                FileInfo fileInfo = new FileInfo(file.FullPath);

                // A missing file throws into the catch below, which records the exception type as
                // the file status.
                if (!fileInfo.Exists)
                {
                    throw new Exception("File No Longer Exist.");
                }

                Uri uploadUri = new Uri(UPLOAD_URL);

                Dictionary<string, string> parameters = CreateUploadParameters(file, fileInfo, uploadUri, sb.ToString());
                
                using (FileStream fileStream = File.OpenRead(file.FullPath))
                using (var streamCollection = CreateUploadData(fileStream, file.Name, parameters, boundary))
                {
                    // The timeout grows with the body size: a 100 MB body gets about 128 minutes.
                    // ContentLength comes from the same summed length, so the body written must be
                    // exactly that long.
                    var request = (HttpWebRequest)WebRequest.Create(uploadUri);

                    request.Method = "POST";
                    //The timeout has to be somewhat related to the upload size.
                    request.Timeout = TimeoutForDataOfLengthInMB(streamCollection.Length / 1024.0 / 1024.0);
                    request.ContentType = "multipart/form-data; boundary=" + boundary;
                    request.ContentLength = streamCollection.Length;

                    using (Stream requestStream = request.GetRequestStream())
                    {
                        const int bufferSize = 32768;
                        int adjustedBufferSize = bufferSize;

                        //Increase buffer size if data length is big enough
                        while (streamCollection.Length / 100 > adjustedBufferSize)
                        {
                            // The buffer doubles from 32 KB until it is at least one hundredth of
                            // the body, which keeps progress events to about a hundred or fewer.
                            // For a 10 MB body, 10,485,760 / 100 = 104,857, so 32,768 grows to
                            // 65,536 and then 131,072.
                            adjustedBufferSize *= 2;
                        }

                        //setup callback for progress. Handler updates UI.
                        streamCollection.UploadProgress += delegate (object o, double args)
                        {
                            // Forwards CopyTo's percentage as UploadProgess for this file.
                            if (UploadProgess != null)
                            {
                                UploadProgess.Invoke(this
                                    , UploadProgressEventArgs.Create(file, args));
                            }
                        };
                        //stream files to server
                        streamCollection.CopyTo(requestStream, adjustedBufferSize);
                        requestStream.Flush();
                    }

                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var responseStream = response.GetResponseStream())
                    {
                        // The reply is read as XML: stat comes from the rsp element, the error
                        // code from an err element, and an optional backoff from a wait element.
                        // With no err element the code is null, TryParse fails and iCode stays 0.
                        XDocument doc = XDocument.Load(responseStream);
                        
                        IEnumerable<XElement> eleRsp = doc.Descendants().Where(ele => ele.Name == "rsp");
                        string stat = eleRsp.Select(ele => ele.Attributes().Where(attr => attr.Name == "stat").FirstOrDefault().Value).FirstOrDefault();
                        
                        IEnumerable<XElement> eleResponses = doc.Descendants().Where(ele => ele.Name == "err");
                        string code = eleResponses.Select(ele => ele.Attributes().Where(attr => attr.Name == "code").FirstOrDefault().Value).FirstOrDefault();

                        int iCode = 0;
                        int.TryParse(code, out iCode);

                        IEnumerable<XElement> eleWait = doc.Descendants().Where(ele => ele.Name == "wait");
                        string suggestedBackoffSeconds = eleWait.Select(ele => ele.Value).FirstOrDefault();

                        if (stat == "ok")
                        {
                            // On success, the one ticketid is shared by every ticket of this
                            // upload, and ProcessTicketsAsync later polls it. Each matching file
                            // becomes Processing on Server with its retry count reset.
                            IEnumerable<XElement> eleTickets = doc.Descendants().Where(ele => ele.Name == "ticketid");
                            string ticketId = eleTickets.Select(ele => ele.Value).FirstOrDefault();

                            foreach (var dranorelTicket in dranorelUploadTickets)
                            {
                                dranorelTicket.Ticket = ticketId;
                                dranorelTicket.Status = "Uploaded";
                            }

                            foreach (var matchingFile in matchingFiles)
                            {
                                matchingFile.RetryCount = 0;
                                matchingFile.Status = "Processing on Server";
                            }
                        }
                        else
                        {
                            // Setting the tickets to null makes only the file itself, with the
                            // status the reply gives it, get saved below.
                            dranorelUploadTickets = null;

                            //Task.Delay mostly for 429 response (rate limiting) but really any other error that we trap.
                            await Task.Delay(5000);

                            // The error code decides the outcome. Code 9 is recorded as Previously
                            // Uploaded with retries reset, 5 stores the error and sets RetryCount
                            // to 999, and 7 raises AccountFull. Codes 14, 0, 1, 2, 4 and 90
                            // through 120 leave status and retries untouched. Any other code
                            // stores the error and adds one retry. FileFailed follows whatever the
                            // code.
                            IEnumerable<XElement> eleResponse_Error = doc.Descendants().Where(ele => ele.Name == "err");
                            string errorMessage = eleResponse_Error.Select(ele => ele.Attributes().Where(attr => attr.Name == "msg").FirstOrDefault().Value).FirstOrDefault();

                            if (iCode == 9)
                            {
                                file.Status = "Previously Uploaded";
                                file.RetryCount = 0;
                            }
                            else if (iCode == 5)
                            {
                                file.Status = "UploadError: " + iCode + ": " + errorMessage + " ";
                                file.RetryCount = 999;
                            }
                            else if (iCode == 7)
                            {
                                //Upload Limit Reached
                                if (AccountFull != null)
                                {
                                    AccountFull(this, null);
                                }
                            }
                            else if (iCode == 14 || iCode == 0 || iCode == 1 || iCode == 2 || iCode == 4)
                            {
                                // File is > 1.5 GB or a fatal error returned see if this is fixed via just waiting
                            }
                            else
                            {
                                if (iCode >= 90 && iCode <= 120)
                                {
                                    //SERVICE CURRENTLY UNAVAILABLE (DUE TO SYSTEM LOAD) - ERROR ACCEPTED - indicates dranorel might be slow - we want to retry that.
                                }
                                else
                                {
                                    file.Status = "UploadError: " + iCode + ": " + errorMessage + " ";
                                    file.RetryCount++;
                                }
                            }

                            if (FileFailed != null)
                            {
                                FileFailed.Invoke(this, UploadProgressEventArgs.Create(file, 100));
                            }
                        }

                        // A positive integer wait value is passed on as a backoff in seconds after
                        // both success and failure; a missing or non-numeric value raises nothing.
                        if (int.TryParse(suggestedBackoffSeconds, out int iSuggestedBackoffSeconds)
                            && iSuggestedBackoffSeconds > 0
                            && CapacityBackoffForSeconds != null)
                        {
                            CapacityBackoffForSeconds.Invoke(this, iSuggestedBackoffSeconds);
                        }
                    }
                }

                // The log entry and FileCompleted follow only an accepted upload; a refused one
                // raised FileFailed.
                if (dranorelUploadTickets != null)
                    await _logger.AddEntryAsync(LogLevel.Info, "File Uploaded", "ID: " + file.FileId + " Path: " + file.Name);

                // Both this event and the log entry need non-null tickets, which only an ok reply
                // leaves.
                if (FileCompleted != null && dranorelUploadTickets != null)
                {
                    FileCompleted(this, UploadProgressEventArgs.Create(file, 100));
                }
            }
            catch (Exception ex)
            {
                // Any exception, from album creation, set checks or sending, lands here. The
                // status becomes UploadError: plus the exception's type name, such as UploadError:
                // System.Net.WebException, and LastError keeps the details.
                dranorelUploadTickets = null;
                file.Status = "UploadError: " + ex.GetType().ToString();

                await _logger.AddExceptionAsync("DranorelUplaodService", ex, string.Format("FileID: {0}", file.FileId));

                LastError = new UploadrException("UploadAsync", string.Format("FileID: {0}", file.FileId), ex);

                if (FileFailed != null)
                {
                    FileFailed.Invoke(this, UploadProgressEventArgs.Create(file, 100));
                }
            }
            
            // Success saves every ticket and every matching file. Any other outcome leaves tickets
            // null and saves only the file being uploaded.
            if (dranorelUploadTickets != null)
            {
                foreach (var ticket in dranorelUploadTickets)
                {
                    await _repository.UpdateDranorelTicketAsync(ticket);
                }
                
                foreach (var matchingFile in matchingFiles)
                {
                    await _repository.UpdateFileAsync(matchingFile);
                }
            }
            else
            {
                await _repository.UpdateFileAsync(file);
            }
            
            // Null means the upload did not go through; an empty list came from one of the earlier
            // skip paths.
            return dranorelUploadTickets;
        }
        
        /// <summary>
        /// Converts a body size in MB into a request timeout in milliseconds. Under 5 MB the base
        /// is 5 minutes, up to 512 MB a quadratic gives the minutes, and above that it is 360
        /// minutes per 512 MB. The result is then multiplied by 1.5, capped at one week and rounded
        /// up to whole milliseconds.
        /// </summary>
        private static int TimeoutForDataOfLengthInMB (double sizeInMB)
        {
            // minutes for the size in MB
            double minutes = 5;
            // 2 MB gives 5 × 1.5 = 7.5 minutes, 450,000 ms. 100 MB gives −6 + 77.22 + 14 = 85.22,
            // times 1.5 = 127.83 minutes, 7,669,800 ms. 1024 MB gives 720 × 1.5 = 1080 minutes. At
            // exactly 5 MB the quadratic already gives about 17.8 minutes.
            if (sizeInMB < 5)
            {
                minutes = 5; // 5 minutes for 5 MB
            } else if (sizeInMB <= 512) 
            {
                minutes = ((-0.0006 * (sizeInMB * sizeInMB)) + (0.7722 * sizeInMB)) + 14; // meh this model is wrong.. It makes the most sense up to 512 megabytes
            } else
            {
                minutes = 360 * (sizeInMB / 512); // assume 1GB per 6 hours
            }

            minutes = minutes * 1.5; // never hurts to plan for a worse case.

            // The cap of 10,080 minutes takes over above about 9,557 MB, where 360 × size / 512 ×
            // 1.5 passes it. The capped result is 604,800,000 ms, inside the int range.
            double maxTime = 10080; // MAX is one week.
            if (minutes > maxTime)
            {
                minutes = maxTime;
            }

            return (int)Math.Ceiling(minutes * 60.0 * 1000.0); //return milliseconds
        }

        /// <summary>
        /// Polls the service for open tickets and applies the final results. Distinct ticket ids
        /// are joined with commas and sent to dranorel.photos.upload.checkTickets. With no open
        /// tickets it returns 0 without a call, and a null reply returns null. Otherwise it returns
        /// how many service ticket entries were completed or permanently failed, not how many files
        /// changed.
        /// </summary>
        public async Task<int?> ProcessTicketsAsync()
        {
            var tickets = await _repository.GetOpenTicketsAsync();
            
            StringBuilder sb = new StringBuilder();
            List<string> addedTickets = new List<string>();
            
            foreach (var ticket in tickets)
            {
                // Several local tickets share one id when a single upload covered several matching
                // files, so each id is sent once.
                if (!addedTickets.Contains(ticket.Ticket))
                {
                    addedTickets.Add(ticket.Ticket);
                    sb.AppendFormat("{0}{1}", sb.Length > 0 ? "," : string.Empty, ticket.Ticket);
                }
            }
            
            if (sb.Length == 0) return 0;
            
            // The list is URL-encoded here, so the commas go out as %2c.
            var result = await CallRestServiceAsync<TicketStatus>("dranorel.photos.upload.checkTickets"
                , new KeyValuePair<string, string>("tickets", HttpUtility.UrlEncode(sb.ToString())));

            if (result == null)
            {
                return null;
            }

            int processed = 0;
            
            foreach (var ticketFromService in result.uploader.ticket)
            {
                // All local tickets carrying this service id; there can be several, one per file
                // that upload covered.
                var ticketsForId = tickets.Where(tck => tck.Ticket == ticketFromService.id).ToArray();

                // complete 1: the tickets become Completed, and each linked file still in the
                // repository becomes Uploaded, taking the service's photo id when one is given. A
                // missing photo id is only logged.
                if (ticketFromService.complete == 1)
                {
                    //uploaded
                    //update the tickets
                    
                    foreach (var ticket in ticketsForId)
                    {
                        ticket.Status = "Completed";
                        await _repository.UpdateDranorelTicketAsync(ticket);
                    }

                    foreach (var ticket in ticketsForId)
                    {
                        var matchingFile = await _repository.GetFileAsync(ticket.FileId);

                        if (matchingFile != null)
                        {
                            if (!ticketFromService.photoid.HasValue)
                            {
                                //log missing photo id!
                                await _logger.AddEntryAsync(LogLevel.Debug, "Ticket from server does not have photo id: " + ticketFromService.id);
                            }
                            else
                            {
                                matchingFile.DranorelPhotoId = ticketFromService.photoid.Value;
                            }

                            matchingFile.Status = "Uploaded";
                            await _repository.UpdateFileAsync(matchingFile); //Just to update the status
                        }
                    }

                    processed++;
                }
                else if (ticketFromService.complete == 2)
                {
                    // complete 2 counts only when permanent_failure is set: the tickets become
                    // Completed, and each linked file gets an Error: File is invalid status with
                    // the service message. Any other state, including a non-permanent failure,
                    // leaves the tickets open for the next call.
                    if (ticketFromService.permanent_failure)
                    {
                        //failed
                        //update the tickets

                        foreach (var ticket in ticketsForId)
                        {
                            ticket.Status = "Completed";
                            await _repository.UpdateDranorelTicketAsync(ticket);
                        }

                        foreach (var ticket in ticketsForId)
                        {
                            var matchingFile = await _repository.GetFileAsync(ticket.FileId);

                            if (matchingFile != null)
                            {
                                if (!ticketFromService.photoid.HasValue)
                                {
                                    //log missing photo id!
                                    await _logger.AddEntryAsync(LogLevel.Debug, "Ticket from server failed: " + ticketFromService.id + " " + (ticketFromService.message ?? ""));
                                }

                                matchingFile.Status = "Error: File is invalid (" + (ticketFromService.message ?? "unknown error") + ")";
                                await _repository.UpdateFileAsync(matchingFile); //Just to update the status
                            }
                        }

                        processed++;
                    }
                }
            }

            return processed;
        }
    }
}
