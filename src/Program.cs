/*
 * Entry point that picks the port, prints the host name and its addresses, starts the first
 * Connection and waits for "quit" before stopping it. It also has a static receive loop on the _s
 * socket, with its own copy of the "||" + length framing, that prints payloads as plain text.
 */
using System;
using System.Net;
using System.Net.Sockets;
using DinstantConsole;

namespace DinstantConsole
{
    class MainClass
    {
        static string ProcessBuffer = "";
        static int ProcessPayloadLength = -1;
        static bool FoundPipe1 = false;
        static bool FoundPipe2 = false;
        private static Socket _s;

        public static void Main (string[] args)
        {
            // Every argument is tried as a port, and the last one that converts wins, so "abc
            // 1800" reports an error for "abc" and uses 1800. A result of zero, which includes
            // having no arguments, falls back to asking on the console.
            int portarg = 0;
            foreach (var arg in args) {
                try {
                    portarg = Convert.ToInt32 (arg);
                } catch (Exception e) {
                    Console.WriteLine (e.Message);
                }
            }
            if (portarg == 0) {
                Console.Write ("Port: ");
                portarg = Convert.ToInt32 (Console.ReadLine ());
            }

            //launch tcp/ip
            Connection.Port = portarg;

            string hostName = Dns.GetHostName ();
            Console.WriteLine ("Version 1.0.1");
            Console.WriteLine ("Local Machine's Host Name: " + hostName);
            // Prints each address that the DNS lookup returns for the local host name, numbered
            // from 0.
            IPHostEntry localMachine = Dns.GetHostEntry (hostName);
            IPAddress[] addr = localMachine.AddressList;

            for (int i = 0; i < addr.Length; i++) {
                Console.WriteLine ("IP Address {0}: {1} ", i, addr [i].ToString ());
            }
            Console.WriteLine ("");


            try {
                // Only the first Connection is made here; each one creates the next after it
                // accepts a client.
                Connection c = new Connection ();
                c.Start ();

                // The body is empty on purpose. The loop header blocks on ReadLine until a line
                // equal to "quit" arrives.
                while (Console.ReadLine () != "quit") {
                }
                c.Stop ();
                // Exits here rather than returning: Mono's shutdown after Main returns can abort a
                // receive callback that is still running and crash.
                Environment.Exit (0);
            } 
            catch (Exception e) {
                Console.WriteLine ("Error..... " + e.StackTrace);
                // Waits for a key so the stack trace stays visible before Main returns.
                Console.ReadKey ();
            }
        }

        /// <summary>
        /// Works like Connection.StartReceive but on the static _s socket with a 200-byte buffer.
        /// An error or a zero-length read prints the message, waits for a key and posts no further
        /// read.
        /// </summary>
        static void StartReceive ()
        {
            byte[] data = new byte[200];
            _s.BeginReceive (data, 0, 200, SocketFlags.None,
            state => {
                try {
                    int lenRecu = _s.EndReceive (state);
                    for (int i = 0; i < lenRecu; i++) {
                        ProcessChar ((char)data [i]);
                    }
                    if (lenRecu != 0) {
                        StartReceive ();

                    } else {
                        throw new Exception ("got 0 data");
                    }
                }
                catch (Exception e) {
					Console.WriteLine ("Error..... " + e.Message);
					Console.ReadKey ();
                }
            }, null);
        }


        /// <summary>
        /// Uses the same framing as Connection.ProcessChar over static state. Payloads go straight
        /// to Console.WriteLine with no "$$" color handling, and a length that fails to parse is
        /// printed before the state resets.
        /// </summary>
        static void ProcessChar (char b)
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
                    if (ProcessPayloadLength == ProcessBuffer.Length) {
                        Console.WriteLine (ProcessBuffer);
                        ResetProcessBuffer ();
                    }
                }
            } catch (Exception e) {
                Console.WriteLine (e.Message);
                ResetProcessBuffer ();
            }

        }

        static void ResetProcessBuffer ()
        {
            FoundPipe1 = false;
            FoundPipe2 = false;
            ProcessPayloadLength = -1;
            ProcessBuffer = "";
        }
    }
}
