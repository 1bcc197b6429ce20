namespace TorleTo.SupportServices.Validation
{
    /// <summary>
    /// One syntax problem of a formula: the error, its 1-based line (-1 for the formula as a
    /// whole) and, where known, the function and its 1-based parameter.
    /// </summary>
    public class StringFormulaSyntaxErrorDetails
    {
        public StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError error, int lineNumber)
            : this(error, lineNumber, null, null)
        {
        }

        public StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError error, int lineNumber, string functionName)
            : this(error, lineNumber, functionName, null)
        {
        }

        public StringFormulaSyntaxErrorDetails(StringFormulaSyntaxError error, int lineNumber, string functionName, int? parameterIndex)
        {
            Error = error;
            LineNumber = lineNumber;
            FunctionName = functionName;
            ParameterIndex = parameterIndex;
        }

        public StringFormulaSyntaxError Error { get; private set; }

        public int LineNumber { get; private set; }

        public string FunctionName { get; private set; }

        public int? ParameterIndex { get; private set; }
    }
}
