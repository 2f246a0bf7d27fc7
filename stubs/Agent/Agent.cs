// Stand-in for the local monitoring agent, a server this project does not have: it listens on
// loopback at the agent port and prints every message it receives, one line per message line,
// with the field separator shown as " | ".
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WinOSMPI
{
    class Agent
    {
        public static void Main(string[] args)
        {
            Port.detectAgentPort();
            TcpListener listener = new TcpListener(IPAddress.Loopback, Port.BOOM_AGENT_PORT);
            listener.Start();
            Console.WriteLine("Agent listening on localhost:" + Port.BOOM_AGENT_PORT);

            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    foreach (String line in read(client).Split('\n'))
                    {
                        if (line.Length > 0)
                            Console.WriteLine(line.Replace(BoomIndi.SEP, " | "));
                    }
                }
            }
        }

        /// <summary>
        /// Reads until the sender stops: end of stream, or 200 ms without data, since a single
        /// monitor is sent with no newline and the sender then waits for the agent to close.
        /// </summary>
        private static String read(TcpClient client)
        {
            client.ReceiveTimeout = 200;
            MemoryStream text = new MemoryStream();
            try
            {
                client.GetStream().CopyTo(text);
            }
            catch (IOException)
            {
            }
            return Encoding.UTF8.GetString(text.ToArray());
        }
    }
}
