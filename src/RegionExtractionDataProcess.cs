/*
 * Keeps a single region of each frame. The frame format becomes one region with that region's
 * width and height in the same pixel format, and the sensor format keeps only the sensor region at
 * the same index. Frame flow is always Normal. The instance overrides pass RegionIndex to the
 * static methods.
 */
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Keeps only one region (zero-based RegionIndex) of every frame.
    /// </summary>
    public sealed class RegionExtractionDataProcess : DataProcess
    {
        public RegionExtractionDataProcess(int regionIndex, DataProcessSource source)
            : base("RegionExtraction", source, GetFrameFlow(regionIndex))
        {
            RegionIndex = regionIndex;
        }

        public int RegionIndex { get; private set; }

        public static FrameFlow GetFrameFlow(int regionIndex)
        {
            return FrameFlow.Normal;
        }

        public static FrameDataFormat GetOutputFrameFormat(int regionIndex, FrameDataFormat input)
        {
            // regionIndex must be below the region count, or the indexer throws; it is not checked
            // here.
            var region = input.RegionFormats[regionIndex];
            return Reshape(input, input.PixelFormat, new[] { DataRegion(region.Width, region.Height) });
        }

        public static SensorDataFormat GetOutputSensorFormat(int regionIndex, SensorDataFormat input)
        {
            // A null sensor format stays null, as in the other steps.
            return input == null ? null : Rerender(input, new[] { input.Regions[regionIndex] });
        }

        public override FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            // Only the step's direct input matters; the formula-level formats are ignored.
            return GetOutputFrameFormat(RegionIndex, inputFrameFormat);
        }

        public override SensorDataFormat GetOutputSensorFormat(SensorDataFormat inputSensorFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputSensorFormat(RegionIndex, inputSensorFormat);
        }
    }
}
