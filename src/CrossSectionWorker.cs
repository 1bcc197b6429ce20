/*
 * Reduces the regions of each incoming work item to cross sections. Along rows or columns, each
 * frame goes through the McCrossSections operator. Over frames, every region of a frame is
 * collapsed to one value and the values are gathered into a rolling window of
 * FrameCrossSectionSize slots. Changing Direction, Method or FrameCrossSectionSize recomputes the
 * frame flow and output format, and OnPrepareWorkSpace must run before OnProcess to reset the
 * window state and create the operator. In frames mode the window, its metadata copy and its
 * counters live in fields, so results carry over from one OnProcess call to the next until the
 * workspace is prepared again.
 */
using System;
using System.Linq;
using System.Text;
using MediaCy.IQL.Engine;
using MediaCy.IQL.ObjectManager;
using MediaCy.IQL.Spectral;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    internal class CrossSectionWorker : DataWorker
    {
        /// <summary>
        /// Get or sets the current <see cref="CrossSectionDirection"/>.
        /// </summary>
        internal CrossSectionDirection Direction
        {
            get { return direction_; }
            set
            {
                // Only a real change rebuilds the frame flow and output format, so assigning the
                // current value does nothing.
                if ( direction_ != value )
                {
                    direction_ = value;
                    UpdateFrameFlow();
                    UpdateOutputFormat();
                }
            }
        }

        /// <summary>
        /// Gets or sets the current <see cref="CrossSectionMethod"/>.
        /// </summary>
        internal CrossSectionMethod Method
        {
            get { return method_; }
            set
            {
                if ( method_ != value )
                {
                    method_ = value;
                    UpdateFrameFlow();
                    UpdateOutputFormat();
                }
            }
        }

        /// <summary>
        /// Get or sets the index of the selected regionOfInterest.
        /// </summary>
        internal int SelectedRoi
        {
            get { return selectedRoi_; }
            set
            {
                // Unlike the other settings, the selection leaves the frame flow and output format
                // alone; it is read on each OnProcess call, where -1 means every region and any
                // other value processes just that region.
                if ( selectedRoi_ != value )
                {
                    selectedRoi_ = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="Int32"/> value stating the number of frames to be sent to the data-target at a time.
        /// </summary>
        public Int32? FrameCrossSectionSize
        {
            get { return frameCrossSectionSize_; }
            set
            {
                // The comparison is between nullable values, so going from null to 10 counts as a
                // change.
                if ( frameCrossSectionSize_ != value )
                {
                    frameCrossSectionSize_ = value;
                    UpdateFrameFlow();
                    UpdateOutputFormat();
                }
            }
        }

        /// <summary>
        /// Create instance of <see cref="CrossSectionWorker"/> object type.
        /// </summary>
        public CrossSectionWorker()
            : base( "Cross Section" )
        {
            // Set the default value
            SelectedRoi = -1;
            // SelectedRoi already holds -1, so only this assignment triggers the first flow and
            // format update; later code casts the size to Int32 and needs it to have a value.
            FrameCrossSectionSize = 10;
        }

        /// <summary>
        /// Called to tear down the internal processing workspace.
        /// </summary>
        internal override void OnTearDownWorkspace()
        {
            if ( crossSectionFramesWorkspace_ != null)
                crossSectionFramesWorkspace_.Dispose();
        }
        
        /// <summary>
        /// Called to prepare the internal processing workspace.
        /// </summary>
        internal override void OnPrepareWorkSpace()
        {
            // All rolling window state starts over here, so a re-prepared worker begins with an
            // empty window instead of continuing the previous scroll.
            outputDataOffset_ = 0;
            processedFrames_ = 0;
            metaDataSize_ = 0;
            isScrolling_ = false;
            shiftRequired_ = false;
            // Size of the metadata block that follows each frame's pixel data; zero turns off all
            // metadata copying and the metadata supplement.
            metaDataSize_ = InputFormat.FrameFormat.MetadataFormat.Size;

            if ( Direction == CrossSectionDirection.OverFrames )
            {
                // A single output frame kept across calls; each of its regions holds the window of
                // collapsed values, one pixel per slot.
                crossSectionFramesWorkspace_ = DataWorkItem.Create( 1, OutputFormat, 1, false );
                if ( metaDataSize_ != 0 )
                {
                    // One metadata slot per window position, e.g. 10 slots of 64 bytes give 640
                    // bytes.
                    frameCrossSectionMetadataBuffer_ = new Byte[metaDataSize_ * (Int32)FrameCrossSectionSize];
                }
                
            }

            McCrossSection_ = (McCrossSections)RouterEngine.CreateOperator( "McCrossSections", null, null );
            McCrossSection_.CollapseAxes = CrossSectionsCollapseAxes( Direction );
            McCrossSection_.ResultDataType = ResultDataType();
        }

        /// <summary>
        /// Transforms a data <paramref name="item"/> to the format defined in <see cref="RouteDataFormat"/>.
        /// </summary>
        /// <param name="workItem">An <see cref="WorkItem"/> to be processed.</param>
        /// <param name="secondaryItem"></param>
        /// <returns>An <see cref="WorkItem"/> that results after correction is applied.</returns>
        public override DataWorkItem OnProcess( DataWorkItem workItem, DataWorkItem secondaryItem = null )
        {
            DataWorkItem outItem = null;
            // Exchange the pixel format to the one specified in the format.
            workItem.ChangePixelFormat( OutputFormat.FrameFormat.PixelFormat );

            // The collapse axis set in OnPrepareWorkSpace picks the path, so a Direction change
            // takes effect here only after the workspace is prepared again.
            if ( McCrossSection_.CollapseAxes == mcCrossSectionsCollapseAxes.mcCrossSectionsCollapseAxisCollapseFrames )
            {
                outItem = OnFramesCrossSectionCorrection( workItem );
            }
            else
            {
                // Process the item.
                outItem = OnCrossSectionCorrection( workItem );
            }

            // update counter and return item
            processedFrames_ += workItem.Frames;

            return outItem;
        }

        /// <summary>
        /// Update the flow the processes will process this frames.
        /// </summary>
        /// <returns></returns>
        private void UpdateFrameFlow()
        {
            // The window size matters only when collapsing frames, so other directions pass null
            // to the flow and format helpers.
            Int32? frameSize = Direction == CrossSectionDirection.OverFrames ? FrameCrossSectionSize : null;
            this.FrameFlow = CrossSectionDataProcess.GetFrameFlow( Direction, Method, frameSize );
        }

        protected override RouteDataFormat CustomizeOutputFormat( RouteDataFormat format )
        {
            Int32? frameSize = Direction == CrossSectionDirection.OverFrames ? FrameCrossSectionSize : null;
            FrameDataFormat outputFrame = CrossSectionDataProcess.GetOutputFrameFormat( Direction, Method, frameSize, format.FrameFormat );
            SensorDataFormat outputSensor = CrossSectionDataProcess.GetOutputSensorFormat( Direction, Method, frameSize, format.SensorFormat );
            return format.With( sensorFormat: outputSensor, frameFormat: outputFrame);
        }

        private void AddSupplement( DataWorkItem workItem, Int32 capacity, Int32 contained )
        {
            // capacity is the window length and contained is how many slots hold real data; the
            // whole metadata buffer is copied, including slots that only repeat the newest frame's
            // metadata.
            var supplement = FrameCrossSectionSupplement.Create( InputFormat.FrameFormat.MetadataFormat, capacity, contained );
            Buffer.BlockCopy( frameCrossSectionMetadataBuffer_, 0, supplement.Data, 0, frameCrossSectionMetadataBuffer_.Length);
            workItem.AddSupplement( supplement );
        }

        private void HandleFrameMetadata( DataWorkItem workItem, Int32 offset, Int32 index, Boolean scrolling, Boolean shiftRequired )
        {
            var size = (Int32)FrameCrossSectionSize;
            // Before the window is full, the frame's metadata goes into slot index and is also
            // copied into every later slot, so unfilled slots mirror the latest frame; e.g. with
            // size 10, index 3 writes slots 3 to 9.
            if ( !scrolling ) 
            {
                Buffer.BlockCopy( workItem.Data, offset, frameCrossSectionMetadataBuffer_, index * metaDataSize_, metaDataSize_ );
                for ( Int32 x = index + 1; x < size; x++ )
                {
                    Buffer.BlockCopy( workItem.Data, offset, frameCrossSectionMetadataBuffer_, x * metaDataSize_, metaDataSize_ );
                }
            }
            else
            {
                if ( shiftRequired )
                {
                    // Drops the oldest slot by moving slots 1 to size-1 down one position; skipped
                    // after an intermediate frame, whose slot is overwritten instead.
                    Buffer.BlockCopy( frameCrossSectionMetadataBuffer_, metaDataSize_, frameCrossSectionMetadataBuffer_, 0, metaDataSize_ * (size - 1 ));
                }
                // While scrolling, the newest metadata always lands in the last slot.
                Buffer.BlockCopy( workItem.Data, offset, frameCrossSectionMetadataBuffer_, metaDataSize_ * (size - 1), metaDataSize_ ); 
            }
        }

        private UInt16 AverageRegion16( DataWorkItem workItem, Int32 offset, Int32 elements )
        {
            // The total is a Double in every helper, so summing many pixels does not wrap an
            // integer accumulator; values are read back to back from offset, 2 bytes each here and
            // 4 bytes in the 32-bit and float helpers.
            Double total = 0;
            for ( Int32 j = 0; j < elements; ++j )
            {
                total += BitConverter.ToUInt16( workItem.Data, ( j * 2 ) + offset );
            }
            // The cast drops the fraction, e.g. values 1, 2 and 2 give 5 / 3, stored as 1.
            return (UInt16)(total / elements);
        }

        private UInt32 AverageRegion32( DataWorkItem workItem, Int32 offset, Int32 elements )
        {
            Double total = 0;
            for (  Int32 j = 0; j < elements; ++j )
            {
                total += BitConverter.ToUInt32( workItem.Data, ( j * 4 ) + offset );
            }
            return (UInt32)( total / elements );
        }

        private Single AverageRegionFloat( DataWorkItem workItem, Int32 offset, Int32 elements )
        {
            Double total = 0;
            for (  Int32 j = 0; j < elements; ++j )
            {
                total += BitConverter.ToSingle( workItem.Data, ( j * 4 ) + offset );
            }
            return (Single)( total / elements );
        }

        private UInt16 SumRegion16( DataWorkItem workItem, Int32 offset, Int32 elements )
        {
            Double total = 0;
            for ( Int32 j = 0; j < elements; ++j )
            {
                total += BitConverter.ToUInt16( workItem.Data, ( j * 2 ) + offset );
            }
            // The total is cast to the pixel's own width, so it has to fit in 16 bits to be stored
            // as is.
            return (UInt16)total;
        }

        private UInt32 SumRegion32( DataWorkItem workItem, Int32 offset, Int32 elements )
        {
            Double total = 0;
            for ( Int32 j = 0; j < elements; ++j )
            {
                total += BitConverter.ToUInt32( workItem.Data, ( j * 4 ) + offset );
            }
            return (UInt32)total;
        }

        private Single SumRegionFloat( DataWorkItem workItem, Int32 offset, Int32 elements )
        {
            Double total = 0;
            for ( Int32 j = 0; j < elements; ++j )
            {
                total += BitConverter.ToSingle( workItem.Data, ( j * 4 ) + offset );
            }
            return (Single)total;
        }

        /// <summary>
        /// Transforms an item add a new dimension cross sectioning.
        /// </summary>
        /// <param name="item">An <see cref="WorkItem"/> to be processed.</param>
        /// <returns>An new <see cref="WorkItem"/> resulting after cross sectioning is added.</returns>
        private DataWorkItem OnFramesCrossSectionCorrection( DataWorkItem item )
        {
            // format values
            Int32 pixelSize = PixelDataFormatInfo.Get( item.RouteFormat.FrameFormat.PixelFormat ).Size;
            Int32 selectedRoi = 0;
            // By default every region is processed; a SelectedRoi narrows the loop to that single
            // region.
            Int32 activeRegion = item.RouteFormat.FrameFormat.RegionFormats.Count;
            if ( SelectedRoi != -1 )
            {
                selectedRoi = SelectedRoi;
                activeRegion = SelectedRoi + 1;
            }

            // Starts at the first frame's metadata, which follows its Size bytes of pixel data,
            // and advances one input stride per frame.
            var srcMetadataSize = item.RouteFormat.FrameFormat.Size;
            var isIntermediateFrame = false;
            var frameOffset = 0;

            var supplementAdded = false;

            // process all frames
            for ( Int32 i = 0; i < item.Frames; ++i )
            {
                // Both offsets start at the selected region, after the strides of the ones before it.
                Int32 offset = OutputFormat.FrameFormat.RegionFormats.Take( selectedRoi ).Sum( r => r.Stride ); // offset inside outframe
                Int32 offsetSrc = item.RouteFormat.FrameFormat.RegionFormats.Take( selectedRoi ).Sum( r => r.Stride ); // offset inside inframe

                // An intermediate frame refines the value in the current slot instead of opening a
                // new one: neither outputDataOffset_ nor the shift flag advance for it.
                isIntermediateFrame = item.IsIntermediateFrame( i );

                // At most one status supplement is added per item, at its first non-intermediate
                // frame.
                if ( !isIntermediateFrame && !supplementAdded )
                {
                    var scanInfo = UpdateStatusSupplement.Create();
                    item.AddSupplement( scanInfo );
                    supplementAdded = true;
                }

                // correct all roi
                for ( Int32 roi = selectedRoi; roi < activeRegion; ++roi )
                {
                    // get number of pixels inside region
                    Int32 pixels = item.RouteFormat.FrameFormat.RegionFormats[roi].Width * item.RouteFormat.FrameFormat.RegionFormats[roi].Height;

                    // process region, depending on pixel format
                    Byte[] tmpOutValue = null;

                    // Average uses the averaging helpers and any other method sums. Only UInt32,
                    // UInt16 and Float32 set tmpOutValue; another pixel format leaves it null and
                    // the copy below throws ArgumentNullException.
                    if ( Method == CrossSectionMethod.Average )
                    {

                        switch ( item.RouteFormat.FrameFormat.PixelFormat )
                        {
                            case PixelDataFormat.UInt32:
                                // offsetSrc points at the region inside a frame and frameOffset at
                                // the frame, so their sum is this frame's copy of the region.
                                tmpOutValue = BitConverter.GetBytes( AverageRegion32( item, offsetSrc + frameOffset, pixels ) );
                                break;
                            case PixelDataFormat.UInt16:
                                tmpOutValue = BitConverter.GetBytes( AverageRegion16( item, offsetSrc + frameOffset, pixels ) );
                                break;
                            case PixelDataFormat.Float32:
                                tmpOutValue = BitConverter.GetBytes( AverageRegionFloat( item, offsetSrc + frameOffset, pixels ) );
                                break;
                        }
                    }
                    else
                    {
                        switch ( item.RouteFormat.FrameFormat.PixelFormat )
                        {
                            case PixelDataFormat.UInt32:
                                tmpOutValue = BitConverter.GetBytes( SumRegion32( item, offsetSrc + frameOffset, pixels ) );
                                break;
                            case PixelDataFormat.UInt16:
                                tmpOutValue = BitConverter.GetBytes( SumRegion16( item, offsetSrc + frameOffset, pixels ) );
                                break;
                            case PixelDataFormat.Float32:
                                tmpOutValue = BitConverter.GetBytes( SumRegionFloat( item, offsetSrc + frameOffset, pixels ) );
                                break;
                        }
                    }

                    // copy result into frame
                    if ( !isScrolling_ )
                    {
                        // While filling, the value goes into the next free slot of the region,
                        // e.g. UInt16 with outputDataOffset_ 6 writes the fourth slot.
                        Buffer.BlockCopy( tmpOutValue, 0, crossSectionFramesWorkspace_.Data, outputDataOffset_ + offset, pixelSize );
                    }
                    else
                    {
                        if( shiftRequired_ )
                        {
                            // The region's values move one pixel toward its start, dropping the
                            // oldest; skipped after an intermediate frame so its provisional value
                            // is replaced in place.
                            Buffer.BlockCopy( crossSectionFramesWorkspace_.Data, pixelSize + offset, crossSectionFramesWorkspace_.Data, offset, OutputFormat.FrameFormat.RegionFormats[roi].Size - pixelSize );
                        } 
                        // The newest value always takes the last pixel of the region.
                        Buffer.BlockCopy( tmpOutValue, 0, crossSectionFramesWorkspace_.Data, OutputFormat.FrameFormat.RegionFormats[roi].Size + offset - pixelSize, pixelSize );
                    }
                    
                    // increment target offset to next region
                    offset += OutputFormat.FrameFormat.RegionFormats[roi].Stride;

                    // increment source offset to next region
                    offsetSrc += item.RouteFormat.FrameFormat.RegionFormats[roi].Stride;
                }

                // increment source offset to next frame
                frameOffset += item.RouteFormat.FrameFormat.Stride;

                // copy metadata from src to target
                if ( metaDataSize_ != 0 )
                {
                    // outputDataOffset_ / pixelSize is the slot of the pixel just written, e.g. 6
                    // / 2 gives slot 3.
                    HandleFrameMetadata( item, srcMetadataSize, outputDataOffset_ / pixelSize , isScrolling_, shiftRequired_ );
                }

                // Read by the next frame, possibly in the next OnProcess call: shift only when the
                // frame just written was complete.
                shiftRequired_ = !isIntermediateFrame;
                srcMetadataSize += item.RouteFormat.FrameFormat.Stride;

                if ( !isIntermediateFrame && !isScrolling_ )
                {
                    outputDataOffset_ += pixelSize;
                    // The window is full when the slot offset reaches region 0's byte size, e.g.
                    // 10 UInt16 slots at 20 bytes; isScrolling_ then stays true until
                    // OnPrepareWorkSpace.
                    if (outputDataOffset_ == OutputFormat.FrameFormat.RegionFormats[0].Size )
                    {
                        isScrolling_ = true;
                    }
                }
            }

            if (metaDataSize_ != 0)
            {
                // An intermediate last frame has filled a slot that outputDataOffset_ does not
                // count yet, e.g. 3 complete frames plus one intermediate report 4 of 10 slots.
                var adjustment = item.IsIntermediateFrame( item.Frames-1 ) ? 1 : 0;
                AddSupplement( item, (Int32)FrameCrossSectionSize , isScrolling_ ? (Int32)FrameCrossSectionSize : outputDataOffset_ / pixelSize + adjustment );
            }

            // While filling, the output is always marked intermediate; once scrolling, it takes
            // the flag of the last input frame.
            item.ReinterpretIntermediateFrames( !isScrolling_ ? true : isIntermediateFrame );
            item.ReinterpretRouteFormat( OutputFormat );
            item.ChangeFrames( 1 );

            // Only the pixel data, OutputFormat.FrameFormat.Size bytes, comes from the workspace,
            // which keeps its contents so the next call continues the same window.
            Buffer.BlockCopy( crossSectionFramesWorkspace_.Data, 0, item.Data, 0, OutputFormat.FrameFormat.Size);
       
            // return new item
            return item;
        }

        /// <summary>
        /// Transforms an item by cross sectioning each of its regions of interest.
        /// </summary>
        /// <param name="item">An <see cref="WorkItem"/> to be processed.</param>
        /// <returns>An new <see cref="WorkItem"/> resulting after cross sectioning.</returns>
        private DataWorkItem OnCrossSectionCorrection( DataWorkItem item )
        {
            // Running byte positions in the output and input layouts; each frame advances them by
            // Size plus metaDataSize_, which lands on a frame's metadata when its stride is its
            // Size plus metaDataSize_.
            Int32 targetOffset = 0;
            Int32 offset = 0;

            McImage activeMcImage;
            var selectedRoi = 0;
            var activeRegion = item.RouteFormat.FrameFormat.RegionFormats.Count;
            if ( SelectedRoi != -1 )
            {
                selectedRoi = SelectedRoi;
                activeRegion = SelectedRoi + 1;
            }

            for ( Int32 i = 0; i < item.Frames; ++i )
            {
                // Results are written back into the same buffer at the output frame stride; the
                // collapsed output is smaller, so it never reaches a frame not yet read.
                Int32 offsetFrame = i * OutputFormat.FrameFormat.Stride + OutputFormat.FrameFormat.RegionFormats.Take( selectedRoi ).Sum( r => r.Stride );
                #region Correct all regions of interests

                for ( Int32 roi = selectedRoi; roi < activeRegion; ++roi )
                {
                    // The area covers the whole input region; ActiveFrameRange then selects frame
                    // i of that region's image.
                    McCrossSection_.Aoi = CreateLongBox3D( InputFormat.FrameFormat.RegionFormats[roi] );
                    item.Images[roi].ActiveFrameRange = i;

                    var tmpImage = item.Images[roi];
                    var tmpMethod = Method;
                    // Process statistics.
                    switch ( tmpMethod )
                    {
                        case CrossSectionMethod.Sum:
                            activeMcImage = McCrossSection_.SectionsSum(true, tmpImage);
                            break;

                        case CrossSectionMethod.Average:
                            activeMcImage = McCrossSection_.SectionsAverage(true, tmpImage);
                            break;

                        // Methods other than Sum fall back to averaging here.
                        default:
                            activeMcImage = McCrossSection_.SectionsAverage(true, tmpImage);
                            break;
                    }

                    McRegionAccess McRegionResult = activeMcImage.CreateRegionAccess( Type.Missing, -1, -2, -1, -1, -1, -1 );
                    // Copy results from the McRegionResult to the regionImage
                    var ptr = McRegionResult.GetLinePointer( 0, false );
                    System.Runtime.InteropServices.Marshal.Copy( ptr, item.Data, offsetFrame, OutputFormat.FrameFormat.RegionFormats[roi].Size );
                  
                    offsetFrame += OutputFormat.FrameFormat.RegionFormats[roi].Stride;
                }

                if ( metaDataSize_ != 0 )
                {
                    // E.g. input Size 1000, output Size 40 and metadata 16: frame 0 copies from
                    // 1000 to 40, frame 1 from 2016 to 96.
                    targetOffset += OutputFormat.FrameFormat.Size;
                    offset += item.RouteFormat.FrameFormat.Size;
                    //copy metadata from src to target
                    Buffer.BlockCopy( item.Data, offset, item.Data, targetOffset, metaDataSize_ );
                    offset += metaDataSize_;
                    targetOffset += metaDataSize_;
                }

                #endregion
            }
            
            // Only the format is reinterpreted; unlike the frames path, the frame count stays that
            // of the input.
            item.ReinterpretRouteFormat( OutputFormat );
            return item;
        }

        private MediaCy.IQL.ObjectManager.LONGBOX3D CreateLongBox3D( RegionDataFormat format, Int32 frames = 0 )
        {
            // Bounds are inclusive, so a 640 × 480 region gives x 0 to 639 and y 0 to 479; frames
            // defaults to 0, a single plane.
            var Rect = new MediaCy.IQL.ObjectManager.LONGBOX3D();
            Rect.xmax = format.Width - 1;
            Rect.ymax = format.Height - 1;
            Rect.xmin = 0;
            Rect.ymin = 0;
            Rect.zmax = frames;
            Rect.zmin = 0;
            return Rect;
        }

        /// <summary>
        /// Creates a <see cref="McCrossSectionsCollapseAxes"/> based on a <param name="operatorAxes"/>.
        /// </summary>
        /// <param name="operatorAxes">A <see cref="CrossSectionDirection"/> to be processed.</param>
        /// <returns>An <see cref="McCrossSectionsCollapseAxes"/> according to the <param name="operatorAxes"/>.</returns>
        private mcCrossSectionsCollapseAxes CrossSectionsCollapseAxes( CrossSectionDirection operatorAxes )
        {
            switch ( operatorAxes )
            {
                case CrossSectionDirection.OverColumns:
                    return mcCrossSectionsCollapseAxes.mcCrossSectionsCollapseAxisCollapseColumns;

                case CrossSectionDirection.OverRows:
                    return mcCrossSectionsCollapseAxes.mcCrossSectionsCollapseAxisCollapseRows;

                case CrossSectionDirection.OverFrames:
                    return mcCrossSectionsCollapseAxes.mcCrossSectionsCollapseAxisCollapseFrames;

                default:
                    // Directions not listed fall back to collapsing columns.
                    return mcCrossSectionsCollapseAxes.mcCrossSectionsCollapseAxisCollapseColumns;
            }
        }

        /// <summary>
        /// Gets resulting data type.
        /// </summary>
        /// <returns>An <see cref="McCrossSectionsResultDataType"/> according to the <see cref="McCrossSectionsResultDataType"/>.</returns>
        private mcCrossSectionsResultDataType ResultDataType()
        {
            switch ( OutputFormat.FrameFormat.PixelFormat )
            {
                case PixelDataFormat.Float32:
                    return mcCrossSectionsResultDataType.mcCrossSectionsResultFloat32;
                case PixelDataFormat.UInt32:
                    return mcCrossSectionsResultDataType.mcCrossSectionsResultUInt32;
                case PixelDataFormat.UInt16:
                    return mcCrossSectionsResultDataType.mcCrossSectionsResultUInt16;
                default:
                    // Pixel formats without a matching result type get byte results.
                    return mcCrossSectionsResultDataType.mcCrossSectionsResultByte8;
            }
        }

        // Private non properties members
        private Int32? frameCrossSectionSize_;
        private DataWorkItem crossSectionFramesWorkspace_;
        private McCrossSections McCrossSection_;
        private CrossSectionDirection direction_ = CrossSectionDirection.OverFrames;
        private CrossSectionMethod method_ = CrossSectionMethod.Average;
        /// <summary>
        /// -1 selects every region.
        /// </summary>
        private Int32 selectedRoi_ = -1;
        private Byte[] frameCrossSectionMetadataBuffer_;
        private Int64 processedFrames_;
        private Int32 metaDataSize_;
        /// <summary>
        /// Set once the window is full; only OnPrepareWorkSpace clears it.
        /// </summary>
        private Boolean isScrolling_;
        /// <summary>
        /// Byte offset of the next window slot inside each region, always a multiple of the pixel
        /// size.
        /// </summary>
        private Int32 outputDataOffset_;
        /// <summary>
        /// True when the last frame written was complete, so the next scrolling write shifts first.
        /// </summary>
        private Boolean shiftRequired_;
    }
}
