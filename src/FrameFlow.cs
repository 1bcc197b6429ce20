using System;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// How a step turns input frames into output frames: after <see cref="InitialSkipFrames"/>
    /// frames are skipped, each <see cref="InputFrames"/> input frames make one output frame. A
    /// null count is not known in advance.
    /// </summary>
    public sealed class FrameFlow
    {
        readonly long? intermediateFrames_;

        /// <param name="inputFrames">Input frames per output frame.</param>
        /// <param name="initialSkipFrames">Input frames skipped before the first output frame.</param>
        /// <param name="intermediateFrames">Input frames passed on as intermediate frames before the first output frame.</param>
        public FrameFlow(long inputFrames, long? initialSkipFrames, long? intermediateFrames)
            : this((long?)inputFrames, initialSkipFrames, intermediateFrames)
        {
        }

        FrameFlow(long? inputFrames, long? initialSkipFrames, long? intermediateFrames)
        {
            InputFrames = inputFrames;
            InitialSkipFrames = initialSkipFrames;
            intermediateFrames_ = intermediateFrames;
        }

        /// <summary>
        /// One output frame for each input frame, none skipped.
        /// </summary>
        public static FrameFlow Normal { get; } = new FrameFlow(1, 0, 0);

        public long? InputFrames { get; }
        public long? InitialSkipFrames { get; }

        /// <summary>
        /// This flow followed by <paramref name="next"/>: the input counts multiply, and the frames
        /// the next step skips count as whole groups of this flow's input.
        /// </summary>
        public FrameFlow Combine(FrameFlow next)
        {
            return new FrameFlow(InputFrames * next.InputFrames, InitialSkipFrames + next.InitialSkipFrames * InputFrames,
                intermediateFrames_ + next.intermediateFrames_ * InputFrames);
        }

        /// <summary>
        /// The flow of a step fed by this flow and <paramref name="other"/> at once: the same flow,
        /// or the one that is not normal. Null when the two cannot be joined.
        /// </summary>
        public FrameFlow TryJoin(FrameFlow other)
        {
            if (other == null || other == this || other == Normal)
                return this;
            return this == Normal ? other : null;
        }

        public override bool Equals(object obj)
        {
            var other = obj as FrameFlow;
            return other != null && InputFrames == other.InputFrames && InitialSkipFrames == other.InitialSkipFrames &&
                   intermediateFrames_ == other.intermediateFrames_;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(InputFrames, InitialSkipFrames, intermediateFrames_);
        }

        public static bool operator ==(FrameFlow a, FrameFlow b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(FrameFlow a, FrameFlow b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return string.Format("{0}:1 after {1}", InputFrames, InitialSkipFrames);
        }
    }
}
