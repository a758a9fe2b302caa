/*
 * Runs the built AutoAPRS.dll as a child process in a throwaway folder that holds a written
 * config.txt, collects everything it prints, and checks that text and what it sends over TCP.
 * Every test goes through Run, which starts the process, polls its output until an expected phrase
 * appears or 60 seconds pass, and then kills it. The beacon tests own a loopback listener on a
 * free port and write that port into the config. The theory edits one line of the valid config so
 * that each bad setting shows its own error and the exit prompt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace AutoAPRS.Tests
{
    public class ProgramTests
    {
        static readonly string programPath = Path.Combine(AppContext.BaseDirectory, "AutoAPRS.dll");

        static string Config(int port)
        {
            // Upper-case key, blank line and '#' line on purpose: LoadConfig must take them as they are.
            return "# test settings\n\nCallSign=n0call-9\nlatitude=1214.38N\nlongitude=08600.08W\n"
                + "comment=Test beacon\nstate=On the air\nsymbol_primary=/\nsymbol_secondary=-\n"
                + "server_host=127.0.0.1\nserver_port=" + port + "\nevery=1\n";
        }

        // Runs the built program as its users do, in a folder that holds the given config.txt (none
        // when null), standard input redirected so that "Press any key" ends it at once. Returns what
        // it printed once that holds `until` or the process ends; the first beacon comes after about 15 s.
        static string Run(string configText, string until)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            if (configText != null)
                File.WriteAllText(Path.Combine(folder, "config.txt"), configText);
            // Quoting the path keeps a build folder whose name holds spaces as one argument to
            // dotnet.
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + programPath + "\"")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                StringBuilder output = new StringBuilder();
                // Reads one character at a time rather than by line, so a prompt printed without a
                // trailing newline is seen too; the lock guards the builder shared with the
                // polling loop.
                Task reading = Task.Run(() =>
                {
                    int c;
                    while ((c = process.StandardOutput.Read()) >= 0)
                        lock (output) output.Append((char)c);
                });
                Stopwatch watch = Stopwatch.StartNew();
                // Polls every 100 ms; the 60 s cap ends a run whose phrase never comes, and the
                // asserts then fail on whatever output was collected.
                while (!process.HasExited && watch.Elapsed < TimeSpan.FromSeconds(60))
                {
                    lock (output)
                        if (output.ToString().Contains(until))
                            break;
                    System.Threading.Thread.Sleep(100);
                }
                // Killing after WaitForExit would hang on a program still beaconing; waiting for
                // the reader task afterwards lets it reach end of stream so no output is lost, and
                // only then is the working folder deleted.
                process.Kill();
                process.WaitForExit();
                reading.Wait();
                Directory.Delete(folder, true);
                return output.ToString();
            }
        }

        [Fact]
        public async Task BeaconSendsLoginStatusAndPositionOnOneConnection()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint and
            // written into the config.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // ReadToEnd returns only when the program's connection closes, so one call captures
            // everything sent on a single connection.
            Task<string> received = Task.Run(() =>
            {
                using (TcpClient tcp = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(tcp.GetStream()))
                    return reader.ReadToEnd();
            });

            string output = Run(Config(port), "Beacon Sent: 1 | Beacon Errors: 0");
            listener.Stop();

            Version version = AssemblyName.GetAssemblyName(programPath).Version;
            Assert.Contains("[>] Configuration loaded and validated successfully", output);
            Assert.Contains("Beacon Sent: 1 | Beacon Errors: 0", output);
            // The exact text pins three lines in order: the login with the callsign as written and
            // the built assembly's version, then the status, then the position made of latitude,
            // symbol_primary, longitude, symbol_secondary and comment.
            Assert.Equal("user n0call-9 pass 13023 vers AutoAPRS " + version + "\n"
                + "n0call-9>APHPIB,TCPIP:>On the air\n"
                + "n0call-9>APHPIB,TCPIP:!1214.38N/08600.08W-Test beacon\n", await received.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void BeaconToAPortWithNoServerCountsAnError()
        {
            // Takes a free port and releases it at once, so the beacon's connect finds no
            // listener.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string output = Run(Config(port), "TCPIP Error - Beacon not sent");

            Assert.Contains("Beacon Sent: 0 | Beacon Errors: 1", output);
            Assert.Contains("TCPIP Error - Beacon not sent", output);
        }

        [Theory]
        [InlineData(null, null, "[ERROR] Config file not found: config.txt")]
        [InlineData("comment=Test beacon\n", "", "[ERROR] Missing or empty config key: comment")]
        [InlineData("state=On the air", "state=", "[ERROR] Missing or empty config key: state")]
        [InlineData("latitude=1214.38N", "latitude=12143.38N", "[ERROR] Invalid latitude format. Example: 1214.38N")]
        [InlineData("server_port=14580", "server_port=65536", "[ERROR] Invalid server_port.")]
        [InlineData("every=1", "every=1441", "[ERROR] Invalid 'every' value.")]
        public void BadSettingStopsWithItsOwnError(string line, string replacement, string error)
        {
            // A null line writes no config.txt; otherwise the matched line is replaced, so an
            // empty replacement drops the key and the other values are malformed or out of range.
            string configText = line == null ? null : Config(14580).Replace(line, replacement);

            string output = Run(configText, "Press any key to exit the program");

            Assert.Contains(error, output);
            Assert.Contains("Press any key to exit the program", output);
        }
    }
}
