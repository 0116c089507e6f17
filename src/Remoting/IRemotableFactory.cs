/*
 * Defines the base class for objects shared across a remoting boundary and the factory interface
 * that creates them. Remotable objects are passed by reference and their remoting lease never
 * expires. HookFactory holds IRemotableFactory instances and calls CreateObject for each remote
 * request.
 */
using System;

namespace SSA.Remoting
{
    /// <summary>
    /// This class serves as a base class for any object that will interact
    /// over a remoting boundary.
    /// </summary>
    public abstract class Remotable : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// This method is required for MarshalByRefObject classes to allow
        /// the object to live forever until the Dispose method is called.
        /// </summary>
        /// <returns>null to allow object to live forever</returns>
        public override object InitializeLifetimeService()
        {
            // A null lifetime service means an infinite lease. Without it, a remoted object left
            // idle for the default lease time would be disconnected, and later calls from the
            // other process would fail.
            return null;
        }

        /// <summary>
        /// Dispose of IDisposable members defined in extensions of this class. 
        /// </summary>
        public abstract void Dispose();
    }

    /// <summary>
    /// This class provides the an interface for an object that constructs Remote Objects.
    /// </summary>
    public interface IRemotableFactory : IDisposable
    {

        /// <summary>
        /// Creates objects of the remotable type.
        /// </summary>
        /// <param name="args">Allows for extra arguments to return objects created with different parameters.  No current usage.</param>
        /// <returns>an instance of the object of Remotable type.</returns>
        Remotable CreateObject(object[] args);
    }
}
