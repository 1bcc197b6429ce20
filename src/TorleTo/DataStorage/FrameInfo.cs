using System.Collections.Generic;
using System.Drawing;
using TorleTo.SensingDevices;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// What a writer needs to describe the frames of a new file. Either RegionsOfInterest (sensor
    /// regions) or RegionFormats (data sizes only) is set. Size counts the region data of a
    /// frame, Stride the bytes per frame including the metadata trailer.
    /// </summary>
    public class FrameInfo
    {
        public FrameInfo()
        {
            CCDInformation = new CCDInfo(0, 0, ImageOrientation.Normal, 0);
            Tracking = new FrameTracking(false, 0);
            TimeStamps = new List<TimeStamp>();
            GateTrackingComponents = new List<TrackingComponent>();
            ModulationTrackingComponents = new List<TrackingComponent>();
        }

        public RegionOfInterestCollection RegionsOfInterest { get; set; }
        public List<RegionDataFormat> RegionFormats { get; set; }
        public int Size { get; set; }
        public int Stride { get; set; }
        public int ReadoutStride { get; set; }
        /// <summary>Frames the caller expects to write.</summary>
        public long Count { get; set; }
        /// <summary>Bounding width and height of the regions, written into the binary header.</summary>
        public Size LegacySize;
        public CCDInfo CCDInformation { get; }
        public PixelDataFormat PixelFormat { get; set; }
        public List<TimeStamp> TimeStamps { get; set; }
        public FrameTracking Tracking { get; }
        public List<TrackingComponent> GateTrackingComponents { get; set; }
        public List<TrackingComponent> ModulationTrackingComponents { get; set; }

        /// <summary>
        /// True when any gate or modulation value is tracked, so a MonotonicDetector is needed.
        /// </summary>
        public bool IsTrackingEnable
        {
            get { return GetTrackingComponenets().Exists(c => c.Enabled); }
        }

        /// <summary>
        /// The gate components, then the modulation components.
        /// </summary>
        public List<TrackingComponent> GetTrackingComponenets()
        {
            var components = new List<TrackingComponent>(GateTrackingComponents);
            components.AddRange(ModulationTrackingComponents);
            return components;
        }
    }
}
