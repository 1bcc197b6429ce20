using System.Collections.Generic;

namespace TorleTo.DataStorage.Metadata
{
    /// <summary>
    /// Called by a writer before it writes a file's footer; the callee adds its registrations.
    /// </summary>
    public delegate void Update(List<Registration> registrations);
}
