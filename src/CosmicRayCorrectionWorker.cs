/*
 * Removes cosmic rays from every image of a work item with either a median or a despeckle filter
 * from the IQL McFilters operator. Method and KernelSize change the frame flow and the output
 * format, so their setters recompute both through CosmicRayCorrectionDataProcess, while Strength
 * only feeds the filter call. OnPrepareWorkSpace must create the filter operator before OnProcess
 * runs. The filters change the item's images in place and return the same item.
 */
using MediaCy.IQL.Engine;
using MediaCy.IQL.Spectral;

namespace TorleTo.DataProcessing
{
    class CosmicRayCorrectionWorker : DataWorker
    {
        private CosmicRayCorrectionMethod correctionMethod_;

        private int filterWidth_;

        private int strength_;

        private McFilters mcFilters_;

        public CosmicRayCorrectionMethod Method
        {
            get
            {
                return correctionMethod_;
            }
            set
            {
                // An unchanged value returns early, so the frame flow and output format are
                // recomputed only on a real change.
                if (correctionMethod_ == value)
                {
                    return;
                }
                correctionMethod_ = value;
                UpdateFrameFlow();
                UpdateOutputFormat();
            }

        }
        public int KernelSize
        {
            get
            {
                return filterWidth_;
            }
            set
            {
                if (filterWidth_ == value)
                {
                    return;
                }
                filterWidth_ = value;
                UpdateFrameFlow();
                UpdateOutputFormat();
            }
        }
        public int Strength
        {
            get
            {
                return strength_;
            }
            set
            {
                // Strength is read only when filtering, so it needs no format update.
                strength_ = value;
            }
        }

        public CosmicRayCorrectionWorker()
            : base("Cosmic Ray Correction")
        {
            DefaultValues();
        }

        public override DataWorkItem OnProcess(DataWorkItem item, DataWorkItem secondaryItem = null)
        {
            // Any method other than Median is handled by the despeckle filter.
            if (Method == CosmicRayCorrectionMethod.Median)
            {
                return OnMedianFilter(item);
            }
            return OnDespeckle(item);
        }

        internal override void OnTearDownWorkspace()
        {
            // there are no iql images to dispose
        }

        internal override void OnPrepareWorkSpace()
        {
            mcFilters_ = (McFilters)RouterEngine.CreateOperator("McFilters");
        }

        private void DefaultValues()
        {
            // The defaults are a median filter with a kernel of 5 and strength 0; going through
            // the setters keeps the frame flow and output format in step with them.
            Method = CosmicRayCorrectionMethod.Median;
            KernelSize = 5;
            Strength = 0;
        }

        private DataWorkItem OnMedianFilter(DataWorkItem item)
        {
            // Each frame of each region image is filtered on its own by making it the active frame
            // first, so a work item with 3 frames and 2 regions takes 6 filter calls.
            for (int frame = 0; frame < item.Frames; frame++)
            {
                for (int region = 0, regcount = item.RouteFormat.FrameFormat.RegionFormats.Count; region < regcount; region++)
                {
                    item.Images[region].ActiveFrameRange = frame;
                    mcFilters_.Median(1, filterWidth_, strength_, item.Images[region]);
                }
            }
            return item;
        }

        private DataWorkItem OnDespeckle(DataWorkItem item)
        {
            for (int frame = 0; frame < item.Frames; frame++)
            {
                for (int region = 0, regcount = item.RouteFormat.FrameFormat.RegionFormats.Count; region < regcount; region++)
                {
                    item.Images[region].ActiveFrameRange = frame;
                    mcFilters_.Despeckle(1, filterWidth_, strength_, item.Images[region]);
                }
            }
            return item;
        }

        private void UpdateFrameFlow()
        {
            FrameFlow = CosmicRayCorrectionDataProcess.GetFrameFlow(Method, KernelSize);
        }

        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            var frameFormat = CosmicRayCorrectionDataProcess.GetOutputFrameFormat(Method, KernelSize,
                format.FrameFormat);
            var sensorFormat = CosmicRayCorrectionDataProcess.GetOutputSensorFormat(Method, KernelSize,
                format.SensorFormat);
            return format.With(frameFormat: frameFormat, sensorFormat: sensorFormat);
        }
    }
}
