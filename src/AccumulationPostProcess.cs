/*
 * Configures a frame-combination post process. The accumulation count and combination method are
 * pushed into a FrameCombinationWorker and an AccumulationValidator, both owned by this instance.
 * OnValidate runs the validator, passing a trial frame only in try mode. On success it copies the
 * accumulation count to the input-file post process and records either the frames to store or a
 * start frame. OnLoad then adds the worker to the engine route, links the output-file post process
 * back to this object and builds the metadata dictionary from the current settings.
 */
namespace TorleTo.DataProcessing
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Xml;

    using TorleTo.DataStorage;
    using TorleTo.SupportServices.Validation;

    public class AccumulationPostProcess : PostProcessBase
    {
        private FrameCombinationWorker accumulationWorker_;

        public AccumulationPostProcess()
            : base("FrameCombination")
        {
            // The property setters and OnValidate cast Validator_ back to AccumulationValidator,
            // so assigning any other validator type here makes those casts throw
            // InvalidCastException.
            Validator_ = new AccumulationValidator();
            accumulationWorker_ = new FrameCombinationWorker();
        }

        /// <summary>
        /// Sets the frame count used by the validator.
        /// </summary>
        public long FrameCount { set { ((AccumulationValidator)Validator_).FrameCount = value; } }

        public long Accumulations
        {
            get { return accumulations_; }
            // The count goes to three places: the backing field, the worker's FramesCombined and
            // the validator's Accumulations, so all three stay equal only when set through this
            // property.
            set
            {
                accumulations_ = value;
                accumulationWorker_.FramesCombined = value;
                ((AccumulationValidator)Validator_).Accumulations = value;
            }
        }

        /// <summary>
        /// Gets the method by which frames are accumlated.
        /// </summary>
        public FrameCombinationMethod FrameCombination
        {
            get { return accumulationWorker_.Method; }
            set { accumulationWorker_.Method = value; }
        }

        #region overrides

        /// <summary>
        /// DoItOrTryIt true is a real run: TryFrame is set to null and FrameToStore is read
        /// afterwards. False is a trial: TryFrame is passed in and StartAt is read instead.
        /// </summary>
        protected override ValidationResults OnValidate(bool DoItOrTryIt)
        {
            ((AccumulationValidator)Validator_).TryFrame = DoItOrTryIt ? null : (long?)this.TryFrame;

            ValidationResults validationResults = Validator_.Validate();

            if (!validationResults.IsValid)
            {
                return validationResults;
            }

            // Reached only after validation passed, so the input-file post process never receives
            // a count the validator rejected.
            inputFilePostProcess_.Accumulations = this.Accumulations;

            if (DoItOrTryIt)
            {
                framesToStore_ = ((AccumulationValidator)Validator_).FrameToStore;
            }
            else
            {
                startAt_ = ((AccumulationValidator)Validator_).StartAt;
            }

            return validationResults;
        }

        protected override void OnLoad()
        {
            this.PostProcessEngine_.Router.Route.Add(accumulationWorker_);

            this.outputFilePostProcess_.PostProcess = this;
            // The metadata is built once at load, so changing Accumulations or FrameCombination
            // after OnLoad does not update DataModified.
            this.DataModified = this.CreateMetaDataString();
        }

        private Dictionary<string, object> CreateMetaDataString()
        {
            // For example, Accumulations of 10 yields "framesCombined" = "10"; XmlConvert formats
            // the number independent of the current culture.
            return new Dictionary<string, object>
                {
                    {"method", FrameCombination.ToString()},
                    {"framesCombined", XmlConvert.ToString(Accumulations)}
                };
        }

        protected override void OnCompleted(object sender, AsyncCompletedEventArgs e)
        {

        }
        #endregion
    }
}
