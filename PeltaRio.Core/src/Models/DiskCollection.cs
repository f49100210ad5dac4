/*
 * Maps upper-cased drive names to drive details read through WMI. Load clears the map and fills it
 * from Win32_LogicalDisk, then from Win32_MappedLogicalDisk; a mapped name that is already present
 * only has its entry marked Shared. The static Shutdown sets a flag under the same lock that Load
 * holds. Once Shutdown returns, every later Load on any instance returns false without touching
 * its map, and a Shutdown that arrives during a Load waits for it to finish. DriveChangedEventArgs
 * carries a drive's serial number, name and an add or remove action.
 */
using System.Collections.Generic;
using System.Management;
using System;

namespace PeltaRio.Core.Models
{
    public class DiskCollection : Dictionary<string, DiskCollection.LogicalDriveInfo>
    {       
        private static Object _shutdownLock = new object();
        private static bool _isShutdown = false;
        public bool Load()
        {
            try
            {
                lock (_shutdownLock)
                {
                    if (_isShutdown)
                    {
                        return false;
                    }

                    // Clearing comes before the queries, so a query that throws leaves the map
                    // empty or partly filled while Load returns false.
                    Clear();

                    using (var admSearcher =
                        new ManagementObjectSearcher(
                        "Select * from Win32_LogicalDisk"))
                    {
                        using (ManagementObjectCollection driveCollection = admSearcher.Get())
                        {

                            foreach (ManagementObject driveObj in driveCollection)
                            {
                                var drive = new LogicalDriveInfo(driveObj, false);

                                // Entries without a name get "?" from the constructor and are
                                // dropped here. When a name repeats, the first entry stays.
                                if (
                                    !string.IsNullOrEmpty(drive.Name) &&
                                    drive.Name != "?" &&
                                    !this.ContainsKey(drive.Name))
                                {
                                    this.Add(drive.Name, drive);
                                }

                                // The constructor has already copied what it needs into fields, so
                                // each WMI object can be released here.
                                driveObj.Dispose();

                            }
                        }
                    }

                    using (var admSearcher =
                        new ManagementObjectSearcher(
                        "Select * from Win32_MappedLogicalDisk"))
                    {
                        using (ManagementObjectCollection driveCollection = admSearcher.Get())
                        {

                            foreach (ManagementObject driveObj in driveCollection)
                            {
                                var drive = new LogicalDriveInfo(driveObj, true);

                                if (!string.IsNullOrEmpty(drive.Name) &&
                                    drive.Name != "?")
                                {
                                    // A mapped drive that also came back as a logical disk keeps
                                    // its first entry and only gains Shared. A new mapped drive is
                                    // added with Shared already true.
                                    if (this.ContainsKey(drive.Name))
                                    {
                                        this[drive.Name].Shared = true;
                                    }
                                    else
                                    {
                                        this.Add(drive.Name, drive);
                                    }


                                }

                                driveObj.Dispose();

                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception from either query, including one raised while creating a searcher,
                // ends Load with false.
                return false;
            }

            return true;


        }

        public static void Shutdown()
        {
            lock (_shutdownLock)
            {
                _isShutdown = true;
            }
        }
        public class LogicalDriveInfo
        {
            public string Name;
            public string Volumeserialnumber;
            public long Size;
            public bool Shared;
            public string Description;

            /// <summary>
            /// Missing properties fall back to "?" or 0, but an exception part way through stops
            /// the remaining reads. For example, if Int64.Parse rejects the size text,
            /// Volumeserialnumber and Description stay null rather than "?". Shared is set in
            /// finally, so it holds the argument either way.
            /// </summary>
            internal LogicalDriveInfo(ManagementObject mo, bool shared)
            {
                try
                {


                    // device name

                    if (mo["Name"] != null)
                    {
                        // Upper-casing makes "c:" and "C:" the same key.
                        Name = mo["Name"].ToString().ToUpper();
                    }
                    else
                    {
                        Name = "?";
                    }

                    // size
                    if (mo["size"] != null)
                    {
                        string NumberString = mo["Size"].ToString();
                        // Empty size text leaves Size at its default of 0.
                        if (NumberString.Length > 0)
                        {
                            Size = Int64.Parse(NumberString);
                        }
                    }
                    else
                    {
                        Size = 0L;
                    }
                    // device serial number
                    if (mo["Volumeserialnumber"] != null)
                    {
                        Volumeserialnumber = mo["Volumeserialnumber"].ToString();
                    }
                    else
                    {
                        Volumeserialnumber = "?";
                    }
                    if (mo["Description"] != null)
                    {
                        Description = mo["Description"].ToString();
                    }
                    else
                    {
                        Description = "?";
                    }
                }
                catch (Exception)
                {

                    //do nothing
                }
                finally
                {
                    Shared = shared;
                }

            }
        }
    }

    public class DriveChangedEventArgs : EventArgs
    {
        public string DriveSerialNumber { get; set; }
        public string DriveName { get; set; }
        public DriveActions DriveAction { get; set; }

        public enum DriveActions
        {
            Add, Remove,
            /// <summary>
            /// Added and Removed share the values of Add and Remove.
            /// </summary>
            Added = Add, Removed = Remove
        }
    }
}
