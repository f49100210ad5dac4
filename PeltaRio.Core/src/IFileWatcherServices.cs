using System;
using PeltaRio.Core.Models;

namespace PeltaRio.Core
{
    /// <summary>
    /// Interface for all the services that monitor the folders for files changes.
    /// </summary>
    public interface IFileWatcherServices : IDisposable
    {
        /// <summary>
        /// Indicates the scan queue count has changed.
        /// </summary>
        event EventHandler<int> ScanQueueUpdated;

        /// <summary>
        /// Indicates that a file was deleted from a folder being monitored.
        /// </summary>
        event EventHandler<int> FilesRemoved;

        /// <summary>
        /// Call this to start watching a top level folder.
        /// </summary>
        /// <param name="path"></param>
        void StartWatching(TopLevelFolder path);

        /// <summary>
        /// Stop monitoring a top level folder.
        /// </summary>
        /// <param name="path"></param>
        void StopWatching(TopLevelFolder path);

        /// <summary>
        /// Resumes the monitoring of all folder.
        /// </summary>
        void Resume();

        /// <summary>
        /// Pauses the monitoring of all folders.
        /// </summary>
        void Pause();

        /// <summary>
        /// Stops the monitoring of all folders.
        /// </summary>
        void Stop();
    }
}
