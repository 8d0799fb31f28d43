/*
 * Builds and reads RCON packets. Each packet carries an ID, a type code and an ASCII body, and
 * GetBytes lays them out little-endian after a 4-byte size prefix. TryParseComplete checks that
 * prefix against the buffer and hands the rest to TryParse, which rebuilds the packet. Both
 * parsers report failure through their return value and a null packet instead of throwing. IDs
 * come from one static counter that every constructor call advances; the parser and the server
 * overwrite ID afterwards.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using static ModuleShared.Extensions;

namespace RCONPlugin
{
    /// <summary>
    /// Class parsing and storing RCON packet data.
    /// Includes the following logic for sending data across.
    /// http://developer.valvesoftware.com/wiki/Source_RCON_Protocol#Requests_and_Responses
    /// </summary>
    public class SourceRconPacket : EventArgs, IRconPacket
    {
        #region Fields

        /// <summary>
        /// Bytes counted by the size prefix apart from the body: 4 for the ID, 4 for the type and 2
        /// for the trailing null bytes.
        /// </summary>
        private const int BasePacketSize = 10;
        /// <summary>
        /// Next ID handed out by any constructor, including the parameterless one that TryParse
        /// uses before it assigns the parsed ID.
        /// </summary>
        private static int LastPacketID = 1;

        #endregion Fields

        #region Enums

        public enum PacketType
        {
            Response_Value = 0x00,
            /// <summary>
            /// The same code means a command request from a client and an authentication reply from
            /// the server.
            /// </summary>
            ExecCommandOrAuthResponse = 0x02,
            Auth = 0x03,
            /// <summary>
            /// Codes 1000 and 1001 drive the server's switch to a TLS stream.
            /// </summary>
            Upgrade_Connection = 0x3E8,
            Upgrade_Accepted = 0x3E9
        }

        #endregion Enums

        #region Constructors

        public SourceRconPacket()
        {
            ID = LastPacketID++;
        }

        public SourceRconPacket(PacketType packetType, string body)
        {
            ID = LastPacketID++;
            Type = packetType;
            Body = body;
        }

        public SourceRconPacket(string body)
        {
            ID = LastPacketID++;
            Type = PacketType.ExecCommandOrAuthResponse;
            Body = body;
        }

        #endregion Constructors

        #region Properties

        public int ID { get; set; }

        public PacketType Type { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// Value written as the size prefix. For the body "status" it is 6 + 10 = 16.
        /// </summary>
        public int Size
        {
            get
            {
                if (!string.IsNullOrEmpty(Body))
                    return Body.Length + BasePacketSize;

                return BasePacketSize;
            }
        }

        /// <summary>
        /// Static, so it applies to every packet at once. When true, a second null byte follows the
        /// body terminator.
        /// </summary>
        public static bool RequiresExtraNullByte = true;

        #endregion Properties

        #region Methods

        /// <summary>
        /// Get the raw bytes of this packet
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            // Four extra bytes hold the size prefix itself. For "status" the buffer is 20 bytes: 4
            // size, 4 ID, 4 type, 6 body and 2 nulls.
            var buffer = new byte[Size + 4];
            using (BinaryWriter stream = new BinaryWriter(new MemoryStream(buffer)))
            {
                stream.Write(Size);
                stream.Write(ID);
                stream.Write((int)Type);
                // A null Body is replaced by an empty string on the packet itself, so no body
                // bytes are written.
                byte[] bodyBuffer = Encoding.ASCII.GetBytes(Body ?? (Body = ""));
                stream.Write(bodyBuffer);
                stream.Write((byte)0x00);
                if (RequiresExtraNullByte)
                    stream.Write((byte)0x00);
                stream.Flush();
            }

            return buffer;
        }

        /// <summary>
        /// Parse a packet from the raw data bytes
        /// </summary>
        /// <param name="data"></param>
        /// <param name="packet"></param>
        /// <returns></returns>
        public static bool TryParse(byte[] data, out SourceRconPacket packet)
        {
            // data starts at the ID, so the size prefix must already be stripped.
            var bytes = data.Length;
            if (bytes == 0)
            {
                packet = null;
                return false;
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(data))
                {
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        int id = reader.ReadInt32();
                        PacketType type = (PacketType)reader.ReadInt32();
                        // After the 8 header bytes, this reads all but the last byte. For 12 bytes
                        // holding "ab" and two nulls it reads 'a', 'b', 0, and GetString then
                        // drops that final 0, giving "ab". Input shorter than 10 bytes leads to a
                        // negative count or a short read, and ends in the catch.
                        var buffer = reader.ReadBytes(bytes - 9);
                        var body = Encoding.ASCII.GetString(buffer, 0, buffer.Length - 1);
                        packet = new SourceRconPacket()
                        {
                            ID = id,
                            Type = type,
                            Body = body
                        };
                        return true;
                    }
                }
            }
            catch
            {
                // Any read or decode exception becomes a false result with packet set to null.
                packet = null;
                return false;
            }
        }

        /// <summary>
        /// Parse a packet from the raw data bytes including the length of the packet in the first 4 bytes of the data
        /// </summary>
        /// <param name="data"></param>
        /// <param name="packet"></param>
        /// <returns></returns>
        public static bool TryParseComplete(byte[] data, out SourceRconPacket packet)
        {
            packet = null;
            // Quick rejection before the prefix is read. The size + 4 check below enforces the
            // full length.
            if (data.Length < BasePacketSize) return false;

            var size = BitConverter.ToInt32(data, 0);
            if (size < BasePacketSize)
                return false;

            // Example: a prefix of 10 needs at least 14 bytes in data.
            if (size + 4 > data.Length)
                return false;

            // Everything after the prefix is passed on, including any bytes beyond the declared
            // size.
            return TryParse(data.Skip(4).ToArray(), out packet);
        }

        public override string ToString()
        {
            return Body;
        }

        #endregion Methods
    }
}
