/*
 * Checks a blemish-correction reference file and reports the outcome as a ValidationResults.
 * Validate records an orientation warning, then returns early on a bad file name or missing
 * regions. Next it either checks the file's regions or, for a .csv file, parses the version and
 * builds DefectiveRegions, and finally it compares the file's active area with the sensor.
 * Problems accumulate as flags in Error and Warning, and any error or warning makes the result
 * invalid. Info must be set before Validate, since the file name and file data all come from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using FileInfo = TorleTo.DataStorage.FileInfo;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Parsed version of a blemish file. FailedVersion marks a file that must be rejected, and -1
    /// stands for parts never read.
    /// </summary>
    public class BlemishFileVersion
    {
        public BlemishFileVersion(int major, int minor, bool failed) 
        {
            Major = major;
            Minor= minor;
            FailedVersion = failed;
        }

        public int Major { get; private set; }

        public int Minor { get; private set; }
          public bool FailedVersion { get; private set; }
    }
    /// <summary>
    /// Outcome of Validate: a validity flag plus the accumulated error and warning flags.
    /// </summary>
    public class ValidationResults
    {
        public bool IsValid{ get; private set; }
        public Errors FailedError  { get; private set; }
        public Warnings FailedWarning  { get; private set; }

        public ValidationResults(bool isValid, Errors failedError, Warnings failedWarning) 
        {
            IsValid = isValid;
            FailedError = failedError;
            FailedWarning = failedWarning;
        }
 
    }
    internal class ReferenceFileValidator : ProcessValidatorBase
    {
        public const int Major_ = 2;
        public const int Minor_ = 1;
        FileInfo info = null;

        string fileName_;
 
        public FileInfo Info 
        {  
            get 
            {  
                return info;  
            } 
            set
            { 
                info = value; 
                // The file name is copied once here, so Info must be non-null; assigning null
                // throws when FullName is read.
                fileName_ = info.FullName;
            } 
        }

        SoftBinValues softBinValues_;
        blemishValues BlemishValues_;


        public ReferenceFileValidator() : base("ReferenceFileValidator") {}

        internal CreateDefectROI DefectiveRegions { get; private set; }

        public override ValidationResults Validate()	
        {
            Clear();
            // Its result is ignored; the call only records the orientation warning.
            // ErrorFromRotation adds the same warning again, which changes nothing because flags
            // are ORed.
            OrientationEqual();
            bool rotated = ErrorFromRotation();

            // Early returns still carry any orientation warning already set.
            if (!ValidateFileName(fileName_))
                return new ValidationResults(false, Error, Warning);


            if( !RegionsExists( Regions ) )
                return new ValidationResults(false, Error, Warning);

            // A .spe file gets rotation-aware region checks. A .csv file gets the blemish checks,
            // whose bool result is dropped, so their outcome shows only through the flags.
            if( !isBlemish )
                ValidateRegions(Info.RegionOfInterests,rotated);
            else
                  ValidateBlemish();

            ValidateReferenceSensor();

            // True only when there is no error and no warning, so a sensor size mismatch alone
            // makes the file invalid; this value becomes IsValid.
            bool isError = Error == 0 && Warning == Warnings.None;

            return new ValidationResults(isError, Error, Warning);
        }

        /// <summary>
        /// Validates and parses out a blemish file version
        /// </summary>
      
        private BlemishFileVersion  IsVersionValid(List<string> defectlist)
        {
            // Uses the first line containing "version" in any case. A leading '#' disqualifies it,
            // and the line must split into exactly three comma-separated tokens, e.g.
            // "Version,2,1" gives major 2 and minor 1.
            int versionIndex = defectlist.FindIndex(n => n.ToLower().Contains("version"));
            if (versionIndex == -1)
            {
                return new BlemishFileVersion(-1, -1, true);
            }
            String version = defectlist[versionIndex];

            if (version[0].CompareTo('#') == 0)  // if version line commented out, version not updated
            {
                return new BlemishFileVersion(-1, -1, true);
            }
            char[] delimiterChars = { ',' };  // delimiter

            String[] tokens = version.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Count() != 3)
            {
                return new BlemishFileVersion(-1, -1, true);
            }
            int majorVersion = -1;
            int minorVersion = -1;

            string token = tokens[1];

            // A failed int.TryParse sets its output to 0, so an unreadable major is reported as 0
            // with minor still -1, and an unreadable minor is reported as 0.
            if (!int.TryParse(token, out majorVersion))
            {
                return new BlemishFileVersion(majorVersion, minorVersion, true);
            }

            token = tokens[2];

            if (!int.TryParse(token, out minorVersion))
            {
                return new BlemishFileVersion(majorVersion, minorVersion, true);
            }

            int clusterIndex = defectlist.FindIndex(n => n.Contains("Cluster Defects"));
            int mapIndex = defectlist.FindIndex(n => n.Contains("ID,Type,Column,Row,Length"));
            // Cluster data needs both the Cluster Defects marker and the map header line, and both
            // are matched case-sensitively.
            bool clusterDefects = clusterIndex != -1 && mapIndex != -1;

            if (majorVersion < 2)         // older file versions only support List Defects
            {
                if (clusterDefects)   // cluster defects not legal for old version files
                {
                    return new BlemishFileVersion(majorVersion, minorVersion, true);
                }
            }
            if (majorVersion >= 2)          // all file versions 2 and above require cluster defects
            {
                if (!clusterDefects)      // doesn't contain cluster defects (which is required)
                {
                    return new BlemishFileVersion(majorVersion, minorVersion, true);
                }
            }

            // Only two layouts pass: major below 2 without cluster data, or major exactly 2 with
            // it. For example, "Version,3,0" with cluster data fails here. The minor number is not
            // checked.
            return new BlemishFileVersion(majorVersion, minorVersion, majorVersion > 2);
        }

        bool isBlemish
        {
            // Matches ".csv" anywhere in the lowercased name, not only at the end, e.g.
            // "a.csv.spe" counts as a blemish file.
            get{return (fileName_.ToLower().Contains(".csv"));}
        }

        bool ValidateBlemish()
        {
            if (!isBlemish)
                return false;

            var defectVersion = IsVersionValid(Info.BlemishData);

            if (defectVersion.FailedVersion)
            {
                // Each failure ORs in a flag and stops, so later checks are skipped and
                // DefectiveRegions is not built.
                Error |= Errors.IncorrectVersion;
                return false;
            }


            if (!FileInfo.IsActiveAreaValid(Info))
            {
                Error |= Errors.BadInputParameters;
                return false;
            }

            softBinValues_ = (SoftBinValues) BuildROI();
            BlemishValues_ = new blemishValues(Info.ActiveAreaHeight, Info.ActiveAreaWidth, softBinValues_, defectVersion);

            try
            {
                // DefectiveRegions is assigned before its own failure check, so it stays set even
                // when the file fails.
                DefectiveRegions = new CreateDefectROI(Info.BlemishData, Orientation, BlemishValues_);
                if (DefectiveRegions.FailedValidation) 
                {
                    // A failure with the Error bit becomes BadBlemishFile. Otherwise an
                    // out-of-bound height or width copies every warning bit of WarningType, and
                    // any other failure becomes BadData.
                    if ((DefectiveRegions.FailureType & Failure.Error) == Failure.Error) 
                    {
                        Error |= Errors.BadBlemishFile;
                    }
                    else if ( 
                        ((DefectiveRegions.WarningType & Warnings.BlemishValueOutOfBoundHeight) == Warnings.BlemishValueOutOfBoundHeight) ||
                        ((DefectiveRegions.WarningType & Warnings.BlemishValueOutOfBoundWidth) == Warnings.BlemishValueOutOfBoundWidth)
                        ) 
                    {
                      Warning |= DefectiveRegions.WarningType;
                    }
                    else 
                    {
                        Warning |= Warnings.BadData;
                    }
                    return false;
                }
            }
            catch (Exception) 
            {
                // Any exception while building the regions becomes BadBlemishFile instead of
                // propagating.
                Error |= Errors.BadBlemishFile;
                return false;
            }

            return true;
        }

        bool ValidateReferenceSensor()
        {
            bool isValid = true;
            // With no regions it returns false without adding a flag.
            if ((Regions == null) || (Regions.Count < 1))
                return false;

            // Size mismatches are warnings, not errors, but they still make Validate's result
            // invalid.
            if (Info.ActiveAreaHeight != CCDInfo_.Height) 
            {
                Warning |= Warnings.SensorHeightDoNotMatch;
                isValid = false;
            }


            if (Info.ActiveAreaWidth != CCDInfo_.Width) 
            {
                Warning |= Warnings.SensorWidthtDoNotMatch;
                isValid = false;
            }

            return isValid;
        }

        bool OrientationEqual()
        {
            if (Orientation != Info.Orientation) 
            {
                Warning |= Warnings.OrientationNotEqual;
                return false;
            }
            return true;
        }

        bool ErrorFromRotation()
        {
            if (!OrientationEqual()) 
            {
                // True only when the orientations differ and either side has the Rotate bit;
                // Validate passes this to ValidateRegions as rotated.
                if( ( Info.Orientation & ImageOrientation.Rotate ) == ImageOrientation.Rotate ||
                    ( Orientation & ImageOrientation.Rotate ) == ImageOrientation.Rotate ) 
                {
                    return true;
                }
            }
            return false;
        }

        bool ValidateFileName(string fileName)
        {
            // Checked in order: empty name, missing file, then extension, and the first failure
            // sets its flag and stops. The extension test ignores case, so .SPE passes.
            if (string.IsNullOrEmpty(fileName))
            { 
                Error |= Errors.FileName;
                return false;
            }

            if (!File.Exists(fileName))
            {
                Error |= Errors.FileDoesNotExist;
                return false;
            }

            string ext = Path.GetExtension(fileName);
            if ((ext.ToLower() != ".spe") && (ext.ToLower() != ".csv"))
            {
                Error |= Errors.FileExtension;
                return false;
            }

            return true;
        }

        protected object BuildROI() 
        {
            RegionOfInterestCollection fileROIs = Regions;
            RegionOfInterestCollection processROIs = Regions;
            // Passes the same Regions collection as both the process and file ROIs. The result is
            // returned as object and cast back in ValidateBlemish.
            return new SoftBinValues(processROIs, fileROIs, false, true) ;
        }


    }
}
