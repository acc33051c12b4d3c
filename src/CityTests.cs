/*
 * Runs a fixed set of checks against the launcher's own code paths and writes one PASS or FAIL
 * line per check to the report file. The checks cover installing from a cached package, refusing
 * bad sources, catalog validation, per-city remembered logins, mapping platform refusals, the
 * startup watcher, the theme preview and the owner signing key. All checks share one fresh
 * temporary root. PackageInstaller.Data points into that root for the whole run and is put back in
 * the finally block. The return value is 1 when any check failed and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// One check for each feature the other test modes leave out, each through the code the program runs.
/// </summary>
public static class CityTests
{
    public static int Run(string report)
    {
        var lines = new List<string>();
        // Each check runs on its own, so a failure becomes a FAIL line and the rest still run.
        Action<string, Action> check = (name, action) => {
            // Only the exception's message reaches the report, so a failed expectation reads like
            // "FAIL Catalog of another city refused: accepted what it must refuse".
            try { action(); lines.Add("PASS " + name); } catch (Exception ex) { lines.Add("FAIL " + name + ": " + ex.Message); }
        };
        // A false condition throws, which ends its check at the first unmet expectation; the
        // expectations after it in that check never run.
        Action<bool, string> expect = (ok, what) => { if (!ok) throw new Exception(what); };
        // Kept so the finally block can restore the shared setting whatever happens inside the
        // try.
        string oldData = PackageInstaller.Data;
        // The "N" format gives 32 hex digits with no dashes, so every run gets its own folder
        // name.
        string root = Path.Combine(Path.GetTempPath(), "ump-city-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try {
            PackageInstaller.Data = Path.Combine(root, "data");
            check("New city installed from the cached package over the original game", () => {
                // The fixture supplies the catalog, library, cached zip and root that the install
                // below uses.
                var f = CityRepairTests.Create(root);
                // Emptying Cities first lets the final count prove that only the new city remains,
                // with no staging folder left behind.
                PackageInstaller.RemoveOwned(f.root, Path.Combine(f.library, "Cities"));
                // The snapshot lists the path, hash and attributes of every game file, so any
                // change to the player's game shows up at the end.
                string original = Original(root), before = Snapshot(original);
                // The progress callback is ignored; only the returned folder and its contents are
                // checked.
                string installed = PackageInstaller.Install(f.catalog, "", original, f.library, CancellationToken.None, (n, s) => { });
                expect(installed == PackageInstaller.InstallationPath(CityDirectory.TurboCity, f.catalog, f.library), "wrong folder");
                PackageInstaller.VerifyInstall(installed, CancellationToken.None);
                // car.bin exists only in the original, while speed2.exe reads "own game" there and
                // "fixture game" in the package, so these two reads show that the game was copied
                // and the package laid over it.
                expect(File.ReadAllText(Path.Combine(installed, "Jogo", "CARS", "car.bin")) == "own car", "game file missing");
                expect(File.ReadAllText(Path.Combine(installed, "Jogo", "speed2.exe")) == "fixture game", "package not applied");
                expect(File.Exists(Path.Combine(installed, "Launcher", "BayviewRP.exe")), "launcher file missing");
                expect(Snapshot(original) == before, "original changed");
                expect(Directory.GetDirectories(Path.Combine(f.library, "Cities")).Length == 1, "staging left behind");
            });
            check("Install refuses an incomplete original, or a library inside it, and leaves no city", () => {
                var f = CityRepairTests.Create(root);
                PackageInstaller.RemoveOwned(f.root, Path.Combine(f.library, "Cities"));
                // Removing TRACKS makes this original incomplete.
                string original = Original(root); Directory.Delete(Path.Combine(original, "TRACKS"), true);
                Exception refused = null;
                try { PackageInstaller.Install(f.catalog, "", original, f.library, CancellationToken.None, (n, s) => { }); } catch (Exception ex) { refused = ex; }
                // Any refusal is not enough: the diagnostics must place it at the source_game
                // step.
                expect(refused != null && PreparationDiagnostics.Capture(refused).step == "source_game", "not refused at source_game");
                expect(Directory.GetFileSystemEntries(Path.Combine(f.library, "Cities")).Length == 0, "something left under Cities");
                // The package is cached in the inner library, so only the overlap can stop it.
                original = Original(root); string inner = Path.Combine(original, "Biblioteca");
                // The zip is stored as <sha256>.zip under Downloads, which is the cached file this
                // install is expected to find.
                Directory.CreateDirectory(Path.Combine(inner, "Downloads")); File.Copy(f.zip, Path.Combine(inner, "Downloads", f.catalog.sha256 + ".zip"));
                refused = null;
                try { PackageInstaller.Install(f.catalog, "", original, inner, CancellationToken.None, (n, s) => { }); } catch (Exception ex) { refused = ex; }
                expect(refused != null && PreparationDiagnostics.Capture(refused).reason == "overlapping_folders", "library inside the game accepted");
            });
            check("Catalog of another city refused", () => {
                var f = CityRepairTests.Create(root);
                PackageInstaller.Validate(f.catalog, CityDirectory.TurboCity);
                // The same catalog that TurboCity accepts must throw when it is checked against
                // ValreTor.
                Rejected(() => PackageInstaller.Validate(f.catalog, CityDirectory.ValreTor));
            });
            check("Remembered login kept per city, forgotten and imported once", () => {
                // The login is saved for ValreTor only, so a TurboCity load must still see
                // nothing.
                CityCredentials.Save(CityDirectory.ValreTor, "piloto", "senha-da-valretor");
                expect(CityCredentials.Load(CityDirectory.TurboCity) == null, "login seen by another city");
                expect(CityCredentials.Load(CityDirectory.ValreTor).Password == "senha-da-valretor", "login not kept");
                CityCredentials.Forget(CityDirectory.ValreTor);
                expect(CityCredentials.Load(CityDirectory.ValreTor) == null, "login not forgotten");
                // login.dat sits at the root of the data folder. The check expects ImportTurboCity
                // to delete it and to hand its login to TurboCity alone.
                string old = Path.Combine(PackageInstaller.Data, "login.dat");
                RememberedLogin.Save(old, "antigo", "senha-antiga");
                CityCredentials.ImportTurboCity();
                expect(!File.Exists(old) && CityCredentials.Load(CityDirectory.TurboCity).Username == "antigo", "old login not moved");
                expect(CityCredentials.Load(CityDirectory.ValreTor) == null, "old login given to another city");
            });
            check("Platform refusal becomes CityApiException with status and text", () => {
                // Binding to port 0 makes the system pick a free port. The probe is then stopped
                // so that HttpListener can take that port.
                int port; var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                using (var server = new HttpListener()) {
                    server.Prefixes.Add("http://127.0.0.1:" + port + "/"); server.Start();
                    string authorization = null;
                    // This thread answers exactly one request. It records the Authorization header
                    // and replies 401 with a JSON error body.
                    var answer = new Thread(() => {
                        HttpListenerContext context = server.GetContext();
                        authorization = context.Request.Headers["Authorization"];
                        byte[] body = Encoding.UTF8.GetBytes("{\"error\":\"Sessão expirada.\"}");
                        context.Response.StatusCode = 401; context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close();
                    });
                    answer.Start();
                    // The city keeps ValreTor's key and server id, but its Origin points at the
                    // local listener.
                    var city = new CityDefinition { Key = CityDirectory.ValreTor.Key, Name = "ValreTor", ServerId = CityDirectory.ValreTor.ServerId, Origin = "http://127.0.0.1:" + port };
                    CityApiException refused = null;
                    // Only CityApiException is caught here. Any other exception escapes to the
                    // check wrapper and becomes the FAIL message.
                    try { PlatformApi.Request<PlayerInfo>(city, "/me", null, "token-de-teste"); } catch (CityApiException ex) { refused = ex; }
                    // This waits at most five seconds for the answering thread, so the check
                    // cannot hang on it.
                    answer.Join(5000);
                    // Both the HTTP status and the text of the "error" field must reach the
                    // exception.
                    expect(refused != null && refused.Status == 401 && refused.Message == "Sessão expirada.", "refusal not carried");
                    expect(authorization == "Bearer token-de-teste", "session not sent");
                }
            });
            check("Startup watch follows the client to gameplay, and not when it timed out", () => {
                string city = Path.Combine(root, "watched"), log = Path.Combine(city, "Jogo", "scripts", "NFSU2OnFoot.log"), result = Path.Combine(root, "watch.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(log));
                // The test process's own id is used because it is a process that is certainly
                // alive while the watcher runs.
                string pid = Process.GetCurrentProcess().Id.ToString();
                File.WriteAllText(log, "AUTOJOIN: requested explicit RPTESTE profile loading.\nAUTOJOIN: gameplay ready car=0123\n");
                expect(CityStartupWatch.Run(new[] { "--watch-city", pid, city, result }) == 0 && File.ReadAllText(result) == "ready", "ready start not seen");
                // The same start ends in a timeout here, which must give exit code 1 and a result
                // naming phase 2.
                File.WriteAllText(log, "AUTOJOIN: requested explicit RPTESTE profile loading.\nAUTOJOIN: timed out; menus restored.\n");
                expect(CityStartupWatch.Run(new[] { "--watch-city", pid, city, result }) == 1 && File.ReadAllText(result).Contains("phase 2"), "timed-out start taken as ready");
                // Writing "ready" beforehand proves that a bad PID overwrites an earlier result
                // instead of leaving it.
                File.WriteAllText(result, "ready");
                expect(CityStartupWatch.Run(new[] { "--watch-city", "x", city, result }) == 1 && File.ReadAllText(result) != "ready", "earlier result left for a bad PID");
            });
            check("Theme preview renders the main window", () => {
                string png = Path.Combine(root, "theme.png");
                Size size;
                // The client size is read before the window is disposed, then compared with the
                // PNG that Render wrote.
                using (var window = new PlatformWindow(true)) { UndergroundTheme.Render(window, png); size = window.ClientSize; }
                using (var image = Image.FromFile(png)) expect(image.Size == size, "wrong size " + image.Size);
            });
            check("Owner key created once and signs verifiably", () => {
                // This is set before any OwnerIdentity call, so the keys go to a folder under the
                // temporary root.
                Environment.SetEnvironmentVariable("TURBOCITY_OWNER_KEY_ROOT", Path.Combine(root, "owner"));
                // A random server id guarantees that no key exists for it yet.
                string server = Guid.NewGuid().ToString("N");
                string publicKey = OwnerIdentity.Create(server);
                // A second Create for the same server must throw instead of replacing the key.
                Rejected(() => OwnerIdentity.Create(server));
                byte[] signature = Convert.FromBase64String(OwnerIdentity.Sign(server, "abrir cidade"));
                using (var rsa = new RSACryptoServiceProvider()) {
                    // With PersistKeyInCsp off, the imported public key is not kept in a machine
                    // key container.
                    rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey);
                    expect(rsa.VerifyData(Encoding.UTF8.GetBytes("abrir cidade"), CryptoConfig.MapNameToOID("SHA256"), signature), "signature does not verify");
                    // The signature must fail for a different message, which shows that it is
                    // bound to the signed text.
                    expect(!rsa.VerifyData(Encoding.UTF8.GetBytes("fechar cidade"), CryptoConfig.MapNameToOID("SHA256"), signature), "signature fits another message");
                }
            });
        } finally {
            PackageInstaller.Data = oldData;
            // This removes the whole temporary root once the checks are done.
            PackageInstaller.RemoveOwned(root, Path.GetTempPath());
        }
        // WriteAllLines overwrites the report, so it holds only this run's lines.
        File.WriteAllLines(report, lines.ToArray());
        return lines.Exists(x => x.StartsWith("FAIL")) ? 1 : 0;
    }

    /// <summary>
    /// Any exception counts as a refusal, so a failure of a different kind would also pass here.
    /// </summary>
    static void Rejected(Action action)
    {
        try { action(); } catch (Exception) { return; }
        throw new Exception("accepted what it must refuse");
    }

    static string Snapshot(string folder)
    {
        // The ordinal sort makes the snapshot independent of enumeration order, so two snapshots
        // of an unchanged folder compare equal as strings.
        var files = PackageInstaller.GameFiles(folder); Array.Sort(files, StringComparer.Ordinal);
        return String.Join("\n", Array.ConvertAll(files, f => f + " " + PackageInstaller.Hash(Path.Combine(folder, f)) + " " + File.GetAttributes(Path.Combine(folder, f))));
    }

    /// <summary>
    /// A player's own game: the executable, its data folders and loose speech files.
    /// </summary>
    static string Original(string root)
    {
        // Each call makes a new folder, so a check can build several originals under the same
        // root.
        string game = Path.Combine(root, "original-" + Guid.NewGuid().ToString("N"));
        foreach (string folder in new[] { "SOUND", "CARS", "TRACKS", "GLOBAL", "SPEECH" }) Directory.CreateDirectory(Path.Combine(game, folder));
        File.WriteAllText(Path.Combine(game, "speed2.exe"), "own game");
        File.WriteAllText(Path.Combine(game, "CARS", "car.bin"), "own car");
        // SOUND, TRACKS and GLOBAL each get a data.bin, so deleting TRACKS in the refusal check
        // removes real content.
        foreach (string folder in new[] { "SOUND", "TRACKS", "GLOBAL" }) File.WriteAllText(Path.Combine(game, folder, "data.bin"), folder);
        // SPEECH holds loose UG2_Speech files with the four extensions .big, .csi, .evt and .idx.
        foreach (string extension in new[] { ".big", ".csi", ".evt", ".idx" }) File.WriteAllText(Path.Combine(game, "SPEECH", "UG2_Speech" + extension), "speech");
        return game;
    }
}
