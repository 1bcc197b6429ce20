/*
 * Describes a step that converts each frame to a chosen pixel format. The constructor gives the
 * base class the step's name, source and frame flow. The format methods derive the output from the
 * chosen format alone, and the instance override forwards to them with the stored PixelFormat.
 */
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Converts every frame to another pixel format.
    /// </summary>
    public sealed class DataPromotionDataProcess : DataProcess
    {
        /// <summary>
        /// GetFrameFlow is static because it runs in the base initializer, before PixelFormat is
        /// assigned.
        /// </summary>
        public DataPromotionDataProcess(PixelDataFormat pixelFormat, DataProcessSource source)
            : base("Data Promotion", source, GetFrameFlow(pixelFormat))
        {
            PixelFormat = pixelFormat;
        }

        public PixelDataFormat PixelFormat { get; private set; }

        public static FrameFlow GetFrameFlow(PixelDataFormat pixelFormat)
        {
            return FrameFlow.Normal;
        }

        /// <summary>
        /// The regions stay; only the pixel format changes.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(PixelDataFormat pixelFormat, FrameDataFormat input)
        {
            return Repixel(input, pixelFormat);
        }

        public static SensorDataFormat GetOutputSensorFormat(PixelDataFormat pixelFormat, SensorDataFormat input)
        {
            return input;
        }

        /// <summary>
        /// Only the immediate input's frame format is used; the formula's input formats play no
        /// part.
        /// </summary>
        public override FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputFrameFormat(PixelFormat, inputFrameFormat);
        }
    }
}
