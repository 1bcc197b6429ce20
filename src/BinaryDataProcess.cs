namespace TorleTo.DataProcessing
{
    /// <summary>
    /// A step with a second operand: a constant, a data file or an earlier step's result.
    /// </summary>
    public abstract class BinaryDataProcess : DataProcess
    {
        protected BinaryDataProcess(string name, DataProcessSource primaryInputSource, DataProcessSource secondaryInputSource, FrameFlow frameFlow)
            : base(name, primaryInputSource, frameFlow)
        {
            SecondaryInputSource = secondaryInputSource;
        }

        public DataProcessSource SecondaryInputSource { get; private set; }

        /// <summary>
        /// The result's frame and sensor format (its flow is left to the caller) from the two
        /// operands' results as DataProcessFormula.Trace gives them; secondary is null for a
        /// constant.
        /// </summary>
        internal abstract StepResult GetOutputFormats(StepResult primary, StepResult secondary);
    }
}
