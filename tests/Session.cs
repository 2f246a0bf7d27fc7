using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The programs find each other by process name and share one event log store per test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test's world: a working folder, a fresh event log store, and a TcpListener on a free
/// loopback port as the agent. Programs are started with mono, as a user starts them.
/// </summary>
public sealed class Session : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "winosmpi-" + Guid.NewGuid().ToString("N"));
    public readonly string Work;
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
    private readonly TcpListener agent = new TcpListener(IPAddress.Loopback, 0);
    private readonly List<string> messages = new List<string>();
    private readonly List<Process> started = new List<Process>();

    public Session()
    {
        Work = Directory.CreateDirectory(Path.Combine(Dir, "run")).FullName;
        agent.Start();
        Env["BOOM_AGENT_PORT"] = "" + AgentPort;
        Env["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Dir, "store");
        Env["MONO_IOMAP"] = "all";
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public int AgentPort { get { return ((IPEndPoint)agent.LocalEndpoint).Port; } }

    /// <summary>
    /// Each connection's text, read until the sender stops, with the separator shown as "|".
    /// </summary>
    public string[] Messages { get { lock (messages) return messages.ToArray(); } }

    private void Serve()
    {
        try
        {
            while (true)
            {
                using (TcpClient client = agent.AcceptTcpClient())
                {
                    client.ReceiveTimeout = 100;
                    MemoryStream text = new MemoryStream();
                    try { client.GetStream().CopyTo(text); } catch (IOException) { }
                    string message = Encoding.UTF8.GetString(text.ToArray()).Replace("\u001d\u001e\u001f", "|");
                    lock (messages) messages.Add(message);
                }
            }
        }
        catch (Exception) { }
    }

    public string WaitFor(Func<string, bool> match, int seconds = 20)
    {
        for (Stopwatch sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < seconds; Thread.Sleep(100))
        {
            string found = Messages.FirstOrDefault(match);
            if (found != null) return found;
        }
        throw new Xunit.Sdk.XunitException("no such message; the agent got:\n" + string.Join("\n", Messages));
    }

    public Process Start(string exe, string args)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args)
        {
            WorkingDirectory = Work,
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        foreach (KeyValuePair<string, string> e in Env)
            info.EnvironmentVariables[e.Key] = e.Value;
        if (!Env.ContainsKey("BOOM_AGENT_PORT"))
            info.EnvironmentVariables.Remove("BOOM_AGENT_PORT");
        Process process = Process.Start(info);
        started.Add(process);
        return process;
    }

    /// <summary>
    /// Runs a program to its end and returns what it printed.
    /// </summary>
    public string Run(string exe, string args, int seconds = 20)
    {
        Process process = Start(exe, args);
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(seconds * 1000), exe + " " + args + " did not end");
        return output;
    }

    public void WriteEntry(string source, string message, EventLogEntryType type)
    {
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", Env["MONO_EVENTLOG_TYPE"]);
        EventLog.WriteEntry(source, message, type);
    }

    public void Dispose()
    {
        foreach (Process process in started.Where(p => !p.HasExited))
        {
            process.Kill();
            process.WaitForExit();
        }
        agent.Stop();
        Directory.Delete(Dir, true);
    }
}
