namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Point-wise operations of two operands; the formula parser and the worker spell them
    /// differently.
    /// </summary>
    public enum PointwiseBinaryOperation
    {
        Addition = 0,
        Add = Addition,
        Subtraction = 1,
        Subtract = Subtraction,
        Multiplication = 2,
        Multiply = Multiplication,
        Division = 3,
        Divide = Division,
        Max = 4,
        Min = 5,
    }
}
