using System;

namespace TorleTo.SensingDevices
{
    /// <summary>
    /// How an image lies relative to the sensor: a horizontal flip (1), a vertical flip (2) and a
    /// quarter turn clockwise (4), the flips applied first (as PostProcessOrientation, which the
    /// code casts to and from this type). The callers use several spellings of each of the eight
    /// combinations; they are members with equal values. <see cref="Unknown"/> and
    /// <see cref="Unprocessed"/> lie outside 0..7.
    /// </summary>
    [Flags]
    public enum ImageOrientation
    {
        Normal = 0,
        None = Normal,
        Original = Normal,
        Up = Normal,

        InvertedX = 1,
        FlipH = InvertedX,
        HorizontalFlip = InvertedX,
        XLeft = InvertedX,

        InvertedY = 2,
        FlipV = InvertedY,
        VerticalFlip = InvertedY,
        MirrorVertically = InvertedY,
        YDown = InvertedY,

        FlipHV = InvertedX | InvertedY,
        Rotate180 = FlipHV,
        Down = FlipHV,
        YDown_XLeft = FlipHV,

        /// <summary>
        /// The quarter turn; it swaps width and height.
        /// </summary>
        Transposed = 4,
        TransposeFlag = Transposed,
        DiagonalFlip = Transposed,
        Rotate = Transposed,
        Rotate90 = Transposed,
        Right = Transposed,
        YUp = Transposed,

        RotateFlipH = Rotate | FlipH,
        HorizontalFlipRotate90 = RotateFlipH,
        XLeft_YUp = RotateFlipH,

        RotateFlipV = Rotate | FlipV,
        VerticalFlipRotate90 = RotateFlipV,
        YUp_XLeft = RotateFlipV,

        RotateFlipHV = Rotate | FlipHV,
        Rotate270 = RotateFlipHV,
        Left = RotateFlipHV,
        XLeft_YDown = RotateFlipHV,

        /// <summary>
        /// The orientation is not known.
        /// </summary>
        Unknown = 0x100,

        /// <summary>
        /// No orientation has been applied.
        /// </summary>
        Unprocessed = 0x200,
    }
}
