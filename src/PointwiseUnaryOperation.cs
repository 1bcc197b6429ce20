namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Point-wise functions of one operand; the formula parser and the worker spell them
    /// differently. RationalConstant (c / x) is the inverse.
    /// </summary>
    public enum PointwiseUnaryOperation
    {
        Logarithm = 0,
        Log = Logarithm,
        SquareRoot = 1,
        Sqrt = SquareRoot,
        Power = 2,
        Pow = Power,
        Exponential = 3,
        Exp = Exponential,
        Inverse = 4,
        RationalConstant = Inverse,
    }
}
