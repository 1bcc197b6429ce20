using System;

namespace TorleTo.DataProcessing
{
    internal partial class ReductionProcess
    {
        /// <summary>
        /// Reduces a run of 32-bit floating point pixels starting at a byte offset of the data.
        /// </summary>
        private double DoMath32f(byte[] data, int startPixelIndex, int totalPixels)
        {
            return DoMath(totalPixels, i => BitConverter.ToSingle(data, startPixelIndex + i * sizeof(Single)));
        }

        /// <summary>
        /// Reduces a run of 32-bit unsigned pixels starting at a byte offset of the data.
        /// </summary>
        private double DoMath32i(byte[] data, int startPixelIndex, int totalPixels)
        {
            return DoMath(totalPixels, i => BitConverter.ToUInt32(data, startPixelIndex + i * sizeof(UInt32)));
        }

        /// <summary>
        /// Reduces a run of 16-bit unsigned pixels starting at a byte offset of the data.
        /// </summary>
        private double DoMath16i(byte[] data, int startPixelIndex, int totalPixels)
        {
            return DoMath(totalPixels, i => BitConverter.ToUInt16(data, startPixelIndex + i * sizeof(UInt16)));
        }

        /// <summary>
        /// Applies Operation to the pixels 0 to totalPixels-1 given by pixelValue. The standard
        /// deviation is that of the whole run (divided by totalPixels), kept by a running mean.
        /// </summary>
        private double DoMath(int totalPixels, Func<int, double> pixelValue)
        {
            double maximum = double.MinValue, minimum = double.MaxValue, sum = 0, mean = 0, squares = 0;
            for (int i = 0; i < totalPixels; i++)
            {
                double value = pixelValue(i);
                maximum = Math.Max(maximum, value);
                minimum = Math.Min(minimum, value);
                sum += value;
                double delta = value - mean;
                mean += delta / (i + 1);
                squares += delta * (value - mean);
            }

            switch (Operation)
            {
                case ReductionOperation.Maximum:
                    return maximum;
                case ReductionOperation.Minimum:
                    return minimum;
                case ReductionOperation.Average:
                    return mean;
                case ReductionOperation.Sum:
                    return sum;
                case ReductionOperation.StandardDeviation:
                    return Math.Sqrt(squares / totalPixels);
                default:
                    throw new InvalidOperationException("Unsupported Reduction Operation!");
            }
        }
    }
}
