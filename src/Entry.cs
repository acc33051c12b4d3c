/*
 * Routes the command line to one of many probe, test, preview and update modes, each of which
 * returns an exit code without opening the main window. With no matching mode it takes a named
 * mutex so only one copy runs. It then lets SelfUpdate.InstallCanonical decide whether to hand off
 * to an installed copy, registers a URL protocol for the current user, and otherwise runs
 * PlatformWindow until it closes. The handoff to OpenInstalled waits until the mutex is released.
 */
using System;
using System.Windows.Forms;

public static class Entry
{
    /// <summary>
    /// Set only when the process starts with exactly "--updated" and one value; otherwise it stays
    /// null.
    /// </summary>
    public static string UpdatedTransaction;
    /// <summary>
    /// True when "--update-recovered" appears at any position, whatever the argument count.
    /// </summary>
    public static bool Recovered;
    [STAThread]
    public static int Main(string[] args)
    {
        // Forces TLS 1.2 for the process's web requests before any mode below can reach the
        // network.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        // Each mode matches on an exact argument count and first argument, so a known flag with
        // the wrong count falls through to later checks or to the normal start.
        if (args.Length == 2 && args[0] == "--component-probe")
            return StartupDiagnostic.Run(args);
        if (args.Length == 4 && args[0] == "--watch-city")
            return CityStartupWatch.Run(args);
        if (args.Length == 1 && args[0] == "--component-self-test")
            return StartupDiagnostic.Run(new[] { "--self-test" });
        // An unparsable third or fourth argument ends with exit code 1, and Apply is not called.
        if (args.Length == 4 && args[0] == "--apply-update") {
            int pr;
            long bytes;
            if (!int.TryParse(args[2], out pr) || !long.TryParse(args[3], out bytes)) return 1;
            return SelfUpdate.Apply(args[1], pr, bytes);
        }
        if (args.Length == 2 && args[0] == "--updated")
            UpdatedTransaction = args[1];
        // Evaluated on every start that reaches this line, including the test and preview modes
        // below.
        Recovered = Array.Exists(args, a => a == "--update-recovered");
        if (args.Length == 2 && args[0] == "--city-test") return CityTests.Run(args[1]);
        if (args.Length == 2 && args[0] == "--account-preview") {
            Application.EnableVisualStyles();
            using (var f = new CityAccountForm(CityDirectory.TurboCity, true, true)) UndergroundTheme.Render(f, args[1]);
            return 0;
        }
        if (args.Length == 2 && args[0] == "--updater-test") return UpdaterTests.Run(args[1]);
        // Writes either the serialized update description or the exception text to the given file;
        // the exit code tells which one it is.
        if (args.Length == 2 && args[0] == "--check-update") {
            try {
                var u = SelfUpdate.Check(System.Threading.CancellationToken.None);
                SelfUpdate.Validate(u);
                System.IO.File.WriteAllText(args[1], PackageInstaller.Json.Serialize(u));
                return 0;
            } catch (Exception ex) {
                System.IO.File.WriteAllText(args[1], ex.ToString());
                return 1;
            }
        }
        if (args.Length == 2 && args[0] == "--discord-test") return DiscordConnectTests.Run(args[1]);
        if (args.Length == 2 && args[0] == "--discord-preview") {
            Application.EnableVisualStyles();
            using (var f = new CityDiscordForm(CityDirectory.TurboCity,
                new SessionInfo { character = new PlayerInfo { name = "Piloto", player_id = 1 } }, true))
                UndergroundTheme.Render(f, args[1]);
            return 0;
        }
        if (args.Length == 2 && args[0] == "--theme-preview") {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var p = new PlatformWindow(true)) UndergroundTheme.Render(p, args[1]);
            return 0;
        }
        if (args.Length == 2 && args[0] == "--diagnostics-test")
            return DiagnosticsTests.Run(args[1]);
        // Unlike the other modes, this one matches the flag at any position and with any argument
        // count.
        if (Array.Exists(args, a => a == "--self-test"))
            return InstallerTests.Run();
        if (args.Length == 5 && args[0] == "--install-test") {
            try {
                var catalog = PackageInstaller.Json.Deserialize<CityCatalog>(System.IO.File.ReadAllText(args[3]));
                // Passes an empty string as the second argument, and the progress callback ignores
                // every report.
                var result = PackageInstaller.Install(catalog, "", args[1], args[2], System.Threading.CancellationToken.None, (i,s) => {});
                System.IO.File.WriteAllText(args[4], "PASS " + result);
                return 0;
            } catch (Exception ex) {
                System.IO.File.WriteAllText(args[4], ex.ToString());
                return 1;
            }
        }
        if (args.Length == 3 && args[0] == "--verify-install") {
            try {
                PackageInstaller.VerifyInstall(args[1], System.Threading.CancellationToken.None);
                System.IO.File.WriteAllText(args[2], "PASS");
                return 0;
            } catch (Exception ex) {
                System.IO.File.WriteAllText(args[2], ex.ToString());
                return 1;
            }
        }

        bool openInstalled = false;
        // The mutex is created without ownership; WaitOne(0) tries to take it without waiting.
        using (var single = new System.Threading.Mutex(false, SelfUpdate.MutexName)) {
            bool owns;
            // An abandoned mutex still grants ownership, so a copy that ended while holding it
            // does not block later starts.
            try { owns = single.WaitOne(0); } catch (System.Threading.AbandonedMutexException) { owns = true; }
            if (!owns) { MessageBox.Show("O Underground Multiplayer já está aberto."); return 1; }
            try {
                // When this returns true, no window runs here; the installed copy is opened after
                // the mutex is released.
                openInstalled = SelfUpdate.InstallCanonical();
                InstallLink();
                if (!openInstalled) {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new PlatformWindow());
                }
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Underground Multiplayer");
                return 1;
            } finally { single.ReleaseMutex(); }
        }
        // Runs outside the using block, so the mutex is already released and disposed when the
        // installed copy starts.
        if (openInstalled) SelfUpdate.OpenInstalled();
        return 0;
    }
    /// <summary>
    /// Registers the undergroundmp URL protocol under the current user's classes, so opening such a
    /// link runs SelfUpdate.Target with the link as its one quoted argument. Any failure is ignored
    /// and the start goes on.
    /// </summary>
    private static void InstallLink()
    {
        try {
            string launcher = SelfUpdate.Target;
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\undergroundmp")) {
                key.SetValue("", "URL:Underground Multiplayer");
                // The empty "URL Protocol" value is what makes Windows treat the key as a URL
                // protocol.
                key.SetValue("URL Protocol", "");
                using (var command = key.CreateSubKey(@"shell\open\command"))
                    command.SetValue("", "\"" + launcher + "\" \"%1\"");
            }
        } catch { }
    }
}
