// Stand-in for the outside image engine: replacing defective pixels from their good neighbours.
using System;
using System.Collections.Generic;
using System.Linq;
using MediaCy.IQL.Engine;
using MediaCy.StandIn;

namespace MediaCy.IQL.Spectral
{
    /// <summary>
    /// Kinds of defect map; the short names are the same values (a cluster entry names its own
    /// kind with them).
    /// </summary>
    public enum mcDefectMapType
    {
        mcDefectMapTypePixels = 0,
        mcDefectMapTypeRows = 1,
        mcDefectMapTypeColumns = 2,
        mcDefectMapTypeClusters = 3,
        mcPixelType = mcDefectMapTypePixels,
        mcRowType = mcDefectMapTypeRows,
        mcColumnType = mcDefectMapTypeColumns,
        mcClusterType = mcDefectMapTypeClusters,
    }

    public enum mcPixelCorrectionType
    {
        mcPixelCorrectorUseMapsAlways = 1,
        mcPixelCorrectorFillPixelMapWithNearestNeighbor = 2,
    }

    /// <summary>
    /// Defect maps are flat lists of entries in image coordinates (x = column, y = row): pixels
    /// (x, y), rows (x, y, width), columns (x, y, height) and clusters (id, kind, x, y, length),
    /// where a cluster's kind is a pixel (length 1), a row or a column.
    /// </summary>
    public sealed class McPixelCorrection
    {
        /// <summary>
        /// The entries of each map, indexed by its type.
        /// </summary>
        private readonly List<int>[] maps_ = { new List<int>(), new List<int>(), new List<int>(), new List<int>() };

        internal McPixelCorrection()
        {
            DefectMap = new DefectMapIndexer(maps_);
        }

        /// <summary>
        /// The size of the images corrected (the callers set the size of the image they pass).
        /// </summary>
        public int DefectMapWidth { private get; set; }

        public int DefectMapHeight { private get; set; }

        /// <summary>
        /// The current entries of each map, read as DefectMap[type].
        /// </summary>
        public DefectMapIndexer DefectMap { get; private set; }

        public int DefectiveClustersNum
        {
            get
            {
                var clusters = maps_[(int)mcDefectMapType.mcDefectMapTypeClusters];
                var ids = new HashSet<int>();
                for (int i = 0; i < clusters.Count; i += 5)
                {
                    ids.Add(clusters[i]);
                }
                return ids.Count;
            }
        }

        public void AddDefectMap(int[] map, mcDefectMapType type)
        {
            maps_[(int)type].AddRange(map);
        }

        /// <summary>
        /// Removes each given entry once; entries not in the map are ignored.
        /// </summary>
        public void RemoveDefectMap(int[] map, mcDefectMapType type)
        {
            int n = type == mcDefectMapType.mcDefectMapTypePixels ? 2 : type == mcDefectMapType.mcDefectMapTypeClusters ? 5 : 3;
            var entries = maps_[(int)type];
            for (int i = 0; i < map.Length; i += n)
            {
                int j = 0;
                while (j < entries.Count && !entries.GetRange(j, n).SequenceEqual(new ArraySegment<int>(map, i, n)))
                {
                    j += n;
                }
                if (j < entries.Count)
                {
                    entries.RemoveRange(j, n);
                }
            }
        }

        /// <summary>
        /// Replaces every mapped pixel of each active frame from good (unmapped) pixels of the
        /// frame as it was: a pixel of a pixel or cluster map, or of both a row and a column map,
        /// takes the mean of the good pixels on the nearest square ring around it that has any; a
        /// pixel of row maps only is interpolated linearly between the nearest good pixels above
        /// and below, one of column maps only between those left and right (one side alone is
        /// copied). A pixel with no good pixel to use stays.
        /// </summary>
        public McImage CorrectPixels(mcPixelCorrectionType mode, mcPixelCorrectionType fill, object target)
        {
            var image = (McImageClass)target;
            int width = image.Width, height = image.Height;
            var mask = Mask(width, height);
            Func<int, int, bool> good = (x, y) => x >= 0 && y >= 0 && x < width && y < height && mask[y * width + x] == Defect.None;
            return image.ForEachActiveFrame((values, frame) =>
            {
                var before = (double[])values.Clone();
                Func<int, int, double> at = (px, py) => before[py * width + px];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        var defect = mask[y * width + x];
                        double? value = defect == Defect.None ? null
                            : defect == Defect.Row ? Interpolate(x, y, 0, 1, width, height, good, at)
                            : defect == Defect.Column ? Interpolate(x, y, 1, 0, width, height, good, at)
                            : RingMean(x, y, Math.Max(width, height), good, at);
                        if (value.HasValue)
                        {
                            values[y * width + x] = value.Value;
                        }
                    }
                }
            }, PixelFrame.Rule.Saturate);
        }

        /// <summary>
        /// How a pixel is defective; a pixel both in a row and a column map is Pixel.
        /// </summary>
        [Flags]
        private enum Defect : byte
        {
            None = 0,
            Row = 1,
            Column = 2,
            Pixel = 3,
        }

        private Defect[] Mask(int width, int height)
        {
            var mask = new Defect[width * height];
            Action<int, int, int, bool, Defect> span = (x, y, length, alongRow, defect) =>
            {
                for (int k = 0; k < length; k++)
                {
                    int px = alongRow ? x + k : x, py = alongRow ? y : y + k;
                    if (px >= 0 && py >= 0 && px < width && py < height)
                    {
                        mask[py * width + px] |= defect;
                    }
                }
            };
            var pixels = maps_[(int)mcDefectMapType.mcDefectMapTypePixels];
            for (int i = 0; i < pixels.Count; i += 2)
            {
                span(pixels[i], pixels[i + 1], 1, true, Defect.Pixel);
            }
            var rows = maps_[(int)mcDefectMapType.mcDefectMapTypeRows];
            for (int i = 0; i < rows.Count; i += 3)
            {
                span(rows[i], rows[i + 1], rows[i + 2], true, Defect.Row);
            }
            var columns = maps_[(int)mcDefectMapType.mcDefectMapTypeColumns];
            for (int i = 0; i < columns.Count; i += 3)
            {
                span(columns[i], columns[i + 1], columns[i + 2], false, Defect.Column);
            }
            var clusters = maps_[(int)mcDefectMapType.mcDefectMapTypeClusters];
            for (int i = 0; i < clusters.Count; i += 5)
            {
                var kind = (mcDefectMapType)clusters[i + 1];
                int length = kind == mcDefectMapType.mcPixelType ? 1 : clusters[i + 4];
                span(clusters[i + 2], clusters[i + 3], length, kind != mcDefectMapType.mcColumnType, Defect.Pixel);
            }
            return mask;
        }

        /// <summary>
        /// Linear interpolation between the nearest good pixels before and after (x, y) in the
        /// direction (dx, dy); null when there is none.
        /// </summary>
        private static double? Interpolate(int x, int y, int dx, int dy, int width, int height, Func<int, int, bool> good, Func<int, int, double> at)
        {
            int a = Nearest(x, y, -dx, -dy, width, height, good), b = Nearest(x, y, dx, dy, width, height, good);
            if (a > 0 && b > 0)
            {
                return (b * at(x - a * dx, y - a * dy) + a * at(x + b * dx, y + b * dy)) / (a + b);
            }
            return a > 0 ? at(x - a * dx, y - a * dy) : b > 0 ? at(x + b * dx, y + b * dy) : (double?)null;
        }

        /// <summary>
        /// Steps from (x, y) in the direction (dx, dy) to the nearest good pixel; 0 when none.
        /// </summary>
        private static int Nearest(int x, int y, int dx, int dy, int width, int height, Func<int, int, bool> good)
        {
            for (int k = 1; ; k++)
            {
                int px = x + k * dx, py = y + k * dy;
                if (good(px, py))
                {
                    return k;
                }
                if (px < 0 || py < 0 || px >= width || py >= height)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// The mean of the good pixels on the nearest square ring around (x, y) holding any.
        /// </summary>
        private static double? RingMean(int x, int y, int maxRadius, Func<int, int, bool> good, Func<int, int, double> at)
        {
            for (int r = 1; r <= maxRadius; r++)
            {
                double sum = 0;
                int n = 0;
                for (int py = y - r; py <= y + r; py++)
                {
                    for (int px = x - r; px <= x + r; px++)
                    {
                        if (Math.Max(Math.Abs(px - x), Math.Abs(py - y)) == r && good(px, py))
                        {
                            sum += at(px, py);
                            n++;
                        }
                    }
                }
                if (n > 0)
                {
                    return sum / n;
                }
            }
            return null;
        }

        public sealed class DefectMapIndexer
        {
            private readonly List<int>[] maps_;

            internal DefectMapIndexer(List<int>[] maps)
            {
                maps_ = maps;
            }

            public int[] this[mcDefectMapType type]
            {
                get { return maps_[(int)type].ToArray(); }
            }
        }
    }
}
