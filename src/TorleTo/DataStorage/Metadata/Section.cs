namespace TorleTo.DataStorage.Metadata
{
    /// <summary>
    /// Footer section a registration goes to: the caller's DataHistory entry, or the FrameMapping
    /// elements under the calibration element.
    /// </summary>
    public enum Section
    {
        DataHistory = 0,
        Frame = 1,
    }
}
