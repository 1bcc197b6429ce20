// Stand-in for the outside image engine: images made of frames, each over its own memory.
using System;
using System.Collections.Generic;
using System.Reflection;
using MediaCy.StandIn;

namespace MediaCy.IQL.Engine
{
    public interface IMcImage
    {
        /// <summary>
        /// The frame operations act on: -1 for all frames (the default), k for frame k only.
        /// </summary>
        int ActiveFrameRange { get; set; }

        int Width { get; }

        int Height { get; }

        int FrameCount { get; }

        double RangeMin { get; set; }

        double RangeMax { get; set; }

        /// <summary>
        /// Inserts a frame over the given memory before index; -1 or FrameCount appends.
        /// </summary>
        void AddFrameFromMemory(int index, IntPtr pixels);

        void RemoveFrames(int index, int count);

        /// <summary>
        /// Access to the whole first active frame, all channels; only the defaults are supported.
        /// </summary>
        McRegionAccess CreateRegionAccess(object region = null, int frame = -1, int channel = -2,
                                          int a = -1, int b = -1, int c = -1, int d = -1);

        void Close();
    }

    public interface McImage : IMcImage
    {
    }

    /// <summary>
    /// An image of Width x Height pixels of Channels interleaved values each. Every frame has its
    /// own address: either caller memory (never copied, written in place) or a pinned array the
    /// image owns. Rows are contiguous without padding.
    /// </summary>
    internal sealed class McImageClass : McImage
    {
        private readonly McImages owner_;
        private readonly List<IntPtr> frames_ = new List<IntPtr>();
        private readonly List<byte[]> ownedFrames_ = new List<byte[]>();
        private int activeFrame_ = -1;
        private bool closed_;

        /// <summary>
        /// Over caller memory: frame k starts at pixels + k * FrameBytes.
        /// </summary>
        internal McImageClass(McImages owner, int width, int height, int frames, PixelFrame.Kind kind, int channels, IntPtr pixels)
            : this(owner, width, height, kind, channels)
        {
            for (int k = 0; k < frames; k++)
            {
                frames_.Add(pixels + k * FrameBytes);
            }
        }

        /// <summary>
        /// Owning zero-filled frames.
        /// </summary>
        internal McImageClass(McImages owner, int width, int height, int frames, PixelFrame.Kind kind, int channels)
            : this(owner, width, height, kind, channels)
        {
            for (int k = 0; k < frames; k++)
            {
                var memory = GC.AllocateArray<byte>(FrameBytes, pinned: true);
                ownedFrames_.Add(memory);
                frames_.Add(System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(memory, 0));
            }
        }

        private McImageClass(McImages owner, int width, int height, PixelFrame.Kind kind, int channels)
        {
            if (width < 1 || height < 1 || channels < 1)
            {
                throw new ArgumentOutOfRangeException("width", "Image sizes must be positive.");
            }
            owner_ = owner;
            Width = width;
            Height = height;
            Kind = kind;
            Channels = channels;
        }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public double RangeMin { get; set; }

        public double RangeMax { get; set; }

        internal PixelFrame.Kind Kind { get; private set; }

        internal int Channels { get; private set; }

        /// <summary>
        /// Values in one frame: pixels times channels.
        /// </summary>
        internal int Count
        {
            get { return Width * Height * Channels; }
        }

        internal int FrameBytes
        {
            get { return Count * PixelFrame.BytesPerChannel(Kind); }
        }

        public int FrameCount
        {
            get
            {
                lock (frames_)
                {
                    CheckOpen();
                    return frames_.Count;
                }
            }
        }

        public int ActiveFrameRange
        {
            get { return activeFrame_; }
            set
            {
                if (value < -1 || value >= FrameCount)
                {
                    throw new ArgumentOutOfRangeException("value", value, "No such frame.");
                }
                activeFrame_ = value;
            }
        }

        public void AddFrameFromMemory(int index, IntPtr pixels)
        {
            lock (frames_)
            {
                CheckOpen();
                frames_.Insert(index == -1 ? frames_.Count : index, pixels);
                ResetActiveFrame();
            }
        }

        public void RemoveFrames(int index, int count)
        {
            lock (frames_)
            {
                CheckOpen();
                // Only frames over caller memory are ever removed; the caller keeps its memory.
                frames_.RemoveRange(index, count);
                ResetActiveFrame();
            }
        }

        public McRegionAccess CreateRegionAccess(object region = null, int frame = -1, int channel = -2,
                                                 int a = -1, int b = -1, int c = -1, int d = -1)
        {
            if ((region != null && region != Missing.Value) || frame != -1 || channel != -2 ||
                a != -1 || b != -1 || c != -1 || d != -1)
            {
                throw new NotSupportedException("Only access to the whole image is supported.");
            }
            return new McRegionAccess(this, FrameAddress(FirstActiveFrame), Width * Channels * PixelFrame.BytesPerChannel(Kind));
        }

        public void Close()
        {
            lock (frames_)
            {
                if (closed_)
                {
                    return;
                }
                closed_ = true;
                frames_.Clear();
                ownedFrames_.Clear();
            }
            owner_.Forget(this);
        }

        /// <summary>
        /// The frames an operation acts on: the selected one, or all when none (or one that no
        /// longer exists) is selected.
        /// </summary>
        internal int[] ActiveFrames()
        {
            int count = FrameCount;
            int active = activeFrame_;
            if (active >= 0 && active < count)
            {
                return new[] { active };
            }
            var all = new int[count];
            for (int k = 0; k < count; k++)
            {
                all[k] = k;
            }
            return all;
        }

        /// <summary>
        /// The frame operations that make a new image read.
        /// </summary>
        internal int FirstActiveFrame
        {
            get { return ActiveFrames()[0]; }
        }

        internal IntPtr FrameAddress(int frame)
        {
            lock (frames_)
            {
                CheckOpen();
                if (frame < 0 || frame >= frames_.Count)
                {
                    throw new ArgumentException("The image has no frame " + frame + ".");
                }
                return frames_[frame];
            }
        }

        internal double[] Load(int frame)
        {
            return PixelFrame.Load(FrameAddress(frame), Kind, Count);
        }

        internal void Store(int frame, double[] values, PixelFrame.Rule rule)
        {
            PixelFrame.Store(FrameAddress(frame), Kind, values, rule);
        }

        /// <summary>
        /// Runs an in-place change on each active frame: the frame is loaded, changed by the action
        /// (which gets the values and the frame index) and stored back under the rule.
        /// </summary>
        internal McImage ForEachActiveFrame(Action<double[], int> change, PixelFrame.Rule rule)
        {
            foreach (int frame in ActiveFrames())
            {
                var values = Load(frame);
                change(values, frame);
                Store(frame, values, rule);
            }
            return this;
        }

        /// <summary>
        /// The stand-in image behind an argument that must be an image.
        /// </summary>
        internal static McImageClass Of(object image)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }
            var result = image as McImageClass;
            if (result == null)
            {
                throw new ArgumentException("Not an image of this engine.", "image");
            }
            return result;
        }

        private void ResetActiveFrame()
        {
            if (activeFrame_ >= frames_.Count)
            {
                activeFrame_ = -1;
            }
        }

        private void CheckOpen()
        {
            if (closed_)
            {
                throw new ObjectDisposedException("McImage");
            }
        }
    }
}
