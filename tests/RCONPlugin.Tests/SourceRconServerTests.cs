/*
 * Tests SourceRconServer over real loopback TCP. StartServer puts a server on a free port with
 * password "pw", Connect opens raw clients, and Send and Receive move whole packets framed by a
 * four-byte size prefix. Servers, clients and the temporary certificate are recorded in fields so
 * that Dispose stops, closes and deletes them after each test. The tests cover login with a
 * password or with an auth provider, refusal of commands sent before login, broadcast to logged-in
 * clients, the RCONS upgrade to TLS, RequireSecureConnection, and Stop releasing the port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;
using PacketType = RCONPlugin.SourceRconPacket.PacketType;

namespace RCONPlugin.Tests
{
    public class SourceRconServerTests : IDisposable
    {
        #region Fields

        private readonly List<SourceRconServer> servers = new List<SourceRconServer>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        /// <summary>
        /// Holds the path from the latest MakeCertificate call, and each test calls it at most
        /// once.
        /// </summary>
        private string certificatePath;

        #endregion Fields

        #region Tests

        [Fact]
        public void LoginThenCommandIsExecutedAndAnswered()
        {
            var server = StartServer();
            SourceRconServer.CommandExecEventArgs seen = null;
            // The handler records the event and answers through the session, so the reply must
            // come back with the command's ID.
            server.CommandExecuted += (_, e) =>
            {
                seen = e;
                e.Session.ReplyToPacket(e.Packet, "done");
            };
            var stream = Connect(server);

            Login(stream);
            var command = new SourceRconPacket("status");
            var bytes = command.GetBytes();
            // The packet goes out in pieces of 2 bytes, 4 bytes and the rest, with pauses between
            // them, so the server has to join partial reads before it can read the size and parse.
            stream.Write(bytes, 0, 2);
            Thread.Sleep(100);
            stream.Write(bytes, 2, 4);
            Thread.Sleep(100);
            stream.Write(bytes, 6, bytes.Length - 6);
            var answer = Receive(stream);

            Assert.Equal(command.ID, answer.ID);
            Assert.Equal("done", answer.Body);
            Assert.Equal("status", seen.Packet.Body);
        }

        [Fact]
        public void WrongPasswordIsRefusedAndAuthProviderDecidesWhenSet()
        {
            var server = StartServer();
            var failures = 0;
            server.AuthenticationFailure += (_, _) => failures++;
            var stream = Connect(server);

            Send(stream, new SourceRconPacket(PacketType.Auth, "wrong"));
            var refused = Receive(stream);
            // A refused login is answered with a Response_Value packet whose ID is -1, not the
            // auth packet's ID.
            Assert.Equal(PacketType.Response_Value, refused.Type);
            Assert.Equal(-1, refused.ID);

            // Once a provider is set, the configured password "pw" is refused and only "token" is
            // accepted, so the provider decides in place of the password check.
            server.AuthProvider = new TokenAuthProvider();
            Send(stream, new SourceRconPacket(PacketType.Auth, "pw"));
            Assert.Equal(-1, Receive(stream).ID);
            Login(stream, "token");
            // Two failures are counted: "wrong", and "pw" once the provider was in place.
            Assert.Equal(2, failures);
        }

        [Fact]
        public void CommandBeforeLoginIsNotExecutedAndClosesConnection()
        {
            var server = StartServer();
            var executed = false;
            server.CommandExecuted += (_, _) => executed = true;
            var stream = Connect(server);

            Send(stream, new SourceRconPacket("status"));

            // Sending a command without a login gets the connection closed.
            Assert.True(IsClosed(stream));
            // SpinUntil returns false when the flag stays unset for the whole 200 ms.
            Assert.False(SpinWait.SpinUntil(() => executed, 200));
        }

        [Fact]
        public void BroadcastReachesOnlyLoggedInClients()
        {
            var server = StartServer();
            var stranger = Connect(server);
            var member = Connect(server);
            Login(member);
            // After a failed login the stranger is still connected but not logged in.
            Send(stranger, new SourceRconPacket(PacketType.Auth, "wrong"));
            Assert.Equal(-1, Receive(stranger).ID);

            server.Broadcast(new SourceRconPacket(PacketType.Response_Value, "news"));

            Assert.Equal("news", Receive(member).Body);
            var auth = new SourceRconPacket(PacketType.Auth, "pw");
            Send(stranger, auth);
            // Had the broadcast reached the stranger, Receive would return "news" first and this
            // ID check would fail.
            Assert.Equal(auth.ID, Receive(stranger).ID);
        }

        [Fact]
        public void RconsUpgradesToTlsThenLogsInAndRunsCommand()
        {
            // The setup action runs before Start, so the RCONS settings are in place when the
            // server starts.
            var server = StartServer(s =>
            {
                s.EnableRCONS = true;
                s.RCONSCertificatePath = MakeCertificate("certpw");
                s.RCONSCertificatePassword = "certpw";
            });
            var secure = false;
            server.CommandExecuted += (_, e) =>
            {
                secure = e.Session.IsSecure;
                e.Session.ReplyToPacket(e.Packet, "done");
            };
            var raw = Connect(server);

            // The upgrade is requested on the plain stream, and the TLS handshake then runs over
            // the same socket.
            Send(raw, new SourceRconPacket(PacketType.Upgrade_Connection, ""));
            Assert.Equal(PacketType.Upgrade_Accepted, Receive(raw).Type);
            // The callback accepts any certificate, because MakeCertificate produces a self-signed
            // one.
            var tls = new SslStream(raw, false, (_, _, _, _) => true);
            tls.AuthenticateAsClient("localhost");

            Login(tls);
            Send(tls, new SourceRconPacket("status"));
            Assert.Equal("done", Receive(tls).Body);
            Assert.True(secure);
        }

        [Fact]
        public void RequireSecureConnectionRefusesPlainLoginAndNeedsRcons()
        {
            // Start throws InvalidOperationException when RequireSecureConnection is set without
            // EnableRCONS.
            Assert.Throws<InvalidOperationException>(() => new SourceRconServer { RequireSecureConnection = true }.Start());

            var server = StartServer(s =>
            {
                s.EnableRCONS = true;
                s.RequireSecureConnection = true;
            });
            var stream = Connect(server);

            // No certificate is set here; the client only sends a plain-text login, and the server
            // drops the connection.
            Send(stream, new SourceRconPacket(PacketType.Auth, "pw"));

            Assert.True(IsClosed(stream));
        }

        [Fact]
        public void StopClosesThePortAndProcessGoesOn()
        {
            var server = StartServer();

            server.Stop();
            // The pause gives the listener time to close before the port is tried again.
            Thread.Sleep(200);

            using var client = new TcpClient();
            Assert.Throws<SocketException>(() => client.Connect(IPAddress.Loopback, server.Port));
        }

        #endregion Tests

        #region Helpers

        private SourceRconServer StartServer(Action<SourceRconServer> setup = null)
        {
            // Binding port 0 makes the system choose a free port; the port number is read and the
            // listener released so the server can take it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            var server = new SourceRconServer { IPBinding = IPAddress.Loopback, Port = port, Password = "pw" };
            setup?.Invoke(server);
            servers.Add(server);
            server.Start();
            return server;
        }

        private Stream Connect(SourceRconServer server)
        {
            var client = new TcpClient();
            clients.Add(client);
            client.Connect(IPAddress.Loopback, server.Port);
            // With a five-second timeout, a missing reply makes Read throw instead of hanging the
            // test.
            client.ReceiveTimeout = 5000;
            return client.GetStream();
        }

        /// <summary>
        /// A login is answered by two packets: an ExecCommandOrAuthResponse echoing the auth ID,
        /// then a welcome line that ends in that ID.
        /// </summary>
        private static void Login(Stream stream, string password = "pw")
        {
            var auth = new SourceRconPacket(PacketType.Auth, password);
            Send(stream, auth);
            var reply = Receive(stream);
            Assert.Equal(PacketType.ExecCommandOrAuthResponse, reply.Type);
            Assert.Equal(auth.ID, reply.ID);
            Assert.Equal($"Welcome User {auth.ID}", Receive(stream).Body);
        }

        private static void Send(Stream stream, SourceRconPacket packet)
        {
            var bytes = packet.GetBytes();
            stream.Write(bytes, 0, bytes.Length);
        }

        private static SourceRconPacket Receive(Stream stream)
        {
            var size = new byte[4];
            stream.ReadExactly(size);
            // The size field counts only the bytes after it, so a size of 10 gives a 14-byte
            // buffer. The prefix is copied back in so that TryParseComplete sees the whole packet.
            var bytes = new byte[4 + BitConverter.ToInt32(size)];
            size.CopyTo(bytes, 0);
            stream.ReadExactly(bytes, 4, bytes.Length - 4);
            Assert.True(SourceRconPacket.TryParseComplete(bytes, out var packet));
            return packet;
        }

        private static bool IsClosed(Stream stream)
        {
            try
            {
                // A read that returns 0 means the peer closed the connection in an orderly way.
                return stream.Read(new byte[1], 0, 1) == 0;
            }
            catch (IOException e)
            {
                // A reset also counts as closed; any other IOException, such as a receive timeout,
                // counts as still open.
                return e.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionReset };
            }
        }

        private string MakeCertificate(string password)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The certificate is valid from a day before to a day after the current time, and is
            // exported with the password as a pfx file to a temporary path.
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            certificatePath = Path.GetTempFileName();
            File.WriteAllBytes(certificatePath, certificate.Export(X509ContentType.Pfx, password));
            return certificatePath;
        }

        public void Dispose()
        {
            clients.ForEach(c => c.Dispose());
            servers.ForEach(s => s.Stop());
            if (certificatePath != null)
                File.Delete(certificatePath);
        }

        #endregion Helpers

        #region Test Types

        private class TokenAuthProvider : IRconAuthProvider
        {
            /// <summary>
            /// Accepts only "token", whatever the remote endpoint.
            /// </summary>
            public bool Validate(string password, IPEndPoint remote) => password == "token";
        }

        #endregion Test Types
    }
}
