// Stand-in for the outside image engine: the image-type enums the library passes.
namespace MediaCy.IQL.Engine
{
    /// <summary>
    /// Pixel types of images made over caller memory: unsigned 16-bit, unsigned 32-bit and 32-bit float.
    /// </summary>
    public enum mcImageQuickTypes
    {
        mcImageQuick16bitNative = 1,
        mcImageQuick1_0 = 2,
        mcImageQuick32bitFloating = 3,
    }

    public enum mcImageCreateFlags
    {
        mciNone = 0,
        mcicfDefault = 0,
    }

    public enum mcOrganization
    {
        mcOrgSeparateChannels = 1,
    }

    public enum mcPixelDataType
    {
        mcPDTFloatingPoint = 1,
    }

    public enum mcInterpretation
    {
        mcInterpNormal = 0,
    }

    public enum mcBitsPerChannel
    {
        mcBPC32 = 32,
    }
}
