using System.Collections.Generic;
using System.Threading.Tasks;
using PeltaRio.Core.Models;
using PeltaRio.Core.Models.Galleries;

namespace PeltaRio.Core.Services
{
    /// <summary>
    /// Interface for handling Gallery functionality from Dranorel.
    /// </summary>
    public interface IGalleryServices
    {
        /// <summary>
        /// Synchronizes all galleries with Dranorel.
        /// </summary>
        /// <returns>A Task.</returns>
        Task SyncGalleries();

        /// <summary>
        /// Gets a list of all galleries from Dranorel
        /// </summary>
        /// <returns>A list of all galleries from Dranorel.</returns>
        Task<List<Gallery>> GetAllGaleries();

        /// <summary>
        /// Creates a new Dranorel gallery.
        /// </summary>
        /// <param name="title">Gallery title</param>
        /// <param name="description">Gallery description</param>
        /// <returns>Newly Dranorel gallery.</returns>
        Task<DranorelGallery> CreateGallery(string title, string description);

        /// <summary>
        /// Adds a photo to a specific Dranorel Gallery.
        /// </summary>
        /// <param name="gallery">Gallery</param>
        /// <param name="file">File to add.</param>
        /// <returns>A Task.</returns>
        Task AddPhoto(DranorelGallery gallery, UploadrFile file);
    }
}
