namespace TorleTo.DataProcessing
{
    /// <summary>
    /// One defective pixel of a cluster, in column (X) and row (Y).
    /// </summary>
    public sealed class Pixel
    {
        public Pixel(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; private set; }

        public int Y { get; private set; }
    }
}
