/*
 * Builds predicates over zero-based frame indexes that return true for a frame the averager is to
 * skip and false for one it keeps. NormalIsMultiple works arithmetically from a one-based running
 * frame number, so frames processed in batches can continue the count. NormalIsAdHoc packs a
 * caller-given keep/skip sequence into 64-bit words once, and each later query is a single bit
 * test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// <see cref="IntermediateFrameAverager"/> should skip the frame.
    /// </summary>
    static public class IntermediateFramePredicates
    {
        /// <summary>
        /// Pick up frames by fixed interval.
        /// </summary>
        static public Predicate<int> NormalIsMultiple(
            long frameMultiple,
            long previousTotalFrames = 0,
            long initialSkipFrames = 0
        )
        {
            if (frameMultiple < 1L)
            {
                throw new ArgumentException(
                    "Frame multiple must be positive.",
                    "frameMultiple");
            }
            if (previousTotalFrames < 0)
            {
                throw new ArgumentException(
                    "Previous total frames must be non-negative.",
                    "previousTotalFrames");
            }
            if (initialSkipFrames < 0)
            {
                throw new ArgumentException(
                    "Initial skip frames must be non-negative.",
                    "initialSkipFrames");
            }
            Predicate<int> p = delegate(int frameIndex)
            {
                // The frame number is one-based and continues past earlier batches; with
                // previousTotalFrames 10, index 0 is frame 11.
                long frameNumber = previousTotalFrames + frameIndex + 1;
                // Frames inside the initial skip are skipped, and after that only every
                // frameMultiple-th frame is kept; with multiple 3 and skip 2, frame 11 gives (11 -
                // 2) % 3 = 0 and is kept, while frames 12 and 13 are skipped.
                bool predicate = frameNumber <= initialSkipFrames ||
                    (frameNumber - initialSkipFrames) % frameMultiple != 0;
                return predicate;
            };
            return p;
        }

        /// <summary>
        /// Classifier from ad-hoced collections.
        /// </summary>
        static public Predicate<int> NormalIsAdHoc(
            IEnumerable<bool> isNormal)
        {
            if (isNormal == null)
            {
                throw new ArgumentNullException("isNormal");
            }
            if (isNormal.Any() == false)
            {
                throw new ArgumentException(
                    "No frames to classify.",
                    "isNormal");
            }

            // The count only sizes the list; for a sequence that is not an IList it is 0 and the
            // list grows as words are added.
            var ilist = isNormal as IList<bool>;
            int count = ilist == null ? 0 : ilist.Count;
            int length = count / 64;
            if (count % 64 != 0)
                ++length;

            var isIntermediate = new List<ulong>(length);

            ulong intermediateBits = 0;
            int i = 0;
            foreach (bool b in isNormal)
            {
                if (b == false)
                {
                    // A false entry sets bit i, marking that frame as skipped.
                    intermediateBits |= unchecked(1UL << i);
                }

                // After 64 entries i wraps to 0 and the full word is stored.
                i = unchecked((i + 1) % 64);
                if (i == 0)
                {
                    isIntermediate.Add(intermediateBits);
                    intermediateBits = 0;
                }
            }

            // A partly filled last word is kept; its unused high bits stay 0, so those indexes
            // read as kept.
            if (i != 0)
            {
                isIntermediate.Add(intermediateBits);
            }

            Predicate<int> p = delegate(int frameIndex)
            {
                // Frame 70 reads word 1, bit 6; an index past the last stored word makes the list
                // indexer throw.
                int k = frameIndex / 64;
                int j = frameIndex % 64;
                return (isIntermediate[k] & unchecked(1UL << j)) != 0;
            };
            return p;
        }
    }
}
