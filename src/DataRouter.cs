/*
 * Routes data work items from the caller through a chain of workers on a background task and
 * passes the results to a status worker. Start must run before ProcessAsync: it sets up the route,
 * a new blocking queue and a long-running consumer task. ProcessAsync pushes items into that
 * queue. The consumer sends each item through the FilterInput event, the initial discards, every
 * worker in Route and the FilterOutput event, then queues it with the status worker. The router
 * and the status worker share a cancellation source and the progress state. Input ends when a null
 * item arrives or when the status worker reports that input is complete.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using MediaCy.IQL.Spectral;
using TorleTo.DataStorage;
using TorleTo.SupportServices.Threading;
using MediaCy.IQL.Engine;
using System.Threading;
using System.Runtime.InteropServices;

namespace TorleTo.DataProcessing
{
    using ImageDocument = MediaCy.IQL.Spectral.ImageDocument;

    public class DataRouter : IDisposable
    {
		bool IsDisposed_;

        /// <summary>
        /// The status worker gets both delegates, and ProgressInfo wraps its three progress
        /// objects, so progress is read from that worker for the router's whole life.
        /// </summary>
        public DataRouter(TorleTo.DataStorage.Metadata.Update resultDelegate = null, TorleTo.DataStorage.Metadata.Update rawDelegate = null)
        {
            Route = new DataRoute(this, null);
            outputStatusWorker_ = new RouteStatusWorker(this, resultDelegate, rawDelegate);
            ProgressInfo = new RouteProgressInfo(outputStatusWorker_.InputProgress, outputStatusWorker_.RouteProgress, outputStatusWorker_.ResultProgress);
        }

        /// <summary>
        /// Set by Start: true when any worker in Route is a DataProcessWorker, which makes
        /// ProcessAsync reject items holding more than one frame.
        /// </summary>
        public bool SingleFrameWorkItemsRequired { get; private set; }

        public long FramesToStore { get; private set; }
        
        public long FrameLimit { get; private set; }

        public bool IsIntermediateDeterministic { get; private set; }
        /// <returns> Returns false if current workItem was not added. This could either mean
        /// the router finished processing or WorkItem is not valid. True if last work item
        /// was added successfully and null if the input was closed and last workitem WAS not
        /// added successfully.</returns>
        public bool? ProcessAsync(DataWorkItem workItem)
        {
            // The frame check runs before the state checks, so an item with Frames of 2 throws
            // ArgumentException even after the router has finished.
            if (SingleFrameWorkItemsRequired)
            {
                if (workItem != null)
                {
                    if (workItem.Frames > 1)
                    {
                        throw new ArgumentException("SingleFrameWorkItems are Required in ProcessAsync!");
                    }
                }
            }

            // routerTask_ is assigned only in Start, so this check needs Start to have run first.
            if (routerTask_.IsCompleted)
            {
                return false;
            }

            if (dataWorkItemCollection_.IsAddingCompleted)
            {
                return false;
            }

            if (workItem != null)
            {
                // The item is counted before it is added, so the status worker can already tell
                // whether this item completes the input.
                outputStatusWorker_.InputCount(workItem, IsStoring);

                dataWorkItemCollection_.Add(workItem);

                // The item just added stays queued and is still consumed. Closing the queue lets
                // the consumer loop end once it has drained.
                if (outputStatusWorker_.IsInputCompletedSuccessfully)
                {
                    dataWorkItemCollection_.CompleteAdding();
                    outputStatusWorker_.InputCompleted = true;
                    return null;
                }
                return true; 
            }
            else
            {
                // A null item marks the end of input. Closing the queue ends
                // GetConsumingEnumerable after the remaining items are consumed.
                dataWorkItemCollection_.CompleteAdding();
                outputStatusWorker_.InputCompleted = true;
                return false;
            }
        }
        public Task<DataProcessingResult> Start(CancellationToken cancelToken, long framesToStore, bool intermediatesDeterministic = true, long frameLimit = 0)
        {
            // Checked first, so a Start on a running router leaves the running run as it is.
            if (IsBusy)
            {
                throw new InvalidOperationException("Can't start a router that is running!");
            }

            // Scanned on every Start, so changes to the route between runs are picked up.
            if( Route.Any(w => w is DataProcessWorker) )
            {
                SingleFrameWorkItemsRequired = true;
            }
            else
            {
                SingleFrameWorkItemsRequired = false;
            }

            IsIntermediateDeterministic = intermediatesDeterministic;
            FrameLimit = frameLimit;

            FramesToStore = framesToStore;
            // Reads raw-file relevance and resets the status worker before the task starts, so the
            // consumer sees the new settings.
            PrepareRoute(framesToStore, frameLimit);

            // The recycling bin is prepared here and emptied in the router task's finally block.
            DataWorkItem.PrepareRecyclingBin();
            routerTask_ = StartRouterTask(cancelToken, framesToStore);

            return routerTask_;
        }
        internal DataRoute Route { get; private set; }

        /// <summary>
        /// False before the first Start and once the task is done, whether it ran to completion,
        /// faulted or was cancelled.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                if (routerTask_ == null)
                    return false;
                if (routerTask_.IsCompleted)
                    return false;
                return true;
            }
        }
        public bool IsStoring { get { return outputStatusWorker_.IsStoring; } }

        /// <summary>
        /// IsBusy is passed so the status worker can decide whether the change is allowed while a
        /// run is active.
        /// </summary>
        public bool TrySetIsStoring(bool isStoring) { return outputStatusWorker_.TrySetIsStoring(IsBusy, isStoring); }

        public event EventHandler<RouteStatusUpdatedEventArgs> RouteStatusUpdated;

        internal void OnRouteStatusUpdated(object sender, RouteStatusUpdatedEventArgs e)
        {
            // The delegate is copied first, so a handler removed on another thread cannot cause a
            // call through null.
            var handle = RouteStatusUpdated;
            if (handle != null)
            {
                handle(this, e);
            }
        }

        public event EventHandler<RouteFilterEventArgs> FilterInput;
        public event EventHandler<RouteFilterEventArgs> FilterOutput;

        internal ResultantWorker RawFileWorker { get { return outputStatusWorker_.RawFileWorker; } }
        internal ResultantWorker ResultWorker { get { return outputStatusWorker_.ResultWorker; } }

        public RouteProgressInfo ProgressInfo { get; private set; }
		
		void gc()
		{
			routerCancellationTokenSource_.Cancel();
		}
		
		public void Dispose()
		{
			Route.Dispose();
		}
		
		public bool DisplayIntermediates
		{
			get { return outputStatusWorker_.DisplayIntermediates; }
			set { outputStatusWorker_.DisplayIntermediates = value; }
		}
		
		void PrepareRoute(long framesToStore, long frameLimit)
		{
			// rawFileRelevant_ is captured before ResetAll, and UpdateWorkers uses it for the
			// whole run.
			rawFileRelevant_ = outputStatusWorker_.IsRawRelevant;
			outputStatusWorker_.ResetAll(framesToStore, frameLimit);
		}
		
		Task StartStatusTask(long expectedFrames)
        {
            // A new engine is made each run, and every worker prepares its workspace with it
            // before the status task begins.
            routerEngine_ = new McEngineClass();
			
			foreach (var worker in Route)
				worker.PrepareWorkSpace(routerEngine_, IsIntermediateDeterministic);
			
			outputStatusWorker_.InputFormat = Route.OutputFormat;
            return outputStatusWorker_.BeginTask(expectedFrames);
        }
		
		void CompleteStatusTask(Task statusTask)
		{
			// Queueing stops first so the status task can finish; Wait rethrows if that task
			// faulted. The workspaces are torn down before the engine is released because the
			// workers used it. The raw file is deleted when no frames were stored.
			outputStatusWorker_.CompleteQueueing();
			statusTask.Wait();	

			foreach (var processer in Route)
				processer.TearDownWorkspace();
			
			if (Marshal.IsComObject(routerEngine_)) Marshal.FinalReleaseComObject(routerEngine_);
			routerEngine_ = null;
			
			if (ProgressInfo.StorageProgress.FramesStored == 0)
				RawFileWorker.DeleteFile();
		}

      Task<DataProcessingResult> StartRouterTask(CancellationToken upperCancellationToken, long expectedFrames)
        {
            routerCancellationTokenSource_ = new CancellationTokenSource();
			
			if (dataWorkItemCollection_ != null)
				dataWorkItemCollection_.Dispose();
			
            dataWorkItemCollection_ = new BlockingCollection<DataWorkItem>();

            outputStatusWorker_.Initialize(expectedFrames, IsIntermediateDeterministic);

            // Cancelling the caller's token cancels this run's source, which stops the consumer
            // loop.
            upperCancellationToken.Register(() => routerCancellationTokenSource_.Cancel());

            var functionObj = ActivationContextAwareFunc.Create<DataProcessingResult>
            (() =>
            {
				Task statusTask = null;
				try
				{
	               	statusTask = StartStatusTask(expectedFrames);
					// A fault in the status task also cancels the router, so the consumer stops
					// taking items that could no longer be reported.
					statusTask.ContinueWith(p => routerCancellationTokenSource_.Cancel(),
						TaskContinuationOptions.OnlyOnFaulted);
					
					try
					{
						// Blocks until an item arrives, adding is completed or the token is
						// cancelled. The loop stops early once the result progress is complete.
						foreach (var workItem in dataWorkItemCollection_.GetConsumingEnumerable(routerCancellationTokenSource_.Token))
						{
							if (outputStatusWorker_.ResultProgress.Completed)
								break;

							UpdateWorkers(workItem);
						}
					}
					catch (OperationCanceledException) {}
					
					DataWorkItem disposeItem;
					// Items left in the queue after a break or a cancellation are disposed here,
					// because the loop never consumed them.
					while (dataWorkItemCollection_.TryTake(out disposeItem))
						disposeItem.Dispose();
					
					CompleteStatusTask(statusTask);
					// The second argument is the negation of CompletedSuccessfully.
					return new DataProcessingResult(outputStatusWorker_.FinalWorkItem, 
                                                    !outputStatusWorker_.ResultProgress.CompletedSuccessfully);
				}
				catch (Exception)
				{
					// The status task and the engine are still cleaned up before the original
					// exception is rethrown.
					if (statusTask != null)
						CompleteStatusTask(statusTask);
					throw;
				}
                finally
				{
                    DataWorkItem.PendEmptyRecyclingBin();
				}
            });

            // LongRunning gives the blocking consumer loop its own thread. If the token is
            // cancelled before the task starts, the function never runs.
            Task<DataProcessingResult> taskObj = Task<DataProcessingResult>.Factory.StartNew
                (functionObj.Execute,
                    routerCancellationTokenSource_.Token,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);

            return taskObj;
        }

        #region DataRouter members



        #region Input and Output sinks
        // RouteStatusWorker will instanciate workers for raw and processed output files. Signals all raw (even partial) and processed data either still evolving partial or completed.

        RouteStatusWorker outputStatusWorker_;
		
        bool rawFileRelevant_;

        McEngine routerEngine_;

        Task<DataProcessingResult> routerTask_;

        BlockingCollection<DataWorkItem> dataWorkItemCollection_;

        CancellationTokenSource routerCancellationTokenSource_;

        #endregion // Input and Output sinks

        #endregion // DataRouter members

        #region DataPlatform members

        void UpdateWorkers(DataWorkItem workItem)
        {
            DataWorkItem rawWorkItem = null;
            if (rawFileRelevant_)
            {
                // The raw copy is taken before filtering, discards and processing, so raw output
                // keeps the input as it came in.
                rawWorkItem = DataWorkItem.Copy(workItem, false);
            }

            // Fire Pre-Process event
            var handle = FilterInput;
            if (handle != null)
                handle(this, new RouteFilterEventArgs(workItem));

            // InitialDiscardFrames is nullable. Discards run when it is null or nonzero, and a
            // value of 0 skips them.
            if (Route.InitialDiscardFrames != 0 || Route.InitialDiscardFrames == null)
            {
                workItem = outputStatusWorker_.ProcessDiscards(workItem);
            }

            foreach (var worker in Route)
			{
                // Each worker receives the previous worker's output and may return a different
                // item, which feeds the next worker.
                workItem = worker.Process(workItem, null);
			}

            // Fire Post-Process event
            handle = FilterOutput;
            if (handle != null)
                handle(this, new RouteFilterEventArgs(workItem));

            // Images are reset before the item is queued with its raw copy for output.
            workItem.ResetImages();

            outputStatusWorker_.QueueItems(workItem, rawWorkItem);
		

        }

        #endregion // DataPlatofrm members
    }
}
