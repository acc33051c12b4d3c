/*
 * Checks one game configuration file (Relative) against the SHA-256 recorded for it in the
 * installation's Launcher/compatibility.json, and restores it from the city package when it
 * differs. NeedsRepair compares the file under Jogo/ with that hash. VerifyAndRepair confirms the
 * root is the city's installation path and runs the launcher and connection checks. It downloads
 * the package only if repair is needed, then verifies the whole install. Restore checks the
 * package size and hash, requires the bundled manifest to hash like the installed one, and
 * extracts the file to a temporary copy. It checks that copy's hash, then swaps it in, backing up
 * any existing file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

public static class CityConfigRepair {
    public const string Relative = "scripts/NFSU2ExtraOptionsSettings.ini";
    /// <summary>
    /// Returns null when the manifest has no entry for Relative; SingleOrDefault throws if several
    /// entries match after separators are normalized.
    /// </summary>
    static FileHash Expected(string root) {
        var manifest = PackageInstaller.Json.Deserialize<Compat>(File.ReadAllText(
            PackageInstaller.SafePath(root, "Launcher/compatibility.json")));
        if (manifest == null || manifest.files == null) throw new InvalidDataException("Manifesto de compatibilidade inválido.");
        return manifest.files.SingleOrDefault(x => string.Equals((x.path ?? "").Replace('\\', '/'), Relative, StringComparison.OrdinalIgnoreCase));
    }
    public static bool NeedsRepair(string root) {
        // A missing manifest entry means no repair here, while Restore treats the same case as an
        // error.
        var expected = Expected(root); if (expected == null) return false;
        string path = PackageInstaller.SafePath(root, "Jogo/" + Relative);
        return !File.Exists(path) || !string.Equals(PackageInstaller.Hash(path), expected.sha256, StringComparison.OrdinalIgnoreCase);
    }
    public static void VerifyAndRepair(CityDefinition city, CityCatalog catalog, string token, string library, string root,
        System.Threading.CancellationToken cancel, Action<int,string> progress) {
        if (!string.Equals(Path.GetFullPath(root), Path.GetFullPath(PackageInstaller.InstallationPath(city, catalog, library)), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Pasta da cidade incorreta.");
        PackageInstaller.VerifyLauncherFiles(root, cancel); PackageInstaller.VerifyConnection(root, city);
        if (NeedsRepair(root)) {
            progress(5, "Restaurando a configuração da cidade; a anterior será guardada…");
            string zip = PackageInstaller.Download(city, catalog, token, library, cancel, progress);
            Restore(root, zip, catalog.sha256, catalog.bytes, cancel);
        }
        PackageInstaller.VerifyInstall(root, cancel);
    }
    static ZipArchiveEntry Entry(ZipArchive zip, string name) {
        var entry = zip.Entries.SingleOrDefault(x => string.Equals(x.FullName.Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase));
        // Rejects an absent entry, an empty one, or one larger than 1,048,576 bytes; duplicate
        // names throw in SingleOrDefault.
        if (entry == null || entry.Length < 1 || entry.Length > 1024 * 1024) throw new InvalidDataException("Configuração ausente ou inválida no pacote.");
        return entry;
    }
    /// <summary>
    /// Hashes from the stream's current position to its end and returns lowercase hex without
    /// dashes.
    /// </summary>
    static string Sha(Stream input) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant(); }
    public static void Restore(string root, string zipPath, string packageHash, long packageBytes, System.Threading.CancellationToken cancel) {
        cancel.ThrowIfCancellationRequested();
        using (var source = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            if (source.Length != packageBytes || !string.Equals(Sha(source), packageHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("O pacote de reparo não passou na verificação.");
            // Rewinds because hashing left the stream at its end and ZipArchive must read from the
            // start.
            source.Position = 0;
            using (var zip = new ZipArchive(source, ZipArchiveMode.Read)) {
                var manifest = Entry(zip, "Launcher/compatibility.json");
                using (var input = manifest.Open()) if (Sha(input) != PackageInstaller.Hash(PackageInstaller.SafePath(root, "Launcher/compatibility.json"))) throw new InvalidDataException("O pacote não corresponde à instalação da cidade.");
                var expected = Expected(root); if (expected == null) throw new InvalidDataException("Configuração não autorizada para reparo.");
                string target = PackageInstaller.SafePath(root, "Jogo/" + Relative);
                // A GUID-named temp file in the target's own folder keeps FileMode.CreateNew from
                // colliding and keeps the later Move or Replace on one volume.
                string temp = PackageInstaller.SafePath(root, "Jogo/" + Relative + ".repair-" + Guid.NewGuid().ToString("N") + ".tmp");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                try {
                    var entry = Entry(zip, "Atualizacao-do-jogo/" + Relative);
                    using (var input = entry.Open()) using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) PackageInstaller.CopyStream(input, output, entry.Length, cancel, null);
                    // The extracted copy is checked before the target is touched, so a bad package
                    // leaves the current file as it was.
                    if (!string.Equals(PackageInstaller.Hash(temp), expected.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Configuração corrompida no pacote.");
                    cancel.ThrowIfCancellationRequested();
                    if (File.Exists(target)) {
                        // The timestamp plus GUID gives each run its own backup folder.
                        string backup = PackageInstaller.SafePath(root, "ConfigurationBackups/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + "/" + Relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(backup));
                        var attrs = File.GetAttributes(target);
                        // File.Replace fails on a read-only destination; the original attributes
                        // are put back if the replace throws.
                        File.SetAttributes(target, attrs & ~FileAttributes.ReadOnly);
                        try { File.Replace(temp, target, backup, true); }
                        catch { File.SetAttributes(target, attrs); throw; }
                    } else File.Move(temp, target);
                } finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
    }
}
