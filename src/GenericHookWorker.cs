/*
 * A route worker that hands each work item to an external hook and passes on either a replacement
 * item or the original. Subscribers of ModifyLiveData take precedence, and Notifier is called only
 * when no handler is attached. The workspace hooks and the output-format override leave everything
 * unchanged.
 */
namespace TorleTo.DataProcessing
{
    using System;

    using TorleTo.DataStorage;

    internal class GenericHookWorker : DataWorker
    {
        internal Action<GenericHookEventArgs> Notifier { get; set; }

        public event EventHandler<GenericHookEventArgs> ModifyLiveData;

        public GenericHookWorker()
            : base("GenericHookWorker")
        {
        }

        public override DataWorkItem OnProcess(DataWorkItem workItem, DataWorkItem secondaryItem = null)
        {
            var genericHookEventArgs = new GenericHookEventArgs(workItem);

            // Copying the event to a local means the handler checked for null is the same one
            // invoked, even if subscribers detach in between.
            var handler = ModifyLiveData;

            if (handler != null)
            {
                handler(this, genericHookEventArgs);
            }
            else
            {
                // With no event subscribers, Notifier must be set; invoking a null delegate throws
                // NullReferenceException.
                Notifier(genericHookEventArgs);
            }

            // The hook's WorkItem is used only when it sets IsBlobModify; otherwise any
            // replacement it assigned is ignored and the original item continues.
            if (genericHookEventArgs.IsBlobModify)
            {
                return genericHookEventArgs.WorkItem;
            }

            return workItem;
        }

        override internal void OnTearDownWorkspace()
        {
        }

        override internal void OnPrepareWorkSpace()
        {
        }

        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            return format;
        }

    }
}
