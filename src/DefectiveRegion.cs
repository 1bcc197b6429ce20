namespace TorleTo.DataProcessing
{
    #region using Directives

    using System;
    using System.Linq;
    using TorleTo.SensingDevices;
    using MediaCy.IQL.Spectral;
    #endregion

    #region DefectiveRegion Class Definition

    /// <summary>
    /// Represents Region of interests in defect processing
    /// </summary>
    internal class DefectiveRegion : RegionOfInterest
    {
        #region DefectiveRegion

        /// <summary>
        /// Initializes a new instance of the DefectiveRegion Class 
        /// </summary>
        internal DefectiveRegion(int x,int width,int xBinning,int y,int height,int yBinning,DefectMapType defectMapType,int id,Boolean isClusterType)
            : base(x, width, xBinning, y, height, yBinning)
        {
            this.MapType = defectMapType;
            this.ID = id;
            this.IsClusterType = isClusterType;
        }
        #endregion

        #region member functions

        #region GetmcDefectMapType

        /// <summary>
        /// Obtain the defect map type from the mcDefectMapType
        /// </summary>
        internal mcDefectMapType GetMcDefectMapType()
        {
            // Maps the local map type onto the MediaCy IQL type one to one.
            switch (this.MapType)
            {
                case DefectMapType.Pixel:
                    return mcDefectMapType.mcPixelType;

                case DefectMapType.Row:
                    return mcDefectMapType.mcRowType;

                case DefectMapType.Column:
                    return mcDefectMapType.mcColumnType;

                case DefectMapType.Clusters:
                    return mcDefectMapType.mcClusterType;
           }
            // Any other map type gives -1, which no listed IQL type uses; callers must check it.
            return (mcDefectMapType)(-1);
        }
        #endregion
        #endregion

        #region Properties

        #region IsClusterType
        /// <summary>
        /// Gets a value indicating whether clusters are of this type
        /// </summary>
        internal Boolean IsClusterType { get; private set; }

        #endregion

        #region MapType

        /// <summary>
        /// The defect map type associated with this ROI
        /// </summary>
        internal DefectMapType MapType { get; private set; }

        #endregion

        #region ID

        /// <summary>
        /// ID assocated with this ROI
        /// </summary>
        internal Int32 ID { get; private set; }

        #endregion
        #endregion
    }
    #endregion
}
