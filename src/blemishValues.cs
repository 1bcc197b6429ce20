namespace TorleTo.DataProcessing
{
	using System;

    using TorleTo.DataStorage;
    using TorleTo.SensingDevices;

    /// <summary>
	/// blemish read data structure
	/// </summary>
	public class blemishValues
	{
		#region fields

		/// <summary>
		/// Kept as height and width of the chip and exposed as the active area.
		/// </summary>
		private int ChipHeight;

		private int ChipWidth;

		private RegionOfInterestCollection inputRegions_;

		#endregion

		#region constructors

		/// <summary>
		/// Initializes a new instance of the class with the chip dimensions, the soft bin
		/// regions and the blemish file version.
		/// </summary>
		/// <param name="chipHeight">Chip Height with duts arranged</param>
		/// <param name="chipWidth">Chip Width with duts arranged</param>
		/// <param name="softBinValues">Region Of interests with the soft bin values</param>
		/// <param name="blemishFileVersion">Version of the blemish file</param>
		public blemishValues(int chipHeight, int chipWidth, SoftBinValues softBinValues,
            BlemishFileVersion blemishFileVersion)
		{
			this.ChipHeight = chipHeight;
			this.ChipWidth = chipWidth;
            // Holds the collection from SoftBinValues itself, so later changes to it are visible
            // here.
            this.inputRegions_ = softBinValues.SensingRois;
            this.Version = blemishFileVersion;
		}

		#endregion

		#region statements

        #region version

        /// <summary>
        /// Gets the version of the blemish file
        /// </summary>
        public BlemishFileVersion Version { get; private set; }

        #endregion Version

        #region InputRegions

        /// <summary>
		/// Gets Input region of interests with the softbin names encapsulated
		/// inside them
		/// </summary>
		public RegionOfInterestCollection InputRegions
		{
            get { return this.inputRegions_; }
		}

		#endregion

		#region ActiveAreaHeight

		/// <summary>
		/// Chip Height with duts arranged
		/// </summary>
		public int ActiveAreaHeight
		{
			get { return this.ChipHeight; }
		}

		#endregion

		#region ActiveAreaWidth

		/// <summary>
		/// Chip Width with duts arranged
		/// </summary>
		public int ActiveAreaWidth
		{
			get { return this.ChipWidth; }
		}

		#endregion

		#endregion
	}
}
