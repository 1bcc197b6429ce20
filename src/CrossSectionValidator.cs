/*
 * Checks cross-section parameters before they are used. Validate rejects a frame-to-store index
 * beyond FrameCount. It then calls validate, which rejects a try frame beyond FrameCount, an area
 * of interest that is reversed or negative on any axis, and one that overruns or fills the binned
 * extent of the first resultant region. Every failure returns the same bad-input result, and
 * success returns the base class's default result.
 */
namespace TorleTo.DataProcessing
{
    class CrossSectionValidator : ProcessValidatorBase
    {
        public CrossSectionValidator()
            : base("CrossSectionValidator")
        {
            // FrameToStore starts at 0, which passes the first check for any non-negative
            // FrameCount.
            FrameToStore = 0;
        }

        public override ValidationResults Validate()
        {
            // Clear runs before any check, so it happens even when validation fails early.
            Clear();
            if (FrameToStore > FrameCount)
            {
                return new ValidationResults(false, Errors.BadInputParameters, Warnings.None);
            }

            return validate();
        }

        ValidationResults ValidateAOI()
        {
            // The box is copied into a LongBox3D so the ordering and sign checks cover x, y and z
            // together.
            LongBox3D AreaOfInterest = new LongBox3D(AreaOfInterestBox);
            if (AreaOfInterest.xmin > AreaOfInterest.xmax || AreaOfInterest.ymin > AreaOfInterest.ymax || AreaOfInterest.zmin > AreaOfInterest.zmax)
                return new ValidationResults(false, Errors.BadInputParameters, Warnings.None);

            if (AreaOfInterest.xmin < 0 || AreaOfInterest.xmax < 0 || AreaOfInterest.ymin < 0 || AreaOfInterest.ymax < 0 || AreaOfInterest.zmin < 0 || AreaOfInterest.zmax < 0)
                return new ValidationResults(false, Errors.BadInputParameters, Warnings.None);

            return defaultResult_;

        }


        private ValidationResults validate()
        {
            if (TryFrame > FrameCount)
                return new ValidationResults(false, Errors.BadInputParameters, Warnings.None);
            if (!ValidateAOI().IsValid)
                return new ValidationResults(false, Errors.BadInputParameters, Warnings.None);
            // Repeats the x checks from ValidateAOI on the property itself; validate goes on only
            // when both pass.
            if (AreaOfInterestBox.xmin > AreaOfInterestBox.xmax || AreaOfInterestBox.xmin < 0 || AreaOfInterestBox.xmax < 0)
                return new ValidationResults(false, Errors.BadInputParameters, Warnings.None);

            // Only the first resultant region is compared, so the collection needs at least one
            // entry.
            TorleTo.SensingDevices.RegionOfInterest ROI = ResultantRegions[0];
            // The right edge may not pass the region origin plus its binned width: X=10,
            // Width=100, XBinning=2 allows xmax up to 60.
            if (AreaOfInterestBox.xmax > ROI.X + ROI.Width / ROI.XBinning)
                return new ValidationResults(false, Errors.BadInputParameters, Warnings.None);
            // The span must be strictly smaller than the binned width: with a binned width of 50,
            // xmax - xmin may be at most 49.
            if (AreaOfInterestBox.xmax - AreaOfInterestBox.xmin >= ROI.Width / ROI.XBinning)
                return new ValidationResults(false, Errors.BadInputParameters, Warnings.None);

            // The same two checks are applied in y using Y, Height and YBinning; z is not compared
            // against the region.
            if (AreaOfInterestBox.ymax > ROI.Y + ROI.Height / ROI.YBinning)
                return new ValidationResults(false, Errors.BadInputParameters, Warnings.None);
            if (AreaOfInterestBox.ymax - AreaOfInterestBox.ymin >= ROI.Height / ROI.YBinning)
                return new ValidationResults(false, Errors.BadInputParameters, Warnings.None);
            return defaultResult_;
        }
        public TorleTo.SensingDevices.RegionOfInterestCollection ResultantRegions { get; set; }
        public CrossSectionDirection OperationAxes { get; set; }
        public LongBox3D AreaOfInterestBox { get; set; }
        public long FrameCount { get; set; }
        public long TryFrame { get; set; }

        public long FrameToStore { get; internal set; }
    }
}
