using System;
using TorleTo.SensingDevices;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// Where a frame's data comes from on the sensor: the sensor's size, the orientation of the
    /// image and the readout regions that make up the frame.
    /// </summary>
    public sealed class SensorDataFormat
    {
        public SensorDataFormat(int sensorWidth, int sensorHeight, ImageOrientation orientation, RegionOfInterestCollection regions)
        {
            SensorWidth = sensorWidth;
            SensorHeight = sensorHeight;
            Orientation = orientation;
            Regions = regions;
        }

        public int SensorWidth { get; }
        public int SensorHeight { get; }
        public ImageOrientation Orientation { get; }
        public RegionOfInterestCollection Regions { get; }

        /// <summary>
        /// This format with the given parts replaced; <paramref name="renderedRegions"/> are the new
        /// regions.
        /// </summary>
        public SensorDataFormat With(int? sensorWidth = null, int? sensorHeight = null, ImageOrientation? orientation = null,
            RegionOfInterestCollection renderedRegions = null)
        {
            return new SensorDataFormat(sensorWidth ?? SensorWidth, sensorHeight ?? SensorHeight, orientation ?? Orientation,
                renderedRegions ?? Regions);
        }

        public override bool Equals(object obj)
        {
            var other = obj as SensorDataFormat;
            return other != null && SensorWidth == other.SensorWidth && SensorHeight == other.SensorHeight &&
                   Orientation == other.Orientation && Regions.Equals(other.Regions);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(SensorWidth, SensorHeight, Orientation, Regions);
        }

        public static bool operator ==(SensorDataFormat a, SensorDataFormat b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(SensorDataFormat a, SensorDataFormat b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return string.Format("{0}x{1} {2} {3}", SensorWidth, SensorHeight, Orientation, Regions);
        }
    }
}
