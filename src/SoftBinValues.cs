/*
 * Bundles two region-of-interest collections with a rotate-binning flag and an enabled flag, all
 * set at construction, though only the rotate flag can change afterwards.
 */
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing {
    public class SoftBinValues {
        /// <summary>
        /// Omitting enabled leaves FunctionalityEnabled true.
        /// </summary>
        public SoftBinValues(RegionOfInterestCollection experimentRois, RegionOfInterestCollection sensingRois, bool rotateBin, bool enabled = true) {
            ExperimentRois = experimentRois;
            SensingRois = sensingRois;
            RotateBinning = rotateBin;
            FunctionalityEnabled = enabled;
        }

        public RegionOfInterestCollection ExperimentRois { get; private set; }

        public RegionOfInterestCollection SensingRois { get; private set; }

        /// <summary>
        /// This is the only publicly settable property.
        /// </summary>
        public bool RotateBinning { get; set; }

        public bool FunctionalityEnabled { get; private set; }
    }
}
