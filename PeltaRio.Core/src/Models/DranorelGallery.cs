/*
 * Holds a gallery id and title as plain strings.
 */
namespace PeltaRio.Core.Models
{
    public class DranorelGallery
    {
        public string DranorelGalleryId { get; set; }
        public string Title { get; set; }
    }
}
