using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorleTo.DataProcessing.Setting;
using TorleTo.DataStorage;
using TorleTo.DataStorage.Metadata;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Tests
{
    /// <summary>
    /// The host's side of the live route, shared by the live-route tests: builds the router and the
    /// settings manager on an 8x6 sensor read out as two regions, feeds synthetic 16-bit frames and
    /// reads frame files back. Frame pixels are given region after region (Regions order).
    /// </summary>
    internal sealed class LiveRouteHost : IDisposable
    {
        public const int SensorWidth = 8;
        public const int SensorHeight = 6;

        /// <summary>Region 0: 8x2 at (0,0); region 1: 4x3 at (2,3).</summary>
        public static readonly RegionOfInterest[] Regions =
        {
            new RegionOfInterest(0, 8, 1, 0, 2, 1),
            new RegionOfInterest(2, 4, 1, 3, 3, 1),
        };

        /// <summary>Pixels of one frame (all regions).</summary>
        public static readonly int FramePixels = Regions.Sum(r => r.Width * r.Height);

        /// <summary>Bytes of one 16-bit frame without trailer.</summary>
        public static readonly int FrameBytes = FramePixels * sizeof(ushort);

        public const string ResultSetting = "Camera.Experiment.Acquisition.OutputFiles.Result";
        public const string RawSetting = "Camera.Experiment.Acquisition.OutputFiles.ResultRaw";

        public DataRouter Router { get; private set; }
        public DataProcessingSettingManager Manager { get; private set; }
        public string Folder { get; private set; }

        /// <summary>Trailer layout the manager returned for the last tracking components.</summary>
        private MetadataBlockFormat metadata_;

        /// <summary>Frame stride (pixels plus trailer) handed to the manager.</summary>
        private int frameStride_;

        /// <summary>ID of every frame RouteStatusUpdated showed.</summary>
        public List<long> StatusFrames { get; } = new List<long>();

        /// <summary>
        /// Builds the system in a new temporary folder (the working directory, deleted on Dispose),
        /// sets the two-region sensor and tracking components without trailer, so that files can
        /// be written.
        /// </summary>
        public static LiveRouteHost Create()
        {
            var host = new LiveRouteHost();
            host.Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "live-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(host.Folder);
            Update noRegistrations = regs => { };
            host.Router = new DataRouter(noRegistrations, noRegistrations);
            host.Manager = new DataProcessingSettingManager(host.Router);
            host.Manager.BuildSystem(host.Folder, noRegistrations);
            host.Set("Camera.Sensor.Layout.ActiveArea.Width", SensorWidth);
            host.Set("Camera.Sensor.Layout.ActiveArea.Height", SensorHeight);
            host.Set("Camera.ReadoutControl.RegionsOfInterest.Result", new RegionOfInterestCollection(Regions));
            host.Track(new MetaDataTrackingComponents(new List<TimeStamp>(), new FrameTracking(false, 64),
                new List<TrackingComponent>(), new List<TrackingComponent>(), FrameBytes));
            host.Router.RouteStatusUpdated += (s, e) => host.StatusFrames.Add(e.Current.ID);
            return host;
        }

        /// <summary>Sets a read-write setting by name through the manager.</summary>
        public void Set<T>(string settingName, T value)
        {
            Manager.GetSetting<ReadWriteSetting<T>>(settingName).Value = value;
        }

        /// <summary>Reads a setting's value by name.</summary>
        public T Get<T>(string settingName)
        {
            return Manager.GetSetting<Setting<T>>(settingName).Value;
        }

        /// <summary>Switches acquisition and automatic saving on and names the result file in Folder.</summary>
        public string SaveResultTo(string fileName)
        {
            Set("Camera.Acquisition.Enable", true);
            Set("Camera.Experiment.AutomaticallySaveData", true);
            string path = System.IO.Path.Combine(Folder, fileName);
            Set(ResultSetting, path);
            return path;
        }

        /// <summary>A one-frame 16-bit reference file of the host's regions in Folder; pixel i is value(i).</summary>
        public string Reference(string name, Func<int, int> value)
        {
            string path = System.IO.Path.Combine(Folder, name);
            FrameFileMaker.Write(path, SensorWidth, SensorHeight, Regions, 1, (f, p) => value(p));
            return path;
        }

        /// <summary>Hands tracking components to the manager; their FrameStride sets the input stride.</summary>
        public void Track(MetaDataTrackingComponents components)
        {
            frameStride_ = components.FrameStride;
            metadata_ = Manager.SetMetaDataTrackingComponents(components);
        }

        /// <summary>
        /// The route's input format as the host rebuilds it from the settings (the route keeps its
        /// own internal).
        /// </summary>
        private RouteDataFormat InputFormat
        {
            get
            {
                var sensor = new SensorDataFormat(Get<int>("Camera.Sensor.Layout.ActiveArea.Width"),
                    Get<int>("Camera.Sensor.Layout.ActiveArea.Height"),
                    Get<ImageOrientation>("Acquisition.DataProcessing.OnlineCorrection.InputOrientation"),
                    Get<RegionOfInterestCollection>("Camera.ReadoutControl.RegionsOfInterest.Result"));
                return new RouteDataFormat(Manager.PixelDataFormat, sensor, frameStride_, metadata_, FrameFlow.Normal);
            }
        }

        /// <summary>
        /// Frames 0 .. count - 1: pixel p of frame k is value(k, p), by default 1000 * (k + 1) + p.
        /// </summary>
        public static ushort[][] Frames(int count, Func<int, int, int> value = null)
        {
            value = value ?? ((k, p) => 1000 * (k + 1) + p);
            return Enumerable.Range(0, count).Select(k => Enumerable.Range(0, FramePixels).Select(p => (ushort)value(k, p)).ToArray()).ToArray();
        }

        /// <summary>
        /// Starts the router (storing), feeds the frames one work item each (ID = index + 1), with
        /// the optional trailer bytes after the pixels, and waits for the result.
        /// <paramref name="framesToStore"/> defaults to the frames minus the initial discards.
        /// <paramref name="isIntermediate"/> (by frame index) marks intermediate frames; with it the
        /// route runs with non-deterministic intermediates. <paramref name="oneAtATime"/> waits for
        /// the route's status step of each frame before feeding the next (no batching).
        /// </summary>
        public DataProcessingResult Acquire(IList<ushort[]> frames, long? framesToStore = null,
            Func<int, byte[]> trailer = null, Predicate<int> isIntermediate = null, bool oneAtATime = false)
        {
            RouteDataFormat format = InputFormat;
            long toStore = framesToStore ?? frames.Count - Get<long>("Camera.Experiment.Acquisition.FramesToInitiallyDiscard");
            Router.TrySetIsStoring(true);
            var statusSteps = new SemaphoreSlim(0);
            EventHandler<ProgressUpdateEventArgs> stepped = (s, e) => statusSteps.Release();
            Router.ProgressInfo.OutputProgress.ProgressUpdated += stepped;
            var run = Router.Start(CancellationToken.None, toStore, isIntermediate == null);

            bool? accepted = true;
            for (int i = 0; i < frames.Count && accepted == true; i++)
            {
                DataWorkItem item = isIntermediate == null ? DataWorkItem.Create(i + 1, format)
                    : DataWorkItem.Create(i + 1, format, 1, IntermediateFramePredicates.NormalIsAdHoc(new[] { !isIntermediate(i) }));
                Buffer.BlockCopy(frames[i], 0, item.Data, 0, frames[i].Length * sizeof(ushort));
                if (trailer != null)
                {
                    byte[] bytes = trailer(i);
                    Buffer.BlockCopy(bytes, 0, item.Data, FrameBytes, bytes.Length);
                }
                accepted = Router.ProcessAsync(item);
                if (accepted == false)
                    item.Dispose();
                else if (oneAtATime && !statusSteps.Wait(TimeSpan.FromSeconds(30)))
                    throw new TimeoutException("The route did not take frame " + (i + 1) + ".");
            }
            if (accepted == true)
                Router.ProcessAsync(null);

            try
            {
                if (!run.Wait(TimeSpan.FromSeconds(30)))
                    throw new TimeoutException("The route did not finish.");
                return run.Result;
            }
            finally
            {
                Router.ProgressInfo.OutputProgress.ProgressUpdated -= stepped;
            }
        }

        /// <summary>Acquires the frames into result.spe, checks the run was not aborted and reads the file back.</summary>
        public StoredFile AcquireAndRead(IList<ushort[]> frames, long? framesToStore = null, Func<int, byte[]> trailer = null)
        {
            string path = SaveResultTo("result.spe");
            Xunit.Assert.False(Acquire(frames, framesToStore, trailer).Aborted);
            return Read(path);
        }

        /// <summary>
        /// A frame file read back through FileInfo and SpeReader: its layout, and per frame the
        /// pixels of each region (as float) and the trailer bytes.
        /// </summary>
        public sealed class StoredFile
        {
            public long Frames;
            public int ActiveAreaWidth;
            public int ActiveAreaHeight;
            public RegionOfInterestCollection Regions;
            public PixelDataFormat DataType;
            public int FrameStride;
            public float[][][] Pixels;
            public byte[][] Trailers;
            public SpeReader Reader;
        }

        /// <summary>Reads a frame file back; Reader is closed again but keeps its footer parts.</summary>
        public static StoredFile Read(string path)
        {
            var info = new FileInfo(path);
            var file = new StoredFile
            {
                Frames = info.Frames,
                ActiveAreaWidth = info.ActiveAreaWidth,
                ActiveAreaHeight = info.ActiveAreaHeight,
                Regions = info.RegionOfInterests,
                DataType = info.DataType,
                FrameStride = info.FrameStride,
            };
            info.Close();

            int pixelSize = PixelDataFormatInfo.Get(file.DataType).Size;
            var layout = file.Regions.Select(r => new RegionDataFormat(file.DataType, r)).ToArray();
            int pixelBytes = layout.Sum(r => r.Width * r.Height) * pixelSize;
            file.Pixels = new float[file.Frames][][];
            file.Trailers = new byte[file.Frames][];
            file.Reader = new SpeReader(path);
            try
            {
                for (long k = 0; k < file.Frames; k++)
                {
                    var buffer = new byte[file.FrameStride];
                    file.Reader.Read(buffer, 4100 + k * file.FrameStride, file.FrameStride);
                    int offset = 0;
                    file.Pixels[k] = layout.Select(r =>
                    {
                        var pixels = new float[r.Width * r.Height];
                        for (int i = 0; i < pixels.Length; i++, offset += pixelSize)
                            pixels[i] = (float)DataWorkItem.ReadPixel(buffer, offset, file.DataType);
                        return pixels;
                    }).ToArray();
                    file.Trailers[k] = buffer.Skip(pixelBytes).ToArray();
                }
            }
            finally
            {
                file.Reader.Close();
            }
            return file;
        }

        /// <summary>The frames as the file should hold them: per frame, each region's pixels.</summary>
        public static float[][][] Split(IEnumerable<ushort[]> frames)
        {
            var list = frames.ToList();
            return Split(list.Count, (k, p) => list[k][p]);
        }

        /// <summary>Frames as the file should hold them, whose pixel p of frame k is value(k, p).</summary>
        public static float[][][] Split(int frames, Func<int, int, float> value)
        {
            return Enumerable.Range(0, frames).Select(k =>
            {
                int offset = 0;
                return Regions.Select(r =>
                {
                    int start = offset;
                    offset += r.Width * r.Height;
                    return Enumerable.Range(start, r.Width * r.Height).Select(p => value(k, p)).ToArray();
                }).ToArray();
            }).ToArray();
        }

        public void Dispose()
        {
            try
            {
                Manager.Dispose();
            }
            finally
            {
                System.IO.Directory.Delete(Folder, true);
            }
        }
    }
}
