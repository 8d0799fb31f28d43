namespace RCONPlugin
{
    /// <summary>
    /// A server that remote console clients connect to.
    /// </summary>
    public interface IRconServer
    {
        /// <summary>
        /// SourceRconServer.Start throws InvalidOperationException when RequireSecureConnection is
        /// set without EnableRCONS.
        /// </summary>
        void Start();

        void Stop();
    }
}
