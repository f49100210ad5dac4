using System;

namespace PeltaRio.Core.Services
{
    /// <summary>
    /// Kinds of scan a notification action can report; the value is fixed when the action begins
    /// and never changes after.
    /// </summary>
    public enum ScanType
    {
        InitialScan,
        BackgroundScan,
        FileWatcher,
        DriveAdded,
        UserAddedNewFolder,
        UserRemovedIgnoredFolder,

        /// <summary>
        /// Other names the callers use for the kinds above.
        /// </summary>
        Incremental = FileWatcher,
        PreferencesFolder = UserAddedNewFolder,
        PreferencesIncludeFolder = UserRemovedIgnoredFolder
    }

    /// <summary>
    /// Interface for managing notifications that take place.
    /// </summary>
    public interface INotificationManager
    {
        /// <summary>
        /// Notification 
        /// </summary>
        event EventHandler<string> SendNotification;

        /// <summary>
        /// Event when status message is updated
        /// </summary>
        event EventHandler<string> StatusMessageUpdated;

        /// <summary>
        /// Starts tracking a scan of the given type. The max file id marks where the scan began, so
        /// later counts can cover only files added after it.
        /// </summary>
        INotificationAction Begin(ScanType scanType, int maxFileId);

        /// <summary>
        /// Called when an action is completed.
        /// </summary>
        /// <param name="action">Action to indicate its completed</param>
        void ActionCompleted(INotificationAction action);
    }

    /// <summary>
    /// Interface for an action.
    /// </summary>
    public interface INotificationAction : IDisposable
    {
        /// <summary>
        /// The type of scan being executed.
        /// </summary>
        ScanType ScanType { get; }

        /// <summary>
        /// Number of found items.
        /// </summary>
        int FoundCount { get; set; }
    }
}
