// Stand-in for the outside image engine: moving a frame's pixels to and from doubles.
using System;
using System.Runtime.InteropServices;
using MediaCy.IQL.Engine;

namespace MediaCy.StandIn
{
    /// <summary>
    /// Loads a frame's values as doubles and stores them back in the frame's own pixel type.
    /// </summary>
    internal static class PixelFrame
    {
        /// <summary>
        /// How a double is stored into an integer pixel: Saturate rounds half away from zero and
        /// clamps to the type's range, Wrap rounds and keeps the value modulo 2^bits, Floor
        /// truncates downwards and clamps. Float pixels always take (float)v.
        /// </summary>
        internal enum Rule
        {
            Saturate,
            Wrap,
            Floor,
        }

        internal static int BytesPerChannel(mcImageQuickTypes type)
        {
            return type == mcImageQuickTypes.mcImageQuick16bitNative ? 2 : 4;
        }

        internal static double[] Load(IntPtr address, mcImageQuickTypes type, int count)
        {
            int size = BytesPerChannel(type);
            var raw = new byte[count * size];
            Marshal.Copy(address, raw, 0, raw.Length);
            var values = new double[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = type == mcImageQuickTypes.mcImageQuick32bitFloating ? BitConverter.ToSingle(raw, i * size)
                    : size == 2 ? BitConverter.ToUInt16(raw, i * size) : BitConverter.ToUInt32(raw, i * size);
            }
            return values;
        }

        internal static void Store(IntPtr address, mcImageQuickTypes type, double[] values, Rule rule)
        {
            int size = BytesPerChannel(type);
            var raw = new byte[values.Length * size];
            for (int i = 0; i < values.Length; i++)
            {
                var pixel = raw.AsSpan(i * size);
                if (type == mcImageQuickTypes.mcImageQuick32bitFloating)
                {
                    BitConverter.TryWriteBytes(pixel, (float)values[i]);
                }
                else if (size == 2)
                {
                    BitConverter.TryWriteBytes(pixel, (ushort)ToInteger(values[i], 16, rule));
                }
                else
                {
                    BitConverter.TryWriteBytes(pixel, (uint)ToInteger(values[i], 32, rule));
                }
            }
            Marshal.Copy(raw, 0, address, raw.Length);
        }

        /// <summary>
        /// The unsigned integer of the given width that v becomes under the rule; NaN becomes 0.
        /// </summary>
        private static long ToInteger(double v, int bits, Rule rule)
        {
            if (double.IsNaN(v))
            {
                return 0;
            }
            long max = (1L << bits) - 1;
            if (rule == Rule.Wrap)
            {
                // The double to long conversion saturates, so infinities land at the long range;
                // masking the two's complement keeps the value modulo 2^bits.
                return (long)Math.Round(v, MidpointRounding.AwayFromZero) & max;
            }
            double rounded = rule == Rule.Floor ? Math.Floor(v) : Math.Round(v, MidpointRounding.AwayFromZero);
            return (long)Math.Max(0d, Math.Min(max, rounded));
        }
    }
}
