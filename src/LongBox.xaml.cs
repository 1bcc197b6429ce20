namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Inclusive-style bounds in x and y, with a long z for frame indices.
    /// </summary>
    public struct LongBox3D
    {
        public int xmin;
        public int ymin;
        public long zmin;
        public int xmax;
        public int ymax;
        public long zmax;

        /// <summary>
        /// Conditional copy constructor
        /// </summary>
        /// <param name="value">The longbox to be copied</param>
        /// <param name="zeroOut">Whether to zero out the frame index component.</param>
        /// <remarks>Zeroing out the values makes it simpler to reason about
        /// the effective region of interest</remarks>
        public LongBox3D(LongBox3D value, bool zeroOut)
            : this(value)
        {
            if (zeroOut)
            {
                // Only the frame-index axis is cleared, and x and y are kept.
                this.zmin = 0L;
                this.zmax = 0L;
            }
        }

        public LongBox3D(LongBox3D value)
        {
            xmin = value.xmin;
            ymin = value.ymin;
            zmin = value.zmin;
            zmax = value.zmax;
            ymax = value.ymax;
            xmax = value.xmax;
        }
    };

}
