/*
 * Runs a TCP RCON server. Start opens the listener, and WaitNextClient arms one asynchronous
 * accept at a time, handing each accepted connection to a thread-pool worker in HandleNextClient.
 * That worker registers an RconClientSession in the shared Sessions dictionary. It then loops: it
 * reads size-prefixed packets, parses them with SourceRconPacket.TryParse, raises the data events
 * and dispatches through HandlePacket to login, command or TLS-upgrade handling. Sessions own the
 * write side, and Upgrade swaps their WriteStream for the SslStream. A client is closed for an
 * oversize packet, an unauthenticated command, too many failed logins or the authentication
 * timeout, and its session is removed once its read loop ends.
 */
using ModuleShared;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using static ModuleShared.LoggerExtensions;
using static ModuleShared.EnumerableExtensions;
using static ModuleShared.Extensions;

namespace RCONPlugin
{
    /// <summary>
    /// Implementation of a server using the Source RCON Protocol.
    /// http://developer.valvesoftware.com/wiki/Source_RCON_Protocol
    /// </summary>
    public class SourceRconServer : IRconServer
    {
        #region Fields

        /// <summary>
        /// Created anew on every Start call that reaches the listening step.
        /// </summary>
        private TcpListener tcp;
        /// <summary>
        /// Checked by the accept callback and the read loops. Stop clears it so they wind down.
        /// </summary>
        private bool listening;
        /// <summary>
        /// 262144 bytes. A larger size prefix closes the connection without reading the body.
        /// </summary>
        private const int MaxPacketLen = 4096 * 64;
        /// <summary>
        /// Compared with greater-than, so the sixth consecutive failed login closes the session.
        /// </summary>
        private const int MaxFailedAttempts = 5;

        /// <summary>
        /// Keyed by ClientID. Written by worker threads and read by Broadcast.
        /// </summary>
        private readonly ConcurrentDictionary<int, RconClientSession> Sessions;

        #endregion Fields

        #region Event Handlers

        /// <summary>
        /// Raised, like RConDataReceived, for every packet that parses and before HandlePacket
        /// runs, so listeners also see Auth packets and their bodies.
        /// </summary>
        public event EventHandler<SourceRconPacket> DataReceived;

        public event EventHandler<SourceRconPacket> RConDataReceived;

        /// <summary>
        /// Only command packets (type 2) from authenticated sessions reach this event. Replying is
        /// left to subscribers through the session.
        /// </summary>
        public event EventHandler<CommandExecEventArgs> CommandExecuted;

        public event EventHandler<SessionEventArgs> AuthenticationFailure;

        public event EventHandler<SessionEventArgs> AuthenticationSuccess;

        #endregion Event Handlers

        #region Properties

        public IPAddress IPBinding { get; set; }
        public IRconAuthProvider AuthProvider { get; set; }
        /// <summary>
        /// Loaded only when a client asks for an upgrade, so a bad path or password surfaces then
        /// and not at Start.
        /// </summary>
        public string RCONSCertificatePath { get; set; } = "";
        public string RCONSCertificatePassword { get; set; } = "";
        public int Port { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// When true, one extra byte is consumed after each packet body, for clients that send an
        /// additional null.
        /// </summary>
        public bool ConformantMode { get; set; }
        public bool EnableRCONS { get; set; }
        public bool RequireSecureConnection { get; set; }

        #endregion Properties

        #region Constructors

        public SourceRconServer()
        {
            Sessions = new ConcurrentDictionary<int, RconClientSession>();
            IPBinding = IPAddress.Any;
            Port = 27015;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Start listening for RCON clients
        /// </summary>
        public void Start()
        {
            // Checked before the listening test, so this configuration throws even while already
            // running.
            if (RequireSecureConnection && !EnableRCONS)
            {
                throw new InvalidOperationException("RCONS must be enabled to require a secure connection.");
            }
            // Repeated Start calls are ignored while the server is listening.
            if (listening) return;

            tcp = new TcpListener(IPBinding, Port);
            try
            {
                tcp.Start();
                listening = true;
                WaitNextClient();
            }
            catch (Exception e)
            {
                // A bind failure is logged rather than rethrown, and listening stays false.
                Utilities.DefaultLogger.Error($"Unable to start RCON server : {e.Message}");
            }
        }

        private void WaitNextClient()
        {
            if (!listening) return;

            // The callback moves the work onto the thread pool. The listener is passed as state so
            // HandleNextClient can end the accept.
            tcp.BeginAcceptTcpClient(result => ThreadPool.QueueUserWorkItem(_ => HandleNextClient(result)), tcp);
        }

        /// <summary>
        /// Broadcast a packet to all clients
        /// </summary>
        /// <param name="packet"></param>
        public void Broadcast(SourceRconPacket packet)
        {
            // Only authenticated sessions receive a broadcast. A write failure closes that one
            // client, because SendPacket catches it.
            Sessions.Values.Where(s => s.Authenticated).ForEach(s =>
            {
                s.SendPacket(packet);
            });
        }

        private void HandleNextClient(IAsyncResult result)
        {
            // After Stop, a completed accept is dropped without being ended.
            if (!listening) return;

            var client = (result.AsyncState as TcpListener).EndAcceptTcpClient(result);
            var clientStream = client.GetStream();
            Stream ReadStream = clientStream;

            // Re-arming before the read loop lets the next client connect while this one is being
            // served.
            WaitNextClient();
            RconClientSession session;
            bool success;
            // ClientID comes from a static counter. The loop builds a fresh session until the
            // dictionary accepts its key.
            do
            {
                session = new RconClientSession(clientStream, client, client.Client.RemoteEndPoint as IPEndPoint);
                success = Sessions.TryAdd(session.ClientID, session);
            }
            while (!success);

            try
            {
                // A session closed by End, SendPacket or the auth timer makes Connected false or
                // makes the next read throw, and either one ends the loop.
                while (client.Connected && listening)
                {
                    var sizeBuffer = new byte[4];
                    try
                    {
                        // A failed or short read of the prefix, as when the client disconnects, is
                        // a normal exit from the loop.
                        ReadStream.ReadExactly(sizeBuffer, 0, 4);
                    }
                    catch
                    {
                        break;
                    }
                    var size = BitConverter.ToInt32(sizeBuffer, 0);
                    if (size > MaxPacketLen)
                    {
                        // The return still runs the finally block, which ends and removes the
                        // session.
                        client.Close();
                        return;
                    }

                    var packetBuffer = new byte[size];
                    // Reads go through ReadStream, which is the SslStream after an upgrade.
                    ReadStream.ReadExactly(packetBuffer, 0, size);

                    // A zero-size packet ends the connection through the finally block.
                    if (packetBuffer.Length == 0) return;

                    // read null byte on some versions.
                    if (ConformantMode)
                        ReadStream.ReadByte();

                    SourceRconPacket packet;
                    // Packets that fail to parse are dropped, and the loop keeps reading.
                    if (SourceRconPacket.TryParse(packetBuffer, out packet))
                    {
                        DataReceived.InvokeSafe(this, packet);
                        RConDataReceived.InvokeSafe(this, packet);   
                        HandlePacket(packet, session, ref ReadStream);
                        // Updated after handling, so a successful Auth packet already counts as
                        // activity.
                        if (session.Authenticated)
                        {
                            session.LastPacketReceived = DateTime.UtcNow;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from reading, handling or a failed TLS handshake end the connection
                // and are only logged at debug level.
                Utilities.DefaultLogger.WriteExceptionDebug(e);
            }
            finally
            {
                // End closes the client, and TryRemove frees the ClientID key.
                session.End();
                Sessions.TryRemove(session.ClientID, out session);
                if (client.Connected)
                    client.Close();
            }
        }

        /// <summary>
        /// ReadStream is passed by ref so an upgrade replaces the stream that the read loop uses
        /// for all later packets.
        /// </summary>
        private void HandlePacket(SourceRconPacket packet, RconClientSession session, ref Stream ReadStream)
        {
            // if the client isn't authenticated, they shouldn't be sending commands.
            if (packet.Type != SourceRconPacket.PacketType.Auth && packet.Type != SourceRconPacket.PacketType.Upgrade_Connection && !session.Authenticated)
            {
                // Closing the client makes the read loop stop at its next check or read.
                session.End();
                return;
            }

            switch (packet.Type)
            {
                case SourceRconPacket.PacketType.Auth:
                    // With RequireSecureConnection set, a plaintext Auth closes the connection
                    // before the password is checked.
                    if (RequireSecureConnection && !session.IsSecure)
                    {
                        session.End();
                        break;
                    }
                    HandleLogin(packet, session);
                    break;

                case SourceRconPacket.PacketType.ExecCommandOrAuthResponse:
                    HandleExecCommand(packet, session);
                    break;

                case SourceRconPacket.PacketType.Upgrade_Connection:
                    // With RCONS disabled, the upgrade request is ignored and no reply is sent.
                    if (!EnableRCONS) break;
                    ReadStream = UpgradeConnection(session, ReadStream);
                    break;
            }
        }

        private Stream UpgradeConnection(RconClientSession session, Stream OriginalStream)
        {
            // Passing true leaves the inner network stream open when the SslStream is disposed.
            var cryptoStream = new SslStream(OriginalStream, true);
            var certificate = new X509Certificate(RCONSCertificatePath, RCONSCertificatePassword);
            // Upgrade first sends Upgrade_Accepted in plaintext and swaps the write stream. The
            // client then starts the TLS handshake that AuthenticateAsServer waits for.
            session.Upgrade(cryptoStream);
            cryptoStream.AuthenticateAsServer(certificate);

            return cryptoStream;
        }

        private void HandleExecCommand(SourceRconPacket packet, RconClientSession session)
        {
            CommandExecuted.InvokeSafe(this, new CommandExecEventArgs(packet, session));
        }

        private void HandleLogin(SourceRconPacket packet, RconClientSession session)
        {
            // A configured AuthProvider decides alone. Only when it is null is the body compared
            // with Password: with Password "pw", the body "pw" logs in.
            var validLogin = AuthProvider?.Validate(packet.Body, session.RemoteEndpoint) ?? packet.Body == Password;
            if (validLogin)
            {
                // A successful login resets the failure count.
                session.AuthAttempts = 0;
                session.Authenticated = true;
                // Sends a type-2 packet with the request's ID and an empty body.
                session.ReplyWithAuthResponse(packet, "No text body");
                // This is followed by a separate Response_Value packet that echoes the request ID.
                session.ReplyToPacket(packet, $"Welcome User {packet.ID}");
                AuthenticationSuccess.InvokeSafe(this, new SessionEventArgs(session));
            }
            else
            {
                session.AuthAttempts++;

                // An auth reply with ID -1 tells the client that authentication failed.
                session.SendPacket(new SourceRconPacket
                {
                    Type = SourceRconPacket.PacketType.Response_Value,
                    ID = -1,
                    Body = "",
                });

                AuthenticationFailure.InvokeSafe(this, new SessionEventArgs(session));

                // The sixth consecutive failure closes the connection. The authentication timer
                // may close it sooner.
                if (session.AuthAttempts > MaxFailedAttempts)
                {
                    session.End();
                }
            }
        }

        /// <summary>
        /// Stop listening for RCON clients. Do not use the server again after calling this
        /// </summary>
        public void Stop()
        {
            if (!listening) return;

            // Cleared first so pending accept callbacks and read loops exit. Open client
            // connections are not closed here.
            listening = false;
            tcp.Stop();
        }

        #endregion Methods

        #region Event Args

        public class SessionEventArgs : EventArgs
        {
            public RconClientSession Session { get; private set; }

            public SessionEventArgs(RconClientSession Session)
            {
                this.Session = Session;
            }
        }

        public class CommandExecEventArgs : EventArgs
        {
            public SourceRconPacket Packet { get; private set; }

            public RconClientSession Session { get; private set; }

            public CommandExecEventArgs(SourceRconPacket Packet, RconClientSession Session)
            {
                this.Packet = Packet;
                this.Session = Session;
            }
        }

        #endregion Event Args

        #region Client Session

        /// <summary>
        /// Represents a client connected to the server.
        /// </summary>
        public class RconClientSession
        {
            #region Fields

            /// <summary>
            /// Shared by all sessions, and read and incremented in each constructor.
            /// </summary>
            private static volatile int LastClientID;

            #endregion Fields

            #region Properties

            /// <summary>
            /// Milliseconds an unauthenticated session may stay open, 10 seconds by default.
            /// </summary>
            public int MaxClientAuthTime { get; set; } = 10000;
            /// <summary>
            /// Volatile so the timer thread sees a login made on the worker thread.
            /// </summary>
            private volatile bool _Authenticated;

            public bool Authenticated
            {
                get { return _Authenticated; }
                set { _Authenticated = value; }
            }

            private NetworkStream OriginalStream { get; set; }

            /// <summary>
            /// Starts as the NetworkStream and becomes the SslStream after Upgrade. Every reply is
            /// written through it.
            /// </summary>
            private Stream WriteStream { get; set; }

            private TcpClient Client { get; set; }

            public int ClientID { get; private set; }

            public bool IsSecure { get; private set; }

            public int AuthAttempts { get; set; }

            public DateTime ConnectTime { get; private set; }

            /// <summary>
            /// Set by the server only for authenticated sessions. Until then it holds the default
            /// DateTime, so TimeSinceLastActivity is very large.
            /// </summary>
            public DateTime LastPacketReceived { get; set; }

            /// <summary>
            /// How long the sesion has been active
            /// </summary>
            public TimeSpan SessionLength => DateTime.UtcNow.Subtract(ConnectTime);

            /// <summary>
            /// Time since last packet or command was sent
            /// </summary>
            public TimeSpan TimeSinceLastActivity => DateTime.UtcNow.Subtract(LastPacketReceived);

            public IPEndPoint RemoteEndpoint { get; private set; }

            #endregion Properties

            #region Constructors

            public RconClientSession(NetworkStream stream, TcpClient client, IPEndPoint endpoint)
            {
                OriginalStream = stream;
                Client = client;
                RemoteEndpoint = endpoint;

                WriteStream = OriginalStream;

                ClientID = LastClientID++;
                ConnectTime = DateTime.UtcNow;

                // A dedicated thread per session sleeps through the authentication window and
                // closes the client if no login succeeded by then.
                new Thread(() =>
                {
                    Thread.Sleep(MaxClientAuthTime);
                    if (!Authenticated) End();
                }).Start();
            }

            #endregion Constructors

            #region Methods

            public void SendPacket(SourceRconPacket Packet)
            {
                var buffer = Packet.GetBytes();
                // A write failure is logged and closes the client, which ends the server's read
                // loop for it.
                try
                {
                    WriteStream.Write(buffer, 0, buffer.Length);
                }
                catch (Exception e)
                {
                    Utilities.DefaultLogger.Error($"Unable to write RCON packet : {e}");
                    Client.Close();
                }
            }

            public void ReplyToPacket(SourceRconPacket ReplyTo, string Body)
            {
                var Packet = new SourceRconPacket
                {
                    ID = ReplyTo.ID,
                    Type = SourceRconPacket.PacketType.Response_Value,
                    Body = Body,
                };

                SendPacket(Packet);
            }

            internal void ReplyWithAuthResponse(SourceRconPacket ReplyTo, string Body)
            {
                // Type 2 with a null body, which GetBytes writes as empty.
                var Packet = new SourceRconPacket
                {
                    ID = ReplyTo.ID,
                    Type = SourceRconPacket.PacketType.ExecCommandOrAuthResponse,
                    Body = null,
                };

                SendPacket(Packet);
            }

            internal void End()
            {
                Client.Close();
            }

            internal void Upgrade(Stream CryptoStream)
            {
                // Sent over the old WriteStream, in plaintext, before the swap below.
                SendPacket(new SourceRconPacket
                {
                    Type = SourceRconPacket.PacketType.Upgrade_Accepted,
                    ID = 0,
                    Body = "",
                });

                WriteStream = CryptoStream;
                // Lets HandlePacket accept Auth packets when RequireSecureConnection is set.
                IsSecure = true;
            }

            #endregion Methods
        }

        #endregion Client Session
    }
}
