    /*
     * Property bag for one folder scan: per-type counts, the folder path, and whether the scan was
     * Full or Refresh. Unlike its neighbours, it does not derive from EventArgs.
     */
    namespace PeltaRio.Core.Events
    {
        
        public class FolderScanEventArgs
        {
            public XXScanTypes ScanType { get; set; }
            public int FileCount { get; set; }
            public int PictureCount { get; set; }
            public int ChangedCount { get; set; }
            public int VideoCount { get; set; }
            
            public string FullPath { get; set; }
          
            
            public enum XXScanTypes
            {
                Full,Refresh
            }

          }
    }
