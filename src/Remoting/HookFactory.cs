/*
 * Keeps a list of factories for each hook name and hands the objects they create to remote
 * callers. Register adds factories, and GetObjects asks every factory under a name for a new
 * object and records each one in hookObjects. Dispose disposes every recorded object and every
 * factory, then resets both maps. The instance is itself Remotable, so a process reaches it
 * through the URL returned by HandshakeServer.GetHookFactory.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SSA.Remoting
{
    /// <summary>
    /// This class is provides the facility for hooking remote objects into functional methods.
    /// </summary>
    public class HookFactory : Remotable
    {


        /// <summary>
        /// This method is used to provide all the objects which are registered under the given name.
        /// </summary>
        /// <param name="name">The name of the factories to use.</param>
        /// <param name="args">A general array for extended usage.  Not currently used. Should be null.</param>
        /// <returns>Array of all the objects created by the remotable's factories.</returns>
        public virtual object[] GetObjects(string name, object[] args)
        {
            // Each call creates new objects. For a name with two factories where one returns null,
            // the result has one element and hookObjects[name] grows by one.
            List<Remotable> objects = new List<Remotable>();
            if (hooks != null && hooks.ContainsKey(name))
            {
                List<IRemotableFactory> factories = hooks[name];
                if (factories != null)
                {
                    if (!hookObjects.ContainsKey(name))
                    {
                        hookObjects[name] = new List<Remotable>();
                    }
                    foreach (IRemotableFactory factory in factories)
                    {

                        Remotable o = factory.CreateObject(args);
                        if (o != null)
                        {
                            // Every object handed out is also kept here so Dispose can release it
                            // later.
                            hookObjects[name].Add(o);
                            objects.Add(o);
                        }
                    }
                }
            }
            return objects.ToArray();
        }

        /// <summary>
        /// Register an object to be available to remote processes.
        /// </summary>
        /// <param name="name">the name used to identify the remotable object to access.</param>
        /// <param name="factory">the factory of the remotable objects that are to be provided by the hook factory.</param>
        public void Register(string name, IRemotableFactory factory)
        {
            List<IRemotableFactory> factories;
            // Registering the same factory twice under one name puts it in the list twice, so
            // GetObjects calls it twice.
            if (hooks.ContainsKey(name))
            {
                factories = hooks[name];
                factories.Add(factory);
            }
            else
            {
                factories = new List<IRemotableFactory>();
                factories.Add(factory);
                hooks.Add(name, factories);
            }
        }

        /// <summary>
        /// Remove a registration from the hook factory.  
        /// </summary>
        /// <param name="name">identification of object to remove from hook factory.</param>
        public void Remove(string name)
        {
            // Removing a name drops its factories from lookup without disposing them or the
            // objects they created.
            if (name != null && name != "" && hooks != null)
            {
                hooks.Remove(name);
            }
        }

        /// <summary>
        /// Remove an IRemotableFactory instance from the hook factory dictionary
        /// </summary>
        /// <param name="target">factory to remove</param>
        public void Remove(IRemotableFactory target)
        {
            if (target != null && hooks != null)
            {
                foreach (KeyValuePair<string, List<IRemotableFactory> > kv in hooks.AsEnumerable())
                {
                    List<IRemotableFactory> list = kv.Value;
                    // The list is copied before iterating so removing from it does not break the
                    // loop. Every occurrence of target under every name is removed, and names left
                    // with empty lists still appear in AvailableHooks.
                    foreach (IRemotableFactory factory in list.ToList())
                    {
                        if (target.Equals(factory))
                        {
                            list.Remove(factory);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Provides a list of all the available remotable object names which can be accessed via the hook factory.
        /// </summary>
        /// <returns>the available remotable object names</returns>
        public List<string> AvailableHooks()
        {
            // Returns a new list, which is null only if hooks is null.
            List<string> names = null;
            if (hooks != null)
            {
                names = hooks.Keys.ToList();
            }
            return names;
        }

        /// <summary>
        /// Implements IDisposable to clear hashtable when no longer needed
        /// </summary>
        public override void Dispose()
        {
            // Objects are disposed before their factories. Afterwards, Register and GetObjects
            // work against the new empty maps.
            foreach (List<Remotable> remotables in hookObjects.Values)
            {
                foreach (Remotable o in remotables)
                {
                    o.Dispose();
                }
            }
            hookObjects = new Dictionary<string, List<Remotable>>();

            foreach (List<IRemotableFactory> remotables in hooks.Values)
            {
                foreach (IRemotableFactory r in remotables)
                {
                    r.Dispose();
                }
            }
            hooks = new Dictionary<string, List<IRemotableFactory> >();
        }

        /// <summary>
        /// Registered factories by hook name, kept in registration order.
        /// </summary>
        private Dictionary<string, List<IRemotableFactory> > hooks = new Dictionary<string, List<IRemotableFactory> >();

        /// <summary>
        /// Every object handed out by GetObjects, grouped by hook name and kept for Dispose.
        /// </summary>
        private Dictionary<string, List<Remotable> > hookObjects = new Dictionary<string, List<Remotable> >();
    }
}
