// Stand-in for the NIST daytime servers (RFC 867, TCP) that 011's SyncTimeWithServer asks: each
// connection gets this machine's UTC time as NIST words it, 51 bytes
// "\nJJJJJ YR-MO-DA HH:MM:SS TT L H msADV UTC(NIST) * \n" (JJJJJ the Modified Julian Day), and is
// closed. Usage: mono TimeServer.exe [port (default 13)] [address (default 127.0.0.1)]; the engine
// finds it through the app settings TimeServerHost and TimeServerPort.
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SOLROTIA.Stubs.TimeServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 13;
            IPAddress address = IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.1");
            var listener = new TcpListener(address, port);
            listener.Start();
            Console.WriteLine("Daytime on " + listener.LocalEndpoint);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    byte[] reply = Encoding.ASCII.GetBytes(Daytime(DateTime.UtcNow));
                    client.GetStream().Write(reply, 0, reply.Length);
                    Console.WriteLine("Served " + client.Client.RemoteEndPoint);
                }
            }
        }

        /// <summary>
        /// The NIST daytime reply for the time: no daylight saving (TT 00), no leap second (L 0),
        /// healthy (H 0), no network delay advance (msADV 0.0).
        /// </summary>
        public static string Daytime(DateTime utc)
        {
            int mjd = (int)(utc.Date - new DateTime(1858, 11, 17)).TotalDays;
            return "\n" + mjd.ToString("00000", CultureInfo.InvariantCulture) + " " +
                   utc.ToString("yy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " 00 0 0   0.0 UTC(NIST) * \n";
        }
    }
}
