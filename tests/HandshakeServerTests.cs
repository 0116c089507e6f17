/*
 * Exercises the one published handshake server from Shared. A stress test it starts is matched to
 * its hook factory by process id, and a client reaches that factory over TCP through the server's
 * remote proxy. The pipe named "HandshakeServer" must accept one client after another, and a
 * started script's output must reach the capture callback and the TestStart and TestComplete
 * events. Locked metadata must stay put, and the server must name the running program. The server,
 * its pipe and its metadata last for the whole run, so tests read only log text past their marks
 * and undo their own changes.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SSA.Remoting.Tests
{
    public class HandshakeServerTests
    {
        [Fact]
        public void PublishedServerHandsAStartedProcessItsHooksOverTcp()
        {
            HookFactory hooks = new HookFactory();
            CounterFactory counters = new CounterFactory();
            hooks.Register("counter", counters);
            // The hook factory handed in here is the one a later GetHookFactory(test.Id)
            // publishes.
            Process test = Shared.Server.StartStressTest(Shared.Script("sleep 1"), hooks, Shared.Window, new CapturedLog().Capture, new StressControl());

            // A "port" of 0 lets the system choose a free local port for this side's TcpChannel.
            IDictionary props = new Hashtable();
            props["port"] = 0;
            IHandshakeServer remote = HandshakeServerFactory.GetRemoteHandshakeServer("tcp://localhost:" + Shared.Port + "/HandshakeServer", props);
            Assert.True(remote.IsHandshake());
            // An id that belongs to no started stress test, here -1, gets an empty string.
            Assert.Equal("", remote.GetHookFactory(-1));

            string url = remote.GetHookFactory(test.Id);
            Assert.StartsWith("tcp://localhost:" + Shared.Port + "/HookFactory", url);
            // Each process's address is handed out once: asking again for the same id gets "".
            Assert.Equal("", remote.GetHookFactory(test.Id));

            HookFactory remoteHooks = (HookFactory)Activator.GetObject(typeof(HookFactory), url);
            // The factory registered under "counter" lives in this process, so the Counter it
            // makes is queued here. Dequeuing it with Count 1 shows the remote Increment reached
            // that same object.
            Counter counter = (Counter)Assert.Single(remoteHooks.GetObjects("counter", null));
            Assert.Equal(1, counter.Increment());
            Counter made;
            Assert.True(counters.Made.TryDequeue(out made));
            Assert.Equal(1, made.Count);

            // stress tests that ask for their hooks at the same time each get their own address
            string sleeper = Shared.Script("sleep 1");
            int[] pids = Enumerable.Range(0, 8).Select(i => Shared.Server.StartStressTest(sleeper, new HookFactory(), Shared.Window, null, new StressControl()).Id).ToArray();
            // The barrier releases all eight asks at once; LongRunning gives each its own thread,
            // so all eight can block on it together without waiting for pool threads.
            Barrier together = new Barrier(pids.Length);
            Task<string>[] asks = pids.Select(pid => Task.Factory.StartNew(() => { together.SignalAndWait(); return Shared.Server.GetHookFactory(pid); }, TaskCreationOptions.LongRunning)).ToArray();
            // Eight distinct answers mean no two concurrent asks shared an address.
            Assert.Equal(pids.Length, asks.Select(ask => ask.Result).Distinct().Count());

            // neither the published port nor the stress test's own channel takes a connection from another machine
            int ownPort = new Uri(((ChannelDataStore)((TcpChannel)ChannelServices.GetChannel("tcp")).ChannelData).ChannelUris[0]).Port;
            // Every non-loopback IPv4 address of this machine; on a machine with none, the loop
            // below checks nothing.
            IPAddress[] outward = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).ToArray();
            foreach (IPAddress address in outward)
            {
                // A refused connection surfaces as SocketException.
                Assert.Throws<SocketException>(() => new TcpClient().Connect(address, Shared.Port));
                Assert.Throws<SocketException>(() => new TcpClient().Connect(address, ownPort));
            }
        }

        [Fact]
        public void FastPipeReopensForTheNextClient()
        {
            Assert.NotNull(Shared.Server);
            for (int client = 0; client < 2; client++)
            {
                // "." is the local machine; each client waits up to 5000 ms for the server's pipe
                // to take it.
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "HandshakeServer", PipeDirection.In))
                {
                    pipe.Connect(5000);
                    Assert.True(pipe.IsConnected);
                }
                // let the server take the connection before the next client comes
                Thread.Sleep(500);
            }

            // a server disposed while it waits for a client takes the failed end of that wait quietly (an exception on the
            // pipe's thread ends a program, but the test host swallows it, so the test hands the failed wait on itself)
            DisposedServer disposed = new DisposedServer();
            disposed.Dispose();
            // Task.FromException gives a faulted task, which is also an IAsyncResult, so
            // VerifyConnect sees a wait that ended in ObjectDisposedException after Dispose.
            disposed.PipeWaitEnded(Task.FromException(new ObjectDisposedException("pipe")));
        }

        [Fact]
        public void StressTestOutputReachesTheWindowAndTheExecutionLog()
        {
            EventRecorder started = new EventRecorder();
            EventRecorder completed = new EventRecorder();
            long startCookie = Shared.Events.RegisterHandler("TestStart", started);
            long completeCookie = Shared.Events.RegisterHandler("TestComplete", completed);
            int logMark = Shared.Log("Test_Execution_Log").Length;
            CapturedLog captured = new CapturedLog();
            StressControl control = new StressControl();
            // The pauses space out three lines, the middle one on standard error, and the capture
            // must receive each on its own, in this order.
            string script = Shared.Script("echo one\nsleep 0.2\necho two >&2\nsleep 0.2\necho three");

            Shared.Server.StartStressTest(script, new HookFactory(), Shared.Window, captured.Capture, control);

            // TestStart carries the script path as its one argument.
            Assert.Equal(new object[] { script }, Shared.Next(started.Raised));
            object[] completion;
            // Stress tests started by other tests may still be finishing, so TestComplete events
            // are taken until one whose first argument is this test's control.
            do
            {
                completion = Shared.Next(completed.Raised);
            } while (completion[0] != control);
            Assert.Equal("one\r\n", Shared.Next(captured.Lines));
            Assert.Equal("two\r\n", Shared.Next(captured.Lines));
            Assert.Equal("three\r\n", Shared.Next(captured.Lines));
            string log = Shared.Log("Test_Execution_Log").Substring(logMark);
            Assert.Contains("Starting Experiment", log);
            Assert.Contains("Completed Experiment", log);
            // The script raises no test error, so its output stays out of the execution log while
            // the start and completion markers go in.
            Assert.DoesNotContain("three", log);
            Shared.Events.RemoveHandler(startCookie);
            Shared.Events.RemoveHandler(completeCookie);
        }

        [Fact]
        public void LockedMetadataStaysAndTheAttemptIsLogged()
        {
            IHandshakeServer server = Shared.Server;
            server.SetMetadata("build", "1.0");
            server.LockMetadata("build");
            int debugMark = Shared.Log("Debug").Length;

            // Both changes to the locked key are refused, and each is logged as an error in the
            // Debug log.
            server.SetMetadata("build", "2.0");
            server.RemoveMetadata("build");

            Assert.Equal("1.0", server.GetMetadata("build"));
            Assert.Contains("build", server.GetMetadataKeys());
            Assert.True(server.IsMetadataLocked("build"));
            Assert.Equal(new[] { "build" }, server.GetLockedMetadataKeys());
            string debug = Shared.Log("Debug").Substring(debugMark);
            Assert.Contains("Error: HandshakeServer attempted to set locked metadata", debug);
            Assert.Contains("Error: HandshakeServer attempted to remove locked metadata", debug);

            server.UnlockMetadata("build");
            // Once unlocked, removal works and a read of the missing key throws
            // MetadataNotFoundException. This also leaves the shared server without the key for
            // later tests.
            server.RemoveMetadata("build");
            Assert.False(server.IsMetadataLocked("build"));
            Assert.Throws<MetadataNotFoundException>(() => server.GetMetadata("build"));
        }

        [Fact]
        public void ExecutiveIsTheRunningProgram()
        {
            HandshakeServer server = (HandshakeServer)Shared.Server;
            Assert.NotEqual("", server.GetExecutiveName());
            Assert.NotEqual("", server.GetExecutiveVersion());
        }
    }

    /// <summary>
    /// Lets a test call VerifyConnect, the server's handling of an ended pipe wait, on a server
    /// instance of its own.
    /// </summary>
    class DisposedServer : HandshakeServer
    {
        public DisposedServer() : base("SSA_Host2", "DisposedHandshakeServer") { }

        public void PipeWaitEnded(IAsyncResult result)
        {
            VerifyConnect(result);
        }
    }
}
