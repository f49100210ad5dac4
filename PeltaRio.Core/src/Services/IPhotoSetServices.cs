using System.Collections.Generic;
using System.Threading.Tasks;
using PeltaRio.Core.Models;
using PeltaRio.Core.Models.PhotoSets;

namespace PeltaRio.Core.Services
{
    /// <summary>
    /// Interface to handle Dranorel albums.
    /// </summary>
    public interface IPhotoSetServices
    {
        /// <summary>
        /// Synchronously gets all albums within Dranorel.
        /// </summary>
        Task<bool> SyncAlbums();

        /// <summary>
        /// Returns a list of all Dranorel albums for the current user.
        /// </summary>
        /// <returns>List of all dranorel albums.</returns>
        Task<List<Photoset>> GetAllAlbums();

        /// <summary>
        /// Creates a Dranorel album with the passed in title and photo.
        /// </summary>
        /// <param name="title">Album Title</param>
        /// <param name="primaryFile">File to use for photo (not uplaoded)</param>
        /// <returns></returns>
        Task<DranorelAlbum> CreateAlbum(string title, UploadrFile primaryFile, string description);

        /// <summary>
        /// Adds a file to a specific Dranorel album.
        /// </summary>
        /// <param name="title">title to use for the Dranorel photo.</param>
        /// <param name="photoSetId">Dranorel photo set id to add the photo to.</param>
        /// <param name="file">Photo to add</param>
        /// <returns>True if success, false otherwise.</returns>
        Task<bool> AddPhotoAsync(string title, string photoSetId, UploadrFile file);

        /// <summary>
        /// Checks if a Dranorel album exists.
        /// </summary>
        /// <param name="title">Title to check</param>
        /// <returns>List of matching results.</returns>
        Task<List<string>> ExistsAsync(string title, string description);

        /// <summary>
        /// Creates a Dranorel Album
        /// </summary>
        /// <param name="title">Album title</param>
        /// <param name="description">Album Description</param>
        Task<DranorelAlbum> CreateAsync(string title, string description);

        /// <summary>
        /// Gets one page of the photos in an album. Page is passed straight through, so callers
        /// must step it themselves until the response runs out of photos.
        /// </summary>
        Task<Models.PhotoSets.GetListResponse.PhotSetPhotosListResponse> GetPhotoListForSetAsync(string photosetId, int page);
    }
}
