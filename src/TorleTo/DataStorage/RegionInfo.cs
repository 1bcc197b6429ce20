using System.Collections.Generic;
using TorleTo.SensingDevices;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// One region of a frame set as the footer describes it.
    /// </summary>
    public class RegionInfo
    {
        internal RegionInfo(long id, RegionOfInterest region, IList<long> metaFormats)
        {
            ID = id;
            Region = region;
            MetaFormats = metaFormats;
        }

        public long ID { get; }
        /// <summary>Ids of the metadata blocks that belong to this region alone.</summary>
        public IList<long> MetaFormats { get; }
        internal RegionOfInterest Region { get; }
    }
}
