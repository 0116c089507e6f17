/*
 * Acts as the manager-side meeting point for experiment processes and is exposed over .NET
 * remoting as IHandshakeServer. StartStressTest launches an executable with its console output fed
 * into a new ExecutionLogWriter. It hooks the process's Exited event to finish the log and raise
 * "TestComplete", and it stores the caller's HookFactory under the new process id. The started
 * process later calls GetHookFactory with its own id, which publishes that factory under a unique
 * remoting name and returns its TCP URL exactly once. A keyed metadata store with per-key locks is
 * shared by all callers, and a named pipe is kept open and reopened after each client connects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security;
using System.Security.Permissions;
using System.Timers;
using System.Windows.Forms;
using SSA.CoreLib;
using Utility;

namespace SSA.Remoting
{
    /// <summary>
    /// The handshake server is the central agent controlling the start of the remote processes 
    /// and the initial contact to the remote processes which controls this class.  It is as the
    /// name suggests a synchronization point between the ssa_manager process and the remote process
    /// it catalogs.
    /// </summary>
    public class HandshakeServer:Remotable, IHandshakeServer
    {
        /// <summary>
        /// A map from PIDs to remote hook factories.  When the factory for a particular process is prepared
        /// it is added to the map with the PID as the key so that in the shake hands phase it can be retrieved correctly.
        /// </summary>
        private Dictionary<int, HookFactory> hookFactories;

        /// <summary>
        /// count is simply used to make the names of the remote hook factories unique, so that while
        /// one remote process is still attached to the hook factory of its PID, a new remote could 
        /// shake hands at the same time with its own hookfactory without conflict eg. incase remote 
        /// processes are started in rapid succession not allowing enough time for the previous one 
        /// to complete its shake hands phase.
        /// </summary>
        int count;

        /// <summary>
        /// _portName is simply used to keep track of port name the remoting channel is occurring on.
        /// </summary>
        string _portName;

        /// <summary>
        /// Filled from Application.ProductName and ProductVersion in CommonInit and returned
        /// unchanged by the getters.
        /// </summary>
        private string _executiveName = "";
        private string _executiveVersion = "";

        IConfigurationService _cs;

        /// <summary>
        /// Metadata values by key. A key in _metadataLocked can be neither overwritten nor removed
        /// until UnlockMetadata is called, and it can be locked before it has a value.
        /// </summary>
        Dictionary<string, string> _metadata;
        HashSet<string> _metadataLocked;

        /// <summary>
        /// Write-only pipe that clients can connect to. Only one instance exists at a time, and it
        /// is replaced after every accepted connection.
        /// </summary>
        private NamedPipeServerStream _fastShakePipe;
        private string _fastPipeName;
        /// <summary>
        /// pipeLock serialises VerifyConnect and Dispose, so a pipe is never reopened after
        /// _disposed is set.
        /// </summary>
        private object pipeLock = new object();
        private bool _disposed;

        private System.Timers.Timer _processWatcher = new System.Timers.Timer();
        private Dictionary<Process, ExitHandler> _fireOnExit = new Dictionary<Process, ExitHandler>();

        /// <summary>
        /// Runs when a started experiment process exits. It finishes that process's log, then
        /// raises "TestComplete" with the process's StressControl on the window's thread.
        /// </summary>
        private class ExitHandler
        {
            private ExecutionLogWriter _logger;
            private Form _parentWin;
            private StressControl _control;

            public ExitHandler(ExecutionLogWriter logger, Form parentWin, StressControl control)
            {
                _logger = logger;
                _parentWin = parentWin;
                _control = control;
            }

            public void ProcessExited(object sender, EventArgs args)
            {
                try
                {
                    // FinishLog blocks until the end of console output arrives. Its failures are
                    // shown but do not stop the TestComplete event below.
                    _logger.FinishLog();
                }
                catch (Exception e)
                {
                    EventLogger logger = new EventLogger();
                    logger.LogEvent("On Process Exited, unable to send Null Signal! " + e.Message, "", LogType.UndisposedMessageBox);
                }
                try
                {
                    // The event is raised through BeginInvoke, so handlers run on the UI thread
                    // rather than on the thread that reports the process exit.
                    _parentWin.BeginInvoke((MethodInvoker)delegate
                    {
                        try
                        {
                            ServiceFactoryClass factory = new ServiceFactoryClass();
                            IEventService evtService = factory.GetService("event") as IEventService;
                            // Handlers get the StressControl as the single event argument.
                            evtService.Raise("TestComplete", new SSA.CoreLib.InteropEnumerable(new object[] { _control }));
                        }
                        catch (Exception e)
                        {

                            // On failure the user sees a generic message box, and the details go
                            // to the Debug logger. These are the inner exception's message and
                            // stack trace when there is one, otherwise the outer stack trace.
                            MessageBox.Show("Internal EVAPI Error", "EVAPI Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                            // Get the Debug logger from the log service
                            ServiceFactoryClass factory = new ServiceFactoryClass();
                            ILoggingService loggingService = (ILoggingService)factory.GetService("log");
                            ILogger debugLogger = loggingService.GetLogger("Debug");

                            debugLogger.Log(e.Message, LogLevel.Error, LogType.UndisposedMessageBox);
                            if (e.InnerException != null)
                            {
                                debugLogger.Log(e.InnerException.Message, LogLevel.Error, LogType.UndisposedMessageBox);
                                debugLogger.Log(e.InnerException.StackTrace, LogLevel.Error, LogType.UndisposedMessageBox);
                            }
                            else
                            {
                                debugLogger.Log(e.StackTrace, LogLevel.Error, LogType.UndisposedMessageBox);
                            }
                        }
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// The constructor of the class, needed in order to make a HandshakeServer server connection
        /// </summary>
        public HandshakeServer(string portname)
        {
            // The other constructor takes the pipe name as a parameter; both share CommonInit.
            _fastPipeName = "HandshakeServer";
            CommonInit(portname);
        }

        private void CommonInit(string portname) {
            // Hook factory names start at "HookFactory1" and count upward.
            count = 1;
            _portName = portname;
            hookFactories = new Dictionary<int, HookFactory>();
            _metadata = new Dictionary<string, string>();
            _metadataLocked = new HashSet<string>();
            _executiveName = Application.ProductName;
            _executiveVersion = Application.ProductVersion;
            // Unlike the reopen in VerifyConnect, this first open has no retry, so an IOException
            // here propagates out of the constructor.
            OpenFastPipe();
        }

        public HandshakeServer(string portname, string fastPipeName) {
            _fastPipeName = fastPipeName;
            CommonInit(portname);
        }

        /// <summary>
        /// Retries an open that failed with IOException, waiting 250 ms between tries. With retries
        /// = 5 there are up to six attempts over about 1.25 seconds before the last exception is
        /// rethrown; other exception types are not retried.
        /// </summary>
        private void OpenFastPipe(int retries) {
            try
            {
                OpenFastPipe();
            }
            catch (System.IO.IOException)
            {
                if (retries > 0)
                {
                    System.Threading.Thread.Sleep(250);
                    OpenFastPipe(retries - 1);
                }
                else
                {
                    throw;
                }
            }
        }

        private void OpenFastPipe()
        {
            // Server end of a write-only pipe limited to one instance. It is opened for
            // asynchronous use, which BeginWaitForConnection needs.
            _fastShakePipe = new NamedPipeServerStream(_fastPipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // VerifyConnect runs on a pool thread when a client connects, or when the pipe is
            // disposed while still waiting.
            _fastShakePipe.BeginWaitForConnection(VerifyConnect, null);
        }

        /// <summary>
        /// Accepts a connection on the fast handshake pipe and reopens the pipe for the next client
        /// </summary>
        /// <param name="result">result of the asynchronous wait for a connection</param>
        protected void VerifyConnect(IAsyncResult result)
        {
            lock (pipeLock)
            {
                // After Dispose the pipe is already closed, so the callback must neither end the
                // wait nor open a new pipe.
                if (_disposed)
                {
                    return;
                }
                // The connection is accepted and closed at once with nothing written. A fresh pipe
                // is then opened, with retries, so the next client can connect.
                _fastShakePipe.EndWaitForConnection(result);
                _fastShakePipe.Dispose();
                OpenFastPipe(5);
            }
        }

        public Process StartStressTest(string exepath, HookFactory remoteHookFactory, Form parentWin, HandleRedirectedData captureLog, StressControl control)
        {
            Process ret;
            // Each test gets its own writer. Its RecieveConsoleOutput is given to the launcher as
            // the output callback, and ExitHandler later calls its FinishLog.
            ExecutionLogWriter writer = new ExecutionLogWriter(captureLog, parentWin);
            ServiceFactoryClass factory = new ServiceFactoryClass();
            IEventService evtService = factory.GetService("event") as IEventService;
            // "TestStart" is raised with the executable path before the process is launched.
            evtService.Raise("TestStart", new SSA.CoreLib.InteropEnumerable(new object[] { exepath }));
            // The launcher returns a process id, which is turned back into a Process object.
            ret = Process.GetProcessById(SilentProcessLauncher.SilentProcess.StartConsoleProcessSilently(exepath, "", writer.RecieveConsoleOutput));

            // Prepare to cleanup the listeners
            ExitHandler exitHandler = new ExitHandler(writer, parentWin, control);

            // Exited is raised only when EnableRaisingEvents is true.
            ret.EnableRaisingEvents = true;
            ret.Exited += new EventHandler(exitHandler.ProcessExited);

            // The factory is keyed by the new process id. A leftover entry for a reused id is
            // replaced rather than letting Add throw on a duplicate key.
            lock (hookFactories)
            {
                if (hookFactories.ContainsKey(ret.Id))
                {
                    hookFactories.Remove(ret.Id);
                }

                hookFactories.Add(ret.Id, remoteHookFactory);
            }
            return ret;
        }

        /// <summary>
        /// This method should only be called by children
        /// </summary>
        /// <returns></returns>
        public bool IsHandshake()
        {
            return true;
        }


        public string GetExecutiveName()
        {
            return _executiveName;
        }

        /// <summary>
        /// Returns the version of the executive.
        /// </summary>
        /// <returns></returns>
        public string GetExecutiveVersion()
        {
            return _executiveVersion;
        }

        public void SetMetadata(string key, string value)
        {
            // Locked keys are not changed; the attempt is reported on the Debug logger instead of
            // throwing.
            if (!_metadataLocked.Contains(key))
            {
                _metadata[key] = value;
            }
            else
            {
                // Get the Debug logger from the log service
                ServiceFactoryClass factory = new ServiceFactoryClass();
                ILoggingService loggingService = (ILoggingService)factory.GetService("log");
                ILogger debugLogger = loggingService.GetLogger("Debug");
                debugLogger.Log("HandshakeServer attempted to set locked metadata.  Locked metadata needs to be explicitly unlocked first.", LogLevel.Error, LogType.UndisposedMessageBox);
            }
        }

        public string GetMetadata(string key)
        {
            // A missing key throws MetadataNotFoundException rather than returning null.
            if (!_metadata.ContainsKey(key))
                 throw new MetadataNotFoundException(key);

            return _metadata[key];
        }

        public IEnumerable<string> GetMetadataKeys()
        {
            // Local callers get the dictionary's live key collection rather than a copy, so it
            // reflects later changes.
            return _metadata.Keys;
        }

        public void RemoveMetadata(string key)
        {
            if (!_metadataLocked.Contains(key))
            {
                _metadata.Remove(key);
            }
            else
            {
                // Get the Debug logger from the log service
                ServiceFactoryClass factory = new ServiceFactoryClass();
                ILoggingService loggingService = (ILoggingService)factory.GetService("log");
                ILogger debugLogger = loggingService.GetLogger("Debug");
                debugLogger.Log("HandshakeServer attempted to remove locked metadata.  Locked metadata needs to be explicitly unlocked first.", LogLevel.Error, LogType.UndisposedMessageBox);
            }
        }

        /// <summary>
        /// Lock metadata in HandshakeServer
        /// </summary>
        /// <param name="key">metadata key</param>
        public void LockMetadata(string key)
        {
            // A key can be locked before it has a value. Locking it twice has no extra effect,
            // since the set holds each key once.
            _metadataLocked.Add(key);
        }

        /// <summary>
        /// Unlock the given metadata key
        /// </summary>
        /// <param name="key">metadata key</param>
        public void UnlockMetadata(string key)
        {
            _metadataLocked.Remove(key);
        }

        /// <summary>
        /// Determine if given metadata key is locked
        /// </summary>
        /// <param name="key">metadata key</param>
        /// <returns>true if metadata key is locked, false otherwise</returns>
        public bool IsMetadataLocked(string key)
        {
            return _metadataLocked.Contains(key);
        }

        /// <summary>
        /// Return all locked metadata keys.
        /// </summary>
        /// <returns>list of metadata keys that are locked.  Empty if no keys are locked.</returns>
        public List<string> GetLockedMetadataKeys()
        {
            // Returns a copy, so callers cannot change the lock set through it.
            return new List<string>(_metadataLocked);
        }

        public string GetHookFactory(int pid)
        {
            lock (hookFactories)
            {
                if (hookFactories.ContainsKey(pid))
                {
                    string servicename = "HookFactory" + count.ToString();
                    RemotingServices.Marshal(hookFactories[pid], servicename);
                    hookFactories.Remove(pid);
                    count++;
                    return GetHookUrl(servicename, count);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Create the url for a HookFactory to hook an object across a remoting boundary.
        /// </summary>
        /// <param name="hookname">the name of the hook factory that is being hooked across the remoting boundary</param>
        /// <param name="count">the count of the current hook factory being hooked across the remoting boundary</param>
        /// <returns>url used for hooking the hook factory across the remoting boundary</returns>
        private string GetHookUrl(string hookname, int count)
        {
            // The port comes from the "HookFactoryTcpPort" value of the "SSAGlobals"
            // configuration, and Convert.ToInt32 throws if it is not numeric. The host is always
            // localhost.
            int port = Convert.ToInt32(GetConfigService().GetConfig("SSAGlobals").GetValue("HookFactoryTcpPort"));
            return string.Format("tcp://{0}:{1}/{2}", "localhost", port, hookname);
        }

        private IConfigurationService GetConfigService()
        {
            // The configuration service is looked up on first use and reused after that.
            if (_cs == null)
            {
                 _cs = (IConfigurationService)new ServiceFactoryClass().GetService("config");
            }
            return _cs;
        }

        /// <summary>
        /// Return a copy of the current keys in the hookFactories dictionary
        /// </summary>
        /// <returns>List of keys of the hookFactories dictionary</returns>
        public List<int> GetPids()
        {
            // Keys are copied under the same lock that StartStressTest and GetHookFactory use,
            // giving a stable snapshot of processes still waiting for their factory.
            List<int> pids = new List<int>();
            lock (hookFactories)
            {
                foreach (int pid in hookFactories.Keys)
                {
                    pids.Add(pid);
                }
            }

            return pids;
        }

        public override void Dispose()
        {
            // Taking pipeLock and setting _disposed before closing the pipe makes any
            // VerifyConnect waiting on the lock return without reopening.
            lock (pipeLock)
            {
                _disposed = true;
                if (_fastShakePipe != null)
                {
                    _fastShakePipe.Dispose();
                }
            }
        }
    }
}
