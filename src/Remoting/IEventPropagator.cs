/*
 * Declares the single call through which a named event and its arguments are passed on to a remote
 * process.
 */
using System;
using System.Collections.Generic;

namespace SSA.Remoting
{
    /// <summary>
    /// This interface outlines the method required for a class to propagate a serializable event to a remote
    /// process
    /// </summary>
    public interface IEventPropagator
    {
        void RaiseEvent(string eventName, IEnumerable<Object> args);
    }
}
