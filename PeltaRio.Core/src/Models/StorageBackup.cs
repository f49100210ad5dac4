/*
 * Holds one backup record: its date stamp, path and status.
 */
using System;

namespace PeltaRio.Core.Models
{

    public class StorageBackup
    {

        public DateTime DateStamp { get; set; }
        public string Path { get; set; }
        public string Status { get; set; }
    }
}
