using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Equality is defined, but ordering and comparison operators are not.
    /// </summary>
    [SuppressMessage("Microsoft", "CA1036")]
    public sealed class RouteDataFormat : IEquatable<RouteDataFormat>
    {
        /// <summary>
        /// Marker for "no sensor" in the sensor-taking With overload: a 1x1 layout with one region.
        /// WithCore matches it by reference and stores null in its place.
        /// </summary>
        private static readonly SensorDataFormat noSensorFormat_ = new SensorDataFormat(1, 1, ImageOrientation.Normal,
            new RegionOfInterestCollection(Enumerable.Repeat(new RegionOfInterest(0, 1, 1, 0, 1, 1), 1)));

        /// <summary>
        /// These shorthand constructors need a non-null sensor format, because GetRegions takes the
        /// frame regions from it and throws on null.
        /// </summary>
        public RouteDataFormat(PixelDataFormat pixelFormat, SensorDataFormat sensorFormat, FrameFlow frameFlow)
            : this(new FrameDataFormat(pixelFormat, GetRegions(sensorFormat)), frameFlow, sensorFormat)
        {
        }

        public RouteDataFormat(PixelDataFormat pixelFormat, SensorDataFormat sensorFormat, Int32 frameStride,
            FrameFlow frameFlow) : this(new FrameDataFormat(pixelFormat, GetRegions(sensorFormat), frameStride),
                frameFlow, sensorFormat)
        {
        }

        public RouteDataFormat(PixelDataFormat pixelFormat, SensorDataFormat sensorFormat, Int32 frameStride,
            MetadataBlockFormat metadataFormat, FrameFlow frameFlow)
            : this(new FrameDataFormat(pixelFormat, GetRegions(sensorFormat), frameStride, metadataFormat), frameFlow,
                sensorFormat)
        {
        }

        /// <summary>
        /// Checks run in order: a null frame format, then a sensor layout mismatch, then a null
        /// frame flow, so a call with several faults reports the first.
        /// </summary>
        public RouteDataFormat(FrameDataFormat frameFormat, FrameFlow frameFlow, SensorDataFormat sensorFormat = null)
        {
            // if no frame format
            if (frameFormat == null)
                throw new ArgumentNullException("frameFormat");

            // if a sensor format exists and its layout doesn't match the frame format
            if (sensorFormat != null &&
                !sensorFormat.Regions.SequenceEqual(frameFormat.RegionFormats, RegionDataFormat.SameLayoutRegionComparer))
                throw new ArgumentException("Sensor format does not match frame format.", "sensorFormat");

            // if no frame flow
            if (frameFlow == null)
                throw new ArgumentNullException("frameFlow");

            // Everything is okay - save values
            FrameFormat = frameFormat;
            FrameFlow = frameFlow;
            // May be null here; equality and ToString both handle a missing sensor format.
            SensorFormat = sensorFormat;
        }

        /// <summary>
        /// Leaves the sensor format as it is, because WithCore receives a null sensor format.
        /// </summary>
        public RouteDataFormat With(PixelDataFormat? pixelFormat = null, Int32? frameStride = null,
            MetadataBlockFormat metadataFormat = null, FrameDataFormat frameFormat = null, FrameFlow frameFlow = null)
        {
            return WithCore(pixelFormat, frameStride, metadataFormat, frameFormat, frameFlow, null);
        }

        /// <summary>
        /// Passing a null sensor format here clears it, since the marker object becomes a null
        /// SensorFormat in the result.
        /// </summary>
        public RouteDataFormat With(SensorDataFormat sensorFormat, PixelDataFormat? pixelFormat = null,
            Int32? frameStride = null, MetadataBlockFormat metadataFormat = null, FrameDataFormat frameFormat = null,
            FrameFlow frameFlow = null)
        {
            return WithCore(pixelFormat, frameStride, metadataFormat, frameFormat, frameFlow,
                sensorFormat ?? noSensorFormat_);
        }

        public FrameDataFormat FrameFormat { get; private set; }

        public FrameFlow FrameFlow { get; private set; }

        public SensorDataFormat SensorFormat { get; private set; }

        public override bool Equals(Object obj)
        {
            return Equals(obj as RouteDataFormat);
        }

        public override Int32 GetHashCode()
        {
            unchecked
            {
                // SensorFormat is left out of the hash, so formats that differ only in sensor get
                // the same hash, which still agrees with Equals. << binds tighter than ^, so only
                // the frame flow hash is shifted.
                return FrameFormat.GetHashCode() ^ FrameFlow.GetHashCode() << 16; 
            }
        }

        public override String ToString()
        {
            return String.Format("{0} @ {1}{2}", FrameFormat, FrameFlow,
                SensorFormat != null ? String.Format(" [{0}]", SensorFormat) : String.Empty);
        }

        /// <summary>
        /// Two null references are equal; a null and a non-null reference are not.
        /// </summary>
        public static Boolean operator ==(RouteDataFormat a, RouteDataFormat b)
        {
            // if both objects or one object is a null reference
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return ReferenceEquals(a, b);
            else
                return a.Equals(b);
        }

        public static Boolean operator !=(RouteDataFormat a, RouteDataFormat b)
        {
            return !(a == b);
        }

        public bool Equals(RouteDataFormat other)
        {
            // if one object is a null reference
            if (ReferenceEquals(other, null))
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // two route formats are equal if their individual components are equal
            return FrameFormat == other.FrameFormat && FrameFlow == other.FrameFlow && SensorFormat == other.SensorFormat;
        }

        private static RegionOfInterestCollection GetRegions(SensorDataFormat sensorFormat)
        {
            if (sensorFormat == null)
                throw new ArgumentNullException("sensorFormat");

            return sensorFormat.Regions;
        }

        /// <summary>
        /// Any given component must agree with an explicit frame format; conflicting values throw
        /// instead of one silently overriding another.
        /// </summary>
        private RouteDataFormat WithCore(PixelDataFormat? pixelFormat = null, Int32? frameStride = null,
            MetadataBlockFormat metadataFormat = null, FrameDataFormat frameFormat = null, FrameFlow frameFlow = null,
            SensorDataFormat sensorFormat = null)
        {
            // if the pixel format exists, frame format exists, and the two differ
            if (pixelFormat.HasValue && frameFormat != null && pixelFormat != frameFormat.PixelFormat)
                throw new ArgumentException("Frame format does not match pixel format.", "frameFormat");

            // if the frame stride exists, the frame format exists, and the two differ
            if (frameStride.HasValue && frameFormat != null && frameStride != frameFormat.Stride)
                throw new ArgumentException("Frame format does not match frame stride.", "format");

            // if the metadata format exists, frame format exists, and the two differ
            if (metadataFormat != null && frameFormat != null && metadataFormat != frameFormat.MetadataFormat)
                throw new ArgumentException("Frame format does not match metadata block format.", "frameFormat");

            // if the sensor format exists and it is not the static object
            var adjustedSensorFormat = sensorFormat != null && !ReferenceEquals(sensorFormat, noSensorFormat_)
                ? sensorFormat
                : null;

            // if the frame format exists, adjusted sensor format exists, and the sensor and frame format regions differ
            if (frameFormat != null && adjustedSensorFormat != null &&
                !adjustedSensorFormat.Regions.SequenceEqual(frameFormat.RegionFormats,
                    RegionDataFormat.SameLayoutRegionComparer))
                throw new ArgumentException("Sensor format does not match frame format.", "sensorFormat");

            // if the pixel format exists, frame stride exists, metadata format differs, or the sensor format differss
            var hasFrameFormatAspects = pixelFormat.HasValue || frameStride.HasValue ||
                                        metadataFormat != null || adjustedSensorFormat != null;

            // if the frame format does not exist
            if (frameFormat == null)

                // if any aspects of the formatare present
                if (hasFrameFormatAspects)

                    // make a new frame format based on the current frame format, overlaying the 
                    // arguments written by the user
                    frameFormat = FrameFormat.With(pixelFormat, adjustedSensorFormat != null ? adjustedSensorFormat.Regions : null,
                        metadataBlockFormat: metadataFormat, strideInPixels: frameStride);

            // if the frame format exists
            // and it is either different form the current frame format or
            if (frameFormat != null && frameFormat != FrameFormat ||
                // the frame flow exists and differs from the current frame flow or
                frameFlow != null && frameFlow != FrameFlow ||
                // the sensor format exists and is different from the current sensor format
                sensorFormat != null && adjustedSensorFormat != SensorFormat)

                // render a new route format
                return new RouteDataFormat(frameFormat ?? FrameFormat, frameFlow ?? FrameFlow,
                    sensorFormat != null ? adjustedSensorFormat : SensorFormat);

            // otherwise, we didn't render anything new so return the current object
            return this;
        }
    }
}
