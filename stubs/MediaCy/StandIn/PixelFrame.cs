// Stand-in for the outside image engine: moving a frame's pixels to and from doubles.
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MediaCy.StandIn
{
    /// <summary>
    /// Loads a frame's values as doubles and stores them back in the frame's own pixel type.
    /// </summary>
    internal static class PixelFrame
    {
        internal enum Kind
        {
            U8,
            U16,
            U32,
            F32,
        }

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

        internal static int BytesPerChannel(Kind kind)
        {
            return kind == Kind.U8 ? 1 : kind == Kind.U16 ? 2 : 4;
        }

        internal static double[] Load(IntPtr address, Kind kind, int count)
        {
            var values = new double[count];
            switch (kind)
            {
                case Kind.U8:
                    {
                        var raw = new byte[count];
                        Marshal.Copy(address, raw, 0, count);
                        for (int i = 0; i < count; i++) values[i] = raw[i];
                        break;
                    }
                case Kind.U16:
                    {
                        var raw = new short[count];
                        Marshal.Copy(address, raw, 0, count);
                        for (int i = 0; i < count; i++) values[i] = (ushort)raw[i];
                        break;
                    }
                case Kind.U32:
                    {
                        var raw = new int[count];
                        Marshal.Copy(address, raw, 0, count);
                        for (int i = 0; i < count; i++) values[i] = (uint)raw[i];
                        break;
                    }
                default:
                    {
                        var raw = new float[count];
                        Marshal.Copy(address, raw, 0, count);
                        for (int i = 0; i < count; i++) values[i] = raw[i];
                        break;
                    }
            }
            return values;
        }

        internal static void Store(IntPtr address, Kind kind, double[] values, Rule rule)
        {
            int count = values.Length;
            switch (kind)
            {
                case Kind.U8:
                    {
                        var raw = new byte[count];
                        for (int i = 0; i < count; i++) raw[i] = (byte)ToInteger(values[i], 8, rule);
                        Marshal.Copy(raw, 0, address, count);
                        break;
                    }
                case Kind.U16:
                    {
                        var raw = new short[count];
                        for (int i = 0; i < count; i++) raw[i] = (short)(ushort)ToInteger(values[i], 16, rule);
                        Marshal.Copy(raw, 0, address, count);
                        break;
                    }
                case Kind.U32:
                    {
                        var raw = new int[count];
                        for (int i = 0; i < count; i++) raw[i] = (int)(uint)ToInteger(values[i], 32, rule);
                        Marshal.Copy(raw, 0, address, count);
                        break;
                    }
                default:
                    {
                        var raw = new float[count];
                        for (int i = 0; i < count; i++) raw[i] = (float)values[i];
                        Marshal.Copy(raw, 0, address, count);
                        break;
                    }
            }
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
                // The double to long conversion saturates, so infinities land at the long range.
                long r = (long)Math.Round(v, MidpointRounding.AwayFromZero);
                return ((r % (max + 1)) + max + 1) % (max + 1);
            }
            double rounded = rule == Rule.Floor ? Math.Floor(v) : Math.Round(v, MidpointRounding.AwayFromZero);
            return (long)Math.Max(0d, Math.Min(max, rounded));
        }

        /// <summary>
        /// Accepts an argument the callers leave empty (null, Missing, DBNull or the number 0); any
        /// other value has no meaning here and is refused.
        /// </summary>
        internal static void CheckReserved(object reserved)
        {
            if (reserved == null || reserved == Missing.Value || reserved is DBNull ||
                (reserved is int && (int)reserved == 0) || (reserved is double && (double)reserved == 0d))
            {
                return;
            }
            throw new NotSupportedException("Only an empty reserved argument is supported.");
        }

        /// <summary>
        /// A scale argument: 1 when not given, else the number it holds.
        /// </summary>
        internal static double Scale(object scale)
        {
            return scale == null || scale == Missing.Value ? 1d : Convert.ToDouble(scale);
        }
    }
}
