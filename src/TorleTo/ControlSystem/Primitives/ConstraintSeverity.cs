namespace TorleTo.ControlSystem.Primitives
{
    /// <summary>
    /// The control system's form of the setting layer's enum of the same name (see Setting/Converter.cs).
    /// </summary>
    public enum ConstraintSeverity
    {
        UninitializedEnum = 0,
        Error = 1,
        Warning = 2,
    }
}
