/*
 * Builds a fresh installed-city layout under a per-test library folder and runs CityConfigRepair
 * and PackageInstaller against it through the caller's test and rejects callbacks. Create writes a
 * source INI and executable, hashes them into a compatibility manifest, and packs that manifest, a
 * connection file and the INI into a ZIP whose size and SHA-256 fill a catalog entry. It then lays
 * out the installed tree at the path InstallationPath picks, records launcher file hashes, adds a
 * save file, and caches the ZIP in Downloads under its hash. Each case changes one piece, calls
 * Repair or Restore, and checks the INI, the save, the backup folder and leftover temp files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

public static class CityConfigRepairTests
{
    /// <summary>
    /// Everything one case needs: Library is the per-test folder, Root the installed city, Zip the
    /// package, Config the installed INI, Original its expected text, and Save a file repair must
    /// leave as it was.
    /// </summary>
    sealed class Fixture
    {
        public string Library, Root, Zip, Config, Original, Save;
        public CityCatalog Catalog;
    }

    /// <summary>
    /// Creates the parent folder first, so a deep path such as Jogo/scripts/... in a new tree can
    /// be written in one call.
    /// </summary>
    static void Write(string path, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, value);
    }

    /// <summary>
    /// The entry name is stored as given, which lets a case add a backslash-separated name;
    /// disposing the writer flushes the text before the archive closes.
    /// </summary>
    static void Add(ZipArchive zip, string name, string value)
    {
        using (StreamWriter w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.NoCompression).Open()))
            w.Write(value);
    }

    static Fixture Create(string parent)
    {
        // The "N" GUID format gives 32 hex digits with no dashes, so each case gets its own folder
        // under parent. Original uses CRLF line ends, and the cases compare exact text, so any
        // change to line endings during restore makes them fail.
        Fixture f = new Fixture {
            Library = Path.Combine(parent, "repair-" + Guid.NewGuid().ToString("N")),
            Original = "[Gameplay]\r\nUnlockAllThings = 1\r\nRemoveLockedAreaBarriers = 1\r\n"
        };
        Directory.CreateDirectory(f.Library);
        string source = Path.Combine(f.Library, "fixture");
        Write(Path.Combine(source, "config.ini"), f.Original);
        Write(Path.Combine(source, "speed2.exe"), "fixture executable");
        // The manifest maps scripts/NFSU2ExtraOptionsSettings.ini to the hash of Original, so only
        // that exact text counts as a healthy config; speed2.exe is listed too, so a changed
        // binary is also detected.
        string compat = PackageInstaller.Json.Serialize(new Compat {
            files = new[] {
                new FileHash { path = "scripts/NFSU2ExtraOptionsSettings.ini", sha256 = PackageInstaller.Hash(Path.Combine(source, "config.ini")) },
                new FileHash { path = "speed2.exe", sha256 = PackageInstaller.Hash(Path.Combine(source, "speed2.exe")) }
            }
        });
        string conn = PackageInstaller.Json.Serialize(new { server_id = "745214d08c9d4807a45527e7841cac5f", url = "https://203.0.113.10" });
        f.Zip = Path.Combine(f.Library, "package.zip");
        // The cases expect the Atualizacao-do-jogo/scripts entry to be restored into Jogo/scripts
        // under Root, where Create also writes the installed INI.
        using (ZipArchive zip = ZipFile.Open(f.Zip, ZipArchiveMode.Create)) {
            Add(zip, "Launcher/compatibility.json", compat);
            Add(zip, "Launcher/connection.json", conn);
            Add(zip, "Atualizacao-do-jogo/scripts/NFSU2ExtraOptionsSettings.ini", f.Original);
            Add(zip, "padding.txt", new string('a', 1500));
        }
        // bytes and sha256 describe the finished ZIP; cases that later rewrite the archive compute
        // a new hash and length before calling Restore.
        f.Catalog = new CityCatalog {
            server_id = "745214d08c9d4807a45527e7841cac5f", city = "turbocity", version = "v146",
            bytes = new FileInfo(f.Zip).Length, sha256 = PackageInstaller.Hash(f.Zip), min_launcher = 147,
            package_url = "https://203.0.113.10/packages/test-fixture.zip"
        };
        f.Root = PackageInstaller.InstallationPath(CityDirectory.TurboCity, f.Catalog, f.Library);
        f.Config = PackageInstaller.SafePath(f.Root, "Jogo/scripts/NFSU2ExtraOptionsSettings.ini");
        Write(f.Config, f.Original);
        Write(Path.Combine(f.Root, "Jogo", "speed2.exe"), "fixture executable");
        Write(Path.Combine(f.Root, "Launcher", "compatibility.json"), compat);
        Write(Path.Combine(f.Root, "Launcher", "connection.json"), conn);
        FileHash[] files = new[] { "Launcher/compatibility.json", "Launcher/connection.json" }
            .Select(x => new FileHash { path = x, sha256 = PackageInstaller.Hash(PackageInstaller.SafePath(f.Root, x)) })
            .ToArray();
        Write(Path.Combine(f.Root, "arquivos-pacote.json"), PackageInstaller.Json.Serialize(files));
        f.Save = Path.Combine(f.Root, "Jogo", "save-test.bin");
        Write(f.Save, "preserve save");
        Directory.CreateDirectory(Path.Combine(f.Library, "Downloads"));
        // The cached copy is named <sha256>.zip; the healthy-config case deletes it to show that
        // repair has no need of the package when nothing changed.
        File.Copy(f.Zip, Path.Combine(f.Library, "Downloads", f.Catalog.sha256 + ".zip"));
        return f;
    }

    static void Repair(Fixture f) {
        // Passes an empty string as the third argument and a progress callback that ignores every
        // update.
        CityConfigRepair.VerifyAndRepair(CityDirectory.TurboCity, f.Catalog, "", f.Library, f.Root, CancellationToken.None, delegate(int n, string s) { });
    }

    /// <summary>
    /// Gathers every .ini anywhere under ConfigurationBackups, or returns an empty array when the
    /// folder was never created, so a count of 0 means no backup was made.
    /// </summary>
    static string[] Backups(Fixture f) {
        string folder = Path.Combine(f.Root, "ConfigurationBackups");
        return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.ini", SearchOption.AllDirectories) : new string[0];
    }

    /// <summary>
    /// test registers a named case; rejects receives the action the case expects to fail.
    /// </summary>
    public static void Run(string root, Action<string, Action> test, Action<Action> rejects)
    {
        test("Modified INI is rejected before repair, restored from cached package, and backed up", delegate {
            Fixture f = Create(root);
            File.WriteAllText(f.Config, "changed during game");
            rejects(delegate { PackageInstaller.VerifyInstall(f.Root, CancellationToken.None); });
            Repair(f);
            PackageInstaller.VerifyInstall(f.Root, CancellationToken.None);
            string[] backups = Backups(f);
            if (File.ReadAllText(f.Config) != f.Original || backups.Length != 1 || File.ReadAllText(backups[0]) != "changed during game" || File.ReadAllText(f.Save) != "preserve save")
                throw new Exception("Repair changed unexpected data or missed backup");
            // A second repair on the now healthy file must not add a second backup.
            Repair(f);
            if (Backups(f).Length != 1) throw new Exception("Healthy config repaired twice");
        });

        test("Missing INI restored without touching saves", delegate {
            // A deleted INI has no content to keep, so the restore is expected to create no
            // backup.
            Fixture f = Create(root); File.Delete(f.Config); Repair(f);
            if (File.ReadAllText(f.Config) != f.Original || Backups(f).Length != 0 || File.ReadAllText(f.Save) != "preserve save") throw new Exception("Missing file not restored");
        });

        test("Healthy configuration needs no package or network", delegate {
            Fixture f = Create(root); File.Delete(Path.Combine(f.Library, "Downloads", f.Catalog.sha256 + ".zip")); Repair(f);
            if (Backups(f).Length != 0) throw new Exception("Healthy file changed");
        });

        test("Read-only changed INI restored with original content preserved in backup", delegate {
            // The read-only attribute must not stop the restore, and the backup must still hold
            // the changed text.
            Fixture f = Create(root); File.WriteAllText(f.Config, "read-only change"); File.SetAttributes(f.Config, FileAttributes.ReadOnly);
            Repair(f);
            if (File.ReadAllText(f.Config) != f.Original || File.ReadAllText(Backups(f).Single()) != "read-only change") throw new Exception("Read-only repair failed");
        });

        test("Invalid package hash cannot overwrite configuration", delegate {
            Fixture f = Create(root); File.WriteAllText(f.Config, "keep me");
            // The expected hash does not match the ZIP, so Restore must refuse before it backs up
            // or writes anything.
            rejects(delegate { CityConfigRepair.Restore(f.Root, f.Zip, new string('0', 64), f.Catalog.bytes, CancellationToken.None); });
            if (File.ReadAllText(f.Config) != "keep me" || Backups(f).Length != 0) throw new Exception("Untrusted package changed file");
        });

        test("Package and manifest written with backslashes restore the configuration", delegate {
            // A package zipped on Windows may separate with \, which install already reads.
            Fixture f = Create(root); File.WriteAllText(f.Config, "changed during game");
            // In C# source "scripts\\\\" is two backslashes, which in JSON text is one escaped
            // backslash, so the manifest path decodes as scripts\NFSU2ExtraOptionsSettings.ini.
            string compat = File.ReadAllText(Path.Combine(f.Root, "Launcher", "compatibility.json")).Replace("scripts/", "scripts\\\\");
            Write(Path.Combine(f.Root, "Launcher", "compatibility.json"), compat);
            using (ZipArchive zip = ZipFile.Open(f.Zip, ZipArchiveMode.Update)) {
                // Update mode has no replace, so each entry is deleted and added again with the
                // new name or content.
                zip.GetEntry("Launcher/compatibility.json").Delete(); Add(zip, "Launcher/compatibility.json", compat);
                zip.GetEntry("Atualizacao-do-jogo/scripts/NFSU2ExtraOptionsSettings.ini").Delete(); Add(zip, "Atualizacao-do-jogo\\scripts\\NFSU2ExtraOptionsSettings.ini", f.Original);
            }
            // The ZIP was rewritten, so its fresh hash and length are passed instead of the
            // catalog values.
            CityConfigRepair.Restore(f.Root, f.Zip, PackageInstaller.Hash(f.Zip), new FileInfo(f.Zip).Length, CancellationToken.None);
            if (File.ReadAllText(f.Config) != f.Original) throw new Exception("Backslash package not restored");
        });

        // The ZIP hash is correct here, but the INI entry no longer matches the manifest hash; the
        // *.tmp check means a failed restore must leave no temporary file beside the config.
        test("Config payload hash is enforced even for a correctly hashed ZIP", delegate {
            Fixture f = Create(root); File.WriteAllText(f.Config, "keep me");
            using (ZipArchive zip = ZipFile.Open(f.Zip, ZipArchiveMode.Update)) {
                zip.GetEntry("Atualizacao-do-jogo/scripts/NFSU2ExtraOptionsSettings.ini").Delete();
                Add(zip, "Atualizacao-do-jogo/scripts/NFSU2ExtraOptionsSettings.ini", "corrupt payload");
            }
            rejects(delegate { CityConfigRepair.Restore(f.Root, f.Zip, PackageInstaller.Hash(f.Zip), new FileInfo(f.Zip).Length, CancellationToken.None); });
            if (File.ReadAllText(f.Config) != "keep me" || Backups(f).Length != 0 || Directory.GetFiles(Path.GetDirectoryName(f.Config), "*.tmp").Length != 0) throw new Exception("Invalid payload left changes");
        });

        test("Package for a different compatibility manifest is rejected", delegate {
            Fixture f = Create(root); File.WriteAllText(f.Config, "keep me");
            // One appended space changes the installed manifest's hash, so it no longer matches
            // the copy inside the package.
            File.AppendAllText(Path.Combine(f.Root, "Launcher", "compatibility.json"), " ");
            rejects(delegate { CityConfigRepair.Restore(f.Root, f.Zip, f.Catalog.sha256, f.Catalog.bytes, CancellationToken.None); });
            if (File.ReadAllText(f.Config) != "keep me") throw new Exception("Wrong package accepted");
        });

        test("Binary integrity remains enforced after config repair", delegate {
            Fixture f = Create(root);
            // Both files are changed; config repair is expected to fail on the binary and must not
            // overwrite it.
            File.WriteAllText(f.Config, "modified config"); Write(Path.Combine(f.Root, "Jogo", "speed2.exe"), "modified binary");
            rejects(delegate { Repair(f); });
            if (File.ReadAllText(Path.Combine(f.Root, "Jogo", "speed2.exe")) != "modified binary") throw new Exception("Binary overwritten");
        });

        test("Cancellation preserves original configuration", delegate {
            // The token is cancelled before the call, so Restore must stop before changing the
            // config or making a backup.
            Fixture f = Create(root); File.WriteAllText(f.Config, "keep me"); CancellationTokenSource cancel = new CancellationTokenSource(); cancel.Cancel();
            rejects(delegate { CityConfigRepair.Restore(f.Root, f.Zip, f.Catalog.sha256, f.Catalog.bytes, cancel.Token); });
            if (File.ReadAllText(f.Config) != "keep me" || Backups(f).Length != 0) throw new Exception("Cancellation modified data");
        });

        test("Repair refuses a different city directory", delegate {
            Fixture f = Create(root); File.WriteAllText(f.Config, "keep me");
            // Root points to other-city rather than the path InstallationPath returned, so the
            // call must be rejected.
            rejects(delegate { CityConfigRepair.VerifyAndRepair(CityDirectory.TurboCity, f.Catalog, "", f.Library, Path.Combine(f.Library, "other-city"), CancellationToken.None, delegate(int n, string s) { }); });
            if (File.ReadAllText(f.Config) != "keep me") throw new Exception("Different city modified");
        });
    }
}
