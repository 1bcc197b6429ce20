using System.Collections.Generic;
using System.Linq;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// One step of a compiled formula. Name is what DataProcessWorker matches to build the
    /// step's worker; FrameFlow and the output formats predict what that worker produces.
    /// </summary>
    public abstract class DataProcess
    {
        protected DataProcess(string name, DataProcessSource primaryInputSource, FrameFlow frameFlow)
        {
            Name = name;
            PrimaryInputSource = primaryInputSource;
            FrameFlow = frameFlow;
        }

        public string Name { get; private set; }

        public DataProcessSource PrimaryInputSource { get; private set; }

        public FrameFlow FrameFlow { get; private set; }

        /// <summary>
        /// The step's output frame format for its own input format. The formula's input formats
        /// matter only to steps that look up other steps' results; the base passes the input on.
        /// </summary>
        public virtual FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return inputFrameFormat;
        }

        public virtual SensorDataFormat GetOutputSensorFormat(SensorDataFormat inputSensorFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return inputSensorFormat;
        }

        /// <summary>
        /// The input frame format with another pixel format and other regions (see DataRegion);
        /// the metadata block is kept.
        /// </summary>
        internal static FrameDataFormat Reshape(FrameDataFormat input, PixelDataFormat pixelFormat, IEnumerable<RegionOfInterest> dataRegions)
        {
            return input.With(pixelFormat, new RegionOfInterestCollection(dataRegions.ToList()));
        }

        /// <summary>
        /// An unbinned region of the given data size, which lays out one region of a frame format.
        /// </summary>
        internal static RegionOfInterest DataRegion(int width, int height)
        {
            return new RegionOfInterest(0, width, 1, 0, height, 1);
        }

        /// <summary>
        /// The input frame format with another pixel format and the same regions.
        /// </summary>
        internal static FrameDataFormat Repixel(FrameDataFormat input, PixelDataFormat pixelFormat)
        {
            return pixelFormat == input.PixelFormat ? input : input.With(pixelFormat);
        }

        /// <summary>
        /// The input sensor format rendering other regions; null stays null.
        /// </summary>
        internal static SensorDataFormat Rerender(SensorDataFormat input, IEnumerable<RegionOfInterest> regions)
        {
            return input == null ? null : input.With(renderedRegions: new RegionOfInterestCollection(regions.ToList()));
        }

        /// <summary>
        /// The wider of two pixel formats; the format values rise with their range.
        /// </summary>
        internal static PixelDataFormat Wider(PixelDataFormat a, PixelDataFormat b)
        {
            return a > b ? a : b;
        }
    }
}
