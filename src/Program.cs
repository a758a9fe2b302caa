/*
 * Reads and checks a key=value settings file, then loops forever: it connects to an APRS-IS server
 * over TCP and sends a login line, a status packet and a position packet built from those
 * settings. Main calls LoadConfig first, which fills the shared static config dictionary and ends
 * the process on any bad setting, so the direct lookups that follow can assume each required key
 * exists. CalcAPRSCode derives the login passcode from the callsign, and SendBeacon writes each
 * packet as one newline-terminated ASCII line. Between sends Main draws a countdown bar, then
 * moves the cursor back so each cycle's report overwrites the last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace AutoAPRS
{
    class Program
    {

        /// <summary>
        /// Filled only by LoadConfig; keys are stored lowercased, and a key repeated in the file
        /// keeps its last value.
        /// </summary>
        private static Dictionary<string, string> config = new Dictionary<string, string>();
        /// <summary>
        /// Counts cycles in which the connection and all three writes completed; a failed cycle
        /// leaves it unchanged.
        /// </summary>
        private static long beaconcounter = 0;	
		/// <summary>
		/// Counts cycles in which any exception was thrown, from name lookup through the last
		/// write.
		/// </summary>
		private static long beaconerrors = 0;
		/// <summary>
		/// Outcome of the latest cycle, read right after the try/catch to pick the success or error
		/// line.
		/// </summary>
		private static bool packetstatus = true;

		/// <summary>
		/// The six banner strings are printed in order by Main at startup and are not used
		/// elsewhere.
		/// </summary>
		private static string banner1 = " █████╗ ██╗   ██╗████████╗ ██████╗  █████╗ ██████╗ ██████╗ ███████╗";
		private static string banner2 = "██╔══██╗██║   ██║╚══██╔══╝██╔═══██╗██╔══██╗██╔══██╗██╔══██╗██╔════╝";
		private static string banner3 = "███████║██║   ██║   ██║   ██║   ██║███████║██████╔╝██████╔╝███████╗";
		private static string banner4 = "██╔══██║██║   ██║   ██║   ██║   ██║██╔══██║██╔═══╝ ██╔══██╗╚════██║";
		private static string banner5 = "██║  ██║╚██████╔╝   ██║   ╚██████╔╝██║  ██║██║     ██║  ██║███████║";
		private static string banner6 = "╚═╝  ╚═╝ ╚═════╝    ╚═╝    ╚═════╝ ╚═╝  ╚═╝╚═╝     ╚═╝  ╚═╝╚══════╝";

		static void Main()
        {
            // The assembly version appears both in the startup banner and in the login line sent
            // to the server.
            Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
            Console.Title = "AutoAPRS - Beaconing System | Loading...";
            Console.WriteLine(); 
            Console.WriteLine(banner1);
            Console.WriteLine(banner2);
            Console.WriteLine(banner3);
            Console.WriteLine(banner4);
            Console.WriteLine(banner5);
            Console.WriteLine(banner6);
            Console.WriteLine("Version " + currentVersion + " - by Example Operator");
            Console.WriteLine("Nothing is beyond our reach ;) - See your beacon report on www.arps.fi"); 
            Console.WriteLine("----------------------------------------------------------------------");
            

            // Must run before the lookups below: a missing key would make the indexer throw, but
            // LoadConfig exits first in that case.
            LoadConfig("config.txt");

            string callsign = config["callsign"];
            string latitude = config["latitude"];
            string longitude = config["longitude"];
            string comment = config["comment"];
            string state = config["state"];
            string symbol_primary = config["symbol_primary"];
            string symbol_secondary = config["symbol_secondary"];
            string server_host = config["server_host"];
            // int.Parse cannot fail here because LoadConfig has already checked both values with
            // TryParse and range limits.
            int server_port = int.Parse(config["server_port"]);
            int interval = int.Parse(config["every"]);
            Console.Title = $"AutoAPRS - Beaconing System | {callsign}";

            string[] spinner = { "/", "-", "\\", "|" };
            // Runs 101 steps of 100 ms, about ten seconds. seconds is i / 10, so i = 100 shows 10
            // and i = 99 shows 9; the frame cycles through the four spinner characters by i % 4.
            for (int i = 10 * 10; i >= 0; i--)
            {
                int seconds = i / 10;
                string frame = spinner[i % spinner.Length];
                Console.Write($"\r[ {frame} ] AutoAPRS Beaconing System starts in {seconds} seconds ");
                System.Threading.Thread.Sleep(100);
            }
            

            Console.WriteLine($"\r[>] Beaconing System Started - Sending messages to the APRS network");
			Console.WriteLine($"[*] System Running Since: [{DateTime.Now:dd-MMMM-yyyy hh:mm}]");
            System.Threading.Thread.Sleep(2000);

            // Saved once, before the loop, so every cycle returns to this spot and redraws its
            // report over the previous one.
            int cursorLeft = Console.CursorLeft;
            int cursorTop = Console.CursorTop;

            int aprsPasscode = CalcAPRSCode(callsign);
            string sourcePath = callsign + ">APHPIB,TCPIP:";
            string loginPacket = $"user {callsign} pass {aprsPasscode} vers AutoAPRS {currentVersion}";
            // Position packet layout: the '!' marker, then latitude, the first symbol character,
            // longitude, the second symbol character and the free comment, with no separators.
            string positionPacket = sourcePath + "!" + latitude + symbol_primary + longitude + symbol_secondary + comment;
            // The '>' after the header marks a status packet carrying the state text.
            string statusPacket = sourcePath + ">" + state;

            while (true)
            {
                try
                {
                    // A new connection is opened and disposed each cycle; the login line must go
                    // first on each one, before the status and position packets.
                    using (TcpClient tcp = new TcpClient(server_host, server_port))
                    {
                        using (NetworkStream stream = tcp.GetStream())
                        {
                            SendBeacon(stream, loginPacket);
                            SendBeacon(stream, statusPacket);
                            SendBeacon(stream, positionPacket);
                        }
                    }

                    beaconcounter++;
                    packetstatus = true;
                }
                catch (Exception)
                {
                    packetstatus = false;
                    beaconerrors++;
                }

                Console.WriteLine("\n\n[>] Beacon Sent: " + beaconcounter + " | Beacon Errors: " + beaconerrors);
                Console.WriteLine("[>] " + loginPacket);
                Console.WriteLine("[>] " + statusPacket);
                Console.WriteLine("[>] " + positionPacket);

                Console.WriteLine("[*] Current APRS Passcode in use: " + aprsPasscode);
                Console.WriteLine("[*] Current APRS-IS Servers: " + server_host + " TCP Port: " + server_port);

                if (packetstatus)
                {
                    Console.WriteLine($"[*] [{DateTime.Now:dd-MMMM-yyyy hh:mm:ss}] APRS Beacon Sent Successfully");
                }
                else if (!packetstatus)
                {
                    Console.WriteLine($"[*] [{DateTime.Now:dd-MMMM-yyyy hh:mm:ss}] TCPIP Error - Beacon not sent");
                }

                // Runs interval * 60 + 1 steps with a one-second sleep each. With every = 5 there
                // are 300 seconds; at second 150 progress is 0.5, so barLength is 15: 15 green
                // blocks, a yellow '>' at index 15, then 14 gray blocks.
                for (int second = 0; second <= interval * 60; second++)
                {
                    float progress = (float)second / (interval * 60);
                    int barLength = (int)(progress * 30);

                    Console.Write($"\r[");
                    for (int i = 0; i < 30; i++)
                    {
                        // At the final step barLength reaches 30, so no index equals it and the
                        // bar is drawn fully green with no marker.
                        if (i < barLength)
                        {
                            Console.ForegroundColor = ConsoleColor.Green;
                            Console.Write("█");
                        }
                        else if (i == barLength)
                        {
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            Console.Write(">");
                        }
                        else
                        {
                            Console.ForegroundColor = ConsoleColor.DarkGray;
                            Console.Write("░");
                        }
                    }
                    // Resets the color so the percentage text and later output are not drawn in
                    // the last bar color.
                    Console.ResetColor();
                    Console.Write($"] {progress:P0} | Next broadcast starts at: {(interval * 60) - second}s ");
                    System.Threading.Thread.Sleep(1000);
                }

                // Sends the cursor back to the saved spot, so the next cycle writes its report
                // over this one.
                Console.SetCursorPosition(cursorLeft, cursorTop);
            }
        }

        static void SendBeacon(NetworkStream stream, string data)
        {
            // The newline ends each line for the server. Encoding.ASCII turns any non-ASCII
            // character into '?'.
            byte[] bytes = Encoding.ASCII.GetBytes(data + "\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        static int CalcAPRSCode(string callsign)
        {
            // Uppercases the callsign and drops anything from the first '-' on, so "ab-1" and
            // "AB-7" give the same code.
            string normalized = callsign.ToUpper().Split('-')[0];
            // Fixed starting value; characters at even indexes are XORed into the high byte and
            // those at odd indexes into the low byte.
            int hash = 0x73e2;
            for (int i = 0; i < normalized.Length; i++)
            {
                if (i % 2 == 0)
                    hash ^= (normalized[i] << 8);
                else
                    hash ^= normalized[i];
            }
            // Keeps the low 15 bits, so the result is always 0 to 32767. Example: "AB" gives
            // 0x73e2 ^ 0x4100 = 0x32e2, then ^ 0x42 = 0x32a0, which is 12960.
            return hash & 0x7fff;
        }

        static void LoadConfig(string filePath)
        {
            // Every error in this method waits for a key press and then ends the process with exit
            // code 1; it never returns to Main with bad settings.
            if (!File.Exists(filePath))
            {
                Console.WriteLine($"[ERROR] Config file not found: {filePath}");
                Console.WriteLine("Press any key to exit the program");
                Console.ReadKey(true);
                Environment.Exit(1);
            }

            foreach (string line in File.ReadAllLines(filePath))
            {
                string trimmed = line.Trim();
                // Blank lines and lines whose first non-space character is '#' are skipped.
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#"))
                    continue;

                // Splits only at the first '=', so a value such as a comment may itself contain
                // '='.
                string[] parts = trimmed.Split('=', 2);
                if (parts.Length != 2)
                {
                    Console.WriteLine($"[WARNING] Invalid config line: {line}");
                    continue;
                }

                string key = parts[0].Trim().ToLower();
                string value = parts[1].Trim();
                config[key] = value;
            }

            string[] requiredKeys = {
                "callsign", "latitude", "longitude", "comment",
                "state", "symbol_primary", "symbol_secondary",
                "server_host", "server_port", "every"
            };

            foreach (var key in requiredKeys)
            {
                // Values were trimmed when stored, so a value made only of spaces is empty here
                // and is rejected.
                if (!config.ContainsKey(key) || string.IsNullOrWhiteSpace(config[key]))
                {
                    Console.WriteLine($"[ERROR] Missing or empty config key: {key}");
                    Console.WriteLine("Press any key to exit the program");
                    Console.ReadKey(true);
                    Environment.Exit(1);
                }
                // A general 100-character limit on every required value; some keys get tighter
                // limits further down.
                if (config[key].Length > 100)
                {
                    Console.WriteLine($"[ERROR] Config key '{key}' is too long. Max allowed: 100 characters.");
                    Console.WriteLine("Press any key to exit the program");
                    Console.ReadKey(true);
                    Environment.Exit(1);
                }
            }

            // Latitude is DDMM.hh, exactly 4 digits before the point, e.g. 1214.38N; longitude below
            // is DDDMM.hh, exactly 5, e.g. 08600.08W.
            if (!System.Text.RegularExpressions.Regex.IsMatch(config["latitude"], @"^\d{4}\.\d{2}[NS]$"))
            {
                Console.WriteLine("[ERROR] Invalid latitude format. Example: 1214.38N");
                Console.WriteLine("Press any key to exit the program");
                Console.ReadKey(true);
                Environment.Exit(1);
            }
            if (!System.Text.RegularExpressions.Regex.IsMatch(config["longitude"], @"^\d{5}\.\d{2}[EW]$"))
            {
                Console.WriteLine("[ERROR] Invalid longitude format. Example: 08600.08W");
                Console.WriteLine("Press any key to exit the program");
                Console.ReadKey(true);
                Environment.Exit(1);
            }

            // Checks the stored single character; a lone space cannot reach here because trimming
            // leaves it empty.
            if (config["symbol_primary"].Length != 1 || !IsPrintableAscii(config["symbol_primary"][0]))
            {
                Console.WriteLine("[ERROR] symbol_primary must be a single printable ASCII character.");
                Console.WriteLine("Press any key to exit the program");
                Console.ReadKey(true);
                Environment.Exit(1);
            }

            if (config["symbol_secondary"].Length != 1 || !IsPrintableAscii(config["symbol_secondary"][0]))
            {
                Console.WriteLine("[ERROR] symbol_secondary must be a single printable ASCII character.");
                Console.WriteLine("Press any key to exit the program");
                Console.ReadKey(true);
                Environment.Exit(1);
            }

            // Checks parse and range now, so the later int.Parse in Main cannot throw.
            if (!int.TryParse(config["server_port"], out int port) || port < 1 || port > 65535)
            {
                Console.WriteLine("[ERROR] Invalid server_port. Must be 1–65535.");
                Console.WriteLine("Press any key to exit the program");
                Console.ReadKey(true);
                Environment.Exit(1);
            }

            // The limit of 1440 minutes keeps interval * 60 in Main at most 86400.
            if (!int.TryParse(config["every"], out int interval) || interval < 1 || interval > 1440)
            {
                Console.WriteLine("[ERROR] Invalid 'every' value. Must be 1–1440 (minutes).");
                Console.WriteLine("Press any key to exit the program");
                Console.ReadKey(true);
                Environment.Exit(1);
            }		

            // Checks the full text, including any -SSID suffix.
            if (config["callsign"].Length > 15)
            {
                Console.WriteLine("[ERROR] Callsign too long. APRS standard allows max 9 characters + optional -SSID.");
                Console.WriteLine("Press any key to exit the program");
                Console.ReadKey(true);
                Environment.Exit(1);
            }

            if (config["comment"].Length > 64)
            {
                Console.WriteLine("[ERROR] Comment too long. Recommended max: 64 characters.");
                Console.WriteLine("Press any key to exit the program");
                Console.ReadKey(true);
                Environment.Exit(1);
            }

            if (config["state"].Length > 64)
            {
                Console.WriteLine("[ERROR] State/Status message too long. Recommended max: 64 characters.");
                Console.WriteLine("Press any key to exit the program");
                Console.ReadKey(true);
                Environment.Exit(1);
            }

            if (config["server_host"].Length > 128)
            {
                Console.WriteLine("[ERROR] server_host too long. Hostnames must be 128 characters max.");
                Console.WriteLine("Press any key to exit the program");
                Console.ReadKey(true);
                Environment.Exit(1);
            }

            Console.WriteLine("[>] Configuration loaded and validated successfully");
            // Pauses so the success line stays visible before Main starts its countdown.
            System.Threading.Thread.Sleep(2500);
        }

        static bool IsPrintableAscii(char c)
        {
            // Accepts 32 (space) through 126 ('~'); control characters and anything above 126
            // fail.
            return c >= 32 && c <= 126;
        }

    }
}
