// Stand-in for the Dranorel photo service (see Program.cs): the state and the answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using PeltaRio;
using PeltaRio.Core;
using PeltaRio.Core.Files;
using PeltaRio.Core.Models;
using PeltaRio.FileModule;
using PeltaRio.MiscModule;

namespace DranorelService
{
    public class PhotoService
    {
        private class Token
        {
            public string Secret;
            public string Callback;
            public string Verifier;
        }

        private class StoredPhoto
        {
            public long Id;
            public long Size;
            public string FullFileSample;
            public string RawDataSample;
            public long DatePromote;
        }

        private class Album
        {
            public string Id;
            public string Title;
            public List<long> Photos = new List<long>();
        }

        private readonly object _gate = new object();
        private readonly Dictionary<string, Token> _requestTokens = new Dictionary<string, Token>();
        private readonly Dictionary<string, Token> _accessTokens = new Dictionary<string, Token>();
        private readonly List<StoredPhoto> _photos = new List<StoredPhoto>();
        private readonly List<Album> _albums = new List<Album>();
        private readonly Dictionary<string, long> _tickets = new Dictionary<string, long>();
        private readonly IHasher _hasher = new Hasher(new JPEGServices(), null);
        private long _nextId = 5000;

        private readonly string _consumerSecret;
        private readonly string _userName;
        private readonly string _fullName;
        private readonly string _nsid;
        private readonly bool _pro;
        private readonly long _quota;

        public PhotoService(IConfiguration settings)
        {
            _consumerSecret = settings["ConsumerSecret"] ?? Common.ConsumerSecret;
            _userName = settings["UserName"] ?? "peltario";
            _fullName = settings["FullName"] ?? "PeltaRio User";
            _nsid = settings["Nsid"] ?? "12345678@N00";
            _pro = bool.Parse(settings["Pro"] ?? "false");
            _quota = long.Parse(settings["Quota"] ?? "1000000000000");
        }

        private string NewId()
        {
            lock (_gate)
                return (++_nextId).ToString();
        }

        private static void Print(string call, string result)
        {
            Console.WriteLine("{0:HH:mm:ss} {1} -> {2}", DateTime.Now, call, result);
        }

        #region OAuth

        private static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        /// <summary>
        /// HMAC-SHA1 over method, address and the parameters in the order given, as the client signs
        /// them.
        /// </summary>
        private static string Signature(string method, string url, IEnumerable<KeyValuePair<string, string>> parameters, string key)
        {
            var normalized = string.Join("&", parameters.Select(p => p.Key + "=" + p.Value));
            var text = method + "&" + Escape(url) + "&" + Escape(normalized);
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        private static string Address(HttpContext context)
        {
            return context.Request.Scheme + "://" + context.Request.Host + context.Request.Path;
        }

        /// <summary>
        /// The query's pairs as they were sent, not decoded.
        /// </summary>
        private static List<KeyValuePair<string, string>> RawQuery(HttpContext context)
        {
            return context.Request.QueryString.Value.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=', 2))
                .Select(pair => new KeyValuePair<string, string>(pair[0], pair.Length > 1 ? pair[1] : ""))
                .ToList();
        }

        private bool SignedQuery(HttpContext context, string tokenSecret)
        {
            var query = RawQuery(context);
            var signature = query.Where(p => p.Key == "oauth_signature").Select(p => Uri.UnescapeDataString(p.Value)).FirstOrDefault();
            var expected = Signature("GET", Address(context), query.Where(p => p.Key != "oauth_signature").OrderBy(p => p.Key), _consumerSecret + "&" + tokenSecret);
            return signature == expected;
        }

        /// <summary>
        /// A REST form is signed by the client over the address and its fields in the order sent,
        /// values escaped; the signature comes escaped too.
        /// </summary>
        private bool SignedForm(HttpContext context, IFormCollection form, string tokenSecret)
        {
            var fields = form.Where(f => f.Key != "oauth_signature").Select(f => new KeyValuePair<string, string>(f.Key, Escape(f.Value)));
            return form["oauth_signature"] == Escape(Signature("POST", Address(context), fields, _consumerSecret + "&" + tokenSecret));
        }

        private static Task Text(HttpContext context, string call, string text, int status = 200)
        {
            Print(call, status == 200 ? "ok" : text);
            context.Response.StatusCode = status;
            return context.Response.WriteAsync(text);
        }

        public Task RequestToken(HttpContext context)
        {
            // Only the signature is checked here. The oauth_consumer_key sent is never looked up,
            // and the one configured consumer secret is accepted for any key. An OAuth 1.0a
            // server, by contrast, must validate the client credentials a request names.
            if (!SignedQuery(context, ""))
                return Text(context, "request_token", "oauth_problem=signature_invalid", 401);

            var token = new Token { Secret = Guid.NewGuid().ToString("N"), Callback = Uri.UnescapeDataString(context.Request.Query["oauth_callback"]) };
            var id = Guid.NewGuid().ToString("N");
            lock (_gate)
                _requestTokens[id] = token;
            return Text(context, "request_token", string.Format("oauth_callback_confirmed=true&oauth_token={0}&oauth_token_secret={1}", id, token.Secret));
        }

        /// <summary>
        /// No sign-in page: the user is taken straight back to the callback with a verifier.
        /// </summary>
        public Task Authorize(HttpContext context)
        {
            Token token;
            string id = context.Request.Query["oauth_token"];
            lock (_gate)
                _requestTokens.TryGetValue(id ?? "", out token);
            if (token == null)
                return Text(context, "authorize", "oauth_problem=token_rejected", 401);

            token.Verifier = Guid.NewGuid().ToString("N").Substring(0, 16);
            Print("authorize", "redirect");
            context.Response.Redirect(string.Format("{0}?oauth_token={1}&oauth_verifier={2}", token.Callback, id, token.Verifier));
            return Task.CompletedTask;
        }

        public Task AccessToken(HttpContext context)
        {
            Token token;
            string id = context.Request.Query["oauth_token"];
            lock (_gate)
                _requestTokens.TryGetValue(id ?? "", out token);
            if (token == null || token.Verifier == null || token.Verifier != context.Request.Query["oauth_verifier"])
                return Text(context, "access_token", "oauth_problem=token_rejected", 401);
            if (!SignedQuery(context, token.Secret))
                return Text(context, "access_token", "oauth_problem=signature_invalid", 401);

            var access = new Token { Secret = Guid.NewGuid().ToString("N") };
            var accessId = Guid.NewGuid().ToString("N");
            lock (_gate)
            {
                _requestTokens.Remove(id);
                _accessTokens[accessId] = access;
            }
            return Text(context, "access_token", string.Format("fullname={0}&oauth_token={1}&oauth_token_secret={2}&user_nsid={3}&username={4}",
                Escape(_fullName), accessId, access.Secret, Escape(_nsid), Escape(_userName)));
        }

        #endregion

        #region REST

        private static string Json(string call, object answer)
        {
            Print(call, "ok");
            return JsonSerializer.Serialize(answer);
        }

        private static string Xml(string call, params object[] content)
        {
            Print(call, "ok");
            return new XElement("rsp", new XAttribute("stat", "ok"), content).ToString();
        }

        private static string Fail(string call, bool json, int code, string message)
        {
            Print(call, "fail " + code + " " + message);
            if (json)
                return JsonSerializer.Serialize(new { stat = "fail", code = code, message = message });
            return new XElement("rsp", new XAttribute("stat", "fail"),
                new XElement("err", new XAttribute("code", code), new XAttribute("msg", message))).ToString();
        }

        public async Task Rest(HttpContext context)
        {
            var values = new Dictionary<string, string>();
            foreach (var pair in context.Request.Query)
                values[pair.Key] = pair.Value;
            var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
            if (form != null)
                foreach (var pair in form)
                    values[pair.Key] = pair.Value;

            Token token;
            lock (_gate)
                _accessTokens.TryGetValue(values.GetValueOrDefault("oauth_token") ?? "", out token);
            var signed = token != null && (form == null ? SignedQuery(context, token.Secret) : SignedForm(context, form, token.Secret));
            var json = values.TryGetValue("format", out var format) && format == "json";
            string answer;
            lock (_gate)
                answer = Answer(values, json, token, signed, context.Request.Scheme + "://" + context.Request.Host);
            context.Response.ContentType = json ? "application/json" : "text/xml";
            await context.Response.WriteAsync(answer);
        }

        /// <summary>
        /// The answer to one REST call with the access token it named, or null; JSON when asked
        /// for, XML otherwise. Addresses the answer gives are on host.
        /// </summary>
        private string Answer(Dictionary<string, string> values, bool json, Token token, bool signed, string host)
        {
            string Value(string key) => values.TryGetValue(key, out var value) ? value : null;
            var method = Value("method");
            var call = "rest " + method;
            if (token == null)
                return Fail(call, json, 98, "Invalid auth token");
            if (!signed)
                return Fail(call, json, 96, "Invalid signature");

            switch (method)
            {
                case "dranorel.people.getInfo":
                    return Json(call, new
                    {
                        person = new
                        {
                            id = _nsid,
                            nsid = _nsid,
                            ispro = _pro ? 1 : 0,
                            iconurls = new { medium = host + "/buddyicons/" + _nsid + ".jpg" },
                            coverphoto_url = new { l = host + "/coverphoto/" + _nsid + ".jpg" },
                            storage = new { used = new { _content = _photos.Sum(p => p.Size).ToString() }, total = new { _content = _quota } },
                            username = new { _content = _userName },
                            realname = new { _content = _fullName },
                            photos = new { count = new { _content = _photos.Count } }
                        },
                        stat = "ok"
                    });

                case "dranorel.photos.dedup.prepareUser":
                    return Json(call, new { user = new { status = "ready" }, stat = "ok" });

                case "dranorel.photos.dedup.getChecksums":
                    var from = long.Parse(Value("date_promote_start") ?? "0");
                    var perPage = Math.Max(1, int.Parse(Value("per_page") ?? "100"));
                    var page = Math.Max(1, int.Parse(Value("page") ?? "1"));
                    var newer = _photos.Where(p => p.DatePromote > from && p.FullFileSample != null).OrderBy(p => p.DatePromote).ToList();
                    return Json(call, new
                    {
                        photos = new
                        {
                            pages = Math.Max(1, (newer.Count + perPage - 1) / perPage),
                            max_date_promote = newer.Select(p => p.DatePromote).DefaultIfEmpty(from).Max().ToString(),
                            photo = newer.Skip((page - 1) * perPage).Take(perPage)
                                .Select(p => new { id = p.Id, full_file_sample = p.FullFileSample, raw_data_sample = p.RawDataSample }).ToList()
                        },
                        stat = "ok"
                    });

                case "dranorel.photos.upload.checkTickets":
                    var tickets = (Value("tickets") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(ticket =>
                        _tickets.TryGetValue(ticket, out var photoId)
                            ? (object)new { id = ticket, complete = 1, photoid = photoId }
                            : new { id = ticket, complete = 2, permanent_failure = true, message = "Unknown ticket" });
                    return Json(call, new { uploader = new { ticket = tickets.ToList() }, stat = "ok" });

                case "dranorel.photosets.getList":
                    return Json(call, new
                    {
                        photosets = new { photoset = _albums.Select(a => new { id = a.Id, title = new { _content = a.Title } }).ToList() },
                        stat = "ok"
                    });

                case "dranorel.photosets.getPhotos":
                    var listed = _albums.FirstOrDefault(a => a.Id == Value("photoset_id"));
                    if (listed == null)
                        return Fail(call, json, 1, "Photoset not found");
                    const int photosPerPage = 500;
                    var photosPage = Math.Max(1, int.Parse(Value("page") ?? "1"));
                    return Json(call, new
                    {
                        photoset = new
                        {
                            id = listed.Id,
                            photo = listed.Photos.Skip((photosPage - 1) * photosPerPage).Take(photosPerPage).Select(id => new { id = id.ToString() }).ToList(),
                            pages = Math.Max(1, (listed.Photos.Count + photosPerPage - 1) / photosPerPage)
                        },
                        stat = "ok"
                    });

                case "dranorel.photosets.find":
                    var found = _albums.Where(a => a.Title == Value("set_name")).ToList();
                    if (found.Count == 0 && (Value("create_if_not_exists") == "true" || Value("create_if_not_exists") == "1"))
                        found.Add(NewAlbum(Value("set_name")));
                    return Xml(call, found.Select(a => new XElement("set_ids", new XAttribute("id", a.Id))));

                default:
                    return Fail(call, json, 112, "Method \"" + method + "\" not found");
            }
        }

        private Album NewAlbum(string title)
        {
            var album = new Album { Id = "72157" + NewId(), Title = title };
            _albums.Add(album);
            return album;
        }

        #endregion

        #region Upload

        /// <summary>
        /// The samples the client computes for the same bytes, with the client's own Hasher.
        /// </summary>
        private void Checksums(StoredPhoto photo, byte[] bytes, string fileName)
        {
            try
            {
                var whole = new UploadrFile { FullPath = fileName };
                _hasher.CalculateChecksum(whole, new MemoryStream(bytes));
                photo.FullFileSample = whole.SampleHash?.ToString();

                var sample = new UploadrFile { FullPath = fileName };
                if (StringPathHelpers.IsJPEG(Path.GetExtension(fileName)))
                    _hasher.CalculateChecksumJPEG(sample, new MemoryStream(bytes));
                else
                    _hasher.CalculateChecksum(sample, new MemoryStream(bytes));
                photo.RawDataSample = sample.SampleHash?.ToString();
            }
            catch (Exception)
            {
                // A photo the hasher cannot read has no checksums.
            }
        }

        public async Task Upload(HttpContext context)
        {
            var form = await context.Request.ReadFormAsync();
            var file = form.Files.GetFile("photo");
            Token token;
            lock (_gate)
                _accessTokens.TryGetValue(form["oauth_token"].ToString(), out token);

            var parameters = form.Where(f => f.Key != "oauth_signature")
                .Select(f => new KeyValuePair<string, string>(f.Key, Escape(f.Value))).OrderBy(p => p.Key);
            if (token == null || file == null
                || form["oauth_signature"] != Signature("POST", Address(context), parameters, _consumerSecret + "&" + token.Secret))
            {
                await context.Response.WriteAsync(Fail("upload", false, 96, "Invalid signature"));
                return;
            }

            var bytes = new byte[file.Length];
            using (var stream = new MemoryStream(bytes))
                await file.CopyToAsync(stream);
            var photo = new StoredPhoto { Size = bytes.Length };
            Checksums(photo, bytes, file.FileName);

            string answer;
            lock (_gate)
                answer = Store(photo, form["dedup_check"] == "1", form["set_ids"].ToString(), "upload " + file.FileName);
            await context.Response.WriteAsync(answer);
        }

        /// <summary>
        /// Keeps the photo, puts it in the albums named and gives its ticket; a photo already held
        /// is refused as a duplicate when the client asks for the check, and one past the quota
        /// as over the upload limit.
        /// </summary>
        private string Store(StoredPhoto photo, bool dedupCheck, string setIds, string call)
        {
            if (dedupCheck && photo.RawDataSample != null && _photos.Any(p => p.RawDataSample == photo.RawDataSample))
                return Fail(call, false, 9, "Duplicate photo");
            if (_photos.Sum(p => p.Size) + photo.Size > _quota)
                return Fail(call, false, 7, "Upload limit reached");

            photo.Id = long.Parse(NewId());
            photo.DatePromote = photo.Id;
            _photos.Add(photo);
            foreach (var setId in setIds.Split(',', StringSplitOptions.RemoveEmptyEntries))
                _albums.FirstOrDefault(a => a.Id == setId)?.Photos.Add(photo.Id);
            var ticket = NewId() + "-" + photo.Id;
            _tickets[ticket] = photo.Id;
            return Xml(call, new XElement("ticketid", ticket));
        }

        #endregion
    }
}
