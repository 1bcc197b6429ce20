using System;
using System.Collections.Generic;
using System.Linq;
using MediaCy.IQL.ObjectManager;
using MediaCy.IQL.Spectral;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using TorleTo.SupportServices.Validation;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Corrects defective pixels, rows, columns and clusters in each region, using maps read from a
    /// defect-map file.
    /// </summary>
    internal class BlemishCorrectionWorker : DataWorker
    {
        // Version for file format
        public const Int32 Major_ = 2;
        public const Int32 Minor_ = 1;

        /// <summary>
        /// Get or sets the name of the defect file.
        /// </summary>
        public String DefectMapFullPath
        {
            get { return fileName_; }
            set
            {
                // Paths are compared with PathValidator instead of plain string equality, so two
                // spellings of one path count as the same.
                if ( !PathValidator.PathsMatch( fileName_, value ) )
                {
                    fileName_ = value;
                    UpdateFrameFlow();
                    UpdateOutputFormat();
                }
            }
        }

        /// <summary>
        /// Gets or sets the defect regions of interests.
        /// </summary>
        internal CreateDefectROI DefectiveRegions
        {
            get { return CreateDefectROI_; }
            set { CreateDefectROI_ = value; }
        }

        private Boolean SetPixelCorrectionMap( McPixelCorrection mcPixelCorrection, Int32 regionCnt )
        {
            // Counts how many map types were loaded; an operator with none is not kept.
            UInt32 state = 0;
            Int32[] defectMap;

            // Pixel
            defectMap = CreateDefectROI_.MapDefect( DefectMapType.Pixel, regionCnt );
            if ( defectMap != null )
            {
                mcPixelCorrection.AddDefectMap( defectMap, mcDefectMapType.mcDefectMapTypePixels );
                Int32[] garbage = (Int32[])(mcPixelCorrection.DefectMap[mcDefectMapType.mcDefectMapTypePixels]);
                state++;
            }

            // Row
            defectMap = CreateDefectROI_.MapDefect( DefectMapType.Row, regionCnt );
            if ( defectMap != null )
            {
                mcPixelCorrection.AddDefectMap( defectMap, mcDefectMapType.mcDefectMapTypeRows );
                Int32[] garbage = (Int32[])(mcPixelCorrection.DefectMap[mcDefectMapType.mcDefectMapTypeRows]);
                state++;
            }

            // Column
            defectMap = CreateDefectROI_.MapDefect( DefectMapType.Column, regionCnt );
            if ( defectMap != null )
            {
                mcPixelCorrection.AddDefectMap( defectMap, mcDefectMapType.mcDefectMapTypeColumns );

                Int32[] garbage = (Int32[])(mcPixelCorrection.DefectMap[mcDefectMapType.mcDefectMapTypeColumns]);
                state++;
            }
            
            // Clusters
            defectMap = CreateDefectROI_.MapDefect( DefectMapType.Clusters, (Int32)regionCnt );
            if ( defectMap != null )
            {
               
                mcPixelCorrection.AddDefectMap( defectMap, mcDefectMapType.mcDefectMapTypeClusters );
                Int32[] garbage = (Int32[])(mcPixelCorrection.DefectMap[mcDefectMapType.mcDefectMapTypeClusters]);

                state++;

                Int32 count = mcPixelCorrection.DefectiveClustersNum;
            }
            
            // True if at least one map type was loaded for this region.
            return (state != 0);
        }

        private void ClearCorrectionMap( Int32 regionCnt )
        {
            McPixelCorrection pixelCorrect;
            // Regions with no maps have no operator, so there is nothing to release.
            if ( !McPixelCorrectionList_.TryGetValue( (Int32)regionCnt, out pixelCorrect ) )
            {
                // No defect corrections, back out
                return;
            }

            // Pixel: Defect pixel release up to defect pixel max number .
            Int32[] releaseMap = CreateDefectROI_.MapDefect( DefectMapType.Pixel, regionCnt );
            
            if ( releaseMap != null )
            {                
                pixelCorrect.RemoveDefectMap( releaseMap, mcDefectMapType.mcDefectMapTypePixels );
            }

            // Row: Defect row release up to defect row max number.            
            releaseMap = CreateDefectROI_.MapDefect( DefectMapType.Row, regionCnt );
            
            if ( releaseMap != null )
            {                
                pixelCorrect.RemoveDefectMap( releaseMap, mcDefectMapType.mcDefectMapTypeRows );
            }

            // Column: Defect column release up to defect column max number.            
            releaseMap = CreateDefectROI_.MapDefect( DefectMapType.Column, regionCnt );
            
            if ( releaseMap != null )
            {
                pixelCorrect.RemoveDefectMap( releaseMap, mcDefectMapType.mcDefectMapTypeColumns );
            }

            // Clusters: Defect clusters release up to defect clusters max number.            
            releaseMap = CreateDefectROI_.MapDefect( DefectMapType.Clusters, regionCnt );
            
            if ( releaseMap != null )
            {
                pixelCorrect.RemoveDefectMap( releaseMap, mcDefectMapType.mcDefectMapTypeClusters );
            }            
        }

        /// <summary>
        /// Create instance of <see cref="BlemishCorrectionWorker"/> object type.
        /// </summary>
        public BlemishCorrectionWorker()
            : base( "Blemish Correction" )
        {
        }

        /// <summary>
        /// Called to tear down the internal processing workspace.
        /// </summary>
        internal override void OnTearDownWorkspace()
        {
            // Every loaded map is released before the dictionary is dropped.
            for ( Int32 cnt = 0; cnt < regionFormatsCount_; cnt++)
            {
                ClearCorrectionMap(cnt);
            }
            regionFormatsCount_ = 0;
            McPixelCorrectionList_.Clear();
        }

        /// <summary>
        /// Called to prepare the internal processing workspace.
        /// </summary>
        internal override void OnPrepareWorkSpace()
        {
            var targetLocate = new FileInfo( DefectMapFullPath );
            // Read blemish data from file.
            if ( InputFormat.SensorFormat != null )
            {
                var regions = InputFormat.SensorFormat.Regions;
                // The defect positions are built from the sensor regions, so a change in binning
                // or region layout means preparing again.
                var SoftBinned = new SoftBinValues( regions, regions, false, true );

                BlemishFileVersion validate = ValidVersion( targetLocate.BlemishData );
                var blemishData = new blemishValues( InputFormat.SensorFormat.SensorHeight, InputFormat.SensorFormat.SensorWidth, SoftBinned, validate );

                // Create ROI of defective region
                DefectiveRegions = new CreateDefectROI( targetLocate.BlemishData, InputFormat.SensorFormat.Orientation, blemishData );
            }
           
            targetLocate.Close();
            Int32 cnt = 0;
            McPixelCorrectionList_ = new Dictionary<int, McPixelCorrection>();
            // Region index keys the operator dictionary, and the same index is used for
            // item.Images during processing.
            regionFormatsCount_ = OutputFormat.FrameFormat.RegionFormats.Count;
            foreach ( RegionDataFormat reg in OutputFormat.FrameFormat.RegionFormats )
            {
                McPixelCorrection mcPixelCorrect = (McPixelCorrection)RouterEngine.CreateOperator( "McPixelCorrection", null, null );

                mcPixelCorrect.DefectMapHeight = reg.Height;
                mcPixelCorrect.DefectMapWidth = reg.Width;

                if ( CreateDefectROI_ != null && SetPixelCorrectionMap( mcPixelCorrect, cnt ) )
                {
                    McPixelCorrectionList_.Add( (int)cnt, mcPixelCorrect );
                }

                cnt++;
            }
        }

        /// <summary>
        /// Transforms a data <paramref name="item"/> to the format defined in <see cref="RouteDataFormat"/>.
        /// </summary>
        /// <param name="workItem">An <see cref="WorkItem"/> to be processed.</param>
        /// <param name="secondaryItem"></param>
        /// <returns>An <see cref="WorkItem"/> that results after correction is applied.</returns>
        public override DataWorkItem OnProcess( DataWorkItem workItem, DataWorkItem secondaryItem = null )
        {
            return OnBlemishCorrection( workItem );
        }

        /// <summary>
        /// Transforms an item based on the internal blemish correction maps.
        /// </summary>
        /// <param name="item">An <see cref="WorkItem"/> to be processed.</param>
        /// <returns>An new <see cref="WorkItem"/> resulting after blemish correction.</returns>
        private DataWorkItem OnBlemishCorrection( DataWorkItem item )
        {
            // Exchange the pixel format to the one specified in the format.
            item.ChangePixelFormat( OutputFormat.FrameFormat.PixelFormat );

            // Process the item.
            for ( Int32 i = 0; i < item.Frames; ++i )
            {
                for ( Int32 cnt = 0; cnt < regionFormatsCount_; cnt++ )
                {
                    // Selects frame i so correction is applied frame by frame.
                    item.Images[cnt].ActiveFrameRange = i;
                    McPixelCorrection mcPixelCorrect;
                    // Regions without an entry pass through unchanged.
                    if ( McPixelCorrectionList_.TryGetValue( (Int32)cnt, out mcPixelCorrect ) )
                    {
                        mcPixelCorrect.CorrectPixels(
                            mcPixelCorrectionType.mcPixelCorrectorUseMapsAlways,
                            mcPixelCorrectionType.mcPixelCorrectorFillPixelMapWithNearestNeighbor,
                            item.Images[cnt]);                       
                    }
                }
            }

            // return item
            return item;
        }

        /// <summary>
        /// Update the flow the processes will process this frame.
        /// </summary>
        /// <returns></returns>
        private void UpdateFrameFlow()
        {
            FrameFlow = BlemishCorrectionDataProcess.GetFrameFlow( DefectMapFullPath );
        }

        protected override RouteDataFormat CustomizeOutputFormat( RouteDataFormat format )
        {
            FrameDataFormat outputFrame = BlemishCorrectionDataProcess.GetOutputFrameFormat( DefectMapFullPath, format.FrameFormat );
            SensorDataFormat outputSensor = BlemishCorrectionDataProcess.GetOutputSensorFormat( DefectMapFullPath, format.SensorFormat );      
            return format.With( outputSensor, frameFormat: outputFrame);
        }

        private BlemishFileVersion ValidVersion( List<String> defectlist )
        {
            // The first line containing "version" in any case is taken as the version line; if
            // none exists, the file is read as old format.
            var versionIndex = defectlist.FindIndex( n => ( n.ToLower().Contains( "version" ) ) );
            if ( versionIndex == -1 )
            {
                // Special case to distinguish from old format file.
                return new BlemishFileVersion( -1, -1, true );
            }

            // retrieve the version string
            String verString = defectlist[versionIndex];

            // Special case to distinguish from old format file.
            if ( verString[0].CompareTo( '#' ) == 0 )
            {
                return new BlemishFileVersion( -1, -1, true );
            }

            // split it
            String[] parsedVersion = verString.Split( new Char[] {','}, StringSplitOptions.RemoveEmptyEntries );

            // Any count other than three fields is rejected.
            if ( parsedVersion.Count() != 3 )
            {
                return new BlemishFileVersion( -1, -1, true );
            }

            // Get version component values
            Int32 majorV = -1;
            Int32 minorV = -1;

            // The expected layout is label, major, minor.
            String temp = parsedVersion[1];
            if ( !Int32.TryParse( temp, out majorV ) )
            {
                return new BlemishFileVersion( majorV, minorV, true );
            }
            temp = parsedVersion[2];
            if ( !Int32.TryParse( temp, out minorV ) )
            {
                return new BlemishFileVersion( majorV, minorV, true );
            }

            // Determine if file has cluster information in old format
            // First off, let's see if specific strings exist
            var definitiveIndex = defectlist.FindIndex( n => ( n.Contains( "Cluster Defects" ) ) );
            var headerIndex = defectlist.FindIndex( n => ( n.Contains( "ID,Type,Column,Row,Length" ) ) );

            // Both the cluster section title and its header line must be present for the file to
            // count as having clusters in this layout.
            Boolean arSelected = ( definitiveIndex != -1 && headerIndex != -1 );

            // Restrict invalid combinations
            if ( majorV < 2 )
            {
                // If old format, we should have specific cluster info
                if ( arSelected )
                {
                    return new BlemishFileVersion( majorV, minorV, true );
                }
            }
            if ( majorV >= 2 )
            {
                // From version 2 on, the cluster section is required.
                if ( !arSelected )
                {
                    return new BlemishFileVersion( majorV, minorV, true );
                }
            }

            // Return the version structure.
            if (majorV <= 2)
                return new BlemishFileVersion( majorV, minorV, false);
            else
                return new BlemishFileVersion( majorV, minorV, true);
        }

        private String fileName_ = String.Empty;

        #region Members
        private Dictionary<Int32, McPixelCorrection> McPixelCorrectionList_;        
        private CreateDefectROI CreateDefectROI_;

        private Int32 regionFormatsCount_ = 0;
        #endregion
    }
}
