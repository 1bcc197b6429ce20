using System.ComponentModel;

namespace TorleTo.SupportServices.Threading
{
    /// <summary>
    /// A plain <see cref="BackgroundWorker"/>; there are no activation contexts here to carry over.
    /// </summary>
    public class ActivationContextAwareBackgroundWorker : BackgroundWorker
    {
    }
}
