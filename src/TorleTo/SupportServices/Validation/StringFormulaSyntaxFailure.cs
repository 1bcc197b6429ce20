using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TorleTo.SupportServices.Validation
{
    /// <summary>
    /// The syntax problems of a formula.
    /// </summary>
    public class StringFormulaSyntaxFailure
    {
        /// <summary>
        /// Copies the list, so the caller may go on changing its own.
        /// </summary>
        public StringFormulaSyntaxFailure(IList<StringFormulaSyntaxErrorDetails> errors)
        {
            Errors = new ReadOnlyCollection<StringFormulaSyntaxErrorDetails>(errors.ToList());
        }

        public ReadOnlyCollection<StringFormulaSyntaxErrorDetails> Errors { get; private set; }
    }
}
