/*
 * Runs the example as separate dotnet processes, a dedicated server and its clients, on a loopback
 * port. Each process is driven through standard input lines, and the test checks its captured
 * output and the config files in its folders. Run collects output through an asynchronous reader.
 * WaitFor polls that output for a text, and Finish writes commands, closes input and waits for
 * exit. Both tests finish the server inside finally, whether or not the client checks passed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Runeskald.Tests {
    /// <summary>A dedicated server and clients as separate example processes on a free local port.</summary>
    public class TwoProcessTests {
        /// <summary>
        /// The example's assembly path, which is launched through the dotnet host.
        /// </summary>
        private static readonly string Dll = typeof(RuneskaldExample.World).Assembly.Location;

        private sealed class Run {
            internal readonly Process Process;
            private readonly StringBuilder _output = new StringBuilder();

            internal Run(string args) {
                var start = new ProcessStartInfo("dotnet", "\"" + Dll + "\" " + args) {
                    RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
                Process = Process.Start(start);
                // OutputDataReceived fires on a background thread, so the handler and every reader
                // lock _output. The handler is attached before BeginOutputReadLine so no line is
                // missed.
                Process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
                Process.BeginOutputReadLine();
            }

            /// <summary>Waits until the output holds the text (a server listening, say).</summary>
            internal Run WaitFor(string text) {
                // 600 polls of 50 ms give about 30 seconds before the timeout.
                for (int i = 0; i < 600; i++) {
                    lock (_output) if (_output.ToString().Contains(text)) return this;
                    System.Threading.Thread.Sleep(50);
                }
                throw new TimeoutException("no '" + text + "' from the example");
            }

            /// <summary>Types the lines, ends the input and waits for the process to leave.</summary>
            internal string Finish(params string[] lines) {
                foreach (var line in lines) Process.StandardInput.WriteLine(line);
                Process.StandardInput.Close();
                // The timed wait bounds the test to 60 seconds. The untimed WaitForExit after it
                // lets the asynchronous output events finish before the text is read.
                Assert.True(Process.WaitForExit(60000), "the example did not quit");
                Process.WaitForExit();
                lock (_output) return _output.ToString();
            }
        }

        /// <summary>
        /// A fresh GUID folder per call keeps each process's config and saves apart from every
        /// other run.
        /// </summary>
        private static string Folder(string name) => Path.Combine(Host.Root, "processes-" + Guid.NewGuid().ToString("N"), name);

        /// <summary>
        /// Binding port 0 lets the system pick a free port. The listener is stopped so the server
        /// can then bind that port.
        /// </summary>
        private static int FreePort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void AnAdminClientGetsTheServersConfigEditsItAndUsesChannelsAndServerCommands() {
            int port = FreePort();
            string serverDir = Folder("server"), clientDir = Folder("client");
            // --admin with the loopback address makes the local client an admin. The client starts
            // only after the server prints that it is listening.
            var server = new Run("server --port " + port + " --admin 127.0.0.1 --dir \"" + serverDir + "\"").WaitFor("Server listening");
            try {
                // The "!wait" lines give the session time to settle before and after the commands.
                // The greeting edit is accepted ("Ok Hi there"), and the next demo_hello already
                // uses the new text.
                var client = new Run("client --port " + port + " --name Ada --dir \"" + clientDir + "\"").Finish(
                    "!wait 4", "demo_hello", "demo_greeting Hi there", "!wait 2", "demo_hello", "demo_ping ho", "demo_count", "!wait 2");
                Assert.Contains("The server's config (1 mods) is in force.", client);
                Assert.Contains("Hello, Rune Sword greets you", client);
                Assert.Contains("Ok Hi there", client);
                Assert.Contains("Hi there, Rune Sword greets you", client);
                Assert.Contains("pong: ho", client);
                Assert.Contains("count 1", client);
                Assert.Contains("Session ended: Client.", client);
            } finally {
                server.Finish("save", "!quit");
            }
            // Only after the server's "save" does its config file hold the edited greeting.
            Assert.Contains("Greeting = Hi there", File.ReadAllText(Path.Combine(serverDir, "BepInEx", "config", "example.runedemo.cfg")));
            // While the server's value was in force, the client's own file kept the player's text.
            Assert.Contains("Greeting = Hello", File.ReadAllText(Path.Combine(clientDir, "BepInEx", "config", "example.runedemo.cfg")));
        }

        [Fact]
        public void AClientWithoutARequiredModIsRefusedWithTheReasonAndANonAdminCannotEdit() {
            int port = FreePort();
            var server = new Run("server --port " + port + " --dir \"" + Folder("server") + "\"").WaitFor("Server listening");
            try {
                // --no-demo starts a client without RuneDemo, so the server refuses it. The client
                // prints the reason and the menu message, and the server logs "Refused peer".
                var refused = new Run("client --port " + port + " --no-demo --dir \"" + Folder("bare") + "\"").Finish("!wait 4");
                Assert.Contains("RuneDemo 1.0.0 is required by the server but is not installed.", refused);
                Assert.Contains("[Menu] Incompatible version", refused);
                // This server was started without --admin, so the player can list mods but its
                // greeting edit is answered with NotAdmin.
                var player = new Run("client --port " + port + " --dir \"" + Folder("player") + "\"").Finish(
                    "!wait 4", "runeskald mods", "demo_greeting Hi");
                Assert.Contains("Server has Runeskald: Present", player);
                Assert.Contains("NotAdmin", player);
            } finally {
                var log = server.Finish("!quit");
                Assert.Contains("Refused peer", log);
            }
        }
    }
}
