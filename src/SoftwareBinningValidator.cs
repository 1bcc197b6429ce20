/*
 * Validates software binning: the regions must exist, pass the base region checks and be binned,
 * and an unbinned set adds a warning flag. Each failure returns the accumulated Error and Warning.
 */
namespace TorleTo.DataProcessing
{
    class SoftwareBinningValidator : ProcessValidatorBase
    {
        /// <summary>
        /// default constuctor
        /// </summary>
        public SoftwareBinningValidator() : base("SoftwareBinningValidator") { }

        /// <summary>
        /// validates software binning process
        /// </summary>
        public override ValidationResults Validate()
        {
            Clear();
            if (!RegionsExists(Regions))
                return new ValidationResults(false, Error, Warning);
            if (!ValidateRegions(Regions, false))
                return new ValidationResults(false, Error, Warning);

            // Binning is checked last, so region errors are reported before it.
            if (!isBinning())
                return new ValidationResults(false, Error, Warning);

            return defaultResult_;
        }

        /// <summary>
        /// validates binning
        /// </summary>
        private bool isBinning()
        {
            // When Regions is not binned, the warning flag is ORed into any existing warnings and
            // the check fails.
            bool isValid = Regions.IsBinned;
            Warning = isValid ? Warning : (Warnings.SoftwareBinningCanNotUsedInLastFrame | Warning);
            return isValid;
        }
    }
}
