namespace TorleTo.DataStorage.Metadata
{
    /// <summary>
    /// Form of a registration's content; XML text is the one form.
    /// </summary>
    public enum SectionType
    {
        String = 0,
    }
}
