// Stand-in for the outside image engine: the engine, which makes operators by name and holds images.
using System;
using MediaCy.IQL.Filters;
using MediaCy.IQL.Operations;
using MediaCy.IQL.Spectral;

namespace MediaCy.IQL.Engine
{
    public interface IMcEngine
    {
        /// <summary>
        /// A new operator of the named kind; the further arguments are not used.
        /// </summary>
        object CreateOperator(string name, object arg1 = null, object arg2 = null);

        McImages Images { get; }
    }

    public interface McEngine : IMcEngine
    {
    }

    /// <summary>
    /// An engine. Operators it makes put their result images in its <see cref="Images"/>.
    /// </summary>
    public sealed class McEngineClass : McEngine
    {
        private readonly McImages images_ = new McImages();

        public McImages Images
        {
            get { return images_; }
        }

        public object CreateOperator(string name, object arg1 = null, object arg2 = null)
        {
            switch (name)
            {
                case "McOperations":
                    return new McOperationsClass();
                case "McFilters":
                    return new McFilters();
                case "McSpectrum":
                    return new McSpectrum();
                case "McBinning":
                    return new McBinning(images_);
                case "McCrossSections":
                    return new McCrossSections(images_);
                case "McPixelCorrection":
                    return new McPixelCorrection();
                case "McFFT":
                    return new McFFT(images_);
                default:
                    throw new ArgumentException("Unknown operator " + name + ".", "name");
            }
        }
    }
}
