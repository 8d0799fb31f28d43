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
        private string certificatePath;

        #endregion Fields

        #region Tests

        [Fact]
        public void LoginThenCommandIsExecutedAndAnswered()
        {
            var server = StartServer();
            SourceRconServer.CommandExecEventArgs seen = null;
            server.CommandExecuted += (_, e) =>
            {
                seen = e;
                e.Session.ReplyToPacket(e.Packet, "done");
            };
            var stream = Connect(server);

            Login(stream);
            var command = new SourceRconPacket("status");
            Send(stream, command);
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
            Assert.Equal(PacketType.Response_Value, refused.Type);
            Assert.Equal(-1, refused.ID);

            server.AuthProvider = new TokenAuthProvider();
            Send(stream, new SourceRconPacket(PacketType.Auth, "pw"));
            Assert.Equal(-1, Receive(stream).ID);
            Login(stream, "token");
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

            Assert.True(IsClosed(stream));
            Assert.False(SpinWait.SpinUntil(() => executed, 200));
        }

        [Fact]
        public void BroadcastReachesOnlyLoggedInClients()
        {
            var server = StartServer();
            var stranger = Connect(server);
            Send(stranger, new SourceRconPacket(PacketType.Auth, "wrong"));
            Assert.Equal(-1, Receive(stranger).ID);
            var member = Connect(server);
            Login(member);

            server.Broadcast(new SourceRconPacket(PacketType.Response_Value, "news"));

            Assert.Equal("news", Receive(member).Body);
            var auth = new SourceRconPacket(PacketType.Auth, "pw");
            Send(stranger, auth);
            Assert.Equal(auth.ID, Receive(stranger).ID);
        }

        [Fact]
        public void RconsUpgradesToTlsThenLogsInAndRunsCommand()
        {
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
            var records = new RecordStream(raw);

            Send(raw, new SourceRconPacket(PacketType.Upgrade_Connection, ""));
            var tls = new SslStream(records, false, (_, _, _, _) => true);
            tls.AuthenticateAsClient("localhost");
            Assert.Equal(PacketType.Upgrade_Accepted, records.ReadPlainPacket().Type);

            Login(tls);
            Send(tls, new SourceRconPacket("status"));
            Assert.Equal("done", Receive(tls).Body);
            Assert.True(secure);
        }

        [Fact]
        public void RequireSecureConnectionRefusesPlainLoginAndNeedsRcons()
        {
            Assert.Throws<InvalidOperationException>(() => new SourceRconServer { RequireSecureConnection = true }.Start());

            var server = StartServer(s =>
            {
                s.EnableRCONS = true;
                s.RequireSecureConnection = true;
            });
            var stream = Connect(server);

            Send(stream, new SourceRconPacket(PacketType.Auth, "pw"));

            Assert.True(IsClosed(stream));
        }

        [Fact]
        public void StopClosesThePortAndProcessGoesOn()
        {
            var server = StartServer();

            server.Stop();
            Thread.Sleep(200);

            using var client = new TcpClient();
            Assert.Throws<SocketException>(() => client.Connect(IPAddress.Loopback, server.Port));
        }

        #endregion Tests

        #region Helpers

        private SourceRconServer StartServer(Action<SourceRconServer> setup = null)
        {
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
            client.ReceiveTimeout = 5000;
            return client.GetStream();
        }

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
                return stream.Read(new byte[1], 0, 1) == 0;
            }
            catch (IOException e)
            {
                return e.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionReset };
            }
        }

        private string MakeCertificate(string password)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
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
            public bool Validate(string password, IPEndPoint remote) => password == "token";
        }

        /// <summary>
        /// Hands the SslStream above it whole TLS records only, and keeps aside the plain RCON packet the server writes
        /// on the raw socket after the handshake, which may come after the server's first TLS 1.3 records.
        /// </summary>
        private class RecordStream : Stream
        {
            private readonly Stream inner;
            private readonly Queue<byte> tlsBytes = new Queue<byte>();
            private byte[] plain;

            public RecordStream(Stream inner)
            {
                this.inner = inner;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public SourceRconPacket ReadPlainPacket()
            {
                while (plain == null)
                    ReadUnit();
                Assert.True(SourceRconPacket.TryParseComplete(plain, out var packet));
                return packet;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                while (tlsBytes.Count == 0)
                    ReadUnit();
                var read = 0;
                while (read < count && tlsBytes.Count > 0)
                    buffer[offset + read++] = tlsBytes.Dequeue();
                return read;
            }

            private void ReadUnit()
            {
                var header = new byte[5];
                inner.ReadExactly(header, 0, 4);
                if (header[0] < 20 || header[0] > 23)
                {
                    plain = new byte[4 + BitConverter.ToInt32(header, 0)];
                    Array.Copy(header, plain, 4);
                    inner.ReadExactly(plain, 4, plain.Length - 4);
                    return;
                }
                inner.ReadExactly(header, 4, 1);
                var record = new byte[header[3] << 8 | header[4]];
                inner.ReadExactly(record);
                foreach (var b in header)
                    tlsBytes.Enqueue(b);
                foreach (var b in record)
                    tlsBytes.Enqueue(b);
            }

            public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
            public override void Flush() => inner.Flush();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }

        #endregion Test Types
    }
}
