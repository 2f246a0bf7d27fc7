using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

public class WinOSPerfTests
{
    const string Exe = "WinOSPerf.exe";

    [Fact]
    public void PrintsVersionUsageAndMissingFile()
    {
        using (Session s = new Session())
        {
            Assert.Equal("Version: v4.0\n", s.Run(Exe, "-version"));
            Assert.StartsWith("Usage:\nWinOSPerf.exe -help ", s.Run(Exe, "-help"));
            Assert.StartsWith("Usage:\nWinOSPerf.exe -help ", s.Run(Exe, ""));
            // A props file that does not exist is reported by name.
            Assert.Equal("FileNotFound: none.props\n", s.Run(Exe, "none.props"));
        }
    }

    [Fact]
    public void CollectorSendsRegisteredValuesUntilStopped()
    {
        using (Session s = new Session())
        {
            string data = Path.Combine(Directory.CreateDirectory(Path.Combine(s.Work, "wmi")).FullName, "Win32_Test.txt");
            File.WriteAllText(data, "Name|PercentProcessorTime|Reads|State\n_Total|10|100|Running\ncpu0|20|50|Stopped\n");
            // ^_T keeps only _Total, and lines with the same name add fields to one class.
            // Win32_Nope has no data file, so its query throws, and the pattern ( does not
            // compile.
            File.WriteAllText(Path.Combine(s.Work, "test.props"),
                "# name=regex|class|property|type|perf\n" +
                "My Cpu=^_T|Win32_Test|PercentProcessorTime|GAUGE|PERF=PctCpu\n" +
                "My Cpu|Win32_Test|Reads|COUNTER|PERF\n" +
                "My Cpu|Win32_Test|State|GAUGE=\"Stopped\",\"Running\"\n" +
                "Missing|Win32_Nope|X|GAUGE\n" +
                "Bad=(|Win32_Test|X|GAUGE\n");

            Process collector = s.Start(Exe, "test.props 1 Trig");
            Assert.Equal("Trig=0", collector.StandardOutput.ReadLine());
            // A second start with the same file and trigger also prints Trig=0, but it then ends.
            Assert.Equal("Trig=0\n", s.Run(Exe, "test.props 1 Trig"));
            s.WaitFor(m => m == "PMy_Cpu");
            s.WaitFor(m => m == "NTrig=0");

            // The first batch has no Reads, because a COUNTER needs a previous sample. State is
            // the index of Running in its value list, 1, and only PERF fields carry perf.
            Assert.Equal("NMy_Cpu_PercentProcessorTime=10|o=_Total|perf=PctCpu\nMy_Cpu_State=1|o=_Total\n", s.WaitFor(m => m.StartsWith("NMy_Cpu_")));
            File.WriteAllText(data, "Name|PercentProcessorTime|Reads|State\n_Total|15|400|Stopped\ncpu0|20|50|Stopped\n");
            string second = s.WaitFor(m => m.Contains("My_Cpu_Reads="));
            Assert.StartsWith("NMy_Cpu_PercentProcessorTime=15|o=_Total|perf=PctCpu\n", second);
            // Reads is a PERF field given no name, so it is sent with perf=Reads. State is now
            // Stopped, which is index 0.
            Assert.EndsWith("|o=_Total|perf=Reads\nMy_Cpu_State=0|o=_Total\n", second);
            // 300 more reads over the time between the two samples, which is more than 1 s.
            double rate = double.Parse(Regex.Match(second, "My_Cpu_Reads=([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.InRange(rate, 60, 299.9);

            s.WaitFor(m => m.StartsWith("NTrig_My_Cpu="));
            s.WaitFor(m => m.StartsWith("Eg=MONITOR|a=WMIMonitor|o=test.props|s=warning|t=Error getting perf values for class: Missing\n"));
            s.WaitFor(m => m.StartsWith("Eg=MONITOR|a=Trig|o=test.props|s=warning|t=Error processing line: Bad=(|"));
            // cpu0 fails the class regex, so no message names it.
            Assert.DoesNotContain(s.Messages, m => m.Contains("o=cpu0"));
            // Only PERF fields go into the spec, each under its perf name, and the rate field
            // keeps COUNTER.
            Assert.Equal("PctCpu|My_Cpu_PercentProcessorTime|GAUGE\nReads|My_Cpu_Reads|COUNTER\n", File.ReadAllText(Path.Combine(s.Work, "My_Cpu.perf")));

            Assert.Equal("rwinOSMPI_WinOSTrigger=0\n", s.Run(Exe, "test.props -status"));
            s.Run(Exe, "test.props -stop");
            Assert.True(collector.WaitForExit(5000));
            // -status prints a line while the collector runs and prints nothing once it has
            // stopped.
            Assert.Equal("", s.Run(Exe, "test.props -status"));
        }
    }

    [Fact]
    public void StopAllKillsEveryCollector()
    {
        using (Session s = new Session())
        {
            File.WriteAllText(Path.Combine(s.Work, "a.props"), "");
            File.WriteAllText(Path.Combine(s.Work, "b.props"), "");
            // b's queue file holds the PID of a program that is not a collector: b starts anyway.
            File.WriteAllText(Path.Combine(s.Work, "b.props.mq"), Process.GetCurrentProcess().Id + "\n");
            // a.props is given by its full path and b.props relative to the working folder.
            Process a = s.Start(Exe, Path.Combine(s.Work, "a.props") + " 60 A");
            Process b = s.Start(Exe, "b.props 60 B");
            Assert.Equal("A=0", a.StandardOutput.ReadLine());
            Assert.Equal("B=0", b.StandardOutput.ReadLine());
            // b has overwritten the queue file with its own PID.
            Assert.Equal(b.Id, int.Parse(File.ReadAllText(Path.Combine(s.Work, "b.props.mq"))));

            s.Run(Exe, "-stopAll");
            Assert.True(a.WaitForExit(5000));
            Assert.True(b.WaitForExit(5000));
        }
    }

    [Fact]
    public void PrintClassesListsMonoCounters()
    {
        using (Session s = new Session())
        {
            Assert.Contains("\nProcessor|% Processor Time|GAUGE\n", s.Run(Exe, "-printClasses", 60));
            // -s adds a PERF= name to each line, here PctProcessorTime for % Processor Time.
            Assert.Contains("\nProcessor|% Processor Time|GAUGE|PERF=PctProcessorTime\n", s.Run(Exe, "-printClasses -s", 60));
        }
    }
}
