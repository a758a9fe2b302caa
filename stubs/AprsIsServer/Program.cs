// Stand-in for an APRS-IS server, so that AutoAPRS can be run on a machine that does not reach the
// real network. It is no part of the program: it checks the login and prints the packets it gets.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace AprsIsServer
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 14580;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"[*] Stand-in APRS-IS server listening on 127.0.0.1:{port} - Ctrl+C to stop");

            // One connection after another, until Ctrl+C ends the process.
            while (true)
            {
                using (TcpClient tcp = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(tcp.GetStream()))
                {
                    // The first line is the login: user CALL pass CODE vers NAME VERSION.
                    string login = reader.ReadLine();
                    if (login == null)
                        continue;
                    string[] parts = login.Split(' ');
                    string callsign = parts.Length > 1 ? parts[1] : "";
                    bool verified = parts.Length > 3 && parts[0] == "user" && parts[2] == "pass"
                        && parts[3] == CalcAPRSCode(callsign).ToString();
                    Console.WriteLine($"# logresp {callsign} {(verified ? "verified" : "unverified")}");

                    // A real server passes on only the packets of a verified login.
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        Console.WriteLine((verified ? "[>] Packet received: " : "[x] Packet dropped, login unverified: ") + line);
                }
            }
        }

        static int CalcAPRSCode(string callsign)
        {
            // Upper-cased and cut at the first '-'; characters at even positions are XORed into the
            // high byte of the seed, odd ones into the low byte, and the result kept to 15 bits.
            string normalized = callsign.ToUpper().Split('-')[0];
            int hash = 0x73e2;
            for (int i = 0; i < normalized.Length; i++)
            {
                if (i % 2 == 0)
                    hash ^= (normalized[i] << 8);
                else
                    hash ^= normalized[i];
            }
            return hash & 0x7fff;
        }
    }
}
