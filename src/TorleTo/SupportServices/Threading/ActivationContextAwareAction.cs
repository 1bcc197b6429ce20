using System;

namespace TorleTo.SupportServices.Threading
{
    /// <summary>
    /// An action to run later; there are no activation contexts here, so it runs as it is.
    /// </summary>
    public class ActivationContextAwareAction
    {
        readonly Action action_;

        public ActivationContextAwareAction(Action action)
        {
            action_ = action;
        }

        public void Execute()
        {
            action_();
        }
    }
}
