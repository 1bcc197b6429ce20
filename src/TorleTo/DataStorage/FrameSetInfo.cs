using System.Collections.Generic;
using TorleTo.SensingDevices;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// Frames of one layout stored back to back: Size bytes of region data per frame, then the
    /// trailer the metadata blocks MetaFormatIDs describe, Stride bytes in all.
    /// </summary>
    public class FrameSetInfo
    {
        internal FrameSetInfo(long id, long count, PixelDataFormat pixelFormat, int size, int stride, IList<long> metaFormatIds, IList<RegionInfo> regions)
        {
            ID = id;
            Count = count;
            PixelFormat = pixelFormat;
            Size = size;
            Stride = stride;
            MetaFormatIDs = metaFormatIds;
            Regions = regions;
        }

        public long ID { get; }
        public int Size { get; }
        public IList<long> MetaFormatIDs { get; }
        public IList<RegionInfo> Regions { get; }
        internal long Count { get; }
        internal int Stride { get; }
        internal PixelDataFormat PixelFormat { get; }

        internal RegionOfInterestCollection RegionsOfInterest
        {
            get
            {
                var regions = new List<RegionOfInterest>();
                foreach (RegionInfo region in Regions)
                    regions.Add(region.Region);
                return new RegionOfInterestCollection(regions);
            }
        }
    }
}
