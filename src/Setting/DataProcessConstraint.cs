/*
 * Presents a formula string implementor as a string constraint, taking its scope and severity from
 * it and passing input format and formula validation through to it.
 */
using TorleTo.SupportServices.Validation;

using TorleTo.DataStorage;

namespace TorleTo.DataProcessing.Setting
{
	public class DataProcessConstraint  : StringConstraint
	{
		public FrameDataFormat InputFormat
		{
			get { return ((FormulaStringConstraintImplementor)implementor_).InputFormat; }
		}
		
		public DataProcessConstraint (FormulaStringConstraintImplementor implementor) 
			: base(implementor.Scope, implementor.Severity, implementor)
		{
		}
		
		public StringFormulaValidationFailure ValidateFormula(string formula)
		{
			return ((FormulaStringConstraintImplementor)implementor_).ValidateFormula(formula);
		}
	}
}
