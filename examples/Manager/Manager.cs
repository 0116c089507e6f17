/*
 * Runs the manager side of a stress test: it opens a handshake server on the TCP port named in
 * SSAGlobals and registers a factory of ErrorReporter hooks under "ITestErrorHandler". It then
 * starts the test named on the command line and shows its printed output in a window. Those hooks
 * raise "test_warning" and "test_error" on the event service. The window adds a closing line
 * whenever "TestComplete" is raised there.
 */
using System;
using System.Windows.Forms;
using SSA.CoreData;
using SSA.CoreLib;
using SSA.Remoting;
using Utility;

namespace SSA.Examples
{
    /// <summary>
    /// The hook handed to the stress test: what it reports is raised on the manager's event service
    /// </summary>
    public class ErrorReporter : Remotable, ITestErrorHandler
    {
        public void HandleTestError(string errorMessage)
        {
            Raise("test_error", errorMessage);
        }

        public void HandleTestWarning(string warningMessage)
        {
            Raise("test_warning", warningMessage);
        }

        private void Raise(string eventName, string message)
        {
            // The services are held statically, so this new factory reaches the same event service
            // other code registers with.
            IEventService events = (IEventService)new ServiceFactoryClass().GetService("event");
            // Handlers get the message as the only item of the argument list.
            events.Raise(eventName, new InteropEnumerable(new object[] { message }));
        }

        public override void Dispose()
        {
        }
    }

    class ErrorReporterFactory : IRemotableFactory
    {
        public Remotable CreateObject(object[] args)
        {
            // Each request gets a new reporter, whatever the arguments.
            return new ErrorReporter();
        }

        public void Dispose()
        {
        }
    }

    class CompletionLine : IEventHandler
    {
        private TextBox _box;

        public CompletionLine(TextBox box)
        {
            _box = box;
        }

        public void Handle(IInteropEnumerable args)
        {
            _box.AppendText("------ Stress test complete ------\r\n");
        }
    }

    /// <summary>
    /// Publishes the handshake server, then starts the stress test named on the command line and shows what it prints
    /// </summary>
    static class Manager
    {
        [STAThread]
        static void Main(string[] args)
        {
            ServiceFactoryClass services = new ServiceFactoryClass();
            IConfig globals = ((IConfigurationService)services.GetService("config")).GetConfig("SSAGlobals");
            // The port is read as text, and Convert.ToInt32 throws if it is not a whole number.
            IHandshakeServer server = HandshakeServerFactory.GetHandshakeServer(Convert.ToInt32(globals.GetValue("HookFactoryTcpPort")));
            server.SetMetadata("Build", "2026.12 nightly");

            HookFactory hooks = new HookFactory();
            hooks.Register("ITestErrorHandler", new ErrorReporterFactory());

            Form window = new Form { Text = "SSA manager example", Width = 640, Height = 360 };
            TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            window.Controls.Add(log);
            ((IEventService)services.GetService("event")).RegisterHandler("TestComplete", new CompletionLine(log));
            window.Load += delegate
            {
                // args[0] is read only when the window loads, so a missing argument throws here,
                // and a relative path is resolved against the current directory.
                server.StartStressTest(System.IO.Path.GetFullPath(args[0]), hooks, window, text => log.AppendText(text), new StressControl { Hooks = hooks });
            };
            Application.Run(window);
        }
    }
}
