// Stand-in for the outside image engine: the Fourier transform, computed by MathNet.Numerics.
using System;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MediaCy.IQL.Engine;
using MediaCy.StandIn;

namespace MediaCy.IQL.Filters
{
    /// <summary>
    /// Discrete Fourier transforms of any size: forward unscaled, F(u,v) = sum f(x,y)
    /// e^(-2 pi i (ux/W + vy/H)), inverse scaled by 1/(W H), the zero frequency at index 0.
    /// Transforms are held as two channels, magnitude and phase (radians): the polar form, the
    /// only one the callers ask for.
    /// </summary>
    public sealed class McFFT : IMcFFT
    {
        private readonly McImages images_;

        internal McFFT(McImages images)
        {
            images_ = images;
        }

        /// <summary>
        /// A new 2-channel float image of the source's size holding the transform of its first
        /// active frame.
        /// </summary>
        public McImage Forward(mcFFTForwardOutput Output, mcImageCreateFlags Flags, object vSourceImg)
        {
            var image = (McImageClass)vSourceImg;
            var input = image.Load(image.FirstActiveFrame);
            var samples = new Complex[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                samples[i] = input[i];
            }
            Transform2D(samples, image.Width, image.Height, Fourier.Forward);
            var values = new double[2 * samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                values[2 * i] = samples[i].Magnitude;
                values[2 * i + 1] = samples[i].Phase;
            }
            return images_.Create(image.Width, image.Height, mcImageQuickTypes.mcImageQuick32bitFloating, 2, values, PixelFrame.Rule.Saturate);
        }

        /// <summary>
        /// The real part of the inverse of a polar transform image, written into every active
        /// frame of the destination, which is returned.
        /// </summary>
        public McImage Inverse(McImage FFTImage, object vDestImg)
        {
            var transform = (McImageClass)FFTImage;
            var values = transform.Load(0);
            var samples = new Complex[values.Length / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = Complex.FromPolarCoordinates(values[2 * i], values[2 * i + 1]);
            }
            Transform2D(samples, transform.Width, transform.Height, Fourier.Inverse);
            return ((McImageClass)vDestImg).ForEachActiveFrame((frameValues, frame) =>
            {
                for (int i = 0; i < samples.Length; i++)
                {
                    frameValues[i] = samples[i].Real;
                }
            }, PixelFrame.Rule.Saturate);
        }

        /// <summary>
        /// Transforms float[2, N] samples (row 0 real, row 1 imaginary) into a new float[2, N] of
        /// magnitudes and phases.
        /// </summary>
        public void Forward1D(object vArrayIn, ref object vArrayOut, mcFFTForwardOutput ForwardOutput)
        {
            var samples = FromRows((float[,])vArrayIn, false);
            Fourier.Forward(samples, FourierOptions.Matlab);
            vArrayOut = ToRows(samples, true);
        }

        /// <summary>
        /// Inverts a float[2, N] transform (magnitudes and phases) into a new float[2, N] (row 0
        /// real, row 1 imaginary).
        /// </summary>
        public void Inverse1D(object vArrayIn, ref object vArrayOut, mcFFTForwardOutput ForwardOutput)
        {
            var samples = FromRows((float[,])vArrayIn, true);
            Fourier.Inverse(samples, FourierOptions.Matlab);
            vArrayOut = ToRows(samples, false);
        }

        /// <summary>
        /// Applies a 1-D transform (forward or inverse) to every row of a row-major width x height
        /// array, then to every column: the 2-D transform, as it is separable.
        /// </summary>
        private static void Transform2D(Complex[] samples, int width, int height, Action<Complex[], FourierOptions> transform)
        {
            var row = new Complex[width];
            for (int y = 0; y < height; y++)
            {
                Array.Copy(samples, y * width, row, 0, width);
                transform(row, FourierOptions.Matlab);
                Array.Copy(row, 0, samples, y * width, width);
            }
            var column = new Complex[height];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    column[y] = samples[y * width + x];
                }
                transform(column, FourierOptions.Matlab);
                for (int y = 0; y < height; y++)
                {
                    samples[y * width + x] = column[y];
                }
            }
        }

        private static Complex[] FromRows(float[,] rows, bool polar)
        {
            var samples = new Complex[rows.GetLength(1)];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = polar ? Complex.FromPolarCoordinates(rows[0, i], rows[1, i]) : new Complex(rows[0, i], rows[1, i]);
            }
            return samples;
        }

        private static float[,] ToRows(Complex[] samples, bool polar)
        {
            var rows = new float[2, samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                rows[0, i] = (float)(polar ? samples[i].Magnitude : samples[i].Real);
                rows[1, i] = (float)(polar ? samples[i].Phase : samples[i].Imaginary);
            }
            return rows;
        }
    }
}
