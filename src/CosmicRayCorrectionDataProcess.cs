using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Removes cosmic-ray spikes from every frame with a median or despeckle filter of the
    /// given kernel size.
    /// </summary>
    public sealed class CosmicRayCorrectionDataProcess : DataProcess
    {
        public CosmicRayCorrectionDataProcess(CosmicRayCorrectionMethod method, int kernelSize, DataProcessSource source)
            : base("Cosmic Ray Correction", source, GetFrameFlow(method, kernelSize))
        {
            Method = method;
            KernelSize = kernelSize;
        }

        public CosmicRayCorrectionMethod Method { get; private set; }

        public int KernelSize { get; private set; }

        public static FrameFlow GetFrameFlow(CosmicRayCorrectionMethod method, int kernelSize)
        {
            return FrameFlow.Normal;
        }

        /// <summary>
        /// The filters work in place, so the format is the input's.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(CosmicRayCorrectionMethod method, int kernelSize, FrameDataFormat input)
        {
            return input;
        }

        public static SensorDataFormat GetOutputSensorFormat(CosmicRayCorrectionMethod method, int kernelSize, SensorDataFormat input)
        {
            return input;
        }
    }
}
