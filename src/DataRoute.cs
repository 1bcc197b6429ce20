using System;
using System.Collections.Generic;
using System.Linq;

using TorleTo.SupportServices.Extensions;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

using TorleTo.DataProcessing.Setting;

namespace TorleTo.DataProcessing
{
    [System.Diagnostics.DebuggerDisplay("{ToString()}")]
    public sealed class DataRoute : System.Collections.ObjectModel.Collection<DataWorker>, IDisposable
    {
        /// <summary>
        /// Changing the input format reflows formats through every worker, then raises
        /// InputFormatChanged; an equal value does nothing.
        /// </summary>
        public RouteDataFormat InputFormat
        {
            get { return inputFormat_; }
            set
            {
                AssertNotDisposed();
                AssertCanModify();
                if (inputFormat_ == value)
                    return;
                inputFormat_ = value;
                ConnectWorkers();
                RaiseChangeEvent(InputFormatChanged);
            }
        }

        /// <summary>
        /// Null and non-negative counts are accepted; a negative count throws before any other
        /// check, even on a disposed route.
        /// </summary>
        public long? InitialDiscardFrames
        {
            get { return initialDiscardFrames_; }
            set
            {
                if (value < 0)
                    throw new ArgumentOutOfRangeException("value", value, "Initial discard frames must be non-negative.");
                AssertNotDisposed();
                AssertCanModify();
                if (initialDiscardFrames_ == value)
                    return;
                initialDiscardFrames_ = value;
                // The discard count changes the format seen by the first worker, so the whole
                // chain is reconnected.
                ConnectWorkers();
                RaiseChangeEvent(InitialDiscardFramesChanged);
            }
        }

        public RouteDataFormat OutputFormat
        {
            get { return outputFormat_; }
            // Set only by ConnectWorkers, from the last worker's output or, with no workers, the
            // input after discarding.
            private set
            {
                if (outputFormat_ == value)
                    return;
                outputFormat_ = value;
                RaiseChangeEvent(OutputFormatChanged);
            }
        }

        public void Dispose()
        {
            // The busy check comes before the disposed check, so disposing while the router is
            // busy throws even if already disposed.
            AssertCanModify();

            if (disposed_)
                return;
            disposed_ = true;
            // Worker handlers are detached but the workers stay in the list, so ToString still
            // sees Items and reports Disposed.
            foreach (DataWorker worker in Items)
            {
                UnregisterForChanges(worker);
            }
        }
        public override string ToString()
        {
            // Items can be null only while the base constructor runs, when the debugger display
            // may already call this.
            if (Items != null)
            {
                if (!disposed_)
                    return string.Join(", ", Items.Select(w => w.Name));
                else
                    return "Disposed";
            }
            else
            {
                return "Constructing";
            }
        }

        // Fires when the route's input format changes.
        public event System.EventHandler InputFormatChanged;
        // Fires when the route's discarded frames changes.
        public event System.EventHandler InitialDiscardFramesChanged;
        // Fires when the route's output format changes.
        public event System.EventHandler OutputFormatChanged;
        // Fires when the route configuration changes.
        public event System.EventHandler RouteChanged;

        // Used internally to construct a route.
        internal DataRoute(DataRouter router, IEnumerable<DataWorker> workers = null)
            : base(workers != null ? workers.ToList() : new List<DataWorker>())
        {
            if (router == null)
                throw new ArgumentException("Router must be supplied.", "router");
            // Duplicates are rejected because one worker instance cannot take its input from two
            // different predecessors.
            if (Items.Count != Items.Distinct().Count())
                throw new ArgumentException("Duplicate workers are not allowed.", "workers");
            Router = router;
            // Connect changed events for all constituent workers
            foreach (DataWorker worker in Items)
            {
                // Handlers are attached before ConnectWorkers so later output-format changes of
                // these workers propagate down the chain.
                RegisterForChanges(worker);
            }
            // Make sure the format flow for the initial workers is valid.
            ConnectWorkers();
        }

        internal DataRouter Router { get; private set; }

        protected override void InsertItem(int index, DataWorker item)
        {
			AssertNotDisposed();
			AssertCanModify();
			// Checked before the handler is attached, so a rejected duplicate never gets a second
			// subscription.
			AssertNoDuplicates(item);
			//  Connect handler for this worker's changed event.
			RegisterForChanges(item);
			base.InsertItem(index, item);
			// Make sure the formats of everything after this worker are still valid.
			ConnectWorkers(index);
			// This is more specific than the changed event.
			RaiseChangeEvent(RouteChanged);
        }

        protected override void RemoveItem(int index)
        {
			AssertNotDisposed();
			AssertCanModify();
			// Disconnect handler for this worker's changed event.
			UnregisterForChanges(Items[index]);
			base.RemoveItem(index);
			// Make sure the formats of everything after this worker are still valid.
			ConnectWorkers(index);
			// This is more specific than the changed event.
			RaiseChangeEvent(RouteChanged);
        }

        protected override void SetItem(int index, DataWorker item)
        {
			AssertNotDisposed();
			AssertCanModify();
			// Replacing a worker with itself is a no-op, so no reconnect or RouteChanged event
			// happens.
			if (Items[index] == item)
				return;
			AssertNoDuplicates(item);
			// Disconnect handler for old worker.
			UnregisterForChanges(Items[index]);
			// Connect handler for new worker.
			RegisterForChanges(item);
			base.SetItem(index, item);
			// Make sure the formats of everything after this worker are still valid.
			ConnectWorkers(index);
			// This is more specific than the changed event.
			RaiseChangeEvent(RouteChanged);
        }

        protected override void ClearItems()
        {
			AssertNotDisposed();
			AssertCanModify();
			if (Items.Count == 0)
				return;
			// Disconnect changed handler for all constituent workers.
			foreach (DataWorker worker in Items)
			{
			    UnregisterForChanges(worker);
			}
			base.ClearItems();
			// Make sure the formats of everything after this worker are still valid.
			ConnectWorkers();
			// This is more specific than the changed event.
			RaiseChangeEvent(RouteChanged);
        }
        void AssertNotDisposed()
        {
            if (disposed_)
                throw new ObjectDisposedException(this.GetType().Name);
        }
        private void AssertNoDuplicates(DataWorker item)
        {
            if (Items.Contains(item))
                throw new ArgumentException("Duplicate data workers not allowed.", "item");
        }

        private void AssertCanModify()
        {
            // Only a busy router blocks changes; a route with no router would be allowed through.
            if (Router != null && Router.IsBusy)
                throw new InvalidOperationException("Cannot modify route.");
        }

        void RegisterForChanges(DataWorker item)
        {
            item.OutputFormatChanged += OnDataWorkerOutputFormatChanged;
        }

        private void UnregisterForChanges(DataWorker item)
        {
            item.OutputFormatChanged -= OnDataWorkerOutputFormatChanged;
        }

        void OnDataWorkerOutputFormatChanged(object sender, PropertyChangedEventArgs<RouteDataFormat> e)
        {
            AssertNotDisposed();
            AssertCanModify();
            DataWorker worker = (DataWorker)sender;
            // Workers whose input is being set by ConnectWorkers are ignored, so their format
            // change does not start a nested reconnect of the same range.
            if (updatingWorkers_.Contains(worker))
                return;
            // Only workers after the sender need new inputs; the sender's own input is unchanged.
            ConnectWorkers(Items.IndexOf(worker) + 1);
        }

        private void ConnectWorkers(int startingIndex = 0)
        {
            for (int i = startingIndex; i < Items.Count; i++)
            {
                DataWorker item = Items[i];
                // The worker is marked while its input is assigned, and unmarked in finally so an
                // exception cannot leave it suppressed for good.
                updatingWorkers_.Add(item);
                try
                {
                    item.InputFormat = (i == 0) ? 
                        InputFormatAfterDiscarding : Items[i - 1].OutputFormat;
                }
                finally
                {
                    updatingWorkers_.Remove(item);
                }
            }
            OutputFormat = (Items.Count == 0) ? InputFormatAfterDiscarding : Items[Items.Count - 1].OutputFormat;
        }

        void RaiseChangeEvent(System.EventHandler handler)
        {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// The route input adjusted for InitialDiscardFrames; null while no input format is set.
        /// </summary>
        RouteDataFormat InputFormatAfterDiscarding
        {
            get
            {
                //Output data format when discard input is applied
                if (InputFormat == null)
                    return null;
                RouteDataFormat format = InputFormat;
                SensorDataFormat sensorFormat = DiscardHelper.GetOutputSensorFormat(InitialDiscardFrames, InputFormat.SensorFormat);
                FrameDataFormat frameFormat = DiscardHelper.GetOutputFrameFormat(InitialDiscardFrames, InputFormat.FrameFormat);
                // The discard frame flow is combined with the existing one rather than replacing
                // it.
                FrameFlow frameFlow = InputFormat.FrameFlow.Combine(DiscardHelper.GetFrameFlow(InitialDiscardFrames));
                return format.With(sensorFormat, frameFormat: frameFormat, frameFlow: frameFlow);
            }
        }

        private RouteDataFormat inputFormat_;
        private RouteDataFormat outputFormat_;
        private bool disposed_;
        private long? initialDiscardFrames_ = 0;
        private readonly List<DataWorker> updatingWorkers_ = new List<DataWorker>();
    }
}
