/*
 * Wraps a remote photoset REST API for albums and their photos. Album and photo lists come back as
 * typed responses from CallRestServiceAsync, while finding, creating and filling albums use
 * PostRestServiceAsync and parse the returned XML string with LINQ to XML. SyncAlbums replaces the
 * repository's album table with the remote list. The find, create and add methods do their work on
 * a thread-pool task and hand back a TaskCompletionSource task. Errors are logged and never thrown
 * to callers; they come back as null, an empty list or false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PeltaRio.Core.Exceptions;
using PeltaRio.Core.Models;
using PeltaRio.Core.Models.PhotoSets;
using PeltaRio.Core.Models.PhotoSets.GetListResponse;
using PeltaRio.Core.Services;
using PeltaRio.Core.Storage;
using System.Xml.Linq;

namespace PeltaRio.ServicesModule.PhotoSets
{
    public class PhotoSetServices : ServiceBase, IPhotoSetServices
    {
        private IRepository _repo;
        /// <summary>
        /// Used by the find, create and add methods to record exceptions; the same logger is also
        /// handed to the base constructor.
        /// </summary>
        private ILogger _logger;

        public PhotoSetServices(IRepository repo, ISettings settings, ILogger logger) : base(settings, logger)
        {
            _repo = repo;
            _logger = logger;
        }

        /// <summary>
        /// Returns false only when GetAllAlbums yields null. An empty remote list still truncates
        /// the table and returns true, leaving it empty.
        /// </summary>
        public async Task<bool> SyncAlbums()
        {
            var photoSets = await GetAllAlbums();

            if (photoSets != null)
            {
                // Truncation waits until a non-null list has arrived, so a failed fetch leaves the
                // stored albums as they were; clearing first makes the table mirror the remote
                // list rather than accumulate duplicates.
                await _repo.TruncateDranorelAlbums();
                foreach (var photoSet in photoSets)
                {
                    // Each remote set becomes one stored album, keeping only its id and the text
                    // inside its title object.
                    await _repo.AddAlbumAsync(new DranorelAlbum()
                    {
                        DranorelPhotosetId = photoSet.id,
                        Title = photoSet.title._content
                    });
                }
                return true;
            }
            return false;
        }

        public async Task<List<Photoset>> GetAllAlbums()
        {
            var albumsresponse = await CallRestServiceAsync<PhotosetReponse>("dranorel.photosets.getList");
            // A null response turns into a null list here, which SyncAlbums reads as a failed
            // fetch.
            return albumsresponse?.photosets.photoset;
        }

        /// <summary>
        /// The page number goes out as text, for example page 2 becomes "2", together with the
        /// configured user id.
        /// </summary>
        public async Task<PhotSetPhotosListResponse> GetPhotoListForSetAsync(string photosetId, int page)
        {
            return await CallRestServiceAsync<PhotSetPhotosListResponse>("dranorel.photosets.getPhotos",
                     new KeyValuePair<string, string>("photoset_id", photosetId),
                     new KeyValuePair<string, string>("user_id", Settings.UserNSID),
                     new KeyValuePair<string, string>("page", page.ToString()));
        }

        /// <summary>
        /// Looks a set up by name without creating it. The result is null when the response is
        /// empty or any exception occurs, an empty list when the response status is "fail", and
        /// otherwise every matching id.
        /// </summary>
        public Task<List<string>> ExistsAsync(string title,
                                              string description)
        {
            // The caller only ever sees this source's task; the Task.Run task is not returned, so
            // every path inside must call SetResult exactly once.
            var t = new TaskCompletionSource<List<string>>();
            Task.Run(() =>
            {
                try
                {
                    // The value is used directly as a string, so this call occupies the worker
                    // thread until the reply arrives. A null description is sent as an empty
                    // string.
                    var resultXML = PostRestServiceAsync("dranorel.photosets.find",
                          new KeyValuePair<string, string>("set_name", title),
                          new KeyValuePair<string, string>("create_if_not_exists", "0"),
                          new KeyValuePair<string, string>("set_description", (description == null) ? string.Empty : description),
                          new KeyValuePair<string, string>("user_id", Settings.UserNSID));

                    if (string.IsNullOrEmpty(resultXML))
                    {
                        t.SetResult(null);
                        return;
                    }

                    using (var sr = new StringReader(resultXML))
                    {
                        XDocument doc = XDocument.Load(sr);
                        // Reads the stat attribute of the first rsp element; with no rsp element
                        // the status is null and matches neither check below.
                        var status = doc.Descendants().Where(ele => ele.Name == "rsp").Select(ele => ele.Attributes().Where(attr => attr.Name == "stat").FirstOrDefault().Value).FirstOrDefault();

                        if (status == "fail")
                        {
                            t.SetResult(new List<string>());
                            return;
                        }

                        // Collects the id attribute of every set_ids element in document order, so
                        // a reply with two such elements yields a two-item list. An element
                        // without an id makes First throw, and the catch then gives null.
                        var ids = doc.Descendants().Where(ele => ele.Name == "set_ids").Select(ele => ele.Attributes().First(attr => attr.Name == "id").Value);

                        t.SetResult(ids.ToList());
                        return;
                    }

                }
                catch (Exception ex)
                {
                    // Any error completes the task with null, so no caller waits forever.
                    _logger.AddException("ExistsAsync", ex, title);
                    t.SetResult(null);
                }
            });
            return t.Task;
        }

        /// <summary>
        /// Uses the same find call as ExistsAsync but allows creation, so it either finds or makes
        /// the set. It returns an album carrying the given title and the first returned id, or null
        /// when the response is empty, reports "fail", has no id, or throws.
        /// </summary>
        public Task<DranorelAlbum> CreateAsync(string title,
                                              string description)
        {
            var t = new TaskCompletionSource<DranorelAlbum>();
            Task.Run(() =>
            {
                try
                {
                    // Unlike ExistsAsync, the description is passed on without replacing null.
                    var resultXML = PostRestServiceAsync("dranorel.photosets.find",
                          new KeyValuePair<string, string>("set_name", title),
                          new KeyValuePair<string, string>("create_if_not_exists", "true"),
                          new KeyValuePair<string, string>("set_description", description),
                          new KeyValuePair<string, string>("user_id", Settings.UserNSID));

                    if (string.IsNullOrEmpty(resultXML))
                    {
                        t.SetResult(null);
                        return;
                    }

                    using (var sr = new StringReader(resultXML))
                    {
                        XDocument doc = XDocument.Load(sr);
                        var status = doc.Descendants().Where(ele => ele.Name == "rsp").Select(ele => ele.Attributes().Where(attr => attr.Name == "stat").FirstOrDefault().Value).FirstOrDefault();

                        if (status == "fail")
                        {
                            t.SetResult(null);
                            return;
                        }
                        var album = new DranorelAlbum();
                        album.Title = title;
                        // Only the first set_ids id is kept, even if the reply lists several.
                        album.DranorelPhotosetId = doc.Descendants().Where(ele => ele.Name == "set_ids").Select(ele => ele.Attributes().First(attr => attr.Name == "id").Value).FirstOrDefault();

                        if (string.IsNullOrEmpty(album.DranorelPhotosetId))
                        {
                            // The failure is logged with code ALB001 and the raw reply, and is
                            // reported to the caller only as null.
                            _logger.AddException("CreateAlbum", new UploadrException("ALB001", "Could not create album:" + resultXML, null),"");
                            t.SetResult(null);
                            return;
                        }
                        else
                        {
                            t.SetResult(album);
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any error completes the task with null, so no caller waits forever.
                    _logger.AddException("CreateAsync", ex, title);
                    t.SetResult(null);
                }
            });
            return t.Task;
        }

        /// <summary>
        /// Always creates a new set instead of looking one up. Success is judged only by finding a
        /// photoset element with an id, because the stat attribute is not read here.
        /// </summary>
        public Task<DranorelAlbum> CreateAlbum(string title,
                                                     UploadrFile primaryPhoto,
                                                     string description)
        {
            var t = new TaskCompletionSource<DranorelAlbum>();
            Task.Run(() =>
            {
                try
                {
                    string resultXML = string.Empty;

                    // The primary photo id is sent only when a file is given; otherwise the
                    // request carries just title and description.
                    if (primaryPhoto != null)
                    {
                        resultXML = PostRestServiceAsync("dranorel.photosets.create",
                                         new KeyValuePair<string, string>("title", title),
                                         new KeyValuePair<string, string>("description", description),
                                         new KeyValuePair<string, string>("primary_photo_id", primaryPhoto.DranorelPhotoId.ToString()));
                    }
                    else
                    {
                        resultXML = PostRestServiceAsync("dranorel.photosets.create",
                                         new KeyValuePair<string, string>("title", title),
                                         new KeyValuePair<string, string>("description", description));

                    }

                    if (string.IsNullOrEmpty(resultXML))
                    {
                        t.SetResult(null);
                        return;
                    }

                    using (var sr = new StringReader(resultXML))
                    {
                        XDocument doc = XDocument.Load(sr);
                        var album = new DranorelAlbum();
                        album.Title = title;
                        // Takes the id of the first photoset element. If that element has no id
                        // attribute, reading Value throws and the catch returns null.
                        album.DranorelPhotosetId = doc.Descendants().Where(ele => ele.Name == "photoset").Select(ele => ele.Attributes().FirstOrDefault(attr => attr.Name == "id").Value).FirstOrDefault();

                        if (string.IsNullOrEmpty(album.DranorelPhotosetId))
                        {
                            _logger.AddException("CreateAlbum", new UploadrException("ALB001", "Could not create album:" + resultXML, null),"");
                            t.SetResult(null);
                        }
                        else
                        {
                            t.SetResult(album);
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Any error completes the task with null, so no caller waits forever.
                    _logger.AddException("CreateAlbum", ex, title);
                    t.SetResult(null);
                }
            });
            return t.Task;
        }

        /// <summary>
        /// Returns true when the reply status is "ok" or the error code is "3", and false for any
        /// other error code or exception. Nothing is thrown to the caller.
        /// </summary>
        public Task<bool> AddPhotoAsync(string title, string photoSetId, UploadrFile file)
        {
            TaskCompletionSource<bool> t = new TaskCompletionSource<bool>();

            Task.Run(() =>
            {
                try
                {
                    var resultXML = PostRestServiceAsync("dranorel.photosets.addPhoto",
                                                              new KeyValuePair<string, string>("photoset_id", photoSetId),
                                                              new KeyValuePair<string, string>("photo_id", file.DranorelPhotoId.ToString()));

                    // There is no empty-response check here. A null or empty reply makes the
                    // reader or the XML parse throw, and the catch turns that into false.
                    using (var sr = new StringReader(resultXML))
                    {
                        XDocument doc = XDocument.Load(sr);
                        var status = doc.Descendants().Where(ele => ele.Name == "rsp").Select(ele => ele.Attributes().Where(attr => attr.Name == "stat").FirstOrDefault().Value).FirstOrDefault();
                        if (status != "ok")
                        {
                            // Reads the code attribute of the first err element; with none present
                            // the code is null and the photo counts as failed.
                            var code = doc.Descendants().Where(ele => ele.Name == "err").Select(ele => ele.Attributes().Where(attr => attr.Name == "code").FirstOrDefault().Value).FirstOrDefault();
                            if (code == "3") //already added
                            {
                                t.SetResult(true);
                                return;
                            }
                            else
                            {
                                // The log context holds album title, set id and the raw reply on
                                // separate lines, so the server's error text is kept.
                                _logger.AddException("AddPhotoAsync", new Exception("Error Adding Photo to Photoset"), string.Format("Album: {0}\r\nPhotoset id: {1}\r\n{2}", title, photoSetId, resultXML));
                                t.SetResult(false);
                                return;
                            }
                        }
                        else
                        {
                            t.SetResult(true);
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This context has no reply text, because the exception may happen before or
                    // during parsing.
                    _logger.AddException("AddPhotoAsync", ex, string.Format("Album: {0}\r\nPhotoset id: {1}", title, photoSetId));
                    t.SetResult(false);
                    return;
                }
            });
            return t.Task;
        }
    }
}
