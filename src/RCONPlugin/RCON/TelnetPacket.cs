/*
 * Wraps one received text line as an IRconPacket. GetBytes encodes the body as UTF-8 and adds no
 * line ending.
 */
using System.Text;

namespace RCONPlugin
{
    internal class TelnetRconPacket : IRconPacket
    {
        public TelnetRconPacket()
        {
        }

        public TelnetRconPacket(string Body)
        {
            this.Body = Body;
        }

        public string Body { get; set; }

        public override string ToString()
        {
            return Body;
        }

        public byte[] GetBytes()
        {
            return Encoding.UTF8.GetBytes(Body);
        }
    }
}
