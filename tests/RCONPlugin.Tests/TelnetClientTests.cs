/*
 * Tests TelnetClient against a loopback TcpListener that plays the game console. With an empty
 * password the client never opens a connection. With "pw" it sends the password as its first line
 * and sets StartupCheck. Each line from the console is raised as an RConDataReceived packet, and
 * SendMessage writes one line. When the console drops the socket, the client connects again by
 * itself and sends the password again. Disconnect then raises RConDisconnected.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RCONPlugin.Tests
{
    public class TelnetClientTests
    {
        [Fact]
        public async Task LogsInReadsLinesSendsCommandsReconnectsAndDisconnectsButNotWithoutPassword()
        {
            var console = new TcpListener(IPAddress.Loopback, 0);
            console.Start();
            try
            {
                var port = ((IPEndPoint)console.LocalEndpoint).Port;
                var refused = new TelnetClient();
                await refused.Connect(IPAddress.Loopback, port, "", CancellationToken.None);
                Assert.False(refused.Connected);
                Assert.False(refused.StartupCheck);
                // No pending connection on the listener shows that no TCP connection was tried
                // with the empty password.
                Assert.False(console.Pending());

                var client = new TelnetClient();
                // TrySetResult keeps later lines from throwing once the first line has set the
                // result.
                var line = new TaskCompletionSource<IRconPacket>();
                var disconnected = false;
                client.RConDataReceived += (_, p) => line.TrySetResult(p);
                client.RConDisconnected += (_, _) => disconnected = true;

                // Connect is started but not awaited, so the test can accept the socket and read
                // the password first.
                var connect = client.Connect(IPAddress.Loopback, port, "pw", CancellationToken.None);
                // WaitAsync turns a missing connection or line into a timeout failure instead of a
                // hang.
                using var game = await console.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(30));
                var reader = new StreamReader(game.GetStream());
                var writer = new StreamWriter(game.GetStream()) { AutoFlush = true };
                Assert.Equal("pw", await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)));
                await connect;
                Assert.True(client.StartupCheck);

                await writer.WriteLineAsync("Day 1, 08:00");
                Assert.Equal("Day 1, 08:00", (await line.Task.WaitAsync(TimeSpan.FromSeconds(5))).Body);

                await client.SendMessage("say hi");
                Assert.Equal("say hi", await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)));

                game.Close();
                // After the console closes its end, the client must connect again within 15
                // seconds and log in with the same password.
                using var again = await console.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(15));
                Assert.Equal("pw", await new StreamReader(again.GetStream()).ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)));
                // The flag is reset so that the assertion reflects only the event raised by
                // Disconnect.
                disconnected = false;
                client.Disconnect();
                Assert.True(disconnected);
            }
            finally
            {
                console.Stop();
            }
        }
    }
}
