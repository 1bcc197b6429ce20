namespace TorleTo.ControlSystem.Primitives
{
    /// <summary>
    /// The control system's form of the setting layer's enum of the same name (see Setting/Converter.cs).
    /// </summary>
    public enum ValueAccess
    {
        UninitializedEnum = 0,
        ReadOnly = 1,
        ReadWrite = 2,
    }
}
