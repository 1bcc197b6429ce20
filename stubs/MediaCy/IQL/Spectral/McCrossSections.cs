// Stand-in for the outside image engine: row and column sections into a new image.
using System;
using MediaCy.IQL.Engine;
using MediaCy.IQL.ObjectManager;
using MediaCy.StandIn;

namespace MediaCy.IQL.Spectral
{
    /// <summary>
    /// Which axis collapses: collapsing columns leaves one value per row, collapsing rows one value
    /// per column.
    /// </summary>
    public enum mcCrossSectionsCollapseAxes
    {
        mcCrossSectionsCollapseAxisCollapseColumns = 0,
        mcCrossSectionsCollapseAxisCollapseRows = 1,
        mcCrossSectionsCollapseAxisCollapseFrames = 2,
    }

    public enum mcCrossSectionsResultDataType
    {
        mcCrossSectionsResultByte8 = 0,
        mcCrossSectionsResultUInt16 = 1,
        mcCrossSectionsResultUInt32 = 2,
        mcCrossSectionsResultFloat32 = 3,
    }

    public sealed class McCrossSections
    {
        private readonly McImages images_;

        internal McCrossSections(McImages images)
        {
            images_ = images;
        }

        public mcCrossSectionsCollapseAxes CollapseAxes { get; set; }

        public mcCrossSectionsResultDataType ResultDataType { get; set; }

        /// <summary>
        /// The area summed over, inclusive bounds, clipped to the image; z is not used (the source's
        /// first active frame is read).
        /// </summary>
        public LONGBOX3D Aoi { get; set; }

        /// <summary>
        /// A new one-frame image of sums: 1 x h when columns collapse, w x 1 when rows collapse.
        /// Integer results saturate.
        /// </summary>
        public McImage SectionsSum(bool newImage, object source)
        {
            return Sections(source, false);
        }

        /// <summary>
        /// As <see cref="SectionsSum"/>, divided by the number of values summed; integer results
        /// are truncated downwards.
        /// </summary>
        public McImage SectionsAverage(bool newImage, object source)
        {
            return Sections(source, true);
        }

        private McImage Sections(object source, bool average)
        {
            if (CollapseAxes == mcCrossSectionsCollapseAxes.mcCrossSectionsCollapseAxisCollapseFrames)
            {
                throw new NotSupportedException("Frames are not collapsed into sections.");
            }
            var image = McImageClass.Of(source);
            var aoi = Aoi;
            int x0 = Math.Max(aoi.xmin, 0), x1 = Math.Min(aoi.xmax, image.Width - 1);
            int y0 = Math.Max(aoi.ymin, 0), y1 = Math.Min(aoi.ymax, image.Height - 1);
            if (x1 < x0 || y1 < y0)
            {
                throw new ArgumentException("The area lies outside the image.");
            }
            bool perRow = CollapseAxes == mcCrossSectionsCollapseAxes.mcCrossSectionsCollapseAxisCollapseColumns;
            int channels = image.Channels, width = x1 - x0 + 1, height = y1 - y0 + 1;
            var input = image.Load(image.FirstActiveFrame);
            var sums = new double[(perRow ? height : width) * channels];
            for (int y = y0; y <= y1; y++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    for (int c = 0; c < channels; c++)
                    {
                        sums[(perRow ? y - y0 : x - x0) * channels + c] += input[(y * image.Width + x) * channels + c];
                    }
                }
            }
            if (average)
            {
                for (int i = 0; i < sums.Length; i++)
                {
                    sums[i] /= perRow ? width : height;
                }
            }
            var result = images_.Create(perRow ? 1 : width, perRow ? height : 1, 1, KindOf(ResultDataType), channels);
            result.Store(0, sums, average ? PixelFrame.Rule.Floor : PixelFrame.Rule.Saturate);
            return result;
        }

        private static PixelFrame.Kind KindOf(mcCrossSectionsResultDataType type)
        {
            switch (type)
            {
                case mcCrossSectionsResultDataType.mcCrossSectionsResultByte8:
                    return PixelFrame.Kind.U8;
                case mcCrossSectionsResultDataType.mcCrossSectionsResultUInt16:
                    return PixelFrame.Kind.U16;
                case mcCrossSectionsResultDataType.mcCrossSectionsResultUInt32:
                    return PixelFrame.Kind.U32;
                default:
                    return PixelFrame.Kind.F32;
            }
        }
    }
}
