using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// A compiled formula together with the input format it is applied to.
    /// </summary>
    public sealed class DataProcessFormulaInfo
    {
        public DataProcessFormulaInfo(DataProcessFormula formula, FrameDataFormat inputFrameFormat, SensorDataFormat inputSensorFormat)
        {
            Formula = formula;
            InputFrameFormat = inputFrameFormat;
            InputSensorFormat = inputSensorFormat;
        }

        public DataProcessFormula Formula { get; private set; }

        public FrameDataFormat InputFrameFormat { get; private set; }

        public SensorDataFormat InputSensorFormat { get; private set; }
    }
}
