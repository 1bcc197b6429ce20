using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TorleTo.DataProcessing.Setting;
using TorleTo.DataStorage;
using TorleTo.DataStorage.Metadata;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Example
{
    /// <summary>
    /// Acquires synthetic frames of a two-region sensor into frame files through the live route,
    /// subtracts a background file from a data file with a post-process and prints what it wrote.
    /// Usage: dotnet run --project example [folder]
    /// </summary>
    internal static class Program
    {
        const int SensorWidth = 8;
        const int SensorHeight = 6;

        /// <summary>An 8x2 region at the top and a 4x3 region lower down.</summary>
        static readonly RegionOfInterest[] Regions =
        {
            new RegionOfInterest(0, 8, 1, 0, 2, 1),
            new RegionOfInterest(2, 4, 1, 3, 3, 1),
        };

        static int Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "dataprocessing-example");
            Directory.CreateDirectory(folder);
            string background = Path.Combine(folder, "background.spe");
            string data = Path.Combine(folder, "data.spe");
            string corrected = Path.Combine(folder, "data-minus-background.spe");

            // A dark frame of 100..106, then three frames carrying a signal of 1000 * frame + pixel on it.
            Acquire(folder, background, 1, (frame, pixel) => 100 + pixel % 7);
            Acquire(folder, data, 3, (frame, pixel) => 100 + pixel % 7 + 1000 * (frame + 1) + pixel);
            SubtractBackground(data, background, corrected);

            foreach (string file in new[] { background, data, corrected })
                Print(file);
            return 0;
        }

        /// <summary>
        /// The host's part of a live acquisition: builds the router and its settings manager, lays
        /// out the sensor, names the result file and feeds the frames, each pixel given by
        /// <paramref name="value"/>(frame, pixel).
        /// </summary>
        static void Acquire(string folder, string resultFile, int frames, Func<int, int, int> value)
        {
            Update noRegistrations = registrations => { };
            var router = new DataRouter(noRegistrations, noRegistrations);
            var manager = new DataProcessingSettingManager(router);
            try
            {
                manager.BuildSystem(folder, noRegistrations);
                var regions = new RegionOfInterestCollection(Regions);
                Set(manager, "Camera.Sensor.Layout.ActiveArea.Width", SensorWidth);
                Set(manager, "Camera.Sensor.Layout.ActiveArea.Height", SensorHeight);
                Set(manager, "Camera.ReadoutControl.RegionsOfInterest.Result", regions);
                Set(manager, "Camera.Acquisition.Enable", true);
                Set(manager, "Camera.Experiment.AutomaticallySaveData", true);
                Set(manager, "Camera.Experiment.Acquisition.OutputFiles.Result", resultFile);

                // The tracking components bring the frame stride: 16-bit pixels, no per-frame metadata.
                int pixels = Regions.Sum(r => r.Width * r.Height);
                int stride = pixels * sizeof(ushort);
                MetadataBlockFormat trailer = manager.SetMetaDataTrackingComponents(new MetaDataTrackingComponents(
                    new List<TimeStamp>(), new FrameTracking(false, 64), new List<TrackingComponent>(), new List<TrackingComponent>(), stride));

                // Work items come in the route's input format, rebuilt here from the same settings.
                var format = new RouteDataFormat(manager.PixelDataFormat,
                    new SensorDataFormat(SensorWidth, SensorHeight, ImageOrientation.Normal, regions), stride, trailer, FrameFlow.Normal);

                router.TrySetIsStoring(true);
                var run = router.Start(CancellationToken.None, frames);
                for (int f = 0; f < frames; f++)
                {
                    DataWorkItem item = DataWorkItem.Create(f + 1, format);
                    for (int p = 0; p < pixels; p++)
                        BitConverter.TryWriteBytes(new Span<byte>(item.Data, p * sizeof(ushort), sizeof(ushort)), (ushort)value(f, p));
                    router.ProcessAsync(item);
                }
                router.ProcessAsync(null);

                DataProcessingResult result = run.Result;
                Console.WriteLine("acquired {0} frame(s) into {1}{2}", router.ProgressInfo.StorageProgress.FramesStored,
                    resultFile, result.Aborted ? " (aborted)" : "");
            }
            finally
            {
                manager.Dispose();
            }
        }

        static void Set<T>(DataProcessingSettingManager manager, string name, T value)
        {
            manager.GetSetting<ReadWriteSetting<T>>(name).Value = value;
        }

        /// <summary>Post-processes the data file once: output = data - background.</summary>
        static void SubtractBackground(string data, string background, string output)
        {
            var subtraction = new BackGroundPostProcess();
            subtraction.InputFileToRead = data;
            subtraction.ReferenceFileName = background;
            subtraction.OutputFileToWrite = output;

            var done = new ManualResetEventSlim();
            Exception error = null;
            subtraction.PostProcessCompletedEvent += (sender, e) => { error = e.Error; done.Set(); };
            if (!subtraction.DoIt())
                throw new InvalidOperationException("Background subtraction refused: " + subtraction.Validate().FailedError);
            done.Wait();
            if (error != null)
                throw error;
            Console.WriteLine("subtracted {0} from {1} into {2}", background, data, output);
        }

        /// <summary>Reads a frame file back and prints its layout and the first pixels of each region.</summary>
        static void Print(string path)
        {
            var info = new TorleTo.DataStorage.FileInfo(path);
            long frames = info.Frames;
            int stride = info.FrameStride;
            PixelDataFormat type = info.DataType;
            RegionOfInterestCollection regions = info.RegionOfInterests;
            Console.WriteLine("{0}: {1} frame(s) of {2}, sensor {3}x{4}, regions {5}", Path.GetFileName(path), frames, type,
                info.ActiveAreaWidth, info.ActiveAreaHeight,
                string.Join(" ", regions.Select(r => string.Format("{0}x{1}@({2},{3})", r.Width, r.Height, r.X, r.Y))));
            info.Close();

            int size = PixelDataFormatInfo.Get(type).Size;
            var reader = new SpeReader(path);
            try
            {
                var buffer = new byte[stride];
                for (long k = 0; k < frames; k++)
                {
                    reader.Read(buffer, 4100 + k * stride, stride);
                    int offset = 0;
                    var shown = new List<string>();
                    foreach (RegionDataFormat region in regions.Select(r => new RegionDataFormat(type, r)))
                    {
                        shown.Add(string.Join(" ", Enumerable.Range(0, 4).Select(i => Pixel(buffer, offset + i * size, type))) + " ...");
                        offset += region.Width * region.Height * size;
                    }
                    Console.WriteLine("  frame {0}: {1}", k + 1, string.Join(" | ", shown));
                }
            }
            finally
            {
                reader.Close();
            }
        }

        static string Pixel(byte[] buffer, int offset, PixelDataFormat type)
        {
            if (type == PixelDataFormat.Float32)
                return BitConverter.ToSingle(buffer, offset).ToString();
            if (type == PixelDataFormat.Unsigned32)
                return BitConverter.ToUInt32(buffer, offset).ToString();
            return BitConverter.ToUInt16(buffer, offset).ToString();
        }
    }
}
