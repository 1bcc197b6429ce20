/*
 * Declares an empty internal class with no members.
 */
namespace TorleTo.DataProcessing.Core.Setting.Implementors.CrossSections
{
    class CrossSectionsOutputDataFileNameStringImplementor
    {
    }
}
