using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Adds, subtracts, multiplies, divides, or takes the larger or smaller of two operands
    /// pixel by pixel. The operands are looked up among PreviousProcesses, the steps before this
    /// one; a constant is always the secondary operand.
    /// </summary>
    public sealed class PointwiseBinaryDataProcess : BinaryDataProcess
    {
        public PointwiseBinaryDataProcess(PointwiseBinaryOperation operation, DataProcessSource primaryInputSource, DataProcessSource secondaryInputSource, IList<DataProcess> previousProcesses)
            : base("Point-wise Binary Process", primaryInputSource, secondaryInputSource, FrameFlow.Normal)
        {
            Operation = operation;
            PreviousProcesses = new ReadOnlyCollection<DataProcess>(previousProcesses.ToList());
        }

        public PointwiseBinaryOperation Operation { get; private set; }

        public ReadOnlyCollection<DataProcess> PreviousProcesses { get; private set; }

        /// <summary>
        /// The primary operand's layout flows through, unless it is reduced to 1 x 1 regions and
        /// the secondary is not: then the worker swaps the operands so the scalar is applied to
        /// the image.
        /// </summary>
        public static bool IsOutputBasedOnPrimaryInputSource(PointwiseBinaryOperation operation, DataProcessSource primaryInputSource, DataProcessSource secondaryInputSource, IList<DataProcess> previousProcesses, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            var results = DataProcessFormula.Trace(previousProcesses, formulaInputFrameFormat, formulaInputSensorFormat);
            return IsPrimaryFlowingThrough(DataProcessFormula.SourceResult(primaryInputSource, results),
                                           DataProcessFormula.SourceResult(secondaryInputSource, results));
        }

        public static FrameDataFormat GetOutputFrameFormat(PointwiseBinaryOperation operation, DataProcessSource primaryInputSource, DataProcessSource secondaryInputSource, IList<DataProcess> previousProcesses, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return Resolve(operation, primaryInputSource, secondaryInputSource, previousProcesses,
                           formulaInputFrameFormat, formulaInputSensorFormat).FrameFormat;
        }

        public static SensorDataFormat GetOutputSensorFormat(PointwiseBinaryOperation operation, DataProcessSource primaryInputSource, DataProcessSource secondaryInputSource, IList<DataProcess> previousProcesses, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return Resolve(operation, primaryInputSource, secondaryInputSource, previousProcesses,
                           formulaInputFrameFormat, formulaInputSensorFormat).SensorFormat;
        }

        public override FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputFrameFormat(Operation, PrimaryInputSource, SecondaryInputSource, PreviousProcesses,
                                        formulaInputFrameFormat, formulaInputSensorFormat);
        }

        public override SensorDataFormat GetOutputSensorFormat(SensorDataFormat inputSensorFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputSensorFormat(Operation, PrimaryInputSource, SecondaryInputSource, PreviousProcesses,
                                         formulaInputFrameFormat, formulaInputSensorFormat);
        }

        internal override StepResult GetOutputFormats(StepResult primary, StepResult secondary)
        {
            return Combine(Operation, SecondaryInputSource, primary, secondary);
        }

        /// <summary>
        /// Looks the operands up among the earlier steps and combines them.
        /// </summary>
        private static StepResult Resolve(PointwiseBinaryOperation operation, DataProcessSource primaryInputSource, DataProcessSource secondaryInputSource, IList<DataProcess> previousProcesses, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            var results = DataProcessFormula.Trace(previousProcesses, formulaInputFrameFormat, formulaInputSensorFormat);
            return Combine(operation, secondaryInputSource, DataProcessFormula.SourceResult(primaryInputSource, results),
                           DataProcessFormula.SourceResult(secondaryInputSource, results));
        }

        /// <summary>
        /// The flowing operand's layout, in 32-bit float for arithmetic (results may be negative
        /// or fractional) and in the wider operand format for the larger or smaller value.
        /// </summary>
        private static StepResult Combine(PointwiseBinaryOperation operation, DataProcessSource secondaryInputSource, StepResult primary, StepResult secondary)
        {
            var flowing = IsPrimaryFlowingThrough(primary, secondary) ? primary : secondary;
            var pixelFormat = PixelDataFormat.Float32;
            if (operation == PointwiseBinaryOperation.Max || operation == PointwiseBinaryOperation.Min)
            {
                var constant = secondaryInputSource as ConstantValueDataSource;
                pixelFormat = Wider(primary.FrameFormat.PixelFormat,
                                    constant != null ? PixelFormatHolding(constant.ConstantValue) : secondary.FrameFormat.PixelFormat);
            }
            return new StepResult(Repixel(flowing.FrameFormat, pixelFormat), flowing.SensorFormat, flowing.FrameFlow);
        }

        private static bool IsPrimaryFlowingThrough(StepResult primary, StepResult secondary)
        {
            return secondary == null || !IsReduced(primary.FrameFormat) || IsReduced(secondary.FrameFormat);
        }

        /// <summary>
        /// Whether every region is a single pixel, as after a reduction.
        /// </summary>
        internal static bool IsReduced(FrameDataFormat format)
        {
            return format.RegionFormats.All(r => r.Width == 1 && r.Height == 1);
        }

        /// <summary>
        /// The narrowest pixel format that holds a constant exactly.
        /// </summary>
        private static PixelDataFormat PixelFormatHolding(double value)
        {
            if (value < 0 || value != System.Math.Floor(value) || value > uint.MaxValue)
            {
                return PixelDataFormat.Float32;
            }
            return value > ushort.MaxValue ? PixelDataFormat.UInt32 : PixelDataFormat.UInt16;
        }
    }
}
