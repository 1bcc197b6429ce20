using System.Linq;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Flips and turns every region: the transpose bit swaps the axes first, then the flip bits
    /// mirror the result (so a quarter turn clockwise is a transpose then a horizontal flip).
    /// </summary>
    public sealed class OrientationCorrectionDataProcess : DataProcess
    {
        private const ImageOrientation flips_ = ImageOrientation.FlipHV;

        public OrientationCorrectionDataProcess(ImageOrientation orientationApplied, DataProcessSource source)
            : base("Orientation Correction", source, GetFrameFlow(orientationApplied))
        {
            OrientationApplied = orientationApplied;
        }

        public ImageOrientation OrientationApplied { get; private set; }

        public static FrameFlow GetFrameFlow(ImageOrientation orientationApplied)
        {
            return FrameFlow.Normal;
        }

        /// <summary>
        /// A transpose swaps each region's width and height.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(ImageOrientation orientationApplied, FrameDataFormat input)
        {
            if (!IsTransposing(orientationApplied))
            {
                return input;
            }
            return Reshape(input, input.PixelFormat, input.RegionFormats.Select(r => DataRegion(r.Height, r.Width)));
        }

        /// <summary>
        /// The regions are placed in the image as the sensor format's orientation shows it, so
        /// they are moved the way the pixels move, and the orientation becomes the current one
        /// followed by the applied one.
        /// </summary>
        public static SensorDataFormat GetOutputSensorFormat(ImageOrientation orientationApplied, SensorDataFormat input)
        {
            if (input == null || orientationApplied == ImageOrientation.Original)
            {
                return input;
            }
            bool transposing = IsTransposing(orientationApplied);
            bool outputTransposed = IsTransposing(input.Orientation) != transposing;
            int width = outputTransposed ? input.SensorHeight : input.SensorWidth;
            int height = outputTransposed ? input.SensorWidth : input.SensorHeight;
            var regions = input.Regions.Select(r =>
            {
                var t = transposing ? new RegionOfInterest(r.Y, r.Height, r.YBinning, r.X, r.Width, r.XBinning) : r;
                int x = (orientationApplied & ImageOrientation.FlipH) != 0 ? width - t.X - t.Width : t.X;
                int y = (orientationApplied & ImageOrientation.FlipV) != 0 ? height - t.Y - t.Height : t.Y;
                return new RegionOfInterest(x, t.Width, t.XBinning, y, t.Height, t.YBinning);
            }).ToList();
            return input.With(orientation: Follow(input.Orientation, orientationApplied),
                              renderedRegions: new RegionOfInterestCollection(regions));
        }

        public override FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputFrameFormat(OrientationApplied, inputFrameFormat);
        }

        public override SensorDataFormat GetOutputSensorFormat(SensorDataFormat inputSensorFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputSensorFormat(OrientationApplied, inputSensorFormat);
        }

        private static bool IsTransposing(ImageOrientation orientation)
        {
            return (orientation & ImageOrientation.Transposed) != 0;
        }

        /// <summary>
        /// The orientation <paramref name="current"/> then <paramref name="applied"/>: a
        /// transpose applied after a flip turns a horizontal flip into a vertical one and back.
        /// An unknown orientation stays unknown.
        /// </summary>
        private static ImageOrientation Follow(ImageOrientation current, ImageOrientation applied)
        {
            if ((current & ~ImageOrientation.RotateFlipHV) != 0)
            {
                return current;
            }
            var currentFlips = current & flips_;
            if (IsTransposing(applied) && (currentFlips == ImageOrientation.FlipH || currentFlips == ImageOrientation.FlipV))
            {
                currentFlips ^= flips_;
            }
            return ((current ^ applied) & ImageOrientation.Transposed) | (currentFlips ^ (applied & flips_));
        }
    }
}
