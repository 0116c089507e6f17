namespace SSA.Remoting
{
    /// <summary>
    /// This interface describes an object which can respond to a test's failure and warning conditions 
    /// raised by a remoted process or object.
    /// </summary>
    public interface ITestErrorHandler
    {
        /// <summary>
        /// This method will be called by a remoted object when a test's failure condition is raised. 
        /// 
        /// The object is free to manage the incoming message as it desires. 
        /// Remote implementations of this method should not expect a return value or to inhibit execution of the test.
        /// 
        /// Messages sent to this method should automatically be written to execution log. 
        /// In addition, remote processes use this method to communicate with the UI in order 
        /// to raise a visual indicator that a failure occurred.
        /// </summary>
        /// <param name="errorMessage">Error to be handled</param>
        void HandleTestError(string errorMessage);

        /// <summary>
        /// This method will be called by a remoted object when a test's warning condition is raised.
        /// 
        /// The object is free to manage the incoming messages as it desires. 
        /// Remote implementation of this method should not expect a return value or to inhibit execution of the test.
        /// 
        /// Message sent to this method should automatically be written to the execution log.
        /// </summary>
        /// <param name="warningMessage">Warning to be handled</param>
        void HandleTestWarning(string warningMessage);
    }
}
