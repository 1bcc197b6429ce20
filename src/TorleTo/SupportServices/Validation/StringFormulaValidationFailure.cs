using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TorleTo.SupportServices.Validation
{
    /// <summary>
    /// What is wrong with a formula: its syntax problems, or the problems of its steps with the
    /// formula lines they came from. A part with nothing to report is null.
    /// </summary>
    public class StringFormulaValidationFailure
    {
        /// <summary>
        /// dataProcessFailures holds one entry per step (null for a step that passed);
        /// processLineNumbers maps a step's index to its line. With excludeWarnings the warnings
        /// are dropped, and a step left with nothing is not reported.
        /// </summary>
        public StringFormulaValidationFailure(StringFormulaSyntaxFailure syntaxFailure, ReadOnlyCollection<DataProcessValidationFailure> dataProcessFailures, Dictionary<int, int> processLineNumbers, bool excludeWarnings)
        {
            SyntaxFailure = syntaxFailure != null && syntaxFailure.Errors.Count > 0 ? syntaxFailure : null;

            var steps = new List<StringDataProcessValidationFailure>();
            for (int index = 0; dataProcessFailures != null && index < dataProcessFailures.Count; index++)
            {
                var failure = dataProcessFailures[index];
                if (failure == null)
                {
                    continue;
                }
                var warnings = excludeWarnings ? Enumerable.Empty<DataProcessWarning>() : failure.Warnings;
                if (failure.Errors.Count == 0 && !warnings.Any())
                {
                    continue;
                }
                int lineNumber;
                if (processLineNumbers == null || !processLineNumbers.TryGetValue(index, out lineNumber))
                {
                    lineNumber = -1;
                }
                steps.Add(new StringDataProcessValidationFailure(lineNumber, failure.Errors, warnings));
            }
            if (steps.Count > 0)
            {
                DataProcessFailure = new StringFormulaDataProcessFailure(steps);
                DataProcessWarningsOnly = SyntaxFailure == null && steps.All(s => s.Errors.Count == 0);
            }
        }

        public StringFormulaSyntaxFailure SyntaxFailure { get; private set; }

        public StringFormulaDataProcessFailure DataProcessFailure { get; private set; }

        /// <summary>
        /// Whether the steps' failures are warnings only (and there is no syntax failure); null
        /// when no step failed.
        /// </summary>
        public bool? DataProcessWarningsOnly { get; private set; }
    }
}
