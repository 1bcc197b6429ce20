using System.Linq;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Class for determinig the accumulated frames to store.
    /// </summary>
    internal class AccumulationValidator : ProcessValidatorBase
    {
        /// <summary>
        /// Creates a new instance of the AccumulationValidator class.
        /// </summary>
        public AccumulationValidator()
            : base("AccumulationValidator")
        {
            this.Accumulations = 1;
        }

        /// <summary>
        /// The total count of frames.
        /// </summary>
        public long FrameCount { get; set; }

        /// <summary>
        /// The target frame. 
        /// The direction indicates whether we wish to validate this frame or determine its range.
        /// This frame is independent from the start frame determined by the accumulation theme.
        /// </summary>
        public long? TryFrame { get; set; }

        /// <summary>
        /// The number of frames to be accumulated.
        /// </summary>
        public long Accumulations { get; set; }

        /// <summary>
        /// Gets the total post accumulation frames to be stored.
        /// </summary>
        public long FrameToStore
        {
            get
            {
                // A zero count returns 0 instead of dividing by zero. Partial groups are dropped,
                // so 10 frames at 3 accumulations store 3.
                if (Accumulations == 0) return 0;
                else return FrameCount / Accumulations;
            } 
        }

        /// <summary>
        /// Gets the start frame of following frames to be stored.
        /// </summary>
        public long StartAt { get; private set; }

        /// <summary>
        /// Validation routine for the accumulation logic. 
        /// </summary>
        /// <returns>The validation results.</returns>
        public override ValidationResults Validate()
        {
            this.Clear();

            // no accumulations or accumulations greater than available frames

            if (this.Accumulations <= 1 || this.Accumulations > FrameCount)
            {
                return new ValidationResults(false, Errors.IncorrectAccumulationValue, Warnings.None);
            }

            // verify the existence of frame

            if (this.TryFrame != null)
            {
                return this.ValidateTryIt(this.TryFrame.Value);
            }

            return this.defaultResult_;
        }        

        /// <summary>
        /// The validation routine handling the logic when trying to determine if a frame exists after accumulation.
        /// </summary>
        /// <param name="tryFrame">Frame that is tested to check it an accumulation would lead to a stored frame</param>
        /// <returns>The validation results.</returns>
        private ValidationResults ValidateTryIt(long tryFrame)
        {
            // Frames past the last full group do not exist after accumulation. For example, 10
            // frames at 3 gives a total of 9, so frame 9 fails.
            long total = this.FrameCount - (this.FrameCount % this.Accumulations);

            if (tryFrame < total)
            {
                // Start of the group holding the frame. For example, frame 7 at 3 accumulations
                // starts at 6.
                this.StartAt = tryFrame - (tryFrame % this.Accumulations);

                return this.defaultResult_;
            }

            return new ValidationResults(false, Errors.FrameDoesNotExist, Warnings.None);
        }
    }
}
