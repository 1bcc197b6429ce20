using System;

namespace TorleTo.SensingDevices
{
    /// <summary>
    /// How an image lies relative to the sensor: a transpose (4, swapping the axes), then a
    /// horizontal flip (1) and a vertical flip (2) of the result, so that a quarter turn clockwise
    /// is <see cref="RotateFlipH"/>. The callers use several spellings of each of the eight
    /// combinations; they are members with equal values (a compound name lists its steps in the
    /// order they are applied). <see cref="Unknown"/> and <see cref="Unprocessed"/> lie outside 0..7.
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

        Transposed = 4,
        TransposeFlag = Transposed,
        DiagonalFlip = Transposed,
        Rotate = Transposed,
        VerticalFlipRotate90 = Transposed,
        YUp = Transposed,

        /// <summary>
        /// A quarter turn clockwise.
        /// </summary>
        RotateFlipH = Transposed | FlipH,
        Rotate90 = RotateFlipH,
        Right = RotateFlipH,
        XLeft_YUp = RotateFlipH,

        /// <summary>
        /// A quarter turn counterclockwise.
        /// </summary>
        RotateFlipV = Transposed | FlipV,
        Rotate270 = RotateFlipV,
        Left = RotateFlipV,
        YUp_XLeft = RotateFlipV,

        RotateFlipHV = Transposed | FlipHV,
        HorizontalFlipRotate90 = RotateFlipHV,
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
