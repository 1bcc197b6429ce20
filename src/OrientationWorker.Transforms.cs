using System;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    partial class OrientationWorker
    {
        /// <summary>
        /// Mirrors each scan line in place, so column x goes to column width-1-x.
        /// </summary>
        static void FlipH(byte[] data, int dataOffset, RegionDataFormat regionFormat)
        {
            var pixelSize = PixelDataFormatInfo.Get(regionFormat.PixelFormat).Size;
            var scanLength = regionFormat.Width * pixelSize;
            for (var i = 0; i < regionFormat.Height; ++i)
            {
                var left = dataOffset + scanLength * i;
                var right = left + scanLength - pixelSize;
                for (; left < right; left += pixelSize, right -= pixelSize)
                {
                    for (var b = 0; b < pixelSize; ++b)
                    {
                        var swap = data[left + b];
                        data[left + b] = data[right + b];
                        data[right + b] = swap;
                    }
                }
            }
        }

        /// <summary>
        /// Turns the region by 180 degrees: the scan lines are swapped, then each is mirrored.
        /// </summary>
        static void FlipHV(byte[] data, int dataOffset, byte[] scratch, RegionDataFormat regionFormat)
        {
            FlipV(data, dataOffset, scratch, regionFormat);
            FlipH(data, dataOffset, regionFormat);
        }

        /// <summary>
        /// A quarter turn clockwise.
        /// </summary>
        static void Rotate(byte[] data, int dataOffset, byte[] scratch, RegionDataFormat regionFormat)
        {
            Transpose(data, dataOffset, scratch, regionFormat, true, false);
        }

        /// <summary>
        /// A horizontal flip then a quarter turn clockwise: the transpose about the other diagonal.
        /// </summary>
        static void RotateFlipH(byte[] data, int dataOffset, byte[] scratch, RegionDataFormat regionFormat)
        {
            Transpose(data, dataOffset, scratch, regionFormat, true, true);
        }

        /// <summary>
        /// A vertical flip then a quarter turn clockwise: the plain transpose.
        /// </summary>
        static void RotateFlipV(byte[] data, int dataOffset, byte[] scratch, RegionDataFormat regionFormat)
        {
            Transpose(data, dataOffset, scratch, regionFormat, false, false);
        }

        /// <summary>
        /// A half turn then a quarter turn clockwise: a quarter turn counter-clockwise.
        /// </summary>
        static void RotateFlipHV(byte[] data, int dataOffset, byte[] scratch, RegionDataFormat regionFormat)
        {
            Transpose(data, dataOffset, scratch, regionFormat, false, true);
        }

        /// <summary>
        /// Swaps the axes of a width x height region in place through the scratch buffer: pixel
        /// (x, y) goes to (y, x) of the height x width result, which is then mirrored horizontally
        /// and/or vertically.
        /// </summary>
        static void Transpose(byte[] data, int dataOffset, byte[] scratch, RegionDataFormat regionFormat, bool flipH, bool flipV)
        {
            var width = regionFormat.Width;
            var height = regionFormat.Height;
            var pixelSize = PixelDataFormatInfo.Get(regionFormat.PixelFormat).Size;
            Buffer.BlockCopy(data, dataOffset, scratch, 0, width * height * pixelSize);
            for (var y = 0; y < height; ++y)
            {
                var outputX = flipH ? height - 1 - y : y;
                for (var x = 0; x < width; ++x)
                {
                    var outputY = flipV ? width - 1 - x : x;
                    Buffer.BlockCopy(scratch, (y * width + x) * pixelSize, data, dataOffset + (outputY * height + outputX) * pixelSize, pixelSize);
                }
            }
        }
    }
}
