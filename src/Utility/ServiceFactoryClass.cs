using System;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// Hands out the process-wide core services by name: "event", "log" and "config".
    /// Every factory reaches the same instances, so handlers registered through one factory
    /// are raised through another.
    /// </summary>
    public class ServiceFactoryClass
    {
        private static readonly Dictionary<string, object> services = new Dictionary<string, object>
        {
            { "event", new EventService() },
            { "log", new LoggingService() },
            { "config", new ConfigurationService() }
        };

        /// <summary>
        /// The program's folder, beside which SSA.Remoting.dll and its settings file are copied:
        /// the settings files are read and the log files written there
        /// </summary>
        internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Returns the service of the given name
        /// </summary>
        /// <param name="name">"event", "log" or "config"</param>
        /// <returns>the one instance of that service</returns>
        public object GetService(string name)
        {
            return services[name];
        }
    }
}
