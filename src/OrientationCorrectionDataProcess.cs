using System.Linq;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Flips and turns every region: the flip bits mirror it first, then the rotate bit turns the
    /// result a quarter clockwise.
    /// </summary>
    public sealed class OrientationCorrectionDataProcess : DataProcess
    {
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
        /// A quarter turn swaps each region's width and height.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(ImageOrientation orientationApplied, FrameDataFormat input)
        {
            if (!IsTurning(orientationApplied))
            {
                return input;
            }
            return Reshape(input, input.PixelFormat, input.RegionFormats.Select(r => DataRegion(r.Height, r.Width)));
        }

        /// <summary>
        /// The regions are placed in the image as the sensor format's orientation shows it, so
        /// they are moved the way the pixels move; the sensor keeps its size, and the orientation
        /// becomes the current one followed by the applied one.
        /// </summary>
        public static SensorDataFormat GetOutputSensorFormat(ImageOrientation orientationApplied, SensorDataFormat input)
        {
            if (input == null || orientationApplied == ImageOrientation.Original)
            {
                return input;
            }
            bool turned = IsTurning(input.Orientation);
            int width = turned ? input.SensorHeight : input.SensorWidth;
            int height = turned ? input.SensorWidth : input.SensorHeight;
            var regions = input.Regions.Select(r =>
            {
                int x = (orientationApplied & ImageOrientation.FlipH) != 0 ? width - r.X - r.Width : r.X;
                int y = (orientationApplied & ImageOrientation.FlipV) != 0 ? height - r.Y - r.Height : r.Y;
                return IsTurning(orientationApplied)
                    ? new RegionOfInterest(height - y - r.Height, r.Height, r.YBinning, x, r.Width, r.XBinning)
                    : new RegionOfInterest(x, r.Width, r.XBinning, y, r.Height, r.YBinning);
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

        private static bool IsTurning(ImageOrientation orientation)
        {
            return (orientation & ImageOrientation.Rotate) != 0;
        }

        /// <summary>
        /// The orientation <paramref name="current"/> then <paramref name="applied"/>, composed as
        /// OutputFilePostProcess.ResultantOrientaion composes them: after a quarter turn, a flip is
        /// the other flip before it, and a second quarter turn makes both flips. An unknown
        /// orientation stays unknown.
        /// </summary>
        private static ImageOrientation Follow(ImageOrientation current, ImageOrientation applied)
        {
            if ((current & ~ImageOrientation.RotateFlipHV) != 0)
            {
                return current;
            }
            if (!IsTurning(current))
            {
                return current ^ applied;
            }
            var flips = ((applied & ImageOrientation.FlipH) != 0 ? ImageOrientation.FlipV : ImageOrientation.Original) |
                        ((applied & ImageOrientation.FlipV) != 0 ? ImageOrientation.FlipH : ImageOrientation.Original);
            return current ^ flips ^ (IsTurning(applied) ? ImageOrientation.RotateFlipHV : ImageOrientation.Original);
        }
    }
}
