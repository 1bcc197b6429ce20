/*
 * Parses a text defect list into column, row, pixel and (for version 2 data) cluster defect
 * regions on the sensor's active area, then selects and clips the defects that fall in each input
 * region of interest and stores them as flat integer lists. The constructor drives all of it:
 * CreateDefectRegions finds each section header, CreateDefects moves to the line after that
 * section's column-header line and calls a per-type parser, and the parsers check bounds and add
 * DefectiveRegion objects through the TryAdd helpers. Problems are recorded rather than thrown, in
 * FailedValidation, the FailureType flags and the WarningType flags. An Error stops the build and
 * leaves no per-region data. MapDefect then reads the results by defect type and region index.
 */
using System;
using TorleTo.SensingDevices;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace TorleTo.DataProcessing
{
    internal class CreateDefectROI
    {
        /// <summary>
        /// Regions of interest taken from blemishValues; each one gets its own entry in
        /// defectCollection_, in enumeration order.
        /// </summary>
        private RegionOfInterestCollection inputRegions_;
        /// <summary>
        /// Active-area size, used as the bounds for every parsed defect coordinate and passed to
        /// the orientation transform.
        /// </summary>
        private int width_;
        private int height_;
        /// <summary>
        /// Orientation the defect coordinates are converted from, into ImageOrientation.Normal,
        /// before overlap testing.
        /// </summary>
        private ImageOrientation orientation_;

        /// <summary>
        /// One dictionary per input region, indexed by MapDefect's roiNumber. A type appears only
        /// if at least one of its defects overlaps that region. The collection stays empty when
        /// parsing stops on an error or finds no defects.
        /// </summary>
        private Collection<Dictionary<DefectMapType, List<int>>> defectCollection_ =
            new Collection<Dictionary<DefectMapType, List<int>>>();

        /// <summary>
        /// Shared by most parsers to split a line into comma-separated fields; empty fields are
        /// dropped, so "3,,4" yields two fields.
        /// </summary>
        private char[] Delimiter_ = {','};

        /// <summary>
        /// All fields are set before CreateDefectRegions runs, because the parsers read width_,
        /// height_, the binning properties, inputRegions_ and BlemishValues.Version. Results and
        /// failure flags are final as soon as construction returns.
        /// </summary>
        internal CreateDefectROI(List<string> defectsList, ImageOrientation orientation, blemishValues blemishValues)
        {
            FailedValidation = false;
            FailureType = Failure.None;
            WarningType = Warnings.None;
            width_ = blemishValues.ActiveAreaWidth;
            height_ = blemishValues.ActiveAreaHeight;
            // Parsed defects are stored unbinned; each region's own binning is applied later in
            // Translate.
            xBinning = 1;            
            yBinning = 1;            
            inputRegions_ = blemishValues.InputRegions;
            orientation_ = orientation;
            BlemishValues = blemishValues;
            CreateDefectRegions(defectsList, orientation);
        }

        internal blemishValues BlemishValues { get; private set; }

        /// <summary>
        /// Returns a new array of the values Translate produced for this type and region. Returns
        /// null when nothing was built, when roiNumber is past the last region, or when no defect
        /// of that type overlaps the region. Column and row entries are triples (x, y, length) and
        /// pixel entries are pairs. Cluster entries are five values (ID, type, x, y, length) for
        /// pixel, column and row members.
        /// </summary>
        internal int[] MapDefect(DefectMapType key, int roiNumber)
        {
            if (defectCollection_.Count == 0)
            {
                return null;
            }
            
            if (defectCollection_.Count > roiNumber && defectCollection_[roiNumber].ContainsKey(key))
                {
                    return defectCollection_[roiNumber][key].ToArray();
                }

            return null;
        }

        internal int Width
        {
            get { return width_; }
        }

        internal int Height
        {
            get { return height_; }
        }

        internal bool FailedValidation { get; private set; }

        internal Failure FailureType { get; private set; }

        internal Warnings WarningType { get; private set; }

        /// <summary>
        /// Reads cluster lines from pos up to the "Column Defects" header. Each line is grouped by
        /// cluster ID for the connectivity check and is also turned into a column, row or pixel
        /// region tagged with that ID. Returns null when the connectivity check fails.
        /// </summary>
        private List<DefectiveRegion> CreateClustersDefect(List<string> defectsList, int pos)
        {
            List<DefectiveRegion> clusters = new List<DefectiveRegion>();
            Dictionary<int,ClusterDefects> clusterList = new Dictionary<int, ClusterDefects>();
            int i;
            for (i = pos; i < defectsList.Count; i++)
            {
                if (string.IsNullOrEmpty(defectsList[i]))
                {
                    continue;
                }

                // The cluster section ends where the column section begins.
                if (defectsList[i].Contains("Column Defects"))
                {
                    break;
                }
                string[] separatorValues = defectsList[i].Split(Delimiter_, StringSplitOptions.RemoveEmptyEntries);
                if (separatorValues.Count() == 0)
                {
                    continue;
                }
                ClusterDefectsValues clusterDefects = new ClusterDefectsValues(separatorValues);
                if (!clusterList.ContainsKey(clusterDefects.ID))
                {
                    // Each cluster gets its own ClusterDefects sized to the active area, created
                    // on the first line that carries its ID.
                    clusterList.Add(clusterDefects.ID, new ClusterDefects(clusterDefects.ID, width_, height_));
                }
                clusterList[clusterDefects.ID].AddClusterValues(clusterDefects);

                // An out-of-bounds member raises a warning here, but its values were already added
                // to clusterList, so it still takes part in the connectivity check.
                if (!CreateClustersDefect(clusterDefects, clusters))
                {
                    FailedValidation = true;
                    FailureType |= Failure.Warning;
                    if (FailureType == Failure.Error)
                    {
                        return null;
                    }
                }
            }

            // Connectivity is checked only after all lines are read, since members of one ID may
            // be spread across the section.
            bool result = ValidateClusterList(clusterList);
            if (result == false)
            {
                FailedValidation = true;
                // This is assigned rather than OR'd, so any warning bits collected so far are
                // replaced by Error.
                FailureType = Failure.Error;
                return null;
            }
            
            return clusters;
        }

        /// <summary>
        /// An empty section counts as valid. Otherwise every cluster's pixels must form one
        /// 8-connected group, as checked by DefectValidator.
        /// </summary>
        private bool ValidateClusterList(Dictionary<int,ClusterDefects> clusterList)
        {
            if (clusterList.Count() == 0)
            {
                return true;
            }

            DefectValidator defectValidator = new DefectValidator();

            return defectValidator.Validate(clusterList.Values.ToList());
        }

        /// <summary>
        /// Adds one cluster member as a column, row or pixel region flagged as a cluster part. A
        /// member whose values failed to parse sets the Error bit. Type letters are
        /// case-insensitive, and any other letter adds nothing but still returns true.
        /// </summary>
        private bool CreateClustersDefect(ClusterDefectsValues clusterDefects, List<DefectiveRegion> defectiveRegions)
        {
            bool addValue = true;
            if (clusterDefects.Failed)
            {
                FailureType |= Failure.Error;
                return false;
            }
            switch (clusterDefects.DefectType)
            {
                case 'C':
                case 'c':
                {
                    addValue = TryAddColumnPoint(clusterDefects.Column, clusterDefects.Row, clusterDefects.Length, defectiveRegions, true, clusterDefects.ID);
                    break;
                }
                case 'R':
                case 'r':
                {
                     addValue = TryAddRowPoint(clusterDefects.Column, clusterDefects.Row, clusterDefects.Length, defectiveRegions, true, clusterDefects.ID);
                    break;
                }
                case 'P':
                case 'p':
                {
                     addValue = TryAddPixelPoint(clusterDefects.Column, clusterDefects.Row, defectiveRegions, true, clusterDefects.ID);
                    break;
                }
            }

            return addValue;
        }

        /// <summary>
        /// Each line holds column, row and height; extra fields are ignored. A line with fewer than
        /// three fields is a format error and stops the scan, which makes CreateDefectRegions
        /// abandon the whole build.
        /// </summary>
        private List<DefectiveRegion> CreateColumnDefect(List<string> defectsList, int pos)
        {
            List<DefectiveRegion> columnDefects = new List<DefectiveRegion>();
            for (int i = pos; i < defectsList.Count; i++)
            {
                if (string.IsNullOrEmpty(defectsList[i]))
                {
                    continue;
                }

                // The row section follows the column section, so its header ends this one.
                if (defectsList[i].Contains("Row Defects"))
                {
                    break;
                }
                char[] separator = { ',' };
                string[] separatorValues = defectsList[i].Split(separator, StringSplitOptions.RemoveEmptyEntries);
                int length = separatorValues.Count();

                if (length == 0)
                {
                    continue;
                }
                if (length < 3)
                {
                    FailedValidation = true;
                    FailureType |= Failure.Error;
                    break;
                }
                // Each field must start with a digit and parse fully as an int; otherwise the line
                // is recorded as a warning.
                int column, row, clusterHeight;
                // The leading-digit test rejects some values TryParseField would accept, such as
                // "-3", and also fields written with a space after the comma, like "10, 20, 5".
                if (char.IsDigit(separatorValues[0][0]) && char.IsDigit(separatorValues[1][0]) && char.IsDigit(separatorValues[2][0])
                    && TryParseField(separatorValues[0], out column) && TryParseField(separatorValues[1], out row)
                    && TryParseField(separatorValues[2], out clusterHeight))
                {
                    // A failed add is not reported here, because the bounds check has already
                    // recorded the warning.
                    TryAddColumnPoint(column, row, clusterHeight, columnDefects);
                }
                else
                {
                    FailedValidation = true;
                    FailureType |= Failure.Warning;
                }
            }
            return columnDefects;
        }

        /// <summary>
        /// Parses with invariant culture, allowing surrounding whitespace and a leading sign.
        /// "12a", an empty string or a value beyond Int32 range fails.
        /// </summary>
        internal static bool TryParseField(string value, out int result)
        {
            return int.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign,
                NumberFormatInfo.InvariantInfo, out result);
        }

        /// <summary>
        /// A column spans rows y to y+height-1 at a single x. It is invalid when it runs past the
        /// bottom edge, sits at or beyond the right edge, or has zero height. Each failure sets a
        /// warning and the matching width or height flag.
        /// </summary>
        private bool isColumnPointsValid(int x, int y, int height)
        {
            bool success = true;
            if (y + height > height_ || x >= width_ || height == 0)
            {
                FailedValidation = true;
                FailureType |= Failure.Warning;
                success = false;
                if (y + height > height_ || height == 0)
                {
                    WarningType |= Warnings.BlemishValueOutOfBoundHeight;
                }
                if (x >= width_)
                {
                    WarningType |= Warnings.BlemishValueOutOfBoundWidth;
                }
            }
            return success;
        }

        /// <summary>
        /// Bounds failures are split. A start outside the area or a zero height drops the defect,
        /// while a column that only runs past the bottom edge is clipped. Example with height_ 100:
        /// y 90 and height 20 becomes height 10, and the warning from the check stays set.
        /// </summary>
        private bool TryAddColumnPoint(int x, int y, int height, List<DefectiveRegion> columnDefects, bool isClusterType = false, int id = 0)
        {
            if (!isColumnPointsValid(x, y, height))
            {
                if (x >= width_ || y >= height_ || height == 0)
                {
                    return false;
                }
                height = height_ - y;
            }

            // Columns are one pixel wide; binning comes from the properties set to 1 in the
            // constructor.
            var columnRoi = new DefectiveRegion(x, 1, xBinning, y, height, yBinning, DefectMapType.Column, id, isClusterType);
            columnDefects.Add(columnRoi);
            
            return true;
        }

        /// <summary>
        /// Mirrors CreateColumnDefect for lines of column, row and width, stopping at the "Pixel
        /// Defects" header.
        /// </summary>
        private List<DefectiveRegion> CreateRowDefect(List<string> defectsList, int pos)
        {
            List<DefectiveRegion> rowDefects = new List<DefectiveRegion>();

            for (int i = pos; i < defectsList.Count; i++)
            {
                if (string.IsNullOrEmpty(defectsList[i]))
                    continue;

                if (defectsList[i].Contains("Pixel Defects"))
                    break;
                string[] separatorValues = defectsList[i].Split(Delimiter_, StringSplitOptions.RemoveEmptyEntries);
                int length = separatorValues.Count();
                if (length == 0)
                    continue;
                if (length < 3)
                {
                    FailedValidation = true;
                    FailureType |= Failure.Error;
                    break;
                }
                int column, row, clusterWidth;
                if (char.IsDigit(separatorValues[0][0]) && char.IsDigit(separatorValues[1][0]) && char.IsDigit(separatorValues[2][0])
                    && TryParseField(separatorValues[0], out column) && TryParseField(separatorValues[1], out row)
                    && TryParseField(separatorValues[2], out clusterWidth))
                {
                    TryAddRowPoint(column, row, clusterWidth, rowDefects);
                }
                else
                {
                    FailedValidation = true;
                    FailureType |= Failure.Warning;
                }
            }
            return rowDefects;
        }

        /// <summary>
        /// A row spans columns x to x+width-1 at a single y. It is invalid when it runs past the
        /// right edge, starts at or below the bottom edge, or has zero width.
        /// </summary>
        private bool isRowPointsValid(int x, int y, int width)
        {
            bool success = true;
            if (x + width > width_ || y >= height_ || width == 0)
            {
                FailedValidation = true;
                FailureType |= Failure.Warning;
                success = false;
                if (y >= height_)
                {
                    WarningType |= Warnings.BlemishValueOutOfBoundHeight;
                }
                if (x + width > width_ || width == 0)
                {
                    WarningType |= Warnings.BlemishValueOutOfBoundWidth;
                }
            }

            return success;
        }

        /// <summary>
        /// Drops the row when it starts outside the area or has zero width. A row that only runs
        /// past the right edge is clipped, e.g. width_ 640, x 600 and width 100 give width 40.
        /// </summary>
        private bool TryAddRowPoint(int x, int y, int width, List<DefectiveRegion> rowDefects, bool isClusterType = false, int id = 0)
        {
            if (!isRowPointsValid(x, y, width))
            {
                if (y >= height_ || x >= width_ || width == 0)
                {
                    return false;
                }
                width = width_ - x;
            }

            var rowRoi = new DefectiveRegion(x, width, xBinning, y, 1, yBinning, DefectMapType.Row, id, isClusterType);
            rowDefects.Add(rowRoi);
            
            return true;
        }
        /// <summary>
        /// Returns the index of the line after the first one, at or after pos, that contains key,
        /// so parsing starts just past the header. Returns -1 when no line matches.
        /// </summary>
        private int Search(List<string> defectsList, string key, int pos)
        {
            for (int i = pos; i < defectsList.Count; i++)
            {
                if (defectsList[i].Contains(key))
                {
                    return i + 1;
                }
            }
            return -1;
        }
        /// <summary>
        /// Each line holds column and row. No header ends this scan, so the pixel section runs to
        /// the end of the list. Any later line with a single field is an error, and one with a
        /// non-digit start is a warning.
        /// </summary>
        private List<DefectiveRegion> CreatePixelDefect(List<string> defectsList, int pos)
        {
            List<DefectiveRegion> pixelDefects = new List<DefectiveRegion>();

            for (int i = pos; i < defectsList.Count; i++)
            {
                if (string.IsNullOrEmpty(defectsList[i]))
                    continue;

                string[] separatorValues = defectsList[i].Split(Delimiter_, StringSplitOptions.RemoveEmptyEntries);
                int length = separatorValues.Count();
                if (length == 0)
                    continue;
                if (length < 2)
                {
                    FailedValidation = true;
                    FailureType |= Failure.Error;
                    break;
                }
                int column, row;
                if (char.IsDigit(separatorValues[0][0]) && char.IsDigit(separatorValues[1][0])
                    && TryParseField(separatorValues[0], out column) && TryParseField(separatorValues[1], out row))
                {
                    TryAddPixelPoint(column, row, pixelDefects);
                }
                else
                {
                    FailedValidation = true;
                    FailureType |= Failure.Warning;
                }
            }
            return pixelDefects;
        }

        /// <summary>
        /// Width and height are checked separately, so a pixel outside both edges raises both
        /// warning flags.
        /// </summary>
        private bool isPixelPointsValid(int x, int y)
        {
            bool success = true;
            if (x >= width_)
            {
                success = false;
                FailedValidation = true;
                FailureType |= Failure.Warning;
                WarningType |= Warnings.BlemishValueOutOfBoundWidth;
            }
            if (y >= height_)
            {
                success = false;
                FailedValidation = true;
                FailureType |= Failure.Warning;
                WarningType |= Warnings.BlemishValueOutOfBoundHeight;
            }
            return success;
        }

        /// <summary>
        /// Pixels are never clipped; an out-of-bounds pixel is dropped.
        /// </summary>
        private bool TryAddPixelPoint(int x, int y, List<DefectiveRegion> pixelDefects, bool isClusterType = false, int id = 0)
        {
            if (!isPixelPointsValid(x, y))
            {
                return false;
            }

            var pixelRoi = new DefectiveRegion(x, 1, xBinning, y, 1, yBinning, DefectMapType.Pixel, id, isClusterType);
            pixelDefects.Add(pixelRoi);
            
            return true;
        }

        /// <summary>
        /// Moves pos from the section header to just past its column-header line, then calls the
        /// matching parser. Returns null when no column-header line follows, which the caller
        /// treats as an error.
        /// </summary>
        private List<DefectiveRegion> CreateDefects(DefectMapType type, List<string> defectsList, int pos)
        {
            if (type == DefectMapType.Clusters)
            {
                pos = Search(defectsList, "ID,Type,Column,Row,Length", pos);
            }
            else
            {
                pos = Search(defectsList, "Column,Row", pos);
            }
            if (pos == -1)
                return null;
            switch (type)
            {
                case DefectMapType.Column:
                    return CreateColumnDefect(defectsList, pos);
                case DefectMapType.Row:
                    return CreateRowDefect(defectsList, pos);
                case DefectMapType.Pixel:
                    return CreatePixelDefect(defectsList, pos);
                case DefectMapType.Clusters:
                    return CreateClustersDefect(defectsList, pos);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Sections are processed in delimit order, and each header's index is cast directly to
        /// DefectMapType, so the array order must match the enum's values. Version 2 data also
        /// needs the cluster section; other versions stop after pixels.
        /// </summary>
        private void CreateDefectRegions(List<string> defectsList, ImageOrientation orientation)
        {
            Dictionary<DefectMapType, List<DefectiveRegion>> tempDefectMap = new Dictionary<DefectMapType, List<DefectiveRegion>>();
            int defectTypes;
            int index;
            List<DefectiveRegion> defectCollection;
            string[] delimit = { "Column Defects", "Row Defects", "Pixel Defects", "Cluster Defects" };
            if (BlemishValues.Version.Major == 2)
            {
                defectTypes = delimit.Length;
            }
            else
            {
                defectTypes = delimit.Length - 1;
            }
            for (int idx = 0; idx < defectTypes; idx++)
            {
                // A missing section header is an error even if that section would be empty.
                index = defectsList.FindIndex(n => n.Contains(delimit[idx]));
                if (index == -1)
                {
                    FailedValidation = true;
                    FailureType |= Failure.Error;
                    return;
                }
                defectCollection = CreateDefects((DefectMapType)idx, defectsList, index);
                // This is checked before the null test because a parser that hits a short line
                // still returns a list while setting Error.
                if ((FailureType & Failure.Error) == Failure.Error)
                {
                    return;
                }
                if (defectCollection == null)
                {
                    FailedValidation = true;
                    FailureType |= Failure.Error;
                    return;
                }
                tempDefectMap.Add((DefectMapType)idx, defectCollection);
            }
            // With no defects at all only a warning is raised, but no per-region maps are built,
            // so MapDefect returns null for every query.
            if (!ValidateDefectsExist(tempDefectMap))
                return;
            // When the orientation includes DiagonalFlip, the row and column lists trade keys, so
            // their results are filed under the swapped type.
            if ((orientation & ImageOrientation.DiagonalFlip) != ImageOrientation.Normal)
            {
                var rowRoiToStore = tempDefectMap[DefectMapType.Row].ToList();
                tempDefectMap[DefectMapType.Row] = tempDefectMap[DefectMapType.Column];
                tempDefectMap[DefectMapType.Column] = rowRoiToStore;
            }

            int maskRegion = 0;
            // One dictionary is appended for each input region even when none of its types
            // overlap, keeping indexes aligned with inputRegions_.
            foreach (RegionOfInterest rect in inputRegions_)
            {
                Dictionary<DefectMapType, List<int>> tempCollection = new Dictionary<DefectMapType, List<int>>();
                var x_binning = rect.XBinning;
                var y_binning = rect.YBinning;
                maskRegion++;
                int regionWidth = rect.Width / x_binning;
                int regionHeight = rect.Height / y_binning;
                // A copy of the region with its binning passed explicitly; Translate takes the
                // origin, size and binning from it.
                var temp = new RegionOfInterest(rect.X, rect.Width, x_binning, rect.Y, rect.Height, y_binning);
                foreach (KeyValuePair<DefectMapType, List<DefectiveRegion>> kVP in tempDefectMap)
                {
                    List<int> overLapValues = AddPoints(rect, temp, kVP);
                    if (overLapValues.Count() > 0)
                    {
                        tempCollection.Add(kVP.Key, overLapValues);
                    }
                }
                defectCollection_.Add(tempCollection);

            }
        }

        /// <summary>
        /// Converts one defect list to normal orientation, keeps the defects that overlap roi and
        /// translates them into region-relative values. Returns an empty list when nothing
        /// overlaps. The conversion is repeated for every region and type.
        /// </summary>
        private List<int> AddPoints(RegionOfInterest roi,  RegionOfInterest actualRegion, KeyValuePair<DefectMapType, List<DefectiveRegion>> obj)
        {
            List<int> overLapValues = new List<int>();
            List<DefectiveRegion> defectInImgOrientation = ImageCoordinateConversion(obj.Value, width_, height_);
            List<DefectiveRegion> overlappingAreas = new List<DefectiveRegion>();
            if (IsOverlapping(defectInImgOrientation, overlappingAreas, roi))
            {
                overLapValues = Translate(overlappingAreas, actualRegion, obj.Key);
            }
            return overLapValues;
        }

        /// <summary>
        /// Returns false, and raises a warning, only when every expected list is empty; version 2
        /// also counts clusters.
        /// </summary>
        private bool ValidateDefectsExist(Dictionary<DefectMapType, List<DefectiveRegion>> defectList)
        {
            bool value = true;
            if (defectList == null)
            {
                value = false;
            }
            else if(BlemishValues.Version.Major == 2)
            {
                if (defectList[DefectMapType.Column].Count == 0 && defectList[DefectMapType.Row].Count == 0 &&
                defectList[DefectMapType.Pixel].Count == 0 && defectList[DefectMapType.Clusters].Count == 0)
                {
                    value = false;
                }
            }
            else
            {
                if (defectList[DefectMapType.Column].Count == 0 && defectList[DefectMapType.Row].Count == 0 &&
                defectList[DefectMapType.Pixel].Count == 0)
                {
                    value = false;
                }
            }
            if (!value)
            {
                FailedValidation = true;
                FailureType |= Failure.Warning;
            }
            return value;
        }
        /// <summary>
        /// Clips each defect to the region, expresses its start relative to the region origin and
        /// converts it to binned units. overlapTop holds the horizontal offset and overlapLeft the
        /// vertical one. Example with binning 1: a column at x 10, y 5 with height 20, in a region
        /// at X 8, Y 0 that is 100 wide and 15 high, yields 2, 5, 10.
        /// </summary>
        private List<int> Translate(List<DefectiveRegion> Roi, RegionOfInterest region, DefectMapType defectMapType)
        {
            List<int> overlapValueCollection = new List<int>();
            foreach(DefectiveRegion roi in Roi)
            {
                int maskRoiLeft = roi.X - region.X;
                int maskRoiTop = roi.Y - region.Y;
                int maskRoiRight = roi.X + roi.Width - region.X;
                int maskRoiBottom = roi.Y + roi.Height - region.Y;

                int overlapTop = Math.Max(maskRoiLeft, 0);
                int overlapWidth = Math.Min(maskRoiRight, region.Width) - overlapTop;
                int overlapLeft = Math.Max(maskRoiTop, 0);
                int overlapHeight = Math.Min(maskRoiBottom, region.Height) - overlapLeft;

                // Length is rounded up to whole bins, counting the partial bin at the start.
                // Example: XBinning 2, start 3 and width 4 cover pixels 3 to 6, touching bins 1 to
                // 3, so (4 + 1 + 1) / 2 = 3 and the start becomes 3 / 2 = 1.
                overlapWidth = (overlapWidth + (overlapTop % region.XBinning) + region.XBinning - 1) / region.XBinning;
                overlapHeight = (overlapHeight + (overlapLeft % region.YBinning) + region.YBinning - 1) / region.YBinning;
                overlapTop /= region.XBinning;
                overlapLeft /= region.YBinning;
                // Cluster entries carry the ID and member type, then a length chosen by the
                // member's own type; pixel members always get length 1.
                if (defectMapType == DefectMapType.Clusters)
                {
                    overlapValueCollection.Add(roi.ID);
                    overlapValueCollection.Add((int)roi.GetMcDefectMapType());
                    overlapValueCollection.Add(overlapTop);
                    overlapValueCollection.Add(overlapLeft);
                    if (roi.MapType == DefectMapType.Pixel)
                    {
                        overlapValueCollection.Add(1);
                    }
                    else if (roi.MapType == DefectMapType.Column)
                    {
                        overlapValueCollection.Add(overlapHeight);
                    }
                    else if (roi.MapType == DefectMapType.Row)
                    {
                        overlapValueCollection.Add(overlapWidth);
                    }
                }
                else
                {
                    // Pixel entries have no length, so pixel lists hold pairs while column and row
                    // lists hold triples.
                    overlapValueCollection.Add(overlapTop);
                    overlapValueCollection.Add(overlapLeft);
                    if(defectMapType == DefectMapType.Column)
                    {
                        overlapValueCollection.Add(overlapHeight);
                    }
                    else if (defectMapType == DefectMapType.Row)
                    {
                        overlapValueCollection.Add(overlapWidth);
                    }
                }
            }
            return overlapValueCollection;
        }

        /// <summary>
        /// Maps defects from orientation_ to Normal through RegionOfInterestFactory.Transform,
        /// using the active-area size.
        /// </summary>
        private List<DefectiveRegion> ImageCoordinateConversion(List<DefectiveRegion> roiList, int width, int height)
        {
            List<DefectiveRegion> defectInImageCoordinate = RegionOfInterestFactory.Transform(roiList, orientation_, ImageOrientation.Normal, height, width);

            return defectInImageCoordinate;
        }

        /// <summary>
        /// Adds to overlappingAreas each defect for which region.Overlaps is true and reports
        /// whether any was found.
        /// </summary>
        private bool IsOverlapping(List<DefectiveRegion> rois, List<DefectiveRegion> overlappingAreas, RegionOfInterest region)
        {
            foreach(DefectiveRegion roi in rois)
            {
                if (region.Overlaps(roi))
                {
                    overlappingAreas.Add(roi);
                }
            }
            return overlappingAreas.Count > 0;
        }

        /// <summary>
        /// Always 1 here; stored on every parsed DefectiveRegion.
        /// </summary>
        private int xBinning { get; set; }
        private int yBinning { get; set; }
    }
}
