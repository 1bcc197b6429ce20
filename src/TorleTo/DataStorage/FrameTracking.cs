namespace TorleTo.DataStorage
{
    /// <summary>
    /// Whether each frame's trailer carries a frame-tracking number, and its width in bits.
    /// </summary>
    public class FrameTracking
    {
        public FrameTracking(bool enabled, int bitDepth)
        {
            Enabled = enabled;
            BitDepth = bitDepth;
        }

        public bool Enabled { get; set; }
        public int BitDepth { get; set; }
    }
}
