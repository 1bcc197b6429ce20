using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorleTo.SensingDevices;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// What a frame file (.spe) holds, read from its footer; or, for a .csv defect map, its lines
    /// (BlemishData) and the active area its "ActiveArea,width,height" line names, in normal
    /// orientation with one region covering it.
    /// </summary>
    public class FileInfo
    {
        private readonly List<DataReader> readers_ = new List<DataReader>();

        public FileInfo(string fileName)
        {
            FullName = Path.GetFullPath(fileName);
            if (string.Equals(Path.GetExtension(fileName), ".csv", StringComparison.OrdinalIgnoreCase))
            {
                ReadDefectMap(fileName);
                return;
            }

            var reader = new SpeReader(fileName);
            FrameSetInfo frameSet = reader.FrameSets[0];
            Frames = frameSet.Count;
            DataType = frameSet.PixelFormat;
            FrameStride = frameSet.Stride;
            RegionOfInterests = frameSet.RegionsOfInterest;
            CCDInfo sensor = reader.SensorInformations.FirstOrDefault();
            if (sensor != null)
            {
                ActiveAreaWidth = sensor.Width;
                ActiveAreaHeight = sensor.Height;
                Orientation = sensor.Orientation;
            }
            reader.Close();
        }

        /// <summary>
        /// True when the file names an active area of some width and height.
        /// </summary>
        public static bool IsActiveAreaValid(FileInfo info)
        {
            return info.ActiveAreaWidth > 0 && info.ActiveAreaHeight > 0;
        }

        public string FullName { get; }
        public long Frames { get; }
        public RegionOfInterestCollection RegionOfInterests { get; private set; }
        public ImageOrientation Orientation { get; }
        public PixelDataFormat DataType { get; }
        public int ActiveAreaWidth { get; private set; }
        public int ActiveAreaHeight { get; private set; }
        /// <summary>Bytes per frame, trailer included.</summary>
        public int FrameStride { get; }
        /// <summary>The lines of a .csv defect map; null for a frame file.</summary>
        public List<string> BlemishData { get; private set; }

        /// <summary>
        /// Opens the frame file for reading; Close releases every reader opened here.
        /// </summary>
        public DataReader OpenRead(string fileName)
        {
            var reader = new SpeReader(fileName);
            readers_.Add(reader);
            return reader;
        }

        public void Close()
        {
            foreach (DataReader reader in readers_)
                reader.TearDownDataWorkSpace();
            readers_.Clear();
        }

        private void ReadDefectMap(string fileName)
        {
            BlemishData = new List<string>(File.ReadAllLines(fileName));
            string[] area = BlemishData.Select(line => line.Split(',')).FirstOrDefault(fields => fields[0].Trim().Equals("ActiveArea", StringComparison.OrdinalIgnoreCase));
            int width, height;
            if (area != null && area.Length >= 3 && int.TryParse(area[1], out width) && int.TryParse(area[2], out height))
            {
                ActiveAreaWidth = width;
                ActiveAreaHeight = height;
            }
            RegionOfInterests = new RegionOfInterestCollection(new[] { new RegionOfInterest(0, ActiveAreaWidth, 1, 0, ActiveAreaHeight, 1) });
        }
    }
}
