/*
 * Runs a route's status stage. Paired result and raw work items are consumed from a blocking queue
 * on a long-running task. Output progress is counted, one frame is picked and copied for a route
 * status update, and committed frame ranges go to two ResultantWorker queues when storing is on;
 * otherwise they are recycled. The consumer thread, TrySetIsStoring and DisplayIntermediates share
 * pendingItems_, pendingMarker_ and currentMarker_ under isStoringLock_. ResetAll sets the
 * frame-flow counters that CreateResultTasks reads, and BeginTask creates the queue that
 * QueueItems, DisplayIntermediates and CompleteQueueing use. NDROHelper flags frames by an ID
 * embedded after each frame's data, and the remaining classes only carry values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Concurrent;

using TorleTo.DataStorage;
using TorleTo.DataStorage.Metadata;
using TorleTo.SupportServices.Threading;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// The base class's routeProgress_ counts output frames and inputProgress_ counts input frames.
    /// One ResultantWorker stores result items and the other stores raw input items, and each
    /// receives only the frame ranges this class commits.
    /// </summary>
    internal class RouteStatusWorker : DataWorkerAsync
    {

        //variables
        private RouteProgress inputProgress_;
        private ResultantWorker resultWorker_;
        /// <summary>
        /// Used only when IsRawRelevant is true; otherwise its queue is neither fed nor completed.
        /// </summary>
        private ResultantWorker rawFileWorker_;
        private DiscardHelper initialDiscardHelper_;
        /// <summary>
        /// Created once, then reused with a new Current item for every status event.
        /// </summary>
        private RouteStatusUpdatedEventArgs routeStatusUpdatedArgs_;

        //currentMarker_  is a marker that indicates the next status update point
        private long currentMarker_; 

        //pendingMarker_ is used to mark the last frame position of the last stored result file
        private long pendingMarker_ = 1; 
        /// <summary>
        /// Input frames per output frame, read from the route in ResetAll; starts at 1 until then.
        /// </summary>
        private long frameFlow_ = 1;
        /// <summary>
        /// Set in ResetAll to initialSkips_ - initialDiscards_ when the two differ and raw data is
        /// relevant, else 0; skips 5 and discards 2 give 3. It is subtracted from recycling IDs and
        /// added to pendingMarker_ in AdjustCounters.
        /// </summary>
        private long historyOffset_;
        private long initialSkips_;
        private long initialDiscards_;
        /// <summary>
        /// Counts non-intermediate raw frames already sent to the raw worker by SaveDiscards,
        /// compared against the raw worker's ExpectedDiscards.
        /// </summary>
        private long discardsStored_ = 0;

        // data items to store the selected result/raw item for the update status event
        private DataWorkItem updateStatusFrame_; //holds the last selected Frame
        private DataWorkItem updateStatusNormal_; //holds the last selected Normal
        /// <summary>
        /// Set in Initialize; picks the arithmetic branch of GenerateFrameForUpdate instead of
        /// scanning per-frame intermediate flags.
        /// </summary>
        private bool isIntermediateDeterministic_;

        //holds the result/raw data work item pairs
        private BlockingCollection<BufferedItem> dataWorkItemCollection_;

        /// <summary>
        /// Read and written under isStoringLock_. When true, GenerateFrameForUpdate falls back to
        /// the newest frame if no new normal frame is found.
        /// </summary>
        private bool displayIntermediates_;

        //This is a helper structure for better performance
        private struct BufferedItem
        {
            internal DataWorkItem rawItem;
            internal DataWorkItem resultItem;
            private bool queued_;
            /// <summary>
            /// Sentinel with both items null. DisplayIntermediates enqueues it so the consumer
            /// recomputes the status without new data, and PreProcessQueue recognises it through
            /// value equality of the struct's fields.
            /// </summary>
            static internal BufferedItem UpdateOnlyItem = new BufferedItem(null, null);

            /// <summary>
            /// Argument order is result first, raw second, the reverse of the field order.
            /// </summary>
            internal BufferedItem(DataWorkItem result, DataWorkItem raw)
            {
                resultItem = result;
                rawItem = raw;
                queued_ = false;
            }

            /// <summary>
            /// Set once the result item has been handed to resultWorker_, so a later non-storing
            /// pass does not recycle it.
            /// </summary>
            internal bool ResultQueued
            {
                get { return queued_; }
                set { queued_ = value; }
            }
        }

        //This is a helper list that always contains the result items that the ResultWorker might not have finished with yet
        private List<BufferedItem> pendingItems_ = new List<BufferedItem>(); 

        //flag that indicates whether processing should do storage related tasks
        private bool isStoring_;

        //Used to synchronise access to the IsStoring flag.
        private object isStoringLock_ = new object();

        //constructor
        public RouteStatusWorker(DataRouter theRouter, Update resultDelegate, Update rawDelegate)
            : base(theRouter, "RouteStatusWorker")
        {
            // The base-class progress for this worker, counting output items as they are dequeued.
            routeProgress_ = new RouteProgress("RouteStatus");
            resultWorker_ = new ResultantWorker(theRouter, resultDelegate, "ResultWorker");
            rawFileWorker_ = new ResultantWorker(theRouter, rawDelegate, "RawFileWorker");
            pendingItems_ = new List<BufferedItem>();
            inputProgress_ = new RouteProgress("CameraStatus");
            initialDiscardHelper_ = new DiscardHelper(theRouter.Route);
        }

        //interfaces
        internal DataWorkItem FinalWorkItem
        {
            get { return resultWorker_.FinalWorkItem; }
        }

        public RouteProgress ResultProgress
        {
            get
            {
                return resultWorker_.RouteProgress;
            }
        }

        internal RouteProgress InputProgress
        {
            get { return inputProgress_; }
        }

        /// <summary>
        /// Reads GrandTotalFrames before counting the item, so the caller gets the total as it
        /// stood before this item. Both steps run under isStoringLock_ so a storing change in
        /// TrySetIsStoring cannot fall between them.
        /// </summary>
        internal long InputCount(DataWorkItem item, bool isStoring)
        {
            long expectedFrames;
            bool hasChanged;

            lock (isStoringLock_)
            {
                expectedFrames = inputProgress_.GrandTotalFrames;
                hasChanged = inputProgress_.ProcessCount(item, isStoring, false, 0, null);
            }

            // Raised after the lock is released, so progress handlers never run while the lock is
            // held.
            if (hasChanged)
                inputProgress_.RaiseProgressUpdated();

            return expectedFrames;
        }

        internal bool IsInputCompletedSuccessfully
        {
            get { return inputProgress_.CompletedSuccessfully; }
        }

        internal bool InputCompleted
        {
            get { return inputProgress_.Completed; }
            set { inputProgress_.Completed = value; }
        }

        public bool IsRawRelevant
        {
            get { return rawFileWorker_.IsRelevant; }
        }

        internal ResultantWorker RawFileWorker
        {
            get { return rawFileWorker_; }
        }

        internal ResultantWorker ResultWorker
        {
            get { return resultWorker_; }
        }

        public DataWorkItem ProcessDiscards(DataWorkItem workItem)
        {
            return initialDiscardHelper_.OnProcess(workItem);
        }

        /// <summary>
        /// An item spans IDs ID-Frames+1 through ID; it is in range when its first frame is at or
        /// before endID. ID 10 with 4 frames spans 7..10, so endID 8 gives true.
        /// </summary>
        private bool IsWorkItemInRange(DataWorkItem currentItem, long endID)
        {
            long workItemStartID = currentItem.ID - currentItem.Frames + 1;
            if (workItemStartID <= endID)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Converts an absolute ID window into frame indices within one item. For ID 10 with 4
        /// frames, beginning 8 and ending 9 give FirstFrameIndex 1 and LastFrameIndex 2. An
        /// endingID past the item clamps to index 3, and a beginning before the item leaves
        /// FirstFrameIndex at its default.
        /// </summary>
        private ProcessRange DetermineRange(DataWorkItem workItem, long beginningID, long endingID)
        {
            ProcessRange range = new ProcessRange();
            long workItemBeginningID = workItem.ID - workItem.Frames + 1;
            if (beginningID > workItemBeginningID)
                range.FirstFrameIndex = (int)(beginningID - workItemBeginningID);
            long correctedEndingID = Math.Min(endingID, workItem.ID);
            range.LastFrameIndex = (int)(correctedEndingID - workItemBeginningID);
            return range;
        }

        /// <summary>
        /// Walks pendingItems_ from the head and handles every item whose first frame is at or
        /// before endingID. When storing, each one is queued to the workers with its index range.
        /// The result is the ID where the next commit must begin: either the first frame after a
        /// partly covered head item, which stays in the list, or the frame after the last fully
        /// consumed item.
        /// </summary>
        internal long CommitPendingItems(long beginningID, long endingID, bool isStoring, bool saveLastNormalOnly = false)
        {
            // The head is read without a count check, so the list must hold at least one item on
            // entry.
            BufferedItem currentItem = pendingItems_[0];
            long nextBeginningID = beginningID;

            while (IsWorkItemInRange(currentItem.resultItem, endingID))
            {
                ProcessRange resultRange = new ProcessRange();
                ProcessRange rawRange = new ProcessRange();

                // Single-frame items keep the default range.
                if (currentItem.resultItem.Frames > 1)
                    resultRange = DetermineRange(currentItem.resultItem, beginningID, endingID);

                if (IsRawRelevant && currentItem.rawItem.Frames > 1)
                    rawRange = DetermineRange(currentItem.rawItem, beginningID, endingID);

                if (isStoring)
                {
                    // AdjustCounters passes true when storing switches on; items ending before
                    // endingID are recycled, and only the item reaching endingID is queued.
                    if (saveLastNormalOnly && currentItem.resultItem.ID < endingID)
                        currentItem.resultItem.Recycle();
                    else
                    {
                        currentItem.ResultQueued = true;
                        // BufferedItem is a struct, so the updated flag must be written back into
                        // the list.
                        pendingItems_[0] = currentItem;
                        resultWorker_.QueueItem(currentItem.resultItem, resultRange.FirstFrameIndex, resultRange.LastFrameIndex);

                    }
                    //If raw data
                    if (IsRawRelevant)
                        rawFileWorker_.QueueItem(currentItem.rawItem, rawRange.FirstFrameIndex, rawRange.LastFrameIndex);
                }

                // Partly covered item: ID 10 with 4 frames and endingID 8 gives LastFrameIndex 1,
                // so 10 - (4 - 2) + 1 = 9 is returned. The item stays at the head, and the next
                // commit starts at index 2 of that same item.
                if (resultRange.LastFrameIndex < currentItem.resultItem.Frames - 1)
                    return currentItem.resultItem.ID - (currentItem.resultItem.Frames - (resultRange.LastFrameIndex + 1)) + 1;
                else
                {
                    pendingItems_.RemoveAt(0);

                    nextBeginningID = currentItem.resultItem.ID + 1;

                    // With storing off, a fully passed item is released here, except a result item
                    // whose earlier part was already queued.
                    if (!isStoring)
                    {
                        if(!currentItem.ResultQueued)
                            currentItem.resultItem.Recycle();
                        if (IsRawRelevant)
                            currentItem.rawItem.Recycle();
                    }

                    if (pendingItems_.Count <= 0)
                        break;
                    else
                        currentItem = pendingItems_[0];
                }
            }

            return nextBeginningID;
        }


        /// <summary>
        /// A change enqueues the update-only sentinel while the queue is still open, since adding
        /// after CompleteAdding throws InvalidOperationException.
        /// </summary>
        public bool DisplayIntermediates
        {
            get
            {
                lock(isStoringLock_)
                    return displayIntermediates_;
            }
            set
            {
                lock (isStoringLock_)
                {
                    if (value != displayIntermediates_)
                    {
                        displayIntermediates_ = value;
                        if (dataWorkItemCollection_ != null && !dataWorkItemCollection_.IsAddingCompleted)
                            dataWorkItemCollection_.Add(BufferedItem.UpdateOnlyItem);
                    }
                }
            }

        }

        /// <summary>
        /// Handles the dequeued item, then drains whatever is already queued through TryTake
        /// without blocking. Each real item is counted, appended to pendingItems_ and, while raw
        /// discards are still due, partly stored by SaveDiscards. Draining stops early once output
        /// progress reports success, leaving later items queued.
        /// </summary>
        private bool PreProcessQueue(BufferedItem bufferedItem, bool isStoring)
        {
            bool didChange = false;

            do
            {

                // The sentinel carries no frames; it only triggers the status recomputation that
                // follows in Process.
                if (!bufferedItem.Equals(BufferedItem.UpdateOnlyItem))
                {

                    if (routeProgress_.ProcessCount(bufferedItem.resultItem, isStoring, true, 0, null))
                        didChange = true;

                    pendingItems_.Add(bufferedItem);

                    if (IsRawRelevant && discardsStored_ < rawFileWorker_.RouteProgress.ExpectedDiscards && rawFileWorker_.RouteProgress.StoreDiscards)
                    {
                        SaveDiscards(bufferedItem);
                    }

                    if (routeProgress_.CompletedSuccessfully)
                        return didChange;

                }
            }
            while (dataWorkItemCollection_.TryTake(out bufferedItem));

            return didChange;
        }
    


        /// <summary>
        /// Returns false only when output has already completed successfully, so the item was never
        /// taken. StartWorker then disposes that item and stops consuming. Counting, frame
        /// selection and committing run under isStoringLock_, while progress and status events are
        /// raised after it is released.
        /// </summary>
        private bool Process(BufferedItem firstItem)
        {
            ShowStatus showStatus;

            lock (isStoringLock_)
            {
                bool isStoring = dataRouter_.IsStoring;

                if (routeProgress_.CompletedSuccessfully)
                    return false;

                PreProcessQueue(firstItem, isStoring);

                long completedID = 0;
                // completedID stays 0 unless output is complete, and CompleteStatus treats a
                // nonzero value as completion.
                if (routeProgress_.CompletedSuccessfully)
                    completedID = routeProgress_.CompletedSuccessfullyID;

                long? recyclingID;
                long? currentID;
                showStatus = GenerateFrameForUpdate(out recyclingID, out currentID, completedID);
                CompleteStatus(isStoring, completedID != 0, completedID, recyclingID, currentID);
            }
            
            routeProgress_.RaiseProgressUpdated();

            if (showStatus == ShowStatus.None)
                return true;

            DataWorkItem updateStatusItem;
            
            if (showStatus == ShowStatus.LastNormal)
                updateStatusItem = updateStatusNormal_;
            else
                updateStatusItem = updateStatusFrame_;

            // Frames inside the initial discard region are never reported; with initialDiscards_
            // 3, IDs 1 to 3 are suppressed.
            if (updateStatusItem.ID <= initialDiscards_)
                return true;

            if (routeStatusUpdatedArgs_ == null)
                routeStatusUpdatedArgs_ = new RouteStatusUpdatedEventArgs(updateStatusItem);
            else
                routeStatusUpdatedArgs_.Current = updateStatusItem;

            dataRouter_.OnRouteStatusUpdated(this, routeStatusUpdatedArgs_);

            return true;
        }

        /// <summary>
        /// Counts non-intermediate raw frames until the expected discard count is reached. Frames 0
        /// to lastIndex are queued to the raw worker, and pendingMarker_ moves to the frame after
        /// them: raw ID 10 with 4 frames and lastIndex 1 gives 10 - 2 + 1 = 9. A fully used item
        /// leaves the pending list and its result is recycled.
        /// </summary>
        private void SaveDiscards(BufferedItem currentItem)
        {
            int lastIndex = 0;

            for (int i = 0; i < currentItem.rawItem.Frames; i++)
            {
                if (!currentItem.rawItem.IsIntermediateFrame(i))
                    discardsStored_++;

                lastIndex = i;

                if (discardsStored_ == rawFileWorker_.RouteProgress.ExpectedDiscards)
                    break;
            }

            rawFileWorker_.QueueItem(currentItem.rawItem, 0, lastIndex);
            pendingMarker_ = currentItem.rawItem.ID - (currentItem.rawItem.Frames - (lastIndex + 1)) + 1;

            if (lastIndex == currentItem.rawItem.Frames - 1)
            {
                pendingItems_.Remove(currentItem);
                currentItem.resultItem.Recycle();                
            }
        }

        /// <summary>
        /// Nothing is committed unless GenerateFrameForUpdate chose a current ID. The commit end is
        /// the completed ID, else the current ID when storing, else the recycling ID, which may be
        /// null and then commits nothing.
        /// </summary>
        private void CompleteStatus(bool isStoring, bool isCompleted, long completedID, long? recyclingID, long? currentID)
        {
            if (currentID.HasValue)
            {
                currentMarker_ = currentID.Value;

                long? pendingRangeFinal = null;

                if (isCompleted)
                    pendingRangeFinal = completedID;
                else
                    pendingRangeFinal = isStoring ? currentID.Value : recyclingID;

                if (pendingRangeFinal.HasValue)
                    pendingMarker_ = CommitPendingItems(pendingMarker_, pendingRangeFinal.Value, isStoring);
                
            }
        }

        /// <summary>
        /// Selects which copied buffer Process publishes, or none.
        /// </summary>
        private enum ShowStatus
        {
            LastNormal,
            LastFrame,
            None
        }

        /// <summary>
        /// Scans pendingItems_ from newest to oldest for a normal frame newer than the last
        /// published one. In the deterministic branch, normal frames sit at initialSkips_ +
        /// k*frameFlow_; with skips 2 and flow 3, item ID 10 rounds down to 10 - (8 % 3) = 8. With
        /// InputFrames 3 and no history offset, recyclingID is then 8 - 3 - 0 = 5. Reaching the
        /// last published ID stops the scan.
        /// </summary>
        private ShowStatus GenerateFrameForUpdate(out long? recyclingID, out long? currentID, long completedID)
        {
            currentID = null;
            recyclingID = null;

            if (pendingItems_.Count == 0)
                return ShowStatus.None;

            DataWorkItem lastFrame = pendingItems_[pendingItems_.Count-1].resultItem;

            for (int j = pendingItems_.Count - 1; j >= 0; j--)
            {
                DataWorkItem workItem = pendingItems_[j].resultItem;

                if (isIntermediateDeterministic_)
                {

                    if (workItem.ID >= initialSkips_ + frameFlow_)
                        currentID = workItem.ID - ((workItem.ID - initialSkips_) % frameFlow_);

                    // The rounded ID falls before this item's first frame, so the older item is
                    // tried.
                    if (currentID < workItem.ID - workItem.Frames + 1 && currentID != null)
                        currentID = null;

                    if (currentID == updateStatusNormal_.ID && currentID != null)
                    {
                        currentID = null;
                        break;
                    }

                    if (currentID != null)
                    {
                        recyclingID = currentID - (dataRouter_.Route.OutputFormat.FrameFlow.InputFrames.Value) - historyOffset_;
                        GenerateUpdateStatusItem(workItem, completedID != 0, completedID, currentID, updateStatusNormal_);
                        return ShowStatus.LastNormal;
                    }
                }
                else
                {
                    int frameIndex = 0;
                    // Non-deterministic branch: finds the last normal frame by its flag, and the
                    // decrement below makes the next search start one frame earlier.
                    for (frameIndex = workItem.Frames - 1; frameIndex >= 0; frameIndex--)
                        if (!workItem.IsIntermediateFrame(frameIndex))
                        {
                            currentID = workItem.ID - (workItem.Frames - (frameIndex + 1));
                            frameIndex--;
                            break;
                        }

                    if (currentID == updateStatusNormal_.ID && currentID != null)
                    {
                        currentID = null;
                        break;
                    }

                    if (currentID != null)
                    {
                        // The previous normal frame in the same item gives recyclingID. For an
                        // item 16..20 with normals at indexes 3 and 0, currentID is 19 and
                        // recyclingID is 16 - historyOffset_. With no earlier normal, recyclingID
                        // stays null.
                        for(int k = frameIndex; k >= 0; k--)
                            if (!workItem.IsIntermediateFrame(k))
                            {
                                recyclingID = workItem.ID - (workItem.Frames - (k + 1)) - historyOffset_;
                                break;
                            }

                        GenerateUpdateStatusItem(workItem, completedID != 0, completedID, currentID, updateStatusNormal_);
                        return ShowStatus.LastNormal;
                    
                    }
                }
            }

            // No new normal was found. The newest frame is shown when intermediates are displayed
            // or when it carries the UpdateStatusSupplement that ProcessNDRO adds; otherwise the
            // previously copied normal frame is published again.
            if (DisplayIntermediates || lastFrame.TryGetSupplement<UpdateStatusSupplement>() != null)
            {
                GenerateUpdateStatusItem(lastFrame, completedID != 0, completedID, currentID, updateStatusFrame_);
                return ShowStatus.LastFrame;
            }

            return ShowStatus.LastNormal;
        }

        /// <summary>
        /// Chooses the frame ID in this order: completedID when completed, then currentID, then the
        /// item's newest ID. It converts that ID to an index, copies one stride of bytes to offset
        /// 0 of the single-frame destination, and replaces the destination's cross-section
        /// supplement with a copy of the source's. Item ID 20 with 5 frames and ID 18 gives index 5
        /// - 2 - 1 = 2.
        /// </summary>
        private void GenerateUpdateStatusItem(DataWorkItem workItem, bool isCompleted, long completedID, long? currentID, DataWorkItem destinationItem)
        {
            // Removed first so the destination does not keep a supplement from an earlier frame
            // when the new source has none.
            FrameCrossSectionSupplement frameCrossSectionSupp = destinationItem.TryGetSupplement<FrameCrossSectionSupplement>();

            if (frameCrossSectionSupp != null)
                destinationItem.RemoveSupplement(frameCrossSectionSupp);

            long ID = isCompleted ? completedID : currentID.HasValue ? currentID.Value : workItem.ID;
            int workItemIndex = 0;

            if (workItem.Frames != 1)
                workItemIndex = workItem.Frames - (int)(workItem.ID - ID) - 1;

            destinationItem.ID = ID;
            Buffer.BlockCopy(workItem.Data, workItemIndex * workItem.RouteFormat.FrameFormat.Stride, destinationItem.Data, 0, workItem.RouteFormat.FrameFormat.Stride);

            frameCrossSectionSupp = workItem.TryGetSupplement<FrameCrossSectionSupplement>();

            if (frameCrossSectionSupp != null)
                destinationItem.AddSupplement(frameCrossSectionSupp.Copy());
            
        }

        /// <summary>
        /// Lets the consuming loop in StartWorker end once the remaining queued items are taken.
        /// </summary>
        internal void CompleteQueueing()
        {
            dataWorkItemCollection_.CompleteAdding();
        }

        /// <summary>
        /// The queue exists only after BeginTask.
        /// </summary>
        internal void QueueItems(DataWorkItem workItem, DataWorkItem rawItem)
        {
            dataWorkItemCollection_.Add(new BufferedItem(workItem, rawItem));
        }

        /// <summary>
        /// Runs under isStoringLock_ from TrySetIsStoring. The passed count covers pendingMarker_ +
        /// historyOffset_ through currentMarker_, or 0 if the marker is ahead: pending 5, offset 0,
        /// current 9 gives 5. When storing turns on, the pending range up to currentMarker_ is
        /// committed, keeping only the item that reaches it.
        /// </summary>
        internal void AdjustCounters(bool newStorageFlag)
        {
            routeProgress_.ChangeStoringProgress(pendingMarker_ + historyOffset_ > currentMarker_ ? 0 : currentMarker_ - (pendingMarker_ + historyOffset_) + 1, inputProgress_, dataRouter_.Route.OutputFormat.FrameFlow, newStorageFlag);
            
            if (pendingMarker_ <= currentMarker_)
                if(newStorageFlag)
                    pendingMarker_ = CommitPendingItems(pendingMarker_, currentMarker_, newStorageFlag, newStorageFlag);
        }

        /// <summary>
        /// Raw completion mirrors CreateResultTasks, which starts the raw task only when relevant.
        /// </summary>
        private void CompleteWorkerQueues()
        {
            resultWorker_.CompleteQueueing();
            if (rawFileWorker_.IsRelevant)
                rawFileWorker_.CompleteQueueing();
        }

        /// <summary>
        /// Creates the queue and two single-frame status buffers, then starts the consumer as a
        /// long-running task attached to its parent.
        /// </summary>
        private Task StartWorker(long expectedFrames)
        {
            dataWorkItemCollection_ = new BlockingCollection<BufferedItem>();
            updateStatusFrame_ = DataWorkItem.CreateFixed(dataRouter_.Route.OutputFormat, 0, 1, false, null);
            updateStatusNormal_ = DataWorkItem.CreateFixed(dataRouter_.Route.OutputFormat, 0, 1, false, null);

            ActivationContextAwareAction workerAction = new ActivationContextAwareAction(() =>
            {
                List<Task> tasks = CreateResultTasks(expectedFrames);

                try
                {
                    foreach (BufferedItem currentItem in dataWorkItemCollection_.GetConsumingEnumerable())
                    {
                        if (!Process(currentItem))
                        {
                            if (currentItem.rawItem != null)
                                currentItem.rawItem.Dispose();
                            if (currentItem.resultItem != null)
                                currentItem.resultItem.Dispose();
                            break;
                        }

                    }
                }
                finally
                {
                    routeProgress_.Completed = true;
                    CompleteWorkerQueues();

                    int pendingItemsCount = pendingItems_.Count;

                    for(int i = pendingItemsCount - 1; i >= 0 ; i--)
                    {
                        // An item whose first frame is at or after pendingMarker_ has had no frame
                        // committed, so it can be disposed before the workers finish.
                        if (pendingMarker_ <= pendingItems_[i].resultItem.ID - pendingItems_[i].resultItem.Frames + 1)
                        {
                            if (pendingItems_[i].rawItem != null)
                                pendingItems_[i].rawItem.Dispose();
                            pendingItems_[i].resultItem.Dispose();
                            pendingItems_.RemoveAt(i);
                        }
                    }

                    // Non-consuming enumeration, which disposes items left in the queue after a
                    // break or early completion.
                    foreach (BufferedItem currentItem in dataWorkItemCollection_)
                    {
                        if (currentItem.rawItem != null)
                            currentItem.rawItem.Dispose();
                        if (currentItem.resultItem != null)
                            currentItem.resultItem.Dispose();
                    }

                    // Items with frames handed to the workers are disposed only after those tasks
                    // end.
                    Task.WaitAll(tasks.ToArray());

                    foreach (BufferedItem currentItem in pendingItems_)
                    {
                        if (currentItem.rawItem != null)
                            currentItem.rawItem.Dispose();
                        currentItem.resultItem.Dispose();
                    }
                    pendingItems_.Clear();
                    updateStatusFrame_.Dispose();
                    updateStatusNormal_.Dispose();

                }
            });

            Task task = Task.Factory.StartNew(workerAction.Execute, CancellationToken.None,
                TaskCreationOptions.AttachedToParent | TaskCreationOptions.LongRunning, TaskScheduler.Default);

            return task;
        }

        /// <summary>
        /// The raw worker expects expectedFrames*frameFlow_ + initialSkips_ frames, and its
        /// FrameToStore also adds the discards. Expected 10, flow 3, skips 2 and discards 1 give
        /// BeginTask(32, 1, true) and FrameToStore 33. The result worker expects expectedFrames.
        /// </summary>
        internal List<Task> CreateResultTasks(long expectedFrames)
        {
            List<Task> tasks = new List<Task>();

            if (rawFileWorker_.IsRelevant)
            {
                rawFileWorker_.InputFormat = dataRouter_.Route.InputFormat;
                rawFileWorker_.FrameToStore = expectedFrames * frameFlow_ + initialSkips_ + initialDiscards_;
                tasks.Add(rawFileWorker_.BeginTask(expectedFrames * frameFlow_ + initialSkips_, initialDiscards_, true));
            }

            resultWorker_.InputFormat = dataRouter_.Route.OutputFormat;
            tasks.Add(resultWorker_.BeginTask(expectedFrames, 0, false));

            return tasks;
        }

        /// <summary>
        /// Output progress tracks neither discards nor history, so these are zeroed.
        /// </summary>
        internal void Initialize(long expectedFrames, bool isIntermediateDeterministic)
        {
            isIntermediateDeterministic_ = isIntermediateDeterministic;
            routeProgress_.ExpectedFrames = expectedFrames;
            routeProgress_.ExpectedDiscards = 0;
            routeProgress_.ExpectedHistory = 0;
            routeProgress_.StoreDiscards = false;
        }

        /// <summary>
        /// Must run before BeginTask, since frameFlow_, initialSkips_ and initialDiscards_ feed
        /// CreateResultTasks. Input expects frameFlow_*framesToStore + initialDiscards_: flow 3, 10
        /// frames and 2 discards give 32, or 30 when raw data is not relevant. A frameLimit of 0
        /// means no limit.
        /// </summary>
        internal void ResetAll(long framesToStore, long frameLimit)
        {

            resultWorker_.ClearFinalItem();
            rawFileWorker_.ClearFinalItem();

            rawFileWorker_.ResetWorker();
            resultWorker_.ResetWorker();
            ResetWorker();

            // Frame IDs start at 1, so the first commit begins there.
            pendingMarker_ = 1;
            currentMarker_ = 0; 
            discardsStored_ = 0;
            frameFlow_ = dataRouter_.Route.OutputFormat.FrameFlow.InputFrames.Value;

            initialSkips_ = dataRouter_.Route.OutputFormat.FrameFlow.InitialSkipFrames.Value;
            initialDiscards_ = dataRouter_.Route.InitialDiscardFrames.Value;
            historyOffset_ = initialDiscards_ != initialSkips_ && IsRawRelevant ? initialSkips_ - initialDiscards_ : 0;

            inputProgress_.ResetProgress();
            inputProgress_.ExpectedFrames = frameFlow_ * framesToStore + initialDiscards_;
            inputProgress_.ExpectedDiscards = initialDiscards_;
            inputProgress_.StoreDiscards = IsRawRelevant;
            inputProgress_.ExpectedHistory = initialSkips_ - initialDiscards_;

            if (frameLimit != 0)
                inputProgress_.FrameLimit = frameFlow_ * frameLimit + initialSkips_;
            else
                inputProgress_.FrameLimit = 0;

            routeProgress_.FrameLimit = frameLimit;

            if (!IsRawRelevant)
                inputProgress_.ExpectedFrames -= initialDiscards_;

            initialDiscardHelper_.PrepareWorkSpace(dataRouter_.IsIntermediateDeterministic);
        }

        internal Task BeginTask(long expectedFrames)
        {
            return StartWorker(expectedFrames);
        }

        public bool IsStoring
        {
            get
            {
                lock (isStoringLock_)
                    return isStoring_;
            }
        }

        /// <summary>
        /// An unchanged value succeeds immediately, and an idle router just sets the flag. A busy
        /// router may change it only while input has not completed successfully, adjusting counters
        /// under the same lock first; otherwise false is returned.
        /// </summary>
        public bool TrySetIsStoring(bool isBusy, bool isStoring)
        {
            if(IsStoring == isStoring)
                return true;

            if (!isBusy)
            {
                lock (isStoringLock_)
                    isStoring_ = isStoring;

                return true;
            }
            else
            {
                lock (isStoringLock_)
                {
                    if (!IsInputCompletedSuccessfully)
                    {
                        AdjustCounters(isStoring);
                        isStoring_ = isStoring;
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Reads a 64-bit frame ID stored after each frame's data and marks frames whose ID changed.
    /// </summary>
    internal class NDROHelper
    {
        private int extraOffset_;

        /// <summary>
        /// Last embedded ID seen; it is carried across calls and starts at 0.
        /// </summary>
        private long ndroLastFrame_;
        private bool ndroSaveAll_;

        public NDROHelper(bool ndroSaveAll, int extraOffset)
        {
            ndroSaveAll_ = ndroSaveAll;
            extraOffset_ = extraOffset;
        }

        /// <summary>
        /// Offset is extraOffset_ + Stride*frameIndex + Size. Stride 1024, size 1000, extra 8 and
        /// index 2 give 3056. The value is read in machine byte order.
        /// </summary>
        private long GetFrameId(DataWorkItem workItem, int frameIndex)
        {
            int offset = extraOffset_;
            int offsetFromNextFrame = offset + workItem.RouteFormat.FrameFormat.Stride * frameIndex + workItem.RouteFormat.FrameFormat.Size;
            return BitConverter.ToInt64(workItem.Data, offsetFromNextFrame);
        }

        /// <summary>
        /// Adds the supplement that lets GenerateFrameForUpdate show the newest frame. ndroSaveAll_
        /// adds one saving frames 0 to Frames-1. Each frame is flagged true when its embedded ID
        /// differs from the previous frame's: last 4 and IDs 5,5,6 give true,false,true. The last
        /// ID is returned.
        /// </summary>
        public long ProcessNDRO(DataWorkItem workItem)
        {
            List<bool> intermediateFlags = new List<bool>(workItem.Frames);
            SaveIntermediateSupplement savedFramesSupplement = null;

            if (ndroSaveAll_)
                savedFramesSupplement = SaveIntermediateSupplement.Create(0, workItem.Frames - 1);

            UpdateStatusSupplement updateStatusSupp = UpdateStatusSupplement.Create();
            workItem.AddSupplement(updateStatusSupp);

            for (int i = 0; i < workItem.Frames; i++)
            {
                long newID = GetFrameId(workItem, i);

                if (newID != ndroLastFrame_)
                    intermediateFlags.Add(true);
                else
                    intermediateFlags.Add(false);

                ndroLastFrame_ = newID;
            }

            if(savedFramesSupplement != null)
                workItem.AddSupplement(savedFramesSupplement);

            workItem.ReinterpretIntermediateFrames(IntermediateFramePredicates.NormalIsAdHoc(intermediateFlags));

            return ndroLastFrame_;
        }
    }

    /// <summary>
    /// Final item of a processing run and whether it was aborted.
    /// </summary>
    public class DataProcessingResult
    {
        public bool Aborted { get; private set; }
        public DataWorkItem ResultantWorkItem { get; private set; }

        public DataProcessingResult(DataWorkItem finalItem, bool aborted)
        {
            this.ResultantWorkItem = finalItem;
            this.Aborted = aborted;
        }
    }


    /// <summary>
    /// Groups input, output and storage progress, set only at construction.
    /// </summary>
    public class RouteProgressInfo
    {
        internal RouteProgressInfo(RouteProgress inputProgress, RouteProgress outputProgress, RouteProgress storageProgress)
        {
            InputProgress = inputProgress;
            OutputProgress = outputProgress;
            StorageProgress = storageProgress;
        }

        public RouteProgress InputProgress { get; private set; }
        public RouteProgress OutputProgress { get; private set; }
        public RouteProgress StorageProgress { get; private set; }
    }

    /// <summary>
    /// Carries one work item for route filter handlers.
    /// </summary>
    public class RouteFilterEventArgs : EventArgs
    {
        public RouteFilterEventArgs(DataWorkItem inputItem)
        {
            this.WorkItem = inputItem;
        }

        public DataWorkItem WorkItem
        {
            get;
            private set;
        }
    }
}
