/*
 * Pairs a Galleries value with the stat status string.
 */
namespace PeltaRio.Core.Models.Galleries
{
    public class GalleryResponse
    {
        public Galleries galleries { get; set; }
        public string stat { get; set; }
    }
}
