/*
 * Runs the plug-in's classes as a console program that joins an RCON server to a game console
 * reached over telnet and a UDP log listener. The server starts first, then the logger listens and
 * prints its address, and only then is the telnet login awaited, so RCON clients can connect while
 * that login is still pending. Each command that an RCON client runs is forwarded to the telnet
 * console. Every telnet line and every UDP log message is broadcast back to RCON clients through
 * Relay. Pressing Enter stops all three.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using RCONPlugin;

namespace RconHost
{
    /// <summary>
    /// Plays the host panel's part: creates the plug-in's classes and joins them.
    /// </summary>
    public static class Program
    {
        #region Methods

        public static async Task Main(string[] args)
        {
            // Five arguments set up plain RCON, and two more (pfx path and its password) turn on
            // RCONS; any other count prints usage and sets exit code 1.
            if (args.Length != 5 && args.Length != 7)
            {
                Console.WriteLine("Usage: RconHost <rcon port> <rcon password> <telnet address> <telnet port> <telnet password> [<RCONS .pfx path> <pfx password>]");
                Environment.ExitCode = 1;
                return;
            }

            var server = new SourceRconServer { Port = int.Parse(args[0]), Password = args[1] };
            if (args.Length == 7)
            {
                server.EnableRCONS = true;
                server.RCONSCertificatePath = args[5];
                server.RCONSCertificatePassword = args[6];
            }
            var logger = new UDPlogger();
            IRconClient telnet = new TelnetClient();

            // Only the command body is forwarded; the server's own reply to the client is not sent
            // from here.
            server.CommandExecuted += (_, e) => telnet.SendMessage(e.Packet.Body);
            telnet.RConDataReceived += (_, packet) => Relay(server, packet.Body);
            logger.MessageReceived += (_, message) => Relay(server, message);

            server.Start();
            logger.Listen();
            Console.WriteLine($"UDP log: {logger.ListeningIP}:{logger.ListeningPort}");
            // Awaited after Start and Listen, so the RCON port and log port are already open while
            // telnet connects.
            await telnet.Connect(IPAddress.Parse(args[2]), int.Parse(args[3]), args[4], CancellationToken.None);
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();

            // Shutdown runs in reverse order of what feeds the server: first RCON, then telnet,
            // then the UDP listener.
            server.Stop();
            telnet.Disconnect();
            logger.Dispose();
        }

        /// <summary>
        /// Send a line to every logged-in RCON client.
        /// </summary>
        private static void Relay(SourceRconServer server, string text)
        {
            // A new Response_Value packet is built for each line, so each broadcast carries its
            // own packet.
            server.Broadcast(new SourceRconPacket(SourceRconPacket.PacketType.Response_Value, text));
        }

        #endregion Methods
    }
}
