/*
 * Reports scan progress: a settable running total, and a list of strings that the constructor
 * creates empty for callers to fill.
 */
namespace PeltaRio.Core.Events
{
    using System;
    using System.Collections.Generic;
    
    
    public class FilesScannedEventArgs : EventArgs
    {
        public FilesScannedEventArgs()
        {
            LastFilesScanned = new List<string>();
        }
        
        public int TotalFilesScanned
        {
            get; set;

        }

        public List<string> LastFilesScanned
        {
            get; private set;

        }
    }
}
