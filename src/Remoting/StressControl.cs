/*
 * Holds what a caller needs to stop a running experiment: its process, its HookFactory and an
 * optional tag, plus two flags that track how far the results have been written. Dispose disposes
 * the hook factory, which in turn disposes every object it handed out and every factory. It then
 * drops all references; it neither kills nor disposes the process.
 */
using System;
using System.Diagnostics;

namespace SSA.Remoting
{
    /// <summary>
    /// A StressControl is an object which is used to control the execution of a running experiment.  The caller
    /// can use the StressControl object to stop execution in many different ways.  All the controls are implemented
    /// to automatically clean up the ressources if the experiment is aborted.
    /// 
    /// It does not directly control the experiment execution and certain attributes are set based on the knowledge of
    /// the executive and its process of execution.
    /// </summary>
    public class StressControl : IDisposable
    {
        /// <summary>
        /// The hooks the experiment is using to connect remote/local processes for the remoting functions.
        /// 
        /// On abort this hook must be disposed because the test will not do this itself.
        /// </summary>
        public HookFactory Hooks { get; set; }

        /// <summary>
        /// The process of the executing test.  The small amount of control which is provided to the experiment
        /// is provided via the process.  
        /// 
        /// This object does not provide methods to dispose of the process because processes are not fully
        /// implemented IDisposables.  There is a need to manage and close the SafeHandle of the process on abort
        /// and by the executive after close.  The object will clean close the SafeHandle(s) when the process object
        /// is disposed.
        /// </summary>
        public Process StressProcess { get; set; }

        /// <summary>
        /// If called before the ResultsCommitted property is true then the execution of the experiment is aborted.
        /// </summary>
        public bool ResultsWriterCreated { get; set; }

        /// <summary>
        /// If true then the results have been committed and aborting will have no effect on the results stored.
        /// </summary>
        public bool ResultsCommitted { get; set; }

        /// <summary>
        /// If not null this object will be passed to the abort method of the hook object so the hooks can abort actions.
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Implements IDisposable to release resources
        /// 
        /// This object owns the following objects and will dispose of them in this method.
        /// 
        /// 1)  Hooks
        /// </summary>
        public void Dispose()
        {
            // The process reference is only dropped here, so a caller that needs the process
            // handle closed must dispose StressProcess itself. Calling Dispose twice is harmless
            // because Hooks is null the second time.
            Tag = null;
            if (Hooks != null)
            {
                Hooks.Dispose();
            }
            Hooks = null;
            StressProcess = null;
        }
    }
}
