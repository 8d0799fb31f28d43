/*
 * Keeps a line-based TCP console connection to a remote server. Connect validates and stores the
 * target, waits, opens the socket, starts the background WaitForInput reader and then sends the
 * login line. WaitForInput raises RConDataReceived once per text line. On failure it falls back to
 * Reconnect, as Connect does, and Reconnect runs Disconnect and then Connect again with the stored
 * settings. A semaphore lets only one Connect run at a time. The Disconnecting flag and two
 * cancellation tokens tell the loops and sends to stop: one token is linked to the caller's
 * startup token, the other is owned internally and cancelled by Disconnect.
 */
using ModuleShared;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RCONPlugin
{
    public class TelnetClient : IRconClient
    {
        #region Fields

        /// <summary>
        /// False while no client exists yet.
        /// </summary>
        public bool Connected => client?.Connected ?? false;
        public bool StartupCheck { get; private set; }

        //Vars for handling locks, logging, connections, etc.
        private string Password = "";
        private IPAddress Host = IPAddress.Loopback;
        private int Port = 7777;
        /// <summary>
        /// True only while Disconnect runs. It is reset at the end so a later Connect can proceed.
        /// </summary>
        private bool Disconnecting = false; //Should reconnect or not
        private TcpClient client; //The client instance
        private NetworkStream stream; //The stream of the client
        /// <summary>
        /// Count 1 allows one Connect at a time. Reconnect's nested Connect waits here until the
        /// failing Connect releases it in its finally block.
        /// </summary>
        private readonly SemaphoreSlim ConnectSemaphore = new SemaphoreSlim(1, 1);
        private readonly ILogger log; //Logging instance
        /// <summary>
        /// Replaced on every Connect and cancelled by Disconnect, which stops the read loop, Login
        /// and SendMessage.
        /// </summary>
        private CancellationTokenSource internalTokenSource; // Cancels TcpClient methods
        private CancellationToken internalToken;
        /// <summary>
        /// Linked to the token passed into Connect, so the caller can cancel the startup delays and
        /// later writes.
        /// </summary>
        private CancellationTokenSource startupTokenSource;
        private CancellationToken startupToken;

        // The following should work for most servers
        public string LoginFormat = "{0}"; //The login format
        /// <summary>
        /// Appended to every message, including the login line built from LoginFormat. With the
        /// default "{0}", the password "pw" goes out as "pw" plus this ending.
        /// </summary>
        public string LineEnding = Environment.NewLine; //How messages should end

        #endregion Fields

        #region Events

        /// <summary>
        /// This gets fired when a raw TCP packet is recieved.
        /// </summary>
        public event EventHandler<IRconPacket> RConDataReceived;

        /// <summary>
        /// This gets fired if the client is completely disconnected from the server by choice.
        /// </summary>
        public event EventHandler<EventArgs> RConDisconnected;

        #endregion Events 

        public TelnetClient(ILogger log = null)
        {
            // Falls back to the shared default logger when none is given.
            this.log = log ?? Utilities.DefaultLogger;
        }

        #region Public Hunt-Exposed Calls

        public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "")
        {
            try
            {
                // Connect returns without error while a Disconnect is in progress.
                if (Disconnecting)
                {
                    log.Error("Telnet is disconnecting, not connecting...");
                    return;
                }

                //Validate arguments
                if (string.IsNullOrWhiteSpace(password))
                    throw new ArgumentException("Password cannot be null or empty", nameof(password));
                // Limits the port to the valid TCP range of 1 to 65535.
                if (port < 1 || port > 65535)
                    throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");

                Host = remoteAddress ?? throw new ArgumentNullException(nameof(remoteAddress));
                Port = port;
                Password = password;

                // Fresh token sources are made on every attempt. Reconnect passes
                // CancellationToken.None, so retries are no longer tied to the first caller's
                // token.
                startupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
                startupToken = startupTokenSource.Token;

                internalTokenSource = new CancellationTokenSource();
                internalToken = internalTokenSource.Token;

                // Cancelling the startup token while waiting throws OperationCanceledException,
                // which the catch below logs.
                await ConnectSemaphore.WaitAsync(startupToken);

                //Try to connect. If the client fails to connect, try to reconnect.
                client = new TcpClient();
                // A 5-second pause before each attempt, which also spaces out automatic retries.
                await Task.Delay(5000, startupToken);
                try
                {
                    // Connection errors are only logged. The Connected check below decides what
                    // follows.
                    await client.ConnectAsync(Host, Port); //Connect to the host
                }
                catch (Exception e)
                {
                    log.Debug($"Telnet failed to connect:\n{e.Message}");
                }

                // A retry starts only when neither token has been cancelled.
                if (!Connected && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    log.Warning($"Telnet RCON failed to connect.");
                    Reconnect();
                    return;
                }

                // Sets 10-second timeouts on the stream.
                stream = client?.GetStream(); //Set the client's stream
                stream.ReadTimeout = 10000;
                stream.WriteTimeout = 10000;

                // Started without awaiting; it runs its own loop.
                WaitForInput(); //Start listening for input

                // 7 seconds pass in total between starting the reader and sending the login.
                await Task.Delay(2000, startupToken);

                // Login, won't be able to get the response message from this
                // but we can check at the end if we logged in.
                var Success = false;
                if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    await Task.Delay(5000, startupToken);
                    // Login only reports that the line could be sent. The server's answer arrives
                    // as a normal line through RConDataReceived.
                    Success = await Login();
                }

                // If the login line could not be sent, the whole connection is rebuilt through
                // Reconnect.
                if (!Success && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    log.Warning($"Telnet RCON failed to login.");
                    Reconnect();
                    return;
                }
                else
                {
                    log.Debug($"Telnet RCON logged in successfully");
                }

                // Set only after a successful connect and login, and never cleared.
                StartupCheck = true;
            }
            catch (OperationCanceledException)
            {
                log.Debug($"Telnet connection cancelled");
            }
            catch (Exception e)
            {
                log.Error($"Telnet failed to connect:\n{e.Message}");
                log.WriteException(e);
            }
            finally
            {
                // Releasing only when the count is zero keeps the semaphore from exceeding its
                // maximum of 1, which would throw.
                if (ConnectSemaphore.CurrentCount == 0)
                    ConnectSemaphore.Release();
            }
        }

        /// <summary>
        /// async void and started without awaiting, so exceptions never reach a caller and are
        /// handled inside.
        /// </summary>
        private async void WaitForInput()
        {
            try
            {
                // Disposing the reader also closes the network stream when the loop ends.
                using (var sr = new System.IO.StreamReader(stream))
                {
                    bool hasData = false;
                    while (Connected && !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) //While the client is connected and we are not disconnecting from purpose
                    {
                        //If the stream is null, then handle appropriately
                        if (stream is null)
                        {
                            log.Error($"Telnet stream is null.");

                            if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                            {
                                Reconnect();
                            }

                            return;
                        }

                        try
                        {
                            // Polls slowly (250 ms) after an idle pass and quickly (10 ms) right
                            // after a line arrived.
                            if (!hasData) //Allow for looping
                            {
                                await Task.Delay(250);
                            }
                            else
                            {
                                await Task.Delay(10);
                            }
                            hasData = false;
                            var line = await sr.ReadLineAsync(); //Read from the stream
                            // A null line means the server closed the connection. It is turned
                            // into an exception so the catch below treats it like any read
                            // failure.
                            if (line is null) throw new System.IO.EndOfStreamException();
                            
                            // One event per line, without its terminator.
                            RConDataReceived.InvokeSafe(this, new TelnetRconPacket(line));

                            hasData = true;
                        }
                        catch //If failed to read, then handle
                        {
                            log.Error($"Telnet failed to read packet data.");
                            // Reconnect is skipped when the stop was deliberate or cancelled.
                            if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                            {
                                Reconnect();
                            }
                            return;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug($"Telnet ReadSocket cancelled");
            }
            catch (Exception e)
            {
                log.Error($"Telnet ReadSocket failed due to the following exception:\n{e}");
                Reconnect();
            }
        }

        public void Disconnect() //Properly disconnect the client
        {
            try
            {
                log.Info($"Telnet disconnecting...");

                // The flag and the cancellation come first so the loops and Reconnect stand down
                // before the socket closes.
                Disconnecting = true;
                internalTokenSource.Cancel();
                
                // Thread.Sleep blocks the calling thread for one second.
                Thread.Sleep(1000); //Tiny sleep for cancellation.

                if (Connected)
                {
                    try
                    {
                        client?.GetStream().Close(); //Close the stream fully
                        client?.Close(); //Close the client
                    }
                    catch
                    {
                        log.Error($"Telnet failed to disconnect");
                    }
                    // Raised only if the client was still connected.
                    RConDisconnected.InvokeSafe(this, EventArgs.Empty);
                }
                Disconnecting = false;

                log.Info($"Telnet disconnected");
            }
            catch (OperationCanceledException)
            {
                log.Debug($"Telnet disconnect cancelled");
            }
            catch (Exception e)
            {
                log.Error($"Telnet failed to disconnect:\n{e}");
            }
        }

        /// <summary>
        /// async void, so callers cannot await it. It runs Disconnect synchronously, then a new
        /// Connect with the stored host, port and password.
        /// </summary>
        async void Reconnect() //Disconnect and connect again
        {
            try
            {
                // Keeps a deliberate disconnect or a cancellation from turning into a reconnect.
                if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    Disconnect();
                    await Connect(Host, Port, Password, CancellationToken.None);
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug($"Telnet reconnect cancelled");
            }
            catch (Exception e)
            {
                log.Error($"Telnet failed to reconnect due to the following exception:\n{e}");
            }
        }

        public async Task<bool> Login() //Login with our password
        {
            try
            {
                if (Disconnecting)
                {
                    log.Debug($"Telnet is disconnecting, not logging in...");
                    return false;
                }

                if (!Connected)
                {
                    log.Error($"Telnet not connected, cannot login...");
                    return false;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug($"Telnet Login cancelled");
                    return false;
                }

                log.Debug($"Telnet sending login request...");
                // Example: LoginFormat "login {0}" with the password "pw" sends "login pw".
                var login = string.Format(LoginFormat, Password);
                // An empty or single-space result sends nothing but still counts as success.
                if (!string.IsNullOrEmpty(login) && login != " ")
                {
                    await SendMessage(login); //Login
                }
                // true only means nothing stopped the send. The server's verdict is not checked.
                return true;
            }
            catch (OperationCanceledException)
            {
                log.Debug($"Telnet Login cancelled");
                return false;
            }
            catch (Exception e)
            {
                log.Error($"Telnet failed to login due to the following exception:\n{e}");
                return false;
            }
        }

        /// <summary>
        /// Sends a message to the client.
        /// </summary>
        /// <param name="Message"></param>
        /// <returns></returns>
        public async Task SendMessage(string Message) //Send a message over the socket
        {
            try
            {
                if (Disconnecting)
                {
                    log.Debug($"Telnet is disconnecting, not sending message...");
                    return;
                }

                if (!Connected)
                {
                    log.Debug($"Telnet not connected when sending message. Not sending...");
                    return;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug($"Telnet SendMessage cancelled");
                    return;
                }

                // LineEnding defaults to the local machine's Environment.NewLine.
                var data = System.Text.Encoding.UTF8.GetBytes(Message + LineEnding);
                // The write can be cancelled through the startup token. Internal cancellation is
                // checked only before writing.
                await stream.WriteAsync(data, 0, data.Length, startupToken);
            }
            catch (OperationCanceledException)
            {
                log.Debug($"Telnet SendMessage cancelled");
            }
            catch (Exception e)
            {
                log.Error($"Telnet failed to send message due to the following exception:\n{e}");
            }
        }

        #endregion Public Hunt-Exposed Calls
    }
}
