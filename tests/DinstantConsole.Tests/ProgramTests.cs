/*
 * Runs the console program as a separate mono process and checks what it prints to standard
 * output, one line at a time. RunningProgram starts the process, queues each output line from the
 * asynchronous reader, types commands on standard input and opens TCP connections to the program's
 * port. The tests start the program, connect one or more senders, and write frames made of "||",
 * four length digits and a payload. They then read the printed lines in order and end with "quit".
 * Every wait is bounded by about 10 s, so a silent or hung program fails the test instead of
 * blocking it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace DinstantConsole.Tests
{
    /// <summary>
    /// Starts the built DinstantConsole.exe under mono, as a user does, and reads its output line
    /// by line.
    /// </summary>
    sealed class RunningProgram : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Filled by the output event on a reader thread and drained by NextLine, so lines stay in
        /// the order they were printed.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string> ();

        public RunningProgram (string arguments)
        {
            // The path of the assembly that defines Connection is the executable that is handed to
            // mono.
            var exe = typeof (Connection).Assembly.Location;
            // The path is quoted so spaces in it survive, while the arguments are passed through
            // as they are.
            process = new Process {
                StartInfo = new ProcessStartInfo ("mono", "\"" + exe + "\" " + arguments) {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                }
            };
            process.OutputDataReceived += (sender, e) => {
                // A null Data marks the end of the output stream, and it is kept out of the queue.
                if (e.Data != null) {
                    lines.Add (e.Data);
                }
            };
            process.Start ();
            // Must follow Start, since asynchronous reading needs a running process with
            // redirected output.
            process.BeginOutputReadLine ();
        }

        /// <summary>Starts on a port and reads past the banner, up to its closing empty line.</summary>
        public RunningProgram (int port) : this (port.ToString ())
        {
            // Each NextLine call fails the test if no line arrives within 10 s, so a banner with
            // no empty line cannot hang this loop.
            while (NextLine () != "") {
            }
        }

        public static int FreePort ()
        {
            // Binding port 0 lets the OS pick an unused port, which is read back and released for
            // the program to take.
            var listener = new TcpListener (IPAddress.Loopback, 0);
            listener.Start ();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop ();
            return port;
        }

        public string NextLine ()
        {
            string line;
            Assert.True (lines.TryTake (out line, 10000), "no output line within 10 s");
            return line;
        }

        public void Type (string line)
        {
            process.StandardInput.WriteLine (line);
            process.StandardInput.Flush ();
        }

        public TcpClient Connect (int port)
        {
            var client = new TcpClient { NoDelay = true };
            // The program binds its port only after printing its banner: retry until it listens.
            for (var started = Stopwatch.StartNew (); !client.Connected; Thread.Sleep (50)) {
                try {
                    client.Connect ("127.0.0.1", port);
                } catch (SocketException) when (started.ElapsedMilliseconds < 10000) {
                }
            }
            // The program names the sender by address and by the client's own local port, not by
            // the port it listens on.
            Assert.Equal ("Connected with 127.0.0.1/" + ((IPEndPoint)client.Client.LocalEndPoint).Port, NextLine ());
            return client;
        }

        public static void Send (TcpClient client, string text)
        {
            // ISO-8859-1 turns each character below 256 into one byte, so "\x1E" is one byte and
            // the length digits count bytes.
            byte[] bytes = Encoding.GetEncoding ("ISO-8859-1").GetBytes (text);
            client.GetStream ().Write (bytes, 0, bytes.Length);
            // The pause lets each piece reach the program before the next write, so split frames
            // arrive as separate pieces.
            Thread.Sleep (50);
        }

        public void Quit ()
        {
            Type ("quit");
            Assert.True (process.WaitForExit (10000), "still running 10 s after quit");
            Assert.Equal (0, process.ExitCode);
        }

        public void Dispose ()
        {
            // Still running after a failed assertion, so it is killed to avoid leaving a stray
            // process.
            if (!process.HasExited) {
                process.Kill ();
            }
            process.Dispose ();
        }
    }

    public class ProgramTests
    {
        static void AssertBanner (RunningProgram program, string versionLine)
        {
            string hostName = Dns.GetHostName ();
            Assert.Equal (versionLine, program.NextLine ());
            Assert.Equal ("Local Machine's Host Name: " + hostName, program.NextLine ());
            var addresses = Dns.GetHostEntry (hostName).AddressList;
            for (int i = 0; i < addresses.Length; i++) {
                // Each address line ends with a trailing space and is numbered from 0.
                Assert.Equal ("IP Address " + i + ": " + addresses [i] + " ", program.NextLine ());
            }
            Assert.Equal ("", program.NextLine ());
        }

        [Fact]
        public void StartTakesThePortFromArgumentsOrThePrompt ()
        {
            int port = RunningProgram.FreePort ();
            using (var program = new RunningProgram ("abc " + port)) {
                // "abc" fails to parse as a port, the message is printed, and the next argument is
                // used as the port.
                Assert.Equal ("Input string was not in a correct format.", program.NextLine ());
                AssertBanner (program, "Version 1.0.1");
                using (program.Connect (port)) {
                }
                program.Quit ();
            }
            port = RunningProgram.FreePort ();
            using (var program = new RunningProgram ("")) {
                program.Type (port.ToString ());
                // With no argument the prompt "Port: " is printed without a newline, so it
                // prefixes the version line.
                AssertBanner (program, "Port: Version 1.0.1");
                using (program.Connect (port)) {
                }
                program.Quit ();
            }
        }

        [Fact]
        public void SeveralSendersAtOnceEachPrintWholeFrames ()
        {
            int port = RunningProgram.FreePort ();
            using (var program = new RunningProgram (port))
            using (var first = program.Connect (port))
            using (var second = program.Connect (port)) {
                // The pieces interleave: second completes "||0004abcd" after "cd", before first
                // completes "||0005hello" with "lo", so "abcd" prints first.
                RunningProgram.Send (first, "||00");
                RunningProgram.Send (second, "||0004ab");
                RunningProgram.Send (first, "05hel");
                RunningProgram.Send (second, "cd");
                RunningProgram.Send (first, "lo");
                Assert.Equal ("abcd", program.NextLine ());
                Assert.Equal ("hello", program.NextLine ());
                program.Quit ();
            }
        }

        [Fact]
        public void FramesPrintTheirPayloadAndABadLengthIsDropped ()
        {
            int port = RunningProgram.FreePort ();
            using (var program = new RunningProgram (port))
            using (var client = program.Connect (port)) {
                // "||ab12" has no numeric length, so it prints nothing, while the frames before
                // and after it still print.
                RunningProgram.Send (client, "||0005hello||ab12||0003abc");
                Assert.Equal ("hello", program.NextLine ());
                Assert.Equal ("abc", program.NextLine ());
                program.Quit ();
            }
        }

        [Fact]
        public void ClosingASenderPrintsDisconnected ()
        {
            int port = RunningProgram.FreePort ();
            using (var program = new RunningProgram (port)) {
                var client = program.Connect (port);
                int clientPort = ((IPEndPoint)client.Client.LocalEndPoint).Port;
                // Closing only the sending half makes the program read end of stream while the
                // socket stays open for the receive check.
                client.Client.Shutdown (SocketShutdown.Send);
                Assert.Equal ("Disconnected with 127.0.0.1/" + clientPort, program.NextLine ());
                // The program closes its side too, so the sender reads the end of the stream.
                client.Client.ReceiveTimeout = 5000;
                Assert.Equal (0, client.Client.Receive (new byte[1]));
                client.Close ();
                program.Quit ();
            }
        }

        [Fact]
        public void QuitWithASenderConnectedExitsWithZero ()
        {
            int port = RunningProgram.FreePort ();
            using (var program = new RunningProgram (port))
            using (program.Connect (port)) {
                // An open connection must not stop "quit" from exiting with code 0.
                program.Quit ();
            }
        }

        [Fact]
        public void ColourFramesDrawCharactersAndOtherTypesPrintPlainly ()
        {
            int port = RunningProgram.FreePort ();
            using (var program = new RunningProgram (port))
            using (var client = program.Connect (port)) {
                // Lengths count every byte after the digits: "$$1w", three "\x1E" bytes and "in"
                // make 9, "$$2text" makes 7, and "$$" makes 2.
                RunningProgram.Send (client, "||0009$$1w\x1Ei\x1En\x1E||0007$$2text||0002$$");
                string drawn = program.NextLine ();
                Assert.DoesNotContain ("\x1E", drawn);
                Assert.Contains ("win", drawn);
                Assert.EndsWith ("text", drawn);
                Assert.Equal ("$$", program.NextLine ());
                program.Quit ();
            }
        }
    }
}
