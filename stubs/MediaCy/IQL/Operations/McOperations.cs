// Stand-in for the outside image engine: point-wise arithmetic written into the target image.
using System;
using MediaCy.IQL.Engine;
using MediaCy.StandIn;

namespace MediaCy.IQL.Operations
{
    /// <summary>
    /// How results are stored into integer pixels: WRAP_LO_HI keeps them modulo the type's range;
    /// every other mode rounds half away from zero and saturates. Float pixels take the value.
    /// </summary>
    public enum mcConversionMode
    {
        mcConversionSaturate = 1,
        mcConversionMode_WRAP_LO_HI = 2,
        mcReal_To_Int = 3,
        mcScaleOut = 4,
    }

    public interface IMcOperations2
    {
        /// <summary>
        /// The conversion of the operations that take no mode.
        /// </summary>
        mcConversionMode Conversion { set; }

        McImage Exp(object scale, object target);

        McImage Inverse(object scale, object target);

        McImage Log(object scale, object target);

        McImage Sqrt(object scale, object target);

        McImage X2Y(object exponent, object reserved, object target);
    }

    public interface McOperations : IMcOperations2
    {
        McImage AddEx(object operand, object reserved, mcConversionMode mode, object target);

        McImage SubEx(object operand, object reserved, mcConversionMode mode, object target);

        McImage MultEx(object operand, object reserved, mcConversionMode mode, object target);

        McImage DivEx(object operand, object reserved, mcConversionMode mode, object target);

        McImage Max(object operand, object target);

        McImage Min(object operand, object target);
    }

    /// <summary>
    /// Each operation computes in double on every active frame of the target (the last argument)
    /// and writes the result into it. An operand is a number or an image of the target's size:
    /// a one-frame image serves every frame, otherwise frame t of the operand goes with frame t
    /// of the target. An optional scale s multiplies the unary results (1 when not given). The
    /// reserved argument is left empty by the callers.
    /// </summary>
    public sealed class McOperationsClass : McOperations
    {
        internal McOperationsClass()
        {
        }

        public mcConversionMode Conversion { private get; set; }

        public McImage Exp(object scale, object target)
        {
            return Binary(scale ?? 1d, target, Conversion, (t, s) => s * Math.Exp(t));
        }

        public McImage Inverse(object scale, object target)
        {
            return Binary(scale ?? 1d, target, Conversion, (t, s) => s / t);
        }

        /// <summary>
        /// s times the natural logarithm; callers pass s = 1 / ln(base) for other bases.
        /// </summary>
        public McImage Log(object scale, object target)
        {
            return Binary(scale ?? 1d, target, Conversion, (t, s) => s * Math.Log(t));
        }

        public McImage Sqrt(object scale, object target)
        {
            return Binary(scale ?? 1d, target, Conversion, (t, s) => s * Math.Sqrt(t));
        }

        public McImage X2Y(object exponent, object reserved, object target)
        {
            return Binary(exponent, target, Conversion, Math.Pow);
        }

        public McImage AddEx(object operand, object reserved, mcConversionMode mode, object target)
        {
            return Binary(operand, target, mode, (t, o) => t + o);
        }

        public McImage SubEx(object operand, object reserved, mcConversionMode mode, object target)
        {
            return Binary(operand, target, mode, (t, o) => t - o);
        }

        public McImage MultEx(object operand, object reserved, mcConversionMode mode, object target)
        {
            return Binary(operand, target, mode, (t, o) => t * o);
        }

        public McImage DivEx(object operand, object reserved, mcConversionMode mode, object target)
        {
            return Binary(operand, target, mode, (t, o) => t / o);
        }

        public McImage Max(object operand, object target)
        {
            return Binary(operand, target, Conversion, Math.Max);
        }

        public McImage Min(object operand, object target)
        {
            return Binary(operand, target, Conversion, Math.Min);
        }

        /// <summary>
        /// Each value t of the target's active frames becomes f(t, o), o being the operand's
        /// value there.
        /// </summary>
        private static McImage Binary(object operand, object target, mcConversionMode mode, Func<double, double, double> f)
        {
            var image = (McImageClass)target;
            var other = operand as McImageClass;
            double constant = other == null ? Convert.ToDouble(operand) : 0d;
            return image.ForEachActiveFrame((values, frame) =>
            {
                double[] operandValues = other == null ? null : other.Load(other.FrameCount == 1 ? 0 : frame);
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = f(values[i], operandValues == null ? constant : operandValues[i]);
                }
            }, RuleOf(mode));
        }

        private static PixelFrame.Rule RuleOf(mcConversionMode mode)
        {
            return mode == mcConversionMode.mcConversionMode_WRAP_LO_HI ? PixelFrame.Rule.Wrap : PixelFrame.Rule.Saturate;
        }
    }
}
