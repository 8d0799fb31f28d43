using System.Net;

namespace RCONPlugin
{
    /// <summary>
    /// Decides a login to the RCON server; handed in by the host.
    /// </summary>
    public interface IRconAuthProvider
    {
        /// <summary>
        /// When a provider is set on the server, it replaces the password check, so the server's
        /// own Password is then refused.
        /// </summary>
        bool Validate(string password, IPEndPoint remote);
    }
}
