// Stand-in for the outside image engine: the type of a new image, and pointer access to its rows.
using System;

namespace MediaCy.IQL.Engine
{
    /// <summary>
    /// A pixel type for <see cref="McImages.Add"/>: 32-bit float (the only type the callers ask
    /// for) with the given number of channels, stored interleaved per pixel.
    /// </summary>
    public sealed class McImageTypeClass
    {
        internal int Channels { get; private set; }

        public void Initialize(mcOrganization organization, mcPixelDataType pixelDataType,
                               mcInterpretation interpretation, mcBitsPerChannel bitsPerChannel, int channels)
        {
            Channels = channels;
        }
    }

    /// <summary>
    /// Row pointers into one frame of an image.
    /// </summary>
    public sealed class McRegionAccess
    {
        private readonly IntPtr frame_;
        private readonly int rowBytes_;

        internal McRegionAccess(IntPtr frame, int rowBytes)
        {
            frame_ = frame;
            rowBytes_ = rowBytes;
        }

        /// <summary>
        /// The address of the given row; the rows that follow it are contiguous.
        /// </summary>
        public IntPtr GetLinePointer(int line, bool forWrite = true)
        {
            return frame_ + line * rowBytes_;
        }
    }
}
