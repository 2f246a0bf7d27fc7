/*
 * Encodes one event as a line of key=value fields and pushes it to an agent on localhost, opening
 * a fresh TCP connection per call. The port is read from Port.BOOM_AGENT_PORT at call time, so
 * Port.detectAgentPort must run first for a configured port to apply. Every failure is swallowed,
 * so callers never learn whether delivery worked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace WinOSMPI
{
    public class BoomIndi
    {
        /// <summary>
        /// Three control characters written after every field, including the last; BoomMon reuses
        /// the same separator.
        /// </summary>
        public static String SEP = (char)0x1d + "" + (char)0x1e + (char)0x1f;

        public static void sendMessage (string grp,string app, string obj,string severity, string msg, Dictionary<string, string> opts)
        {
            try 
            {
                // Without a text nothing is sent and no connection is opened.
                if (msg == null)
                    return;

                // Trace: grp "g1", msg "hi" and the rest null give E, g=g1, SEP, t=hi, SEP, and
                // WriteLine then adds the line break.
                StringBuilder sb = new StringBuilder("E");

                if (grp != null)
                    sb.Append("g=").Append(grp).Append(SEP);

                if (app != null)
                    sb.Append("a=").Append(app).Append(SEP);

                if (obj != null)
                    sb.Append("o=").Append(obj).Append(SEP);

                if (severity != null)
                    sb.Append("s=").Append(severity).Append(SEP);
                
                sb.Append("t=").Append(msg).Append(SEP);

                if (opts != null)
                {
                    foreach (KeyValuePair<string, string> entry in opts)
                        sb.Append(entry.Key).Append("=").Append(entry.Value).Append(SEP);
                }

                TcpClient client = new TcpClient ("localhost", Port.BOOM_AGENT_PORT);
                // A zero-second linger makes Close drop unsent data and reset the connection at
                // once.
                LingerOption lingerOption = new LingerOption (true, 0);
                client.LingerState = lingerOption;
                client.NoDelay = true;
                client.ReceiveTimeout = 60000;
                client.SendTimeout = 60000;
                NetworkStream networkStream = client.GetStream ();
                StreamWriter batchWriter = new StreamWriter (networkStream);

                batchWriter.WriteLine (sb);
                batchWriter.Flush ();

                try {
                    // Blocks until the agent closes its side; each read gives up after the 60000
                    // ms receive timeout, and that exception is ignored.
                    while (networkStream.ReadByte () != -1) {
                        // read until server closes the connection
                    }
                } catch (Exception ex) {
                    
                }

                try {
                    batchWriter.Write (0);
                } catch (Exception ex) {
                    
                }
                
                try {
                    batchWriter.Close ();
                } catch (Exception ex) {
                    
                }

                try {
                    networkStream.Close (1);
                } catch (Exception ex) {
                    
                }

                try {
                    networkStream.Dispose();
                } catch (Exception ex) {
                    
                }

                try {
                    client.Close ();
                } catch (Exception ex) {
                    
                }

            } catch (Exception ex) {
            }
        }
    }
}
