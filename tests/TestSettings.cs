/*
 * Prepares the environment for the test assembly and provides helpers for the files and broker the
 * tests use. The module initializer runs before any test code: it creates a fresh temp home and
 * sets the MQ_ environment variables. WriteServerTable and ReadLog work on files in that home, and
 * Send speaks STOMP to the broker directly.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace CV.MQ.Base.Tests
{
    /// <summary>
    /// Settings for the whole test run, the server's table and the log, and a STOMP sender.
    /// </summary>
    internal static class TestSettings
    {
        public const int LocalClientId = 900;
        public const string Instance = "TestInstance";
        /// <summary>
        /// A GUID in the directory name gives each run its own home.
        /// </summary>
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "cv-mq-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("MQ_HOME", Home);
            Environment.SetEnvironmentVariable("MQ_INSTANCE", Instance);
            Environment.SetEnvironmentVariable("MQ_CLIENT_ID", LocalClientId.ToString());
            Environment.SetEnvironmentVariable("MQ_HOST_NAME", "thishost");
            Environment.SetEnvironmentVariable("MQ_LOG_LEVEL", null);
        }

        public static void WriteServerTable(params string[] lines)
        {
            // Called with no lines, this leaves an empty file, which is different from the file
            // being deleted.
            File.WriteAllLines(Path.Combine(Home, "server.txt"), lines);
        }

        public static string ReadLog()
        {
            // FileShare.ReadWrite lets this open succeed while another handle has the log open for
            // writing.
            using (FileStream log = new FileStream(Path.Combine(Home, "MessageNotifier.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(log).ReadToEnd();
            }
        }

        /// <summary>
        /// Sends a text message to a destination such as /queue/NAME on the test broker.
        /// </summary>
        public static void Send(string destination, string text)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 61616))
            {
                client.ReceiveTimeout = 10000;
                NetworkStream stream = client.GetStream();
                // One write sends three NUL-ended frames: CONNECT, then SEND carrying the text,
                // then DISCONNECT asking for a receipt named sent.
                stream.Write(Encoding.UTF8.GetBytes("CONNECT\naccept-version:1.2\nhost:localhost\n\n\0SEND\ndestination:" + destination +
                    "\n\n" + text + "\0DISCONNECT\nreceipt:sent\n\n\0"));
                string reply = string.Empty;
                byte[] buffer = new byte[4096];
                int count;
                // Reads until the receipt for sent appears or the broker closes the socket, so
                // Send returns only after the broker has answered the DISCONNECT. A read that
                // waits longer than 10 seconds throws.
                while (!reply.Contains("receipt-id:sent") && 0 < (count = stream.Read(buffer)))
                {
                    reply += Encoding.UTF8.GetString(buffer, 0, count);
                }
            }
        }
    }
}
