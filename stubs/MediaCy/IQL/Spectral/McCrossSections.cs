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

        public mcCrossSectionsResultDataType ResultDataType { private get; set; }

        /// <summary>
        /// The area summed over, inclusive bounds; z is not used (the source's first active frame
        /// is read).
        /// </summary>
        public LONGBOX3D Aoi { private get; set; }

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
            var image = (McImageClass)source;
            var aoi = Aoi;
            bool perRow = CollapseAxes == mcCrossSectionsCollapseAxes.mcCrossSectionsCollapseAxisCollapseColumns;
            int width = aoi.xmax - aoi.xmin + 1, height = aoi.ymax - aoi.ymin + 1;
            var input = image.Load(image.FirstActiveFrame);
            var sums = new double[perRow ? height : width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    sums[perRow ? y : x] += input[(aoi.ymin + y) * image.Width + aoi.xmin + x];
                }
            }
            for (int i = 0; average && i < sums.Length; i++)
            {
                sums[i] /= perRow ? width : height;
            }
            var type = ResultDataType == mcCrossSectionsResultDataType.mcCrossSectionsResultUInt16 ? mcImageQuickTypes.mcImageQuick16bitNative
                : ResultDataType == mcCrossSectionsResultDataType.mcCrossSectionsResultUInt32 ? mcImageQuickTypes.mcImageQuick1_0
                : ResultDataType == mcCrossSectionsResultDataType.mcCrossSectionsResultFloat32 ? mcImageQuickTypes.mcImageQuick32bitFloating
                : throw new NotSupportedException("The library asks for no 8-bit results.");
            return images_.Create(perRow ? 1 : width, perRow ? height : 1, type, 1, sums, average ? PixelFrame.Rule.Floor : PixelFrame.Rule.Saturate);
        }
    }
}
