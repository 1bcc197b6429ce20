using System;
using TorleTo.SensingDevices;

namespace TorleTo.SupportServices.Utilities
{
    /// <summary>
    /// Maps pixel coordinates and regions from an image in one orientation of an area to the image
    /// in another orientation of the same area. The area is <c>width</c> by <c>height</c> in the
    /// normal orientation; an orientation flips it and then turns it a quarter clockwise (pixel
    /// (x, y) to (height-1-y, x)). The bits of <see cref="ImageOrientation"/> outside 0..7 are ignored.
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
        /// The region covering the same pixels in the target image; a change of the quarter
        /// turn swaps its width and height with their binning.
        /// </summary>
        public RegionOfInterest ConvertToRegion(RegionOfInterest region)
        {
            int x1, y1, x2, y2;
            Convert(region.X, region.Y, out x1, out y1);
            Convert(region.X + region.Width - 1, region.Y + region.Height - 1, out x2, out y2);
            if (Turns(source_) != Turns(target_))
                return new RegionOfInterest(Math.Min(x1, x2), region.Height, region.YBinning, Math.Min(y1, y2), region.Width, region.XBinning);
            return new RegionOfInterest(Math.Min(x1, x2), region.Width, region.XBinning, Math.Min(y1, y2), region.Height, region.YBinning);
        }

        /// <summary>
        /// Source image to the normal area (the quarter turn undone, then the flips), then the
        /// normal area to the target image (the flips, then the quarter turn clockwise).
        /// </summary>
        void Convert(int x, int y, out int u, out int v)
        {
            if (Turns(source_))
            {
                var swap = x;
                x = y;
                y = height_ - 1 - swap;
            }
            Flip(source_, ref x, ref y);
            Flip(target_, ref x, ref y);
            if (Turns(target_))
            {
                var swap = x;
                x = height_ - 1 - y;
                y = swap;
            }
            u = x;
            v = y;
        }

        static bool Turns(ImageOrientation orientation)
        {
            return (orientation & ImageOrientation.Rotate) != 0;
        }

        /// <summary>
        /// Flips a point of the normal area.
        /// </summary>
        void Flip(ImageOrientation orientation, ref int x, ref int y)
        {
            if ((orientation & ImageOrientation.FlipH) != 0)
                x = width_ - 1 - x;
            if ((orientation & ImageOrientation.FlipV) != 0)
                y = height_ - 1 - y;
        }
    }
}
