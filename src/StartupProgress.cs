/*
 * Reads the game's log, or only its last 64 KiB, and works out how far the automatic join got from
 * lines starting with "AUTOJOIN: ". Phase only rises through 2 to 4 as matching lines appear, and
 * it jumps to 5 with Ready on the gameplay-ready line. TimedOut marks either stop line.
 */
using System;
using System.IO;
using System.Windows.Forms;

public sealed class StartupProgress
{
    /// <summary>
    /// Phase 1 means no progress line was seen, which is also what Read returns on any failure.
    /// </summary>
    public int Phase = 1;
    public bool Ready;
    public bool TimedOut;
    public static StartupProgress Parse(string text)
    {
        var p = new StartupProgress();
        // Split on '\n' only, so a trailing '\r' stays, but StartsWith still matches.
        foreach (string l in text.Split(new[] { '\n' }))
        {
            if (!l.StartsWith("AUTOJOIN: ", StringComparison.Ordinal)) continue;
            if (l.StartsWith("AUTOJOIN: requested explicit RPTESTE profile loading.")) p.Phase = Math.Max(p.Phase, 2);
            if (l.StartsWith("AUTOJOIN: successful profile load applied and acknowledged.")) p.Phase = Math.Max(p.Phase, 3);
            if (l.StartsWith("AUTOJOIN: requesting saved career car loading.")) p.Phase = Math.Max(p.Phase, 4);
            if (l.StartsWith("AUTOJOIN: gameplay ready car=")) { p.Phase = 5; p.Ready = true; }
            if (l.StartsWith("AUTOJOIN: timed out; menus restored.") ||
                l.StartsWith("AUTOJOIN: starter car missing; stopped.")) p.TimedOut = true;
        }
        return p;
    }
    public static StartupProgress Read(string root, DateTime since)
    {
        try {
            string path = PackageInstaller.SafePath(root, @"Jogo/scripts/NFSU2OnFoot.log");
            // A log last written before since belongs to an earlier run and is ignored.
            if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) < since) return new StartupProgress();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                bool tail = stream.Length > 65536;
                if (tail) stream.Position = stream.Length - 65536;
                using (var reader = new StreamReader(stream)) {
                    // After seeking into the middle of the file, the first line may be partial, so
                    // it is skipped.
                    if (tail) reader.ReadLine();
                    return Parse(reader.ReadToEnd());
                }
            }
        } catch (IOException) { return new StartupProgress(); }
        catch (UnauthorizedAccessException) { return new StartupProgress(); }
    }
}
