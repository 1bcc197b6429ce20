// Stand-in for the outside image engine: the Fourier transform, computed by MathNet.Numerics.
using System;
using System.Numerics;
using System.Reflection;
using MathNet.Numerics.IntegralTransforms;
using MediaCy.IQL.Engine;
using MediaCy.StandIn;

namespace MediaCy.IQL.Filters
{
    /// <summary>
    /// Discrete Fourier transforms of any size: forward unscaled, F(u,v) = sum f(x,y)
    /// e^(-2 pi i (ux/W + vy/H)), inverse scaled by 1/(W H), the zero frequency at index 0.
    /// Transforms are held as two channels: magnitude and phase (radians) in the polar form, real
    /// and imaginary parts otherwise.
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
            bool polar = IsPolar(Output);
            var image = McImageClass.Of(vSourceImg);
            if (image.Channels != 1)
            {
                throw new ArgumentException("Only one-channel images are transformed.", "vSourceImg");
            }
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
                ToPair(samples[i], polar, out values[2 * i], out values[2 * i + 1]);
            }
            var result = images_.Create(image.Width, image.Height, 1, PixelFrame.Kind.F32, 2);
            result.Store(0, values, PixelFrame.Rule.Saturate);
            return result;
        }

        /// <summary>
        /// The real part of the inverse of a polar transform image, written into every active
        /// frame of the destination (a new float image when none is given), which is returned.
        /// </summary>
        public McImage Inverse(McImage FFTImage, object vDestImg)
        {
            var transform = McImageClass.Of(FFTImage);
            if (transform.Channels != 2)
            {
                throw new ArgumentException("A transform image has two channels.", "FFTImage");
            }
            var values = transform.Load(transform.FirstActiveFrame);
            var samples = new Complex[values.Length / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = FromPair(values[2 * i], values[2 * i + 1], true);
            }
            Transform2D(samples, transform.Width, transform.Height, Fourier.Inverse);
            var destination = vDestImg == null || vDestImg == Missing.Value
                ? images_.Create(transform.Width, transform.Height, 1, PixelFrame.Kind.F32, 1)
                : McImageClass.Of(vDestImg);
            if (destination.Width != transform.Width || destination.Height != transform.Height || destination.Channels != 1)
            {
                throw new ArgumentException("The destination differs in size from the transform.", "vDestImg");
            }
            return destination.ForEachActiveFrame((frameValues, frame) =>
            {
                for (int i = 0; i < samples.Length; i++)
                {
                    frameValues[i] = samples[i].Real;
                }
            }, PixelFrame.Rule.Saturate);
        }

        /// <summary>
        /// Transforms float[2, N] samples (row 0 real, row 1 imaginary) into a new float[2, N].
        /// </summary>
        public void Forward1D(object vArrayIn, ref object vArrayOut, mcFFTForwardOutput ForwardOutput)
        {
            bool polar = IsPolar(ForwardOutput);
            var samples = FromRows((float[,])vArrayIn, false);
            Fourier.Forward(samples, FourierOptions.Matlab);
            vArrayOut = ToRows(samples, polar);
        }

        /// <summary>
        /// Inverts a float[2, N] transform into a new float[2, N] (row 0 real, row 1 imaginary).
        /// </summary>
        public void Inverse1D(object vArrayIn, ref object vArrayOut, mcFFTForwardOutput ForwardOutput)
        {
            var samples = FromRows((float[,])vArrayIn, IsPolar(ForwardOutput));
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

        private static bool IsPolar(mcFFTForwardOutput output)
        {
            switch (output)
            {
                case mcFFTForwardOutput.mcfoPolar:
                    return true;
                case mcFFTForwardOutput.mcfoRealImaginary:
                    return false;
                default:
                    throw new NotSupportedException("Only single precision transforms are supported.");
            }
        }

        private static Complex[] FromRows(float[,] rows, bool polar)
        {
            var samples = new Complex[rows.GetLength(1)];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = FromPair(rows[0, i], rows[1, i], polar);
            }
            return samples;
        }

        private static float[,] ToRows(Complex[] samples, bool polar)
        {
            var rows = new float[2, samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                double first, second;
                ToPair(samples[i], polar, out first, out second);
                rows[0, i] = (float)first;
                rows[1, i] = (float)second;
            }
            return rows;
        }

        private static Complex FromPair(double first, double second, bool polar)
        {
            return polar ? Complex.FromPolarCoordinates(first, second) : new Complex(first, second);
        }

        private static void ToPair(Complex value, bool polar, out double first, out double second)
        {
            first = polar ? value.Magnitude : value.Real;
            second = polar ? value.Phase : value.Imaginary;
        }
    }
}
