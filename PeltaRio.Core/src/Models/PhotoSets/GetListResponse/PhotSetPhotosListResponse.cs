/*
 * Holds a photoset and stat, plus an integer code and a message string.
 */
namespace PeltaRio.Core.Models.PhotoSets.GetListResponse
{
    public class PhotSetPhotosListResponse
    {
        public Photoset photoset { get; set; }
        public string stat { get; set; }
        public int code { get; set; }
        public string message { get; set; }
    }

}
