namespace RCONPlugin
{
    /// <summary>
    /// A packet sent to or received from a remote console.
    /// </summary>
    public interface IRconPacket
    {
        /// <summary>
        /// Body is the text carried: a command, a reply or a log line.
        /// </summary>
        string Body { get; set; }

        byte[] GetBytes();
    }
}
