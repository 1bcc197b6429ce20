namespace TorleTo.DataProcessing
{
    /// <summary>
    /// What a cross section collapses. The worker, the post-process and the settings each use
    /// their own spelling: Vertical collapses the columns (one value per row), Horizontal the
    /// rows (one value per column), and Frame (the settings' Both, the output file's Xy)
    /// collapses each frame to one value laid out over a window of frames. Filter keeps full
    /// resolution and has no collapse of its own.
    /// </summary>
    public enum CrossSectionDirection
    {
        None = 0,
        OverColumns = 1,
        Vertical = OverColumns,
        OverRows = 2,
        Horizontal = OverRows,
        OverFrames = 3,
        Frame = OverFrames,
        Both = OverFrames,
        Xy = OverFrames,
        Filter = 4,
    }
}
