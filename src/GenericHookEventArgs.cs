/*
 * Event data passing a work item to a hook. Only this assembly can create it, IsBlobModify starts
 * false, and handlers can reassign both properties.
 */
using System;

namespace TorleTo.DataProcessing
{
    public class GenericHookEventArgs : EventArgs
    {
        internal GenericHookEventArgs(DataWorkItem workItem)
        {
            WorkItem = workItem;
            IsBlobModify = false;
        }
        public DataWorkItem WorkItem { get; set; }
        public bool IsBlobModify { get; set; }
    }
}
