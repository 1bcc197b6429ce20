using System;

namespace TorleTo.SupportServices.Validation
{
    /// <summary>
    /// What a <see cref="PathValidator"/> asks of a path.
    /// </summary>
    [Flags]
    public enum PathValidationRules
    {
        /// <summary>
        /// The path must be a full (rooted) path, and where existence is checked the file itself
        /// must exist.
        /// </summary>
        FullPath = 1,

        /// <summary>
        /// Where existence is checked, only the folder the path lies in must exist (so too without
        /// <see cref="FullPath"/>).
        /// </summary>
        Directory = 2,

        /// <summary>
        /// A relative path is accepted, even with <see cref="FullPath"/>.
        /// </summary>
        AllowRelativePath = 4,
    }
}
