using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using static ModuleShared.Extensions;

namespace RCONPlugin
{
    internal class LogPacket
    {
        public string Message;

        public LogPacket(byte[] packet)
        {
            using (var reader = new BinaryReader(new MemoryStream(packet)))
            {
                // When the datagram is shorter than 7 bytes, ReadBytes returns what is there
                // without throwing.
                reader.ReadBytes(7); //Header.
                // 9 is the 7 header bytes plus 2 trailing bytes that are dropped. Example: a
                // 20-byte datagram yields 11 message bytes starting at offset 7.
                int MsgLength = (int)reader.BaseStream.Length - 9;
                if (MsgLength < 0)
                {
                    Message = "";
                    return;
                }

                Message = Encoding.ASCII.GetString(reader.ReadBytes(MsgLength));
            }
        }
    }

    /// <summary>
    /// UDP Listener for Source logging
    /// </summary>
    public class UDPlogger : IDisposable
    {
        #region Fields

        private UdpClient listener;
        private bool listening;
        private bool disposed;

        #endregion Fields

        #region Event Handlers

        public event EventHandler<string> MessageReceived;

        #endregion Event Handlers

        #region Properties

        public int ListeningPort { get; private set; }

        public IPAddress ListeningIP { get; private set; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Create a UDP listener at the specified IP address.
        /// If no address is specified, it defaults to loopback.
        /// Ignores IPAddress.Any options as loopback will be used instead
        /// </summary>
        /// <param name="ListenAddress"></param>
        public UDPlogger(IPAddress ListenAddress = null)
        {
            ListeningIP = ListenAddress ?? IPAddress.Loopback;
            // Any is swapped for loopback, so only local senders reach the listener.
            if (ListeningIP.Equals(IPAddress.Any)) ListeningIP = IPAddress.Loopback;

            // Port 0 lets the OS pick a free port, which is read back below.
            listener = new UdpClient(new IPEndPoint(ListeningIP, 0));

            //We need to set the listening port to the port that was assigned for us.
            ListeningPort = (listener.Client.LocalEndPoint as IPEndPoint).Port;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Start listening for logging UDP messages
        /// </summary>
        public async void Listen()
        {
            // A second call does nothing while the loop runs.
            if (listening) return;

            listening = true;

            while (listening)
            {
                UdpReceiveResult result;
                try
                {
                    result = await listener.ReceiveAsync();
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.OperationAborted)
                {
                    // Dispose closes the socket, which aborts the pending receive and ends the
                    // loop here.
                    return;
                }

                var packet = new LogPacket(result.Buffer);

                // Trim removes surrounding whitespace and line breaks before subscribers see the
                // message.
                MessageReceived.InvokeSafe(this, packet.Message.Trim());
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;
            if (disposing)
            {
                listener.Close();
                listener = null;
                listening = false;
                ListeningPort = 0;
                ListeningIP = null;
                // Dropping all subscribers means no message is raised after disposal.
                MessageReceived = null;
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion Methods
    }
}
