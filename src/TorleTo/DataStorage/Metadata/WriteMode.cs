namespace TorleTo.DataStorage.Metadata
{
    /// <summary>
    /// Replace: the registration's content takes the place of what the section held. Update: it
    /// replaces only the entries of the same kind and adds the others.
    /// </summary>
    public enum WriteMode
    {
        Replace = 0,
        Update = 1,
    }
}
