// Stand-in for the outside image engine: the images an engine has made and not yet closed.
using System;
using System.Collections.Generic;
using MediaCy.StandIn;

namespace MediaCy.IQL.Engine
{
    /// <summary>
    /// Makes images and holds each until it is closed, so that pointers handed out stay valid.
    /// </summary>
    public sealed class McImages
    {
        private readonly HashSet<McImageClass> images_ = new HashSet<McImageClass>();

        internal McImages()
        {
        }

        /// <summary>
        /// A new image owning zero-filled frames; the type is an <see cref="McImageTypeClass"/> or
        /// an <see cref="mcImageQuickTypes"/>.
        /// </summary>
        public McImage Add(string name, int width, int height, int frames, object imageType,
                           mcImageCreateFlags flags = mcImageCreateFlags.mcicfDefault)
        {
            var type = imageType as McImageTypeClass;
            if (type != null)
            {
                return Create(width, height, frames, PixelFrame.Kind.F32, type.Channels);
            }
            if (imageType is mcImageQuickTypes)
            {
                return Create(width, height, frames, KindOf((mcImageQuickTypes)imageType), 1);
            }
            throw new ArgumentException("Unknown image type.", "imageType");
        }

        /// <summary>
        /// A new image over the caller's memory, frame k at pixels + k * frame size; nothing is
        /// copied. The bit depth does not narrow the pixel type's range.
        /// </summary>
        public McImage AddFromMemory(string name, int width, int height, int frames,
                                     mcImageQuickTypes type, int bitDepth, IntPtr pixels)
        {
            return Register(new McImageClass(this, width, height, frames, KindOf(type), 1, pixels));
        }

        /// <summary>
        /// A new image owning zero-filled frames, registered here.
        /// </summary>
        internal McImageClass Create(int width, int height, int frames, PixelFrame.Kind kind, int channels)
        {
            return Register(new McImageClass(this, width, height, frames, kind, channels));
        }

        /// <summary>
        /// Closes every image still registered.
        /// </summary>
        internal void CloseAll()
        {
            McImageClass[] open;
            lock (images_)
            {
                open = new McImageClass[images_.Count];
                images_.CopyTo(open);
            }
            foreach (var image in open)
            {
                image.Close();
            }
        }

        internal void Forget(McImageClass image)
        {
            lock (images_)
            {
                images_.Remove(image);
            }
        }

        private McImageClass Register(McImageClass image)
        {
            lock (images_)
            {
                images_.Add(image);
            }
            return image;
        }

        private static PixelFrame.Kind KindOf(mcImageQuickTypes type)
        {
            switch (type)
            {
                case mcImageQuickTypes.mcImageQuick16bitNative:
                    return PixelFrame.Kind.U16;
                case mcImageQuickTypes.mcImageQuick1_0:
                    return PixelFrame.Kind.U32;
                case mcImageQuickTypes.mcImageQuick32bitFloating:
                    return PixelFrame.Kind.F32;
                default:
                    throw new ArgumentException("Unknown image type.", "type");
            }
        }
    }
}
