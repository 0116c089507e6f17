using System.Collections.Generic;
using System.Linq;

namespace Utility
{
    /// <summary>
    /// The arguments of an event; an implementation also enumerates them as System.Collections.IEnumerable
    /// </summary>
    public interface IInteropEnumerable
    {
    }

    /// <summary>
    /// Responds to a named event raised on the event service
    /// </summary>
    public interface IEventHandler
    {
        void Handle(IInteropEnumerable args);
    }

    /// <summary>
    /// Passes named events to the handlers registered for them
    /// </summary>
    public interface IEventService
    {
        /// <summary>
        /// Register a handler for the named event
        /// </summary>
        /// <returns>cookie to remove the handler with</returns>
        long RegisterHandler(string eventName, IEventHandler handler);

        void RemoveHandler(long cookie);

        /// <summary>
        /// Call each handler registered under the event name with the given arguments
        /// </summary>
        void Raise(string eventName, IInteropEnumerable args);
    }

    class EventService : IEventService
    {
        private long lastCookie;
        private Dictionary<long, KeyValuePair<string, IEventHandler>> handlers = new Dictionary<long, KeyValuePair<string, IEventHandler>>();

        public long RegisterHandler(string eventName, IEventHandler handler)
        {
            lock (handlers)
            {
                lastCookie++;
                handlers.Add(lastCookie, new KeyValuePair<string, IEventHandler>(eventName, handler));
                return lastCookie;
            }
        }

        public void RemoveHandler(long cookie)
        {
            lock (handlers)
            {
                handlers.Remove(cookie);
            }
        }

        public void Raise(string eventName, IInteropEnumerable args)
        {
            List<IEventHandler> targets;
            lock (handlers)
            {
                targets = handlers.Values.Where(kv => kv.Key == eventName).Select(kv => kv.Value).ToList();
            }
            foreach (IEventHandler handler in targets)
            {
                handler.Handle(args);
            }
        }
    }
}
