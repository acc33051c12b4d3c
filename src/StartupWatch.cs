using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

public sealed class LauncherRelease
{
    public int schema;
    public int version;
    public long bytes;
    public string sha256;
    public string url;
    public string signature;
}
public sealed class LauncherUpdateState
{
    public string oldHash;
    public int oldVersion;
}
/// <summary>
/// Follows the city client's start through the game's log and reports a start that does not
/// reach gameplay.
/// </summary>
public static class CityStartupWatch
{
    /// <summary>
    /// The account, screen and city modules the client loads into the game.
    /// </summary>
    static readonly string[] Required = { "01_NFSU2Account.asi", "00_NFSUnderground2.WidescreenFix.asi", "NFSU2OnFoot.asi" };
    const int DeadlineSeconds = 180;

    public static string[] Missing(IEnumerable<string> modules)
    {
        var loaded = new HashSet<string>(modules.Select(m => Path.GetFileName(m)), StringComparer.OrdinalIgnoreCase);
        return Required.Where(m => !loaded.Contains(m)).ToArray();
    }

    /// <summary>
    /// The process is matched by id and start time, so a reused id does not count as the client.
    /// </summary>
    static Process Find(int pid, DateTime started)
    {
        try {
            Process p = Process.GetProcessById(pid);
            if (!p.HasExited && Math.Abs((p.StartTime.ToUniversalTime() - started).TotalSeconds) < 1) return p;
            p.Dispose();
        } catch (ArgumentException) { } catch (InvalidOperationException) { }
        return null;
    }

    /// <summary>
    /// Polls until gameplay, a timed-out line, the client's exit or the deadline; the log is read
    /// after the exit check so lines written just before an exit still count.
    /// </summary>
    static StartupProgress Follow(int pid, DateTime started, string root, out string ended)
    {
        var clock = Stopwatch.StartNew();
        while (true) {
            Process client = Find(pid, started);
            if (client != null) client.Dispose();
            StartupProgress progress = StartupProgress.Read(root, started);
            ended = progress.Ready ? "ready" : progress.TimedOut ? "timed out" : client == null ? "client exited" : clock.Elapsed.TotalSeconds > DeadlineSeconds ? "deadline" : null;
            if (ended != null) return progress;
            Thread.Sleep(1000);
        }
    }

    public static void Start(Process process, string installed, CityDefinition city, CityCatalog release, SessionInfo session)
    {
        string launch = Guid.NewGuid().ToString("N");
        RemoteDiagnostics.ReportLater(city, session, RemoteDiagnostics.New(release, launch, "launch_started"));
        int pid = process.Id; DateTime started = process.StartTime.ToUniversalTime();
        // A foreground thread keeps the launcher alive after its window closes until the start is
        // settled. It holds only the id and start time, because the caller disposes the Process.
        new Thread(() => {
            try {
                string ended;
                StartupProgress progress = Follow(pid, started, installed, out ended);
                if (progress.Ready) return;
                DiagnosticEvent failure = RemoteDiagnostics.New(release, launch, "startup_timeout");
                failure.phase = progress.Phase;
                failure.elapsed = (int)(DateTime.UtcNow - started).TotalSeconds;
                string[] missing = null;
                using (Process client = Find(pid, started))
                    if (client != null) try { missing = Missing(client.Modules.Cast<ProcessModule>().Select(m => m.ModuleName)); } catch (Exception) { }
                // -1 stays when the modules cannot be read, as after the client exited.
                if (missing != null) { failure.modules = missing.Length; failure.files = missing.Select(m => Describe(installed, m)).ToArray(); }
                RemoteDiagnostics.Report(city, session, failure);
            } catch (Exception) { }
        }) { IsBackground = false }.Start();
    }

    static DiagnosticFile Describe(string installed, string module)
    {
        string path = PackageInstaller.SafePath(installed, "Jogo/scripts/" + module);
        var file = new DiagnosticFile { component = module, state = File.Exists(path) ? "not_loaded" : "missing" };
        try { if (file.state != "missing") file.sha256 = PackageInstaller.Hash(path); } catch (Exception) { file.state = "unreadable"; }
        file.probe = StartupDiagnostic.Probe(path);
        return file;
    }

    /// <summary>
    /// --watch-city PID ROOT OUT: follows a running client with no report; one line to OUT, and 0
    /// only when gameplay was reached.
    /// </summary>
    public static int Run(string[] args)
    {
        int pid; DateTime started;
        if (!int.TryParse(args[1], out pid)) { File.WriteAllText(args[3], "not ready: no client " + args[1]); return 1; }
        try { using (Process client = Process.GetProcessById(pid)) started = client.StartTime.ToUniversalTime(); }
        catch (ArgumentException) { File.WriteAllText(args[3], "not ready: no client " + pid); return 1; }
        // The client exited between the lookup and reading its start time.
        catch (InvalidOperationException) { File.WriteAllText(args[3], "not ready: no client " + pid); return 1; }
        string ended;
        StartupProgress progress = Follow(pid, started, args[2], out ended);
        File.WriteAllText(args[3], progress.Ready ? "ready" : "not ready: phase " + progress.Phase + ", " + ended);
        return progress.Ready ? 0 : 1;
    }
}
