namespace TorleTo.SupportServices.Validation
{
    /// <summary>
    /// One problem found in a path.
    /// </summary>
    public class PathError
    {
        public PathError(string path, string message)
        {
            Path = path;
            Message = message;
        }

        /// <summary>
        /// The path checked.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// What is wrong with it.
        /// </summary>
        public string Message { get; }

        public override string ToString()
        {
            return Message + ": " + Path;
        }
    }
}
