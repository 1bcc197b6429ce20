/*
 * Base validator that compares regions of interest against stored ones and collects the outcome as
 * Errors and Warnings flags. Initialization clears both flags, stores the regions, orientation and
 * CCD info, and then flags a missing region set. Later calls to ValidateRegions and RegionsExists
 * only add flags, so results pile up until the next Initialization. Validate returns a fixed
 * all-valid result unless a subclass overrides it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorleTo.SensingDevices;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    public class ProcessValidatorBase
    {
        protected CCDInfo CCDInfo_;

        /// <summary>
        /// One shared instance is returned by every base Validate call.
        /// </summary>
        protected ValidationResults defaultResult_ = new ValidationResults(true, Errors.None, Warnings.None);
        
        /// <summary>
        /// Error of validator
        /// </summary>
        public Errors Error { get; protected set; }
 
        /// <summary>
        /// Warning of validator
        /// </summary>
        public Warnings Warning { get; protected set; }
 
        /// <summary>
        /// Current image orientation
        /// With the orientation we can be sure to work with the right corner of the image frame
        /// </summary>
        public ImageOrientation Orientation { get; private set; }
 
        /// <summary>
        /// Current Region of interests
        /// </summary>
        public RegionOfInterestCollection Regions { get; set; }
 
        /// <summary>
        /// Creation time is used to determine the create time of validator
        /// This can be used for post process file names
        /// </summary>
        public DateTime CreationTime { get; protected set; }
 
        public string Name { get; set; }
 
        public ProcessValidatorBase(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Clearing first keeps flags from an earlier setup out of the new one.
        /// </summary>
        public void Initialization(RegionOfInterestCollection regions, ImageOrientation orientation,
            CCDInfo CCDInformation)
        {
            Clear();
            CCDInfo_ = CCDInformation;
            Orientation = orientation;
            Regions = regions;
            RegionsExists(regions);
        }

        /// <summary>
        /// Regions must already be set, since its count is read here; null input or a count
        /// mismatch flags RegionNotEqual at once and returns false.
        /// </summary>
        public bool ValidateRegions(RegionOfInterestCollection regions, bool errorFromRotation = false)
        {
            IEnumerable<RegionOfInterest> createErrors, shouldbeErrors, shouldbeRotationErrors;
            if(regions == null || regions.Count != Regions.Count)
            {
                Error |= Errors.RegionNotEqual;
                return false;
            }
            else
            {
                // Regions that differ but keep the same binned size only raise a warning: a region
                // 100 wide with binning 2 and one 200 wide with binning 4 both give 50. Because of
                // integer division, 101 wide with binning 2 also gives 50.
                createErrors = regions.Where((roi, idx) => !roi.Equals(Regions[idx]) && 
                    roi.Width / roi.XBinning == Regions[idx].Width / Regions[idx].XBinning &&
                    roi.Height / roi.YBinning == Regions[idx].Height / Regions[idx].YBinning);

                Warning |= createErrors.Count() > 0 ? Warnings.RegionsDoNotMatch : Warnings.None;
                shouldbeErrors = regions.Where((roi, idx) => (!roi.Equals(Regions[idx]) && 
                                        roi.Width / roi.XBinning != Regions[idx].Width / Regions[idx].XBinning) ||
                                        roi.Height / roi.YBinning != Regions[idx].Height / Regions[idx].YBinning);

                // With errorFromRotation, a size mismatch where some region's binned width and
                // height are swapped, such as 50 by 100 against a stored 100 by 50, is reported as
                // RotationRegionNotEqual; otherwise it is reported as RegionNotEqual.
                if(errorFromRotation && shouldbeErrors.Count() > 0)
                {
                    shouldbeRotationErrors = regions.Where((roi, idx) => !roi.Equals(Regions[idx]) && 
                        roi.Width / roi.XBinning == Regions[idx].Height / Regions[idx].YBinning &&
                        roi.Height / roi.YBinning == Regions[idx].Width / Regions[idx].XBinning);
                    
                    Error = shouldbeRotationErrors.Count() > 0 ? Errors.RotationRegionNotEqual | Error : 
                        Errors.RegionNotEqual | Error;
                }
                else
                {
                    Error |= shouldbeErrors.Count() > 0 ? Errors.RegionNotEqual : Errors.None;
                }
            }
            // Flags set by earlier calls also count here, so an earlier NoRegions makes this
            // return false.
            return Error == Errors.None && Warning == Warnings.None;
        }

        public bool RegionsExists(RegionOfInterestCollection regions)
        {
            if (regions == null || regions.Count == 0)
            {
                Error |= Errors.NoRegions;
                return false;
            }
            return true; 
        }

        protected void Clear()
        {
            Error = Errors.None;
            Warning = Warnings.None;
        }

        public virtual ValidationResults Validate()
        {
            return defaultResult_;
        }
    }
}
