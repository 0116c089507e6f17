/*
 * Declares the remoting contract of the handshake server, the host's exception types, and the
 * interfaces that custom configuration and results GUIs implement. Callers of IHandshakeServer get
 * either the local HandshakeServer or a remoting proxy to it, and should rely only on the
 * interface. The HAF exceptions form a small serializable hierarchy, so they can cross a remoting
 * boundary with their message intact. IConfigGUI and IResultsGUI extend IHostCustomGUI with the
 * extra calls that GUI managers make on custom GUIs.
 */
using System;
using SSA.CoreData;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace SSA.Remoting
{
    /// <summary>
    /// The interface of the HandshakeServer which is exposed as a standard remote class.
    /// 
    /// It cannot inherit from remotable because the way the handshake server is setup is that 
    /// a TransparentProxy is wrapped around an already existing object in order to obtain a real proxy to
    /// be returned.  The TransparentProxy is not the final remote object returned, it returns an 
    /// actual object implementing this interface to the caller but that in this case is dependent
    /// on an internal implementation detail.  Clients should beware to only assume that they are receiving
    /// an object of IHandshakeServer type and cast the object appropriately.
    /// </summary>
    public interface IHandshakeServer
    {

        /// <summary>
        /// Starts the execution of a remote process to be executed as an actual remote process.
        /// </summary>
        /// <param name="exepath">name of remote process to start.</param>
        /// <returns>the started process.</returns>
        System.Diagnostics.Process StartStressTest(string exepath, HookFactory factories, System.Windows.Forms.Form parentWin, HandleRedirectedData captureLog, SSA.Remoting.StressControl control);

        /// <summary>
        /// Returns true to confirm the handshake.
        /// </summary>
        /// <returns>confirmation that the process has shaken hands</returns>
        bool IsHandshake();

        /// <summary>
        /// In HandshakeServer, setting or removing a locked key leaves it unchanged and logs an
        /// error rather than throwing. GetMetadata throws MetadataNotFoundException for an unknown
        /// key.
        /// </summary>
        void SetMetadata(string key, string value);
        string GetMetadata(string key);
        IEnumerable<string> GetMetadataKeys();
        void RemoveMetadata(string key);
        /// <summary>
        /// Called by a started process with its own process id. HandshakeServer returns the URL of
        /// that process's published HookFactory the first time, and an empty string afterwards or
        /// for an unknown id.
        /// </summary>
        string GetHookFactory(int pid);

        /// <summary>
        /// Locks are independent of values. A key may be locked before it is set, and a locked key
        /// rejects SetMetadata and RemoveMetadata until it is unlocked.
        /// </summary>
        void LockMetadata(string key);
        void UnlockMetadata(string key);
        bool IsMetadataLocked(string key);
        List<string> GetLockedMetadataKeys();
    }

    /// <summary>
    /// Root of the host's exception hierarchy; catching it also catches every subclass below.
    /// </summary>
    [Serializable]
    public class HAFException : Exception
    {
        public HAFException(String message)
            : base(message)
        {
        }

        public HAFException()
        {
        }

        public HAFException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor used when the exception is rebuilt from a stream, as happens
        /// when it crosses a remoting call; each subclass repeats it.
        /// </summary>
        protected HAFException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Derives from HAFException, so a handler for HAFException also catches this type and its two
    /// subclasses below.
    /// </summary>
    [Serializable]
    public class HAFExperimentLoaderException : HAFException
    {
        public HAFExperimentLoaderException(String message)
            : base(message)
        {
        }

        public HAFExperimentLoaderException()
        {
        }

        public HAFExperimentLoaderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected HAFExperimentLoaderException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class HAFExperimentLoaderCustomUILoadException : HAFExperimentLoaderException
    {
        public HAFExperimentLoaderCustomUILoadException(String message) : base(message) { }

        public HAFExperimentLoaderCustomUILoadException() { }

        public HAFExperimentLoaderCustomUILoadException(string message, Exception innerException)
            : base(message, innerException) { }

        protected HAFExperimentLoaderCustomUILoadException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class HAFExperimentLoaderExperimentExistsException : HAFExperimentLoaderException
    {
        public HAFExperimentLoaderExperimentExistsException(String message)
            : base(message)
        {
        }

        public HAFExperimentLoaderExperimentExistsException()
        {
        }

        public HAFExperimentLoaderExperimentExistsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected HAFExperimentLoaderExperimentExistsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class HAFTestUnsignedException : HAFException
    {
        public HAFTestUnsignedException(String message)
            : base(message)
        {
        }

        public HAFTestUnsignedException()
        {
        }

        public HAFTestUnsignedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected HAFTestUnsignedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class HAFBetaExpirationException : HAFException
    {
        public HAFBetaExpirationException(String message)
            : base(message)
        {
        }

        public HAFBetaExpirationException()
        {
        }

        public HAFBetaExpirationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected HAFBetaExpirationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Provides unique datatype to help distinguish when metadata can't be found
    /// </summary>
    public class MetadataNotFoundException : Exception
    {
        /// <summary>
        /// The message names the missing key: for the key "os" it reads "The metadata 'os' was not
        /// found among the metadata."
        /// </summary>
        public MetadataNotFoundException(string metadatakey) :
            base(String.Format("The metadata '{0}' was not found among the metadata.", metadatakey))
        { }
    }

    /// <summary>
    /// This interface is required for the remote gui classes to provide the functionality needed
    /// to intercept the configuration changes. Because there is no guarentee about the direction
    /// of inheritance of the custom gui projects, this interface allows the ConfigurationGUI
    /// Manager to ensure that the special event capabilites exist on the custom guis.
    /// </summary>
    public interface IConfigGUI : IHostCustomGUI
    {
        /// <summary>
        /// The custom GUI raises this event when the configuration information is loaded or changed.
        /// </summary>
        event ConfigChanged ConfigChangedEvent;
    }

    /// <summary>
    /// This interface is required for the remote gui classes to provide the functionality needed
    /// to intercept the results changes.  Because there is no guarentee about the direction
    /// of inheritance of the custom gui projects, this interface allows the ResultsGUI
    /// Manager to ensure that the special event capabilites exist on the custom guis.
    /// </summary>
    public interface IResultsGUI : IHostCustomGUI
    {
        /// <summary>
        /// Provide the given config to the gui being wrapped for use.  A copy should be made
        /// because it may become out of sync with the given configuration while in use.
        /// </summary>
        /// <param name="config">IConfig to use</param>
        void SetConfig(IConfig config);

        /// <summary>
        /// Provide the given result to the gui being wrapped for use.  A copy should be made
        /// because it may become out of sync with the given result while in use.
        /// </summary>
        /// <param name="result">IResult to use</param>
        void SetResult(IResultBase result);

        // dictionary of metadata to be displayed
        void SetMetadata(Dictionary<string, string> metadata);

        // metadata to be displayed
        void SetMetadata(string key, string value);

        // columns to display in spreadsheet
        void SetColumns(List<string> columns);

        // row to add to spreadsheet
        void AppendRow(List<string> values);

        //clear existing results from UI
        void Clear();

        //Retrieves a copy of the current metadata
        Dictionary<string, string> GetMetadata();

        /// <summary>
        /// Gives the results GUI the StressControl of the running experiment, through which it can
        /// reach the process and the hooks.
        /// </summary>
        void SetStressControl(StressControl control);
    }
}
