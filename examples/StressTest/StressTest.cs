/*
 * Acts as the stress test that the manager starts. It waits for the handshake pipe, connects to
 * the manager's handshake server over TCP and polls until a hook factory URL is published for its
 * own process id. It then reports one warning and one error through each ITestErrorHandler hook
 * the factory returns, and prints three pass lines.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using SSA.Remoting;
using Utility;

namespace SSA.Examples
{
    /// <summary>
    /// A stress test as the manager starts it: shakes hands, takes its hooks and reports through them
    /// </summary>
    static class StressTest
    {
        static void Main()
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "HandshakeServer", PipeDirection.In))
            {
                // Connecting only checks that the pipe exists. It throws TimeoutException if none
                // appears within 5000 ms, and the stream closes at once.
                pipe.Connect(5000);
            }

            IConfigurationService config = (IConfigurationService)new ServiceFactoryClass().GetService("config");
            string port = config.GetConfig("SSAGlobals").GetValue("HookFactoryTcpPort");
            IDictionary props = new Hashtable();
            props["port"] = 0;
            IHandshakeServer server = HandshakeServerFactory.GetRemoteHandshakeServer("tcp://localhost:" + port + "/HandshakeServer", props);
            Console.WriteLine("Handshake: " + server.IsHandshake());
            Console.WriteLine("Build under test: " + server.GetMetadata("Build"));

            string url = "";
            // Polls every 100 ms with no limit, so the test waits here until the server has a URL
            // for this process id.
            while (url == "")
            {
                Thread.Sleep(100);
                url = server.GetHookFactory(Process.GetCurrentProcess().Id);
            }
            HookFactory hooks = (HookFactory)Activator.GetObject(typeof(HookFactory), url);
            foreach (ITestErrorHandler handler in hooks.GetObjects("ITestErrorHandler", null))
            {
                handler.HandleTestWarning("disk 91% full");
                handler.HandleTestError("checksum mismatch in block 7");
            }

            for (int pass = 1; pass <= 3; pass++)
            {
                Console.WriteLine("Stress pass " + pass + " done");
            }
        }
    }
}
