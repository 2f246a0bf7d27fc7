using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using WinOSMPI;

namespace WinOSPerf {
    /// <summary>
    /// One entry of the property file: the fields that the lines with the same name read from WMI
    /// classes, for the instances whose Name matches the regex.
    /// </summary>
    internal sealed class WMIClass {
        public String m_className;
        private Regex m_regex = null;
        private List<Field> m_fields = new List<Field>();

        private sealed class Field {
            public String m_class;
            public String m_property;
            public bool m_isRate;
            public bool m_isPerf;
            public String m_perfName;
            public ArrayList m_vals;
            /// <summary>
            /// The previous value and time of a COUNTER, by instance name.
            /// </summary>
            public Dictionary<String, KeyValuePair<double, DateTime>> m_last = new Dictionary<String, KeyValuePair<double, DateTime>>();
        }

        /// <summary>
        /// A null or empty regex takes every instance; a bad pattern throws.
        /// </summary>
        public WMIClass(String name, String regex) {
            m_className = name;

            if (!String.IsNullOrEmpty(regex)) {
                m_regex = new Regex(regex);
            }
        }

        /// <summary>
        /// A null field is one that processLine ignored, so nothing is added.
        /// </summary>
        public void addField(String cls, String field, bool isRate, bool isPerf, String perfName, ArrayList vals) {
            if (field == null) {
                return;
            }

            m_fields.Add(new Field {
                m_class = cls, m_property = field, m_isRate = isRate, m_isPerf = isPerf,
                m_perfName = perfName ?? field, m_vals = vals
            });
        }

        /// <summary>
        /// The name with each restricted character replaced by '_', as it becomes part of monitor
        /// names.
        /// </summary>
        public String getPerfClassName() {
            StringBuilder sb = new StringBuilder(m_className);

            foreach (char c in WinOSPerf.restricted) {
                sb.Replace(c, '_');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes &lt;perfClassName&gt;.perf with a perfName|monitor|GAUGE or COUNTER line for each
        /// PERF field. False when there is none, or the file can't be written.
        /// </summary>
        public bool savePerfSpec() {
            if (!m_fields.Exists(f => f.m_isPerf)) {
                return false;
            }

            String perfClass = getPerfClassName();

            try {
                using (StreamWriter sw = new StreamWriter(perfClass + ".perf")) {
                    foreach (Field f in m_fields.Where(f => f.m_isPerf)) {
                        sw.WriteLine(f.m_perfName + "|" + perfClass + "_" + f.m_property + "|" + (f.m_isRate ? "COUNTER" : "GAUGE"));
                    }
                }

                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Queries each WMI class once and sends one batch with a value for each field of each
        /// matching instance. A value list gives the index of the property's text in it; a COUNTER
        /// is sent as the change per second since the previous sample, so not on the first one. A
        /// query error is thrown to the caller.
        /// </summary>
        public void submitNextValues() {
            ArrayList monitors = new ArrayList();
            ArrayList values = new ArrayList();
            ArrayList objects = new ArrayList();
            ArrayList opts = new ArrayList();
            String perfClass = getPerfClassName();

            foreach (String cls in m_fields.Select(f => f.m_class).Distinct()) {
                DateTime now = DateTime.UtcNow;

                foreach (ManagementBaseObject mo in new ManagementObjectSearcher("SELECT * FROM " + cls).Get()) {
                    String instance = (valueOf(mo, "Name") ?? "").ToString();

                    if (m_regex != null && !m_regex.IsMatch(instance)) {
                        continue;
                    }

                    foreach (Field f in m_fields.Where(f => f.m_class == cls)) {
                        Object v = valueOf(mo, f.m_property);
                        if (v == null) {
                            continue;
                        }

                        double value = f.m_vals.Count > 0 ? f.m_vals.IndexOf(v.ToString()) : Convert.ToDouble(v, CultureInfo.InvariantCulture);

                        if (f.m_isRate) {
                            KeyValuePair<double, DateTime> last;
                            bool seen = f.m_last.TryGetValue(instance, out last);
                            f.m_last[instance] = new KeyValuePair<double, DateTime>(value, now);

                            if (!seen) {
                                continue;
                            }

                            value = (value - last.Key) / (now - last.Value).TotalSeconds;
                        }

                        Dictionary<string, string> opt = null;
                        if (f.m_isPerf) {
                            opt = new Dictionary<string, string> { { "perf", f.m_perfName } };
                        }

                        monitors.Add(perfClass + "_" + f.m_property);
                        values.Add(value);
                        objects.Add(instance);
                        opts.Add(opt);
                    }
                }
            }

            if (monitors.Count > 0) {
                BoomMon.sendMonitors(monitors, values, objects, opts);
            }
        }

        /// <summary>
        /// The property's value, or null when the instance has no such property.
        /// </summary>
        private static Object valueOf(ManagementBaseObject mo, String property) {
            try {
                return mo[property];
            } catch (Exception) {
                return null;
            }
        }
    }
}
