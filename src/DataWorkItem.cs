using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using MediaCy.IQL.Engine;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using PixelFormat = TorleTo.DataStorage.PixelDataFormat;

namespace TorleTo.DataProcessing
{
   /// <summary>
   /// This class manages the properties and data involved in a processing cycle, as 
   /// well as the pipelining of multiple work items at once.
   /// </summary>
   ///
   /// <remarks>
   ///   <para><c>DataWorkItem</c> attempts recycling previous allocations of data on creation
   ///         in order to improve performance.</para>
   /// </remarks>
   public sealed partial class DataWorkItem : IDisposable
   {
      #region Creation/copying

      /// <summary>
      /// Creates a new instance of a data work item.
      /// </summary>
      /// 
      /// <remarks>
      ///   <para>If <paramref name="allFramesAreIntermediate"/> is not specified, an
      ///   <paramref name="isThisFrameIndexIntermediate"/> predicate must be provided.</para>
      /// </remarks>
      /// 
      /// <param name="id">The ID of the new instance.</param>
      /// <param name="routeFormat">The route format of the data within the new instance /<c>Data</c> property.</param>
      /// <param name="frames">The number of frames in the new instance's data.</param>
      /// <param name="allFramesAreIntermediate">Indicates whether all frames are intermediate.</param>
      /// 
      /// <exception cref="ArgumentOutOfRangeException"><paramref name="frames"/> is not positive.</exception>
      /// <exception cref="ArgumentException">An intermediate frame predicate is required.</exception>
      ///  
      /// <param name="allocationFrameFormat">
      /// The frame format used to calculate how much data to allocate for the new instance.
      /// </param>
      public static DataWorkItem Create(long id, RouteDataFormat routeFormat, int frames = 1, bool allFramesAreIntermediate = false, FrameDataFormat allocationFrameFormat = null)
      {
         // When an allocation format is given, the buffer is sized for that format's stride so
         // that a later change to a wider pixel format can stay in place without reallocating.
         return Create(id, routeFormat, frames, allFramesAreIntermediate, null, allocationFrameFormat == null ? (int?)null : frames * allocationFrameFormat.Stride);
      }

      /// <summary>
      /// Creates a new instance of a data work item.
      /// </summary>
      /// 
      /// <param name="id">The ID of the new instance.</param>
      /// <param name="routeFormat">The route format of the data within the new instance /<c>Data</c> property.</param>
      /// <param name="frames">The number of frames in the new instance's data.</param>
      /// <param name="isThisFrameIndexIntermediate">Tests whether a given frame index is intermediate.</param>
      /// 
      /// <exception cref="ArgumentOutOfRangeException"><paramref name="frames"/> is not positive.</exception>
      /// 
      /// <param name="allocationFrameFormat">
      /// The frame format used to calculate how much data to allocate for the new instance.
      /// </param>
      public static DataWorkItem Create(long id, RouteDataFormat routeFormat, int frames, Predicate<int> isThisFrameIndexIntermediate, FrameDataFormat allocationFrameFormat = null)
      {
         return Create(id, routeFormat, frames, null, isThisFrameIndexIntermediate, allocationFrameFormat == null ? (int?)null : frames * allocationFrameFormat.Stride);
      }

      /// <summary>
      /// Copies a work item into a new work item.
      /// </summary>
      /// 
      /// <remarks>
      /// After the copy is complete, the new instance is supplemented by a shallow copy of all of the original
      /// item's supplements.  Since supplements include IQL image objects that may be disposed or recycled
      /// independently of the parent instance, this shallow copy may cause undefined behavior when the
      /// item referenced by a supplement is recycled or disposed of prior to the disposal of the owning data
      /// work item.
      /// </remarks>
      /// 
      /// <param name="item"></param>
      /// <param name="copyToFit">Whether to copy the data onto a buffer the size of the actual data (or larger).</param>
      public static DataWorkItem Copy(DataWorkItem item, bool copyToFit = true)
      {
         if (item == null)
         {
            throw new ArgumentNullException("item");
         }
         item.AssertAlive();

         // With copyToFit false, the new buffer matches the source's full Data.Length, keeping the
         // spare capacity; with true, it holds just Size bytes.
         var newItem = Create(
            item.ID,
            item.RouteFormat,
            item.Frames,
            item.allFramesAreIntermediate_,
            item.isThisFrameIndexIntermediate_,
            copyToFit ? item.Size : item.Data.Length
            );
         // Only the significant Size bytes are copied; any bytes beyond Size in the new buffer are
         // not copied from the source.
         Array.Copy(item.Data, newItem.Data, item.Size);

         if (item.supplements_ != null)
         {
            newItem.supplements_ = item.supplements_.Select(
               s => s.Copy()).ToList();
         }

         return newItem;
      }

      #endregion

      #region Properties and methods

      /// <summary>
      /// Gets the id of the work item.
      /// </summary>
      public long ID
      {
         get; internal set;
      }

      /// <summary>
      /// Gets the current route format for the work item's data.
      /// </summary>
      public RouteDataFormat RouteFormat
      {
         get; private set;
      }

      /// <summary>
      /// Gets or sets the number of frames within the data.
      /// </summary>
      public int Frames
      {
         get; private set;
      }

      /// <summary>
      /// Gets whether a given frame index is intermediate, meaning that its processing should
      /// not complete until a subsequent frame has been acquired.
      /// </summary>
      /// 
      /// <exception cref="ArgumentOutOfRangeException">Argument out of range.</exception>
      /// 
      /// <param name="frameIndex"></param>
      /// <returns></returns>
      public bool IsIntermediateFrame(int frameIndex)
      {
         AssertAlive();

         if (frameIndex < 0 || frameIndex >= Frames)
         {
            throw new ArgumentOutOfRangeException("frameIndex", frameIndex, "Frame index is out of range.");
         }

         // Exactly one of the two is set at a time: Create and both ReinterpretIntermediateFrames
         // overloads keep either the flag or the predicate, never neither.
         return allFramesAreIntermediate_ ?? isThisFrameIndexIntermediate_(frameIndex);
      }

      /// <summary>
      /// Gets the data array.
      /// </summary>
      public byte[] Data
      {
         get; private set;
      }

      /// <summary>
      /// Gets the significant portion of the data array.
      /// </summary>
      public int Size
      {
         get; private set;
      }

      /// <summary>
      /// Gets an approximation of the total footprint of data memory across all alive
      /// data work item instances. 
      /// </summary>
      /// 
      /// <remarks>
      ///   <para>Owing to its current implementation, this approximation tends to
      ///   undershoot slightly.</para>
      /// </remarks>
      public static long TotalMemoryConsumption
      {
         get
         {
            return dataConsumedTotal_;
         }
      }

      public T TryGetSupplement<T>() where T : DataWorkItemSupplement
      {
         var type = typeof(T);
         // Lookups match the exact runtime type, so the abstract base type would never match; at
         // most one supplement per concrete type is kept by AddSupplement.
         if (type == typeof(DataWorkItemSupplement))
         {
            throw new ArgumentException("Type must be derived from DataWorkItemSupplement.");
         }

         if (supplements_ == null)
         {
            return default(T);
         }

         // Find compares exact types, so a supplement of a type derived from T is not returned.
         return (T)supplements_.Find(s => s.GetType() == type);
      }

      public void AddSupplement(DataWorkItemSupplement supplement)
      {
         if (supplement == null)
         {
            throw new ArgumentNullException("supplement");
         }

         var type = supplement.GetType();
         if (supplements_ != null && supplements_.Any(s => s.GetType() == type))
         {
            throw new ArgumentException("A supplement of that type already exists.", "supplement");
         }

         if (supplements_ == null)
         {
            supplements_ = new List<DataWorkItemSupplement>();
         }

         supplements_.Add(supplement);
      }

      public void RemoveSupplement(DataWorkItemSupplement supplement)
      {
         if (supplement == null)
         {
            throw new ArgumentNullException("supplement");
         }

         if (supplements_ == null)
         {
            throw new ArgumentException("No supplements to remove.", "supplement");
         }

         if (!supplements_.Remove(supplement))
         {
            throw new ArgumentException("Supplement not found.", "supplement");
         }
      }
      #endregion

      #region Disposing
      public void Dispose()
      {
         // no clean-up needed post-recycling
         if (disposed_)
         {
            return;
         }
         disposed_ = true;

         // pass along
         if (iqlImagesView_ != null)
         {
            iqlImagesView_.Dispose();
         }
         if (supplements_ != null)
         {
            supplements_.ForEach(s => s.Dispose());
         }

         // free data
         int dataLength = Data.Length;

         iqlImagesView_ = null;
         Data = null;

         // Balances the allocation added in the constructor and any reallocations, which were
         // counted as Data.Length growth.
         Interlocked.Add(ref dataConsumedTotal_, -dataLength);

         // The alive counter is only incremented in the constructor when this switch is on, so it
         // must be decremented under the same condition.
         if (lifetimeTracing_.Enabled)
         {
            Interlocked.Decrement(ref dataWorkItemsAlive_);
         }
      }
      #endregion

      #region Privates

      /// <summary>
      /// Overridden; returns a string containing the output of <c>ID</c> and <c>Frames</c> property.
      /// </summary>
      public override string ToString()
      {
         return disposed_
            ? String.Format(CultureInfo.CurrentCulture,
                            "Disposed [{0}]", ID)
            : (!recycled_
               ? String.Format(CultureInfo.CurrentCulture,
                               "{0}: {1} frame(s)", ID, Frames)
               : String.Format(CultureInfo.CurrentCulture,
                               "Recycled [{0}: {1} frame(s)]", ID, Frames));
      }

      private IQLImagesView iqlImagesView_;
      private List<DataWorkItemSupplement> supplements_;
      private bool? allFramesAreIntermediate_;
      private Predicate<int> isThisFrameIndexIntermediate_;
      private bool recycled_;
      private bool disposed_;

      private static readonly object recyclingLock_ = new object();
      private static readonly List<DataWorkItem> recyclingBin_ = new List<DataWorkItem>();
      /// <summary>
      /// Fires once per PendEmptyRecyclingBin call, and PrepareRecyclingBin cancels a pending run.
      /// </summary>
      private static readonly Timer emptyRecyclingBinTimer_ =
         new Timer(s => EmptyRecyclingBin());

      private class IQLImagesView : IDisposable
      {
         public IQLImagesView(byte[] data, FrameDataFormat frameFormat, int frames)
         {
            if (frames < 1)
            {
               throw new ArgumentOutOfRangeException("frames", frames, "Frames must be positive.");
            }

            data_ = data;
            frameFormat_ = frameFormat;
            frames_ = frames;
            size_ = frames * frameFormat.Stride;
            // The array is pinned for the lifetime of the view because the IQL images read pixels
            // directly from its address; it is unpinned only in Dispose.
            dataHandle_ = GCHandle.Alloc(data, GCHandleType.Pinned);

            var mcImageType = Convert(frameFormat.PixelFormat);
            var mcBitDepth = 12;
            
            var basepvoid = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(
               data_, 0);

            var regionFormats = frameFormat.RegionFormats;
            var images = new McImage[regionFormats.Count];
            // Each frame becomes one more frame in every region's image. Regions are laid out back
            // to back within a frame's stride, so region v of frame w starts at w * frame stride
            // plus the sum of earlier region strides.
            for (int w = 0; w < frames; w++)
            {
               IntPtr pvoid = basepvoid;
               for (int v = 0; v < images.Length; v++)
               {
                  var regionFormat = regionFormats[v];
                  if (images[v] != null)
                  {
                     // The first frame creates the image; later frames are appended at the current
                     // end, giving one multi-frame image per region.
                     images[v].AddFrameFromMemory(images[v].FrameCount, pvoid);
                  }
                  else
                  {
                     // to reduce the chance of deterioration in performance caused by
                     // IQL performing internal faults of its own under concurrency,
                     // all IQL image creation sessions are locked
                     lock (engine_)
                     {
                        // needs unique name: static and accessed under lock.
                        mcImageNameCounter_++;
                        images[v] = (McImage)engine_.Images.AddFromMemory(
                           "WorkItemId" +mcImageNameCounter_.ToString(),
                           regionFormat.Width,
                           regionFormat.Height,
                           1,
                           mcImageType,
                           mcBitDepth,
                           pvoid);
                     }

                     // Floating images get the widest float range so IQL does not clip values to a
                     // default display range.
                     if (mcImageType == mcImageQuickTypes.mcImageQuick32bitFloating)
                     {
                        images[v].RangeMin = float.MinValue;
                        images[v].RangeMax = float.MaxValue;
                     }
                  }

                  pvoid += regionFormat.Stride;
               }

               basepvoid += frameFormat.Stride;
            }

            Images = new ReadOnlyCollection<McImage>(images);
         }

         public ReadOnlyCollection<McImage> Images
         {
            get; private set;
         }

         public void ChangeFrames(int frames)
         {
            if (frames < 1)
            {
               throw new ArgumentOutOfRangeException("frames", frames, "Frames must be positive.");
            }
            // Appending reuses the same pinned array, so all requested frames must fit inside the
            // existing buffer.
            if (frames * frameFormat_.Stride > data_.Length)
            {
               throw new ArgumentException("Too many frames to append.", "frames");
            }
            if (frames_ == frames)
            {
               return;
            }

            if (frames < frames_)
            {
               // removing
               int index = frames;
               int count = frames_ - frames;

               foreach (McImage image in Images)
               {
                  image.RemoveFrames(index, count);
               }
            }
            else
            {
               // appending
               IntPtr pvoid = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(data_, size_);

               var regionFormats = frameFormat_.RegionFormats;
               for (int u = 0; u < frames - frames_; u++)
               {
                  IntPtr regionVoid = pvoid;
                  for (int t = 0; t < Images.Count; t++)
                  {
                     // An index of -1 appends at the end; region offsets within each frame follow
                     // the same layout as in the constructor.
                     Images[t].AddFrameFromMemory(-1, regionVoid);

                     regionVoid += regionFormats[t].Stride;
                  }

                  pvoid += frameFormat_.Stride;
               }
            }

            // notes
            frames_ = frames;
            size_ = frames_ * frameFormat_.Stride;
         }

         public void Dispose()
         {
            if (disposed_)
            {
               return;
            }
            disposed_ = true;

            foreach (McImage image in Images)
            {
               // since images are shared across multiple threads, we lock 
               // to avoid DrawingLocked errors
               lock (engine_)
               {
                  image.Close();

                  // reduces the ref count on the Images COM object, allowing it to be released
                  if (System.Runtime.InteropServices.Marshal.IsComObject(image)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(image);
               }
            }

            // Freed only after every image is closed, because the images still point into the
            // pinned memory until then.
            dataHandle_.Free();
         }

         private static mcImageQuickTypes Convert(PixelFormat pixelFormat)
         {
            switch (pixelFormat)
            {
               case PixelFormat.Unsigned16:
                  return mcImageQuickTypes.mcImageQuick16bitNative;
               case PixelFormat.Unsigned32:
                  return mcImageQuickTypes.mcImageQuick1_0;
               case PixelFormat.Float32:
                  return mcImageQuickTypes.mcImageQuick32bitFloating;
               default:
                  throw new ArgumentException("Unexpected pixel format.", "pixelFormat");
            }
         }
         
         private static long mcImageNameCounter_ = 0;

         private readonly byte[] data_;
         private readonly FrameDataFormat frameFormat_;
         private int frames_;
         private int size_;
         private readonly GCHandle dataHandle_;
         private bool disposed_;

         private static readonly McEngine engine_ = new McEngineClass();
      }
      #endregion // privates

      #region For image data manager use

      /// <summary>
      /// Connects with this instance (if any) the given IQL images represdenting its data.
      /// </summary>
      internal ReadOnlyCollection<McImage> Images
      {
         get
         {
            // The view is built lazily; a disposed item returns null rather than throwing.
            if (iqlImagesView_ == null && !disposed_)
            {
               iqlImagesView_ = new IQLImagesView(Data, RouteFormat.FrameFormat, Frames);
            }

            return iqlImagesView_ == null ? null : iqlImagesView_.Images;
         }
      }

      /// <summary>
      /// Disconnects any IQL images currently connected to this instance.
      /// </summary>
      internal void ResetImages()
      {
         AssertAlive();

         if (iqlImagesView_ != null)
         {
            iqlImagesView_.Dispose();
            iqlImagesView_ = null;
         }
      }

      /// <summary>
      /// Changes the pixel format of the <c>Data</c>.
      /// </summary>
      /// 
      /// <remarks>
      /// Changing the pixel format will nearly always cause a memory reallocation
      /// and recomputation of the object's <c>Bytes</c> size.
      /// </remarks>
      /// 
      /// <param name="pixelFormat"></param>
      internal void ChangePixelFormat(PixelFormat pixelFormat)
      {
         AssertAlive();

         PromoteData(
            RouteFormat.With(pixelFormat: pixelFormat));
      }

      /// <summary>
      /// Changes the route data format, verifying that the pixel format, route flow, and
      /// sensor format remain the same.
      /// </summary>
      /// 
      /// <remarks>
      ///   <para>This method can only be used to replace the current <c>RouteFormat</c> with
      ///   one that has the same pixel format, route flow, sensor format, and region
      ///   layout.</para>
      /// 
      ///   <para>Changing the route data format will nearly always cause a memory reallocation
      ///   and recomputation of the object's <c>Bytes</c> size.</para>
      /// </remarks>
      /// 
      /// <param name="routeFormat"></param>
      /// 
      /// <exception cref="System.ArgumentNullException"><paramref name="routeFormat"/> is <c>null</c>.</exception>
      /// <exception cref="System.ArgumentException">
      ///   <para>Pixel format, route flow, sensor format, or region layout is different.</para>
      /// </exception>
      internal void ChangePixelFormat(RouteDataFormat routeFormat)
      {
         AssertAlive();

         if (routeFormat == null)
         {
            throw new ArgumentNullException("routeFormat");
         }
         if (routeFormat.FrameFlow != RouteFormat.FrameFlow)
         {
            throw new ArgumentException("Frame flow differs.", "routeFormat");
         }
         if (routeFormat.SensorFormat != RouteFormat.SensorFormat)
         {
            throw new ArgumentException("Sensor format differs.", "routeFormat");
         }
         // The bytes between Size and Stride, metadata or padding, must keep the same length,
         // since the conversion only rewrites pixel data.
         if (!(routeFormat.FrameFormat.Stride - routeFormat.FrameFormat.Size == RouteFormat.FrameFormat.Stride - RouteFormat.FrameFormat.Size))
         {
            throw new ArgumentException("Frame metadata/padding differs.", "routeFormat");
         }

         var regionFormats = routeFormat.FrameFormat.RegionFormats;
         if (!regionFormats.SequenceEqual(RouteFormat.FrameFormat.RegionFormats, RegionDataFormat.SameLayoutComparer))
         {
            throw new ArgumentException("Region formats differs.", "routeFormat");
         }

         PromoteData(routeFormat);
      }

      /// <summary>
      /// Changes the number of frames.
      /// </summary>
      /// 
      /// <remarks>
      /// Changing the number of frames will not cause a redistribution of frame supplements. If the number of
      /// frames decreases, supplements of the removed frames will be disposed.
      /// </remarks>
      /// 
      /// <param name="frames"></param>
      /// 
      /// <exception cref="ArgumentOutOfRangeException">Argument out of range.</exception>
      /// <exception cref="ArgumentException">Too many frames to append.</exception>
      internal void ChangeFrames(int frames)
      {
         AssertAlive();

         if (frames < 1)
         {
            throw new ArgumentOutOfRangeException("frames", frames, "Frames must be positive.");
         }
         if (frames == Frames)
         {
            return;
         }

         int newSize = frames * RouteFormat.FrameFormat.Stride;
         // The buffer can hold the new frame count, so the existing view can be grown or shrunk in
         // place without moving the pinned data.
         if (newSize <= Data.Length)
         {
            // have enough room in data buffer for additional frames
            //    change is either reallocating the iql images view or appending more of the data frame
            if (iqlImagesView_ != null)
            {
               iqlImagesView_.ChangeFrames(frames);
            }
         }
         else
         {
            // don't have enough room in data buffer for additional frames: reallocate
            int reallocation = newSize - Data.Length;
            var data = new byte[newSize];
            // The whole old buffer is copied, so frames already present keep their data; the
            // appended frames start zeroed.
            Data.CopyTo(data, 0);
            Data = data;

            Interlocked.Add(ref dataConsumedTotal_, reallocation);

            if (iqlImagesView_ != null)
            {
               // The view pins and points into the old array, so it is discarded and rebuilt from
               // the new Data on next access.
               iqlImagesView_.Dispose();
               iqlImagesView_ = null;
               // on subsequent retrieval, iql images will get recreated
            }

            // trace
            if (dataMemoryTracing_.Enabled)
            {
               Interlocked.Increment(ref dataReallocatedCount_);
            }
         }
         Size = newSize;
         Frames = frames;
      }

      /// <summary>
      /// Crops the data using the supplied valid cropping areas.
      /// </summary>
      /// 
      /// <remarks>
      /// Cropping will not redistribute frame supplements.
      /// </remarks>
      /// 
      /// <param name="validAreas"></param>
      internal void Crop(ReadOnlyCollection<ValidCroppingArea> validAreas)
      {
         AssertAlive();

         if (validAreas == null)
         {
            throw new ArgumentNullException("validAreas");
         }

         var inputFormat = RouteFormat.FrameFormat;
         var inputRegionFormats = inputFormat.RegionFormats;
         // Each area must have been validated against this exact region list, in order; the
         // offsets and sizes it carries are only valid for this layout.
         if (!validAreas.Select(v => v.RegionFormat).SequenceEqual(inputRegionFormats))
         {
            throw new ArgumentException("Valid cropping areas must be validated against these region formats.", "validAreas");
         }

         var areas = validAreas.Select(v => v.Area);
         var outputFormat = CropDataProcess.GetOutputFrameFormat(areas, inputFormat);
         var outputSensor = CropDataProcess.GetOutputSensorFormat(areas, RouteFormat.SensorFormat);
         var outputFlow = RouteFormat.FrameFlow.Combine(
            CropDataProcess.GetFrameFlow(areas));
         var outputRouteFormat =
            RouteFormat.With(
               sensorFormat: outputSensor,
               frameFormat: outputFormat,
               frameFlow: outputFlow);
         // An unchanged format means the crop covers everything, so the data is left untouched.
         if (RouteFormat == outputRouteFormat)
         {
            return;
         }

         var inputStride = inputFormat.Stride;
         var inputSize = inputFormat.Size;
         var inputPadding = inputStride - inputSize;
         
         int frames = Frames;
         int validAreasCount = validAreas.Count;

         // Cropping compacts in place within the same buffer. Output never exceeds input per
         // frame, so outputOffset never passes the read position and earlier input is overwritten
         // only after it has been read.
         int inputFrameOffset = 0, outputOffset = 0;
         for (int u = 0; u < frames; u++)
         {
            for (int t = 0; t < validAreasCount; t++)
            {
               var validArea = validAreas[t];
               if (validArea.IsContiguous)
               {
                  Array.Copy(Data, inputFrameOffset + validArea.InputOffset, Data, outputOffset, validArea.CroppedSize);
                  outputOffset += validArea.CroppedSize;
               }
               else
               {
                  int inputOffset = inputFrameOffset + validArea.InputOffset, inputSourceRowSize = validArea.InputRowSize;
                  int rows = validArea.Area.Height;
                  int outputRowSize = validArea.CroppedRowSize;

                  for (int s = 0; s < rows; s++)
                  {
                     Array.Copy(Data, inputOffset, Data, outputOffset, outputRowSize);
                     inputOffset += inputSourceRowSize;
                     outputOffset += outputRowSize;
                  }
               }

               // Extra bytes that belong to a region beyond its pixels are carried along after the
               // cropped pixels.
               if (validArea.InputRegionExtraSize != 0)
               {
                  Array.Copy(Data, inputFrameOffset + validArea.InputRegionExtraOffset, Data, outputOffset, validArea.InputRegionExtraSize);
                  outputOffset += validArea.InputRegionExtraSize;
               }
            }
            // Bytes between a frame's Size and Stride are copied after every frame's regions, so
            // each output frame keeps the same layout as the output frame format.
            if (inputPadding != 0)
            {
               Array.Copy(Data, inputFrameOffset + inputSize, Data, outputOffset, inputPadding);
               outputOffset += inputPadding;
            }

            inputFrameOffset += inputStride;
         }

         // Called last because ReinterpretRouteFormat updates Size and drops the image view for
         // the new, smaller frame format.
         ReinterpretRouteFormat(outputRouteFormat);
      }

      /// <summary>
      /// Extracts a single region from frames and reinterprets. 
      /// </summary>
      /// 
      /// <remarks>
      /// Cropping will not redistribute frame supplements.
      /// </remarks>
      /// 
      /// <param name="regionToExtract"></param>
      internal void Extract(int regionToExtract)
      {
         AssertAlive();

         var inputFormat = RouteFormat.FrameFormat;
         var inputRegionFormats = inputFormat.RegionFormats;

         if (regionToExtract < 0 || regionToExtract >= inputRegionFormats.Count)
         {
            throw new ArgumentException("Invalid Region Index.");
         }

         var outputFormat = RegionExtractionDataProcess.GetOutputFrameFormat(regionToExtract, inputFormat);
         var outputSensor = RegionExtractionDataProcess.GetOutputSensorFormat(regionToExtract, RouteFormat.SensorFormat);
         var outputFlow = RouteFormat.FrameFlow.Combine(
            RegionExtractionDataProcess.GetFrameFlow(regionToExtract));
         var outputRouteFormat =
            RouteFormat.With(
               sensorFormat: outputSensor,
               frameFormat: outputFormat,
               frameFlow: outputFlow);
         if (RouteFormat == outputRouteFormat)
         {
            return;
         }

         int inputOffset = 0, outputOffset = 0;
         // Despite its name, this is the per-frame tail between Size and Stride, not row padding.
         var inputSourceRowPadding = inputFormat.Stride - inputFormat.Size;
         for (int u = 0; u < Frames; u++)
         {
            int regionOffset = 0;
            for (int t = 0; t < inputRegionFormats.Count; t++)
            {
               if (t == regionToExtract)
               {
                  // In-place compaction again: the kept region moves toward the buffer start, and
                  // the output offset never overtakes the input offset.
                  Array.Copy(Data, inputOffset + regionOffset, Data, outputOffset, inputRegionFormats[t].Stride);
                  outputOffset += inputRegionFormats[t].Stride;
               }
               regionOffset += inputRegionFormats[t].Stride;
            }
            if (inputSourceRowPadding > 0)
            {
               Array.Copy(Data, inputOffset + regionOffset, Data, outputOffset, inputSourceRowPadding);
               outputOffset += inputSourceRowPadding;
            }

            inputOffset += inputFormat.Stride;
         }

         ReinterpretRouteFormat(outputRouteFormat);
      }

      /// <summary>
      /// Changes the route data format, using the current route frame flow.
      /// </summary>
      /// 
      /// <param name="routeFormat"></param>
      /// 
      /// <exception cref="System.ArgumentNullException"><paramref name="routeFormat"/> is <c>null</c>.</exception>
      internal void ReinterpretRouteFormat(RouteDataFormat routeFormat)
      {
         AssertAlive();

         if (routeFormat == null)
         {
            throw new ArgumentNullException("routeFormat");
         }
         if (routeFormat == RouteFormat)
         {
            return;
         }

         // A change that keeps the frame format, such as only sensor or flow, leaves the data,
         // Size and image view untouched.
         if (routeFormat.FrameFormat != RouteFormat.FrameFormat)
         {
            // adjust data size
            int newSize = Frames * routeFormat.FrameFormat.Stride;
            // Shrinking never reallocates; the surplus stays as spare capacity, and only Size
            // shrinks.
            if (newSize > Data.Length)
            {
               // reallocate
               int reallocation = newSize - Data.Length;
               var data = new byte[newSize];
               Data.CopyTo(data, 0);
               Data = data;

               Interlocked.Add(ref dataConsumedTotal_, reallocation);

               if (dataMemoryTracing_.Enabled)
               {
                  Interlocked.Increment(ref dataReallocatedCount_);
               }
            }

            // Dropped even without reallocation, because the images were laid out for the old
            // region sizes and pixel type.
            if (iqlImagesView_ != null)
            {
               iqlImagesView_.Dispose();
               iqlImagesView_ = null;
               // on subsequent retrieval, iql images will get recreated
            }
            Size = newSize;
         }
         RouteFormat = routeFormat;
      }

      /// <summary>
      /// Modifies the information associated with this data regarding whether each frame of
      /// data survives the entire route or is intermediate, meaning that its processing
      /// should not complete until a subsequent frame has been acquired.
      /// </summary>
      /// 
      /// <param name="allFramesAreIntermediate">Whether all frames of data are 
      ///                                        intermediate.</param>
      internal void ReinterpretIntermediateFrames(bool allFramesAreIntermediate)
      {
         AssertAlive();

         allFramesAreIntermediate_ = allFramesAreIntermediate;
         isThisFrameIndexIntermediate_ = null;
      }

      /// <summary>
      /// Modifies the information associated with this data regarding whether each frame of
      /// data survives the entire route or is intermediate, meaning that its processing
      /// should not complete until a subsequent frame has been acquired.
      /// </summary>
      /// 
      /// <param name="isThisFrameIndexIntermediate">Tests whether a given index of data is
      ///                                            intermediate, meaning that its
      ///                                            processing should not complete until
      ///                                            a subsequent index of data has been
      ///                                            acquired.</param>
      ///      
      internal void ReinterpretIntermediateFrames(Predicate<int> isThisFrameIndexIntermediate)
      {
         AssertAlive();

         if (isThisFrameIndexIntermediate == null)
         {
            throw new ArgumentNullException("isThisFrameIndexIntermediate");
         }

         allFramesAreIntermediate_ = null;
         isThisFrameIndexIntermediate_ = isThisFrameIndexIntermediate;
      }

      /// <summary>
      /// Recycles the instance, passing along recycling calls to all data work
      /// item supplements present.
      /// </summary>
      /// 
      /// <remarks>
      /// Once an instance has been recycled, it must no longer be used unless 
      /// it is reacquired via the object manager.  Use of a recycled object is
      /// illegal and has undefined behavior.
      /// </remarks>
      internal void Recycle()
      {
         AssertAlive();

         // Flagged before entering the bin, so any later use through an old reference fails in
         // AssertAlive.
         recycled_ = true;

         if (supplements_ != null)
         {
            supplements_.ForEach(s => s.Recycle());
            // Supplements are not carried into the next use of this item; Create starts it with
            // none.
            supplements_ = null;
         }

         bool resort;
         lock (recyclingLock_)
         {
            recyclingBin_.Add(this);

            if (lifetimeTracing_.Enabled)
            {
               Interlocked.Increment(ref dataWorkItemsRecycled_);
            }

            // Only a newly added item smaller than the previous last entry can break the ascending
            // order, so the full sort runs only then. Example: lengths 4, 8 plus a new 2 triggers
            // a sort to 2, 4, 8; adding 16 does not.
            resort = recyclingBin_.Count > 1 && 
               Data.Length < recyclingBin_[recyclingBin_.Count - 2].Data.Length;
            if (resort)
            {
               recyclingBin_.Sort((x, y) => x.Data.Length.CompareTo(y.Data.Length));
            }
         }
      }

      /// <summary>
      /// Prepares the recycling bin for use by cancelling any pending attempts to
      /// empty it.
      /// </summary>
      internal static void PrepareRecyclingBin()
      {
         // Called before items are reused, so a pending emptying does not dispose the bin just
         // after it starts being used again.
         emptyRecyclingBinTimer_.Change(
            Timeout.Infinite, Timeout.Infinite);
      }

      /// <summary>
      /// Schedules the recycling bin to be emptied shortly.
      /// </summary>
      internal static void PendEmptyRecyclingBin()
      {
         // The bin is emptied 2 seconds after the last call, unless PrepareRecyclingBin cancels it
         // first.
         emptyRecyclingBinTimer_.Change(
            2 * 1000, Timeout.Infinite);
      }
      #endregion

      #region Others

      static DataWorkItem()
      {
         // trace
         if (lifetimeTracing_.Enabled)
         {
            // These timers are stored in static fields so they stay referenced and keep firing
            // every 5 seconds.
            lifetimeTracingTimer_ = new Timer(a =>
               Trace.WriteLine(
                  String.Format(CultureInfo.CurrentCulture,
                  "DataWorkItems Alive: {0} ({1} in recycling bin)",
                  dataWorkItemsAlive_, dataWorkItemsRecycled_)), null,
               TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(5));
         }

         if (dataMemoryTracing_.Enabled)
         {
            dataMemoryTracingTimer_ = new Timer(a =>
               Trace.WriteLine(
                  String.Format(CultureInfo.CurrentCulture,
                  "DataWorkItems Data Allocated: {0:G3} MB ({1} reallocations)",
                  dataConsumedTotal_ / (1024.0 * 1024), dataReallocatedCount_)), null,
                  TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(5));
         }
      }

      private static DataWorkItem Create(long id, RouteDataFormat routeFormat, int frames, bool? allFramesAreIntermediate, Predicate<int> isThisFrameIndexIntermediate, int? preallocationSize)
      {
         if (frames < 1)
         {
            throw new ArgumentOutOfRangeException("frames", frames, "Frames must be positive.");
         }
         if (!allFramesAreIntermediate.HasValue && isThisFrameIndexIntermediate == null)
         {
            throw new ArgumentException("An intermediate frame predicate is required if all frames are not of the same classification.", "isThisFrameIndexIntermediate");
         }

         // Example: 3 frames with a stride of 1000 bytes need 3000 bytes; a preallocation of 4000
         // is accepted and 2000 is rejected.
         var size = frames * routeFormat.FrameFormat.Stride;
         var allocationSize = preallocationSize ?? size;
         if (allocationSize < size)
         {
            throw new ArgumentException("The allocation frame format is smaller than the desired route format.", "allocationFrameFormat");
         }

         // attempt to recycle an item
         DataWorkItem item = null;
         lock (recyclingLock_)
         {
            if (recyclingBin_.Count != 0)
            {
               // The bin is kept sorted by ascending Data.Length, so taking the last entry reuses
               // the largest buffer and makes a reallocation below least likely.
               var index = recyclingBin_.Count - 1;

               item = recyclingBin_[index];
               recyclingBin_.RemoveAt(index);

               if (lifetimeTracing_.Enabled)
               {
                  Interlocked.Decrement(ref dataWorkItemsRecycled_);
               }
            }
         }

         if (item != null)
         {
            // Cleared first because ReinterpretIntermediateFrames, ReinterpretRouteFormat and
            // ChangeFrames below all call AssertAlive and would throw on a recycled item.
            item.recycled_ = false;
            // A recycled buffer larger than needed is kept as is; only Size reflects the
            // significant portion, so Data.Length can exceed Size for the item's whole life.
            if (allocationSize > item.Data.Length)
            {
               // need to reallocate the data

               int reallocation = allocationSize - item.Data.Length;
               var data = new byte[allocationSize];
               item.Data.CopyTo(data, 0);
               item.Data = data;

               Interlocked.Add(ref dataConsumedTotal_, reallocation);

               // The view pins the old array and its images point into it; once Data is replaced
               // they would describe stale memory.
               if (item.iqlImagesView_ != null)
               {
                  // dispose of iql images based an old pointer to data
                  item.iqlImagesView_.Dispose();
                  item.iqlImagesView_ = null;
                  // a new one will be constructed when needed
               }

               if (dataMemoryTracing_.Enabled)
               {
                  Interlocked.Increment(ref dataReallocatedCount_);
               }
            }
            item.ID = id;
            // Size is set before ChangeFrames, which returns early when the frame count already
            // matches and would otherwise leave the old item's Size in place.
            item.Size = size;
            if (allFramesAreIntermediate.HasValue)
            {
               item.ReinterpretIntermediateFrames(allFramesAreIntermediate.Value);
            }
            else
            {
               item.ReinterpretIntermediateFrames(isThisFrameIndexIntermediate);
            }
            // The route format is applied before ChangeFrames, so the new frame count is
            // multiplied by the new stride. If the frame format changed, this also drops the image
            // view built on the old layout.
            item.ReinterpretRouteFormat(routeFormat);
            // The recycled item still carries its previous frame count; this adjusts it and, with
            // the view already dropped or rebuilt, leaves Size equal to frames times stride.
            item.ChangeFrames(frames);
         }
         else
         {
            // no recycled work item was available
            item = new DataWorkItem(id, routeFormat, frames, allFramesAreIntermediate, isThisFrameIndexIntermediate, size, allocationSize);
         }

         return item;
      }

      private DataWorkItem(long id, RouteDataFormat routeFormat, int frames, bool? allFramesAreIntermediate, Predicate<int> isThisFrameIndexIntermediate, int size, int allocationSize)
      {
         ID = id;
         RouteFormat = routeFormat;
         Frames = frames;
         allFramesAreIntermediate_ = allFramesAreIntermediate;
         isThisFrameIndexIntermediate_ = isThisFrameIndexIntermediate;
         Data = new byte[allocationSize];

         Interlocked.Add(ref dataConsumedTotal_, allocationSize);

         Size = size;

         if (lifetimeTracing_.Enabled)
         {
            Interlocked.Increment(ref dataWorkItemsAlive_);
         }
      }

      private void PromoteData(RouteDataFormat routeFormat)
      {
         Debug.Assert(routeFormat != null, "Argument not null.");

         if (routeFormat == RouteFormat)
         {
            return;
         }

         var newSize = Frames * routeFormat.FrameFormat.Stride;

         // determine if we have to reallocate and by how much
         var reallocation = Math.Max(newSize - Data.Length, 0);

         // handle the promotion
         var newData = newSize > Data.Length ? new byte[newSize] : Data;
         PromoteData(Data, RouteFormat.FrameFormat, newData, routeFormat.FrameFormat, Frames);
         Data = newData;

         // update sizes
         if (reallocation != 0)
         {
            Interlocked.Add(ref dataConsumedTotal_, reallocation);
         }
         Size = newSize;

         // reinterpret after, in case a handle is necessary (which involves promoting the pixel format as an intermediate step)
         ReinterpretRouteFormat(routeFormat);

         if (reallocation != 0 && dataMemoryTracing_.Enabled)
         {
            Interlocked.Increment(ref dataReallocatedCount_);
         }

      }

      private static void PromoteData(byte[] input, FrameDataFormat inputFrameFormat, byte[] output, FrameDataFormat outputFrameFormat, int frames)
      {
         Debug.Assert(inputFrameFormat != null, "Argument not null.");
         Debug.Assert(outputFrameFormat != null, "Argument not null.");

         // Every pair of distinct pixel formats among the three is supported; the same format on
         // both sides reaches a default branch and throws, but PromoteData returns before that
         // when the formats are equal.
         switch (inputFrameFormat.PixelFormat)
         {
            case PixelFormat.Unsigned16:
               switch (outputFrameFormat.PixelFormat)
               {
                  case PixelFormat.Unsigned32:
                     PromoteUnsigned16ToUnsigned32(
                        input, inputFrameFormat,
                        output, outputFrameFormat, frames);
                     break;
                  case PixelFormat.Float32:
                     PromoteUnsigned16ToFloating32(
                        input, inputFrameFormat,
                        output, outputFrameFormat, frames);
                     break;
                  default:
                     throw new NotSupportedException("unsupported output pixel format.");
               }
               break;
            case PixelFormat.Unsigned32:
               switch (outputFrameFormat.PixelFormat)
               {
                  case PixelFormat.Unsigned16:
                     DemoteUnsigned32ToUnsigned16(
                        input, inputFrameFormat,
                        output, outputFrameFormat, frames);
                     break;
                  case PixelFormat.Float32:
                     PromoteUnsigned32ToFloating32(
                        input, inputFrameFormat,
                        output, outputFrameFormat, frames);
                     break;
                  default:
                     throw new NotSupportedException("unsupported output pixel format.");
               }
               break;
            case PixelFormat.Float32:
               switch (outputFrameFormat.PixelFormat)
               {
                  case PixelFormat.Unsigned16:
                     DemoteFloating32ToUnsigned16(
                        input, inputFrameFormat,
                        output, outputFrameFormat, frames);
                     break;
                  case PixelFormat.Unsigned32:
                     DemoteFloating32ToUnsigned32(
                        input, inputFrameFormat,
                        output, outputFrameFormat, frames);
                     break;
                  default:
                     throw new NotSupportedException("unsupported output pixel format.");
               }
               break;
            default:
               throw new NotSupportedException("unsupported input pixel data format.");
         }
      }

      private static void EmptyRecyclingBin()
      {
         List<DataWorkItem> items;
         lock (recyclingLock_)
         {
            // The bin is snapshotted and cleared under the lock, so an item is either handed out
            // by Create or disposed here, never both.
            items = recyclingBin_.ToList();
            recyclingBin_.Clear();

            if (lifetimeTracing_.Enabled)
            {
               Interlocked.Exchange(ref dataWorkItemsRecycled_, 0);
            }
         }

         // Items are disposed outside the lock so that disposing IQL images, which takes the
         // engine lock, never runs while holding recyclingLock_; Create and Recycle can proceed
         // meanwhile.
         items.ForEach(item => item.Dispose());

         // trace
         if (dataMemoryTracing_.Enabled)
         {
            Interlocked.Exchange(ref dataReallocatedCount_, 0);
         }

         DataWorkItemSupplement.EmptyRecyclingBin();

         // Runs on the timer thread after the bin was emptied; forcing a full collection returns
         // the large data arrays of the just-disposed items promptly instead of waiting for normal
         // collection pressure.
         GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
      }

      private void AssertAlive()
      {
         if (disposed_)
         {
            throw new ObjectDisposedException("DataWorkItem");
         }
         if (recycled_)
         {
            throw new InvalidOperationException("DataWorkItem has been recycled.");
         }
      }

      // data work items have an overshooting tendency with its memory consumption
      // approximation not sure why, bu current hypothesis: this larger-allocation data is reused
      private static long dataConsumedTotal_ = 0;

      private static readonly BooleanSwitch lifetimeTracing_ =
         new BooleanSwitch("DataWorkItemLifetimes", "Traces data work item lifetimes");
      private static long dataWorkItemsAlive_ = 0;
      private static long dataWorkItemsRecycled_ = 0;
      private static Timer lifetimeTracingTimer_ = null;

      private static readonly BooleanSwitch dataMemoryTracing_ =
         new BooleanSwitch("DataWorkItemDataMemory", "Traces memory consumption for data in data work items");
      private static long dataReallocatedCount_ = 0;
      private static Timer dataMemoryTracingTimer_ = null;
      #endregion // others
   }
}
