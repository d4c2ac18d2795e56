/*
 * Runs as a Windows service that launches an agent executable from a fixed folder under the common
 * application data directory, passes it config and database paths through environment variables,
 * and relaunches it five seconds after it exits or fails to start. StartAgent and StopAgent are
 * synchronized on the instance and share the agent, restartTimer and stopping fields. Stop and
 * shutdown set stopping first, so neither the Exited handler nor a pending timer relaunches, then
 * kill the agent's process tree. Agent stderr lines go to their own log, while stdout is read and
 * discarded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;

public sealed class FenlaVia : ServiceBase
{
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalvoNo", "PrintAgent");
    private static readonly string AgentExe = Path.Combine(Root, "App", "RalvoNo-Agent.exe");
    private static readonly string ConfigPath = Path.Combine(Root, "Data", "config.json");
    private static readonly string DbPath = Path.Combine(Root, "Data", "print_queue.sqlite3");
    private static readonly string LogsPath = Path.Combine(Root, "Logs");
    private static readonly string ServiceLog = Path.Combine(LogsPath, "service.log");
    private static readonly string AgentErrorLog = Path.Combine(LogsPath, "agent-error.log");

    private Process agent;
    private Timer restartTimer;
    /// <summary>
    /// Cleared only in OnStart and set by StopAgent; every restart path checks it so a stopped
    /// service does not bring the agent back.
    /// </summary>
    private bool stopping;

    public FenlaVia()
    {
        ServiceName = "RALVONOPrintAgent";
        CanStop = true;
        CanShutdown = true;
        CanPauseAndContinue = false;
        AutoLog = true;
    }

    /// <summary>
    /// Creates the log folder on each call, and any I/O exception is swallowed so a logging failure
    /// never reaches the caller.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(LogsPath);
            File.AppendAllText(ServiceLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
        catch { }
    }

    private static void AgentError(string message)
    {
        try
        {
            // Blank or whitespace-only stderr lines are dropped rather than written.
            if (String.IsNullOrWhiteSpace(message)) return;
            Directory.CreateDirectory(LogsPath);
            File.AppendAllText(AgentErrorLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
        catch { }
    }

    protected override void OnStart(string[] args)
    {
        stopping = false;
        Log("Servicio iniciado.");
        // The launch runs on a pool thread so OnStart returns without waiting for the agent
        // process.
        ThreadPool.QueueUserWorkItem(delegate { StartAgent(); });
    }

    // Synchronized with StopAgent, so a stop waits for a start in progress and then ends its agent.
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void StartAgent()
    {
        if (stopping) return;

        try
        {
            // A running agent is left alone; if an earlier Start threw, HasExited throws here too,
            // the catch ignores it, and a fresh launch follows.
            if (agent != null && !agent.HasExited) return;
        }
        catch { }

        try
        {
            if (!File.Exists(AgentExe))
            {
                Log("ERROR: agente no encontrado: " + AgentExe);
                RestartLater();
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            Directory.CreateDirectory(LogsPath);

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = AgentExe;
            info.WorkingDirectory = Path.GetDirectoryName(AgentExe);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            // Both streams are redirected and read asynchronously below; left undrained, a full
            // pipe buffer could stall the agent.
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["RALVONO_AGENT_CONFIG"] = ConfigPath;
            info.EnvironmentVariables["RALVONO_AGENT_DB"] = DbPath;

            try { if (agent != null) agent.Dispose(); } catch { }
            agent = new Process();
            agent.StartInfo = info;
            // Without this the Exited handler, which drives the restart loop, would not fire.
            agent.EnableRaisingEvents = true;
            agent.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { };
            agent.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) AgentError(e.Data); };
            agent.Exited += delegate
            {
                Log("Agente finalizado.");
                // An exit caused by StopAgent does not schedule a restart.
                if (!stopping) RestartLater();
            };

            if (agent.Start())
            {
                agent.BeginOutputReadLine();
                agent.BeginErrorReadLine();
                Log("Agente iniciado PID " + agent.Id);
            }
            else
            {
                Log("ERROR: Process.Start devolvio false.");
                RestartLater();
            }
        }
        catch (Exception ex)
        {
            Log("ERROR iniciando agente: " + ex.ToString());
            RestartLater();
        }
    }

    private void RestartLater()
    {
        if (stopping) return;
        try { if (restartTimer != null) restartTimer.Dispose(); } catch { }
        // Due time 5000 ms with period Infinite makes a one-shot retry; disposing the previous
        // timer first leaves only the newest retry pending.
        restartTimer = new Timer(delegate { if (!stopping) StartAgent(); }, null, 5000, Timeout.Infinite);
    }

    private static void KillProcessTree(int pid)
    {
        try
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "taskkill.exe");
            // /T also ends the agent's child processes and /F forces termination; the wait below
            // is capped at five seconds.
            info.Arguments = "/PID " + pid + " /T /F";
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process proc = Process.Start(info))
            {
                if (proc != null) proc.WaitForExit(5000);
            }
        }
        catch { }
    }

    protected override void OnStop()
    {
        StopAgent("Servicio detenido.");
    }

    protected override void OnShutdown()
    {
        StopAgent("Windows apagando.");
        base.OnShutdown();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    private void StopAgent(string reason)
    {
        // Set first so a timer callback or Exited handler running after this sees the stop and
        // does nothing.
        stopping = true;
        Log(reason);
        try { if (restartTimer != null) { restartTimer.Dispose(); restartTimer = null; } } catch { }
        try
        {
            if (agent != null && !agent.HasExited)
            {
                KillProcessTree(agent.Id);
                try { agent.WaitForExit(5000); } catch { }
            }
        }
        catch { }
        try { if (agent != null) agent.Dispose(); } catch { }
        agent = null;
    }

    public static void Main()
    {
        // Blocks while dispatching control requests to this instance until the service stops.
        ServiceBase.Run(new FenlaVia());
    }
}
