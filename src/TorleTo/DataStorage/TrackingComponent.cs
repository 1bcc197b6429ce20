namespace TorleTo.DataStorage
{
    /// <summary>
    /// One gate or modulation value carried in each frame's trailer. Offset is the value's byte
    /// position counted back from the end of the frame stride (negative).
    /// </summary>
    public class TrackingComponent
    {
        public TrackingComponent(string tag, int bitDepth, bool enabled, int offset, string type)
        {
            Tag = tag;
            BitDepth = bitDepth;
            Enabled = enabled;
            Offset = offset;
            Type = type;
        }

        public string Tag { get; }
        internal int BitDepth { get; }
        internal bool Enabled { get; }
        internal int Offset { get; }
        internal string Type { get; }
    }
}
