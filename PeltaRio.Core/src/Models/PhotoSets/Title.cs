/*
 * Photoset response shapes: Title and Description wrap text in _content, and PhotosetReponse pairs
 * a Photosets value with stat.
 */
namespace PeltaRio.Core.Models.PhotoSets
{
    public class Title
    {
        public string _content { get; set; }
    }

    public class Description
    {
        public string _content { get; set; }
    }

    public class PhotosetReponse
    {
        public Photosets photosets { get; set; }
        public string stat { get; set; }
    }



  
}
