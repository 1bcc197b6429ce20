using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using Xunit;
using FileInfo = TorleTo.DataStorage.FileInfo;

namespace TorleTo.DataProcessing.Tests
{
    /// <summary>
    /// The post-process tests' files, in a temporary folder deleted on Dispose: makes 16-bit frame
    /// files on an 8x6 sensor through the library's SpeWriter, runs a post-process to its end and
    /// reads frame files back (pixels, regions, footer).
    /// </summary>
    internal sealed class FrameFileMaker : IDisposable
    {
        public const int Width = 8, Height = 6;

        /// <summary>Two regions on the sensor: 8x2 at (0,0) and 4x3 at (1,3).</summary>
        public static readonly RegionOfInterest[] TwoRegions =
        {
            new RegionOfInterest(0, 8, 1, 0, 2, 1),
            new RegionOfInterest(1, 4, 1, 3, 3, 1),
        };

        /// <summary>One region over the whole sensor.</summary>
        public static readonly RegionOfInterest[] FullSensor = { new RegionOfInterest(0, Width, 1, 0, Height, 1) };

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "PostProcess-" + Guid.NewGuid().ToString("N"));

        public FrameFileMaker()
        {
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Writes <paramref name="frames"/> frames of the regions on the 8x6 sensor into the folder
        /// and returns the path (see <see cref="Write"/>).
        /// </summary>
        public string Make(string name, RegionOfInterest[] regions, int frames, Func<int, int, int> value, bool tracking = false)
        {
            string path = Path.Combine(Folder, name);
            Write(path, Width, Height, regions, frames, value, tracking);
            return path;
        }

        /// <summary>
        /// Writes <paramref name="frames"/> frames of the regions on a sensor of the given size;
        /// <paramref name="value"/>(frame, pixel) gives each pixel, counted region after region.
        /// With <paramref name="tracking"/>, each frame carries its 64-bit frame-tracking number
        /// (frame + 1) in its trailer.
        /// </summary>
        public static void Write(string path, int sensorWidth, int sensorHeight, RegionOfInterest[] regions, int frames,
            Func<int, int, int> value, bool tracking = false)
        {
            int pixels = regions.Sum(r => (r.Width / r.XBinning) * (r.Height / r.YBinning));
            int size = pixels * sizeof(ushort);
            int stride = size + (tracking ? sizeof(long) : 0);
            var info = new FrameInfo
            {
                RegionsOfInterest = new RegionOfInterestCollection(regions),
                Size = size,
                Stride = stride,
                ReadoutStride = stride,
                Count = frames,
                PixelFormat = PixelDataFormat.UInt16,
            };
            info.CCDInformation.Width = sensorWidth;
            info.CCDInformation.Height = sensorHeight;
            info.Tracking.Enabled = tracking;
            info.Tracking.BitDepth = 64;

            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            var fileStruct = new DataFileStruct(FileType.Created, Path.GetDirectoryName(path), path, Path.GetFileName(path),
                PixelDataFormat.UInt16, false, null, null);
            var writer = new SpeWriter(stream, info, fileStruct, 3.0f, null);
            writer.PrepareDataWorkSpace();
            var data = new byte[stride];
            for (int frame = 0; frame < frames; frame++)
            {
                for (int pixel = 0; pixel < pixels; pixel++)
                    BitConverter.TryWriteBytes(data.AsSpan(pixel * sizeof(ushort)), (ushort)value(frame, pixel));
                if (tracking)
                    BitConverter.TryWriteBytes(data.AsSpan(size), (long)(frame + 1));
                writer.Write(data, 0, stride, 1);
            }
            writer.TearDownDataWorkSpace();
        }

        /// <summary>
        /// Writes defects.csv, a defect map of the 8x6 sensor with the given cluster, column, row and
        /// pixel lines, into the folder and returns its path.
        /// </summary>
        public static string DefectMap(string folder, string[] clusters, string[] columns, string[] rows, string[] pixels)
        {
            string path = Path.Combine(folder, "defects.csv");
            File.WriteAllLines(path, new[] { "Version,2,1", "ActiveArea,8,6", "Cluster Defects", "ID,Type,Column,Row,Length" }
                .Concat(clusters).Concat(new[] { "Column Defects", "Column,Row,Length" }).Concat(columns)
                .Concat(new[] { "Row Defects", "Column,Row,Length" }).Concat(rows)
                .Concat(new[] { "Pixel Defects", "Column,Row" }).Concat(pixels));
            return path;
        }

        /// <summary>
        /// Runs DoIt from <paramref name="input"/> into a new output file, waits for
        /// PostProcessCompletedEvent, checks that the run finished and reported progress, and
        /// returns the output's frames, its regions and its last history entry.
        /// </summary>
        public double[][] RunToEnd(PostProcessBase postProcess, string input, out RegionOfInterest[] regions, out XElement history)
        {
            string output = Path.Combine(Folder, postProcess.Name + "-out.spe");
            if (postProcess.InputFileToRead != input)
                postProcess.InputFileToRead = input;
            postProcess.OutputFileToWrite = output;
            var done = new ManualResetEventSlim();
            AsyncCompletedEventArgs completion = null;
            int progress = 0;
            postProcess.ProgressChanged += (s, e) => progress = Math.Max(progress, e.ProgressPercentage);
            postProcess.PostProcessCompletedEvent += (s, e) => { completion = e; done.Set(); };

            Assert.True(postProcess.DoIt());
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            Assert.Null(completion.Error);
            Assert.False(completion.Cancelled);
            Assert.Equal(PostProcessingState.CompletedPostProcess, postProcess.PostProcessState);
            Assert.True(progress > 0);
            history = History(output);
            return Read(output, out regions);
        }

        /// <summary>
        /// Reads every frame's pixels (regions one after another, trailer left out) as doubles,
        /// with the file's regions.
        /// </summary>
        public static double[][] Read(string path, out RegionOfInterest[] regions)
        {
            byte[][] frames = RawFrames(path, out regions, out PixelDataFormat format, out int size);
            int pixels = size / PixelDataFormatInfo.Get(format).Size;
            return frames.Select(data => Enumerable.Range(0, pixels).Select(p => Pixel(data, p, format)).ToArray()).ToArray();
        }

        /// <summary>The frame-tracking number at the end of each frame's trailer.</summary>
        public static long[] TrackingNumbers(string path)
        {
            return RawFrames(path, out _, out _, out _).Select(data => BitConverter.ToInt64(data, data.Length - sizeof(long))).ToArray();
        }

        /// <summary>
        /// Every frame's bytes (a whole stride each), with the file's regions, pixel format and
        /// size of a frame's region data.
        /// </summary>
        private static byte[][] RawFrames(string path, out RegionOfInterest[] regions, out PixelDataFormat format, out int size)
        {
            var info = new FileInfo(path);
            regions = info.RegionOfInterests.ToArray();
            format = info.DataType;
            var reader = (SpeReader)info.OpenRead(path);
            size = reader.FrameSets[0].Size;
            var frames = new byte[info.Frames][];
            for (int frame = 0; frame < frames.Length; frame++)
            {
                frames[frame] = new byte[info.FrameStride];
                reader.Read(frames[frame], 4100 + (long)frame * info.FrameStride, info.FrameStride);
            }
            reader.Close();
            info.Close();
            return frames;
        }

        /// <summary>Pixels of a work item's first frame (region data only), as doubles.</summary>
        public static double[] Pixels(DataWorkItem item)
        {
            Assert.NotNull(item);
            FrameDataFormat format = item.RouteFormat.FrameFormat;
            int pixelSize = PixelDataFormatInfo.Get(format.PixelFormat).Size;
            return Enumerable.Range(0, format.Size / pixelSize).Select(p => Pixel(item.Data, p, format.PixelFormat)).ToArray();
        }

        private static double Pixel(byte[] data, int index, PixelDataFormat format)
        {
            return DataWorkItem.ReadPixel(data, index * PixelDataFormatInfo.Get(format).Size, format);
        }

        /// <summary>The footer of a frame file.</summary>
        public static XElement Footer(string path)
        {
            var reader = new SpeReader(path);
            XElement root = XDocument.Parse(reader.SpeDocument.GetXmlDocument().OuterXml).Root;
            reader.Close();
            return root;
        }

        /// <summary>
        /// The post-process element of the file's last DataModified history entry (the entry's
        /// single child, named after the post-process), both in the footer's namespace.
        /// </summary>
        public static XElement History(string path)
        {
            XElement footer = Footer(path);
            return footer.Descendants(footer.Name.Namespace + "DataModified").Last().Elements().Single(e => e.Name.Namespace == footer.Name.Namespace);
        }
    }
}
