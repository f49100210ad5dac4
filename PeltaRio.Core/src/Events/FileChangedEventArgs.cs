    /*
     * Event data for one file change: Create sets the UploadrFile and whether it was added, and
     * the private constructor and setters keep both fixed afterwards.
     */
    using PeltaRio.Core.Models;
    using System;
    
    namespace PeltaRio.Core.Events
    {
        public class FileChangedEventArgs : EventArgs
        {
            private FileChangedEventArgs() { }
            public static FileChangedEventArgs Create(UploadrFile file, bool wasAdded)
            {
                return new FileChangedEventArgs { File = file, WasAdded = wasAdded };
            }

            public UploadrFile File
            {
                get;
                private set;

            }

            public bool WasAdded
            {
                get;
                private set;
            }
        }
    }
