/*
 * Forwards each new Windows event log record from a WMI subscription to the local agent through
 * BoomIndi, and reports its own status through BoomMon. Main parses arguments, builds the query,
 * starts the watcher and polls m_running every 500 ms. OnEntryWritten runs on WMI callback
 * threads; it alone sets m_firstMessageReceived, and it, OnStopped and OnDisposed clear m_running
 * to end the loop. The process writes its own start entry to the event log and waits for it to
 * come back: receiving it proves events flow, while a start or stop entry with another PID makes
 * this instance exit, so a newer instance replaces an older one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Management;


namespace WinOSMPI
{
    class EvenLogListener
    {
        /// <summary>
        /// Main replaces this with the process name. It serves as the event log source for entries
        /// written here, as the name used to find other instances, and to recognise this program's
        /// own entries among incoming events.
        /// </summary>
        public string ELL = "EventLogListener";

        public string policyName = null;
        /// <summary>
        /// Prefix of the start and stop entries; an incoming message containing it is treated as a
        /// control entry from some instance.
        /// </summary>
        public static String LOG = "boom eventLogListener started. PID: ";
        /// <summary>
        /// Written by WMI callback threads and read by the loop in Main; clearing it ends that
        /// loop.
        /// </summary>
        public bool m_running = true;
        /// <summary>
        /// Stays 0 until Main records the process id before starting the watcher, so incoming
        /// entries are compared against the real id.
        /// </summary>
        private int PID = 0;
        /// <summary>
        /// Set once this instance's own start entry arrives; until then Main counts toward its
        /// 30-second alert.
        /// </summary>
        public bool m_firstMessageReceived = false;
        /// <summary>
        /// Log file names from -x, each turned into a NOT clause of the WMI query.
        /// </summary>
        public string[] ExcludedlogFiles = null;
        /// <summary>
        /// -s sets the stop flag of each event type it does not name, and OnEntryWritten drops
        /// events of a type whose flag is set.
        /// </summary>
        public bool stopError = false;
        public bool stopWarning = false;
        public bool stopInfo = false;
        public bool stopAuditSuccess = false;
        public bool stopAuditFailure = false;


        public static void Main(string[] args)
        {
            // The port is read before anything else, so every later BoomIndi and BoomMon call uses
            // it.
            Port.detectAgentPort();
            EvenLogListener ell = new EvenLogListener();
            ell.ELL = Process.GetCurrentProcess().ProcessName;

            if (args.Length > 0)
            {
                
                if (args[0].Equals("-version", StringComparison.CurrentCultureIgnoreCase) || args[0].Equals("-ver", StringComparison.CurrentCultureIgnoreCase))
                {
                    Console.WriteLine("Version: v2.70.501");
                        
                    return;
                }
                // -stop ends other instances in two steps. The entry written below reaches running
                // instances through WMI and makes them leave their loop; after a 5 s wait, any
                // instance still found is killed.
                if (args[0].Equals("-stop", StringComparison.CurrentCultureIgnoreCase))
                {
                    try
                    {
                        int id = Process.GetCurrentProcess().Id;

                        try
                        {
                            // The entry reads LOG, this id, then a period, so it contains LOG but
                            // never LOG followed by a listener's own id and a space.
                            EventLog.WriteEntry(ell.ELL, LOG + id + ". Stopping all instances...", EventLogEntryType.Information, 0, 0, null);
                        }
                        catch (Exception e)
                        {
                        }

                        Thread.Sleep(5000);

                        Process[] processes = Instances.byName(ell.ELL);
                        if (processes != null && processes.Length > 0)
                        {
                            foreach (Process process in processes)
                            {
                                // The stopping process shares the name, so it skips itself.
                                if (process.Id != id)
                                {
                                    try
                                    {
                                        process.Kill();
                                    }
                                    catch
                                    {
                                        Console.WriteLine("Can't kill running instance. PID: " + process.Id);
                                        BoomIndi.sendMessage("MONITOR", ell.ELL, ell.policyName,"warning", "Can't kill running instance. PID: " + process.Id,null);
                                    } 
                                }   
                            }
                        }
                        else
                        {
                            Console.WriteLine("Process" + ell.ELL + " is not running");
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Can't kill running instance. Error:" + e.Message);
                        BoomIndi.sendMessage("MONITOR", ell.ELL, ell.policyName, "warning", "Can't kill running instance. Error:" + e.Message,null);
                    } 

                    return;
                }
				
				// Any other first argument is taken as the policy name, used as the monitor name
				// and as POLICY_NAME. Later arguments are options, and unknown ones are ignored.
				ell.policyName = args[0];

                for (int i = 1; i < args.Length; i++)
				{
                    try
                    {
                        // -check exits before watching when another live process with this name
                        // exists, sending the policy monitor with value 0 instead.
                        if (args[i].Equals("-check", StringComparison.CurrentCultureIgnoreCase))
                        {
                            Process[] processes = Instances.byName(Process.GetCurrentProcess().ProcessName);
                            int me = Process.GetCurrentProcess().Id;

                            foreach (Process process in processes)
                            {
                                if (process != null && process.Id != me && !process.HasExited)
                                {
                                    BoomMon.sendMonitor(ell.policyName, 0, null, null);
                                    return;
                                }
                            }
                        }
                        else if (args[i].Equals("-x", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // The next argument is the comma-separated list. If it is missing, an
                            // exception is raised, the usage warning is reported and startup
                            // continues without exclusions.
                            i++;
                            try
                            {
                               if (i < args.Length)
                                  ell.ExcludedlogFiles = args[i].Split(',');
                               else
                                  throw new Exception();
                            }
                            catch (Exception e)
                            {
                               Console.WriteLine("Invalid option -x <ExcludedLogFileName1,...>");
                               BoomIndi.sendMessage("MONITOR", ell.ELL, ell.policyName, "warning",
                               "Invalid option -x <ExcludedLogFileName1,...>",null
                               );
                            }
                        }
                        else if (args[i].Equals("-s", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // -s names the event types to keep, and every type not named is
                            // suppressed; e.g. -s error,warning sets stopInfo, stopAuditFailure
                            // and stopAuditSuccess. Matching is a case-insensitive substring
                            // search, and a missing value only reports the usage warning.
                            try
                            {
                                i++;
                                if (i < args.Length)
                                {
                                    if (!args[i].ToLower().Contains("error"))
                                    {
                                        ell.stopError = true;
                                    }
                                    if (!args[i].ToLower().Contains("warning"))
                                    {
                                        ell.stopWarning = true;
                                    }
                                    if (!(args[i].ToLower().Contains("info") || args[i].ToLower().Contains("information")))
                                    {
                                        ell.stopInfo = true;
                                    }
                                    if (!args[i].ToLower().Contains("failureaudit"))
                                    {
                                        ell.stopAuditFailure = true;
                                    }
                                    if (!args[i].ToLower().Contains("successaudit"))
                                    {
                                        ell.stopAuditSuccess = true;
                                    }
                                    

                                }
                                else
                                    throw new Exception();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Invalid option -s <severities>");
                                BoomIndi.sendMessage("MONITOR", ell.ELL, ell.policyName, "warning",
                                "Invalid option -s <severities>", null
                                );
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
				}
            }

            bool error = false;
            ManagementEventWatcher mew =null;



            try
            {
                ell.PID = Process.GetCurrentProcess().Id;

                // Connects to the local root\cimv2 namespace with impersonation and privileges
                // enabled before the watcher is built.
                string scopePath = @"\\.\root\cimv2";
                ConnectionOptions co = new ConnectionOptions();
                ManagementScope scope = new ManagementScope(scopePath, co);
                scope.Options.Impersonation = ImpersonationLevel.Impersonate;
                scope.Options.EnablePrivileges = true;
                scope.Connect();

                // Matches the creation of each new Win32_NTLogEvent instance, that is, each record
                // added to any event log.
                string evtQuery = "SELECT * FROM __InstanceCreationEvent WHERE TargetInstance ISA 'Win32_NTLogEvent'";
                if (ell.ExcludedlogFiles != null)
                {
                    foreach (string logfilename in ell.ExcludedlogFiles)
                    {
                        // Backslashes and quotes are escaped for the WQL string literal; e.g. -x
                        // Security,Setup appends AND NOT TargetInstance.LogFile="Security" AND NOT
                        // TargetInstance.LogFile="Setup".
                        evtQuery += " AND NOT TargetInstance.LogFile=\"" + logfilename.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                    }
                }

                mew=new ManagementEventWatcher(scope,new EventQuery (evtQuery));
                mew.Scope = scope;
                // OnStopped and OnDisposed both clear m_running, which ends the loop below.
                mew.EventArrived +=new EventArrivedEventHandler (ell.OnEntryWritten);
				mew.Stopped+=new StoppedEventHandler(ell.OnStopped);
				mew.Disposed+=new EventHandler(ell.OnDisposed);

                mew.Start();

                try
                {
                    // Written after Start so this instance's own watcher receives it. That
                    // confirms events flow, and it ends any older instance, whose id differs from
                    // ell.PID.
                    EventLog.WriteEntry(ell.ELL,
                        LOG + ell.PID + " PNAME:(" + ell.ELL + ")",
                                        EventLogEntryType.Information, 0, 0, null);
                    // Reports value 0 under the policy name; with no policy name, getString throws
                    // inside sendMonitor and nothing is sent.
                    BoomMon.sendMonitor(ell.policyName, 0, null, null);
                }
                catch (Exception e)
                {
                }

                // waitedMs grows only until the first own entry arrives. After 61 sleeps it
                // reaches 30500 and passes 30000, so the critical alert is sent and the loop ends;
                // a received entry disables the check for good.
                long waitedMs = 0;
                while (ell.m_running)
                {
                    Thread.Sleep(500);
                    if (!ell.m_firstMessageReceived)
                    {
                        if (waitedMs <= 30000)
                           waitedMs += 500;
                        if (waitedMs > 30000)
                        {
                            Dictionary<string, string> opt = new Dictionary<string, string>();

                            if (ell.policyName != null)
                            {
                                opt.Add("POLICY_NAME", ell.policyName);
                            }

                            BoomIndi.sendMessage("Application", "NTLog", ell.ELL, "critical",
                             ell.ELL + " has no messages from WMI provider. Please re-start WmiPrvSE.exe service", opt
                            );
                            break;
                        }
                    }
                }

                mew.Stop();
            }
            catch (Exception ex)
            {
                // A setup or watcher failure is reported as an event log warning and a critical
                // agent message, and error suppresses the normal stopped entry below.
                try
                {
                    EventLog.WriteEntry(ell.ELL,
                                     "boom eventLogListener failed and stopped. PID: " +
                                     ell.PID + " PNAME:(" + ell.ELL + ")\n" + ex.Message,
                                    EventLogEntryType.Warning, 0, 0, null);
                }
                catch (Exception e)
                {
                    
                }

                BoomIndi.sendMessage("Application", "NTLog", ell.ELL, "critical",
                 "boom eventLogListener failed to start. PID: " + ell.PID+ " PNAME:(" + ell.ELL + ")\n"
                 + ex.ToString(),null
                );
                error = true;
            }
            finally
            {
                try
                {
                    // mew is null if construction failed; status 1 is reported either way.
                    if (mew != null)
                        mew.Dispose();
                    BoomMon.sendMonitor(ell.policyName, 1, null, null);
                }
                catch
                {

                }
                // Only a run that did not fail writes the stopped entry.
                if (!error)
                    EventLog.WriteEntry(ell.ELL,
                                "boom eventLogListener stopped. PID: " + ell.PID + " PNAME:(" + ell.ELL + ")",
                                EventLogEntryType.Information, 0, 0, null);
            }
        }

        /// <summary>
        /// Runs on the watcher's thread. It sends a warning and clears m_running, so Main's loop
        /// exits within 500 ms and the finally block reports 1.
        /// </summary>
        public void OnStopped(object sender, StoppedEventArgs e)
        {
            BoomIndi.sendMessage("Application", "NTLog", ELL, "warning",
             "boom eventLogListener received stop event",null
            );
            m_running = false;
        }

        /// <summary>
        /// Same handling as OnStopped, for the watcher's Disposed event.
        /// </summary>
        public void OnDisposed(object sender, EventArgs e)
        {
            BoomIndi.sendMessage("Application", "NTLog", ELL, "warning",
             "boom eventLogListener received dispose event",null
            );
            m_running = false;
        }

        /// <summary>
        /// Turns one WMI creation event into an agent message. Control entries from this program
        /// are handled before the -s filter is applied, so filtering never hides start or stop
        /// entries.
        /// </summary>
        private void OnEntryWritten(object source, EventArrivedEventArgs e)
        {
            String msg = null;

            try
            {
                PropertyData targetInstance = e.NewEvent.Properties["TargetInstance"];
                if (targetInstance != null)
                {
                    // newObj is the Win32_NTLogEvent record whose properties are read below.
                    ManagementBaseObject newObj = targetInstance.Value as ManagementBaseObject;
                    Object messageObj = newObj.Properties["Message"].Value;
        
                    // Without a Message text the insertion strings are joined by newlines, so
                    // ["a", "b"] gives "a\nb"; when both are null the event is ignored.
                    if (messageObj == null)
                    {
                        String[] messageParam = (String[])newObj.Properties["InsertionStrings"].Value;
                        if (messageParam != null)
                        {
                            messageObj = "";
                            for (int i = 0; i < messageParam.Length; i++)
                            {
                                String param = messageParam[i];
                                messageObj += param;
                                if (i < messageParam.Length - 1)
                                {
                                    messageObj += "\n";
                                }
                            }
                        }
                    }

                    if (messageObj != null)
                    {
                        Boolean skip = false;

                        String src = "";
                        if (newObj.Properties["SourceName"].Value != null)
                        {
                            src = newObj.Properties["SourceName"].Value.ToString();
                        }


                        String typeObj = "";
                        if (newObj.Properties["EventType"].Value != null)
                        {
                            typeObj = newObj.Properties["EventType"].Value.ToString();
                        }

                        String severity = "normal";

                        // EventType 1 error→critical, 2 warning→minor, 3 information→normal, 4
                        // audit success→normal, 5 audit failure→major; other values keep normal
                        // and are never skipped.
                        if (typeObj == "3")
                        {
                            if (stopInfo)
                               skip = true;
                            severity = "normal";
                        }
                        else if (typeObj == "1")
                        {
                            if (stopError)
                               skip = true;
                            severity = "critical";
                        }
                        else if (typeObj == "2")
                        {
                            if (stopWarning)
                                skip = true;
                            severity = "minor";
                        }
                        else if (typeObj == "5")
                        {
                            if (stopAuditFailure)
                               skip = true;
                            severity = "major";
                        }
                        else if (typeObj == "4")
                        {
                            if (stopAuditSuccess)
                               skip = true;
                            severity = "normal";
                        }

                        Object codeObj = newObj.Properties["EventCode"].Value;
                        String code = "";
                        if (codeObj != null)
                        {
                            code = codeObj.ToString();
                        }

                        String logobj = "";
                        if (newObj.Properties["Logfile"].Value != null)
                        {
                            logobj = newObj.Properties["Logfile"].Value.ToString();
                        }


                        String recObj = "";
                        if (newObj.Properties["RecordNumber"].Value != null)
                        {
                            recObj = newObj.Properties["RecordNumber"].Value.ToString();
                        }

                        Object catObj = newObj.Properties["CategoryString"].Value;
                        String cat = "";
                        if (catObj != null)
                        {
                            cat = catObj.ToString();
                        }

                        msg = messageObj.ToString();
                        // A control entry from this program that lacks this PID followed by a
                        // space comes from another instance starting or from -stop, so this
                        // instance stops. The space keeps ids apart: with PID 12, an entry for id
                        // 123 holds "PID: 123 " and not "PID: 12 ", so it stops this instance.
                        if (src == ELL && msg.Contains(LOG) && !msg.Contains(LOG + PID + " "))
                        {
                           m_running = false;
                           return;
                        }

                        // This instance's own start entry proves the subscription delivers events,
                        // and it disables the 30-second alert in Main.
                        if (src == ELL && msg.StartsWith(LOG + PID))
                        {
                            m_firstMessageReceived = true;
                        }

                        if (skip)
                            return;

                        // TimeGenerated is a DMTF string: characters 0-3 give the year, then two
                        // characters each give month, day, hour, minute and second. Fractions and
                        // the offset are ignored, and the result is printed in current-culture
                        // format.
                        String timeObj = newObj.Properties["TimeGenerated"].Value.ToString();
                        //20100602224450.073000+000
                        DateTime dt = new DateTime(Convert.ToInt32(timeObj.Substring(0, 4)), Convert.ToInt32(timeObj.Substring(4, 2)), Convert.ToInt32(timeObj.Substring(6, 2)), Convert.ToInt32(timeObj.Substring(8, 2)), Convert.ToInt32(timeObj.Substring(10, 2)), Convert.ToInt32(timeObj.Substring(12, 2)));

                        // The log file becomes the group, "NTLog" the application and the source
                        // the object; the record's details ride along as options.
                        Dictionary<string, string> opt = new Dictionary<string, string>();
                        opt.Add("source", src);
                        opt.Add("time", dt.ToString());
                        opt.Add("code", code);
                        opt.Add("recn", recObj);
                        opt.Add("category", cat);
                        opt.Add("type", typeObj);

                        if (policyName != null)
                        {
                            opt.Add("POLICY_NAME", policyName);
                        }

                        BoomIndi.sendMessage(logobj, "NTLog", src, severity, msg, opt
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading or sending this event is logged under ELL as an
                // Information entry; m_running is left unchanged.
                EventLog.WriteEntry(ELL,
                                    "boom eventLogListener failed and stopped. PID: " +
                                    PID + "\n" + ex.Message,
                                    EventLogEntryType.Information, 0, 0, null);
            }

           
            
        }
    }
}
