namespace Evritra.Voice.Addin
{
    /// <summary>
    /// Callback for plug-ins to be told the host is exiting, identified by HostExitKey.
    /// </summary>
    public interface IAddinHostExit
    {
        string HostExitKey { get; }

        /// <summary>
        /// Exit message from host
        /// </summary>
        void OnAddinHostExit();
    }
}
