// Stand-in for the outside image engine: derivatives along rows and thresholding.
using System;
using MediaCy.IQL.Engine;
using MediaCy.StandIn;

namespace MediaCy.IQL.Spectral
{
    /// <summary>
    /// Works in place on every active frame of the target.
    /// </summary>
    public sealed class McSpectrum
    {
        public enum DerivativeMode
        {
            /// <summary>
            /// Centred 7-point Savitzky-Golay first derivative of a quintic fit.
            /// </summary>
            pdmCQuinticSG = 0,

            /// <summary>
            /// Forward difference y[i+1] - y[i].
            /// </summary>
            pdmOneWordFast = 1,

            /// <summary>
            /// Backward difference y[i] - y[i-1], computable as the samples arrive.
            /// </summary>
            pdmOnFly = 2,
        }

        internal McSpectrum()
        {
        }

        /// <summary>
        /// The first derivative along x within each row, one pixel apart; samples beyond the row's
        /// ends repeat its end values.
        /// </summary>
        public McImage DerivativeWithMode(DerivativeMode mode, object target)
        {
            var image = (McImageClass)target;
            int width = image.Width;
            return image.ForEachActiveFrame((values, frame) =>
            {
                var before = (double[])values.Clone();
                for (int i = 0; i < values.Length; i++)
                {
                    int x = i % width;
                    Func<int, double> at = dx => before[i - x + Math.Clamp(x + dx, 0, width - 1)];
                    values[i] = mode == DerivativeMode.pdmCQuinticSG ? (-at(-3) + 9 * at(-2) - 45 * at(-1) + 45 * at(1) - 9 * at(2) + at(3)) / 60d
                        : mode == DerivativeMode.pdmOneWordFast ? at(1) - at(0)
                        : at(0) - at(-1);
                }
            }, PixelFrame.Rule.Saturate);
        }

        /// <summary>
        /// Values below the threshold become 0; the others stay.
        /// </summary>
        public McImage Thresholding(double threshold, object target)
        {
            return ((McImageClass)target).ForEachActiveFrame((values, frame) =>
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i] < threshold)
                    {
                        values[i] = 0d;
                    }
                }
            }, PixelFrame.Rule.Saturate);
        }
    }
}
