using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Utility
{
    public enum LogLevel
    {
        Info,
        Error
    }

    public enum LogType
    {
        /// <summary>
        /// Written to the log file only
        /// </summary>
        FileOnly,

        /// <summary>
        /// Written to the log file and shown in a message box that does not hold up the caller
        /// </summary>
        UndisposedMessageBox
    }

    public interface ILogger
    {
        void Log(string message, LogLevel level, LogType type);
    }

    public interface ILoggingService
    {
        /// <summary>
        /// Returns the logger of the given name, the same one for each call with that name
        /// </summary>
        ILogger GetLogger(string name);
    }

    class LoggingService : ILoggingService
    {
        private Dictionary<string, ILogger> loggers = new Dictionary<string, ILogger>();

        public ILogger GetLogger(string name)
        {
            lock (loggers)
            {
                if (!loggers.ContainsKey(name))
                {
                    loggers[name] = new FileLogger(name);
                }
                return loggers[name];
            }
        }
    }

    /// <summary>
    /// Appends its messages to NAME.log in the program's folder
    /// </summary>
    class FileLogger : ILogger
    {
        private static readonly object messageBoxLock = new object();
        private string _name;
        private string _path;

        public FileLogger(string name)
        {
            _name = name;
            _path = Path.Combine(ServiceFactoryClass.Folder, name + ".log");
        }

        public void Log(string message, LogLevel level, LogType type)
        {
            lock (this)
            {
                File.AppendAllText(_path, String.Format("{0}: {1}{2}", level, message, Environment.NewLine));
            }
            if (type == LogType.UndisposedMessageBox)
            {
                // one box at a time: Mono's drawing of two windows from two threads at once can crash
                Thread box = new Thread(() =>
                {
                    lock (messageBoxLock)
                    {
                        MessageBox.Show(message, _name);
                    }
                });
                box.IsBackground = true;
                box.Start();
            }
        }
    }

    /// <summary>
    /// Records events of the host to the "Event" log
    /// </summary>
    public class EventLogger
    {
        public void LogEvent(string message, string source, LogType type)
        {
            ILoggingService loggingService = (ILoggingService)new ServiceFactoryClass().GetService("log");
            loggingService.GetLogger("Event").Log(String.Format("{0} {1}", source, message).Trim(), LogLevel.Error, type);
        }
    }
}
