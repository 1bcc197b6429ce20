using System;

namespace TorleTo.SensingDevices
{
    /// <summary>
    /// A readout region: origin and size in sensor pixels, and the binning along each axis. The
    /// region gives <c>Width / XBinning</c> by <c>Height / YBinning</c> data pixels.
    /// </summary>
    public class RegionOfInterest : IEquatable<RegionOfInterest>
    {
        public RegionOfInterest(int x, int width, int xBinning, int y, int height, int yBinning)
        {
            X = x;
            Width = width;
            XBinning = xBinning;
            Y = y;
            Height = height;
            YBinning = yBinning;
        }

        public int X { get; }
        public int Width { get; }
        public int XBinning { get; }
        public int Y { get; }
        public int Height { get; }
        public int YBinning { get; }

        /// <summary>
        /// True when the region lies wholly inside an area of the given size.
        /// </summary>
        public bool IsInBounds(int width, int height)
        {
            return X >= 0 && Y >= 0 && X + Width <= width && Y + Height <= height;
        }

        /// <summary>
        /// True when the two regions share at least one sensor pixel.
        /// </summary>
        public bool Overlaps(RegionOfInterest other)
        {
            return X < other.X + other.Width && other.X < X + Width &&
                   Y < other.Y + other.Height && other.Y < Y + Height;
        }

        public bool Equals(RegionOfInterest other)
        {
            if (ReferenceEquals(other, null))
                return false;
            return X == other.X && Width == other.Width && XBinning == other.XBinning &&
                   Y == other.Y && Height == other.Height && YBinning == other.YBinning;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RegionOfInterest);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(X, Width, XBinning, Y, Height, YBinning);
        }

        public override string ToString()
        {
            return string.Format("({0},{1}) {2}x{3} bin {4}x{5}", X, Y, Width, Height, XBinning, YBinning);
        }
    }
}
