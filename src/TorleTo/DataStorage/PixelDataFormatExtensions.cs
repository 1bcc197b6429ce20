namespace TorleTo.DataStorage
{
    public static class PixelDataFormatExtensions
    {
        /// <summary>
        /// The same as <see cref="PixelDataFormatInfo.Get"/>, called on the format.
        /// </summary>
        public static PixelDataFormatInfo Get(this PixelDataFormat format)
        {
            return PixelDataFormatInfo.Get(format);
        }
    }
}
