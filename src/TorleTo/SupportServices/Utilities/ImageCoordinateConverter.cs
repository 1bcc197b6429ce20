using System;
using TorleTo.SensingDevices;

namespace TorleTo.SupportServices.Utilities
{
    /// <summary>
    /// Maps pixel coordinates and regions from an image in one orientation of an area to the image
    /// in another orientation of the same area. The area is <c>width</c> by <c>height</c> in the
    /// normal orientation; an orientation flips first (x, then y) and then turns a quarter
    /// clockwise, so that pixel (x, y) of a turned image of height h lands at (h - 1 - y, x).
    /// The bits of <see cref="ImageOrientation"/> outside 0..7 are ignored.
    /// </summary>
    public class ImageCoordinateConverter
    {
        readonly ImageOrientation source_;
        readonly ImageOrientation target_;
        readonly int width_;
        readonly int height_;

        public ImageCoordinateConverter(ImageOrientation sourceOrientation, int width, int height, ImageOrientation targetOrientation)
        {
            source_ = sourceOrientation;
            target_ = targetOrientation;
            width_ = width;
            height_ = height;
        }

        public int ConvertToXCoordinate(int x, int y)
        {
            int u, v;
            Convert(x, y, out u, out v);
            return u;
        }

        public int ConvertToYCoordinate(int x, int y)
        {
            int u, v;
            Convert(x, y, out u, out v);
            return v;
        }

        /// <summary>
        /// The region covering the same pixels in the target image; a change of the quarter turn
        /// swaps its width and height with their binning.
        /// </summary>
        public RegionOfInterest ConvertToRegion(RegionOfInterest region)
        {
            int x1, y1, x2, y2;
            Convert(region.X, region.Y, out x1, out y1);
            Convert(region.X + region.Width - 1, region.Y + region.Height - 1, out x2, out y2);
            if (((source_ ^ target_) & ImageOrientation.Rotate) != 0)
                return new RegionOfInterest(Math.Min(x1, x2), region.Height, region.YBinning, Math.Min(y1, y2), region.Width, region.XBinning);
            return new RegionOfInterest(Math.Min(x1, x2), region.Width, region.XBinning, Math.Min(y1, y2), region.Height, region.YBinning);
        }

        /// <summary>
        /// Source image to the normal area, then the normal area to the target image.
        /// </summary>
        void Convert(int x, int y, out int u, out int v)
        {
            // Undo the source orientation: the quarter turn back, then the flips.
            if ((source_ & ImageOrientation.Rotate) != 0)
            {
                var turnedX = x;
                x = y;
                y = height_ - 1 - turnedX;
            }
            if ((source_ & ImageOrientation.FlipH) != 0)
                x = width_ - 1 - x;
            if ((source_ & ImageOrientation.FlipV) != 0)
                y = height_ - 1 - y;

            // Apply the target orientation: the flips, then the quarter turn.
            if ((target_ & ImageOrientation.FlipH) != 0)
                x = width_ - 1 - x;
            if ((target_ & ImageOrientation.FlipV) != 0)
                y = height_ - 1 - y;
            u = (target_ & ImageOrientation.Rotate) != 0 ? height_ - 1 - y : x;
            v = (target_ & ImageOrientation.Rotate) != 0 ? x : y;
        }
    }
}
