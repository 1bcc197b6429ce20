/*
 * Tracks one route's frame counts, split into normal and intermediate frames that are each stored
 * or not stored, and decides when the route is complete. ProcessCount walks the frames of one work
 * item through a discard phase, a history phase and then the caller's storing choice. It writes
 * the new counts under countingLock_ and fills the shared event args that RaiseProgressUpdated
 * later sends. ChangeStoringProgress is called on one progress with another as inputProgress: it
 * moves frames between stored and not stored here, then has the input progress re-split its own
 * counts. Counts live under countingLock_, completion state under completedLock_, and
 * ResetProgress clears both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace TorleTo.DataProcessing
{
    public class RouteProgress
    {
        #region ProgressUpdated event and firing mechanism
        /// <summary>
        /// Add and remove swap the handler chain in hs with Interlocked.CompareExchange and retry
        /// when another thread replaced hs between the read and the exchange, so concurrent
        /// subscriptions are not lost and no lock is taken.
        /// </summary>
        public event EventHandler<ProgressUpdateEventArgs> ProgressUpdated
        {
            add
            {
                EventHandler<ProgressUpdateEventArgs> current = hs;
                EventHandler<ProgressUpdateEventArgs> previous;
                do
                {
                    previous = current;
                    EventHandler<ProgressUpdateEventArgs> combined = (EventHandler<ProgressUpdateEventArgs>)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref hs, combined, previous);
                } while (current != previous);
            }
            remove
            {
                EventHandler<ProgressUpdateEventArgs> current = hs;
                EventHandler<ProgressUpdateEventArgs> previous;
                do
                {
                    previous = current;
                    EventHandler<ProgressUpdateEventArgs> removed = (EventHandler<ProgressUpdateEventArgs>)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref hs, removed, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Holds the combined ProgressUpdated handlers; it is null when there are no subscribers,
        /// which RaiseProgressUpdated checks.
        /// </summary>
        private EventHandler<ProgressUpdateEventArgs> hs = null;

        /// <summary>
        /// Guards the six counters and latestUpdate_; every counting getter and both the read phase
        /// and the write phase of ProcessCount take it.
        /// </summary>
        private object countingLock_ = new object();
        /// <summary>
        /// A single args instance that each ProcessCount overwrites and every RaiseProgressUpdated
        /// passes on, so handlers receive the same object each time, holding the values of the
        /// latest count.
        /// </summary>
        private readonly ProgressUpdateEventArgs progressUpdateArgs_ = new ProgressUpdateEventArgs();
        /// <summary>
        /// Restarted by ResetProgress; its ElapsedTicks become the Ticks of each time stamp, in the
        /// Stopwatch.Frequency units that RouteProgressTimeStamp.Resolution reports.
        /// </summary>
        private readonly Stopwatch timeStampWatch_ = new Stopwatch();

        #endregion //ProgressUpdated event and firing mechanism

        #region Internal progress definition data

        /// <summary>
        /// Number of normal frames to store. ProcessCount stops its loop and completes successfully
        /// once framesStored reaches it, and TransitionToStoring clamps stored frames to it. With a
        /// value of 0, the first ProcessCount after a reset completes successfully at once, because
        /// the stored count already equals it.
        /// </summary>
        internal long ExpectedFrames { get; set; }

        /// <summary>
        /// When positive, the number of normal frames, stored plus not stored, at which
        /// ProcessCount marks the progress completed; zero or a negative value turns the limit off.
        /// </summary>
        internal long FrameLimit { get; set; }

        /// <summary>
        /// Decides whether intermediate frames in a storing position count as stored; otherwise
        /// they count as not stored.
        /// </summary>
        internal bool StoreIntermediateFrames { get; set; }

        /// <summary>
        /// Whether the first ExpectedDiscards normal frames count as stored; ProcessCount and both
        /// transition methods read it.
        /// </summary>
        internal bool StoreDiscards { get; set; }

        /// <summary>
        /// Number of leading normal frames treated as discards before the history phase begins.
        /// </summary>
        internal long ExpectedDiscards { get; set; }

        /// <summary>
        /// Number of normal frames after the discards that ProcessCount counts as not stored and
        /// that TransitionToStoring keeps not stored.
        /// </summary>
        internal long ExpectedHistory { get; set; }

        #endregion //Internal progress definition data

        #region Name and Completed

        internal string Name { get; private set; }

        /// <summary>
        /// Read and written under completedLock_; once it is true, ProcessCount refuses further
        /// counts until ResetProgress clears it.
        /// </summary>
        public bool Completed { 
            get 
            {
                bool numberLock = false;
                bool _completed;
                try
                {
                    // Monitor.Enter with a ref flag sets numberLock only once the lock is held, so
                    // the finally block exits only a lock that was really taken; the same pattern
                    // recurs throughout the class.
                    System.Threading.Monitor.Enter(completedLock_, ref numberLock);
                    _completed = completed_;
                }
                finally
                {
                    if(numberLock)
                    {
                        System.Threading.Monitor.Exit(completedLock_);
                    }
                }
                return _completed;
            } 
            internal set
            {
                bool numberLock = false;
                try
                {
                    System.Threading.Monitor.Enter(completedLock_, ref numberLock);
                    completed_ = value;
                }
                finally
                {
                    if(numberLock)
                    {
                        System.Threading.Monitor.Exit(completedLock_);
                    }
                }
            }
        }
        /// <summary>
        /// Guards completed_, completedSuccessfully_ and completedSuccessfullyID_, separately from
        /// the counters.
        /// </summary>
        private object completedLock_ = new object();
        private bool completed_;

        #endregion //Name and Completed

        #region Constructor and reset method

        /// <summary>
        /// Only the name is set here. Counters start at zero and the stopwatch is not running until
        /// ResetProgress restarts it, so time stamps taken before a reset carry zero ticks.
        /// </summary>
        internal RouteProgress(string name) 
        { 
            this.Name = name;
        }

        /// <summary>
        /// Zeroes every counter and the latest time stamp and restarts the stopwatch, then clears
        /// completion, success and the success ID under completedLock_. Definition properties such
        /// as ExpectedFrames keep their values.
        /// </summary>
        internal void ResetProgress()
        {
            bool numberLock = false;
            try
            {
                System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                framesStored_ = 0L;
                framesNotStored_ = 0L;
                intermediateFramesStored_ = 0L;
                intermediateFramesNotStored_ = 0L;
                postNormalIntermediatesStored_ = 0L;
                postNormalIntermediatesNotStored_ = 0L;
                latestUpdate_ = new RouteProgressTimeStamp();
                timeStampWatch_.Restart();
            }
            finally
            {
                if(numberLock)
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }

            bool completedLock = false;
            try
            {
                System.Threading.Monitor.Enter(completedLock_, ref completedLock);
                completed_ = false;
                completedSuccessfully_ = false;
                completedSuccessfullyID_ = 0L;
            }
            finally
            {
                if(completedLock)
                {
                    System.Threading.Monitor.Exit(completedLock_);
                }
            }
        }

        #endregion //Constructor and reset method

        #region Counting methods protected by countingLock_

        /// <summary>
        /// Counts of normal frames; their sum is TotalFrames.
        /// </summary>
        private long framesStored_;
        private long framesNotStored_;
        /// <summary>
        /// Running totals of intermediate frames, including the ones counted after the last normal
        /// frame.
        /// </summary>
        private long intermediateFramesStored_;
        private long intermediateFramesNotStored_;
        /// <summary>
        /// Intermediates counted after the most recent normal frame, as saved by the last
        /// ProcessCount with syncOnNormal; the public getters subtract them so that intermediate
        /// figures stop at the last normal frame.
        /// </summary>
        private long postNormalIntermediatesStored_;
        private long postNormalIntermediatesNotStored_;
        /// <summary>
        /// Frame total and elapsed ticks, written at the end of each ProcessCount.
        /// </summary>
        private RouteProgressTimeStamp latestUpdate_;

        #region Structure for holding snapshot of the count

        /// <summary>
        /// The four counts as they stood at the last normal frame; ChangeStoringProgress passes it
        /// by value to the input progress.
        /// </summary>
        struct SnapShot
        {
            public long framesStored;
            public long framesNotStored;
            public long intermediateFramesStored;
            public long intermediateFramesNotStored;
        }

        /// <summary>
        /// Fills a SnapShot under countingLock_, leaving out trailing intermediates.
        /// ChangeStoringProgress calls it while already holding that lock, which works because a
        /// Monitor lock is reentrant for the thread that owns it.
        /// </summary>
        private SnapShot SnapShotCountToLastNormal()
        {
            SnapShot result = new SnapShot();
            bool numberLock = false;
            try
            {
                System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                result.framesStored = framesStored_;
                result.framesNotStored = framesNotStored_;
                result.intermediateFramesStored = intermediateFramesStored_ - postNormalIntermediatesStored_;
                result.intermediateFramesNotStored = intermediateFramesNotStored_ - postNormalIntermediatesNotStored_;
            }
            finally
            {
                if(numberLock)
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }
            return result;
        }

        #endregion //Structure for holding snapshot of the count

        #region Public counting results getters

        #region Counting accessors
        /// <summary>
        /// Each getter takes countingLock_ on its own, so two separate getter calls may reflect
        /// different updates; the out-parameter methods below read several values under one lock
        /// acquisition when they must agree.
        /// </summary>
        public long FramesStored
        {
            get
            {
                bool numberLock = false;
                long result;
                try
                {
                    System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                    result = framesStored_;
                }
                finally
                {
                    if(numberLock)
                    {
                        System.Threading.Monitor.Exit(countingLock_);
                    }
                }
                return result;
            }
        }

        public long FramesNotStored
        {
            get 
            {
                bool numberLock = false;
                long result;
                try
                {
                    System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                    result = framesNotStored_;
                }
                finally
                {
                    if(numberLock)
                    {
                        System.Threading.Monitor.Exit(countingLock_);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Example: with intermediateFramesStored_ 10 and postNormalIntermediatesStored_ 2 this
        /// returns 8, the stored intermediates up to the last normal frame.
        /// </summary>
        public long IntermediateFramesStored
        {
            get
            {
                bool numberLock = false;
                long result;
                try
                {
                    System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                    result = intermediateFramesStored_ - postNormalIntermediatesStored_;
                }
                finally
                {
                    if(numberLock)
                    {
                        System.Threading.Monitor.Exit(countingLock_);
                    }
                }
                return result;
            }
        }

        public long IntermediateFramesNotStored
        {
            get
            {
                bool numberLock = false;
                long result;
                try
                {
                    System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                    result = intermediateFramesNotStored_ - postNormalIntermediatesNotStored_;
                }
                finally
                {
                    if(numberLock)
                    {
                        System.Threading.Monitor.Exit(countingLock_);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Stored normal frames plus stored intermediates up to the last normal frame.
        /// </summary>
        public long TotalFramesStored
        {
            get
            {
                bool numberLock = false;
                long result;
                try
                {
                    System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                    result = framesStored_ + intermediateFramesStored_ - postNormalIntermediatesStored_;
                }
                finally
                {
                    if(numberLock)
                    {
                        System.Threading.Monitor.Exit(countingLock_);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Normal frames only, stored or not; this is the same sum that ProcessCount compares
        /// against FrameLimit.
        /// </summary>
        public long TotalFrames
        {
            get
            {
                bool numberLock = false;
                long result;
                try
                {
                    System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                    result = framesStored_ + framesNotStored_;
                }
                finally
                {
                    if(numberLock)
                    {
                        System.Threading.Monitor.Exit(countingLock_);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// All normal frames plus the intermediates up to the last normal frame, whether stored or
        /// not.
        /// </summary>
        public long GrandTotalFrames
        {
            get
            {
                bool numberLock = false;
                long result;
                try
                {
                    System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                    result = framesStored_ + framesNotStored_ + intermediateFramesStored_ + intermediateFramesNotStored_ - postNormalIntermediatesNotStored_ - postNormalIntermediatesStored_;
                }
                finally
                {
                    if(numberLock)
                    {
                        System.Threading.Monitor.Exit(countingLock_);
                    }
                }
                return result;
            }
        }
        #endregion //Counting accessors

        #region Counting routines

        /// <summary>
        /// Returns TotalFramesStored and also hands back framesStored_, both read under one lock,
        /// so the two values come from the same state.
        /// </summary>
        public long GetTotalFramesStored(out long framesStored)
        {
            bool numberLock = false;
            long result;
            try
            {
                System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                framesStored = framesStored_;
                result = framesStored_ + intermediateFramesStored_ - postNormalIntermediatesStored_;
            }
            finally
            {
                if(numberLock)
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }
            return result;
        }

        public long GetTotalFramesStored(out long framesStored, out long intermediateFramesStored)
        {
            bool numberLock = false;
            long result;
            try
            {
                System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                framesStored = framesStored_;
                intermediateFramesStored = intermediateFramesStored_ - postNormalIntermediatesStored_;
                result = framesStored_ + intermediateFramesStored_ - postNormalIntermediatesStored_;
            }
            finally
            {
                if(numberLock)
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns TotalFrames together with the stored part of it, both read under one lock.
        /// </summary>
        public long GetTotalFrames(out long framesStored)
        {
            bool numberLock = false;
            long result;
            try
            {
                System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                framesStored = framesStored_;
                result = framesStored_ + framesNotStored_;
            }
            finally
            {
                if(numberLock)
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }
            return result;
        }

        public long GetTotalFrames(out long framesStored, out long framesNotStored)
        {
            bool numberLock = false;
            long result;
            try
            {
                System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                framesStored = framesStored_;
                framesNotStored = framesNotStored_;
                result = framesStored_ + framesNotStored_;
            }
            finally
            {
                if(numberLock)
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }
            return result;
        }

        /// <summary>
        /// totalFrames counts normal frames only; the result adds the intermediates up to the last
        /// normal frame.
        /// </summary>
        public long GetGrandTotalFrames(out long totalFrames)
        {
            bool numberLock = false;
            long result;
            try
            {
                System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                totalFrames = framesStored_ + framesNotStored_;
                result = framesStored_ + framesNotStored_ + intermediateFramesStored_ + intermediateFramesNotStored_ - postNormalIntermediatesNotStored_ - postNormalIntermediatesStored_;
            }
            finally
            {
                if(numberLock)
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }
            return result;
        }

        public long GetGrandTotalFrames(out long totalFrames, out long framesStored)
        {
            bool numberLock = false;
            long result;
            try
            {
                System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                totalFrames = framesStored_ + framesNotStored_;
                framesStored = framesStored_;
                result = framesStored_ + framesNotStored_ + intermediateFramesStored_ + intermediateFramesNotStored_ - postNormalIntermediatesNotStored_ - postNormalIntermediatesStored_;
            }
            finally
            {
                if(numberLock)
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }
            return result;
        }

        public long GetGrandTotalFrames(out long totalFrames, out long framesStored, out long intermediateFramesStored)
        {
            bool numberLock = false;
            long result;
            try
            {
                System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                totalFrames = framesStored_ + framesNotStored_;
                framesStored = framesStored_;
                intermediateFramesStored = intermediateFramesStored_ - postNormalIntermediatesStored_;
                result = framesStored_ + framesNotStored_ + intermediateFramesStored_ + intermediateFramesNotStored_ - postNormalIntermediatesStored_ - postNormalIntermediatesNotStored_;
            }
            finally
            {
                if(numberLock)
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns every figure from one lock acquisition. The outs satisfy totalFrames =
        /// framesStored + framesNotStored, and the result equals totalFrames +
        /// intermediateFramesStored + intermediateFramesNotStored.
        /// </summary>
        public long GetGrandTotalFrames(out long totalFrames, out long framesStored, out long intermediateFramesStored, out long framesNotStored, out long intermediateFramesNotStored)
        {
            bool numberLock = false;
            long result;
            try
            {
                System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                totalFrames = framesStored_ + framesNotStored_;
                framesStored = framesStored_;
                intermediateFramesStored = intermediateFramesStored_ - postNormalIntermediatesStored_;
                framesNotStored = framesNotStored_;
                intermediateFramesNotStored = intermediateFramesNotStored_ - postNormalIntermediatesNotStored_;
                result = framesStored_ + framesNotStored_ + intermediateFramesStored_ + intermediateFramesNotStored_ - postNormalIntermediatesNotStored_ - postNormalIntermediatesStored_;
            }
            finally
            {
                if(numberLock)
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }
            return result;
        }
        #endregion //Counting routines

        #endregion //Public counting results getters

        #region ProcessCount methods

        /// <summary>
        /// Copies the struct under countingLock_; before the first ProcessCount after construction
        /// or reset it holds zero frames and zero ticks.
        /// </summary>
        public RouteProgressTimeStamp LatestUpdate
        {
            get
            {
                bool numberLock = false;
                RouteProgressTimeStamp result;
                try
                {
                    System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                    result = latestUpdate_;
                }
                finally
                {
                    if(numberLock)
                    {
                        System.Threading.Monitor.Exit(countingLock_);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Counts frames firstFrameIndex through lastFrameIndex of workItem and returns true, or
        /// returns false without counting once Completed is set. Counts are copied out under
        /// countingLock_, advanced in locals, and written back in one locked block, so a getter
        /// sees either the old set or the new one. isStoring is the caller's choice for frames past
        /// the discard and history phases; syncOnNormal decides whether the trailing intermediate
        /// counts are saved.
        /// </summary>
        internal bool ProcessCount(DataWorkItem workItem, bool isStoring, bool syncOnNormal = false, int firstFrameIndex = 0, int? lastFrameIndex = null)
        {
            // Once completed, this progress cannot be modified
            if (Completed)
            {
                return false;
            }

            // Get the existing snap shot
            long framesStored, framesNotStored, iFramesStored, iFramesNotStored, nFramesNotStored, nFramesStored;
            // The n-prefixed locals start from the saved post-normal counts, so a run of
            // intermediates since the last normal frame carries on across calls.
            bool numberLock = false;
            try
            {
                System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                framesStored = framesStored_;
                framesNotStored = framesNotStored_;
                iFramesStored = intermediateFramesStored_;
                iFramesNotStored = intermediateFramesNotStored_;
                nFramesNotStored = postNormalIntermediatesNotStored_;
                nFramesStored = postNormalIntermediatesStored_;
            }
            finally 
            {
                if(numberLock) 
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }

            // Normal frames only; it moves only on a normal frame and is compared against
            // FrameLimit at the end of each iteration.
            long totalFrames = framesStored + framesNotStored;

            // Now go over each frame in the data work item, updating the values in temporary variables
            long dataWorkFirstFrameID = workItem.ID - workItem.Frames + firstFrameIndex;
            // A null lastFrameIndex means the work item's last frame; the index bound is
            // inclusive.
            int lastCheckedFrameIndex = lastFrameIndex.HasValue ? lastFrameIndex.Value : workItem.Frames - 1;
            // The loop also ends once framesStored reaches ExpectedFrames. The frame ID starts one
            // below the first examined frame and is incremented at the top of each iteration.
            // Example: ID 100, Frames 10 and firstFrameIndex 0 give 90 before the loop, 91 for i =
            // 0 and 100 for i = 9, so after the loop the variable holds the ID of the last frame
            // examined.
            for (int i = firstFrameIndex; i <= lastCheckedFrameIndex && framesStored < ExpectedFrames; ++i)
            {
                // Figure out the ID for the current frame
                ++dataWorkFirstFrameID;

                // Calculate the current history recorded as per present
                long numberOfFramesDiscarded = Math.Max(0L, Math.Min(framesNotStored + framesStored - ExpectedDiscards, ExpectedHistory));

                // Are we storing this frame or not, at present?
                bool pStore = isStoring;

                // Evaluate intermediate and discarded frames 
                if (framesStored + framesNotStored < ExpectedDiscards)
                {
                    // Discard phase: while fewer than ExpectedDiscards normal frames were counted
                    // before this one, StoreDiscards overrides isStoring, and intermediates in
                    // this phase follow the same choice.
                    pStore = StoreDiscards;
                }
                else if (numberOfFramesDiscarded < ExpectedHistory)
                {
                    // History phase: the clamped count of frames past the discards is still below
                    // ExpectedHistory. Example: with ExpectedDiscards 2 and ExpectedHistory 3,
                    // counts 0 and 1 are discards, counts 2 to 4 give 0 to 2 here and are not
                    // stored, and from count 5 on, isStoring applies.
                    pStore = false;
                }

                // Check if this is an intermediate
                bool isIntermediate = workItem.IsIntermediateFrame(i);

                // Now may count the frame
                if (pStore)
                {
                    // An intermediate in a storing position counts as stored only with
                    // StoreIntermediateFrames; the running total and the trailing count since the
                    // last normal frame both advance.
                    if (isIntermediate)
                    {
                        if (StoreIntermediateFrames)
                        {
                            ++iFramesStored;
                            ++nFramesStored;
                        }
                        else
                        {
                            ++iFramesNotStored;
                            ++nFramesNotStored;
                        }
                    }
                    else
                    {
                        // A normal frame ends the trailing run of intermediates, so both
                        // post-normal counts restart at zero.
                        ++framesStored;
                        ++totalFrames;
                        nFramesStored = nFramesNotStored = 0L;
                    }
                }
                else
                {
                    // When not storing, intermediates always count as not stored.
                    if (isIntermediate)
                    {
                        ++iFramesNotStored;
                        ++nFramesNotStored;
                    }
                    else
                    {
                        ++framesNotStored;
                        ++totalFrames;
                        nFramesStored = nFramesNotStored = 0L;
                    }
                }

                // Check if this is sufficient to terminate the computation
                // The frame which triggers termination of the computation will be counted, but not necessarily stored
                if (FrameLimit > 0L && totalFrames == FrameLimit)
                {
                    // This marks completion without touching completedSuccessfully_. The equality
                    // test is met because totalFrames grows by one per normal frame. After the
                    // break, the success check below can still fire if framesStored equals
                    // ExpectedFrames.
                    bool completedLock = false;
                    try
                    {
                        System.Threading.Monitor.Enter(completedLock_, ref completedLock);
                        completed_ = true;
                    }
                    finally
                    {
                        if (completedLock)
                        {
                            System.Threading.Monitor.Exit(completedLock_);
                        }
                    }
                    break;
                }
            }

            // Check if we have accumulated enough frames to be able to trigger short-circuiting the pipe
            if (framesStored == ExpectedFrames)
            {
                // Success also records the last frame ID examined. If the loop did not run, for
                // example with ExpectedFrames 0, that ID is one below the frame at
                // firstFrameIndex.
                bool snapshotLock = false;
                try
                {
                    System.Threading.Monitor.Enter(completedLock_, ref snapshotLock);
                    completedSuccessfully_ = true;
                    completed_ = true;
                    completedSuccessfullyID_ = dataWorkFirstFrameID;
                }
                finally
                {
                    if (snapshotLock)
                    {
                        System.Threading.Monitor.Exit(completedLock_);
                    }
                }
            }

            // Store the updated counts and time stamp
            bool watchLock = false;
            try
            {
                // The counts are replaced with the locals as a set; the post-normal counts are
                // saved only with syncOnNormal, otherwise they keep their old values and the
                // public getters go on subtracting those.
                System.Threading.Monitor.Enter(countingLock_, ref watchLock);
                framesStored_ = framesStored;
                framesNotStored_ = framesNotStored;
                intermediateFramesStored_ = iFramesStored;
                intermediateFramesNotStored_ = iFramesNotStored;
                long totalCount = framesStored + framesNotStored + iFramesStored + iFramesNotStored;
                // The time stamp's frame count includes every intermediate, trailing ones too,
                // unlike GrandTotalFrames.
                latestUpdate_ = new RouteProgressTimeStamp(totalCount, timeStampWatch_.ElapsedTicks);
                if (syncOnNormal)
                {
                    postNormalIntermediatesNotStored_ = nFramesNotStored;
                    postNormalIntermediatesStored_ = nFramesStored;
                }

                // Save the results to progress update event args
                progressUpdateArgs_.FramesStored = framesStored_;
                progressUpdateArgs_.FramesNotStored = framesNotStored_;
                // The event args always subtract the local trailing counts, whether or not
                // syncOnNormal saved them.
                progressUpdateArgs_.IntermediateFramesStored = intermediateFramesStored_ - nFramesStored;
                progressUpdateArgs_.IntermediateFramesNotStored = intermediateFramesNotStored_ - nFramesNotStored;
                progressUpdateArgs_.TimeStamp = latestUpdate_;
            }
            finally
            {
                if(watchLock)
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }

            return true;
        }

        /// <summary>
        /// Copies hs first, so a handler removed on another thread after the null check cannot lead
        /// to a null invocation. Handlers run on the caller's thread and receive the values written
        /// by the most recent ProcessCount.
        /// </summary>
        internal void RaiseProgressUpdated()
        {
            var handler = hs;
            if (handler != null)
            {
                handler(this, progressUpdateArgs_);
            }
        }

        #endregion //ProcessCount methods

        #endregion

        #region Completion services

        /// <summary>
        /// Set only when stored normal frames reached ExpectedFrames, by ProcessCount,
        /// ChangeStoringProgress or TransitionToStoring; a FrameLimit stop does not set it.
        /// </summary>
        internal bool CompletedSuccessfully
        {
            get
            {
                bool numberLock = false;
                bool result;
                try
                {
                    System.Threading.Monitor.Enter(completedLock_, ref numberLock);
                    result = completedSuccessfully_;
                }
                finally
                {
                    if(numberLock)
                    {
                        System.Threading.Monitor.Exit(completedLock_);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// The last frame ID that ProcessCount examined when it reached ExpectedFrames; it is 0
        /// after a reset, and the transition paths that also signal success leave it unchanged.
        /// </summary>
        internal long CompletedSuccessfullyID
        {
            get
            {
                bool snapshotLock = false;
                long result;
                try
                {
                    System.Threading.Monitor.Enter(completedLock_, ref snapshotLock);
                    result = completedSuccessfullyID_;
                }
                finally
                {
                    if(snapshotLock)
                    {
                        System.Threading.Monitor.Exit(completedLock_);
                    }
                }
                return result;
            }
        }

        private bool completedSuccessfully_;
        private long completedSuccessfullyID_;

        #endregion //Completion services

        #region ChangeStoringProgress

        /// <summary>
        /// Holds this progress's countingLock_ while inputProgress takes its own locks, so the lock
        /// order is this progress first, then the input. flow.InputFrames must have a value when
        /// totalFramesToStore is positive. Example: totalFramesToStore 5 with InputFrames 4 gives
        /// one normal frame and 4 intermediates to store, framesToNotStoreFixed 3 and
        /// framesToNotStore 1; a totalFramesToStore of zero gives all zeros.
        /// </summary>
        internal void ChangeStoringProgress(long totalFramesToStore, RouteProgress inputProgress, FrameFlow flow, bool isStoring)
        {
            // Calculate the numbers from the above
            long framesNormalToStore = totalFramesToStore > 0L ? 1 : 0;
            long intermediatesToStore = totalFramesToStore - framesNormalToStore;
            long framesToNotStoreFixed = (totalFramesToStore > 0L) ? (flow.InputFrames.Value - 1L) : 0L;
            long framesToNotStore = intermediatesToStore - framesToNotStoreFixed;

            // Take a lock on the counting critical section while updating the counts
            bool numberLock = false;
            SnapShot outputCache;
            try
            {
                System.Threading.Monitor.Enter(countingLock_, ref numberLock);
                // Update the counts using the calculated values
                // Any frames we want to store must be NormalFrames
                framesStored_ += framesNormalToStore;
                // One normal frame moves from not stored to stored; the total of normal frames is
                // unchanged.
                framesNotStored_ -= framesNormalToStore;

                // Reaching ExpectedFrames here signals success without recording a success ID.
                if (framesStored_ == ExpectedFrames)
                {
                    completedSuccessfully_ = true;
                    completed_ = true;
                }

                // Intermediates move the same way only with StoreIntermediateFrames; otherwise the
                // intermediate counts stay as they are.
                if (StoreIntermediateFrames)
                {
                    intermediateFramesStored_ += intermediatesToStore;
                    intermediateFramesNotStored_ -= intermediatesToStore;
                }

                // The snapshot is taken after the moves and leaves out trailing intermediates.
                outputCache = SnapShotCountToLastNormal();
                if (isStoring)
                {
                    inputProgress.TransitionToStoring(framesToNotStore, framesToNotStoreFixed, framesNormalToStore, outputCache, flow);
                }
                else
                {
                    inputProgress.TransitionFromStoring(outputCache, flow);
                }
            }
            finally
            {
                if(numberLock)
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }
        }

        /// <summary>
        /// Re-splits this progress's counts from the snapshot while keeping both sums: stored plus
        /// not-stored normal frames stays TotalFrames, and the amount held in numberLock moves from
        /// stored to not-stored intermediates. TotalFrames and GrandTotalFrames are read while
        /// countingLock_ is held, which relies on reentrancy. flow.InputFrames must have a value.
        /// </summary>
        private void TransitionFromStoring(SnapShot outputCache, FrameFlow flow)
        {
            long numberLock = 0;

            bool numberLock2 = false;
            try
            {
                System.Threading.Monitor.Enter(countingLock_, ref numberLock2);

                // Discarded frames count as stored only when discards are stored
                numberLock = StoreDiscards ? Math.Min(ExpectedDiscards, TotalFrames) : 0L;

                // Stored normal frames become the snapshot's stored count times InputFrames, plus
                // the discards when they are stored. Example: 3, 4, StoreDiscards with
                // ExpectedDiscards 2 and TotalFrames 20 give 3 × 4 + 2 = 14.
                long framesStored = outputCache.framesStored * flow.InputFrames.Value + numberLock;
                long intermediateFrames = intermediateFramesNotStored_;
                long grandTotalFrames = GrandTotalFrames;
                long completedFrameProcessing = outputCache.intermediateFramesStored + outputCache.intermediateFramesNotStored + outputCache.framesStored + outputCache.framesNotStored;
                // First the surplus of currently stored normal frames over the new value, then the
                // grand total less the snapshot total and that surplus, which is the number of
                // intermediates moved from stored to not stored.
                numberLock = framesStored_ - framesStored;
                numberLock = grandTotalFrames - completedFrameProcessing - numberLock;
                long storedItermediateFrames = intermediateFramesStored_ - numberLock;
                long total = TotalFrames;

                framesStored_ = framesStored;
                intermediateFramesStored_ = storedItermediateFrames;
                framesNotStored_ = total - framesStored;
                intermediateFramesNotStored_ = intermediateFrames + numberLock;
            }
            finally
            {
                if(numberLock2)
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }
        }

        /// <summary>
        /// The opposite re-split: stored normal frames are recomputed from how many must stay not
        /// stored, and intermediates move from not stored to stored by the variable count plus
        /// completedProcessingFrames, so the normal sum and the intermediate sum are both kept.
        /// </summary>
        private void TransitionToStoring(long variableIntermediateFramesToStore, long fixedIntermediateFramesToStore, long frameToStore, SnapShot outputCache, FrameFlow flow)
        {
            long numberLock = 0;
            bool numberLock2 = false;
            try
            {
                System.Threading.Monitor.Enter(countingLock_, ref numberLock2);
                // Discarded frames stay not stored unless discards are stored
                numberLock = StoreDiscards ? 0L : Math.Min(ExpectedDiscards, TotalFrames);

                // Also, we must keep at least as many frames as the history pulser values were
                long historyToKeep = Math.Max(0L, Math.Min(TotalFrames - ExpectedDiscards, ExpectedHistory));

                // Frames that stay not stored: the snapshot's not-stored count times InputFrames,
                // plus the discards when they are not stored, plus the history. Example: 2, 4,
                // ExpectedDiscards 2 without StoreDiscards, ExpectedHistory 3 and TotalFrames 20
                // give 8 + 2 + 3 = 13, so framesStored_ becomes 7.
                long stillNotStore = outputCache.framesNotStored * flow.InputFrames.Value + numberLock + historyToKeep;
                long intermediatesMarkedToStore = intermediateFramesStored_ + variableIntermediateFramesToStore;
                // framesToStore is the not-stored normal count less stillNotStore, the fixed count
                // and the normal frame; completedProcessingFrames is the grand total less the
                // snapshot total and framesToStore, and it is added to the intermediates moved to
                // stored.
                long framesToStore = framesNotStored_ - stillNotStore - fixedIntermediateFramesToStore - frameToStore;
                long totalFramesInFlowAfterCompletedFrame = GrandTotalFrames;
                long totalComputedProductInFlowBeforeCompletedFrames = outputCache.intermediateFramesStored + outputCache.intermediateFramesNotStored + outputCache.framesStored + outputCache.framesNotStored;
                long completedProcessingFrames = totalFramesInFlowAfterCompletedFrame - totalComputedProductInFlowBeforeCompletedFrames - framesToStore;
                long completedNormalFrames = intermediateFramesNotStored_ - variableIntermediateFramesToStore - completedProcessingFrames;

                long totalFrames = TotalFrames;

                framesNotStored_ = stillNotStore;
                intermediateFramesNotStored_ = completedNormalFrames;
                framesStored_ = totalFrames - stillNotStore;
                intermediateFramesStored_ = intermediatesMarkedToStore + completedProcessingFrames;

                // Check for more data than expected frames
                if(framesStored_ > ExpectedFrames)
                {
                    // The excess over ExpectedFrames goes back to not stored, so TotalFrames is
                    // unchanged. Continuing the example with ExpectedFrames 5, stored becomes 5
                    // and not stored 15, which then completes successfully below.
                    framesNotStored_ += framesStored_ - ExpectedFrames;
                    framesStored_ = ExpectedFrames;
                }
                
                // Success is signalled under this progress's completedLock_, nested inside its
                // countingLock_, and no success ID is recorded.
                if(framesStored_ == ExpectedFrames)
                {
                    bool snapshotLock = false;
                    try
                    {
                        System.Threading.Monitor.Enter(completedLock_, ref snapshotLock);
                        completedSuccessfully_ = true;
                        completed_ = true;
                    }
                    finally
                    {
                        if(snapshotLock)
                        {
                            System.Threading.Monitor.Exit(completedLock_);
                        }
                    }
                }
            }
            finally
            {
                if(numberLock2)
                {
                    System.Threading.Monitor.Exit(countingLock_);
                }
            }
        }

        #endregion //ChangeStoringProgress
    }
}
