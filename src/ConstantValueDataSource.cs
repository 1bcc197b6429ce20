/*
 * Holds a fixed number as a step operand; DataProcessFormula.SourceResult gives no result for it,
 * so the step's format comes from the other operand alone.
 */
namespace TorleTo.DataProcessing
{
    /// <summary>
    /// A constant operand.
    /// </summary>
    public sealed class ConstantValueDataSource : DataProcessSource
    {
        /// <summary>
        /// Private, so instances come only from Create.
        /// </summary>
        private ConstantValueDataSource(double value)
        {
            ConstantValue = value;
        }

        public static ConstantValueDataSource Create(double value)
        {
            return new ConstantValueDataSource(value);
        }

        public double ConstantValue { get; private set; }
    }
}
