using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TorleTo.SupportServices.Validation
{
    /// <summary>
    /// The errors and warnings of a formula step, with the formula line (1-based) it came from.
    /// </summary>
    public class StringDataProcessValidationFailure
    {
        internal StringDataProcessValidationFailure(int lineNumber, IEnumerable<DataProcessError> errors, IEnumerable<DataProcessWarning> warnings)
        {
            LineNumber = lineNumber;
            Errors = new ReadOnlyCollection<DataProcessError>(errors.ToList());
            Warnings = new ReadOnlyCollection<DataProcessWarning>(warnings.ToList());
        }

        public int LineNumber { get; private set; }

        public ReadOnlyCollection<DataProcessError> Errors { get; private set; }

        public ReadOnlyCollection<DataProcessWarning> Warnings { get; private set; }
    }
}
