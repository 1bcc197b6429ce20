// Stand-in for the outside image engine: images made of frames, each over its own memory.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MediaCy.StandIn;

namespace MediaCy.IQL.Engine
{
    public interface IMcImage
    {
        /// <summary>
        /// The frame operations act on: -1 for all frames (the default), k for frame k only.
        /// </summary>
        int ActiveFrameRange { set; }

        int Width { get; }

        int Height { get; }

        int FrameCount { get; }

        /// <summary>
        /// The display range; float values are never clipped to it, so it is not kept.
        /// </summary>
        double RangeMin { set; }

        double RangeMax { set; }

        /// <summary>
        /// Inserts a frame over the given memory before index; -1 or FrameCount appends.
        /// </summary>
        void AddFrameFromMemory(int index, IntPtr pixels);

        void RemoveFrames(int index, int count);

        /// <summary>
        /// Access to the whole first active frame, all channels (the callers pass the defaults).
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
        private byte[] ownedFrame_;

        /// <summary>
        /// One frame over the caller's memory at pixels or, when pixels is zero, a zero-filled
        /// frame the image owns.
        /// </summary>
        internal McImageClass(McImages owner, int width, int height, mcImageQuickTypes type, int channels, IntPtr pixels)
        {
            owner_ = owner;
            Width = width;
            Height = height;
            Type = type;
            Channels = channels;
            if (pixels == IntPtr.Zero)
            {
                ownedFrame_ = GC.AllocateArray<byte>(Count * PixelFrame.BytesPerChannel(type), pinned: true);
                pixels = Marshal.UnsafeAddrOfPinnedArrayElement(ownedFrame_, 0);
            }
            frames_.Add(pixels);
        }

        public int Width { get; }

        public int Height { get; }

        public double RangeMin
        {
            set { }
        }

        public double RangeMax
        {
            set { }
        }

        public int ActiveFrameRange { private get; set; } = -1;

        internal mcImageQuickTypes Type { get; }

        internal int Channels { get; }

        /// <summary>
        /// Values in one frame: pixels times channels.
        /// </summary>
        internal int Count
        {
            get { return Width * Height * Channels; }
        }

        public int FrameCount
        {
            get
            {
                lock (frames_)
                {
                    return frames_.Count;
                }
            }
        }

        public void AddFrameFromMemory(int index, IntPtr pixels)
        {
            lock (frames_)
            {
                frames_.Insert(index == -1 ? frames_.Count : index, pixels);
            }
        }

        /// <summary>
        /// Drops frames over caller memory, which stays the caller's; an active frame that no
        /// longer exists becomes "all frames".
        /// </summary>
        public void RemoveFrames(int index, int count)
        {
            lock (frames_)
            {
                frames_.RemoveRange(index, count);
                if (ActiveFrameRange >= frames_.Count)
                {
                    ActiveFrameRange = -1;
                }
            }
        }

        public McRegionAccess CreateRegionAccess(object region = null, int frame = -1, int channel = -2,
                                                 int a = -1, int b = -1, int c = -1, int d = -1)
        {
            return new McRegionAccess(FrameAddress(FirstActiveFrame), Width * Channels * PixelFrame.BytesPerChannel(Type));
        }

        public void Close()
        {
            lock (frames_)
            {
                frames_.Clear();
                ownedFrame_ = null;
            }
            owner_.Forget(this);
        }

        /// <summary>
        /// The frames an operation acts on: the selected one, or all when none is selected.
        /// </summary>
        internal int[] ActiveFrames()
        {
            if (ActiveFrameRange >= 0)
            {
                return new[] { ActiveFrameRange };
            }
            var all = new int[FrameCount];
            for (int k = 0; k < all.Length; k++)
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

        internal double[] Load(int frame)
        {
            return PixelFrame.Load(FrameAddress(frame), Type, Count);
        }

        internal void Store(int frame, double[] values, PixelFrame.Rule rule)
        {
            PixelFrame.Store(FrameAddress(frame), Type, values, rule);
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

        private IntPtr FrameAddress(int frame)
        {
            lock (frames_)
            {
                return frames_[frame];
            }
        }
    }
}
