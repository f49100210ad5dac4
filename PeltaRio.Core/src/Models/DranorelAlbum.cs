/*
 * Holds an album's photoset id and title as plain strings.
 */
namespace PeltaRio.Core.Models
{
    public class DranorelAlbum
    {
        public string DranorelPhotosetId { get; set; }        
        public string Title { get; set; }
     }
}
