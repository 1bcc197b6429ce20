/*
 * Passes all path options to the base constructor and exposes the path mode flags and the
 * PathValidator as read-only properties, so PathConstraint can report them. Validation itself is
 * inherited from the base class.
 */
namespace TorleTo.DataProcessing.Setting
{
    using TorleTo.SupportServices.Validation;
    using System.Collections.ObjectModel;

    public class PathConstraintImplementor : StringConstraintImplementor, IPathConstraintImplementor
    {
        /// <summary>
        /// The constructor is internal, so instances come only from inside this assembly;
        /// isCaseSensitive is exposed by the base IsCaseSensitive.
        /// </summary>
        internal PathConstraintImplementor(bool canBeEmpty, ReadOnlyCollection<char> invalidCharacters, PathValidator secondaryFilePathValidator, bool isFullPath = false, bool isDirectory = false, bool isFileName = false, bool isCaseSensitive = false) : base(canBeEmpty, invalidCharacters, secondaryFilePathValidator, isFullPath, isDirectory, isFileName, isCaseSensitive)
        {
        }

        public bool IsFullPath { get { return isFullPath_; } }
        public bool IsDirectory { get { return isDirectory_; } }
        public bool IsFileName { get { return isFileName_; } }
        public PathValidator PathValidator { get { return pathValidator_; } }
    }
}
