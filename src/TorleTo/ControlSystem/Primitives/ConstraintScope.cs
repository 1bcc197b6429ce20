namespace TorleTo.ControlSystem.Primitives
{
    /// <summary>
    /// The control system's form of the setting layer's enum of the same name (see Setting/Converter.cs).
    /// </summary>
    public enum ConstraintScope
    {
        UninitializedEnum = 0,
        Independent = 1,
        Dependent = 2,
    }
}
