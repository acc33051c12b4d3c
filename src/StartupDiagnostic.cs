using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Windows.Forms;

public static class StartupDiagnostic
{
    /// <summary>
    /// Reads the game's shared network snapshot: 1 live, 2 menu transition, -1 not observed
    /// (another session, a snapshot being written), 0 network fault (stale heartbeat, explicit
    /// disconnect, no bridge).
    /// </summary>
    public static int NetworkState(string bridge, uint session)
    {
        try {
            using (var map = MemoryMappedFile.OpenExisting("Local\\ValreTorRP.World." + bridge, MemoryMappedFileRights.Read))
            using (var view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read)) {
                byte[] magic = new byte[8]; view.ReadArray(0, magic, 0, 8);
                if (Encoding.ASCII.GetString(magic) != "TCNW145A" || view.ReadUInt32(20) != session) return -1;
                // The game makes the sequence odd while it writes; an odd or moved sequence means
                // the values below may be torn.
                uint sequence = view.ReadUInt32(8192);
                uint heartbeat = view.ReadUInt32(8204), connected = view.ReadUInt32(8208), world = view.ReadUInt32(36);
                if ((sequence & 1) != 0 || view.ReadUInt32(8192) != sequence) return -1;
                // TickCount wraps, so the age is taken in unsigned arithmetic.
                if (unchecked((uint)Environment.TickCount - heartbeat) > 5000 || connected == 0) return 0;
                return world == 1 ? 1 : 2;
            }
        } catch (FileNotFoundException) { return 0; }
    }

    /// <summary>
    /// The exit code of this launcher started again with --component-probe on file, so a file
    /// that blocks or hangs stalls only the child. -1 when the probe itself did not finish.
    /// </summary>
    public static int Probe(string file)
    {
        var start = new ProcessStartInfo(Application.ExecutablePath, "--component-probe \"" + file + "\"") { UseShellExecute = false, CreateNoWindow = true };
        using (Process probe = Process.Start(start)) {
            if (probe.WaitForExit(20000)) return probe.ExitCode;
            try { probe.Kill(); } catch (Exception) { }
            return -1;
        }
    }

    /// <summary>
    /// --component-probe FILE: 0 when FILE reads in full, 2 when it is missing, else the Windows
    /// error code its exception carries (access denied, in use, blocked as a threat).
    /// --self-test: checks the probe and the bridge reading, with a report beside the exe.
    /// </summary>
    public static int Run(string[] args)
    {
        if (args[0] == "--component-probe") {
            try {
                using (var input = new FileStream(args[1], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    byte[] buffer = new byte[65536];
                    while (input.Read(buffer, 0, buffer.Length) > 0) { }
                }
                return 0;
            } catch (FileNotFoundException) { return 2; }
            catch (DirectoryNotFoundException) { return 2; }
            catch (Exception ex) { return (ex.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) ? ex.HResult & 0xFFFF : 1; }
        }
        var lines = new List<string>();
        Action<string, Func<bool>> check = (name, test) => {
            try { lines.Add((test() ? "PASS " : "FAIL ") + name); } catch (Exception ex) { lines.Add("FAIL " + name + ": " + ex.Message); }
        };
        check("Component probe reads the launcher", () => Probe(Application.ExecutablePath) == 0);
        check("Component probe reports a missing file", () => Probe(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".asi")) == 2);
        // A folder cannot be opened as a file: access denied, 5.
        check("Component probe reports access denied", () => Probe(Path.GetDirectoryName(Application.ExecutablePath)) == 5);
        check("Missing network bridge reads as a fault", () => NetworkState(Guid.NewGuid().ToString("N"), 1) == 0);
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "component-selftest.txt"), lines.ToArray());
        return lines.Exists(x => x.StartsWith("FAIL")) ? 1 : 0;
    }
}
