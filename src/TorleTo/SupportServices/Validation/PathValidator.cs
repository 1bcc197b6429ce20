using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace TorleTo.SupportServices.Validation
{
    /// <summary>
    /// Checks paths, folders and file names against a set of rules, an extension (with or without
    /// its dot; null or empty for any) and, optionally, that the folder a file path lies in exists
    /// (and with <see cref="PathValidationRules.FullPath"/> the file). The checks return null for a
    /// good path, else one error.
    /// </summary>
    public class PathValidator
    {
        readonly PathValidationRules rules_;
        readonly string extension_;
        readonly bool checkExists_;

        /// <param name="checkFileExistImplicility">Whether the folder a file path lies in must exist, and with <see cref="PathValidationRules.FullPath"/> the file.</param>
        public PathValidator(PathValidationRules rules, string extension, bool checkFileExistImplicility)
        {
            rules_ = rules;
            extension_ = string.IsNullOrEmpty(extension) || extension.StartsWith(".") ? extension : "." + extension;
            checkExists_ = checkFileExistImplicility;
        }

        /// <summary>
        /// Any well-formed path.
        /// </summary>
        public static PathValidator Default { get; } = new PathValidator(default(PathValidationRules), null, false);

        /// <summary>
        /// A frame file (.spe) in an existing folder.
        /// </summary>
        public static PathValidator DefaultDataFile { get; } = new PathValidator(default(PathValidationRules), "spe", true);

        /// <summary>
        /// Characters that may be typed but are not allowed in a path.
        /// </summary>
        public static ReadOnlyCollection<char> InvalidVisibleCharacters { get; } =
            new ReadOnlyCollection<char>(new[] { '"', '<', '>', '|', '?', '*' });

        static readonly char[] invalidFileNameCharacters_ = InvalidVisibleCharacters
            .Concat(new[] { ':', '\\', '/' }).Concat(Enumerable.Range(0, 32).Select(c => (char)c)).ToArray();

        /// <summary>
        /// True when both paths name the same place (both empty counts as a match). Letter case
        /// matters where the file system minds it.
        /// </summary>
        public static bool PathsMatch(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1) || string.IsNullOrEmpty(path2))
                return string.IsNullOrEmpty(path1) && string.IsNullOrEmpty(path2);
            return string.Equals(Normalize(path1), Normalize(path2),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks a path to a file: the path as <see cref="ValidateDirectory"/> does, the file name
        /// as <see cref="ValidateFileName"/> does, then, where existence is checked, that its folder
        /// (and with <see cref="PathValidationRules.FullPath"/> the file) exists.
        /// </summary>
        public IEnumerable<PathError> ValidateFullPath(string path)
        {
            return Result(IsPathValid(path) && IsFileNameValid(Path.GetFileName(path)) && (!checkExists_ || Exists(path)));
        }

        /// <summary>
        /// Checks the form of a path, whatever it names: not empty, none of the characters a path
        /// may not hold, and rooted where the rules ask.
        /// </summary>
        public IEnumerable<PathError> ValidateDirectory(string path)
        {
            return Result(IsPathValid(path));
        }

        /// <summary>
        /// Checks a file name alone: not empty, none of the characters a file name may not hold, and
        /// the extension where one is asked for.
        /// </summary>
        public IEnumerable<PathError> ValidateFileName(string fileName)
        {
            return Result(IsFileNameValid(fileName));
        }

        bool IsPathValid(string path)
        {
            return !string.IsNullOrWhiteSpace(path) &&
                   path.IndexOfAny(InvalidVisibleCharacters.Concat(Path.GetInvalidPathChars()).ToArray()) < 0 &&
                   ((rules_ & (PathValidationRules.FullPath | PathValidationRules.AllowRelativePath)) != PathValidationRules.FullPath ||
                    Path.IsPathRooted(path));
        }

        bool Exists(string path)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            return (string.IsNullOrEmpty(folder) || System.IO.Directory.Exists(folder)) &&
                   ((rules_ & (PathValidationRules.FullPath | PathValidationRules.Directory)) != PathValidationRules.FullPath || File.Exists(path));
        }

        bool IsFileNameValid(string fileName)
        {
            return !string.IsNullOrWhiteSpace(fileName) && fileName.IndexOfAny(invalidFileNameCharacters_) < 0 &&
                   (string.IsNullOrEmpty(extension_) || string.Equals(Path.GetExtension(fileName), extension_, StringComparison.OrdinalIgnoreCase));
        }

        static IEnumerable<PathError> Result(bool valid)
        {
            return valid ? null : new[] { new PathError() };
        }

        static string Normalize(string path)
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
    }
}
