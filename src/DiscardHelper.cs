using System.Collections.Generic;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Helper object implementing discard behaviors for data routes.
    /// </summary>
    internal class DiscardHelper
    {
        /// <summary>
        /// Number of frames discarded so far.
        /// </summary>
        private long framesDiscarded_;
        
        /// <summary>
        /// Number of frames processed so far.
        /// Only meaningful for deterministic discard.
        /// </summary>
        private long processedFrames_;

        /// <summary>
        /// Data route whose state is being managed/exposed by this helper.
        /// </summary>
        private DataRoute route_;

        /// <summary>
        /// True if the data routes' intermediate frames are deterministic.
        /// </summary>
        private bool isDeterministic_;
        
        /// <summary>
        /// Construct a new discard helper.
        /// </summary>
        /// <param name="route">Route whose behavior is to be managed/exposed by this helper.</param>
        public DiscardHelper(DataRoute route)
        {
            route_ = route;
        }

        /// <summary>
        /// Reshapes the saver supplemental to respect the given discard boundary (if any).
        /// </summary>
        /// <param name="workItem">Data work item.</param>
        /// <param name="lastDiscardID">ID of the last discarded frame before the discards finished, or 0 if it doesn't apply.</param>
        private void HandleSupplemental(DataWorkItem workItem, long lastDiscardID)
        {
            SaveIntermediateSupplement saver = workItem.TryGetSupplement<SaveIntermediateSupplement>();
            if (saver != null)
            {
                if ((lastDiscardID != 0) && (lastDiscardID != workItem.ID))
                {
                    // Sets the save start to the frame right after the last discard within this
                    // item. For 10 frames, ID 100 and last discard 95, count is 10 - 5 - 1 = 4, so
                    // saving starts at index 5. When the discard boundary falls on the item's last
                    // frame, or no boundary applies, the saver is removed instead.
                    int count = workItem.Frames - (int)(workItem.ID - lastDiscardID) - 1;
                    saver.StartingFrameIndex = count + 1;
                }
                else
                    workItem.RemoveSupplement(saver);
            }
        }

        /// <summary>
        /// Implements a deterministic discard scheme in chunks of intermediate frames.
        /// </summary>
        /// <param name="workItem">Work item containing data to be processed.</param>
        /// <param name="initialDiscards">Initial discards to perform.</param>
        private void HandleDeterministicDiscards(DataWorkItem workItem, long initialDiscards)
        {
            // Do a careful analysis of the rooted delivery in the work item, including it's 1-to-n things.
            workItem.ReinterpretIntermediateFrames(
                IntermediateFramePredicates.NormalIsMultiple(route_.InputFormat.FrameFlow.InputFrames.Value,
                                                             processedFrames_,
                                                             route_.InputFormat.FrameFlow.InitialSkipFrames.Value + route_.InitialDiscardFrames.Value));
            // Update the number of frames we've seen in deterministic mode.
            processedFrames_ += workItem.Frames;
            //  Compute the max(0, (num-initial)/framecount) of such items and then clamp with the desired total count.
            framesDiscarded_ = (processedFrames_ - route_.InputFormat.FrameFlow.InitialSkipFrames.Value) / route_.InputFormat.FrameFlow.InputFrames.Value;
            // Clamped to 0 while the initial skip frames are still arriving, and to the requested
            // total afterwards. For example, with 3 input frames per result and 2 skipped, 11
            // processed frames gives (11 - 2) / 3 = 3 discards.
            framesDiscarded_ = System.Math.Min(System.Math.Max(framesDiscarded_, 0L), route_.InitialDiscardFrames.Value);
            // Track the last frame ID so that the supplemental can be reshaped accordingly.
            long lastDiscarded = 0L;
            // A boundary ID is set only once the full discard count is reached, and is then
            // recomputed for every later item; an item wholly after it passes through unchanged.
            if (framesDiscarded_ == initialDiscards)
                lastDiscarded = (framesDiscarded_ * route_.InputFormat.FrameFlow.InputFrames.Value) + route_.InputFormat.FrameFlow.InitialSkipFrames.Value;
            if ((lastDiscarded == 0L) || (lastDiscarded > workItem.ID - workItem.Frames))
                HandleSupplemental(workItem, lastDiscarded);
        }

        /// <summary>
        /// Implements a non-deterministic discard scheme in arbitrary groups of intermediate frames.
        /// </summary>
        /// <param name="workItem">Work item containing data to be processed.</param>
        /// <param name="initialDiscards">Initial discards to perform.</param>
        private void HandleAdHocDiscards(DataWorkItem workItem, long initialDiscards)
        {
            long lastDiscarded = (long)0;
            // Once all discards are done, later work items pass through unchanged, including any
            // saver supplement.
            if (framesDiscarded_ < initialDiscards)
            {
                List<bool> realFrameTags = new List<bool>(workItem.Frames);
                for (int i = 0; i < workItem.Frames; ++i)
                {
                    // Intermediate frames never count toward discards; only real frames are
                    // consumed.
                    if (workItem.IsIntermediateFrame(i))
                        realFrameTags.Add(false);
                    else if (framesDiscarded_ < initialDiscards)
                    {
                        realFrameTags.Add(false);
                        ++framesDiscarded_;
                        if (framesDiscarded_ == initialDiscards)
                            lastDiscarded = workItem.ID - (workItem.Frames - (i + 1));
                    }
                    else
                        realFrameTags.Add(true);
                }
                workItem.ReinterpretIntermediateFrames(IntermediateFramePredicates.NormalIsAdHoc(realFrameTags));
                HandleSupplemental(workItem, lastDiscarded);
            }
        }
  
        /// <summary>
        /// Prepares our work space for executing a fresh data stream.
        /// </summary>
        /// <param name="isIntermediateDeterministic">
        /// True if supplemental penetration is deterministic; false if non-deterministic.
        /// </param>
        internal void PrepareWorkSpace(bool isIntermediateDeterministic)
        {
            framesDiscarded_ = (long)0;
            processedFrames_ = (long)0;
            isDeterministic_ = isIntermediateDeterministic;
        }

        /// <summary>
        /// Handles a discard programmed into the route.
        /// </summary>
        /// <param name="workItem">Work item containing data to be processed.</param>
        /// <returns>A data work item indicating the post-discard state of the stream.</returns>
        internal DataWorkItem OnProcess(DataWorkItem workItem)
        {            
            if (route_.InitialDiscardFrames > (long)0)
            {
                if (isDeterministic_)
                    HandleDeterministicDiscards(workItem, route_.InitialDiscardFrames.Value);
                else
                    HandleAdHocDiscards(workItem, route_.InitialDiscardFrames.Value);
            }
            return workItem;
        }

        /// <summary>
        /// Get relevant frame flow to anticipate supplemental for implementing discards.
        /// </summary>
        /// <param name="discards">User-specified discards on input.</param>
        /// <returns>Non-null frame flow appropriate to anticipate later discards.</returns>
        public static FrameFlow GetFrameFlow(long? discards)
        {
            // A zero discard count keeps the normal flow. Otherwise the flow passes one frame per
            // step with the discards as skipped frames, including when discards is null.
            return ((discards == (long)0) ? FrameFlow.Normal :
                new FrameFlow((long)1, discards, discards));
        }

        /// <summary>
        /// Get relevant sensor format to anticipate suppliemental for implementing discards.
        /// </summary>
        /// <param name="initialDiscards">User-specified discards on input.</param>
        /// <param name="sensorFormat">Sensor format in the absence of discards.</param>
        /// <returns>Sensor format appropriate to anticipate later discards.</returns>
        public static SensorDataFormat GetOutputSensorFormat(long? initialDiscards, SensorDataFormat sensorFormat)
        {
            return sensorFormat;
        }

        /// <summary>
        /// Get relevant frame format to anticipate supplemental for implementing discards.
        /// </summary>
        /// <param name="initialDiscards">User-specified discards on input.</param>
        /// <param name="frameFormat">Frame format in the absence of discards.</param>
        /// <returns>Frame format, with frame count and total extent, appropriate to anticipate later discards.</returns>
        public static FrameDataFormat GetOutputFrameFormat(long? initialDiscards, FrameDataFormat frameFormat)
        {
            return frameFormat;
        }
     }
}
