/*
 * Maps each pixel format to one shared, immutable instance that holds the byte size of a pixel.
 * Callers reach it through Get, and every alias member of the enum selects the same instance as
 * the member it equals.
 */
using System;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// Facts about a pixel format; <see cref="Size"/> is the number of bytes of one pixel.
    /// </summary>
    public sealed class PixelDataFormatInfo
    {
        static readonly PixelDataFormatInfo unsigned16_ = new PixelDataFormatInfo(2);
        static readonly PixelDataFormatInfo unsigned32_ = new PixelDataFormatInfo(4);
        /// <summary>
        /// This instance is kept apart from unsigned32_ although both are 4 bytes, so two results
        /// of Get are the same reference only for equal formats.
        /// </summary>
        static readonly PixelDataFormatInfo float32_ = new PixelDataFormatInfo(4);

        PixelDataFormatInfo(int size)
        {
            Size = size;
        }

        public static PixelDataFormatInfo Get(PixelDataFormat format)
        {
            switch (format)
            {
                case PixelDataFormat.Unsigned16:
                    return unsigned16_;
                case PixelDataFormat.Unsigned32:
                    return unsigned32_;
                case PixelDataFormat.Float32:
                    return float32_;
                default:
                    // Any value outside 1 to 3 throws here, including default(PixelDataFormat),
                    // which is 0.
                    throw new ArgumentOutOfRangeException("format", format, "Unknown pixel format.");
            }
        }

        public int Size { get; }
    }
}
