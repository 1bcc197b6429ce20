/*
 * Checks a formula string in two stages. A new FormulaParser compiles the string and reports
 * syntax problems. When compilation yields a formula, its steps are then checked by the supplied
 * DataProcessValidator. Both outcomes are wrapped in one StringFormulaValidationFailure, and a
 * null return means no failure.
 */
using System.Collections.Generic;
using System.Linq;
using TorleTo.DataStorage;
using TorleTo.SupportServices.Validation;


namespace TorleTo.DataProcessing
{
    public class FormulaValidator
    {
        private DataProcessValidator validator_;

        public FrameDataFormat InputFormat
        {
            get
            {
                return validator_.InputFrameFormat;
            }
        }

        protected StringFormulaSyntaxFailure defaultResult =
            new StringFormulaSyntaxFailure(new List<StringFormulaSyntaxErrorDetails>());

        public FormulaValidator(DataProcessValidator validator)
        {
            validator_ = validator;
        }

        public StringFormulaValidationFailure Validate(string formula, 
                                                       bool excludeWarnings,
                                                       bool useInputConstraints)
        {
            FormulaParser parser = new FormulaParser();
            DataProcessFormula dataProcessFormula = parser.CompileToFormula(formula);
            // A null compiled formula skips the second stage, leaving only the parser's syntax
            // result.
            var dataProcessResult = dataProcessFormula == null ? null :
                validator_.Validate(dataProcessFormula.ToList(), useInputConstraints);

            if (parser.FormulaValidationResult == null && dataProcessResult == null)
            {
                return null;
            }
            var result = new StringFormulaValidationFailure(parser.FormulaValidationResult, dataProcessResult,
                                                                parser.ProcessLineNumbers, excludeWarnings);
            // Even when a raw result exists, the wrapper may keep neither a syntax nor a
            // data-process failure. That case also returns null, so callers only need to test for
            // null.
            if (result.SyntaxFailure == null && result.DataProcessFailure == null)
            {
                return null;
            }

            return result;
        }
    }
}
