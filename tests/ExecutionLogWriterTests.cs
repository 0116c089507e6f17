/*
 * Drives one ExecutionLogWriter with events raised on the shared event service and with console
 * text, then checks both outputs. Every line reaches the capture callback on the window's thread,
 * ending in CRLF. The execution log takes console lines only once a test error has been raised,
 * and after FinishLog the writer stops passing events on.
 */
using System.Windows.Forms;
using SSA.CoreLib;
using Xunit;

namespace SSA.Remoting.Tests
{
    public class ExecutionLogWriterTests
    {
        /// <summary>
        /// Event handlers receive their arguments as an InteropEnumerable, so the single argument
        /// is wrapped in a one-element array.
        /// </summary>
        static void Raise(string eventName, object arg)
        {
            Shared.Events.Raise(eventName, new InteropEnumerable(new object[] { arg }));
        }

        [Fact]
        public void TestEventsReachTheWindowAndLinesAfterAnErrorTheLog()
        {
            CapturedLog captured = new CapturedLog();
            ExecutionLogWriter writer = new ExecutionLogWriter(captured.Capture, Shared.Window);
            // Every test writes to the same log files, so only text past these lengths is
            // examined.
            int logMark = Shared.Log("Test_Execution_Log").Length;
            int debugMark = Shared.Log("Debug").Length;

            Raise("test_warning", "fan slow");
            Assert.Equal("Test Warning: fan slow\r\n", Shared.Next(captured.Lines));
            Raise("test_public_log", "pass 1 of 3");
            Assert.Equal("pass 1 of 3\r\n", Shared.Next(captured.Lines));
            // Console text is held until a newline arrives, then goes out as one line with "\r\n"
            // in place of "\n".
            writer.RecieveConsoleOutput("before ");
            writer.RecieveConsoleOutput("error\n");
            Assert.Equal("before error\r\n", Shared.Next(captured.Lines));
            Raise("test_error", "disk lost");
            Assert.Equal("Test Error: disk lost\r\n", Shared.Next(captured.Lines));
            writer.RecieveConsoleOutput("after error\n");
            Assert.Equal("after error\r\n", Shared.Next(captured.Lines));
            Raise("pass_fail_status", false);

            string log = Shared.Log("Test_Execution_Log").Substring(logMark);
            Assert.Contains("after error", log);
            Assert.DoesNotContain("before error", log);
            Assert.Contains("Info: pass_fail_status: False", Shared.Log("Debug").Substring(debugMark));

            // null marks the end of console output; FinishLog then sends one empty line to the
            // capture and writes "Completed Experiment" to the execution log.
            writer.RecieveConsoleOutput(null);
            writer.FinishLog();
            Assert.Equal("\r\n", Shared.Next(captured.Lines));
            Assert.Contains("Completed Experiment", Shared.Log("Test_Execution_Log").Substring(logMark));
            Raise("test_warning", "after the test");
            Raise("test_public_log", "after the test");
            // An empty Invoke returns only after the window thread has run it, so anything already
            // handed to that thread has had its turn before the emptiness check.
            Shared.Window.Invoke((MethodInvoker)delegate { });
            Assert.Empty(captured.Lines);
        }
    }
}
