/*
 * Accepts the settings only when KernalSize is 3, 5 or 7 and FilterType is not None, returning
 * defaultResult_ after Clear(); any other combination returns a failed result with
 * BadInputParameters and no warnings.
 */
namespace TorleTo.DataProcessing
{
    internal class CosmicRayValidator : ProcessValidatorBase
    {
        public CosmicRayValidator()
            : base("CosmicRayValidator")
        { }

        public int KernalSize
        {
            get; set;
        }

        public CosmicRayCorrectionMethod FilterType
        {
            get; set;
        }

        public override ValidationResults Validate()
        {
            Clear();

            if ((KernalSize == 3 || KernalSize == 5 || KernalSize == 7) 
                && (FilterType != CosmicRayCorrectionMethod.None))
                return defaultResult_;
            else
                return new ValidationResults(false, Errors.BadInputParameters, Warnings.None);

        }
    }
}
