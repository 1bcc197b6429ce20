using System.Collections.Generic;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// The per-frame metadata an acquisition or an input file carries in each frame's trailer.
    /// </summary>
    public class MetaDataTrackingComponents
    {
        public MetaDataTrackingComponents(List<TimeStamp> timeStamps, FrameTracking frameTracking, List<TrackingComponent> gateTracking, List<TrackingComponent> modulationTracking, int frameStride)
        {
            ListOfTimeStamps = timeStamps;
            FrameTracking = frameTracking;
            ListOfGateTracking = gateTracking;
            ListOfModulationTracking = modulationTracking;
            FrameStride = frameStride;
        }

        public List<TimeStamp> ListOfTimeStamps { get; }
        public FrameTracking FrameTracking { get; }
        public List<TrackingComponent> ListOfGateTracking { get; }
        public List<TrackingComponent> ListOfModulationTracking { get; }
        /// <summary>Bytes per frame, trailer included.</summary>
        public int FrameStride { get; }
    }
}
