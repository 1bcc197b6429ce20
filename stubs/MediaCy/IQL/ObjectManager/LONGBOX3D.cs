// Stand-in for the outside image engine: the area-of-interest box.
namespace MediaCy.IQL.ObjectManager
{
    /// <summary>
    /// A box with inclusive bounds; x and y are pixel columns and rows, z frames.
    /// </summary>
    public struct LONGBOX3D
    {
        public int xmin, ymin, zmin, xmax, ymax, zmax;
    }
}
