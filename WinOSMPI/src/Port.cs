/*
 * Resolves the agent's TCP port once at startup into the static BOOM_AGENT_PORT, which BoomIndi
 * and BoomMon read on every send. The BOOM_AGENT_PORT environment variable wins; otherwise
 * ..\conf\agent.conf, relative to the working directory, is searched.
 */
using System;
using System.Linq;
using System.IO;

namespace WinOSMPI
{
    class Port
    {
        public static int BOOM_AGENT_PORT = 23021;

        public static void detectAgentPort()
        {
            try
            {
                String port = Environment.GetEnvironmentVariable("BOOM_AGENT_PORT");
                if (port != null)
                {
                    BOOM_AGENT_PORT = Convert.ToInt32(port);
                }
                else
                {
                   String line;
                   // The first trimmed line containing AGENT_PORT and exactly one '=' sets the
                   // port, so AGENT_PORT = 23100 gives 23100. A missing file or a non-numeric
                   // value leaves the default.
                   using (StreamReader st = new StreamReader("..\\conf\\agent.conf"))
                   while ((line = st.ReadLine()) != null)
                   {
                       line = line.Trim();
                       if (line.Contains("AGENT_PORT"))
                       {
                           String[] tokens = line.Split('=');
                           if (tokens.Length == 2)
                           {
                               BOOM_AGENT_PORT = Convert.ToInt32(tokens[1]);
                               break;
                           }

                       }
                   }
                }
            }
            catch (Exception e)
            {

            }
        }
    }
}
