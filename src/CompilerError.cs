
/*
 * Holds one compiler error code with the line and column where it occurred; the values are fixed
 * at construction.
 */
namespace TorleTo.DataProcessing
{
    internal class CompilerError
    {
        internal CMPLR_ERROR Code { get; private set; }
        internal int LineNumber { get; private set; }
        internal int Column { get; private set; }

        internal CompilerError(CMPLR_ERROR code, int linenumber, int column)
        {
            Code = code;
            LineNumber = linenumber;
            Column = column;
        }
    }
}
