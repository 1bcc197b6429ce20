// Stand-in for the outside image engine: software binning into a new image.
using MediaCy.IQL.Engine;
using MediaCy.StandIn;

namespace MediaCy.IQL.Spectral
{
    public sealed class McBinning
    {
        private readonly McImages images_;

        internal McBinning(McImages images)
        {
            images_ = images;
        }

        public uint DirectionX { private get; set; }

        public uint DirectionY { private get; set; }

        /// <summary>
        /// A new one-frame image of the source's pixel type, floor(Width / xBin) x
        /// floor(Height / yBin): each pixel is the sum of an xBin x yBin block of the source's
        /// first active frame (partial blocks at the right and bottom are dropped); integer sums
        /// saturate at the type's maximum.
        /// </summary>
        public object Bin(uint xBin, uint yBin, object source)
        {
            var image = (McImageClass)source;
            int bx = (int)xBin, by = (int)yBin, width = image.Width / bx, height = image.Height / by;
            var input = image.Load(image.FirstActiveFrame);
            var sums = new double[width * height];
            for (int y = 0; y < height * by; y++)
            {
                for (int x = 0; x < width * bx; x++)
                {
                    sums[(y / by) * width + x / bx] += input[y * image.Width + x];
                }
            }
            return images_.Create(width, height, image.Type, 1, sums, PixelFrame.Rule.Saturate);
        }
    }
}
