using System;
using PeltaRio.Core.Models;

namespace PeltaRio.Core.Files
{
    /// <summary>
    /// Interface for handling drive additions and deletions.
    /// </summary>
    public interface IDriveDetection
    {
        /// <summary>
        /// Event that gets fired when drives are added or removed.
        /// </summary>
        event EventHandler<DriveChangedEventArgs> DrivesChanged;

        /// <summary>
        /// Initializes the class.  Not meant to be called from concrete classes.
        /// </summary>
        void Init();

        /// <summary>
        /// Start drive detection.
        /// </summary>
        void Start();

        /// <summary>
        /// Stop drive detection.
        /// </summary>
        void Stop();

        /// <summary>
        /// Resume drive detection.
        /// </summary>
        void Resume();

        /// <summary>
        /// Pause drive detection.
        /// </summary>
        void Pause();
    }
}
