// Stand-in for the outside image engine: named only by an alias in the library.
namespace MediaCy.IQL.Spectral
{
    public class ImageDocument
    {
    }
}
