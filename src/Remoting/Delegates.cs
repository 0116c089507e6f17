namespace SSA.Remoting
{
    /// <summary>
    /// This Class defines a delegate for messages passed from a remote object to the main application
    /// </summary>
    /// <param name="data">Message from remote process, from redirected console output.</param>
    public delegate void HandleRedirectedData(string data);

    /// <summary>
    /// This class defines a delegate type that is capable of raising events to be consumed by a remote object.
    /// This class is used to raise a Configuration Changed event for the benefit of a remote experiment's custom 
    /// GUI control.
    /// </summary>
    public delegate void ConfigChanged();
}
