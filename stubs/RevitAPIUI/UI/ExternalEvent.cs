// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Raise runs the handler at once with the current UIApplication (UIApplication.Current).
    /// A Raise from inside the running handler is answered Pending and runs once the handler returns;
    /// with no current UIApplication, or after Dispose, Raise is Denied.
    /// </summary>
    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler _handler;
        private bool _running;
        private bool _pending;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler)
        {
            _handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null) throw new Autodesk.Revit.Exceptions.ArgumentException("handler");
            return new ExternalEvent(handler);
        }

        public ExternalEventRequest Raise()
        {
            var application = UIApplication.Current;
            if (_disposed || application == null) return ExternalEventRequest.Denied;
            if (_running)
            {
                _pending = true;
                return ExternalEventRequest.Pending;
            }
            _running = true;
            try
            {
                do
                {
                    _pending = false;
                    _handler.Execute(application);
                }
                while (_pending && !_disposed);
            }
            finally
            {
                _running = false;
                _pending = false;
            }
            return ExternalEventRequest.Accepted;
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
