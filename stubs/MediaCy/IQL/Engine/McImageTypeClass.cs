// Stand-in for the outside image engine: the type of a new image, and pointer access to its rows.
using System;

namespace MediaCy.IQL.Engine
{
    /// <summary>
    /// A pixel type for <see cref="McImages.Add"/>: 32-bit float with the given number of
    /// channels, stored interleaved per pixel.
    /// </summary>
    public sealed class McImageTypeClass
    {
        internal int Channels { get; private set; }

        public void Initialize(mcOrganization organization, mcPixelDataType pixelDataType,
                               mcInterpretation interpretation, mcBitsPerChannel bitsPerChannel, int channels)
        {
            if (pixelDataType != mcPixelDataType.mcPDTFloatingPoint || bitsPerChannel != mcBitsPerChannel.mcBPC32 || channels < 1)
            {
                throw new NotSupportedException("Only 32-bit floating point image types are supported.");
            }
            Channels = channels;
        }
    }

    /// <summary>
    /// Row pointers into one frame of an image; keeps the image alive.
    /// </summary>
    public sealed class McRegionAccess
    {
        private readonly McImage image_;
        private readonly IntPtr frame_;
        private readonly int rowBytes_;

        internal McRegionAccess(McImage image, IntPtr frame, int rowBytes)
        {
            image_ = image;
            frame_ = frame;
            rowBytes_ = rowBytes;
        }

        /// <summary>
        /// The address of the given row; the rows that follow it are contiguous.
        /// </summary>
        public IntPtr GetLinePointer(int line, bool forWrite = true)
        {
            if (line < 0 || line >= image_.Height)
            {
                throw new ArgumentOutOfRangeException("line", line, "No such row.");
            }
            return frame_ + line * rowBytes_;
        }
    }
}
