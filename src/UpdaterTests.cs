/*
 * Runs the updater self-tests and writes one PASS or FAIL line per check to the report file. The
 * checks first read the launcher-update.json file beside the executable, parse it, and test how
 * SelfUpdate validates it: version comparison, signature tampering, URL variants and size limits.
 * They also check the running executable against that manifest. In a temporary directory they then
 * test a modified executable copy, the bounds of PackageInstaller.CopyStream, cancellation and a
 * traversal path. The method returns 1 if any check failed, otherwise 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public static class UpdaterTests
{
    public static int Run(string report)
    {
        List<string> lines = new List<string>();
        // A check passes if its action returns and fails with the exception message if it throws.
        // The exception is caught here, so later checks still run.
        Action<string, Action> check = delegate(string name, Action action)
        {
            try
            {
                action();
                lines.Add("PASS " + name);
            }
            catch (Exception ex)
            {
                lines.Add("FAIL " + name + ": " + ex.Message);
            }
        };
        // Inverts an action: completing without an exception counts as failure. Any thrown
        // exception, whatever its type, counts as a rejection.
        Action<Action> reject = delegate(Action action)
        {
            bool accepted = true;
            try { action(); } catch { accepted = false; }
            if (accepted) throw new Exception("Invalid input accepted");
        };
        // Exercise the actual shipped parser against the actual canonical bytes.
        string raw = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-update.json"));
        // Parses the same text again on each call, so one check's changes to its copy never reach
        // another check.
        Func<LauncherRelease> fixture = delegate { return PackageInstaller.Json.Deserialize<LauncherRelease>(raw); };
        check("Signed production manifest accepted", delegate { SelfUpdate.Validate(fixture()); });
        // If the manifest says version N, a running version of N must not update, N-1 must update,
        // and N+1 must not.
        check("Current version does not update", delegate { if (SelfUpdate.IsNew(fixture(), fixture().version)) throw new Exception("Current updates itself"); });
        check("New release selected", delegate { if (!SelfUpdate.IsNew(fixture(), fixture().version - 1)) throw new Exception("New ignored"); });
        check("Downgrade rejected", delegate { if (SelfUpdate.IsNew(fixture(), fixture().version + 1)) throw new Exception("Downgrade selected"); });
        // Changes the version and URL together, so the signature is what must reject the changed
        // manifest.
        check("Version mutation invalidates signature", delegate { var r = fixture(); r.version = 139; r.url = "https://203.0.113.10/downloads/releases/UndergroundMultiplayer-v139.exe"; reject(delegate { SelfUpdate.Validate(r); }); });
        check("Hash mutation invalidates signature", delegate { var r = fixture(); r.sha256 = new string('a', 64); reject(delegate { SelfUpdate.Validate(r); }); });
        check("Size mutation invalidates signature", delegate { var r = fixture(); r.bytes = r.bytes + 1; reject(delegate { SelfUpdate.Validate(r); }); });
        check("Foreign host and URL tricks rejected", delegate {
            // The URLs are plain http, an added query, an added fragment, a userinfo prefix, a
            // foreign host and a ".." segment.
            foreach (string candidate in new string[] { "http://203.0.113.10/downloads/a.exe", fixture().url + "?x=1", fixture().url + "#x", "https://203.0.113.10@evil.example/downloads/a.exe", "https://evil.example/downloads/a.exe", "https://203.0.113.10/downloads/../payload.exe" })
            {
                var r = fixture(); r.url = candidate; reject(delegate { SelfUpdate.Validate(r); });
            }
        });
        check("Unknown schema rejected", delegate { var r = fixture(); r.schema = 2; reject(delegate { SelfUpdate.Validate(r); }); });
        check("Invalid signature rejected", delegate { var r = fixture(); r.signature = "not base64"; reject(delegate { SelfUpdate.Validate(r); }); });
        // 21 * 1024 * 1024 = 22,020,096 bytes.
        check("Oversized update rejected", delegate { var r = fixture(); r.bytes = 21L * 1024 * 1024; reject(delegate { SelfUpdate.Validate(r); }); });
        // 32,769 characters, one more than 32 KiB.
        check("Oversized manifest rejected", delegate { reject(delegate { SelfUpdate.Parse(new string(' ', 32769)); }); });
        // Passes only when the test binary is itself the release the manifest describes.
        check("Production executable matches signed release", delegate { SelfUpdate.VerifyFile(fixture(), Application.ExecutablePath); });

        // Guid format "N" gives 32 hex digits without hyphens, so each run gets its own directory.
        string root = Path.Combine(Path.GetTempPath(), "ump-updater-unit-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
        check("Modified executable rejected", delegate {
            string p = Path.Combine(root, "bad.exe");
            File.Copy(Application.ExecutablePath, p);
            // Writes 255 at byte offset 200 of the copy, leaving the file length unchanged.
            using (FileStream s = new FileStream(p, FileMode.Open, FileAccess.Write)) { s.Position = 200; s.WriteByte(255); }
            reject(delegate { SelfUpdate.VerifyFile(fixture(), p); });
        });
        // Expected length 3: two source bytes are too few, four are too many, and three with a
        // token cancelled beforehand must still be rejected.
        check("Truncated update rejected", delegate { reject(delegate { PackageInstaller.CopyStream(new MemoryStream(new byte[2]), new MemoryStream(), 3, CancellationToken.None, null); }); });
        check("Oversized download rejected", delegate { reject(delegate { PackageInstaller.CopyStream(new MemoryStream(new byte[4]), new MemoryStream(), 3, CancellationToken.None, null); }); });
        check("Cancelled download rejected", delegate { CancellationTokenSource c = new CancellationTokenSource(); c.Cancel(); reject(delegate { PackageInstaller.CopyStream(new MemoryStream(new byte[3]), new MemoryStream(), 3, c.Token, null); }); });
        check("Update transaction traversal rejected", delegate { reject(delegate { SelfUpdate.Acknowledge("../escape"); }); });
        }
        finally { PackageInstaller.RemoveOwned(root, Path.GetTempPath()); }

        File.WriteAllLines(report, lines);
        // The exit code is 1 if any line starts with "FAIL", otherwise 0.
        return lines.Exists(delegate(string x) { return x.StartsWith("FAIL"); }) ? 1 : 0;
    }
}
