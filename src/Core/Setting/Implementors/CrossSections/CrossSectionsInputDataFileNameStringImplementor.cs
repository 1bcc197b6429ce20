/*
 * Declares an empty internal class whose only member is a parameterless constructor.
 */
namespace TorleTo.DataProcessing.Core.Setting.Implementors.CrossSections
{
    internal class CrossSectionsInputDataFileNameStringImplementor
    {
        public CrossSectionsInputDataFileNameStringImplementor() { }
    }
}
