/*
 * Checks input and output file names for a post process. An input name must differ from the stored
 * output name, be a valid file name with a .spe or .csv extension, and exist on disk. An output
 * name must differ from the stored input name and pass the same name and extension checks. On a
 * drive-letter path it must also have free space at least equal to the size of the stored input
 * file. The Validate methods read the stored names but never assign them, so callers set
 * InputFileName and OutputFileName themselves.
 */
namespace TorleTo.DataProcessing
{
    using System;
    using System.IO;
    using System.Text.RegularExpressions;

    using TorleTo.SensingDevices;
    using TorleTo.SupportServices.Validation;
    using TorleTo.DataStorage;

    /// <summary>
    /// Checks post-process file names before a run, and throws on the first rule that fails. The
    /// name being set is compared with the stored name of the other file.
    /// </summary>
    internal class FileValidator
    {
        private const string drivePattern_ = "^[a-zA-Z]:";

        internal string InputFileName { get; set; }

        internal string OutputFileName { get; set; }

        internal string ReferenceFileName { get; set; }

        internal void ClearWorkPlace()
        {
            // A single space counts as non-empty, so InputEqualOutputName compares a name set
            // afterwards with it instead of skipping the check.
            InputFileName = " ";
            OutputFileName = " ";
        }

        internal void ValidateInputFile(string fileName)
        {
            // Equality here is exact string comparison, so "Run.spe" and "run.spe" count as
            // different names and pass.
            InputEqualOutputName(fileName, OutputFileName);
            IsValidFileName(fileName);
            IsExtensionValid(fileName);
            // False means the missing-file case throws; the input must already exist.
            DoesFileExist(fileName, false);
        }

        internal void ValidateOutPutFile(string fileName)
        {
            InputEqualOutputName(InputFileName, fileName);
            IsValidFileName(fileName);
            IsExtensionValid(fileName);
            // This check sizes the file named by the InputFileName property, not the argument, so
            // InputFileName must name an existing file first; otherwise FileInfo.Length throws
            // FileNotFoundException.
            SpaceInDirectory(fileName);
        }

        private void IsExtensionValid(string fileName)
        {
            // Lowercasing accepts ".SPE" or ".Csv"; a name with no extension gives an empty string
            // and is rejected.
            string fileExtension = Path.GetExtension(fileName).ToLower();

            if (fileExtension != ".spe" && fileExtension != ".csv")
            {
                throw new FormatException("PostProcess: incorrect file name extension  NOT an spe file");
            }
        }

        /// <summary>
        /// errOnExist chooses the direction: true throws when the file is already there, false
        /// throws when it is absent.
        /// </summary>
        private void DoesFileExist(string fileName, bool errOnExist)
        {
            if (errOnExist)
            {
                if (File.Exists(fileName) == true)
                {
                    throw new FileNotFoundException("PostProcess file does exist " + fileName.ToString());
                }
            }
            else
            {
                if (File.Exists(fileName) == false)
                {
                    throw new FileNotFoundException("PostProcess file does not exist " + fileName.ToString());
                }
            }
        }

        private void IsValidFileName(string path)
        {
            // Path.GetFileName keeps only the part after the last separator, so a path ending in a
            // separator gives an empty name and is rejected.
            string fileName = Path.GetFileName(path);

            if (!string.IsNullOrEmpty(fileName)
                && fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) == -1)
            {
                return;
            }

            // ArgumentNullException is thrown for every failing name, including non-null names
            // that contain invalid characters.
            throw new ArgumentNullException("PostProcess: filename not valid " + path);
        }

        private void InputEqualOutputName(string inputFileName, string outputFileName)
        {
            // if both values are empty, there is no way to determine if they are the same, return and let the other rules catch the error.
            if (string.IsNullOrEmpty(inputFileName) && string.IsNullOrEmpty(outputFileName))
            {
                return; 
            }

            // If only one side is null or empty, the two strings differ and no exception is
            // thrown.
            if (inputFileName == outputFileName)
            {
                throw new ArgumentException("PostProcess: Input file name same as output file name");
            }
        }

        private void SpaceInDirectory(string fileName)
        {
            string DirectoryName = Path.GetDirectoryName(fileName);
            Int64 inputFileSize  = GetFileSize(InputFileName);
            Int64 availableSpace = 0;

            // The pattern matches a leading drive letter and colon, as in "C:\data"; UNC or
            // relative directories skip the space check entirely.
            if (Regex.IsMatch(DirectoryName, drivePattern_))
            {
                DriveInfo thisDrive = new DriveInfo(DirectoryName);
                availableSpace = thisDrive.AvailableFreeSpace;

                // Both values are in bytes; for example, a 5 GB input file against 4 GB free
                // throws.
                if (inputFileSize > availableSpace)
                {
                    throw new Exception("PostProcess not enough space in directory");
                }
            }
        }

        private long GetFileSize(string filename)
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(filename);
            return fi.Length;
        }
    }
}
