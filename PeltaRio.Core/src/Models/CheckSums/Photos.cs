using System.Collections.Generic;

namespace PeltaRio.Core.Models.CheckSums
{
    /// <summary>
    /// One page of checksums; max_date_promote is the watermark for the next pull.
    /// </summary>
    public class Photos
    {
        public int pages { get; set; }
        public string max_date_promote { get; set; }
        public List<Photo> photo { get; set; }
    }
}
