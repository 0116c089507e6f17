namespace SSA.Remoting
{
    /// <summary>
    /// A custom GUI of an experiment that the host shows
    /// </summary>
    public interface IHostCustomGUI
    {
    }
}
