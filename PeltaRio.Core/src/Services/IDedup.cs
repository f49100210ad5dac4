using System.Threading.Tasks;

namespace PeltaRio.Core.Services
{
    /// <summary>
    /// Interface that handles the refreshing of photos to determine if they exist in Dranorel still, and the user can prep their account for de-duping activities.
    /// </summary>
    public interface IDedup
    {
        /// <summary>
        /// Updates and checks the checksums associated with all uploaded photos.
        /// </summary>
        /// <param name="clearAndResync">Clears and resynchronizes all checksums.</param>
        /// <returns>A Task.</returns>
        Task<bool> UpdateChecksumsAsync(bool clearAndResync = false);

        /// <summary>
        /// Preps the user account for de-duping activity by ensuring all checksums are generated for all uploaded photos.
        /// </summary>
        /// <returns>A Task.</returns>
        Task<bool> PrepUserAsync();
    }
}
