/*
 * Event data carrying one non-null work item as Current. The constructor and the internal setter
 * both reject null with ArgumentNullException, so handlers can read Current without a null check.
 */
using System;

namespace TorleTo.DataProcessing
{
    public sealed class RouteStatusUpdatedEventArgs
        : EventArgs
    {
        private DataWorkItem current_;

        public DataWorkItem Current
        {
            get { return current_; }
            internal set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                current_ = value;
            }
        }

        internal RouteStatusUpdatedEventArgs(DataWorkItem workItem)
        {
            if (workItem == null)
            {
                throw new ArgumentNullException("workItem");
            }

            this.Current = workItem;
        }
    }    
}
