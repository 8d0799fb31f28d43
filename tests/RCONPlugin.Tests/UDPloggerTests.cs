/*
 * Tests UDPlogger. A datagram made of a seven-byte header, log text and a zero byte is raised as
 * just the text, with its trailing space, newline and zero removed. A datagram with only the
 * header is raised as an empty string. After Dispose the port is free for another socket, and no
 * more messages are raised.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace RCONPlugin.Tests
{
    public class UDPloggerTests
    {
        [Fact]
        public void LogLinesAreRaisedUntilDisposed()
        {
            // TryTake with a timeout lets the test wait for a message without polling.
            var messages = new BlockingCollection<string>();
            var logger = new UDPlogger();
            logger.MessageReceived += (_, m) => messages.Add(m);
            logger.Listen();
            var target = new IPEndPoint(logger.ListeningIP, logger.ListeningPort);
            using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

            var header = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, (byte)'R', (byte)'L', (byte)' ' };
            var log = header.Concat(Encoding.ASCII.GetBytes("L 12/10/2026 - 16:00:00: \"Player\" say \"hi\" \n")).Append((byte)0).ToArray();
            game.Send(log, log.Length, target);
            Assert.True(messages.TryTake(out var message, 5000));
            Assert.Equal("L 12/10/2026 - 16:00:00: \"Player\" say \"hi\"", message);

            game.Send(header, header.Length, target);
            Assert.True(messages.TryTake(out message, 5000));
            Assert.Equal("", message);

            logger.Dispose();
            // Binding a new socket to the logger's old endpoint works only once Dispose has
            // released it.
            using var rebound = new UdpClient(target);
            rebound.Client.ReceiveTimeout = 5000;
            game.Send(log, log.Length, target);
            IPEndPoint from = null;
            Assert.Equal(log, rebound.Receive(ref from));
            // The datagram went to the new socket, so no message reaches the disposed logger.
            Assert.False(messages.TryTake(out _, 200));
        }
    }
}
