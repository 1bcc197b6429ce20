namespace TorleTo.SensingDevices
{
    /// <summary>
    /// How the data of several regions is laid out: <see cref="Horizontal"/> keeps each region's
    /// rows along x.
    /// </summary>
    public enum RegionsOfInterestPacking
    {
        Horizontal = 0,
    }
}
