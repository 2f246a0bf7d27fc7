// Stand-in for WMI (System.Management), a Windows host service that Mono does not implement: only
// the members that the programs call. Event queries are served from Mono's
// System.Diagnostics.EventLog (the store named by MONO_EVENTLOG_TYPE), as WMI's event log
// provider serves Win32_NTLogEvent creation events. The instances of a class (SELECT * FROM Class)
// are read afresh on every Get() from <folder>/<Class>.txt, the folder named by the environment
// variable WMI_DATA, else wmi in the working directory: the first line holds the property names
// separated by |, each further line one instance's values. A missing file throws, as WMI does
// for an unknown class.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ImpersonationLevel { Impersonate }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ConnectionOptions Options { get; set; }

        public ManagementScope(string path, ConnectionOptions options)
        {
            Options = options;
        }

        /// <summary>
        /// The local event log store needs no connection.
        /// </summary>
        public void Connect()
        {
        }
    }

    public class EventQuery
    {
        public string QueryString { get; set; }

        public EventQuery(string query)
        {
            QueryString = query;
        }
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }

    /// <summary>
    /// A WMI object; property names are looked up case-insensitively, as WMI does.
    /// </summary>
    public class ManagementBaseObject
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }

        internal void set(string name, object value)
        {
            Properties[name] = new PropertyData { Value = value };
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectSearcher
    {
        private string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public List<ManagementObject> Get()
        {
            string cls = Regex.Match(query, "\\bFROM\\s+(\\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            string[] lines = File.ReadAllLines(Path.Combine(Environment.GetEnvironmentVariable("WMI_DATA") ?? "wmi", cls + ".txt"));
            string[] names = lines[0].Split('|');
            List<ManagementObject> instances = new List<ManagementObject>();

            foreach (string line in lines.Skip(1).Where(l => l.Length > 0))
            {
                ManagementObject instance = new ManagementObject();
                string[] values = line.Split('|');
                for (int i = 0; i < names.Length && i < values.Length; i++)
                    instance.set(names[i], values[i]);
                instances.Add(instance);
            }
            return instances;
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; internal set; }
    }

    public class StoppedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public delegate void StoppedEventHandler(object sender, StoppedEventArgs e);

    /// <summary>
    /// Raises EventArrived for every entry written to the logs of the store, but those that the
    /// query excludes with AND NOT TargetInstance.LogFile="...".
    /// </summary>
    public class ManagementEventWatcher : Component
    {
        public ManagementScope Scope { get; set; }
        public event EventArrivedEventHandler EventArrived;
        public event StoppedEventHandler Stopped;
        private EventQuery query;
        private List<EventLog> logs = new List<EventLog>();

        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            Scope = scope;
            this.query = query;
        }

        public void Start()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Application" };
            foreach (EventLog log in EventLog.GetEventLogs())
            {
                names.Add(log.Log);
                log.Dispose();
            }

            foreach (Match m in Regex.Matches(query.QueryString, "AND NOT TargetInstance\\.LogFile=\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase))
            {
                names.Remove(Regex.Replace(m.Groups[1].Value, "\\\\(.)", "$1"));
            }

            foreach (string name in names)
            {
                EventLog log = new EventLog(name);
                log.EntryWritten += (sender, e) => OnEntryWritten(name, e.Entry);
                log.EnableRaisingEvents = true;
                logs.Add(log);
            }
        }

        public void Stop()
        {
            foreach (EventLog log in logs)
            {
                log.EnableRaisingEvents = false;
                log.Dispose();
            }
            logs.Clear();

            if (Stopped != null)
                Stopped(this, new StoppedEventArgs());
        }

        private void OnEntryWritten(string logName, EventLogEntry entry)
        {
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(entry.TimeGenerated);
            ManagementBaseObject target = new ManagementBaseObject();
            target.set("Message", entry.Message);
            target.set("InsertionStrings", entry.ReplacementStrings);
            target.set("SourceName", entry.Source);
            target.set("EventType", eventType(entry.EntryType));
            target.set("EventCode", (ushort)entry.InstanceId);
            target.set("Logfile", logName);
            target.set("RecordNumber", (uint)entry.Index);
            target.set("CategoryString", entry.Category);
            // DMTF datetime: local time, then the offset from UTC in minutes.
            target.set("TimeGenerated", entry.TimeGenerated.ToString("yyyyMMddHHmmss.ffffff")
                + (offset < TimeSpan.Zero ? "-" : "+") + Math.Abs((int)offset.TotalMinutes).ToString("000"));

            ManagementBaseObject creation = new ManagementBaseObject();
            creation.set("TargetInstance", target);
            if (EventArrived != null)
                EventArrived(this, new EventArrivedEventArgs { NewEvent = creation });
        }

        /// <summary>
        /// Win32_NTLogEvent numbering: 1 Error, 2 Warning, 3 Information, 4 Security Audit Success,
        /// 5 Security Audit Failure.
        /// </summary>
        private static byte eventType(EventLogEntryType type)
        {
            switch (type)
            {
                case EventLogEntryType.Error: return 1;
                case EventLogEntryType.Warning: return 2;
                case EventLogEntryType.SuccessAudit: return 4;
                case EventLogEntryType.FailureAudit: return 5;
                default: return 3;
            }
        }
    }
}
