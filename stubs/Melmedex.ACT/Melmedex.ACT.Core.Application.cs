// Stand-in for ACT's application API (Melmedex.ACT.Core.Application): the events raised around the extension
// callbacks and IronPython event handlers that the host runs.
using System;
using IronPython.Runtime.Operations;

namespace Melmedex.ACT.Core.Application
{
    public class ApplicationAPI
    {
        public event EventHandler<object> BeforeCBCalled;

        public event EventHandler<object> AfterCBCalled;

        // Runs an extension callback (a Python function) as the host does, between the two events.
        public object InvokeCallback(object callback, params object[] args)
        {
            BeforeCBCalled?.Invoke(this, callback);
            try
            {
                return PythonCalls.Call(callback, args);
            }
            finally
            {
                AfterCBCalled?.Invoke(this, callback);
            }
        }
    }

    public static class EventHandlingHelper
    {
#pragma warning disable CS0067 // Raised by the host's event wiring, which is not part of this stand-in.
        public static event EventHandler<object> OnBeforeIronPyHandlerCalled;

        public static event EventHandler<object> OnAfterIronPyHandlerCalled;
#pragma warning restore CS0067
    }
}
