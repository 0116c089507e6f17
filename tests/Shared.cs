/*
 * Builds the fixtures every test class uses, once per run. Static fields start the core services,
 * read the hook factory port from configuration and publish the handshake server on that port. A
 * form is created on its own message-pumping thread, so code under test has a window thread to
 * marshal to. The helpers read log files, write throwaway shell scripts and take items from
 * blocking collections with a timeout. The small classes record what callbacks, event handlers and
 * remotable factories receive.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SSA.Remoting;
using Utility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SSA.Remoting.Tests
{
    /// <summary>
    /// What the tests share, as one manager process has it: one window on its own thread, one published
    /// handshake server (its pipe "HandshakeServer" stays open, so it is never disposed) and the core services.
    /// </summary>
    static class Shared
    {
        /// <summary>
        /// Static fields initialize in the order written, so Events and Port exist before Server is
        /// published, and Window opens last.
        /// </summary>
        public static readonly ServiceFactoryClass Services = new ServiceFactoryClass();
        public static readonly IEventService Events = (IEventService)Services.GetService("event");
        /// <summary>
        /// The port is the "HookFactoryTcpPort" value of the "SSAGlobals" config.
        /// </summary>
        public static readonly int Port = Convert.ToInt32(((IConfigurationService)Services.GetService("config")).GetConfig("SSAGlobals").GetValue("HookFactoryTcpPort"));
        public static readonly IHandshakeServer Server = HandshakeServerFactory.GetHandshakeServer(Port);

        /// <summary>
        /// Set by OpenWindow; CapturedLog compares each caller's thread id with it.
        /// </summary>
        public static int WindowThread;
        public static readonly Form Window = OpenWindow();

        static Form OpenWindow()
        {
            Form form = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                form = new Form();
                // Reading Handle creates the window handle on this thread, which Invoke from other
                // threads needs; only after that may the caller go on.
                IntPtr handle = form.Handle;
                ready.Set();
                // Runs the message loop with no main form, so it lasts for the life of the
                // process; IsBackground keeps it from holding the process open.
                Application.Run();
            });
            ui.IsBackground = true;
            // WinForms windows need a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
            WindowThread = ui.ManagedThreadId;
            return form;
        }

        /// <summary>
        /// The text of the named log file in the program's folder
        /// </summary>
        public static string Log(string name)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".log");
            // A log not yet written reads as "", so a mark taken before the file exists is 0.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// An executable shell script with the given body
        /// </summary>
        public static string Script(string body)
        {
            // A fresh GUID per call keeps scripts from overwriting each other.
            string path = Path.Combine(Path.GetTempPath(), "ssa_test_" + Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // Marks the file executable and waits for chmod to finish before handing out the path.
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        public static T Next<T>(BlockingCollection<T> items)
        {
            T item;
            // Waits up to 15000 ms; if nothing comes, the test fails with the message instead of
            // blocking forever.
            Assert.True(items.TryTake(out item, 15000), "nothing arrived in time");
            return item;
        }
    }

    /// <summary>
    /// captureLog for the tests: keeps each text it is handed, marked when it came off the window's thread
    /// </summary>
    class CapturedLog
    {
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

        public void Capture(string text)
        {
            // A capture from any other thread gets a prefix, so a test comparing exact text fails
            // on it.
            Lines.Add(Thread.CurrentThread.ManagedThreadId == Shared.WindowThread ? text : "off the window thread: " + text);
        }
    }

    /// <summary>
    /// Keeps the arguments of each event it handles
    /// </summary>
    class EventRecorder : IEventHandler
    {
        public readonly BlockingCollection<object[]> Raised = new BlockingCollection<object[]>();

        public void Handle(IInteropEnumerable args)
        {
            Raised.Add(((IEnumerable)args).Cast<object>().ToArray());
        }
    }

    public class Counter : Remotable
    {
        public int Count;
        public bool Disposed;

        public int Increment()
        {
            // Pre-increment returns the new count: the first call gives 1.
            return ++Count;
        }

        public override void Dispose()
        {
            Disposed = true;
        }
    }

    class CounterFactory : IRemotableFactory
    {
        public readonly ConcurrentQueue<Counter> Made = new ConcurrentQueue<Counter>();
        public bool Disposed;

        /// <summary>
        /// Ignores args; every Counter made is queued in Made, so a test can reach the object a
        /// remote call used.
        /// </summary>
        public Remotable CreateObject(object[] args)
        {
            Counter counter = new Counter();
            Made.Enqueue(counter);
            return counter;
        }

        public void Dispose()
        {
            Disposed = true;
        }
    }
}
