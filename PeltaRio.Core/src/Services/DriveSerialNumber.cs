using PeltaRio.Core.Models;
using System;
using System.Management;
namespace PeltaRio.Core.Services
{
    /// <summary>
    /// Gets the serial number of the drive passed in as a parameter.
    /// </summary>
    public class DriveSerialNumber
    {
        private static DriveSerialNumber _instance = new DriveSerialNumber();
        private object _diskCollectionCreationLock = new object();
        private DiskCollection _diskCollection;        

        private DriveSerialNumber()
        {
        }

        /// <summary>
        /// Clearing forces the next lookup to reload drives, e.g. after a memory card is inserted.
        /// </summary>
        public void InvalidateCache()
        {
            _diskCollection = null;
        }

        public static DriveSerialNumber Instance
        {
            get { return _instance; }            
        }

        /// <summary>
        /// Gets the serial number of the drive passed in as a parameter.
        /// </summary>
        /// <param name="folderPath">The path whose drive serial number is wanted</param>
        /// <returns>The serial number of the drive passed in as a parameter</returns>
        public string GetSerialNumber(string folderPath)
        {
            // Since we are repeatedly going through all the drives just get the serial number of the drive.
            DiskCollection diskCollection;
            lock (_diskCollectionCreationLock)
            {
                // The collection is built and loaded at most once per cache lifetime, under the
                // lock, so concurrent callers never load it twice. It is read through the local
                // copy taken here, which InvalidateCache cannot clear.
                if (_diskCollection == null)
                {
                    _diskCollection = new DiskCollection();
                    _diskCollection.Load();
                }
                diskCollection = _diskCollection;
            }

            //Since its per drive, just take the volume letter
            var drive = System.IO.Path.GetPathRoot(folderPath)?.TrimEnd('\\').ToUpper();

            // Null is returned only when the path has no root or is empty.
            if (String.IsNullOrEmpty(drive))
            {
                return null;
            }

            // An unknown drive returns the drive text itself, so callers get a non-null key even
            // without a serial.
            if (!diskCollection.ContainsKey(drive))
                return drive;

            return diskCollection[drive].Volumeserialnumber;
        }
    }
}
