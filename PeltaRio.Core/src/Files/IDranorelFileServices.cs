using System.Threading.Tasks;
using PeltaRio.Core.Models;
using PeltaRio.Core.Services;

namespace PeltaRio.Core.Files
{
    /// <summary>
    /// Interface that handles all the different activities that are used on files.
    /// </summary>
    public interface IDranorelFileServices
    {
        /// <summary>
        /// Gets and sets the ScanTree associated with the instance of the class.
        /// </summary>
        IScanTree ScanTree { get; set; }

        /// <summary>
        /// Initiates a scan of the file system.
        /// </summary>
        /// <param name="treeFolder">If null, will use all top level folders.  If a top level folder, will use the sub directories of the folder.</param>
        /// <param name="action">Action object to store scan information</param>
        /// <returns>A task.</returns>
        Task Scan(TreeFolder treeFolder, INotificationAction action);

        /// <summary>
        /// Cancels the current scan.
        /// </summary>
        void CancelScan();

        /// <summary>
        /// Resets the cancel scan property, so new scans can be executed.
        /// </summary>
        void ResetCancelScan();

        /// <summary>
        /// Scans any files that were detected via the file watcher.
        /// </summary>
        /// <returns>A Task.</returns>
        Task<int> ProcessScanQueue(IScanTree scanTree);

        /// <summary>
        /// Refreshes the drive information.  Should be called after drive changes occur.
        /// </summary>
        void RefreshDriveInformation();

        /// <summary>
        /// Gets the serial number for the drive that the passed in path is on.
        /// </summary>
        /// <param name="path">Path to search</param>
        /// <returns>Serial number for the matching drive, "HDD" otherwise or if an error occurs.</returns>
        Task<string> GetDriveSerialNumber(string path);

        /// <summary>
        /// Cancels the scan for a specific drive.
        /// </summary>
        /// <param name="topLevelFolderId">Id of the top level folder to stop scanning.</param>
        void CancelScan(long topLevelFolderId);
    }
}
