using System.Threading.Tasks;

namespace PeltaRio.Core.Misc
{
    /// <summary>
    /// Interface that handles refreshing photos via their checksums, backing up their database, and updates our watchdog value.
    /// </summary>
    public interface IScheduledOperations
    {
        /// <summary>
        /// Timer function to make a backup of the database to our Backups folder.
        /// </summary>
        /// <returns></returns>
        Task BackupDatabaseAsync();

        /// <summary>
        /// Method for refreshing all checksums for all uploaded photos.
        /// </summary>
        /// <returns></returns>
        Task RefreshPhotoSignaturesAsync();

        /// <summary>
        /// Updates the watch dog value.
        /// </summary>
        /// <returns></returns>
        Task WPFClientWatchDog();
    }
}
