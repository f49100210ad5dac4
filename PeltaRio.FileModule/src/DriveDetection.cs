/*
 * Keeps a snapshot of the machine's disks and raises DrivesChanged with Added or Removed when WMI
 * reports a volume arrival or a USB hub removal. The constructor loads the first snapshot, and
 * Init creates and starts the two watchers. Each event handler loads a fresh DiskCollection,
 * compares it by drive Name with the stored snapshot, raises an event for each difference, and
 * then replaces the snapshot. Start and Stop only reach watchers that Init managed to create.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using PeltaRio.Core;
using PeltaRio.Core.Files;
using PeltaRio.Core.Models;
using PeltaRio.Core.Services;
using DiskCollection = PeltaRio.Core.Models.DiskCollection;
using System.Management;

namespace PeltaRio.FileModule
{
    public class DriveDetection : IDriveDetection
    {
        private ILogger _logger;
        /// <summary>
        /// While true, the handlers still refresh the snapshot but raise no DrivesChanged events.
        /// </summary>
        private bool _isPaused;
        /// <summary>
        /// Last loaded disk list; each handler diffs a new load against it.
        /// </summary>
        private DiskCollection _drives;

        public event EventHandler<DriveChangedEventArgs> DrivesChanged;
        private ManagementEventWatcher _removeWatcher;
        private ManagementEventWatcher _addWatcher;

        public DriveDetection(ILogger logger)
        {
            _logger = logger;
            _drives =  new DiskCollection();
            // A failed first load is logged, but construction still completes with this collection
            // in place.
            if (!_drives.Load())
            {
                _logger.AddExceptionAsync("RefreshDriveInformation", new Exception("Unknown Error"), "");
            }
            
        }

        public void Init()
        {
            try
            {
                // Each watcher is set up in its own try block, so a failure creating one still
                // lets the other start.
                _addWatcher = new ManagementEventWatcher();
                // EventType 2 selects volume arrival events.
                var query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2");

                _addWatcher.EventArrived += watcher_EventArrived;
                _addWatcher.Query = query;
                _addWatcher.Start();
            }
            catch (Exception ex)
            {
                ReportingTriggers.AppHandledException(ex);
            }
            try
            {
                // WITHIN 2 makes WMI poll every two seconds, and only deletions of Win32_USBHub
                // instances trigger a removal rescan.
                var removequery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
                _removeWatcher = new ManagementEventWatcher(removequery);

                _removeWatcher.EventArrived += removeWatcher_EventArrived;
                _removeWatcher.Start();
            }
            catch (Exception ex)
            {
                ReportingTriggers.AppHandledException(ex);
            }
            
        }

        /// <summary>
        /// Starts again the watchers that Stop stopped.
        /// </summary>
        public void Start()
        {
            // The null checks make this do nothing for a watcher that Init never created.
            _addWatcher?.Start();
            _removeWatcher?.Start();
        }

        public void Stop()
        {
            _addWatcher?.Stop();
            _removeWatcher?.Stop();
        }

        public void Pause() { }
        public void Resume() { }


        // Both handlers run one at a time, so one event's snapshot is not lost to the other's.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void removeWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            // Rebuilds the snapshot if it is missing; when that load fails there is nothing to
            // compare against, so the event is dropped.
            if (_drives == null)
            {
                _drives = new DiskCollection();
                if (!_drives.Load())
                {
                    _logger.AddExceptionAsync("watcher_EventArrived", new Exception("Unknown Error"), "");
                    return;
                }
            }

            var newDrives = new DiskCollection();
            if (!newDrives.Load())
            {
                // On a failed load the old snapshot stays, so the next event still diffs against
                // the last good list.
                _logger.AddExceptionAsync("RefreshDriveInformation", new Exception("Unknown Error"), "");
            }
            else
            {
                // find drives not in the new list
                foreach (var drive in _drives.Values)
                {
                    // Drives match by Name only: with old {C:, E:} and new {C:}, one Removed event
                    // is raised for E:, carrying the serial from the old snapshot.
                    if (!newDrives.Where(drv => drv.Value.Name == drive.Name).Any() && DrivesChanged != null && !_isPaused)
                    {
                        DrivesChanged(this, new DriveChangedEventArgs()
                        {
                            DriveSerialNumber = drive.Volumeserialnumber,
                            DriveAction = DriveChangedEventArgs.DriveActions.Removed,
                            DriveName = drive.Name
                        });
                    }
                }
                // The snapshot is replaced only by a fresh load that worked.
                _drives = newDrives;
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            if (_drives == null)
            {
                _drives = new DiskCollection();
                if (!_drives.Load())
                {
                    _logger.AddExceptionAsync("watcher_EventArrived", new Exception("Unknown Error"), "");
                    return;
                }
            }

            var newDrives = new DiskCollection();
            if (!newDrives.Load())
            {
                _logger.AddExceptionAsync("RefreshDriveInformation", new Exception("Unknown Error"), "");
            }
            else
            {
                foreach (var drive in newDrives.Values)
                {
                    // With old {C:} and new {C:, F:}, one Added event is raised for F:, and its
                    // serial comes from the new load.
                    if (!_drives.Where(drv => drv.Value.Name == drive.Name).Any() &&DrivesChanged != null && !_isPaused)
                    {
                        DrivesChanged(this, new DriveChangedEventArgs()
                        {
                            DriveSerialNumber = drive.Volumeserialnumber,
                            DriveAction = DriveChangedEventArgs.DriveActions.Added,
                            DriveName = drive.Name
                        });
                    }
                }
                // The snapshot is replaced even while paused, so drives added during a pause are
                // not reported later.
                _drives = newDrives;
            }
        }
    }
}
