/*
 * Base class for one processing step over image work items. It holds the step's input format,
 * output format and frame flow, and recomputes the output format whenever the input format or
 * frame flow changes. PrepareWorkSpace must run before processing, because it creates the
 * operations object from the router engine that subclasses use in OnProcess. TearDownWorkspace
 * releases that object again. Each property change first calls a virtual hook, then recomputes the
 * output where needed, then raises its event.
 */
using System;
using System.Runtime.InteropServices;
using MediaCy.IQL.Engine;
using MediaCy.IQL.Operations;

namespace TorleTo.DataProcessing
{
    public abstract class DataWorker
    {
        /// <summary>
        /// Created in PrepareWorkSpace and set to null in TearDownWorkspace, so subclasses can only
        /// use it between those two calls.
        /// </summary>
        [CLSCompliant(false)]
        protected McOperations mcOperations_;
        private RouteDataFormat inputFormat_;
        private RouteDataFormat outputFormat_;
        /// <summary>
        /// Starts at FrameFlow.Normal, so UpdateOutputFormat always has a flow to combine with,
        /// even before a subclass sets its own.
        /// </summary>
        private FrameFlow frameFlow_ = FrameFlow.Normal;

        public event EventHandler<PropertyChangedEventArgs<RouteDataFormat>> InputFormatChanged;
        public event EventHandler<PropertyChangedEventArgs<RouteDataFormat>> OutputFormatChanged;
        public event EventHandler<PropertyChangedEventArgs<FrameFlow>> FrameFlowChanged;

        public abstract DataWorkItem OnProcess(DataWorkItem dataWorkItem, DataWorkItem secondaryItem = null);
        protected abstract RouteDataFormat CustomizeOutputFormat(RouteDataFormat format);

        protected DataWorker(string workerName)
        {
            Name = workerName;
        }

        internal virtual void OnPrepareWorkSpace()
        {
        }

        internal virtual void OnTearDownWorkspace()
        {
        }

        /// <summary>
        /// A null exception is ignored. Any other exception is thrown from here, so the caller's
        /// code after this call does not run.
        /// </summary>
        protected void HandleError(Exception ex)
        {
            if (ex != null)
            {
                throw ex;
            }
        }

        public string Name { get; private set; }

        internal bool IsIntermediateDeterministic { get; private set; }

        [CLSCompliant(false)]
        public McEngine RouterEngine { get; private set; }

        public DataProcess DataProcess { get; set; }

        internal HistoricalDataArchive HistoricalDataArchiveSecondary { get; set; }

        internal HistoricalDataArchive HistoricalDataArchivePrimary { get; set; }

        /// <summary>
        /// The engine reference is dropped and the operations object is released before the
        /// subclass hook runs, so OnTearDownWorkspace must not use mcOperations_. The COM release
        /// is skipped when the object is not a COM object.
        /// </summary>
        internal void TearDownWorkspace()
        {
            RouterEngine = null;
            if (Marshal.IsComObject(mcOperations_)) Marshal.FinalReleaseComObject(mcOperations_);
            mcOperations_ = null;
            OnTearDownWorkspace();
        }

        /// <summary>
        /// The subclass hook runs last, so OnPrepareWorkSpace can already use RouterEngine,
        /// mcOperations_ and IsIntermediateDeterministic.
        /// </summary>
        internal void PrepareWorkSpace(McEngine routerMcEngine, bool intermediateDeterministic)
        {
            RouterEngine = routerMcEngine;
            mcOperations_ = (McOperations)((IMcEngine)routerMcEngine).CreateOperator("McOperations", null, null);
            ((IMcOperations2)mcOperations_).Conversion = (mcConversionMode)1024;
            IsIntermediateDeterministic = intermediateDeterministic;
            OnPrepareWorkSpace();
        }

        internal DataWorkItem Process(DataWorkItem primaryItem, DataWorkItem secondaryItem = null)
        {
            return OnProcess(primaryItem, secondaryItem);
        }

        protected void RaisePropertyChanged<T>(EventHandler<PropertyChangedEventArgs<T>> handler, T value)
        {
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs<T>(value));
            }
        }

        /// <summary>
        /// With no input format there is nothing to derive, so the output is cleared. Otherwise the
        /// input's frame flow is combined with this worker's own flow and passed to With as the
        /// only non-null argument, and the subclass then gets the final say through
        /// CustomizeOutputFormat.
        /// </summary>
        protected void UpdateOutputFormat()
        {
            if (InputFormat == null)
            {
                OutputFormat = null;
                return;
            }

            FrameFlow combinedFlow = InputFormat.FrameFlow.Combine(FrameFlow);
            RouteDataFormat format = InputFormat.With(null, null, null, null, combinedFlow);
            OutputFormat = CustomizeOutputFormat(format);
        }

        protected virtual void InputFormatUpdated()
        {
        }

        protected virtual void OutputFormatUpdated()
        {
        }

        protected virtual void FrameFlowUpdated()
        {
        }

        public RouteDataFormat InputFormat
        {
            get { return inputFormat_; }
            internal set
            {
                // An equal value (by ==) returns early, so no hook, recomputation or event
                // happens.
                if (inputFormat_ == value)
                {
                    return;
                }
                inputFormat_ = value;
                InputFormatUpdated();
                // The output is recomputed before InputFormatChanged is raised, so an
                // OutputFormatChanged event, if any, fires first. By the time input listeners run,
                // OutputFormat already matches the new input.
                UpdateOutputFormat();
                RaisePropertyChanged(InputFormatChanged, inputFormat_);
            }
        }

        public RouteDataFormat OutputFormat
        {
            get { return outputFormat_; }
            private set
            {
                // The setter is private and is reached only through UpdateOutputFormat, so outside
                // code cannot set an output format that does not follow from the input.
                if (outputFormat_ == value)
                {
                    return;
                }
                outputFormat_ = value;
                OutputFormatUpdated();
                RaisePropertyChanged(OutputFormatChanged, outputFormat_);
            }
        }

        public FrameFlow FrameFlow
        {
            get { return frameFlow_; }
            protected set
            {
                // Null is rejected because UpdateOutputFormat passes this value to Combine.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (frameFlow_ == value)
                {
                    return;
                }
                frameFlow_ = value;
                FrameFlowUpdated();
                // A new flow changes the combined flow in the output format, so the output is
                // rebuilt before FrameFlowChanged is raised.
                UpdateOutputFormat();
                RaisePropertyChanged(FrameFlowChanged, frameFlow_);
            }
        }
    }
}
