using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace RCONPlugin
{
    /// <summary>
    /// A client that connects to a game's remote console.
    /// </summary>
    public interface IRconClient
    {
        bool Connected { get; }

        event EventHandler<IRconPacket> RConDataReceived;

        event EventHandler<EventArgs> RConDisconnected;

        /// <summary>
        /// The telnet client is shown returning without opening any connection when the password is
        /// empty.
        /// </summary>
        Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "");

        void Disconnect();

        Task SendMessage(string Message);
    }
}
