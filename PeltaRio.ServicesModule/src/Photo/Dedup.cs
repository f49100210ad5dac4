/*
 * Pulls photo checksums from the remote service page by page and stores them in the local
 * repository as server-sourced file records. UpdateChecksumsAsync resumes from the
 * "checksums_last_pulled" setting, unless a full resync clears the synced checksums and starts
 * from zero. After each page it stores the records, saves that page's max_date_promote as the new
 * watermark and raises HashDownloaded. When paging finishes or a page comes back null, it
 * refreshes the scan cache. PrepUserAsync makes a single prepareUser call and reports whether it
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PeltaRio.Core.Models;
using PeltaRio.Core.Models.CheckSums;
using PeltaRio.Core.Services;
using PeltaRio.Core.Storage;

namespace PeltaRio.ServicesModule.Photo
{
    public class Dedup : ServiceBase, IDedup
    {
        /// <summary>
        /// Page size sent as per_page on each getChecksums request.
        /// </summary>
        private const int DUP_PAGE_SIZE = 1000;
        private IRepository _repo;
        private ILogger _logger;
        public class User
        {
            public string status { get; set; }
        }

        /// <summary>
        /// Response of prepareUser; only stat is checked, and it must equal "ok".
        /// </summary>
        public class DedupResponse
        {
            public User user { get; set; }
            public string stat { get; set; }
        }

        /// <summary>
        /// The argument is the running count of photos processed across all pages so far, not the
        /// count for the page just stored.
        /// </summary>
        public event EventHandler<int> HashDownloaded;

        public Dedup(IRepository repo, ISettings settings, ILogger logger) : base(settings,logger)
        {
            _repo = repo;
            _logger = logger;
        }

        /// <summary>
        /// Asks for one page of checksums promoted after datePromoteStart; every parameter is sent
        /// as a string.
        /// </summary>
        private async Task<GetChecksumsResponse> GetChecksumsAsync(int page, int pageSize, ulong datePromoteStart)
        {
            return await CallRestServiceAsync<GetChecksumsResponse>("dranorel.photos.dedup.getChecksums",
                new KeyValuePair<string, string>("page", page.ToString()),
                new KeyValuePair<string, string>("per_page", pageSize.ToString()),
                new KeyValuePair<string, string>("date_promote_start", datePromoteStart.ToString()));
        }

        public async Task<bool> PrepUserAsync()
        {
            var result = await CallRestServiceAsync<DedupResponse>("dranorel.photos.dedup.prepareUser");
            // A null result or any stat other than "ok" gives false.
            return result != null && result.stat == "ok";
        }

        public async Task<bool> UpdateChecksumsAsync(bool clearAndResync = false)
        {
            // A resync removes the synced checksums and leaves from at 0, so every page is fetched
            // again.
            if (clearAndResync)
            {
                await _repo.ClearChecksumsFromDranorel();
            }

            ulong from = 0;
            if (!clearAndResync)
                from = Convert.ToUInt64(await _repo.GetSettingAsync("checksums_last_pulled", "0"));

            int counter = 0;
            // Starting at 1 makes the loop fetch page 1; the server's pages count then replaces
            // it.
            var totalPages = 1;
            var pageNumber = 1;
                        
            while (pageNumber <= totalPages)
            {
                // pageNumber is post-incremented, so the page just requested is pageNumber - 1, as
                // the catch block logs.
                var checksums = await GetChecksumsAsync(pageNumber++, DUP_PAGE_SIZE, from);
                // A null page ends paging, yet the cache is still refreshed and true returned.
                if (checksums == null)
                    break;
                try
                {
                    // If the newest promote date equals the watermark, nothing is new; this
                    // returns true and skips RefreshScanCache.
                    if (from.ToString() == checksums.photos.max_date_promote)
                        return true;

                    totalPages = checksums.photos.pages;
                    List<UploadrFile> list = new List<UploadrFile>();
                    foreach (var photo in checksums.photos.photo)
                    {
                       // A photo with a raw data sample yields two records, one per hash;
                       // otherwise only the full-file record is added, whose sample hash repeats
                       // the full hash.
                       if (!String.IsNullOrEmpty(photo.raw_data_sample))
                        {
                           list.Add(new UploadrFile
                           {
                               DranorelPhotoId = photo.id,
                                FullHash = new Guid(photo.full_file_sample),
                                SampleHash = new Guid(photo.raw_data_sample),
                                CreateDate = DateTime.Now,
                                Status = "FromServer",
                                ModDate = DateTime.Now,
                                FromServer = -1
                           });
                        }
                        list.Add(new UploadrFile
                        {
                            DranorelPhotoId = photo.id,
                            FullHash = new Guid(photo.full_file_sample),
                            SampleHash = new Guid(photo.full_file_sample),
                            CreateDate = DateTime.Now,
                            Status = "FromServer",
                            ModDate = DateTime.Now,
                            FromServer = -1
                        });
                        // Counts photos, not records: a page of 3 photos, 2 with raw samples, adds
                        // 5 records but raises counter by 3.
                        counter++;
                    }

                    await _repo.AddFilesAsync(list);

                    // The watermark is written only after the page's records are added.
                    await
                        _repo.PutSettingAsync("checksums_last_pulled",
                            checksums.photos.max_date_promote);
                    if (HashDownloaded != null) HashDownloaded(this, counter);
                    
                }
                catch (Exception ex)
                {
                    // Any failure, such as a sample that is not a valid Guid, stops paging; pages
                    // already stored and their watermark remain.
                    _logger.AddException("UpdateChecksumsAsync", ex,
                        $"Processed Page {pageNumber - 1} out of {totalPages} Pages.");
                    return false;
                }
            }

            await _repo.RefreshScanCache();
            return true;
        }

    }
}
