namespace TorleTo.DataProcessing
{
	#region Using Directives

    using System.Collections.Generic;
    using System.Xml.Linq;
	
	#endregion

	#region ClusterDefects class

	/// <summary>
	/// Class whose purpose is to express a collection of pixels in form of cluster
	/// </summary>
	internal class ClusterDefects
	{
		#region ClusterDefects

		/// <summary>
		/// Class represtation for a collecction of pixels
		/// </summary>
		internal ClusterDefects(int id, int width, int height)
		{
			this.ID = id;
			this.Values = new Dictionary<int, Pixel>();
			this.Width = width;
			this.Height = height;
		}

		#endregion

		#region Properties

		/// <summary>
		/// ID
		/// </summary>
		internal int ID { get; private set; }

		/// <summary>
		/// cluster width abounding the given defects
		/// </summary>
		internal int Width { get; private set; }

		/// <summary>
		/// cluster height abounding the given defects
		/// </summary>
		internal int Height { get; private set; }

		/// <summary>
		/// Pixel values collected so far
		/// </summary>
		internal Dictionary<int, Pixel> Values { get; private set; }

		#endregion

		#region member functions

		#region AddClusterValues

		/// <summary>
		/// Adding Values inside the given cluster in the form of pixels
		/// </summary>
		internal bool AddClusterValues(ClusterDefectsValues value)
		{
			// Values for another cluster are refused and the dictionary is left unchanged.
			if (value.ID != this.ID)
			{
				return false;
			}

			int pixelValue;

			foreach (Pixel p in value.Pixels)
			{
				// Key is the row-major index within the cluster, e.g. width 10 and pixel (3,2)
				// gives 23; a repeated pixel replaces the earlier entry.
				pixelValue = p.X + (this.Width * p.Y);
				this.Values[pixelValue] = p;
			}
			return true;
		}

		#endregion

		#endregion
	}

    #endregion
}
