/*
 * Sends numeric monitor readings to the same local agent that BoomIndi uses, either one per
 * connection (sendMonitor, send) or many in one batch (sendMonitors). getString turns one reading
 * into name=value, an optional o=object and option fields joined by SEP, with no trailing
 * separator. The payload is prefixed once with N, and in a batch each record ends with a newline.
 * Each call opens its own connection to Port.BOOM_AGENT_PORT and holds it until the agent closes
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace WinOSMPI
{
	class BoomMon
	{
        public static String SEP = BoomIndi.SEP;
        public static String hostname = null;

        /// <summary>
        /// The four lists are parallel: entry i of each describes reading i, so every list needs at
        /// least monitors.Count items. values must hold boxed doubles and opts must hold
        /// Dictionary&lt;string, string&gt; or null; a mismatch throws, and the whole batch is
        /// dropped.
        /// </summary>
        public static void  sendMonitors(ArrayList monitors, ArrayList values, ArrayList objects, ArrayList opts)
        {
            try
            {
                StringBuilder sb = new StringBuilder("N");

                // Trace: readings a=1 with object x and b=2 give N, a=1, SEP, o=x, newline, b=2,
                // newline; an empty list sends just N.
                for (int i = 0; i < monitors.Count; i++)
                {
                    String monitor = (String)monitors[i];
                    double value=(double)values[i];
                    String obj = (String)objects[i];
                    Dictionary<string, string> opt = (Dictionary<string, string>)opts[i];

                    sb.Append(getString (monitor, value, obj, opt));
                    sb.Append("\n");
                }

                TcpClient client = new TcpClient ("localhost", Port.BOOM_AGENT_PORT);
                LingerOption lingerOption = new LingerOption (true, 0);
                client.LingerState = lingerOption;
                client.NoDelay = true;
                client.ReceiveTimeout = 60000;
                client.SendTimeout = 60000;
                NetworkStream networkStream = client.GetStream ();
                StreamWriter batchWriter = new StreamWriter (networkStream);

                // Write, not WriteLine, because each record already carries its own newline.
                batchWriter.Write (sb);
                batchWriter.Flush ();

                try {
                    while (networkStream.ReadByte () != -1) {
                        // read until server closes the connection
                    }
                } catch (Exception ex) {
                    
                }

                try {
                    batchWriter.Close ();
                } catch (Exception ex) {
                    
                }

                try {
                    networkStream.Close ();
                } catch (Exception ex) {
                    
                }

                try {
                    client.Close ();
                } catch (Exception ex) {
                    
                }
            } catch (Exception ex) {
                // Only this method prints its failures; sendMonitor and send stay silent.
                Console.WriteLine (ex);
            }
        }

        /// <summary>
        /// When monitor is null and obj and opts are empty, getString throws and the catch below
        /// drops the call without sending anything.
        /// </summary>
        public static void  sendMonitor(String monitor, double value, String obj, Dictionary<string, string> opts)
        {
            try
            {
                send("N" + getString(monitor, value, obj, opts));
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Sends one message as it is and waits for the agent to close; every failure is swallowed.
        /// </summary>
        public static void  send(String message)
        {
            try
            {
                TcpClient client = new TcpClient ("localhost", Port.BOOM_AGENT_PORT);
                LingerOption lingerOption = new LingerOption (true, 0);
                client.LingerState = lingerOption;
                client.NoDelay = true;
                client.ReceiveTimeout = 60000;
                client.SendTimeout = 60000;
                NetworkStream networkStream = client.GetStream ();
                StreamWriter batchWriter = new StreamWriter (networkStream);

                batchWriter.Write (message);
                batchWriter.Flush ();

                try
                {
                    while (networkStream.ReadByte() != -1)
                    {
                        // read until server closes the connection
                    }
                }
                catch (Exception ex)
                {
                }

                try
                {
                    batchWriter.Write(0);
                }
                catch (Exception ex)
                {
                }

                try
                {
                    batchWriter.Close();
                }
                catch (Exception ex)
                {
                }

                try
                {
                    networkStream.Close(1);
                }
                catch (Exception ex)
                {
                }

                try
                {
                    client.Close();
                }
                catch (Exception ex)
                {
                }

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Each present part is added as key=value followed by SEP; obj and opts are skipped when
        /// null or empty, monitor only when null.
        /// </summary>
        private static String getString(String monitor, double value, String obj, Dictionary<string, string> opts)
        {
            StringBuilder sb = new StringBuilder();

            if (monitor != null)
            {
                // The double is formatted with the current culture, so 0.5 may appear as 0,5.
                sb.Append (monitor).Append ("=").Append (value).Append (SEP);
            }

            if (obj != null && obj.Length > 0)
            {
                sb.Append ("o=").Append (obj).Append (SEP);
            }

            if (opts != null && opts.Count > 0)
            {
                foreach (KeyValuePair<string, string> entry in opts)
                    sb.Append(entry.Key).Append("=").Append(entry.Value).Append(SEP);
            }

            // Cuts the final SEP, so "m=5" plus SEP becomes "m=5". With nothing appended the
            // length is -3, and Substring throws ArgumentOutOfRangeException to the caller.
            return sb.ToString().Substring(0, sb.Length - SEP.Length);
        }
	}
}
