using System.Collections.Generic;

namespace TorleTo.DataStorage.Metadata
{
    /// <summary>
    /// Collects the registrations a component contributes to the footer of a file being written;
    /// Add appends to the list the writer passed in.
    /// </summary>
    public class MetadataEventArgs : System.EventArgs
    {
        public MetadataEventArgs(List<Registration> registrations, bool cancel)
        {
            Registrations = registrations;
        }

        public List<Registration> Registrations { get; }

        public void Add(Registration registration)
        {
            Registrations.Add(registration);
        }
    }
}
