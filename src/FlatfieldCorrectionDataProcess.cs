/*
 * Describes a flatfield step keyed by a reference file path. Each input frame gives one output
 * frame, the sensor format stays unchanged, and the frame format is recast to 32-bit float with
 * the same regions. These methods only store the path; none of them opens the file or derives a
 * format from it.
 */
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Divides every frame by the first frame of a reference data file.
    /// </summary>
    public sealed class FlatfieldCorrectionDataProcess : DataProcess
    {
        public FlatfieldCorrectionDataProcess(string referenceFullPath, DataProcessSource source)
            : base("Flatfield Correction", source, GetFrameFlow(referenceFullPath))
        {
            ReferenceFullPath = referenceFullPath;
        }

        public string ReferenceFullPath { get; private set; }

        public static FrameFlow GetFrameFlow(string referenceFullPath)
        {
            return FrameFlow.Normal;
        }

        /// <summary>
        /// The quotient is kept as 32-bit float.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(string referenceFullPath, FrameDataFormat input)
        {
            return Repixel(input, PixelDataFormat.Float32);
        }

        public static SensorDataFormat GetOutputSensorFormat(string referenceFullPath, SensorDataFormat input)
        {
            return input;
        }

        /// <summary>
        /// Uses only the input step's frame format; the formula's input formats are ignored.
        /// </summary>
        public override FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputFrameFormat(ReferenceFullPath, inputFrameFormat);
        }
    }
}
