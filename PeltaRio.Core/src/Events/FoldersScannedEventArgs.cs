/*
 * Same shape as the file scan progress data, but for folders: a settable total and a list made
 * empty at construction.
 */
using System;
using System.Collections.Generic;

namespace PeltaRio.Core.Events
{
    public class FoldersScannedEventArgs : EventArgs
    {

        public FoldersScannedEventArgs()
        {
            LastFoldersScanned = new List<string>();
        }

        public int TotalFoldersScanned
        {
            get; set;

        }

        public List<string> LastFoldersScanned
        {
            get; private set;

        }

    }
}
