/*
 * Checks that a packet's bytes parse back to the same ID, type and body, and that TryParseComplete
 * refuses the same bytes with one byte cut off.
 */
using System.Linq;
using Xunit;

namespace RCONPlugin.Tests
{
    public class SourceRconPacketTests
    {
        [Fact]
        public void BytesParseBackAndShortDataIsRefused()
        {
            var sent = new SourceRconPacket(SourceRconPacket.PacketType.Auth, "status");
            var bytes = sent.GetBytes();

            Assert.True(SourceRconPacket.TryParseComplete(bytes, out var parsed));
            Assert.Equal(sent.ID, parsed.ID);
            Assert.Equal(sent.Type, parsed.Type);
            Assert.Equal("status", parsed.Body);

            // Dropping only the final byte makes the buffer one byte shorter than its size field
            // says.
            Assert.False(SourceRconPacket.TryParseComplete(bytes.Take(bytes.Length - 1).ToArray(), out _));
        }
    }
}
