using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// A compiled formula as the formula information setting hands it on; the input formats it
    /// is given are not kept, as no reader asks for them.
    /// </summary>
    public sealed class DataProcessFormulaInfo
    {
        public DataProcessFormulaInfo(DataProcessFormula formula, FrameDataFormat inputFrameFormat, SensorDataFormat inputSensorFormat)
        {
            Formula = formula;
        }

        public DataProcessFormula Formula { get; private set; }
    }
}
