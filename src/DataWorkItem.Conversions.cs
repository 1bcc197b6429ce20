using System;
using System.Buffers.Binary;
using TorleTo.DataStorage;
using PixelFormat = TorleTo.DataStorage.PixelDataFormat;

namespace TorleTo.DataProcessing
{
   public sealed partial class DataWorkItem
   {
      /// <summary>
      /// Creates a new instance of a data work item with a buffer of its own, never taken from
      /// the recycling bin, for an item kept for the whole life of a route.
      /// </summary>
      /// 
      /// <param name="routeFormat">The route format of the data within the new instance.</param>
      /// <param name="id">The ID of the new instance.</param>
      /// <param name="frames">The number of frames in the new instance's data.</param>
      /// <param name="allFramesAreIntermediate">Indicates whether all frames are intermediate.</param>
      /// <param name="allocationFrameFormat">
      /// The frame format used to calculate how much data to allocate for the new instance.
      /// </param>
      public static DataWorkItem CreateFixed(RouteDataFormat routeFormat, long id, int frames, bool allFramesAreIntermediate, FrameDataFormat allocationFrameFormat)
      {
         var size = frames * routeFormat.FrameFormat.Stride;
         var allocationSize = allocationFrameFormat == null ? size : frames * allocationFrameFormat.Stride;
         return new DataWorkItem(id, routeFormat, frames, allFramesAreIntermediate, null, size, allocationSize);
      }

      private static void PromoteUnsigned16ToUnsigned32(byte[] input, FrameDataFormat inputFrameFormat, byte[] output, FrameDataFormat outputFrameFormat, int frames)
      {
         ConvertPixels(input, inputFrameFormat, output, outputFrameFormat, frames);
      }

      private static void PromoteUnsigned16ToFloating32(byte[] input, FrameDataFormat inputFrameFormat, byte[] output, FrameDataFormat outputFrameFormat, int frames)
      {
         ConvertPixels(input, inputFrameFormat, output, outputFrameFormat, frames);
      }

      private static void PromoteUnsigned32ToFloating32(byte[] input, FrameDataFormat inputFrameFormat, byte[] output, FrameDataFormat outputFrameFormat, int frames)
      {
         ConvertPixels(input, inputFrameFormat, output, outputFrameFormat, frames);
      }

      private static void DemoteUnsigned32ToUnsigned16(byte[] input, FrameDataFormat inputFrameFormat, byte[] output, FrameDataFormat outputFrameFormat, int frames)
      {
         ConvertPixels(input, inputFrameFormat, output, outputFrameFormat, frames);
      }

      private static void DemoteFloating32ToUnsigned16(byte[] input, FrameDataFormat inputFrameFormat, byte[] output, FrameDataFormat outputFrameFormat, int frames)
      {
         ConvertPixels(input, inputFrameFormat, output, outputFrameFormat, frames);
      }

      private static void DemoteFloating32ToUnsigned32(byte[] input, FrameDataFormat inputFrameFormat, byte[] output, FrameDataFormat outputFrameFormat, int frames)
      {
         ConvertPixels(input, inputFrameFormat, output, outputFrameFormat, frames);
      }

      /// <summary>
      /// Converts every pixel of every region of every frame and copies each frame's metadata
      /// trailer (the bytes between the frame's Size and Stride).
      /// </summary>
      /// 
      /// <remarks>
      /// <paramref name="output"/> may be <paramref name="input"/> itself. A promotion then walks
      /// from the last byte to the first, and a demotion from the first to the last, so that no
      /// pixel is overwritten before it has been read.
      /// </remarks>
      private static void ConvertPixels(byte[] input, FrameDataFormat inputFrameFormat, byte[] output, FrameDataFormat outputFrameFormat, int frames)
      {
         var inputPixelFormat = inputFrameFormat.PixelFormat;
         var outputPixelFormat = outputFrameFormat.PixelFormat;
         var inputPixelSize = PixelDataFormatInfo.Get(inputPixelFormat).Size;
         var outputPixelSize = PixelDataFormatInfo.Get(outputPixelFormat).Size;
         var backwards = outputPixelSize > inputPixelSize;

         var inputRegions = inputFrameFormat.RegionFormats;
         var outputRegions = outputFrameFormat.RegionFormats;
         var trailer = Math.Min(inputFrameFormat.Stride - inputFrameFormat.Size, outputFrameFormat.Stride - outputFrameFormat.Size);

         // region offsets within a frame, for walking the regions in either direction
         var inputRegionOffsets = new int[inputRegions.Count];
         var outputRegionOffsets = new int[inputRegions.Count];
         for (int t = 1; t < inputRegions.Count; t++)
         {
            inputRegionOffsets[t] = inputRegionOffsets[t - 1] + inputRegions[t - 1].Stride;
            outputRegionOffsets[t] = outputRegionOffsets[t - 1] + outputRegions[t - 1].Stride;
         }

         for (int u = 0; u < frames; u++)
         {
            var frame = backwards ? frames - 1 - u : u;
            var inputFrameOffset = frame * inputFrameFormat.Stride;
            var outputFrameOffset = frame * outputFrameFormat.Stride;

            // the trailer is last in a frame: copied first when walking backwards
            if (backwards && trailer > 0)
            {
               Array.Copy(input, inputFrameOffset + inputFrameFormat.Size, output, outputFrameOffset + outputFrameFormat.Size, trailer);
            }

            for (int s = 0; s < inputRegions.Count; s++)
            {
               var region = backwards ? inputRegions.Count - 1 - s : s;
               var pixels = inputRegions[region].Width * inputRegions[region].Height;
               var inputOffset = inputFrameOffset + inputRegionOffsets[region];
               var outputOffset = outputFrameOffset + outputRegionOffsets[region];

               for (int p = 0; p < pixels; p++)
               {
                  var pixel = backwards ? pixels - 1 - p : p;
                  WritePixel(output, outputOffset + pixel * outputPixelSize, outputPixelFormat,
                     ReadPixel(input, inputOffset + pixel * inputPixelSize, inputPixelFormat));
               }
            }

            if (!backwards && trailer > 0)
            {
               Array.Copy(input, inputFrameOffset + inputFrameFormat.Size, output, outputFrameOffset + outputFrameFormat.Size, trailer);
            }
         }
      }

      /// <summary>
      /// Reads the pixel at a byte offset of the data.
      /// </summary>
      internal static double ReadPixel(byte[] data, int offset, PixelFormat pixelFormat)
      {
         var span = new ReadOnlySpan<byte>(data, offset, data.Length - offset);
         switch (pixelFormat)
         {
            case PixelFormat.Unsigned16:
               return BinaryPrimitives.ReadUInt16LittleEndian(span);
            case PixelFormat.Unsigned32:
               return BinaryPrimitives.ReadUInt32LittleEndian(span);
            case PixelFormat.Float32:
               return BinaryPrimitives.ReadSingleLittleEndian(span);
            default:
               throw new NotSupportedException("unsupported input pixel data format.");
         }
      }

      /// <summary>
      /// Writes a value as the pixel at a byte offset of the data; integer formats round to the
      /// nearest value and saturate at their range (NaN gives 0).
      /// </summary>
      internal static void WritePixel(byte[] data, int offset, PixelFormat pixelFormat, double value)
      {
         var span = new Span<byte>(data, offset, data.Length - offset);
         switch (pixelFormat)
         {
            case PixelFormat.Unsigned16:
               BinaryPrimitives.WriteUInt16LittleEndian(span, (ushort)Saturate(value, ushort.MaxValue));
               break;
            case PixelFormat.Unsigned32:
               BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)Saturate(value, uint.MaxValue));
               break;
            case PixelFormat.Float32:
               BinaryPrimitives.WriteSingleLittleEndian(span, (float)value);
               break;
            default:
               throw new NotSupportedException("unsupported output pixel format.");
         }
      }

      private static double Saturate(double value, double maximum)
      {
         return double.IsNaN(value) ? 0 : Math.Min(Math.Max(Math.Round(value, MidpointRounding.AwayFromZero), 0), maximum);
      }
   }
}
