/*
 * Drives the FenlaVia service through reflection: it invokes its non-public OnStart, OnStop and
 * OnShutdown, reads its static path fields, then checks the logs it writes and the agent processes
 * it starts. Each test begins with the logs directory deleted, a fresh copy of the stub agent, and
 * the stubs directory at the front of PATH. Dispose stops the service after each test. Agent PIDs
 * are parsed from service.log, and WaitFor polls conditions every 100 ms until a timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// One class, so the tests run one after another on the service's fixed paths.
public sealed class FenlaViaTests : IDisposable
{
    private static readonly string AgentExe = Field("AgentExe");
    private static readonly string LogsPath = Field("LogsPath");
    /// <summary>
    /// Four levels up from the test binary's base directory, so this path depends on the build
    /// output layout.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

    private readonly FenlaVia service = new FenlaVia();

    public FenlaViaTests()
    {
        if (Directory.Exists(LogsPath)) Directory.Delete(LogsPath, true);
        CopyAgent();
        string path = Environment.GetEnvironmentVariable("PATH");
        // The process environment persists between tests, so the check prepends Stubs only once
        // instead of growing PATH with every test.
        if (!path.StartsWith(Stubs + ":")) Environment.SetEnvironmentVariable("PATH", Stubs + ":" + path);
    }

    public void Dispose()
    {
        Call("OnStop");
    }

    private static string Field(string name)
    {
        // If no non-public static field has this name, GetField returns null and GetValue throws
        // NullReferenceException.
        return (string)typeof(FenlaVia).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    private static void CopyAgent()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AgentExe));
        File.Copy(Path.Combine(Stubs, "RalvoNo-Agent.exe"), AgentExe, true);
    }

    private void Call(string method, params object[] args)
    {
        // Exceptions thrown by the invoked method surface wrapped in TargetInvocationException.
        typeof(FenlaVia).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
    }

    // Read by another process: under Mono, this process holding a log open makes the service's next write to it fail.
    private static string Read(string name)
    {
        string file = Path.Combine(LogsPath, name);
        // A log that does not exist yet reads as empty, so polling conditions simply stay false
        // until it appears.
        if (!File.Exists(file)) return "";
        ProcessStartInfo info = new ProcessStartInfo("cat", file) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process cat = Process.Start(info))
        {
            return cat.StandardOutput.ReadToEnd();
        }
    }

    private static bool WaitFor(Func<bool> condition, int seconds)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            // The condition is always checked at least once, and false is returned only after the
            // time limit has passed.
            if (watch.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    private static int[] AgentPids()
    {
        // Every start line counts, so after a restart the array holds both PIDs in log order.
        return Regex.Matches(Read("service.log"), @"Agente iniciado PID (\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
    }

    // Waits until the log names the given number of started agents and returns the last PID.
    private static int WaitForAgent(int count, int seconds)
    {
        // On timeout, the assertion message is the whole service log.
        Assert.True(WaitFor(() => AgentPids().Length >= count, seconds), Read("service.log"));
        return AgentPids().Last();
    }

    private static bool Running(int pid)
    {
        // GetProcessById throws ArgumentException when no process has that PID.
        try { return !Process.GetProcessById(pid).HasExited; }
        catch (ArgumentException) { return false; }
    }

    private int Start()
    {
        // The empty string array is wrapped in object[] so Invoke passes it as OnStart's single
        // argument instead of spreading it as the argument list.
        Call("OnStart", new object[] { new string[0] });
        return WaitForAgent(1, 5);
    }

    [Fact]
    public void StartLaunchesAgentWithItsPaths()
    {
        int pid = Start();
        Assert.Contains("Servicio iniciado.", Read("service.log"));
        Assert.True(Running(pid));
        // Waits up to 5 s for the agent's error log to contain both the config path and the DB
        // path.
        Assert.True(WaitFor(() => Read("agent-error.log").Contains(Field("ConfigPath")) && Read("agent-error.log").Contains(Field("DbPath")), 5), Read("agent-error.log"));
    }

    [Fact]
    public void MissingAgentIsRetriedUntilItIsBack()
    {
        File.Delete(AgentExe);
        Call("OnStart", new object[] { new string[0] });
        Assert.True(WaitFor(() => Read("service.log").Contains("ERROR: agente no encontrado: " + AgentExe), 5), Read("service.log"));
        CopyAgent();
        Assert.True(Running(WaitForAgent(1, 8)));
    }

    [Fact]
    public void ExitedAgentIsStartedAgainAfterFiveSeconds()
    {
        int first = Start();
        Stopwatch watch = Stopwatch.StartNew();
        Process.GetProcessById(first).Kill();
        int second = WaitForAgent(2, 10);
        // The 4.5 to 8 s window brackets the five-second restart delay, with slack for polling and
        // process startup.
        Assert.InRange(watch.Elapsed.TotalSeconds, 4.5, 8);
        Assert.Contains("Agente finalizado.", Read("service.log"));
        Assert.NotEqual(first, second);
        Assert.True(Running(second));
    }

    [Fact]
    public void StopEndsAgentAndStartsNoOther()
    {
        int pid = Start();
        Call("OnStop");
        Assert.Contains("Servicio detenido.", Read("service.log"));
        Assert.False(Running(pid));
        // Sleeps past the five-second restart delay, so a restart after stop would show up as a
        // second PID.
        Thread.Sleep(6000);
        Assert.Single(AgentPids());
    }

    [Fact]
    public void ShutdownEndsAgent()
    {
        int pid = Start();
        Call("OnShutdown");
        Assert.Contains("Windows apagando.", Read("service.log"));
        Assert.False(Running(pid));
    }
}
