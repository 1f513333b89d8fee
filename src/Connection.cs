/*
 * Runs a TCP console server that reads framed text messages from clients and prints them, with
 * optional per-character colors. All instances share one static listener on Port. Start polls that
 * listener on a background thread, accepts one client, then creates and starts a child Connection
 * to wait for the next client, so the instances form a chain. Received bytes pass one at a time
 * through ProcessChar, which finds each "||" + four-digit length + payload frame and hands the
 * payload to WriteLine. Stop walks down the chain of children and stops the shared listener.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

namespace DinstantConsole
{
    public class Connection
    {
        /// <summary>
        /// Guards creation of the single static listener when several instances are constructed at
        /// once.
        /// </summary>
        private static Object listenerLocker = new Object();
        /// <summary>
        /// Serializes every console write, so color changes and text from different connections'
        /// callbacks do not interleave.
        /// </summary>
        private static Object writeLineLocker = new Object();

        /// <summary>
        /// Read only when the shared listener is first created, so it must be set before the first
        /// Connection is constructed, as Main does.
        /// </summary>
        public static int Port = 1800;
        private Socket socket;
        private Thread thread;
        private static TcpListener listener;
        private Connection childConnection;
        /// <summary>
        /// Set by Stop and checked between the 100 ms polls of the accept loop.
        /// </summary>
        private bool stop;
        private string endPoint;

        /// <summary>
        /// Framing state: the two flags track the leading "||" marker, ProcessBuffer holds first
        /// the four length characters and then the payload, and ProcessPayloadLength stays -1 until
        /// the length has been parsed.
        /// </summary>
        private bool FoundPipe1;
        private bool FoundPipe2;
        private string ProcessBuffer = "";
        private int ProcessPayloadLength = -1;


        public Connection ()
        {
            // Later instances reuse the existing listener, so every Connection accepts on the same
            // port.
            lock (listenerLocker) {
                if (listener == null) {
                    //we only want 1 listener
                    listener = new TcpListener (IPAddress.Any, Port);

                    listener.Start ();
                }
            }
        }

        public void Start ()
        {
            thread = new Thread (() => 
            {
                try {
                    // Polling Pending instead of blocking in AcceptSocket lets the stop flag end a
                    // thread that has no client yet.
                    while (!listener.Pending ()) {
                        if (stop) {
                            return;
                        } else {
                            //keep waiting!
                            Thread.Sleep (100);
                        }
                    }

                    //move connection to the socket
                    socket = listener.AcceptSocket ();

                    //create a new tcp listen to accept new connections
                    childConnection = new Connection ();
                    // After accepting, this instance hands waiting for the next client to a new
                    // child Connection, so there is one idle acceptor at the end of the chain.
                    childConnection.Start ();

                    IPEndPoint socketEndPoint = socket.RemoteEndPoint as IPEndPoint;
                    endPoint = string.Format("{0}/{1}", socketEndPoint.Address, socketEndPoint.Port);

                    lock (writeLineLocker) {
                        Console.ResetColor();
                        Console.WriteLine ("Connected with " + endPoint);
                    }

                    //start a receive request
                    StartReceive ();

                } catch (Exception) {
                    //we stopped!
                }
            });
            //start our listening thread
            thread.Start ();
        }

        /// <summary>
        /// Start must have run first because the thread is used here. Stopping the static listener
        /// ends accepting for every instance, not just this one.
        /// </summary>
        public void Stop ()
        {
            stop = true;
            thread.Abort ();
            if (socket != null) {
                socket.Close ();
            }
            if (childConnection != null) {
                childConnection.Stop ();
            }
            if (listener != null) {
                listener.Stop ();
            }
        }


        void StartReceive ()
        {
            // Each call posts one read into a new 1000-byte buffer captured by the callback. The
            // next read is posted only after these bytes are processed, so one connection never
            // runs ProcessChar in two callbacks at once.
            byte[] data = new byte[1000];
            socket.BeginReceive (data, 0, data.Length, SocketFlags.None,
            state => {
                try {
                    int lenRecu = socket.EndReceive (state);
                    for (int i = 0; i < lenRecu; i++) {
                        // Each byte becomes one char with the same code value, so payload lengths
                        // count bytes.
                        ProcessChar ((char)data [i]);
                    }
                    if (lenRecu != 0) {
                        StartReceive ();

                    } else {
                        // A zero-length read means the peer closed; throwing sends it down the
                        // same disconnect path as a socket error.
                        throw new Exception ("got 0 data");
                    }
                }
                catch (Exception) {
					lock (writeLineLocker) {
						Console.ResetColor();
						Console.WriteLine ("Disconnected with " + endPoint);
					}
					socket.Close ();
                }
            }, null);
        }


        /// <summary>
        /// Trace for "||0005hello": the two pipes set the flags, "0005" parses to 5, then the
        /// payload collects until "hello" has length 5 and is printed. A length of "0000", or a
        /// negative one such as "-001" clamped to 0, prints an empty line at once. A non-numeric
        /// length makes Convert.ToInt32 throw, and the catch restarts the search for "||".
        /// </summary>
        void ProcessChar (char b)
        {
            try {
                if (FoundPipe1 == false) {
                    FoundPipe1 = (b == '|');

                } else if (FoundPipe2 == false) {
                    if (b == '|') {
                        FoundPipe2 = true;

                    } else {
                        FoundPipe1 = false;
                    }
                } else {
                    if (ProcessPayloadLength < 0) {
                        ProcessBuffer += b;
                        if (ProcessBuffer.Length == 4) {
                            ProcessPayloadLength = Convert.ToInt32 (ProcessBuffer);
                            ProcessBuffer = "";
                            if (ProcessPayloadLength < 0) {
                                ProcessPayloadLength = 0;
                            }
                        }
                    } else {
                        ProcessBuffer += b;
                    }
                    // This also runs right after the length is parsed, which is how a zero-length
                    // payload finishes without waiting for another byte.
                    if (ProcessPayloadLength == ProcessBuffer.Length) {
                        WriteLine (ProcessBuffer);
                        ResetProcessBuffer ();
                    }
                }
            } catch (Exception) {
                ResetProcessBuffer ();
            }

        }

		/// <summary>
		/// Messages shorter than three characters, or not starting with "$$", print plainly. A "$$"
		/// message whose type is not '1' prints everything after the first three characters, so
		/// "$$2hi" prints "hi".
		/// </summary>
		private static void WriteLine (string aMessage)
		{
            lock (writeLineLocker) {
                if (aMessage.Length < 3) {
                    Console.ResetColor ();
                    Console.WriteLine (aMessage);
                } else {
                    if (aMessage.Substring (0, 2) == "$$") {
                        //$$1 13537564675645675645
                        char messageType = aMessage [2];
                        switch (messageType) {
                        case '1':
                            List<char> characters = new List<char> ();
                            List<char> colors = new List<char> ();
                            // After the "$$1" prefix, characters sit at even offsets and their
                            // color codes at odd offsets.
                            for (int i = 3; i < aMessage.Length; i ++) {
                                switch ((i - 3) % 2) {
                                case 0:
                                    characters.Add (aMessage [i]);
                                    break;
                                case 1:
                                    colors.Add (aMessage [i]);
                                    break;
                                }
                            }

                            for (int i = 0; i < characters.Count; i++) {
                                // One color char packs both colors, with the foreground in the
                                // high nibble and the background in the low nibble: 'A' (65) gives
                                // foreground 4 (DarkRed) and background 1 (DarkBlue).
                                Console.ForegroundColor = (ConsoleColor)(colors [i] / 16);
                                Console.BackgroundColor = (ConsoleColor)(colors [i] % 16);
                                if (characters [i] == '\n') {
                                    // A newline is drawn as spaces up to the last buffer column
                                    // plus one more, so the rest of the row takes the current
                                    // background and the cursor wraps to the next row.
                                    while (Console.CursorLeft < Console.BufferWidth - 1) {
                                        Console.Write (' ');
                                    }
                                    Console.Write (' ');
                                } else {
                                    Console.Write (characters [i]);
                                }
                            }
                            // Pads a final partial row the same way so later output starts at
                            // column 0. Colors stay set until a plain message resets them.
                            if (Console.CursorLeft > 0) {
                                while (Console.CursorLeft < Console.BufferWidth - 1) {
                                    Console.Write (' ');
                                }
                                Console.Write (' ');
                            }

                            break;
                        default:
                            Console.ResetColor ();
                            Console.WriteLine (aMessage.Substring (3, aMessage.Length - 3));
                            break;
                        }
                    } else {
                        Console.ResetColor ();
                        Console.WriteLine (aMessage);
                    }
                }
            }
		}

        /// <summary>
        /// Called after each complete message and after any processing error, so parsing resumes by
        /// looking for "||".
        /// </summary>
        void ResetProcessBuffer ()
        {
            FoundPipe1 = false;
            FoundPipe2 = false;
            ProcessPayloadLength = -1;
            ProcessBuffer = "";
        }
    }
}
