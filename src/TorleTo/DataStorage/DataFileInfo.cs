using System.IO;
using System.Linq;
using TorleTo.SensingDevices;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// Format of a frame file as the data-process model sees it: the frame format of its frames
    /// (trailer included), the sensor format when every region lies on the active area, and the
    /// frame count.
    /// </summary>
    public class DataFileInfo
    {
        private DataFileInfo(SpeReader reader)
        {
            FrameSetInfo frameSet = reader.FrameSets[0];
            RegionOfInterestCollection regions = frameSet.RegionsOfInterest;
            FrameFormat = new FrameDataFormat(frameSet.PixelFormat, regions, frameSet.Stride, reader.GetMetadataBlockFormat(frameSet));
            Frames = frameSet.Count;

            CCDInfo sensor = reader.SensorInformations.FirstOrDefault();
            if (sensor != null)
            {
                bool transposed = (sensor.Orientation & ImageOrientation.TransposeFlag) != 0;
                int width = transposed ? sensor.Height : sensor.Width;
                int height = transposed ? sensor.Width : sensor.Height;
                if (regions.All(r => r.IsInBounds(width, height)))
                    SensorFormat = new SensorDataFormat(sensor.Width, sensor.Height, sensor.Orientation, regions);
            }
        }

        /// <summary>
        /// Same as TryCreate.
        /// </summary>
        public static DataFileInfoError TryGet(string fullPath, out DataFileInfo info)
        {
            return TryCreate(fullPath, out info);
        }

        /// <summary>
        /// Reads the file's format; FileNotFound when there is no file, InvalidFile when it cannot
        /// be read or is not a frame file.
        /// </summary>
        public static DataFileInfoError TryCreate(string fullPath, out DataFileInfo info)
        {
            info = null;
            if (!File.Exists(fullPath))
                return DataFileInfoError.FileNotFound;
            try
            {
                var reader = new SpeReader(fullPath);
                info = new DataFileInfo(reader);
                reader.Close();
            }
            catch (InvalidDataException)
            {
                return DataFileInfoError.InvalidFile;
            }
            catch (IOException)
            {
                return DataFileInfoError.InvalidFile;
            }
            catch (System.UnauthorizedAccessException)
            {
                return DataFileInfoError.InvalidFile;
            }
            return DataFileInfoError.None;
        }

        public FrameDataFormat FrameFormat { get; }
        /// <summary>Null when the file names no sensor or a region lies off its active area.</summary>
        public SensorDataFormat SensorFormat { get; }
        public long Frames { get; }
    }
}
