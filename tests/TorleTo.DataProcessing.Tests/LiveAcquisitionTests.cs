/*
 * Each test drives LiveRouteHost end to end: it builds a fresh host in its own temporary folder,
 * changes settings by name, feeds synthetic 16-bit frames through the router and reads the written
 * files back. Expected pixels come from LiveRouteHost.Split over the same frames, so files are
 * compared region by region. Settings are changed before Acquire because Acquire rebuilds the
 * input format and the frame count to store from them. Disposing each host disposes the manager
 * and deletes its folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TorleTo.DataStorage;
using Xunit;

namespace TorleTo.DataProcessing.Tests
{
    /// <summary>
    /// Live acquisition to frame files through the settings manager (jobs L1, L2, L12, L13, L16, L17).
    /// </summary>
    public class LiveAcquisitionTests
    {
        [Fact]
        public void L1_AcquiredFramesOfTwoRegionsAreStoredInTheResultFile()
        {
            using (var host = LiveRouteHost.Create())
            {
                var frames = LiveRouteHost.Frames(4);
                // A second Start while the run is busy is refused and leaves the run's counters as they are.
                Exception restart = null;
                // The handler fires on output progress while the run is still busy, and the ??
                // keeps only the first exception so later updates cannot replace it; the refused
                // Start asks for one frame to store.
                host.Router.ProgressInfo.OutputProgress.ProgressUpdated += (s, e) =>
                    restart = restart ?? Record.Exception(() => { host.Router.Start(System.Threading.CancellationToken.None, 1); });

                LiveRouteHost.StoredFile file = host.AcquireAndRead(frames);

                Assert.Equal(LiveRouteHost.SensorWidth, file.ActiveAreaWidth);
                Assert.Equal(LiveRouteHost.SensorHeight, file.ActiveAreaHeight);
                Assert.Equal(LiveRouteHost.Regions, file.Regions);
                Assert.Equal(PixelDataFormat.Unsigned16, file.DataType);
                // Split cuts each 28-pixel frame by region: region 0 (8x2) gets pixels 0 to 15 and
                // region 1 (4x3) pixels 16 to 27.
                Assert.Equal(LiveRouteHost.Split(frames), file.Pixels);
                Assert.Equal(4, host.Router.ProgressInfo.StorageProgress.FramesStored);
                Assert.Equal(4, host.Router.ProgressInfo.InputProgress.FramesStored);
                // Frame IDs are index + 1, so the last of four frames shows as 4.
                Assert.Contains(4L, host.StatusFrames);
                Assert.IsType<InvalidOperationException>(restart);
            }
        }

        [Fact]
        public void L2_L12_TheRawFileGetsEveryFrameAndTheResultLeavesOutTheInitialDiscards()
        {
            using (var host = LiveRouteHost.Create())
            {
                string path = host.SaveResultTo("result.spe");
                string raw = Path.Combine(host.Folder, "raw.spe");
                host.Set("Camera.Experiment.FileNameGeneration.SaveRawData", true);
                host.Set(LiveRouteHost.RawSetting, raw);
                // Acquire subtracts the discards from the frame count, so 5 - 2 = 3 frames are
                // stored: indices 2 to 4 reach the result, while the raw file takes all five.
                host.Set("Camera.Experiment.Acquisition.FramesToInitiallyDiscard", 2L);
                var frames = LiveRouteHost.Frames(5);

                host.Acquire(frames);

                Assert.Equal(LiveRouteHost.Split(frames.Skip(2)), LiveRouteHost.Read(path).Pixels);
                Assert.Equal(LiveRouteHost.Split(frames), LiveRouteHost.Read(raw).Pixels);
                // The discarded frames carry IDs 1 and 2, so the status must show neither.
                Assert.DoesNotContain(host.StatusFrames, id => id <= 2);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void L13_IntermediateFramesReachTheStatusOnlyWhenTheSettingIsOn(bool show)
        {
            using (var host = LiveRouteHost.Create())
            {
                string path = host.SaveResultTo("result.spe");
                host.Set("Camera.Experiment.Acquisition.EnableIntermediateFrameUpdates", show);
                var frames = LiveRouteHost.Frames(6);
                // Frames 3 and 6 (indices 2 and 5) are normal, the others intermediate.
                Predicate<int> intermediate = IntermediateFramePredicates.NormalIsMultiple(3);

                // Only the two normal frames are stored, hence framesToStore 2; oneAtATime waits
                // for each frame's status step, so every frame can reach the status on its own
                // instead of being batched.
                host.Acquire(frames, 2, isIntermediate: intermediate, oneAtATime: true);

                Assert.Equal(LiveRouteHost.Split(new[] { frames[2], frames[5] }), LiveRouteHost.Read(path).Pixels);
                Assert.Contains(3L, host.StatusFrames);
                // The predicate takes a frame index, so each ID is turned back into index = ID -
                // 1.
                Assert.Equal(show, host.StatusFrames.Any(id => intermediate((int)id - 1)));
            }
        }

        [Fact]
        public void L16_ValidateReportsAMissingReferenceAndABadOutputNameAndDatesFollowTheFile()
        {
            using (var host = LiveRouteHost.Create())
            {
                string background = host.SaveResultTo("background.spe");
                host.Acquire(LiveRouteHost.Frames(1));
                // The one stored frame leaves background.spe on disk as a reference for the steps
                // below, and the starting settings validate without failures.
                Assert.Empty(host.Manager.Validate());

                const string enabled = "Camera.Experiment.OnlineCorrections.BackgroundCorrection.Enabled";
                const string reference = "Camera.Experiment.OnlineCorrections.BackgroundCorrection.ReferenceFile";
                const string date = "Camera.Experiment.OnlineCorrections.BackgroundCorrection.ReferenceFileDate";
                host.Set(enabled, true);
                host.Set(reference, Path.Combine(host.Folder, "missing.spe"));
                host.Set(LiveRouteHost.ResultSetting, Path.Combine(host.Folder, "no such folder", "result.spe"));
                // Validation is expected to name both the reference pointing at a missing file and
                // the result path in a folder that does not exist.
                var failed = host.Manager.Validate().Select(v => v.FailedSetting.Name).ToList();
                Assert.Contains(reference, failed);
                Assert.Contains(LiveRouteHost.ResultSetting, failed);

                host.Set(reference, background);
                host.Set(LiveRouteHost.ResultSetting, Path.Combine(host.Folder, "result.spe"));
                Assert.Empty(host.Manager.Validate());
                // Once the reference names an existing file, the date setting is expected to hold
                // that file's last write time.
                Assert.Equal(new DateTimeOffset(File.GetLastWriteTime(background)), host.Get<DateTimeOffset>(date));

                var earlier = new DateTime(2020, 1, 2, 3, 4, 5);
                File.SetLastWriteTime(background, earlier);
                // After the file's time is moved back, the test relies on RefreshSettingsFileDates
                // to carry the new time into the date setting.
                host.Manager.RefreshSettingsFileDates();
                Assert.Equal(new DateTimeOffset(earlier), host.Get<DateTimeOffset>(date));
            }
        }

        [Fact]
        public void L17_TrackedTimestampsAndFrameNumbersTravelIntoTheResultFileAndItsFooter()
        {
            using (var host = LiveRouteHost.Create())
            {
                var origin = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero);
                var stamps = new List<TimeStamp>
                {
                    new TimeStamp("ExposureStarted", 1000000, 64, origin),
                    new TimeStamp("ExposureEnded", 1000000, 64, origin),
                };
                // The stride adds 24 bytes to the pixels: three 8-byte trailer fields, the two
                // timestamps and then the 64-bit frame tracking number.
                host.Track(new MetaDataTrackingComponents(stamps, new FrameTracking(true, 64),
                    new List<TrackingComponent>(), new List<TrackingComponent>(), LiveRouteHost.FrameBytes + 24));
                // For frame index i the trailer holds 1000 * i, 1000 * i + 500 and i + 1; frame 2,
                // for example, gives 2000, 2500 and 3.
                Func<int, byte[]> trailer = i => BitConverter.GetBytes(1000L * i)
                    .Concat(BitConverter.GetBytes(1000L * i + 500)).Concat(BitConverter.GetBytes(i + 1L)).ToArray();
                var frames = LiveRouteHost.Frames(3);

                LiveRouteHost.StoredFile file = host.AcquireAndRead(frames, trailer: trailer);

                Assert.Equal(LiveRouteHost.FrameBytes + 24, file.FrameStride);
                Assert.Equal(LiveRouteHost.Split(frames), file.Pixels);
                Assert.Equal(Enumerable.Range(0, 3).Select(trailer), file.Trailers);
                // The footer describes the trailer as a single MetaBlock whose children are the
                // two timestamps, named by their event, followed by the frame tracking number; it
                // has no event attribute, so it reads as "FrameTrackingNumber:".
                XElement block = file.Reader.MetaFormatData.Elements().Single(e => e.Name.LocalName == "MetaBlock");
                var described = block.Elements().Select(e => e.Name.LocalName + ":" + (string)e.Attribute("event")).ToList();
                Assert.Equal(new[] { "TimeStamp:ExposureStarted", "TimeStamp:ExposureEnded", "FrameTrackingNumber:" }, described);
                Assert.All(block.Elements(), e => Assert.Equal("64", (string)e.Attribute("bitDepth")));
            }
        }
    }
}
