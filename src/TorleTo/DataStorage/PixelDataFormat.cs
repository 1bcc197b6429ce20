namespace TorleTo.DataStorage
{
    /// <summary>
    /// Pixel type of frame data: 16-bit unsigned, 32-bit unsigned or 32-bit float, little-endian.
    /// The callers use several spellings of each type; they are members with equal values.
    /// <c>Byte</c> is read as a 16-bit and <c>UShort</c> as a 32-bit pixel
    /// (PointWiseBinaryProcess reads them with ToUInt16 and ToUInt32), and <c>Monochrome</c>,
    /// the initial setting, is the camera's 16-bit format.
    /// </summary>
    public enum PixelDataFormat
    {
        Unsigned16 = 1,
        UInt16 = Unsigned16,
        UnsignedInt16 = Unsigned16,
        Int16 = Unsigned16,
        OneTwoByte = Unsigned16,
        Byte = Unsigned16,
        Monochrome = Unsigned16,

        Unsigned32 = 2,
        UInt32 = Unsigned32,
        UnsignedInt32 = Unsigned32,
        Int32 = Unsigned32,
        ThreeFourByte = Unsigned32,
        UShort = Unsigned32,

        Float32 = 3,
        Float = Float32,
        FloatingPointSingle = Float32,
    }
}
