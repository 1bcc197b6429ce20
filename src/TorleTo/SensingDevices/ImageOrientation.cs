using System;

namespace TorleTo.SensingDevices
{
    /// <summary>
    /// How an image lies relative to the sensor: flipped horizontally (1) and/or vertically (2),
    /// then turned a quarter clockwise (4). The callers' several spellings of each of the eight
    /// combinations are members with equal values; the readout names that swap the axes (YUp,
    /// XLeft_YUp, YUp_XLeft, XLeft_YDown) take turned values. <see cref="Unknown"/> and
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
        /// A quarter turn clockwise: pixel (x, y) of a w x h image goes to (h-1-y, x).
        /// </summary>
        Transposed = 4,
        TransposeFlag = Transposed,
        DiagonalFlip = Transposed,
        Rotate = Transposed,
        Rotate90 = Transposed,
        Right = Transposed,
        XLeft_YUp = Transposed,

        /// <summary>
        /// A horizontal flip, then a quarter turn clockwise: (x, y) goes to (h-1-y, w-1-x).
        /// </summary>
        RotateFlipH = Transposed | FlipH,
        HorizontalFlipRotate90 = RotateFlipH,
        XLeft_YDown = RotateFlipH,

        /// <summary>
        /// A vertical flip, then a quarter turn clockwise: the transpose, (x, y) goes to (y, x).
        /// </summary>
        RotateFlipV = Transposed | FlipV,
        VerticalFlipRotate90 = RotateFlipV,
        YUp = RotateFlipV,

        /// <summary>
        /// A half turn, then a quarter turn clockwise: a quarter turn counter-clockwise,
        /// (x, y) goes to (y, w-1-x).
        /// </summary>
        RotateFlipHV = Transposed | FlipHV,
        Rotate270 = RotateFlipHV,
        Left = RotateFlipHV,
        YUp_XLeft = RotateFlipHV,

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
