/*
 * Upload progress for one file, built only through Create. The file and the double progress value
 * cannot change after that, because the constructor and setters are private.
 */
using PeltaRio.Core.Models;
using System;

namespace PeltaRio.Core.Events
{
    public class UploadProgressEventArgs : EventArgs
    {
        private UploadProgressEventArgs()
        {
        }
        
        public static UploadProgressEventArgs Create(UploadrFile file, double progress)
        {
         
            return new UploadProgressEventArgs { File = file, Progress = progress };
            

        }

        public UploadrFile File
        {
            get;
            private set;

        }
       
        public double Progress
        {
            get;
            private set;

        }
    }
}
