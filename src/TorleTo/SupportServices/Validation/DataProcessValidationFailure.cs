using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TorleTo.SupportServices.Validation
{
    /// <summary>
    /// The errors and warnings found for one data process (or one correction setting).
    /// </summary>
    public class DataProcessValidationFailure
    {
        internal DataProcessValidationFailure(IEnumerable<DataProcessError> errors, IEnumerable<DataProcessWarning> warnings)
        {
            Errors = new ReadOnlyCollection<DataProcessError>(errors.ToList());
            Warnings = new ReadOnlyCollection<DataProcessWarning>(warnings.ToList());
        }

        public ReadOnlyCollection<DataProcessError> Errors { get; private set; }

        public ReadOnlyCollection<DataProcessWarning> Warnings { get; private set; }
    }
}
