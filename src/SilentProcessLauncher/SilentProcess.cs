using System.Diagnostics;
using SSA.Remoting;

namespace SilentProcessLauncher
{
    /// <summary>
    /// Starts console programs without a window, capturing what they print
    /// </summary>
    public class SilentProcess
    {
        /// <summary>
        /// Starts the program with no window and its standard output and error redirected
        /// </summary>
        /// <param name="exepath">program to start</param>
        /// <param name="arguments">its command line arguments</param>
        /// <param name="output">receives each printed line with its line break, then null once all output has ended</param>
        /// <returns>the process id</returns>
        public static int StartConsoleProcessSilently(string exepath, string arguments, HandleRedirectedData output)
        {
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo(exepath, arguments);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;

            int openStreams = 2;
            DataReceivedEventHandler forward = delegate(object sender, DataReceivedEventArgs args)
            {
                lock (process)
                {
                    if (args.Data != null)
                    {
                        output(args.Data + "\n");
                    }
                    else if (--openStreams == 0)
                    {
                        output(null);
                    }
                }
            };
            process.OutputDataReceived += forward;
            process.ErrorDataReceived += forward;

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process.Id;
        }
    }
}
