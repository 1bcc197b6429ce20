/*
 * Checks data processing steps, and the reference files of the background, flatfield, intensity
 * calibration and blemish corrections, against an input frame format, sensor format and frame
 * count that callers set beforehand. Every error is a DataProcessError code: the per-kind tables
 * map shared slots to each correction's own codes, so one path routine and one reference routine
 * serve several corrections. The path checks come first and report at most one problem. The checks
 * against the input run only when the path checks found nothing, input constraints are asked for
 * and the needed input is known. Failure turns an empty error list into null, so null means the
 * check passed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using TorleTo.DataProcessing;
using TorleTo.DataStorage;

namespace TorleTo.SupportServices.Validation
{
    /// <summary>
    /// Checks formula steps, and the reference files of the online corrections, against an input
    /// frame format, sensor format and frame count. Seal freezes these inputs. Checks that need
    /// the input run only when it is set and input constraints are asked for.
    /// </summary>
    public class DataProcessValidator
    {
        // The errors of one kind of reference frame file, indexed by the constants below.
        private const int pathInvalid_ = 0, directoryNotFound_ = 1, fileNotFound_ = 2, wrongExtension_ = 3, unreadable_ = 4,
                          dataType_ = 5, regionCount_ = 6, regionWidth_ = 7, regionHeight_ = 8, regions_ = 9;

        /// <summary>
        /// The order must match the slot constants. PathErrors picks from the first five entries
        /// and ReferenceErrors from the last five, so reordering either group sends the wrong code.
        /// </summary>
        private static readonly DataProcessError[] background_ =
        {
            DataProcessError.BackgroundCorrectionReferencePathInvalid, DataProcessError.BackgroundCorrectionReferenceDirectoryNotFound,
            DataProcessError.BackgroundCorrectionReferenceFileNotFound, DataProcessError.BackgroundCorrectionReferenceFileNotSpe,
            DataProcessError.BackgroundCorrectionReferenceUnsupportedSpeFileVersion, DataProcessError.BackgroundCorrectionInputFrameFormatDataTypeMismatch,
            DataProcessError.BackgroundCorrectionInputFrameRegionCountMismatch, DataProcessError.BackgroundCorrectionInputFrameRegionWidthMismatch,
            DataProcessError.BackgroundCorrectionInputFrameRegionHeightMismatch, DataProcessError.BackgroundCorrectionInputFrameRegionsMismatch,
        };

        /// <summary>
        /// The same slot order as background_, with flatfield codes.
        /// </summary>
        private static readonly DataProcessError[] flatfield_ =
        {
            DataProcessError.FlatfieldCorrectionReferencePathInvalid, DataProcessError.FlatfieldCorrectionReferenceDirectoryNotFound,
            DataProcessError.FlatfieldCorrectionReferenceFileNotFound, DataProcessError.FlatfieldCorrectionReferenceFileNotSpe,
            DataProcessError.FlatfieldCorrectionReferenceUnsupportedSpeFileVersion, DataProcessError.FlatfieldCorrectionInputFrameFormatDataTypeMismatch,
            DataProcessError.FlatfieldCorrectionInputFrameRegionCountMismatch, DataProcessError.FlatfieldCorrectionInputFrameRegionWidthMismatch,
            DataProcessError.FlatfieldCorrectionInputFrameRegionHeightMismatch, DataProcessError.FlatfieldCorrectionInputFrameRegionsMismatch,
        };

        /// <summary>
        /// The same slot order again, with intensity calibration codes.
        /// </summary>
        private static readonly DataProcessError[] intensityCalibration_ =
        {
            DataProcessError.IntensityCalibrationReferencePathInvalid, DataProcessError.IntensityCalibrationReferenceDirectoryNotFound,
            DataProcessError.IntensityCalibrationReferenceFileNotFound, DataProcessError.IntensityCalibrationReferenceFileNotSpe,
            DataProcessError.IntensityCalibrationReferenceUnsupportedSpeFileVersion, DataProcessError.IntensityCalibrationInputFrameFormatDataTypeMismatch,
            DataProcessError.IntensityCalibrationInputFrameRegionCountMismatch, DataProcessError.IntensityCalibrationInputFrameRegionWidthMismatch,
            DataProcessError.IntensityCalibrationInputFrameRegionHeightMismatch, DataProcessError.IntensityCalibrationInputFrameRegionsMismatch,
        };

        // A defect map's errors in the same places; a wrong extension makes the file invalid.
        private static readonly DataProcessError[] defectMap_ =
        {
            DataProcessError.BlemishCorrectionDefinitionFilePathInvalid, DataProcessError.BlemishCorrectionDefinitionFileDirectoryNotFound,
            DataProcessError.BlemishCorrectionDefinitionFileNotFound, DataProcessError.BlemishCorrectionDefinitionFileInvalid,
            DataProcessError.BlemishCorrectionDefinitionFileInvalid,
        };

        /// <summary>
        /// When this is null, ValidateReference skips its input checks even when input constraints
        /// are asked for.
        /// </summary>
        private FrameDataFormat inputFrameFormat_;
        /// <summary>
        /// When this is null, ValidateBlemishCorrection skips the active area check, and
        /// ReferenceErrors skips its sensor region comparison.
        /// </summary>
        private SensorDataFormat inputSensorFormat_;
        private long? inputFrameCount_;
        /// <summary>
        /// Once set, this makes the three input setters throw, and nothing clears it.
        /// </summary>
        private bool sealed_;

        public FrameDataFormat InputFrameFormat
        {
            get { return inputFrameFormat_; }
            set { AssertNotSealed(); inputFrameFormat_ = value; }
        }

        public SensorDataFormat InputSensorFormat
        {
            get { return inputSensorFormat_; }
            set { AssertNotSealed(); inputSensorFormat_ = value; }
        }

        /// <summary>
        /// The number of input frames there are; null for no limit.
        /// </summary>
        public long? InputFrameCount
        {
            get { return inputFrameCount_; }
            set { AssertNotSealed(); inputFrameCount_ = value; }
        }

        /// <summary>
        /// Sealing cannot be undone. The validation methods still run afterwards because they only
        /// read the inputs.
        /// </summary>
        public void Seal()
        {
            sealed_ = true;
        }

        /// <summary>
        /// Checks the steps of a compiled formula. With input constraints each step is checked
        /// against the result it reads (the formula's input or an earlier step's), and against
        /// the input frame count. Returns one entry per step, null for a step that passed, or
        /// null when every step passed.
        /// </summary>
        public ReadOnlyCollection<DataProcessValidationFailure> Validate(IList<DataProcess> processes, bool useInputConstraints)
        {
            // Every step gets its path checks first. The lists stay mutable so that later stages
            // add to the same list, with index k matching processes[k].
            var errors = processes.Select(p => IndependentErrors(p).ToList()).ToList();
            if (useInputConstraints)
            {
                // Trace calls back with each step's index and the results it reads. The callback
                // adds the input-dependent checks only to a step with no errors yet.
                var results = DataProcessFormula.Trace(processes, InputFrameFormat, InputSensorFormat, (k, primary, secondary) =>
                {
                    // Skipping a step that already failed keeps ReferenceErrors from opening a
                    // file that PathErrors rejected.
                    if (errors[k].Count == 0)
                    {
                        errors[k].AddRange(DependentErrors(processes[k], primary, secondary));
                    }
                    // Tells Trace whether step k has no errors so far.
                    return errors[k].Count == 0;
                });
                for (int k = 0; k < processes.Count; k++)
                {
                    // Step k's result is read at index k + 1.
                    var flow = results[k + 1].FrameFlow;
                    // This check runs for every step that changes frame flow, even one with
                    // earlier errors. A missing skip count counts as 0 and a missing input count
                    // as 1. For example, 3 skipped frames and 5 input frames need 8, so an input
                    // count of 7 adds InputFrameCountTooSmall while 8 passes.
                    if (InputFrameCount.HasValue && processes[k].FrameFlow != FrameFlow.Normal &&
                        flow.InitialSkipFrames.GetValueOrDefault() + flow.InputFrames.GetValueOrDefault(1) > InputFrameCount.Value)
                    {
                        errors[k].Add(DataProcessError.InputFrameCountTooSmall);
                    }
                }
            }
            // Failure makes each empty list null, so the collection keeps one entry per step.
            var failures = errors.Select(e => Failure(e)).ToList();
            // The whole result is null when every entry is null.
            return failures.Any(f => f != null) ? new ReadOnlyCollection<DataProcessValidationFailure>(failures) : null;
        }

        /// <summary>
        /// The output format rule is called inside ValidateReference, and only when the input
        /// checks are reached.
        /// </summary>
        public DataProcessValidationFailure ValidateBackgroundCorrection(string referenceFullPath, bool useInputConstraints)
        {
            return ValidateReference(referenceFullPath, background_, useInputConstraints,
                                     f => BackgroundCorrectionDataProcess.GetOutputFrameFormat(referenceFullPath, f));
        }

        /// <summary>
        /// Runs only the path checks, ignoring input constraints. The extension must be .spe in any
        /// letter case.
        /// </summary>
        public DataProcessValidationFailure ValidateBackgroundCorrectionReferenceFullPath(string referenceFullPath)
        {
            return Failure(PathErrors(referenceFullPath, ".spe", background_));
        }

        public DataProcessValidationFailure ValidateFlatfieldCorrection(string referenceFullPath, bool useInputConstraints)
        {
            return ValidateReference(referenceFullPath, flatfield_, useInputConstraints,
                                     f => FlatfieldCorrectionDataProcess.GetOutputFrameFormat(referenceFullPath, f));
        }

        public DataProcessValidationFailure ValidateFlatfieldCorrectionReferenceFullPath(string referenceFullPath)
        {
            return Failure(PathErrors(referenceFullPath, ".spe", flatfield_));
        }

        public DataProcessValidationFailure ValidateIntensityCalibration(string referenceFullPath, IntensityCalibrationNormalization normalization, bool useInputConstraints)
        {
            // An undefined normalization returns at once, so a bad path is not reported alongside
            // it.
            if (!Enum.IsDefined(typeof(IntensityCalibrationNormalization), normalization))
            {
                return Failure(new[] { DataProcessError.IntensityCalibrationUnsupportedNormalizationMethod });
            }
            return ValidateReference(referenceFullPath, intensityCalibration_, useInputConstraints,
                                     f => IntensityCalibrationDataProcess.GetOutputFrameFormat(referenceFullPath, normalization, f));
        }

        public DataProcessValidationFailure ValidateIntensityCalibrationReferenceFullPath(string referenceFullPath)
        {
            return Failure(PathErrors(referenceFullPath, ".spe", intensityCalibration_));
        }

        /// <summary>
        /// The defect map's own checks, then with input constraints and a known sensor format its
        /// active area against the sensor's.
        /// </summary>
        public DataProcessValidationFailure ValidateBlemishCorrection(string defectMapFullPath, bool useInputConstraints)
        {
            // The defect map is opened for its active area only when its .csv path checks pass.
            var errors = PathErrors(defectMapFullPath, ".csv", defectMap_).ToList();
            if (errors.Count == 0 && useInputConstraints && InputSensorFormat != null)
            {
                var map = new DataStorage.FileInfo(defectMapFullPath);
                // A map with an invalid active area gets the same invalid-file code that an
                // unreadable map gets.
                if (!DataStorage.FileInfo.IsActiveAreaValid(map))
                {
                    errors.Add(DataProcessError.BlemishCorrectionDefinitionFileInvalid);
                }
                else if (map.ActiveAreaWidth != InputSensorFormat.SensorWidth || map.ActiveAreaHeight != InputSensorFormat.SensorHeight)
                {
                    errors.Add(DataProcessError.BlemishCorrectionInputFrameFormatActiveAreaDimensionsMismatch);
                }
            }
            // Null when no error was added.
            return Failure(errors);
        }

        public DataProcessValidationFailure ValidateBlemishCorrectionDefectMapFullPath(string defectMapFullPath)
        {
            return Failure(PathErrors(defectMapFullPath, ".csv", defectMap_));
        }

        /// <summary>
        /// Each input setter calls this, so sealing freezes the inputs while reading them stays
        /// allowed.
        /// </summary>
        private void AssertNotSealed()
        {
            if (sealed_)
            {
                throw new InvalidOperationException("The validator is sealed.");
            }
        }

        /// <summary>
        /// The path checks, then with input constraints the checks against the input, whose
        /// output format the correction's rule gives.
        /// </summary>
        private DataProcessValidationFailure ValidateReference(string path, DataProcessError[] codes, bool useInputConstraints, Func<FrameDataFormat, FrameDataFormat> outputFormat)
        {
            // Only the pixel format of the rule's output is used, as the type the reference pixels
            // must fit.
            var errors = PathErrors(path, ".spe", codes).ToList();
            // The output format rule is called only on this branch, so it never receives a null
            // input format.
            if (errors.Count == 0 && useInputConstraints && InputFrameFormat != null)
            {
                errors.AddRange(ReferenceErrors(path, codes, InputFrameFormat, InputSensorFormat, outputFormat(InputFrameFormat).PixelFormat));
            }
            return Failure(errors);
        }

        /// <summary>
        /// The checks of a step that need no input format: its reference file or defect map.
        /// </summary>
        private static IEnumerable<DataProcessError> IndependentErrors(DataProcess process)
        {
            // Only these three step types have checks that need no input. Steps of any other type
            // yield no errors here.
            var background = process as BackgroundCorrectionDataProcess;
            var flatfield = process as FlatfieldCorrectionDataProcess;
            var blemish = process as BlemishCorrectionDataProcess;
            return background != null ? PathErrors(background.ReferenceFullPath, ".spe", background_)
                : flatfield != null ? PathErrors(flatfield.ReferenceFullPath, ".spe", flatfield_)
                : blemish != null ? PathErrors(blemish.DefectMapFullPath, ".csv", defectMap_)
                : Enumerable.Empty<DataProcessError>();
        }

        /// <summary>
        /// The checks of a step against the results it reads (secondary is null for a constant).
        /// </summary>
        private static IEnumerable<DataProcessError> DependentErrors(DataProcess process, StepResult primary, StepResult secondary)
        {
            // The first type that matches decides the checks. A step with no matching check yields
            // nothing.
            var input = primary.FrameFormat;
            var background = process as BackgroundCorrectionDataProcess;
            var flatfield = process as FlatfieldCorrectionDataProcess;
            var crop = process as CropDataProcess;
            var extraction = process as RegionExtractionDataProcess;
            var binning = process as SoftwareBinningDataProcess;
            if (background != null)
            {
                // The step's own output pixel format is the type the reference pixels must fit.
                return ReferenceErrors(background.ReferenceFullPath, background_, input, primary.SensorFormat,
                                       background.GetOutputFrameFormat(input, null, null).PixelFormat);
            }
            if (flatfield != null)
            {
                return ReferenceErrors(flatfield.ReferenceFullPath, flatfield_, input, primary.SensorFormat,
                                       flatfield.GetOutputFrameFormat(input, null, null).PixelFormat);
            }
            if (crop != null)
            {
                return CropErrors(crop.Areas, input.RegionFormats);
            }
            // An index outside 0 to count - 1 is reported as an empty region. For example, with
            // two regions index 2 fails and index 1 passes.
            if (extraction != null && (extraction.RegionIndex < 0 || extraction.RegionIndex >= input.RegionFormats.Count))
            {
                return new[] { DataProcessError.InputFrameRegionEmpty };
            }
            if (binning != null)
            {
                return BinningErrors(binning.Binning, input.RegionFormats);
            }
            // A binary step whose second operand is a constant has a null secondary and is not
            // checked. A threshold step is checked as level-only.
            if (process is BinaryDataProcess && secondary != null)
            {
                return OperandErrors(input, secondary.FrameFormat, process is ThresholdDataProcess);
            }
            return Enumerable.Empty<DataProcessError>();
        }

        /// <summary>
        /// The first problem of a file path: not a full path, a wrong extension, a missing folder
        /// or file, or content that cannot be read.
        /// </summary>
        private static IEnumerable<DataProcessError> PathErrors(string path, string extension, DataProcessError[] codes)
        {
            int error;
            DataFileInfo info;
            // The order of these checks sets which problem is reported. The extension is checked
            // before the folder and the file, so a missing file with a wrong extension reports the
            // extension. For example, a relative path fails Path.IsPathRooted and gives the
            // path-invalid slot.
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathRooted(path))
            {
                error = pathInvalid_;
            }
            else if (!string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase))
            {
                error = wrongExtension_;
            }
            else if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                error = directoryNotFound_;
            }
            else if (!File.Exists(path))
            {
                error = fileNotFound_;
            }
            else if (extension == ".csv" ? !IsDefectMapReadable(path) : DataFileInfo.TryGet(path, out info) != DataFileInfoError.None)
            {
                error = unreadable_;
            }
            else
            {
                return Enumerable.Empty<DataProcessError>();
            }
            // Exactly one code, taken from the table at the slot found. For a defect map, a wrong
            // extension and unreadable content both give the invalid-file code.
            return new[] { codes[error] };
        }

        /// <summary>
        /// A defect map's version line reads "Version,major,minor" with major at most 2; maps
        /// from version 2 on, and only they, hold the cluster section.
        /// </summary>
        private static bool IsDefectMapReadable(string path)
        {
            // Reads the whole file. The first line that contains "version" in any letter case is
            // taken as the version line.
            var lines = File.ReadAllLines(path);
            var version = lines.FirstOrDefault(l => l.ToLower().Contains("version"));
            // A version line that starts with # counts as no version, leaves no fields, and fails
            // the check.
            var fields = version == null || version.StartsWith("#") ? new string[0] : version.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            bool clusters = lines.Any(l => l.Contains("Cluster Defects")) && lines.Any(l => l.Contains("ID,Type,Column,Row,Length"));
            int major, minor;
            // For example, "Version,2,0" passes only when both cluster headers are present, and
            // "Version,1,5" passes only without them. "Version,3,0" fails, and so does "Version,2"
            // because it has only two fields.
            return fields.Length == 3 && int.TryParse(fields[1], out major) && int.TryParse(fields[2], out minor) &&
                   major <= 2 && (major == 2) == clusters;
        }

        /// <summary>
        /// A reference frame file against the data it corrects: its pixels must fit the output
        /// format they are converted to, and its regions must be the data's regions.
        /// </summary>
        private static IEnumerable<DataProcessError> ReferenceErrors(string path, DataProcessError[] codes, FrameDataFormat input, SensorDataFormat inputSensor, PixelDataFormat outputPixelFormat)
        {
            DataFileInfo info;
            // The result is ignored, because both callers reach this point only after PathErrors
            // has accepted the file.
            DataFileInfo.TryGet(path, out info);
            var reference = info.FrameFormat.RegionFormats;
            // When the wider of the reference and output pixel types is not the output type, the
            // reference pixels do not fit the output.
            if (DataProcess.Wider(info.FrameFormat.PixelFormat, outputPixelFormat) != outputPixelFormat)
            {
                yield return codes[dataType_];
            }
            // A region count mismatch ends the checks here, because the widths and heights could
            // not be paired region by region.
            if (reference.Count != input.RegionFormats.Count)
            {
                yield return codes[regionCount_];
                yield break;
            }
            // Widths and heights are compared in region order, and each kind of mismatch is
            // reported separately.
            bool widths = reference.Select(r => r.Width).SequenceEqual(input.RegionFormats.Select(r => r.Width));
            bool heights = reference.Select(r => r.Height).SequenceEqual(input.RegionFormats.Select(r => r.Height));
            if (!widths)
            {
                yield return codes[regionWidth_];
            }
            if (!heights)
            {
                yield return codes[regionHeight_];
            }
            // The sensor region comparison runs only when all sizes match and both sides have a
            // sensor format. Otherwise it is skipped, not failed.
            if (widths && heights && inputSensor != null && info.SensorFormat != null && !inputSensor.Regions.SequenceEqual(info.SensorFormat.Regions))
            {
                yield return codes[regions_];
            }
        }

        /// <summary>
        /// One area for every region, or area i for region i, each inside its region.
        /// </summary>
        private static IEnumerable<DataProcessError> CropErrors(IList<CroppingArea> areas, IList<RegionDataFormat> regions)
        {
            // For example, with three regions, two areas give InputFrameRegionCountTooLarge and
            // four give InputFrameRegionEmpty. A single area serves every region.
            if (areas.Count != 1 && areas.Count != regions.Count)
            {
                return new[] { areas.Count > regions.Count ? DataProcessError.InputFrameRegionEmpty : DataProcessError.InputFrameRegionCountTooLarge };
            }
            var perRegion = CropDataProcess.PerRegion(areas, regions.Count);
            // For a region 100 wide, an area at X 90 with width 20 ends at 110 and is out of
            // bounds. An area at X 80 with width 20 ends exactly at 100 and fits.
            bool outside = regions.Where((r, i) => perRegion[i].X < 0 || perRegion[i].Y < 0 ||
                                                   perRegion[i].X + perRegion[i].Width > r.Width ||
                                                   perRegion[i].Y + perRegion[i].Height > r.Height).Any();
            return outside ? new[] { DataProcessError.InputFrameRegionOutOfBounds } : Enumerable.Empty<DataProcessError>();
        }

        /// <summary>
        /// One binning for every region, or binning i for region i, each at least 1 and no
        /// larger than its region.
        /// </summary>
        private static IEnumerable<DataProcessError> BinningErrors(IList<SoftwareBinning> binning, IList<RegionDataFormat> regions)
        {
            var perRegion = SoftwareBinningDataProcess.PerRegion(binning, regions.Count);
            // For example, a binning of 4 on a region 3 pixels wide exceeds the width and fails,
            // while 3 passes. A wrong count and a bad value both give the same single error.
            bool applicable = (binning.Count == 1 || binning.Count == regions.Count) &&
                              !regions.Where((r, i) => perRegion[i].XBinning < 1 || perRegion[i].YBinning < 1 ||
                                                       perRegion[i].XBinning > r.Width || perRegion[i].YBinning > r.Height).Any();
            return applicable ? Enumerable.Empty<DataProcessError>() : new[] { DataProcessError.SoftwareBinningNotApplicable };
        }

        /// <summary>
        /// Two operands combine pixel by pixel when their regions have the same layout, or when
        /// one is reduced to 1 x 1 regions, one for all or one per region; a threshold level must
        /// be such a reduced operand.
        /// </summary>
        private static IEnumerable<DataProcessError> OperandErrors(FrameDataFormat primary, FrameDataFormat secondary, bool levelOnly)
        {
            // The secondary is tried as the reduced operand first. The primary may serve as the
            // reduced operand only when the step is not a threshold.
            var scalar = PointwiseBinaryDataProcess.IsReduced(secondary) ? secondary
                : !levelOnly && PointwiseBinaryDataProcess.IsReduced(primary) ? primary : null;
            bool sameCount = primary.RegionFormats.Count == secondary.RegionFormats.Count;
            // For example, a secondary of two 1 x 1 regions fits a primary of two regions of any
            // size, but not a primary of three.
            bool fits = (!levelOnly && primary.RegionFormats.SequenceEqual(secondary.RegionFormats, RegionDataFormat.SameLayoutComparer)) ||
                        (scalar != null && (scalar.RegionFormats.Count == 1 || sameCount));
            if (fits)
            {
                return Enumerable.Empty<DataProcessError>();
            }
            // Equal region counts are reported as a size mismatch and unequal counts as a count
            // mismatch.
            return new[] { sameCount ? DataProcessError.StackAccumulationInputFrameRegionSizeMismatch : DataProcessError.StackAccumulationInputFrameRegionCountMismatch };
        }

        /// <summary>
        /// Returns null for no errors. The warnings of every failure built here are empty.
        /// </summary>
        private static DataProcessValidationFailure Failure(IEnumerable<DataProcessError> errors)
        {
            var list = errors.ToList();
            return list.Count > 0 ? new DataProcessValidationFailure(list, Enumerable.Empty<DataProcessWarning>()) : null;
        }
    }
}
