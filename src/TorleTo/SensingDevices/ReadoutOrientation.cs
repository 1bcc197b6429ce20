namespace TorleTo.SensingDevices
{
    /// <summary>
    /// The direction in which the sensor is read out.
    /// </summary>
    public enum ReadoutOrientation
    {
        Up = 0,
        Down = 1,
        Left = 2,
        Right = 3,
    }
}
