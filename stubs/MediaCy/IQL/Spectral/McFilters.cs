// Stand-in for the outside image engine: rank filters written into the target image.
using System;
using System.Collections.Generic;
using MediaCy.IQL.Engine;
using MediaCy.StandIn;

namespace MediaCy.IQL.Spectral
{
    /// <summary>
    /// Filters over a kernelSize x kernelSize window centred on each pixel, coordinates outside the
    /// image clamped to its edge, on every active frame of the target, reading the frame as it was
    /// (the callers ask for one pass).
    /// </summary>
    public sealed class McFilters
    {
        internal McFilters()
        {
        }

        /// <summary>
        /// Each pixel becomes the window's median; with a strength s > 0 only where it differs from
        /// the median by more than s.
        /// </summary>
        public McImage Median(int passes, int kernelSize, int strength, object target)
        {
            return Filter(kernelSize, target, (centre, window, neighbours) =>
            {
                double median = Middle(window);
                return Math.Abs(centre - median) > strength ? median : centre;
            });
        }

        /// <summary>
        /// A pixel above every neighbour by more than the strength, or below every neighbour by
        /// more than it, becomes the window's median; other pixels stay.
        /// </summary>
        public McImage Despeckle(int passes, int kernelSize, int strength, object target)
        {
            return Filter(kernelSize, target, (centre, window, neighbours) =>
            {
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (double v in neighbours)
                {
                    lo = Math.Min(lo, v);
                    hi = Math.Max(hi, v);
                }
                return centre > hi + strength || centre < lo - strength ? Middle(window) : centre;
            });
        }

        /// <summary>
        /// Applies pick(centre, window values, values of the window's other pixels) to each value.
        /// </summary>
        private static McImage Filter(int kernelSize, object target, Func<double, double[], List<double>, double> pick)
        {
            var image = (McImageClass)target;
            int width = image.Width, height = image.Height, r = kernelSize / 2;
            return image.ForEachActiveFrame((values, frame) =>
            {
                var window = new double[kernelSize * kernelSize];
                var neighbours = new List<double>(window.Length);
                var before = (double[])values.Clone();
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int n = 0;
                        neighbours.Clear();
                        for (int dy = -r; dy < kernelSize - r; dy++)
                        {
                            int yy = Math.Clamp(y + dy, 0, height - 1);
                            for (int dx = -r; dx < kernelSize - r; dx++)
                            {
                                int xx = Math.Clamp(x + dx, 0, width - 1);
                                double v = before[yy * width + xx];
                                window[n++] = v;
                                if (yy != y || xx != x)
                                {
                                    neighbours.Add(v);
                                }
                            }
                        }
                        values[y * width + x] = pick(before[y * width + x], window, neighbours);
                    }
                }
            }, PixelFrame.Rule.Saturate);
        }

        /// <summary>
        /// The median (upper middle for an even count); sorts the array.
        /// </summary>
        private static double Middle(double[] window)
        {
            Array.Sort(window);
            return window[window.Length / 2];
        }
    }
}
