namespace TorleTo.SupportServices.Validation
{
    /// <summary>
    /// A path that failed a <see cref="PathValidator"/> check.
    /// </summary>
    public class PathError
    {
    }
}
