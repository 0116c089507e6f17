/*
 * Checks the hook registry: several factories may share one hook name and each gives one object
 * per GetObjects call, and disposing a StressControl tears down the registry it holds.
 */
using System.Linq;
using Xunit;

namespace SSA.Remoting.Tests
{
    public class HookFactoryTests
    {
        [Fact]
        public void RegistryHandsOutRemovesAndDisposes()
        {
            HookFactory hooks = new HookFactory();
            CounterFactory first = new CounterFactory();
            CounterFactory second = new CounterFactory();
            hooks.Register("counter", first);
            hooks.Register("counter", second);
            hooks.Register("spare", second);

            Assert.Equal(2, hooks.GetObjects("counter", null).Length);
            Assert.Empty(hooks.GetObjects("unknown", null));

            // Removing a factory takes it out under every name it was registered with.
            hooks.Remove(second);
            Assert.Single(hooks.GetObjects("counter", null));
            Assert.Empty(hooks.GetObjects("spare", null));
            hooks.Remove("spare");
            Assert.Equal(new[] { "counter" }, hooks.AvailableHooks());

            StressControl control = new StressControl { Hooks = hooks };
            // Disposing the control disposes every object the factories made and the factories
            // themselves, empties the registry and sets Hooks to null.
            control.Dispose();
            Assert.Null(control.Hooks);
            Assert.True(first.Made.Concat(second.Made).All(counter => counter.Disposed));
            Assert.True(first.Disposed);
            Assert.Empty(hooks.AvailableHooks());
        }
    }
}
