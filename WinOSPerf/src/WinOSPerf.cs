/*
 * Runs a Windows performance-counter collector as a console program, and also offers commands to
 * list the available counters, stop instances or report status. Main parses the arguments, uses a
 * "<propertyFile>.mq" file holding a PID so that only one collector runs per property file, then
 * starts run on a worker thread and waits for it. run loads the property file through loadFile and
 * processLine into m_classes, one WMIClass per monitor name. It then wakes every m_interval
 * milliseconds to have each class submit values and to report timings through BoomMon.
 * printClasses and printPerfMetric print "#"-commented listings; loadFile skips lines that start
 * with "#", so their error and help lines are ignored if read back as a property file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WinOSMPI;

namespace WinOSPerf {
    internal sealed class WinOSPerf {
        /// <summary>
        /// Path of the property file; Main overwrites it with args[0], and the queue file name is
        /// built from it.
        /// </summary>
        public String propertyFile = "WinOSPerf.props";
        /// <summary>
        /// Polling period in milliseconds; Main sets it from the second argument given in seconds,
        /// so "5" gives 5000.
        /// </summary>
        public int m_interval = 5000;
        /// <summary>
        /// Keeps the collection loop in run going; no shown code sets it to false, so the worker
        /// thread only ends if loading the property file fails.
        /// </summary>
        public bool m_run = true;
        /// <summary>
        /// Prefix of every status line and monitor name; Main may replace it with the third
        /// argument.
        /// </summary>
        public String m_monitorName = "rwinOSMPI_WinOSTrigger";
        /// <summary>
        /// WMIClass objects keyed by the monitor name from column 0 of the property file;
        /// processLine adds to it and run walks its values each cycle.
        /// </summary>
        public System.Collections.Generic.Dictionary<String, WMIClass> m_classes = new System.Collections.Generic.Dictionary<String, WMIClass>();

        /// <summary>
        /// Divisor that turns bytes into kilobytes in printWinOSMPI, so 2048 bytes/sec becomes 2.0.
        /// </summary>
        public static float KB = 1024.0f;
        /// <summary>
        /// Characters that processLine rejects in the field column (column 2), among them the
        /// space, so a field such as "Available MBytes" is refused.
        /// </summary>
        public static char[] restricted = new char[]
        {
            '\\', '/', '*', '?', '<', '>', ':', '|', '@', '\'', ',', ';', '!', '^', '%', ' ', '='
        };

        /// <summary>
        /// Set by "--verbose" anywhere in the argument list; it only adds console tracing.
        /// </summary>
        public static bool m_VERBOSE = false;

        /// <summary>
        /// Dispatches on args[0] for the one-shot commands (-version/-ver, -printClasses, -help,
        /// -stopAll). Any other first argument is taken as a property file that must exist. With no
        /// arguments it prints the usage text and returns.
        /// </summary>
        private static void Main(String[] args) {
            Port.detectAgentPort();
            WinOSPerf p = new WinOSPerf();

            // Flags are scanned first, so "--verbose" takes effect wherever it appears, before
            // args[0] is looked at.
            if (args.Length > 0) {
                foreach (String param in args) {
                    if (param.Equals("--verbose", System.StringComparison.CurrentCultureIgnoreCase)) {
                        m_VERBOSE = true;
                    } else if (param.Equals("--", System.StringComparison.CurrentCultureIgnoreCase)) {
                        continue;
                    }
                }

                if (args[0].Equals("-version", System.StringComparison.CurrentCultureIgnoreCase) ||
                    args[0].Equals("-ver", System.StringComparison.CurrentCultureIgnoreCase)) {

                    Console.WriteLine("Version: v4.0");
                    return;
                } else if (args[0].Equals("-printClasses")) {
                    bool suggest = false;

                    // Only "-printClasses -s" turns on the PERF name suggestions.
                    if (args.Length > 1) {
                        if (args[1].Equals("-s")) {
                            suggest = true;
                        }
                    }

                    printClasses(suggest);
                    return;
                } else if (args[0].Equals("-help")) {
                    usage();
                    return;
                } else if (args[0].Equals("-stopAll", System.StringComparison.CurrentCultureIgnoreCase)) {
                    // Kill ALL running instances
                    Process[] lsp = Instances.byName(Process.GetCurrentProcess().ProcessName);
                    // Our own PID is skipped so the command does not kill itself while killing the
                    // other instances.
                    int pid1 = Process.GetCurrentProcess().Id;
                    foreach (Process p1 in lsp) {
                        if (p1 != null && pid1 != p1.Id) {
                            p1.Kill();
                        }
                    }

                    return;
                } else {
                    // Any unrecognised first argument is treated as a property file path.
                    p.propertyFile = args[0];

                    if (!File.Exists(args[0])) {
                        Console.WriteLine("FileNotFound: " + args[0]);
                        return;
                    }
                }
            } else {
                usage();
                return;
            }

            // winOSPerf.mq (winOSmonitor queue) where PID is saved
            String queueFile = Path.Combine(".", p.propertyFile + ".mq");

            // The second argument is either a number of seconds or, when Int32.Parse throws, one
            // of the -stop or -status options handled in the catch block.
            if (args.Length > 1) {
                try {
                    // Seconds are converted to milliseconds, so "10" gives 10000.
                    p.m_interval = Int32.Parse(args[1]) * 1000;

                    if (m_VERBOSE) { Console.WriteLine("Interval milliseconds: " + p.m_interval); }

                    // A third argument becomes the trigger name unless it is "--verbose", which
                    // was already handled as a flag.
                    if (args.Length > 2 && !args[2].Equals("--verbose", System.StringComparison.CurrentCultureIgnoreCase)) {
                        p.m_monitorName = args[2].Trim();
                        if (m_VERBOSE) { Console.WriteLine("Trigger policy: " + p.m_monitorName); }
                    }
                } catch (Exception) {
                    // String param in args[1]
                    if (args[1].Equals("-stop") || args[1].Equals("-status")) {
                        // -stop and -status both read the PID saved by a running collector for the
                        // same property file. A live process with our process name is killed for
                        // -stop, or reported as "<monitorName>=0" for -status. Both options return
                        // afterwards without starting a collector.
                        try {
                            if (File.Exists(queueFile)) {
                                // Check PID stored in QUEUE file
                                StreamReader lec = new StreamReader(queueFile);
                                String line = lec.ReadLine();
                                lec.Close();

                                // An empty queue file or a PID that no longer runs leaves nothing
                                // to stop, and -status then prints nothing.
                                if (line != null && line.Length > 0) {
                                    try {
                                        int pid = Int32.Parse(line);
                                        Process p1 = Process.GetProcessById(pid);
                                        // The name check stops a reused PID from another program
                                        // being killed or reported as ours.
                                        if (p1 != null && !p1.HasExited &&
                                            Instances.isNamed(p1, Process.GetCurrentProcess().ProcessName)) {
                                            // same process name (Assume us)
                                            if (args[1].Equals("-stop")) {
                                                // Kill the process
                                                p1.Kill();
                                            } else {
                                                // Signal MONITOR with "0"
                                                Console.WriteLine(p.m_monitorName + "=0");
                                                return;
                                            }
                                        }
                                    } catch (Exception) {
                                        if (m_VERBOSE) {
                                            Console.WriteLine("File " + queueFile + " contains non parsable integer: " + line + ". Ignored.");
                                        }
                                    }
                                }
                            }
                        } catch (Exception e2) {
                            Console.WriteLine(e2.Message);
                            Console.WriteLine(e2.StackTrace);
                        }

                        return;
                    } else {
                        usage();
                        return;
                    }
                }
            }

            // Check already running instances via QUEUE AND killing unkilled process
            try {
                // Single-instance guard: if the saved PID still belongs to a live process of ours,
                // this run only prints "<monitorName>=0" and exits. Otherwise it goes on and takes
                // over the queue file.
                if (File.Exists(queueFile)) {
                    // Check PID stored in QUEUE file
                    StreamReader lec = new StreamReader(queueFile);
                    String line = lec.ReadLine();
                    lec.Close();

                    if (line != null && line.Length > 0) {
                        try {
                            int pid = Int32.Parse(line);
                            // Process.GetProcessById throws for a PID that is not running; the
                            // catch below treats that like "not running", so start-up continues.
                            Process p1 = Process.GetProcessById(pid);
                            if (m_VERBOSE) { Console.WriteLine("Checking PID: " + pid); }

                            // A PID that another program now uses is not taken as a running
                            // instance, as on the stop path.
                            if (p1 != null && !p1.HasExited &&
                                Instances.isNamed(p1, Process.GetCurrentProcess().ProcessName)) {
                                // Signal MONITOR with "0"
                                Console.WriteLine(p.m_monitorName + "=0");

                                if (m_VERBOSE) { Console.WriteLine("Checked OK. Exit."); }
                                return;
                            } else {
                                if (m_VERBOSE) { Console.WriteLine("Not running."); }
                            }
                        } catch (Exception e1) {
                            if (m_VERBOSE) {
                                Console.WriteLine("Err checking running instance. " + e1.Message);
                            }
                        }
                    }
                }
            } catch (Exception e) {
                if (m_VERBOSE) {
                    Console.WriteLine("Warning checking running instance. " + e.Message);
                }
            }

            // Collection runs on its own thread so that Main can print the start status and later
            // the end status around it.
            Thread thr = new Thread(p.run);

            try {
                // The worker thread gets English culture, so culture-sensitive formatting and
                // parsing there do not depend on the machine locale; a failure only logs a
                // warning.
                thr.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en");
                thr.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture("en");
            } catch (Exception e) {
                if (m_VERBOSE) {
                    Console.WriteLine("Warning setting Locale:  " + e.Message);
                }
            }

            thr.Start();

            // Our PID is written only after the thread has started, and it replaces whatever stale
            // PID was in the file; later -stop, -status and start-up checks read it.
            StreamWriter sw = new StreamWriter(queueFile);
            sw.WriteLine(Process.GetCurrentProcess().Id);
            sw.Close();

            if (m_VERBOSE) {
                Console.WriteLine("New process started. PID: " + Process.GetCurrentProcess().Id);
            }

            // "=0" is printed once the collector is running; "=1" is printed only after the worker
            // thread ends, which is when loading the property file fails.
            Console.WriteLine(p.m_monitorName + "=0");
            thr.Join();
            Console.WriteLine(p.m_monitorName + "=1");
        }

        /// <summary>
        /// Prints the command-line forms that Main accepts.
        /// </summary>
        private static void usage() {
            Console.WriteLine("Usage:");
            Console.WriteLine("WinOSPerf.exe -help              :displays this help.");
            Console.WriteLine("");
            Console.WriteLine("WinOSPerf.exe -stopAll           :Kill all running instances.");
            Console.WriteLine("");
            Console.WriteLine("WinOSPerf.exe -printClasses      :prints all available performance classes and counters.");
            Console.WriteLine("");
            Console.WriteLine("WinOSPerf.exe <propertyFile> <pollingInterval in seconds>  [triggerMonitorName]: starts collector");
            Console.WriteLine("     or");
            Console.WriteLine("WinOSPerf.exe <propertyFile> <option>");
            Console.WriteLine("    options:");
            Console.WriteLine("    -stop           Stops running instance");
            Console.WriteLine("    -status         returns \"OK\" in stdout if instance is runnnig");
        }

        /// <summary>
        /// Worker-thread body. It loads the property file once; if that fails it reports a warning
        /// and returns, which ends the thread and lets Main print "=1". Otherwise it loops forever:
        /// sleep, then collect every class.
        /// </summary>
        private void run() {
            try {
                loadFile(propertyFile, this);
            } catch (Exception e) {
                StringBuilder m = new StringBuilder();
                m.Append("Error loading property file ").Append(propertyFile).Append('\n').Append(e.Message);
                BoomIndi.sendMessage("MONITOR", "WMIMonitor", propertyFile, "warning", m.ToString(), null);
                return;
            }

            // Registration happens once before polling and only for classes whose savePerfSpec
            // returns true.
            foreach (WMIClass p in m_classes.Values) {
                if (p.savePerfSpec()) {
                    BoomPerfReg.registerClass(p.getPerfClassName());
                }
            }

            // One "0" value under the plain monitor name is sent at start-up and again after each
            // full pass over the classes.
            BoomMon.sendMonitor(m_monitorName, 0.0, null, null);

            while (m_run) {
                Stopwatch sw = new Stopwatch();

                try {
                    if (m_VERBOSE) {
                        Console.WriteLine("Sleep interval: " + m_interval);
                    }

                    // The sleep comes first, so the first values are collected one full interval
                    // after start-up, for example 5 seconds with the default.
                    Thread.Sleep(m_interval);

                    if (m_VERBOSE) {
                        Console.WriteLine("Check defined classes. Size: " + m_classes.Values.Count);
                    }

                    // Each class is timed separately. The elapsed milliseconds of submitNextValues
                    // are sent under "<monitorName>_<perfClassName>", so one slow class shows up
                    // on its own.
                    foreach (WMIClass c in m_classes.Values) {
                        if (m_VERBOSE) {
                            Console.WriteLine("Class: " + c.m_className);
                        }

                        sw.Reset();
                        sw.Start();
                        try {
                            c.submitNextValues();
                            sw.Stop();
                            BoomMon.sendMonitor(m_monitorName + "_" + c.getPerfClassName(), sw.ElapsedMilliseconds, null, null);
                        } catch (Exception e2) {
                            StringBuilder m = new StringBuilder();
                            m.Append("Error getting perf values for class: ").Append(c.m_className).Append('\n').
                                Append(e2.Message).Append('\n').Append(e2.StackTrace);
                            BoomIndi.sendMessage("MONITOR", "WMIMonitor", propertyFile, "warning", m.ToString(), null);
                        }
                    }

                    BoomMon.sendMonitor(m_monitorName, 0.0, null, null);
                } catch (Exception e) {
                    if (m_VERBOSE) {
                        Console.WriteLine("Error getting values: " + e.Message);
                    }

                    StringBuilder m = new StringBuilder();
                    m.Append("Error getting perf values").Append('\n').Append(e.Message);
                    BoomIndi.sendMessage("MONITOR", "WMIMonitor", propertyFile, "warning", m.ToString(), null);

                    continue;
                }
            }
        }

        /// <summary>
        /// Lists every performance counter category on the machine, one line per counter via
        /// printPerfMetric. Failures are printed as "#" lines so the output can still be used as
        /// property-file text.
        /// </summary>
        private static void printClasses(bool suggest) {
            try {
                // The current thread is switched to English culture so the listing does not depend
                // on the machine locale; a failure is ignored.
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en");
                Console.WriteLine("Locale switched to EN");
            } catch (Exception) { }

            PerformanceCounterCategory[] cat = PerformanceCounterCategory.GetCategories();
            foreach (PerformanceCounterCategory p in cat) {
                try {
                    string[] instName = null;
                    try {
                        // Categories that cannot report instance names are announced and then
                        // handled as single-instance by the else branch, because instName stays
                        // null.
                        instName = p.GetInstanceNames();
                    } catch (Exception e1) {
                        Console.Write("\n# !!!Category: " + p.CategoryName + "\n");
                        Console.Write("# !!!Error getting Instance names. " +
                                   e1.Message.Replace("\n", "") + "\n");
                    }

                    if (instName != null && instName.Length > 0) {
                        if (instName.GetLength(0) > 0) {
                            // Only the first instance is used: the break after it means each
                            // counter of a multi-instance category is listed once, not once per
                            // instance. Errors while reading that instance's counters are
                            // swallowed.
                            foreach (String s in instName) {
                                try {
                                    PerformanceCounter[] pc = p.GetCounters(s);

                                    foreach (PerformanceCounter co in pc) {
                                        printPerfMetric(p, co, suggest);
                                    }
                                } catch (Exception) { }

                                break;
                            }
                        }
                    } else {
                        try {
                            // Categories without instances are read through the parameterless
                            // GetCounters.
                            PerformanceCounter[] pc = p.GetCounters();
                            foreach (PerformanceCounter co in pc) {
                                printPerfMetric(p, co, suggest);
                            }
                        } catch (Exception e2) {
                            Console.Write("\n# !!!Category: " + p.CategoryName + "\n");
                            Console.Write("# !!! Error getting counters. " +
                                       e2.Message.Replace("\n", "") + "\n");
                        }
                    }
                } catch (Exception e) {
                    Console.Write("\n# !!!Error " + e.Message.Replace("\n", "") + "\n");
                }
            }
        }

        /// <summary>
        /// Prints one line "Category|Counter|?COUNTER" or "Category|Counter|GAUGE", optionally
        /// followed by "|PERF=&lt;name&gt;", then the counter's help text as "#" comment lines. Any
        /// failure becomes a single "#" error line instead.
        /// </summary>
        private static void printPerfMetric(PerformanceCounterCategory p, PerformanceCounter co, bool suggest) {
            try {
                String suggStr = "";

                // Builds a suggested PERF name in CamelCase. For example, "% Processor Time"
                // becomes " Pct  Processor Time", splits into "", "Pct", "Processor", "Time", and
                // yields "|PERF=PctProcessorTime"; "Bytes/sec" yields "BytesPerSec".
                if (suggest) {
                    suggStr = "|PERF=";
                    String counterName = co.CounterName;

                    // Replace specific names
                    counterName = counterName.Replace("%", " Pct ");
                    counterName = counterName.Replace("/", " Per ");

                    string[] toks = Regex.Split(counterName, "[^0-9a-zA-Z]+");

                    for (int i = 0; i < toks.Length; i++) {
                        // Regex.Split returns an empty token when the name starts or ends with a
                        // separator; skipping it avoids calling Substring on an empty string.
                        if (toks[i].Length == 0) {
                            continue;
                        }

                        String firstChar = toks[i].Substring(0, 1);
                        suggStr += firstChar.ToUpper() + toks[i].Substring(1).ToLower();
                    }
                }

                // Any CounterType whose enum name contains "counter" in any case, such as
                // CounterTimer or CounterDelta32, is printed as "?COUNTER"; all other types, such
                // as NumberOfItems32, are printed as "GAUGE".
                String type = co.CounterType.ToString().ToLower();

                if (type.Contains("counter")) { // "Rate of count per second"
                    Console.Write(new StringBuilder(p.CategoryName).Append("|").Append(co.CounterName).
                                  Append("|?COUNTER").Append(suggStr).Append("\n").ToString());

                    Console.WriteLine("# ================== HELP ========================");
                    // Newlines in the help text are replaced with "\n#" so that every help line
                    // stays a comment.
                    Console.WriteLine("# " + co.CounterHelp.Replace("\n", "\n#"));
                    Console.WriteLine("# ================================================\n");
                } else { // Gauge
                    Console.Write(new StringBuilder(p.CategoryName).Append("|").Append(co.CounterName).
                                  Append("|GAUGE").Append(suggStr).Append("\n"));

                    Console.WriteLine("# ================== HELP ========================");
                    Console.WriteLine("# " + co.CounterHelp.Replace("\n", "\n#"));
                    Console.WriteLine("# ================================================\n");
                }
            } catch (Exception e) {
                // If even CounterName throws, the error line names the counter "??".
                String counterName = "??";

                try {
                    counterName = co.CounterName;
                } catch (Exception) { }

                StringBuilder m = new StringBuilder("\n# !!!Failed to access details for: ");
                m.Append(counterName).Append(". Error: ").Append(e.Message.Replace("\n", "")).Append("\n");
                Console.Write(m.ToString());
            }
        }

        /// <summary>
        /// Reads the property file line by line. Lines starting with "#" and lines with fewer than
        /// three "|" columns (which includes blank lines) are skipped. Each remaining line is
        /// handed to processLine, and an error on one line is reported and skipped without stopping
        /// the load.
        /// </summary>
        private static void loadFile(String filename, WinOSPerf collector) {
            char[] delimiters = new char[] { '|' };

            // Instantiate the reader
            StreamReader rd = new StreamReader(filename);
            String line;

            while ((line = rd.ReadLine()) != null) {
                // Trimming first means comments indented with spaces are still recognised.
                line = line.Trim();
                if (line.StartsWith("#")) {
                    continue;
                }

                String[] con_arr = line.Split(delimiters);

                if (con_arr.Length < 3) {
                    continue;
                }

                try {
                    processLine(collector, line, con_arr);
                } catch (Exception e) {
                    StringBuilder m = new StringBuilder();

                    m.Append("Error processing line: ").Append(line).Append('\n').Append(e.Message);
                    BoomIndi.sendMessage("MONITOR", collector.m_monitorName, filename, "warning", m.ToString(), null);

                    continue;
                }
            }

            rd.Close();
        }

        /// <summary>
        /// Parses one line of the form "Name[=regex]|Class|Field|GAUGE or
        /// COUNTER[=values]|PERF[=perfName]". It then adds the field to the WMIClass registered
        /// under Name, creating that class on its first line. Columns after the fifth are ignored.
        /// </summary>
        private static void processLine(WinOSPerf collector, String line, String[] arr) {
            // Ex. line to parse:
            // MonitorName|Class|Field|COUNTER*,GAUGE|PERF=...

            String name = "";
            String cf = "";
            String pattern = null;
            String regex = null;
            bool isRate = false;
            bool isPerf = false;

            String perfName = null;

            System.Collections.ArrayList vals = new System.Collections.ArrayList();

            for (int xx = 0; xx < arr.Length; xx++) {
                String s = arr[xx].Trim();
                switch (xx) {
                    // The split is at the last '=' not preceded by a backslash; ch1 starts as a
                    // backslash, so a leading '=' never splits. For example, "Disk\=C=^C:" gives
                    // name "Disk=C" and regex "^C:".
                    case 0: // name
                        name = s;

                        int e1 = -1;
                        char ch1 = '\\';

                        char[] chars = s.ToCharArray();
                        for (int q = 0; q < chars.Length; q++) {
                            char ch = chars[q];
                            if (ch == '=' && ch1 != '\\') {
                                e1 = q;
                            }

                            ch1 = ch;
                        }

                        if (e1 != -1) {
                            name = s.Substring(0, e1);
                            regex = s.Substring(e1 + 1).Trim();
                        }

                        // replace the escaped equal sign with actual equal sign
                        name = name.Replace("\\=", "=");

                        break;
                    case 1: // class
                        cf = s;
                        break;
                    // A field with a restricted character prints a notice and leaves pattern null.
                    case 2: // field
                        if (s.IndexOfAny(restricted) != -1) {
                            Console.WriteLine("# !!!Line " + (xx + 1) +
                                             " ignored, invalid character inside" +
                                             " Monitor name found. Line: " + line);
                            break;
                        }

                        pattern = s;
                        break;
                    case 3: // GAUGE or COUNTER(Rate)
                        // A kind starting with "COUNTER" in any case marks the field as a rate;
                        // any other text, including GAUGE, leaves it a gauge.
                        if (s.StartsWith("COUNTER", System.StringComparison.CurrentCultureIgnoreCase)) {
                            isRate = true;
                        }

                        // Text after the first '=' is a value list. Without quotes it splits on
                        // commas and the spaces around them, so "x, y" gives x and y. With any
                        // double quote present it splits only on commas between a closing and an
                        // opening quote. One leading and one trailing quote are then stripped from
                        // each value, so "a,b", "c" gives a,b and c.
                        int e0 = s.IndexOf('=');
                        if (e0 != -1) {
                            String subS = s.Substring(e0 + 1);
                            subS = subS.Trim();

                            // Comma is enclosed by double quotes "," ?
                            String regEx1 = "\\s*,\\s*";
                            if (subS.IndexOf('\"') != -1) {
                                regEx1 = "(?<=\")\\s*,\\s*(?=\")";
                            }

                            string[] arr1 = Regex.Split(subS, regEx1);

                            for (int j = 0; j < arr1.Length; j++) {
                                if (arr1[j].StartsWith("\"")) {
                                    arr1[j] = arr1[j].Substring(1);
                                }

                                if (arr1[j].EndsWith("\"")) {
                                    arr1[j] = arr1[j].Substring(0, arr1[j].Length - 1);
                                }

                                vals.Add(arr1[j]);
                            }
                        }

                        break;
                    case 4: // optional
                        // A fifth column starting with "PERF" marks the field as a perf field. The
                        // name after '=' becomes perfName, and it stays null when there is no '='.
                        if (s.StartsWith("PERF", System.StringComparison.CurrentCultureIgnoreCase)) {
                            int e01 = s.IndexOf('=');

                            if (e01 != -1) {
                                perfName = s.Substring(e01 + 1).Trim();
                            }

                            isPerf = true;
                        }
                        break;
                }
            }

            // Lines with an empty name are dropped. The regex is only used when the name is first
            // seen, because later lines with the same name reuse the existing WMIClass.
            if (name != "") {
                WMIClass wo;
                if (!collector.m_classes.TryGetValue(name, out wo)) {
                    wo = new WMIClass(name, regex);
                    collector.m_classes.Add(name, wo);
                }

                wo.addField(cf, pattern, isRate, isPerf, perfName, vals);
            }
        }

        /// <summary>
        /// Prints a fixed set of system counters as "winOSMPI_&lt;metric&gt;=&lt;value&gt;" lines.
        /// Per-drive lines end in " o=&lt;drive&gt;". All counters are opened read-only.
        /// </summary>
        private static void printWinOSMPI() {
            // "Memory", "Available MBytes"
            PerformanceCounter mem = new PerformanceCounter("Memory",
                                                       "Available MBytes", true);

            double freeMem = mem.NextValue();
            Console.Write("winOSMPI_WinMemFreeMB=" + freeMem + "\n");

            // "System", "Threads"
            PerformanceCounter sysThreads = new PerformanceCounter("System",
                                                              "Threads", true);

            double threads = sysThreads.NextValue();
            Console.Write("winOSMPI_WinThreads=" + threads + "\n");

            // "System",  "% Registry Quota In Use"
            PerformanceCounter regQuotaInUse = new PerformanceCounter("System",
                                                                 "% Registry Quota In Use", true);

            double pRegQuotaIn = regQuotaInUse.NextValue();
            Console.Write("winOSMPI_WinPercentRegistryQuotaInUse=" + pRegQuotaIn + "\n");

            // "System", "Processes"
            PerformanceCounter sysProcesses = new PerformanceCounter("System",
                                                                "Processes", true);

            double processes = sysProcesses.NextValue();
            Console.Write("winOSMPI_WinProcesses=" + processes + "\n");

            // "System", "Processor Queue Length"
            PerformanceCounter procQueue = new PerformanceCounter("System",
                                                             "Processor Queue Length", true);

            double procQueueLen = procQueue.NextValue();
            Console.Write("winOSMPI_WinCPUQueueLength=" + procQueueLen + "\n");

            // "Paging File", "% Usage", "_Total"
            PerformanceCounter pFile = new PerformanceCounter("Paging File",
                                                         "% Usage", "_Total", true);

            double pFilePercent = pFile.NextValue();
            Console.Write("winOSMPI_WinPageFilePercent=" + pFilePercent + "\n");

            // "Terminal Services", "Active Sessions"
            PerformanceCounter tsActive = new PerformanceCounter("Terminal Services",
                                                            "Active Sessions", true);

            double tsActiveSess = tsActive.NextValue();
            Console.Write("winOSMPI_WinTSActiveSessions=" + tsActiveSess + "\n");

            // "Terminal Services", "Inactive Sessions"
            PerformanceCounter tsInActive = new PerformanceCounter("Terminal Services",
                                                              "Inactive Sessions", true);

            double tsInActiveSess = tsInActive.NextValue();
            Console.Write("winOSMPI_WinTSInactiveSessions=" + tsInActiveSess + "\n");

            PerformanceCounter cpuCounter = new PerformanceCounter("Processor",
                                                              "% Processor Time", "_Total", true);
            PerformanceCounter cpuCounter2 = new PerformanceCounter("Processor",
                                                               "% User Time", "_Total", true);
            PerformanceCounter callsCounter = new PerformanceCounter("System",
                                                                "System Calls/sec", true);
            PerformanceCounter readCounter = new PerformanceCounter("System",
                                                               "File Read Bytes/sec", true);
            PerformanceCounter writeCounter = new PerformanceCounter("System",
                                                                "File Write Bytes/sec", true);

            // These five counters are read once here only to take a first sample, because
            // NextValue on a counter that needs two samples returns 0 on its first call. Their
            // real values are read after the drive loop, which gives them a sample interval.
            cpuCounter.NextValue();
            cpuCounter2.NextValue();
            callsCounter.NextValue();
            readCounter.NextValue();
            writeCounter.NextValue();

            DriveInfo[] dInfos = DriveInfo.GetDrives();

            foreach (DriveInfo dr in dInfos) {
                if (dr.IsReady && dr.DriveType == DriveType.Fixed) {
                    // The drive root such as "C:\" is cut to "C:", the form used as a LogicalDisk
                    // instance name; only fixed drives that are ready are queried.
                    String dr2 = dr.Name.Substring(0, 2);

                    PerformanceCounter driveFree = new PerformanceCounter("LogicalDisk",
                                                                          "% Free Space", dr2, true);
                    Console.Write("winOSMPI_WinLDiskFreePercent=" + driveFree.NextValue() + " o=" + dr.Name + "\n");

                    driveFree = new PerformanceCounter("LogicalDisk",
                                                       "Free Megabytes", dr2, true);
                    Console.Write("winOSMPI_WinLDiskFreeMB=" + driveFree.NextValue() + " o=" + dr.Name + "\n");

                    driveFree = new PerformanceCounter("LogicalDisk",
                                                       "Current Disk Queue Length", dr2, true);
                    Console.Write("winOSMPI_WinLDiskQueue=" + driveFree.NextValue() + " o=" + dr.Name + " \n");
                }
            }

            // Bytes per second are divided by KB and rounded to three decimals, so 1536 gives 1.5.
            double fileRKsec = Math.Round(readCounter.NextValue() / KB, 3);
            double fileWKsec = Math.Round(writeCounter.NextValue() / KB, 3);
            Console.Write("winOSMPI_FileReadPersecKB=" + fileRKsec + "\n");
            Console.Write("winOSMPI_FileWritePersecKB=" + fileWKsec + "\n");

            // This is the second sample, taken after the drive loop, so the CPU usage covers the
            // time spent since the first NextValue call.
            double cpuUsage = cpuCounter.NextValue();
            Console.Write("winOSMPI_WinCPUUsagePercent=" + cpuUsage + "\n");

            double callSec = callsCounter.NextValue();
            Console.Write("winOSMPI_WinSysCallsPersec=" + callSec + "\n");
        }
    }
}
