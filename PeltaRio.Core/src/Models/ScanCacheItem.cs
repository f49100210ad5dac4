/*
 * Records a path, its drive serial number, a Guid checksum and a status string.
 */
namespace PeltaRio.Core.Models
{
    using System;
    
    
    public class ScanCacheItem
    {
        public string FullPath { get; set; }
        public string DriveSerialNumber { get; set; }
        public Guid Checksum { get; set; }
        public string Status { get; set; }
    }
}
