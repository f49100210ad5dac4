using System.Collections.Generic;

namespace PeltaRio.Core.Models.PhotoSets
{
    /// <summary>
    /// One album. The list call fills id and title; the photos call fills id, photo and pages.
    /// </summary>
    public class Photoset
    {
        public string id { get; set; }
        public Title title { get; set; }
        public List<GetListResponse.Photo> photo { get; set; }
        public int pages { get; set; }
    }

    public class Photosets
    {
        public List<Photoset> photoset { get; set; }
    }
}
