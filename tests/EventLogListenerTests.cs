/*
 * Runs EventLogListener.exe under mono against a Session's event log store and agent, then checks
 * what the agent receives: the version, forwarding of chosen severities, log exclusion with the
 * watchdog alarm, -check on a running instance, and the alarm for an option given without a value.
 * Each message is matched as the agent's whole connection text, with the separator shown as |.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class EventLogListenerTests
{
    const string Exe = "EventLogListener.exe";

    [Fact]
    public void PrintsVersion()
    {
        using (Session s = new Session())
        {
            // -VER, in upper case and shortened, gets the same answer as -version.
            Assert.Equal("Version: v2.70.501\n", s.Run(Exe, "-version"));
            Assert.Equal("Version: v2.70.501\n", s.Run(Exe, "-VER"));
        }
    }

    [Fact]
    public void ForwardsTheKeptSeveritiesUntilStopped()
    {
        using (Session s = new Session())
        {
            Process listener = s.Start(Exe, "Policy -s error,warning,failureaudit");
            // The test waits for NPolicy=0, the listener's report that it runs, before it writes
            // any entry.
            s.WaitFor(m => m == "NPolicy=0");

            s.WriteEntry("Disk", "w1", EventLogEntryType.Warning);
            s.WriteEntry("Disk", "e1", EventLogEntryType.Error);
            s.WriteEntry("Disk", "f1", EventLogEntryType.FailureAudit);
            s.WriteEntry("Disk", "i1", EventLogEntryType.Information);
            s.WriteEntry("Disk", "s1", EventLogEntryType.SuccessAudit);

            // Disk is a new source, so its entries go to the Application log. A warning maps to
            // s=minor and type=2, an error to critical and a failure audit to major, and code is 0
            // since WriteEntry is given no event ID.
            string warning = s.WaitFor(m => m.Contains("|t=w1|"));
            Assert.StartsWith("Eg=Application|a=NTLog|o=Disk|s=minor|t=w1|source=Disk|time=", warning);
            Assert.Contains("|code=0|", warning);
            Assert.EndsWith("|type=2|POLICY_NAME=Policy|\n", warning);
            Assert.Contains("|s=critical|t=e1|", s.WaitFor(m => m.Contains("|t=e1|")));
            Assert.Contains("|s=major|t=f1|", s.WaitFor(m => m.Contains("|t=f1|")));

            s.Run(Exe, "-stop");
            s.WaitFor(m => m == "NPolicy=1");
            Assert.True(listener.WaitForExit(10000));
            // This is checked after the listener has exited, so information and success audit
            // entries, which -s leaves out, can no longer arrive.
            Assert.DoesNotContain(s.Messages, m => m.Contains("|t=i1|") || m.Contains("|t=s1|"));
        }
    }

    [Fact]
    public void ExcludedLogIsDroppedAndTheWatchdogStopsTheListener()
    {
        using (Session s = new Session())
        {
            Process listener = s.Start(Exe, "Policy -x Application");
            s.WaitFor(m => m == "NPolicy=0");
            // Application is excluded, so this error never reaches the listener. With no events,
            // the watchdog raises the alarm, and the listener then reports NPolicy=1 and ends.
            s.WriteEntry("Disk", "hidden", EventLogEntryType.Error);

            string alarm = s.WaitFor(m => m.Contains("has no messages from WMI provider"), 45);
            Assert.StartsWith("Eg=Application|a=NTLog|o=EventLogListener|s=critical|", alarm);
            Assert.EndsWith("|POLICY_NAME=Policy|\n", alarm);
            s.WaitFor(m => m == "NPolicy=1");
            Assert.True(listener.WaitForExit(10000));
            Assert.DoesNotContain(s.Messages, m => m.Contains("|t=hidden|"));
        }
    }

    [Fact]
    public void CheckReportsTheRunningInstanceAndExits()
    {
        using (Session s = new Session())
        {
            Process listener = s.Start(Exe, "Policy");
            s.WaitFor(m => m == "NPolicy=0");

            s.Run(Exe, "Policy -check", 10);
            // The -check run reports the running instance with a second NPolicy=0 and ends,
            // leaving the first listener up.
            Assert.Equal(2, s.Messages.Count(m => m == "NPolicy=0"));
            Assert.False(listener.HasExited);
        }
    }

    [Fact]
    public void OptionWithoutValueIsReported()
    {
        using (Session s = new Session())
        {
            Assert.Equal("Invalid option -x <ExcludedLogFileName1,...>", s.Start(Exe, "Policy -x").StandardOutput.ReadLine());
            s.WaitFor(m => m == "Eg=MONITOR|a=EventLogListener|o=Policy|s=warning|t=Invalid option -x <ExcludedLogFileName1,...>|\n");

            // Without BOOM_AGENT_PORT the port comes from ..\conf\agent.conf.
            Directory.CreateDirectory(Path.Combine(s.Dir, "conf"));
            // The working folder is Dir/run, so ..\conf resolves to Dir/conf, and MONO_IOMAP=all
            // lets Mono follow the backslashed path.
            File.WriteAllText(Path.Combine(s.Dir, "conf", "agent.conf"), "# agent\nAGENT_PORT=" + s.AgentPort + "\n");
            s.Env.Remove("BOOM_AGENT_PORT");
            Assert.Equal("Invalid option -s <severities>", s.Start(Exe, "Policy -s").StandardOutput.ReadLine());
            s.WaitFor(m => m == "Eg=MONITOR|a=EventLogListener|o=Policy|s=warning|t=Invalid option -s <severities>|\n");
        }
    }
}
