using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TorleTo.SupportServices.Validation
{
    /// <summary>
    /// The failing steps of a formula that compiled, each with its line.
    /// </summary>
    public class StringFormulaDataProcessFailure
    {
        internal StringFormulaDataProcessFailure(IEnumerable<StringDataProcessValidationFailure> errors)
        {
            Errors = new ReadOnlyCollection<StringDataProcessValidationFailure>(errors.ToList());
        }

        public ReadOnlyCollection<StringDataProcessValidationFailure> Errors { get; private set; }
    }
}
