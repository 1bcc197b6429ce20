using System.Collections.Generic;
using System.Linq;

using TorleTo.SupportServices.Extensions;

using TorleTo.DataStorage;

using MediaCy.IQL.Operations;
	
namespace TorleTo.DataProcessing
{
    // Archive to hold a frame for each route member with a history.
    internal class HistoricalDataArchive
    {
        /// <summary>
        /// Rebuilt from scratch on each BuildHistoricalMap call, so earlier entries and their
        /// buffered items are dropped.
        /// </summary>
        private List<HistoricalPassThrough> historicalMap_;

        // Builds the frame reference archive to hold the frames needed for processes accessed historically.
        // The map is not complete until the routing is configured with all IQL expressions set. If at this point, no
        // data is expected until Start is called, then this map can be rebuilt then based on the set IQL.
        internal List<HistoricalPassThrough> BuildHistoricalMap(List<DataWorker> route, bool secondary)
        {
            historicalMap_ = new List<HistoricalPassThrough>();
            int index = 0;
            foreach (DataWorker worker in route)
            {
                if (secondary)
                {
                    // Make sure worker's process is a binary process and it's secondary input source is a historic data process data source. 
                    if (worker.DataProcess is BinaryDataProcess)
                    {
                        BinaryDataProcess binProc = (BinaryDataProcess)worker.DataProcess;
                        if (binProc.SecondaryInputSource is HistoricDataProcessDataSource)
                        {
                            // Make an entry in the historical map that describes the worker which provides the historic work frame.
                            HistoricDataProcessDataSource histSource = (HistoricDataProcessDataSource)binProc.SecondaryInputSource;
                            // HistoricProcessOffset is added to the current position; for example
                            // a worker at index 1 with offset -3 gives -2, so there is no source
                            // worker.
                            if (index + histSource.HistoricProcessOffset < 0)
                            {
                                // Special case of zero length history.
                                historicalMap_.Add(new HistoricalPassThrough(null, worker));
                            }
                            else
                            {
                                // Otherwise look back in processing history.
                                historicalMap_.Add(new HistoricalPassThrough(route[index + histSource.HistoricProcessOffset], worker));
                            }
                        }
                    }
                }
                else
                {
                    // Make sure worker's process source is a historic data process data source. 
                    if (worker.DataProcess.PrimaryInputSource is HistoricDataProcessDataSource)
                    {
                        // Make an entry in the historical map that describes the worker which provides the historic work frame.
                        HistoricDataProcessDataSource histSource = (HistoricDataProcessDataSource)worker.DataProcess.PrimaryInputSource;
                        if (index + histSource.HistoricProcessOffset < 0)
                        {
                            // Special case of zero length history.
                            historicalMap_.Add(new HistoricalPassThrough(null, worker));
                        }
                        else
                        {
                            // Otherwise look back in processing history.
                            historicalMap_.Add(new HistoricalPassThrough(route[index + histSource.HistoricProcessOffset], worker));
                        }
                    }
                }
                index++;
            }
            return historicalMap_;
        }

        // The the last historic item from the worker for a given worker.
        internal DataWorkItem GetItemFromHistory(DataWorker key)
        {
            // Returns the first entry for the sink; null when the worker has no historical entry.
            HistoricalPassThrough pass = historicalMap_.Find(x => x.WorkerSink == key);
            if (pass != null)
                return pass.GetItemFromHistory();
            else
                return null;
        }
    }

    // Used to describe a source worker and sink worker relationship for historical passing of data.
    internal class HistoricalPassThrough
    {
        internal DataWorker WorkerSource { get; private set; }
        internal DataWorker WorkerSink { get; private set; }
        private DataWorkItem bufferedItem_;

        internal HistoricalPassThrough(DataWorker sourceWorker, DataWorker sinkWorker)
        {
            WorkerSource = sourceWorker;
            WorkerSink = sinkWorker;
        }

        // Gets a sink worker's work item from the history, not removing it from the history.
        internal DataWorkItem GetItemFromHistory()
        {
            return bufferedItem_;
        }

        // Push a sink worker's work item into the history, not removing it from the history.
        internal void PutItemToHistory(DataWorkItem workItem, bool copyRequired)
        {
            // Sometimes the HistoricalPassThrough may reassociate a recycled work item with itself.
            if (copyRequired)
            {
                // Copying keeps the buffered item independent of a work item that the caller may
                // recycle.
                bufferedItem_ = DataWorkItem.Copy(workItem, true);
            }
            else
            {
                bufferedItem_ = workItem;
            }
        }
    }

    // Used by the FrameHistoryDataProcessor to put up frame in the history.
    internal class HistoricalProcessItems
    {
        private List<DataWorkItem> historicalItems_ = new List<DataWorkItem>();
        private HistoricalCountingMode mode_;
        private int frameOffset_;
        private int normalFrames_;
        private int skipCount_;
        private int currentSkips_;
        private long latestId_;
        private DataWorkItem lastIntermediate_;

        /// <summary>
        /// The offset comes from HistoricFrameOffset, else FrameNumber, else 0; a FrameNumber
        /// always selects Absolute mode even when an offset is also set.
        /// </summary>
        internal HistoricalProcessItems(FrameHistoryDataProcess fhd)
        {
            frameOffset_ = fhd.HistoricFrameOffset.HasValue? fhd.HistoricFrameOffset.Value : 
                fhd.FrameNumber.HasValue? fhd.FrameNumber.Value : 0;
            if (fhd.FrameNumber.HasValue)
            {
                mode_ = HistoricalCountingMode.Absolute;
            }
            else if (fhd.IsHistoryWindowed.HasValue && frameOffset_ != 0 ? fhd.IsHistoryWindowed.Value : true)
            {
                /// Windowed history is where a sliding window of historic frame offset frames are buffered up and only the last one
                /// is available for history.
                /// Example: Historic Frame Offset = -2,so each frame is buffered in a 3 frame FIFO sliding window. The oldest frame is popped
                /// off the front who's index is 0. The queue is  0 -> 1 -> 2. As soon as a 3rd frame is added the 0 index is the oldest and it pops off,
                /// the queue becomes 1 -> 2 -> 3, where the index 3 is the most recent and 1 is the oldest.  Once the buffer is full of this specific
                /// length, we keep using the last frame in the sliding window given the specific offset.  Once it re-buffers to capacity, the next frame
                /// is available for the historical map pass off.
                mode_ = HistoricalCountingMode.Windowed;
            }
            else
            {
                /// Not Windowed history skips frames and only returns certain frames.
                /// Example: Historic Frame Offset = -1, this means only keep the last frame and use the previous frame as the 
                /// historic info. The first skip is read into the actual buffer (count of 1, the current skip count). The second 
                /// skip is not stored and ignored (count of 2). At the third skip, the item held in reserve (the count of 2) is
                /// cleared.  Then it rebuilds into and is available at count 1. The next 2 frames use the first frame in the
                /// buffer (count of 1). Note that the count is used as the denominator to set the need to do a clear modulus count
                /// for the data.  If the set offset is -3, then we buffer up 1 frame, skip 2, buffer up 1, skip 2, then the
                /// next 2 frames use the previous buffered up frame.
                mode_ = HistoricalCountingMode.NotWindowed;
                // Reached only with a nonzero offset, which here must come from
                // HistoricFrameOffset; an offset of -1 gives a cycle of 2 and -3 gives 4.
                skipCount_ = -fhd.HistoricFrameOffset.Value + 1;
                currentSkips_ = 0;
            }
            normalFrames_ = 0;
        }
        private enum HistoricalCountingMode
        {
            Windowed,
            NotWindowed,
            Absolute
        }

        private DataWorkItem GetItemFromHistory()
        {
            // A pending intermediate item takes precedence over every buffered frame.
            DataWorkItem item = lastIntermediate_;
            if (item == null)
            {
                switch (mode_)
                {
                    case HistoricalCountingMode.Windowed:
                        // The item to return from the buffered list is the first item from the list.
                        if (historicalItems_.Count >= -frameOffset_ + 1)
                            item = historicalItems_[0];
                        break;
                    case HistoricalCountingMode.Absolute:
                        // get the first item from buffer and return it,
                        // if an item already was handed out, then recycle this 
                        // item and use the existing copy
                        if (historicalItems_.Count > 0)
                            item = DataWorkItem.Copy(historicalItems_[0], true);
                        break;
                    case HistoricalCountingMode.NotWindowed:
                        // if we are not skipping a buffered frame, then we can return it
                        // if not then fall through and use the last buffered frame (if there is one)
                        if (currentSkips_ % skipCount_ == 0) // 1 % 2
                            item = historicalItems_[0]; // skips will be 2 or 0
                        break;
                }
                // if there are no buffered items, then our first request is just a placeholder which should be recycled
                // when the next inbound frame comes by
                if (historicalItems_.Count > 0 && item == null)
                {
                    item = CopyAsIntermediate(historicalItems_[historicalItems_.Count - 1]);
                }
            }
            // Set our item to be at the inbound frame. This will possibly keep the stride count in sync...
            item.ID = latestId_;
            return item;
        }

        // The returned frame is copied for the historical process' use and provided with a 1x1 0 fill frame. The term
        // intermediate is confusing in this case.
        internal static DataWorkItem CopyAsIntermediate(DataWorkItem workItem)
        {
            DataWorkItem newItem = DataWorkItem.Copy(workItem, true);
            // The copy has its frames reinterpreted as intermediate, so it travels as a
            // placeholder rather than a real frame.
            newItem.ReinterpretIntermediateFrames(true);
            return newItem;
        }

        internal DataWorkItem ProcessHistory(DataWorkItem workItem)
        {
            // Order matters: buffer the incoming frame, choose the output, then trim, so a frame
            // can be both added and returned in one call.
            BuildHistoricalItems(workItem);
            DataWorkItem returnItem = GetItemFromHistory();
            RemoveFirstItem();
            return returnItem;
        }

        // In certain circumstances, intermediate work items need to track incoming work items so we can retrieve the
        // current ID of normal work items. We don't recycle these intermediate items when we don't need to buffer.
        // Instead we link them forward to the next arriving frame or back to the last buffered up work item.
        private void BuildHistoricalItems(DataWorkItem workItem)
        {
            // Recorded before any early return, so even a recycled incoming frame updates the ID
            // stamped on output.
            latestId_ = workItem.ID;
            // We don't buffer up when we sink an item back into history. So the next frame's ID won't match and we need 
            // to ignore this one altogether.
            if (mode_ == HistoricalCountingMode.Absolute)
            {
                // Once the absolute reference frame is held, every later incoming item is
                // recycled.
                if (historicalItems_.Count > 0)
                {
                    workItem.Recycle();
                    return;
                }
            }
            // Only non-intermediate frames are counted or buffered; intermediate frames just
            // become the pending item.
            if (!workItem.IsIntermediateFrame(0))
            {
                switch (mode_)
                {
                    case HistoricalCountingMode.Windowed:
                        normalFrames_++;
                        historicalItems_.Add(workItem);
                        break;
                    case HistoricalCountingMode.NotWindowed:
                        // if skips is equal to the length of the history, then we get a fresh frame
                        // for the history
                        currentSkips_ += 1;
                        // The first frame of each cycle is buffered, the last in the cycle is
                        // recycled, and the ones between are held as placeholders.
                        if (currentSkips_ == 1)
                        {
                            historicalItems_.Add(workItem);
                        }
                        else if (currentSkips_ == skipCount_)
                        {
                            // skipping this frame
                            workItem.Recycle();
                        }
                        else
                        {
                            // The last intermediate is maintained only for the purpose of updating its latestId_
                            // when this historical section drains. A better scheme would involve a mutable ID.
                            lastIntermediate_ = workItem;
                            lastIntermediate_.ReinterpretIntermediateFrames(true);
                        }
                        break;
                    case HistoricalCountingMode.Absolute:
                        normalFrames_++;
                        // Only the frame whose 1-based count equals FrameNumber is kept; earlier
                        // frames pass through as placeholders.
                        if (normalFrames_ == frameOffset_)
                        {
                            historicalItems_.Add(workItem);
                        }
                        else
                        {
                            // The last intermediate is maintained only for the purpose of updating its latestId_
                            // when this historical section drains. A better scheme would involve a mutable ID.
                            lastIntermediate_ = workItem;
                            lastIntermediate_.ReinterpretIntermediateFrames(true);
                        }
                        break;
                }
            }
            else
            {
                lastIntermediate_ = workItem;
            }
        }

        private void RemoveFirstItem()
        {
            // When a placeholder was pending, it is only released and the buffer is left untouched
            // for this call.
            if (lastIntermediate_ != null)
            {
                lastIntermediate_ = null;
                return;
            }
            if (historicalItems_.Count == 0)
                return;
            switch (mode_)
            {
                case HistoricalCountingMode.Windowed:
                       /// The last buffered item is always held in reserve, so we will always have at least
                       /// one item in the buffer.
                        while (historicalItems_.Count >= -frameOffset_ + 1)
                        {
                            historicalItems_.RemoveAt(0);
                        }
                    break;
                case HistoricalCountingMode.NotWindowed:
                    // At the end of each cycle the count resets and the buffered frame is dropped
                    // without recycling.
                    if (currentSkips_ % skipCount_ == 0)
                    {
                        currentSkips_ = 0;
                        historicalItems_.Clear();
                    }
                    break;
            }
        }

        internal void ClearAll()
        {
            // The pending intermediate item is not recycled here, only the buffered frames.
            foreach (DataWorkItem workItem in historicalItems_)
            {
                if (workItem != null)
                    workItem.Recycle();
            }
            historicalItems_.Clear();
        }
    }

    // Used by the DataFileDataSource to put up frames in the history.
    internal class DataFileWorkItemSource
    {
        private FrameHistoryDataProcess historicalProcess_;
        private DataFileDataSource dataFileSource_;
        private DataWorkerReferenceFile dataReferenceFile_;
        private int referenceFrameIndex_ = 0;
        private int referenceFrameLimit_ = 0;
        private DataWorkItem fixedFrameItem_;

        internal DataFileWorkItemSource(DataFileDataSource fileSource, FrameHistoryDataProcess historicalProcess)
        {
            dataFileSource_ = fileSource;
            historicalProcess_ = historicalProcess;
            Initialize();
        }

        internal void ClearAll()
        {
            if (fixedFrameItem_ != null)
            {
                fixedFrameItem_.Recycle();
            }
        }

        private void Initialize()
        {
            dataReferenceFile_ = new DataWorkerReferenceFile(dataFileSource_.DataFileFullPath);
            DataFileInfo info;
            if (DataFileInfo.TryGet(dataFileSource_.DataFileFullPath, out info) == DataFileInfoError.None)
            {
                // When the file info cannot be read the limit stays 0.
                referenceFrameLimit_ = (int)info.Frames;
            }
            if (historicalProcess_ != null)
            {
                // If this frame is the fixed reference frame, hold for this type.
                if (historicalProcess_.FrameNumber != null)
                {
                    // FrameNumber is 1-based, so FrameNumber 1 reads frame index 0 of the file.
                    fixedFrameItem_ = dataReferenceFile_.GetDataWorkItemReference(1, historicalProcess_.FrameNumber.Value - 1);
                }
            }
        }

        internal DataWorkItem PullNextReferenceFrame()
        {
            // With a fixed reference frame every call returns a fresh copy and the cycle index
            // never advances.
            if (fixedFrameItem_ != null)
            {
                // Return a copy of the frame held in reserve.
                return DataWorkItem.Copy(fixedFrameItem_, true);
            }
            // First, increment the frame reference and assume a worker for the work item and the frame number from the file
            // equals the refrence frame.
            long referenceWorkCount = referenceFrameIndex_;
            // Handle wrap of frames as well as worker ID vs. frame number 
            if (referenceFrameIndex_ < referenceFrameLimit_)
            {
                referenceWorkCount = referenceFrameIndex_;
            }
            else
            {
                // Wraps past the end of the file; with a limit of 5, the sixth call reads frame 0
                // again. A limit of 0 divides by zero here.
                referenceWorkCount = referenceFrameIndex_ % referenceFrameLimit_;
            }
            // Increment the frame reference before getting a data work item.
            referenceFrameIndex_++;
            // The first argument is the count after incrementing, so the first pulled frame is
            // numbered 1.
            DataWorkItem item = dataReferenceFile_.GetDataWorkItemReference(referenceFrameIndex_, 
                referenceFrameLimit_ == 1? 0 : (int)referenceWorkCount);
            return item;
        }
    }
}
