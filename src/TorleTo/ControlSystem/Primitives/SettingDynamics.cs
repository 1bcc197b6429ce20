using System;

namespace TorleTo.ControlSystem.Primitives
{
    /// <summary>
    /// The control system's form of the setting layer's enum of the same name (see Setting/Converter.cs).
    /// </summary>
    [Flags]
    public enum SettingDynamics
    {
        None = 0,
        Value = 1,
        IsRelevant = 2,
        Constraint = 4,
    }
}
