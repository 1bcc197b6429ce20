/*
 * Maps defect regions from one image orientation into another, and flattens regions into integer
 * lists. Transform builds each output region at the smallest X and Y that getSmallestX and
 * getSmallestY find among the four converted corners. It keeps or swaps width, height and binning
 * according to the orientation, and copies map type, ID and cluster flag across.
 * TransformRoisToPoint writes one tuple per region and TransformRoisToPoints one tuple per pixel;
 * each adds Height or Width only for column or row maps. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorleTo.SensingDevices;
using TorleTo.SupportServices.Utilities;

namespace TorleTo.DataProcessing
{
    internal static class RegionOfInterestFactory
    {
        #region Interior Methods

        /// <summary>
        /// Builds new regions rather than changing the input ones, and an empty input gives an
        /// empty list. An orientation that matches none of the branches adds nothing for that
        /// region, so the result can then hold fewer regions than the input.
        /// </summary>
        public static List<DefectiveRegion> Transform(List<DefectiveRegion> normalizedRegionOfInterestValue,
                                                        ImageOrientation cachedOrientationValue,
                                                        ImageOrientation cachedAcquisitionOrientationSettingValue,
                                                        int cachedActiveAreaHeightSettingValue,
                                                        int cachedActiveAreaWidthSettingValue)
        {
            List<DefectiveRegion> transformedROI = new List<DefectiveRegion>();

            ImageOrientation cachedOrientation = cachedOrientationValue;
            ImageCoordinateConverter converter = new ImageCoordinateConverter(cachedAcquisitionOrientationSettingValue,
                                                                                cachedActiveAreaWidthSettingValue,
                                                                                cachedActiveAreaHeightSettingValue,
                                                                                cachedOrientationValue);
            // Each region is handled on its own, and the output order follows the input order.
            foreach (DefectiveRegion roi in normalizedRegionOfInterestValue)
            {
                // This first pair of orientations keeps the region's width, height and binning on
                // their own axes; only the position is converted.
                if (cachedOrientation == ImageOrientation.None)
                {
                    // getSmallestX and getSmallestY each build their own converter from the same
                    // settings passed in here.
                    DefectiveRegion newRegion = new DefectiveRegion(getSmallestX(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                 cachedActiveAreaWidthSettingValue, cachedOrientationValue), roi.Width, roi.XBinning,
                                                                    getSmallestY(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                cachedActiveAreaWidthSettingValue, cachedOrientationValue), roi.Height, roi.YBinning, roi.MapType, roi.ID, roi.IsClusterType);

                    transformedROI.Add(newRegion);
                }
                else if (cachedOrientation == ImageOrientation.YDown_XLeft)
                {
                    DefectiveRegion newRegion = new DefectiveRegion(getSmallestX(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                            cachedActiveAreaWidthSettingValue, cachedOrientationValue), roi.Width, roi.XBinning,
                                                                        getSmallestY(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                    cachedActiveAreaWidthSettingValue, cachedOrientationValue), roi.Height, roi.YBinning, roi.MapType, roi.ID, roi.IsClusterType);
                    transformedROI.Add(newRegion);
                }


                // XLeft and YDown, like the pair above, keep width, height and binning on their
                // original axes.
                if (cachedOrientation == ImageOrientation.XLeft)
                {
                    DefectiveRegion newRegion = new DefectiveRegion(getSmallestX(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                    cachedActiveAreaWidthSettingValue, cachedOrientationValue), roi.Width, roi.XBinning,
                                                                        getSmallestY(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                    cachedActiveAreaWidthSettingValue, cachedOrientationValue), roi.Height, roi.YBinning, roi.MapType, roi.ID, roi.IsClusterType);
                    transformedROI.Add(newRegion);
                }
                else if (cachedOrientation == ImageOrientation.YDown)
                {
                    DefectiveRegion newRegion = new DefectiveRegion(getSmallestX(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                    cachedActiveAreaWidthSettingValue, cachedOrientationValue), roi.Width, roi.XBinning,
                                                                        getSmallestY(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                    cachedActiveAreaWidthSettingValue, cachedOrientationValue), roi.Height, roi.YBinning, roi.MapType, roi.ID, roi.IsClusterType);
                    transformedROI.Add(newRegion);
                }
                else if (cachedOrientation == ImageOrientation.XLeft_YUp)
                {
                    // The four orientations from here on swap the axes. The new width and X
                    // binning take the old height and Y binning, and the new height and Y binning
                    // take the old width and X binning. Example: a region 10 wide and 3 high,
                    // binned 2 by 1, becomes 3 wide and 10 high, binned 1 by 2.
                    int yBinningOfOldROI = roi.YBinning,
                        xBinningOfOldROI = roi.XBinning,
                        heightOfOldROI = roi.Height,
                        widthOfOldROI = roi.Width;
                    DefectiveRegion newRegion = new DefectiveRegion(getSmallestX(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                    cachedActiveAreaWidthSettingValue, cachedOrientationValue), heightOfOldROI, yBinningOfOldROI,
                                                                        getSmallestY(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                    cachedActiveAreaWidthSettingValue, cachedOrientationValue), widthOfOldROI, xBinningOfOldROI, roi.MapType, roi.ID, roi.IsClusterType);
                    transformedROI.Add(newRegion);
                }
                else if (cachedOrientation == ImageOrientation.YUp)
                {
                    // Same axis swap as XLeft_YUp.
                    int yBinningOfOldROI = roi.YBinning,
                        xBinningOfOldROI = roi.XBinning,
                        heightOfOldROI = roi.Height,
                        widthOfOldROI = roi.Width;
                    DefectiveRegion newRegion = new DefectiveRegion(getSmallestX(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                    cachedActiveAreaWidthSettingValue, cachedOrientationValue), heightOfOldROI, yBinningOfOldROI,
                                                                        getSmallestY(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                    cachedActiveAreaWidthSettingValue, cachedOrientationValue), widthOfOldROI, xBinningOfOldROI, roi.MapType, roi.ID, roi.IsClusterType);

                    transformedROI.Add(newRegion);
                }
                else if (cachedOrientation == ImageOrientation.YUp_XLeft)
                {
                    int yBinningOfOldROI = roi.YBinning,
                        xBinningOfOldROI = roi.XBinning,
                        heightOfOldROI = roi.Height,
                        widthOfOldROI = roi.Width;
                    DefectiveRegion newRegion = new DefectiveRegion(getSmallestX(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                    cachedActiveAreaWidthSettingValue, cachedOrientationValue), heightOfOldROI, yBinningOfOldROI,
                                                                        getSmallestY(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                    cachedActiveAreaWidthSettingValue, cachedOrientationValue), widthOfOldROI, xBinningOfOldROI, roi.MapType, roi.ID, roi.IsClusterType);
                    transformedROI.Add(newRegion);
                }
                else if (cachedOrientation == ImageOrientation.XLeft_YDown)
                {
                    // Same axis swap as the three branches above.
                    int yBinningOfOldROI = roi.YBinning,
                        xBinningOfOldROI = roi.XBinning,
                        heightOfOldROI = roi.Height,
                        widthOfOldROI = roi.Width;
                    DefectiveRegion newRegion = new DefectiveRegion(getSmallestX(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                    cachedActiveAreaWidthSettingValue, cachedOrientationValue), heightOfOldROI, yBinningOfOldROI,
                                                                        getSmallestY(roi, cachedAcquisitionOrientationSettingValue, cachedActiveAreaHeightSettingValue,
                                                                                    cachedActiveAreaWidthSettingValue, cachedOrientationValue), widthOfOldROI, xBinningOfOldROI, roi.MapType, roi.ID, roi.IsClusterType);
                    transformedROI.Add(newRegion);
                }
            }
            return transformedROI;
        }


        /// <summary>
        /// Returns the left edge of the converted region. It converts all four corners, using
        /// X+Width-1 and Y+Height-1 as the last pixel inside the region, and takes the minimum, so
        /// it does not matter which corner the orientation moves to the left. Example: a region at
        /// X 10, Y 5, 4 wide and 2 high uses corners (10,5), (13,5), (13,6) and (10,6). The size
        /// parameters arrive height first but go to the converter width first.
        /// </summary>
        private static int getSmallestX(RegionOfInterest roi, ImageOrientation cachedAcquisitionOrientationSettingValue, int cachedActiveAreaHeightSettingValue,
                                                                int cachedActiveAreaWidthSettingValue, ImageOrientation cachedOrientationValue)
        {
            ImageCoordinateConverter converter;
            // A converter is built on every call, so nothing carries over between regions.
            converter = new ImageCoordinateConverter(cachedAcquisitionOrientationSettingValue,
                                                                                cachedActiveAreaWidthSettingValue,
                                                                                cachedActiveAreaHeightSettingValue,
                                                                                cachedOrientationValue);
            int x1 = converter.ConvertToXCoordinate(roi.X, roi.Y);
            int x2 = converter.ConvertToXCoordinate((roi.X + roi.Width - 1), roi.Y);
            int x3 = converter.ConvertToXCoordinate((roi.X + roi.Width - 1), (roi.Y + roi.Height - 1));
            int x4 = converter.ConvertToXCoordinate(roi.X, (roi.Y + roi.Height - 1));

            return GetSmallestValue(x1, x2, x3, x4);
        }

        /// <summary>
        /// Same corner scan as getSmallestX, but on the converted Y values, giving the top edge of
        /// the converted region.
        /// </summary>
        private static int getSmallestY(RegionOfInterest roi, ImageOrientation cachedAcquisitionOrientationSettingValue, int cachedActiveAreaHeightSettingValue,
                                                                int cachedActiveAreaWidthSettingValue, ImageOrientation cachedOrientationValue)
        {
            ImageCoordinateConverter converter;
            converter = new ImageCoordinateConverter(cachedAcquisitionOrientationSettingValue,
                                                                                cachedActiveAreaWidthSettingValue,
                                                                                cachedActiveAreaHeightSettingValue,
                                                                                cachedOrientationValue);
            int y1 = converter.ConvertToYCoordinate(roi.X, roi.Y);
            int y2 = converter.ConvertToYCoordinate((roi.X + roi.Width - 1), roi.Y);
            int y3 = converter.ConvertToYCoordinate((roi.X + roi.Width - 1), (roi.Y + roi.Height - 1));
            int y4 = converter.ConvertToYCoordinate(roi.X, (roi.Y + roi.Height - 1));

            return GetSmallestValue(y1, y2, y3, y4);
        }

        /// <summary>
        /// Minimum of four values, taken in two pairs. Example: 7, 3, 9 and 3 give min(3, 3) = 3.
        /// </summary>
        private static int GetSmallestValue(int a, int b, int c, int d)
        {
            return Math.Min(Math.Min(a, b), Math.Min(c, d));
        }

        /// <summary>
        /// Writes each region's X and Y, then its Height for column maps or its Width for row maps.
        /// Any other map type gives pairs only, so each tuple in the result is 3 or 2 values long
        /// depending on the type. Example: a column map with a region at (5, 0), 1 wide and 100
        /// high, gives 5, 0, 100. A null list throws at the foreach.
        /// </summary>
        public static List<int> TransformRoisToPoint(List<RegionOfInterest> Rois, DefectMapType type)
        {
            List<int> result = new List<int>();
            foreach (RegionOfInterest roi in Rois)
            {
                result.Add(roi.X);
                result.Add(roi.Y);
                if (type == DefectMapType.Column)
                {
                    result.Add(roi.Height);
                }
                else if (type == DefectMapType.Row)
                {
                    result.Add(roi.Width);
                }
            }
            return result;
        }

        /// <summary>
        /// Emits one tuple per pixel. Both loops use &lt;, so they cover Width by Height
        /// positions. Example: a 2x2 region gives 4 points.
        /// </summary>
        public static List<int> TransformRoisToPoints(List<RegionOfInterest> Rois, DefectMapType type)
        {
            // The outer loop runs over X, so all Y values of one column come before the next
            // column. Example: a 2x2 region at (1, 1) gives (1,1), (1,2), (2,1), (2,2), each
            // followed by any third value.
            List<int> result = new List<int>();
            foreach (RegionOfInterest roi in Rois)
            {
                // A region with zero or negative width or height adds no tuples, because the loop
                // condition fails at once.
                for (int index1 = roi.X; index1 < (roi.Width + roi.X); index1++)
                {
                    for (int index2 = roi.Y; index2 < (roi.Height + roi.Y); index2++)
                    {
                        result.Add(index1);
                        result.Add(index2);
                        // The third value is the whole region's Height or Width, repeated in every
                        // pixel's tuple; it is not a per-pixel length of one.
                        if (type == DefectMapType.Column)
                        {
                            result.Add(roi.Height);
                        }
                        else if (type == DefectMapType.Row)
                        {
                            result.Add(roi.Width);
                        }
                    }
                }
            }
            return result;
        }
        #endregion
    }
}
