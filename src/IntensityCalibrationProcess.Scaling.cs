using System;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    internal partial class IntensityCalibrationProcess
    {
        /// <summary>
        /// Scans one region of a target frame and of the reference, both in the output pixel
        /// format: targetIntensity is the largest target pixel, and normalizeFactor the largest
        /// pixel of the calibrated region (target times reference).
        /// </summary>
        /// <param name="length">The number of pixels in the region; the offsets are in bytes.</param>
        private void DetermineScalingFactors(byte[] target, int targetOffset, byte[] reference, int referenceOffset, int length, out float targetIntensity, out float normalizeFactor)
        {
            var pixelFormat = OutputFormat.FrameFormat.PixelFormat;
            var pixelSize = PixelDataFormatInfo.Get(pixelFormat).Size;

            targetIntensity = float.MinValue;
            normalizeFactor = float.MinValue;
            for (int i = 0; i < length; i++)
            {
                var value = DataWorkItem.ReadPixel(target, targetOffset + i * pixelSize, pixelFormat);
                var calibrated = value * DataWorkItem.ReadPixel(reference, referenceOffset + i * pixelSize, pixelFormat);
                targetIntensity = Math.Max(targetIntensity, (float)value);
                normalizeFactor = Math.Max(normalizeFactor, (float)calibrated);
            }
        }

        /// <summary>
        /// Replaces one region of a target frame by the calibrated region (target times
        /// reference) scaled by targetIntensity / normalizeFactor, so that a pixel equal to
        /// normalizeFactor becomes targetIntensity. A zero normalizeFactor gives zeros.
        /// </summary>
        /// <param name="length">The number of pixels in the region; the offsets are in bytes.</param>
        private void RescaleData(byte[] target, int targetOffset, byte[] reference, int referenceOffset, int length, float targetIntensity, float normalizeFactor)
        {
            var pixelFormat = OutputFormat.FrameFormat.PixelFormat;
            var pixelSize = PixelDataFormatInfo.Get(pixelFormat).Size;
            var scale = normalizeFactor != 0 ? (double)targetIntensity / normalizeFactor : 0;

            for (int i = 0; i < length; i++)
            {
                var offset = targetOffset + i * pixelSize;
                var calibrated = DataWorkItem.ReadPixel(target, offset, pixelFormat) * DataWorkItem.ReadPixel(reference, referenceOffset + i * pixelSize, pixelFormat);
                DataWorkItem.WritePixel(target, offset, pixelFormat, calibrated * scale);
            }
        }
    }
}
