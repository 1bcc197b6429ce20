namespace TorleTo.DataProcessing
{
    /// <summary>
    /// A rectangle of data pixels to keep from one region of a frame.
    /// </summary>
    public sealed class CroppingArea
    {
        public CroppingArea(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }
    }
}
