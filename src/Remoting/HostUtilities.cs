/*
 * Copies process output lines into a text file. The constructor starts the file empty, and
 * HandleDataReceived, which has the signature of a Process data-received handler, appends each
 * non-empty line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Permissions;
using SSA.CoreLib;


namespace SSA.Remoting
{
    /// <summary>
    /// Log the Stdout and Stderr into text files other than the log
    /// </summary>
    class OutputLogger
    {
        internal OutputLogger(String path)
        {
            fileInfo = new FileInfo(path);
            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }
            FileStream stream = fileInfo.Create();
            stream.Close();
        }

        internal void HandleDataReceived(object sendingProcess, DataReceivedEventArgs args)
        {
            if (!String.IsNullOrEmpty(args.Data))
            {
                // The file is opened, appended to and closed for every line, so no text stays
                // buffered in this class.
                TextWriter writer = new StreamWriter(fileInfo.FullName, true);
                writer.WriteLine(args.Data);
                writer.Flush();
                writer.Close();
            }
        }

        private FileInfo fileInfo;
    }

    internal delegate bool CallBackPtr(IntPtr hwnd, int lParam);
}
