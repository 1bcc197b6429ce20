using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// What one formula step (or the formula's input) hands on: its frame and sensor format and
    /// its frame flow relative to the formula's input. A null frame format means unknown.
    /// </summary>
    internal sealed class StepResult
    {
        internal StepResult(FrameDataFormat frameFormat, SensorDataFormat sensorFormat, FrameFlow frameFlow)
        {
            FrameFormat = frameFormat;
            SensorFormat = sensorFormat;
            FrameFlow = frameFlow;
        }

        internal FrameDataFormat FrameFormat { get; private set; }

        internal SensorDataFormat SensorFormat { get; private set; }

        internal FrameFlow FrameFlow { get; private set; }
    }
}
