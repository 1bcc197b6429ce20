using System;
using TorleTo.SensingDevices;

namespace TorleTo.SupportServices.Utilities
{
    /// <summary>
    /// Maps pixel coordinates and regions from an image in one orientation of an area to the image
    /// in another orientation of the same area. The area is <c>width</c> by <c>height</c> in the
    /// normal orientation; an orientation transposes it (pixel (x, y) to (y, x)) and then flips
    /// the result. The bits of <see cref="ImageOrientation"/> outside 0..7 are ignored.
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
        /// The region covering the same pixels in the target image; a change of the transpose
        /// swaps its width and height with their binning.
        /// </summary>
        public RegionOfInterest ConvertToRegion(RegionOfInterest region)
        {
            int x1, y1, x2, y2;
            Convert(region.X, region.Y, out x1, out y1);
            Convert(region.X + region.Width - 1, region.Y + region.Height - 1, out x2, out y2);
            if (((source_ ^ target_) & ImageOrientation.Transposed) != 0)
                return new RegionOfInterest(Math.Min(x1, x2), region.Height, region.YBinning, Math.Min(y1, y2), region.Width, region.XBinning);
            return new RegionOfInterest(Math.Min(x1, x2), region.Width, region.XBinning, Math.Min(y1, y2), region.Height, region.YBinning);
        }

        /// <summary>
        /// Source image to the normal area (the flips undone, then the transpose), then the normal
        /// area to the target image.
        /// </summary>
        void Convert(int x, int y, out int u, out int v)
        {
            Flip(source_, ref x, ref y);
            Transpose(source_, ref x, ref y);
            Transpose(target_, ref x, ref y);
            Flip(target_, ref x, ref y);
            u = x;
            v = y;
        }

        static void Transpose(ImageOrientation orientation, ref int x, ref int y)
        {
            if ((orientation & ImageOrientation.Transposed) != 0)
            {
                var swap = x;
                x = y;
                y = swap;
            }
        }

        /// <summary>
        /// Flips a point of the image in the given orientation, whose width and height are the
        /// area's, swapped when transposed.
        /// </summary>
        void Flip(ImageOrientation orientation, ref int x, ref int y)
        {
            var transposed = (orientation & ImageOrientation.Transposed) != 0;
            if ((orientation & ImageOrientation.FlipH) != 0)
                x = (transposed ? height_ : width_) - 1 - x;
            if ((orientation & ImageOrientation.FlipV) != 0)
                y = (transposed ? width_ : height_) - 1 - y;
        }
    }
}
