namespace TorleTo.SupportServices.Validation
{
    /// <summary>
    /// One syntax problem of a formula: the error and its 1-based line (-1 for the formula as a
    /// whole).
    /// </summary>
    public class StringFormulaSyntaxErrorDetails
    {
        public StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError error, int lineNumber)
        {
            Error = error;
            LineNumber = lineNumber;
        }

        public StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError error, int lineNumber, string functionName)
            : this(error, lineNumber)
        {
        }

        public StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError error, int lineNumber, string functionName, int? parameterIndex)
            : this(error, lineNumber)
        {
        }

        public StringFormulaSyntaxError Error { get; private set; }

        public int LineNumber { get; private set; }
    }
}
