using TorleTo.SensingDevices;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// The sensor a frame file was taken with: its size, image orientation and id.
    /// </summary>
    public class CCDInfo
    {
        public CCDInfo(int height, int width, ImageOrientation orientation, int id)
        {
            Height = height;
            Width = width;
            Orientation = orientation;
            Id = id;
        }

        public int Height { get; set; }
        public int Width { get; set; }
        public ImageOrientation Orientation { get; set; }
        public int Id { get; set; }
    }
}
