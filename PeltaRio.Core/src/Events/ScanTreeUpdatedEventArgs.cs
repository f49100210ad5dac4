/*
 * Carries one scan tree change: the parent and child TreeFolder and the action taken.
 */
using PeltaRio.Core.Models;
using System;

namespace PeltaRio.Core.Events
{
    public class ScanTreeUpdatedEventArgs : EventArgs
    {
        public TreeFolder Parent { get; set; }
        public Actions Action  { get; set; }
        public TreeFolder Child { get; set; }

        public enum Actions
        {
            AddAsIncluded, AddAtRoot, Removed,
            /// <summary>
            /// Each alias shares the value of the member it names, so a switch can list only one of
            /// each pair.
            /// </summary>
            AddChild = AddAsIncluded, AddNode = AddAtRoot, DeleteNode = Removed
        }
    }
}
