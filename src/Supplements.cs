/*
 * Defines pooled payload objects that carry a byte buffer alongside a data work item, plus a small
 * validated settings class for intensity calibration. Each concrete supplement is built through a
 * static Create that first asks the shared recycling bins for an instance of the same runtime type
 * and only allocates when none is waiting. Recycle parks a live instance in its type's bin, where
 * it is unusable until Create takes it back out and clears its recycled flag. All bins live in one
 * static dictionary guarded by a single lock; Dispose removes a recycled instance from its bin,
 * and EmptyRecyclingBin disposes every parked instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    public abstract class DataWorkItemSupplement : IDisposable
    {
        private static readonly object recyclingLock_ = new object();

        /// <summary>
        /// Keyed by the exact runtime type, so a bin only ever holds instances of one concrete
        /// class. Each list is kept in ascending order of Data length.
        /// </summary>
        private static readonly Dictionary<Type, List<DataWorkItemSupplement>>
            recyclingBins_ = new Dictionary<Type, List<DataWorkItemSupplement>>();

        protected abstract String ToStringCore();

        protected abstract DataWorkItemSupplement CopyCore();

        private bool recycled_;
        private bool disposed_;

        /// <summary>
        /// After Dispose this is null, which is why members that read it call AssertAlive first.
        /// </summary>
        public byte[] Data
        {
            get;
            private set;
        }

        /// <summary>
        /// CopyCore must return an instance whose buffer is at least as long as this one's, which
        /// every subclass here does by recreating with the same size parameters. The bytes are then
        /// copied over; for zero-length supplements nothing is copied.
        /// </summary>
        public DataWorkItemSupplement Copy()
        {
            AssertAlive();
            DataWorkItemSupplement that = CopyCore();
            Array.Copy(Data, that.Data, Data.Length);
            return that;
        }

        /// <summary>
        /// A recycled instance is pulled out of its bin so TryGetFromRecyclingBin can never hand
        /// out a disposed object. A second call returns at once because of the disposed_ check.
        /// </summary>
        public virtual void Dispose()
        {
            if (disposed_) return;
            lock (recyclingLock_)
            {
                List<DataWorkItemSupplement> bin = null;
                if (recycled_ && recyclingBins_.TryGetValue(GetType(), out bin))
                    bin.Remove(this);
            }
            disposed_ = true;
            Data = null;
        }

        /// <summary>
        /// Sealed so the disposed and recycled states always take precedence over the subclass
        /// text, which could otherwise touch a null Data.
        /// </summary>
        public sealed override String ToString()
        {
            if (!disposed_)
                return recycled_ ? "Recycled" : ToStringCore();
            return "Disposed";
        }

        /// <summary>
        /// The recycled flag is set before the instance enters the bin, so from then on AssertAlive
        /// rejects any use of it.
        /// </summary>
        internal void Recycle()
        {
            AssertAlive();
            recycled_ = true;

            lock (recyclingLock_)
            {
                Type type = GetType();
                List<DataWorkItemSupplement> bin = null;
                if (!recyclingBins_.TryGetValue(type, out bin)) {
                    bin = new List<DataWorkItemSupplement>();
                    recyclingBins_.Add(type, bin);
                }

                bin.Add(this);
                // The bin was sorted before this Add, so only an item smaller than the previous
                // last one breaks the order. For example, lengths 8, 32 plus a new 16 trigger a
                // sort to 8, 16, 32, while a new 64 leaves the order intact.
                bool needsResort = bin.Count > 1 && Data.Length < bin[bin.Count - 2].Data.Length;
                if (needsResort)
                    bin.Sort((x, y) => x.Data.Length.CompareTo(y.Data.Length));
            }
        }

        /// <summary>
        /// The bins are snapshotted and cleared under the lock, and the items are disposed
        /// afterwards. By then their bins are gone, so each Dispose finds nothing to remove.
        /// </summary>
        internal static void EmptyRecyclingBin() 
        {
            List<DataWorkItemSupplement> oldItems;
            lock (recyclingLock_)
            {
                oldItems = recyclingBins_.SelectMany(r => r.Value).ToList();
                recyclingBins_.Clear();
            }
            oldItems.ForEach(s => s.Dispose());
        }
        
        /// <summary>
        /// A size of zero is allowed and is what the supplements without a payload use.
        /// </summary>
        protected DataWorkItemSupplement(int dataSize)
        {
            if (dataSize < 0)
                throw new ArgumentOutOfRangeException("dataSize", dataSize,
                    "Data size cannot be negative.");
            Data = new byte[dataSize];
        }

        /// <summary>
        /// Called at the start of public and protected operations that need Data or live state, so
        /// misuse after Dispose or Recycle fails loudly.
        /// </summary>
        protected void AssertAlive()
        {
            if (disposed_)
                throw new ObjectDisposedException("DataWorkItemSupplement");
            if (recycled_)
                throw new InvalidOperationException(
                    "DataWorkItemSupplement has been recycled.");
        }

        /// <summary>
        /// Only an exact type match is found, because Recycle files instances under GetType().
        /// Returns null when the type has no bin or its bin is empty.
        /// </summary>
        protected static T TryGetFromRecyclingBin<T>() where T : DataWorkItemSupplement
        {
            Type type = typeof(T);
            if (type == typeof(DataWorkItemSupplement))
                throw new ArgumentException(
                    "Type must be derived from DataWorkItemSupplement.");

            lock (recyclingLock_)
            {
                List<DataWorkItemSupplement> bin = null;
                if (!recyclingBins_.TryGetValue(type, out bin))
                    return default(T);
                if (bin.Count == 0)
                    return default(T);
                
                // Taking the last item avoids shifting the list and, given the sort order, returns
                // the instance with the largest buffer.
                int lastIndex = bin.Count - 1;
                DataWorkItemSupplement result = bin[lastIndex];
                bin.RemoveAt(lastIndex);
                // Cleared here, inside the lock, so the caller can immediately use ResizeData and
                // other members guarded by AssertAlive.
                result.recycled_ = false;
                return (T) (object) result;
            }
        }

        /// <summary>
        /// Only an exact length match keeps the existing buffer, which then still holds bytes from
        /// its previous use. Any other size, larger or smaller, gets a fresh zero-filled array and
        /// the old contents are dropped.
        /// </summary>
        protected void ResizeData(int dataSize)
        {
            AssertAlive();

            if (dataSize < 0)
                throw new ArgumentOutOfRangeException("dataSize", dataSize,
                    "Data size cannot be negative.");

            if (Data.Length == dataSize)
                return; // no change
            Data = new byte[dataSize];
        }
    }

    public sealed class ForwardFastFourierTransformSupplement : DataWorkItemSupplement
    {
        /// <summary>
        /// Only Intensity and Amplitude are accepted, and the buffer must hold at least one byte. A
        /// recycled instance gets its output and size overwritten before it is returned.
        /// </summary>
        public static ForwardFastFourierTransformSupplement Create(
            FastFourierTransformOutput output, int dataSize)
        {
            if (output != FastFourierTransformOutput.Intensity
                && output != FastFourierTransformOutput.Amplitude)
                throw new ArgumentException("Invalid FFT output.", "output");
            if (dataSize < 1)
                throw new ArgumentOutOfRangeException("dataSize", dataSize,
                    "Data size must be positive.");

            ForwardFastFourierTransformSupplement result =
                TryGetFromRecyclingBin<ForwardFastFourierTransformSupplement>();
            if (result != null)
            {
                result.Output = output;
                result.ResizeData(dataSize);
                return result;
            }

            return new ForwardFastFourierTransformSupplement(output, dataSize);
        }

        public FastFourierTransformOutput Output
        {
            get;
            private set;
        }

        /// <summary>
        /// For example, an Amplitude supplement with 512 bytes renders as "Amplitude (512 bytes)".
        /// </summary>
        protected override String ToStringCore()
        {
            return String.Format("{0} ({1} bytes)", Output, Data.Length);
        }

        protected override DataWorkItemSupplement CopyCore()
        {
            return Create(Output, Data.Length);
        }

        private ForwardFastFourierTransformSupplement(FastFourierTransformOutput output,
                                                     int dataSize)
            : base(dataSize)
        {
            Output = output;
        }
    }

    public sealed class FrameCrossSectionSupplement : DataWorkItemSupplement
    {
        /// <summary>
        /// The buffer holds one metadata block per cross-section slot, so its length is Stride
        /// times frameCrossSectionSize. For example, a stride of 16 and 100 slots give 1600 bytes.
        /// UsedFrameCrossSectionSize must lie between 1 and frameCrossSectionSize inclusive.
        /// </summary>
        public static FrameCrossSectionSupplement Create(MetadataBlockFormat frameMetadataFormat,
            int frameCrossSectionSize, int usedFrameCrossSectionSize)
        {
            if (frameMetadataFormat == null)
                throw new ArgumentNullException(
                    "frameMetadataFormat", "Frame metadata format cannot be null.");
            if (frameMetadataFormat == MetadataBlockFormat.Empty)
                throw new ArgumentException(
                    "Frame metadata format cannot be empty.", "frameMetadataFormat");
            if (frameCrossSectionSize <= 0)
                throw new ArgumentException(
                    "Frame cross section size must be > 0","frameCrossSectionSize");

            if (usedFrameCrossSectionSize > frameCrossSectionSize || usedFrameCrossSectionSize <1 )
                throw new ArgumentException(
                  "Used frame cross section size can not be larger than frame cross section size or less than one.", "usedFrameCrossSectionSize");

            FrameCrossSectionSupplement result =
                TryGetFromRecyclingBin<FrameCrossSectionSupplement>();
            if (result != null)
            {
                result.FrameMetadataFormat = frameMetadataFormat;
                // Recomputed from the new format, since a recycled instance may have been created
                // with a different stride or slot count.
                result.ResizeData(frameMetadataFormat.Stride * frameCrossSectionSize);
                result.FrameCrossSectionSize = frameCrossSectionSize;
                result.UsedFrameCrossSectionSize = usedFrameCrossSectionSize;
                return result;
            }

            return new FrameCrossSectionSupplement(frameMetadataFormat, frameCrossSectionSize,
                                                   usedFrameCrossSectionSize);
            
        }

        public MetadataBlockFormat FrameMetadataFormat
        {
            get;
            private set;
        }

        public int FrameCrossSectionSize
        {
            get;
            private set;
        }

        public int UsedFrameCrossSectionSize
        {
            get;
            private set;
        }


        protected override String ToStringCore()
        {
            return FrameMetadataFormat.ToString();
        }

        /// <summary>
        /// Recreates with the same format and sizes, so the new buffer has the same length and the
        /// base Copy can transfer all bytes.
        /// </summary>
        protected override DataWorkItemSupplement CopyCore()
        {
            
            return Create(FrameMetadataFormat, FrameCrossSectionSize, UsedFrameCrossSectionSize);
        }

        /// <summary>
        /// The base size expression dereferences the format before this body runs, so it relies on
        /// Create having already rejected a null format.
        /// </summary>
        private FrameCrossSectionSupplement(
            MetadataBlockFormat frameMetadataFormat, int frameCrossSectionSize,int usedFrameCrossSectionSize)
            : base(frameMetadataFormat.Stride * frameCrossSectionSize)
        {
            FrameCrossSectionSize = frameCrossSectionSize;
            UsedFrameCrossSectionSize = usedFrameCrossSectionSize;
            FrameMetadataFormat = frameMetadataFormat;
            
        }
    }

    /// <summary>
    /// Validated, read-only calibration settings exchanged through the delegates of
    /// IntensityCalibrationControlSupplement.
    /// </summary>
    public sealed class IntensityCalibrationControl
    {
        public IntensityCalibrationNormalization IntensityCalibrationType
        {
            get;
            private set;
        }
        
        public float TargetIntensity
        {
            get;
            private set;
        }
        
        public System.Collections.ObjectModel.ReadOnlyCollection<float> NormalizationFactors
        {
            get;
            private set;
        }

        public IntensityCalibrationControl(IntensityCalibrationNormalization type, float targetIntensity, List<float> normalizationFactors)
        {
            if (type != IntensityCalibrationNormalization.ScaleToMaximum && type != IntensityCalibrationNormalization.ScaleToUnity)
                throw new ArgumentException("The type is not correct!");

            // The comparison is exact, so ScaleToUnity needs a target of precisely 1.
            if (type == IntensityCalibrationNormalization.ScaleToUnity && targetIntensity != 1.0)
                throw new ArgumentException("Target intensity must be 1 for ScaleToUnity.");

            // ScaleToMaximum needs exactly one factor, while ScaleToUnity places no limit on the
            // count.
            if (type == IntensityCalibrationNormalization.ScaleToMaximum && normalizationFactors.Count != 1)
                throw new ArgumentException("Only one normalization factor is allowed for ScaleToMaximum.");

            IntensityCalibrationType = type;

            TargetIntensity = targetIntensity;

            // The factors are copied before being wrapped, so later changes to the caller's list
            // do not show through.
            NormalizationFactors = new List<float>(normalizationFactors).AsReadOnly();
        }

    }

    /// <summary>
    /// Carries no bytes; its payload is the pair of delegates used to fetch manual calibration
    /// settings for a work item and to report calculated ones.
    /// </summary>
    public sealed class IntensityCalibrationControlSupplement : DataWorkItemSupplement
    {
        internal Func<DataWorkItem, List<IntensityCalibrationControl>> GetManualControl { get; private set; }

        internal Action<DataWorkItem, List<IntensityCalibrationControl>> NotifyCalculculatedControl { get; private set; }

        /// <summary>
        /// Both delegates are required. A recycled instance simply has its delegates replaced,
        /// since it has no buffer to resize.
        /// </summary>
        public static IntensityCalibrationControlSupplement Create(Func<DataWorkItem, List<IntensityCalibrationControl>> getManualControlDelegate, Action<DataWorkItem, List<IntensityCalibrationControl>> notifyCalculculatedControlDelegate)
        {
            if (getManualControlDelegate == null || notifyCalculculatedControlDelegate == null)
                throw new ArgumentNullException("Both delegates must be non-null to create a IntensityCalibrationControlSupplement");

            IntensityCalibrationControlSupplement result =
                TryGetFromRecyclingBin<IntensityCalibrationControlSupplement>();
            if (result != null)
            {
                result.GetManualControl = getManualControlDelegate;
                result.NotifyCalculculatedControl = notifyCalculculatedControlDelegate;
                return result;
            }

            return new IntensityCalibrationControlSupplement(getManualControlDelegate, notifyCalculculatedControlDelegate);
        
        }

        protected override String ToStringCore()
        {
            return "IntensityCalibrationControlSupplement";
        }

        /// <summary>
        /// The copy shares the same delegate instances rather than duplicating any state behind
        /// them.
        /// </summary>
        protected override DataWorkItemSupplement CopyCore()
        {
            var result = Create(GetManualControl, NotifyCalculculatedControl);

            return result;
        }


        private IntensityCalibrationControlSupplement(Func<DataWorkItem, List<IntensityCalibrationControl>> getManualControlDelegate, Action<DataWorkItem, List<IntensityCalibrationControl>> notifyCalculculatedControlDelegate)
            : base(0)
        {
            GetManualControl = getManualControlDelegate;
            NotifyCalculculatedControl = notifyCalculculatedControlDelegate;
        }
    }


    /// <summary>
    /// Records a frame index range with a zero-length buffer. The indices are not validated, and
    /// they are assigned on both the recycled and the new path.
    /// </summary>
    public class SaveIntermediateSupplement : DataWorkItemSupplement
    {
        public static SaveIntermediateSupplement Create(int startingFrameIndex,int endingFrameIndex)
        {
            SaveIntermediateSupplement result =
                TryGetFromRecyclingBin<SaveIntermediateSupplement>();
            if (result == null)
            {
                result =new SaveIntermediateSupplement();
            }
            result.StartingFrameIndex = startingFrameIndex;
            result.EndingFrameIndex = endingFrameIndex;
            return result;
        }

        public int StartingFrameIndex
        {
            get; internal set;
        }

        public int EndingFrameIndex{get; internal set;}

        protected override String ToStringCore()
        {
            return String.Format("SaveIntermediateSupplement");
        }

        protected override DataWorkItemSupplement CopyCore()
        {
            return Create(StartingFrameIndex,EndingFrameIndex);
        }
        
        /// <summary>
        /// Private, so instances come only from Create and the recycling bin.
        /// </summary>
        private SaveIntermediateSupplement(): base(0)
        {
        }
    }
 
    /// <summary>
    /// A marker with no fields and a zero-length buffer, so a recycled instance can be returned
    /// exactly as it is.
    /// </summary>
    public sealed class UpdateStatusSupplement : DataWorkItemSupplement
    {
        public static UpdateStatusSupplement Create()
        {
            UpdateStatusSupplement result =
                TryGetFromRecyclingBin<UpdateStatusSupplement>();
            if (result != null)
                return result;
            return new UpdateStatusSupplement();
        }

        protected override String ToStringCore()
        {
            return String.Format("UpdateStatusSupplement");
        }

        protected override DataWorkItemSupplement CopyCore()
        {
            return Create();
        }

        private UpdateStatusSupplement() : base(0)
        {
        }
    }
}
