using System;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Represents a range of frame to be processed.
    /// Because this process is streamed, the range specifies the begin and end of the processing
    /// This is not a generic range. It must have a Begin defined and could have a End defined.
    /// If End is not defined assumes a ad-infinitum process.
    /// </summary>
    internal struct ProcessRange
    {
        /// <summary>
        /// Gets or sets the First <see cref="FrameCounter"/> to be processed.
        /// </summary>
        internal Int32 FirstFrameIndex { get; set; }

        /// <summary>
        /// Gets or sets the Last <see cref="FrameCounter"/> to be processed.
        /// </summary>
        internal Int32 LastFrameIndex { get; set; }
    }
}
