namespace PeltaRio.Core.Models.PhotoSets.GetListResponse
{
    /// <summary>
    /// A photo listed in an album; names follow the service's JSON.
    /// </summary>
    public class Photo
    {
        public string id { get; set; }
    }
}
