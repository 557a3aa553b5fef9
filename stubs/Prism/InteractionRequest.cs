/*
 * Stand-in for Prism 5's Microsoft.Practices.Prism.Interactivity.InteractionRequest (not served by
 * any registry): a view model raises a request, the view handles the Raised event.
 */
using System;

namespace Microsoft.Practices.Prism.Interactivity.InteractionRequest
{
    public class Notification
    {
    }

    public class InteractionRequestedEventArgs : EventArgs
    {
    }

    public class InteractionRequest<T> where T : Notification
    {
        public event EventHandler<InteractionRequestedEventArgs> Raised;

        public void Raise(T context)
        {
            Raised?.Invoke(this, new InteractionRequestedEventArgs());
        }
    }
}
