/*
 * Gathers the output of one experiment process and routes it to the GUI log window and to the file
 * logs. The constructor looks up the "log" and "event" services, registers four event handlers
 * whose cookies FinishLog later uses to unregister them, and writes a start banner. Console text
 * arrives in pieces through RecieveConsoleOutput and is buffered until whole lines exist. Each
 * line goes through SendToLogFile to the GUI and, once a test error has been seen, to the
 * execution log file. FinishLog must run after the process ends: it waits for the null that marks
 * the end of console output, then flushes the buffer and writes the completion banner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Utility;

namespace SSA.Remoting
{
    /// <summary>
    /// Handles the log between SSA.exe and the Remoting assemblies.
    /// Handles redirection and sorting of the messages
    /// </summary>
    public class ExecutionLogWriter
    {
        /// <summary>
        /// Delegate that shows text in the host GUI log. It is always invoked on _parentWin's
        /// thread through BeginInvoke, and a null here makes WriteToGUILog skip all GUI output.
        /// </summary>
        HandleRedirectedData _hostGUILogCapture;
        Form _parentWin;

        ILogger _log;
        ILogger _tpvLog;
        IEventService _eventService;
        /// <summary>
        /// Each handler wraps one Recieve method. The cookie fields hold the tokens returned by
        /// RegisterHandler, which FinishLog passes to RemoveHandler.
        /// </summary>
        ExecutionLogWriterEventHandler<string> _testErrorHandler;
        ExecutionLogWriterEventHandler<string> _testWarningHandler;
        ExecutionLogWriterEventHandler<string> _testPublicLogHandler;
        ExecutionLogWriterEventHandler<bool> _passFailStatusLogHandler;
        long _testErrorHandlerCookie;
        long _testWarningHandlerCookie;
        long _testPublicLogHandlerCookie;
        long _passFailStatusLogHandlerCookie;

        /// <summary>
        /// Holds console text received since the last newline. Text leaves it only as complete
        /// lines, except at the size limit in RecieveConsoleOutput and at the final flush in
        /// NotifyLogFinished.
        /// </summary>
        StringBuilder _consoleBuffer;

        /// <summary>
        /// Set by the first test error event and never cleared, so from then on every console line
        /// is also written to the execution log file.
        /// </summary>
        bool _errorOccured;

        readonly Object _testDoneLock = new Object();
        bool _testDone;
        bool _consoleDone;
        /// <summary>
        /// Set when RecieveConsoleOutput gets null, which marks the end of the process output;
        /// FinishLog spins until this is true.
        /// </summary>
        bool _nullRecieved; 

        /// <summary>
        /// Redirect both SSA logging and GUI logging to the HostGUILogCapture window
        /// </summary>
        /// <param name="hostGUILogCapture"></param>
        public ExecutionLogWriter(HandleRedirectedData hostGUILogCapture, Form parentWin)
        {
            _hostGUILogCapture = hostGUILogCapture;
            _parentWin = parentWin;

            ServiceFactoryClass factory = new ServiceFactoryClass();
            ILoggingService loggingService = (ILoggingService)factory.GetService("log");
            // "Test_Execution_Log" receives the banners and post-error console lines, while
            // "Debug" receives the pass/fail status.
            _log = loggingService.GetLogger("Test_Execution_Log");
            _tpvLog = loggingService.GetLogger("Debug");
            _eventService = (IEventService)factory.GetService("event");
            _testErrorHandler = new ExecutionLogWriterEventHandler<string>(RecieveTestError);
            _testWarningHandler = new ExecutionLogWriterEventHandler<string>(RecieveTestWarning);
            _testPublicLogHandler = new ExecutionLogWriterEventHandler<string>(RecievePublicLog);
            _passFailStatusLogHandler = new ExecutionLogWriterEventHandler<bool>(RecievePassFailStatus);

            // Each registration returns a cookie kept for FinishLog. Until FinishLog runs, any
            // raise of these event names reaches this writer.
            _testErrorHandlerCookie = _eventService.RegisterHandler("test_error", _testErrorHandler);
            _testWarningHandlerCookie = _eventService.RegisterHandler("test_warning", _testWarningHandler);
            _testPublicLogHandlerCookie = _eventService.RegisterHandler("test_public_log", _testPublicLogHandler);
            _passFailStatusLogHandlerCookie = _eventService.RegisterHandler("pass_fail_status", _passFailStatusLogHandler);

            _consoleBuffer = new StringBuilder();

            _testDone = false;
            _consoleDone = false;

            // The start banner is written only to the execution log file, not to the GUI.
            WriteToSSALog(String.Format("\r\n------Starting Experiment at {0} {1}-----\r\n", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString()));
        }

        /// <summary>
        /// Recieves all of the messages from the console during the test
        /// </summary>
        /// <param name="message"></param>
        public void RecieveConsoleOutput(string message)
        {
            try
            {
                if (message != null)
                {
                    // Carriage returns are stripped so that lines split on '\n' alone. Text from
                    // several calls accumulates until a newline arrives: for example, "ab"
                    // followed by "c\nd" sends the line "abc" and leaves "d" buffered.
                    _consoleBuffer.Append(message.Replace("\r", ""));

                    string currBuffer = _consoleBuffer.ToString();
                    string[] messageSplit = currBuffer.Split(new char[] { '\n' });

                    // With at least one newline the split has more than one element. Every element
                    // but the last is a whole line and is sent, while the last one becomes the new
                    // buffer; it is empty when the text ended in '\n'.
                    if (messageSplit.Length > 1)
                    {
                        for(int i = 0; i < messageSplit.Length - 1; i++)
                        {
                            SendToLogFile(messageSplit[i]);
                        }
                        _consoleBuffer = new StringBuilder(messageSplit[messageSplit.Length - 1]);
                    }
                    //Issue with debugger frequently crashing when there has been no new line characters for a long time
                    //if the buffer exceeds a length, print anyway
                    else if (_consoleBuffer.Length > 100000)
                    {
                        // With no newline and over 100000 characters buffered, newlines are
                        // inserted at offsets 1000, 2000, ... 9000. Each insert shifts later text
                        // by one, so the first nine pieces are about 1000 characters each and the
                        // rest of the buffer is sent as one final piece; the buffer is then
                        // emptied.
                        for (int i = 10; i < 100; i += 10)
                        {
                            _consoleBuffer.Insert(i * 100, "\n");
                        }
                        currBuffer = _consoleBuffer.ToString();
                        messageSplit = currBuffer.Split(new char[] { '\n' });

                        foreach (string msg in messageSplit)
                        {
                            SendToLogFile(msg);
                        }
                        _consoleBuffer = new StringBuilder();
                    }
                }
                else
                {
                    // A null message is the end-of-output signal. It is only recorded here, and
                    // FinishLog does the flushing.
                    _nullRecieved = true;
                }
            }
            catch (Exception e)
            {
                // A failure while splitting or logging is reported as a log line instead of
                // escaping to the code that delivers console output.
                SendToLogFile(e.Message);
            }
        }

        /// <summary>
        /// Tell the log to finish writing
        /// </summary>
        public void FinishLog()
        {
            // Unregistering first stops late test events from reaching this writer while it
            // finishes.
            _eventService.RemoveHandler(_testErrorHandlerCookie);
            _eventService.RemoveHandler(_testWarningHandlerCookie);
            _eventService.RemoveHandler(_testPublicLogHandlerCookie);
            _eventService.RemoveHandler(_passFailStatusLogHandlerCookie);
            _testErrorHandler = null;
            _testWarningHandler = null;
            _testPublicLogHandler = null;

            lock (_testDoneLock)
            {
                _testDone = true;
            }

            //Wait until the end of the console output has been received
            while (_nullRecieved != true)
            {
                // DoEvents keeps the calling thread's message loop running, so GUI log writes
                // queued with BeginInvoke still proceed during the wait. If the null signal never
                // arrives, this loop does not return.
                Application.DoEvents();
                System.Threading.Thread.Sleep(1);
            }

            // This runs only after the null signal, so the buffer now holds the whole tail of the
            // output.
            NotifyLogFinished();
        }

        /// <summary>
        /// Recieve a message from IEventService marked as a TestError
        /// </summary>
        /// <param name="message"></param>
        internal void RecieveTestError(string message)
        {
            // Marks that an error occurred, which makes SendToLogFile also write console lines to
            // the file log.
            _errorOccured = true;
            SendToTPVAndGUILogs(String.Format("Test Error: {0}", message));
        }

        /// <summary>
        /// Recieve a message from IEventService marked as a TestWarning
        /// </summary>
        /// <param name="message"></param>
        internal void RecieveTestWarning(string message)
        {
            SendToTPVAndGUILogs(String.Format("Test Warning: {0}", message));
        }

        internal void RecievePublicLog(string message)
        {
            // Public log messages go to the GUI only, not to any file log.
            WriteToGUILog(message);
        }

        /// <summary>
        /// Called when the experiment process has ended. Flushes the remaining console output and writes the completion line
        /// </summary>
        private void NotifyLogFinished()
        {
            // Any partial line that remains, even without a trailing newline, is sent before the
            // completion banner.
            this.SendToLogFile(_consoleBuffer.ToString());
            _consoleBuffer = new StringBuilder();
            WriteToSSALog(String.Format("\r\n------Completed Experiment at {0} {1}-----\r\n", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString()));
        }

        private void SendToTPVAndGUILogs(String message)
        {
            WriteToGUILog(message);
        }

        private void SendToLogFile(string message)
        {
            WriteToGUILog(message);
            // Console lines always reach the GUI; they reach the execution log file only after
            // RecieveTestError has run.
            if (_errorOccured)
            {
                WriteToSSALog(message);
            }
        }

        private void RecievePassFailStatus(string passed)
        {
            // The value arrives as the ToString of the event's first argument, cast to bool by the
            // handler, so it reads "True" or "False". It is written to the Debug logger.
            string status = string.Format("pass_fail_status: " + passed);
            _tpvLog.Log(status, LogLevel.Info, LogType.FileOnly);
        }

        private void WriteToSSALog(string message)
        {
            //Check for a message that is all whitespace
            if (message.Replace(" ", "").Replace("\t", "") != "")
            {
                // The check above removes only spaces and tabs, so a message made of line breaks
                // still passes and is logged.
                _log.Log(message, LogLevel.Info, LogType.FileOnly);
            }
        }

        private void WriteToTPVLog(string message)
        {
            //Check for a message that is all whitespace
            if (message.Replace(" ", "").Replace("\t", "") != "")
            {
                _tpvLog.Log(message, LogLevel.Info, LogType.FileOnly);
            }
        }

        private void WriteToGUILog(string message)
        {
            try
            {
                if (_hostGUILogCapture != null)
                {
                    // A line break is appended to each message so successive messages appear on
                    // separate lines.
                    if (message != null)
                    {
                        //Use BeignInvoke instead of Invoke so it doesn't get into a deadlock in the situation where the remote process is closing and the parentWin thread is blocked waiting for a Join, while the remote thread is waiting on the handler to finish (which cant, because the parent win is waiting...)
                        _parentWin.BeginInvoke(_hostGUILogCapture, String.Format("{0}\r\n", message));
                    }
                    else
                    {
                        // Null is wrapped in an array so the delegate receives one null argument;
                        // a bare null would be taken as the argument array itself.
                        _parentWin.BeginInvoke(_hostGUILogCapture, new object[] { null });
                    }
                }
            }
            catch (Exception e)
            {
                // A failure to post to the window, such as when its handle no longer exists, is
                // reported through the event logger rather than thrown.
                EventLogger evt = new EventLogger();
                evt.LogEvent(string.Format("Failed to log to GUI: {0}", e.Message), "", LogType.UndisposedMessageBox);
            }
        }
    }

    /// <summary>
    /// Responds to events given to the SSA Manager's Event Service
    /// </summary>
    /// <typeparam name="T"></typeparam>
    class ExecutionLogWriterEventHandler<T> : IEventHandler
    {
        /// <summary>
        /// The target receives a string whatever T is; T only decides how the first event argument
        /// is cast before ToString.
        /// </summary>
        private HandleRedirectedData _handler;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="handler">The method called by the handler</param>
        internal ExecutionLogWriterEventHandler(HandleRedirectedData handler)
        {
            _handler = handler;
        }

        /// <summary>
        /// When an event is raised, call the _handler
        /// </summary>
        /// <param name="args"></param>
        public void Handle(IInteropEnumerable args)
        {
            // Only the first argument is used. An empty argument list makes ToArray()[0] throw,
            // and an argument that is not of type T makes the cast throw.
            _handler(((System.Collections.IEnumerable)args).Cast<T>().ToArray()[0].ToString());
        }
    }
}
