using System;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Carries a sequence-mode flag and a maximum step count for an event, both set once by the
    /// constructor and read-only afterwards.
    /// </summary>
    public class BobHackEventArgs : EventArgs
    {
        public bool IsSequenceMode { get; private set; }
        public long MaxSequenceSteps { get; private set; }
        public BobHackEventArgs(bool isSequenceMode, long maxSequenceSteps)
        {
            IsSequenceMode = isSequenceMode;
            MaxSequenceSteps = maxSequenceSteps;
        }
    }
}
