/*
 * Copies the given regions once into a private array when the collection is built, so later
 * changes to the source sequence never reach it. The count, the indexer and enumeration all read
 * that array. Equality compares the arrays element by element, and the hash folds in every region
 * in the same order, so equal collections hash alike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TorleTo.SensingDevices
{
    /// <summary>
    /// An unchangeable, ordered list of regions; two collections are equal when they hold equal
    /// regions in the same order.
    /// </summary>
    public class RegionOfInterestCollection : IReadOnlyList<RegionOfInterest>
    {
        readonly RegionOfInterest[] regions_;

        public RegionOfInterestCollection(IEnumerable<RegionOfInterest> regions)
        {
            // ToArray walks the source once, and a null source throws here.
            regions_ = regions.ToArray();
        }

        public int Count
        {
            get { return regions_.Length; }
        }

        public RegionOfInterest this[int index]
        {
            get { return regions_[index]; }
        }

        /// <summary>
        /// True when any region bins pixels along either axis.
        /// </summary>
        public bool IsBinned
        {
            // An empty collection is never binned, and binning 1 on both axes counts as unbinned.
            get { return regions_.Any(r => r.XBinning > 1 || r.YBinning > 1); }
        }

        public IEnumerator<RegionOfInterest> GetEnumerator()
        {
            return ((IEnumerable<RegionOfInterest>)regions_).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override bool Equals(object obj)
        {
            var other = obj as RegionOfInterestCollection;
            return other != null && regions_.SequenceEqual(other.regions_);
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (var region in regions_)
                hash.Add(region);
            return hash.ToHashCode();
        }

        public override string ToString()
        {
            // Regions are joined by their own ToString, and an empty collection gives an empty
            // string.
            return string.Join("; ", regions_);
        }
    }
}
