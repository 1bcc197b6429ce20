// Stand-in for the outside image engine: the images an engine has made and not yet closed.
using System;
using System.Collections.Generic;
using MediaCy.StandIn;

namespace MediaCy.IQL.Engine
{
    /// <summary>
    /// Makes one-frame images and holds each until it is closed, so that pointers handed out stay
    /// valid.
    /// </summary>
    public sealed class McImages
    {
        private readonly HashSet<McImageClass> images_ = new HashSet<McImageClass>();

        internal McImages()
        {
        }

        /// <summary>
        /// A new zero-filled image of the float type (the callers ask for one frame).
        /// </summary>
        public McImage Add(string name, int width, int height, int frames, McImageTypeClass imageType,
                           mcImageCreateFlags flags)
        {
            return Register(new McImageClass(this, width, height, mcImageQuickTypes.mcImageQuick32bitFloating, imageType.Channels, IntPtr.Zero));
        }

        /// <summary>
        /// A new image over the caller's memory (the callers pass one frame); nothing is copied.
        /// The bit depth does not narrow the pixel type's range.
        /// </summary>
        public McImage AddFromMemory(string name, int width, int height, int frames,
                                     mcImageQuickTypes type, int bitDepth, IntPtr pixels)
        {
            return Register(new McImageClass(this, width, height, type, 1, pixels));
        }

        /// <summary>
        /// A new one-frame image holding the values, stored under the rule, registered here.
        /// </summary>
        internal McImage Create(int width, int height, mcImageQuickTypes type, int channels, double[] values, PixelFrame.Rule rule)
        {
            var image = Register(new McImageClass(this, width, height, type, channels, IntPtr.Zero));
            image.Store(0, values, rule);
            return image;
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
    }
}
