/*
 * Applies a spectral derivative, in place, to every region image of every frame of a work item,
 * using an operator created when the worker's workspace is prepared and dropped when it is torn
 * down. The chosen method picks the derivative mode and also decides the frame flow and output
 * format the worker advertises. OnProcess therefore needs the workspace to be prepared first.
 */
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    internal class DerivationWorker : DataWorker
    {
        #region Fields
        /// <summary>
        /// Spectrum operator that does the derivative work; it is null before OnPrepareWorkSpace
        /// and after OnTearDownWorkspace.
        /// </summary>
        private MediaCy.IQL.Spectral.McSpectrum derivativeOperator_;
        private const string DefaultDerivativeWorkerName = "Derivative";

        private DerivativeMethod method_;
        #endregion
        #region Constructor
        public DerivationWorker() : base(DefaultDerivativeWorkerName)
        {
        }
        #endregion
        #region Properties
        public DerivativeMethod Method
        {
            get { return method_; }
            // Setting the same method again does nothing; a real change recomputes the frame flow
            // and the output format from the new method.
            set
            {
                if (value != method_)
                {
                    method_ = value;
                    UpdateFrameFlow();
                    UpdateOutputFormat();
                }
            }
        }
        #endregion
        #region Methods
        internal override void OnTearDownWorkspace()
        {
           derivativeOperator_ = null;
        }

        internal override void OnPrepareWorkSpace()
        {
            derivativeOperator_ =
                (MediaCy.IQL.Spectral.McSpectrum)
                RouterEngine.CreateOperator("McSpectrum", null, string.Empty);
        }

        /// <summary>
        /// Changes the item itself and returns that same object; secondaryItem is not read.
        /// </summary>
        public override DataWorkItem OnProcess(DataWorkItem workItem, DataWorkItem secondaryItem = null)
        {
            // Converts the pixel format before the derivative runs, so the operator writes results
            // in the advertised output pixel format.
            workItem.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);

            for (int frameIndex = 0; frameIndex < workItem.Frames; ++frameIndex)
            {
                // The region count comes from the route format, so Images must hold at least that
                // many entries.
                for (int regionIndex = 0; regionIndex < workItem.RouteFormat.FrameFormat.RegionFormats.Count;
                     ++regionIndex)
                {
                    // With more than one frame, each pass narrows the region image to a single
                    // frame; a single-frame item is processed as a whole.
                    if (workItem.Frames > 1)
                        workItem.Images[regionIndex].ActiveFrameRange = frameIndex;
                    // A method value not listed here leaves the image unchanged.
                    switch (Method)
                    {
                        case DerivativeMethod.SG5:
                            derivativeOperator_.DerivativeWithMode(
                                MediaCy.IQL.Spectral.McSpectrum.DerivativeMode.pdmCQuinticSG,
                                workItem.Images[regionIndex]);
                            break;
                        case DerivativeMethod.OWF:
                            derivativeOperator_.DerivativeWithMode(
                                MediaCy.IQL.Spectral.McSpectrum.DerivativeMode.pdmOneWordFast,
                                workItem.Images[regionIndex]);
                            break;
                        case DerivativeMethod.OnFly:
                      
                            derivativeOperator_.DerivativeWithMode(MediaCy.IQL.Spectral.McSpectrum.DerivativeMode.pdmOnFly, workItem.Images[regionIndex]);
                            break;
                    }

                }
            }
            return workItem;
        }

        private void UpdateFrameFlow()
        {
            FrameFlow = DerivativeDataProcess.GetFrameFlow(Method);
        }

        /// <summary>
        /// The output frame format and the output sensor format are both derived from the current
        /// method and the incoming formats; all other parts of the format are kept.
        /// </summary>
        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            FrameDataFormat frameFormat = DerivativeDataProcess.GetOutputFrameFormat(Method, format.FrameFormat);
            SensorDataFormat sensorFormat = DerivativeDataProcess.GetOutputSensorFormat(Method, format.SensorFormat);
           
            return format.With(sensorFormat, frameFormat: frameFormat);
        }
        #endregion
    }
}
