using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Installs a city as a copy of the player's own game with the city's package over it, and
/// verifies what is installed. Every path from outside goes through SafePath.
/// </summary>
public static class PackageInstaller
{
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// The launcher's own folder. Settable so tests can point it at a temp folder.
    /// </summary>
    public static string Data = Path.GetDirectoryName(GameHandoff.Root);
    const long ByteLimit = 8589934592L;
    const int EntryLimit = 10000;
    const string GameFolder = "Jogo";
    static readonly Regex Reserved = new Regex("^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\..*)?$", RegexOptions.IgnoreCase);

    /// <summary>
    /// The full path of relative inside root. Both / and \ separate, so a package made on either
    /// system is read the same way, and names Windows would alter or refuse are refused here too.
    /// ArgumentException is what the callers treat as a refused path.
    /// </summary>
    public static string SafePath(string root, string relative)
    {
        if (String.IsNullOrEmpty(root) || String.IsNullOrEmpty(relative) || relative.IndexOf(':') >= 0 || Path.IsPathRooted(relative))
            throw new ArgumentException("Caminho inválido: " + relative);
        string[] parts = relative.Split('/', '\\');
        foreach (string part in parts)
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || Reserved.IsMatch(part) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Caminho inválido: " + relative);
        string parent = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(parent, String.Join(Path.DirectorySeparatorChar.ToString(), parts)));
        if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Caminho inválido: " + relative);
        return full;
    }

    public static string Hash(string path)
    {
        using (var sha = SHA256.Create())
        using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Copies exactly expected bytes. A short source is EndOfStreamException, so a cut download
    /// reads as download_incomplete; a longer one is refused before its extra bytes are written.
    /// </summary>
    public static void CopyStream(Stream input, Stream output, long expected, CancellationToken cancel, Action<long> progress)
    {
        cancel.ThrowIfCancellationRequested();
        byte[] buffer = new byte[81920]; long copied = 0; int n;
        // One byte more than what is left is asked for, so an oversized source shows itself.
        while ((n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, expected - copied + 1))) > 0) {
            cancel.ThrowIfCancellationRequested();
            if (copied + n > expected) throw new InvalidDataException("O arquivo recebido é maior que o esperado.");
            output.Write(buffer, 0, n); copied += n;
            if (progress != null) progress(copied);
        }
        if (copied != expected) throw new EndOfStreamException("O arquivo recebido está incompleto.");
    }

    /// <summary>
    /// Deletes target only when it lies strictly inside parent; read-only copies do not block it.
    /// </summary>
    public static void RemoveOwned(string target, string parent)
    {
        string inside = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!full.StartsWith(inside, StringComparison.OrdinalIgnoreCase) || full.Length <= inside.Length) throw new InvalidOperationException("Pasta fora da área do launcher.");
        if (!Directory.Exists(full)) return;
        foreach (string file in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(full, true);
    }

    public static string InstallationPath(CityDefinition city, CityCatalog catalog, string library)
    {
        Validate(catalog, city);
        return SafePath(Path.Combine(library, "Cities"), catalog.city + "-" + catalog.version);
    }

    public static void Validate(CityCatalog catalog)
    {
        Uri package;
        if (catalog == null || !Regex.IsMatch(catalog.server_id ?? "", "^[a-f0-9]{32}$"))
            throw new InvalidDataException("Catálogo da cidade inválido.");
        // City and version become one folder name under Cities.
        if (!Regex.IsMatch(catalog.city ?? "", "^[a-z0-9][a-z0-9_-]{0,31}$") || !Regex.IsMatch(catalog.version ?? "", "^[A-Za-z0-9]([A-Za-z0-9._-]{0,30}[A-Za-z0-9])?$"))
            throw new InvalidDataException("Versão da cidade inválida.");
        if (catalog.bytes < 1 || catalog.bytes > ByteLimit || !Regex.IsMatch(catalog.sha256 ?? "", "^[a-f0-9]{64}$"))
            throw new InvalidDataException("Pacote da cidade inválido.");
        // The package comes only from the platform, as a plain path under /packages/.
        if (!Uri.TryCreate(catalog.package_url, UriKind.Absolute, out package) || package.GetLeftPart(UriPartial.Authority) != CityDirectory.Origin ||
            package.UserInfo != "" || package.Query != "" || package.Fragment != "" || !package.AbsolutePath.StartsWith("/packages/", StringComparison.Ordinal) ||
            package.AbsoluteUri != catalog.package_url)
            throw new InvalidDataException("Endereço do pacote fora da plataforma.");
        if (catalog.min_launcher > 161) throw new InvalidDataException("Esta cidade pede um launcher mais novo. Clique em Atualizar launcher.");
    }

    public static void Validate(CityCatalog catalog, CityDefinition city)
    {
        Validate(catalog);
        if (catalog.server_id != city.ServerId || new Uri(catalog.package_url).GetLeftPart(UriPartial.Authority) != city.Origin)
            throw new InvalidDataException("O catálogo não pertence à " + city.Name + ".");
    }

    /// <summary>
    /// The verified package in Downloads, named by its hash. A cached copy that still verifies is
    /// used without the network.
    /// </summary>
    public static string Download(CityDefinition city, CityCatalog catalog, string token, string library, CancellationToken cancel, Action<int, string> progress)
    {
        Validate(catalog, city);
        string target = SafePath(library, "Downloads/" + catalog.sha256 + ".zip");
        if (File.Exists(target) && new FileInfo(target).Length == catalog.bytes && Hash(target) == catalog.sha256) return target;
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        PreparationDiagnostics.RequireStorage(catalog.bytes, Free(library));
        string partial = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        try {
            HttpWebRequest request = SelfUpdate.Request(catalog.package_url);
            if (!String.IsNullOrEmpty(token)) request.Headers["Authorization"] = "Bearer " + token;
            progress(10, "Baixando a " + city.Name + "…");
            // Cancelling aborts the request, which makes the pending read throw.
            using (cancel.Register(delegate { request.Abort(); }))
            using (var response = (HttpWebResponse)request.GetResponse()) {
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Não foi possível baixar a cidade.");
                // The download maps to 10–50 of the whole preparation.
                using (Stream input = response.GetResponseStream())
                using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    CopyStream(input, output, catalog.bytes, cancel, delegate(long n) { progress(10 + (int)(n * 40 / catalog.bytes), "Baixando a " + city.Name + ": " + (n * 100 / catalog.bytes) + "%"); });
            }
            if (Hash(partial) != catalog.sha256) throw new InvalidDataException("O pacote baixado não passou na verificação.");
            if (File.Exists(target)) File.Replace(partial, target, null); else File.Move(partial, target);
            return target;
        } finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    static long Free(string folder)
    {
        return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).AvailableFreeSpace;
    }

    /// <summary>
    /// Every entry is checked before anything is written, so a hostile package leaves nothing.
    /// </summary>
    public static void Unpack(string zip, string destination, CancellationToken cancel, Action<int, string> progress)
    {
        using (ZipArchive archive = ZipFile.OpenRead(zip)) {
            var entries = new List<KeyValuePair<string, ZipArchiveEntry>>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            if (archive.Entries.Count > EntryLimit) throw new InvalidDataException("Pacote excessivo.");
            foreach (ZipArchiveEntry entry in archive.Entries) {
                if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) continue;
                string path;
                try { path = SafePath(destination, entry.FullName); } catch (ArgumentException) { throw new InvalidDataException("Caminho inválido no pacote: " + entry.FullName); }
                // 0xA000 in the Unix mode bits marks a symbolic link.
                if (!seen.Add(path) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || entry.Length < 0 || (total += entry.Length) > ByteLimit)
                    throw new InvalidDataException("Conteúdo inválido no pacote: " + entry.FullName);
                entries.Add(new KeyValuePair<string, ZipArchiveEntry>(path, entry));
            }
            int done = 0;
            foreach (var item in entries) {
                cancel.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(item.Key));
                using (Stream input = item.Value.Open())
                using (var output = new FileStream(item.Key, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    CopyStream(input, output, item.Value.Length, cancel, null);
                progress(50 + ++done * 15 / entries.Count, "Descompactando a cidade: " + done + " / " + entries.Count);
            }
        }
    }

    /// <summary>
    /// The player's own game: the executable ChooseGame asks for and its data folders.
    /// </summary>
    public static void ValidateGame(string folder)
    {
        if (String.IsNullOrEmpty(folder) || !File.Exists(Path.Combine(folder, "speed2.exe")) ||
            !new[] { "SOUND", "CARS", "TRACKS", "GLOBAL" }.All(d => Directory.Exists(Path.Combine(folder, d))))
            throw PreparationDiagnostics.Failure("source_game", "incompatible_game", "Esta pasta não tem um jogo original completo. Use Localizar meu jogo e escolha o speed2.exe.");
    }

    public static string RelativeGamePath(string game, string item)
    {
        string root = Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(item);
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length <= root.Length) throw new InvalidDataException("Arquivo fora da pasta do jogo: " + item);
        return full.Substring(root.Length);
    }

    /// <summary>
    /// Every file of the original, relative to it; the city copy takes them all.
    /// </summary>
    public static string[] GameFiles(string game)
    {
        return Directory.GetFiles(game, "*", SearchOption.AllDirectories).Select(f => RelativeGamePath(game, f)).ToArray();
    }

    /// <summary>
    /// The source is only read; the copy ends writable, so later repairs can replace it.
    /// </summary>
    public static void CopyOwnedFile(string source, string targetRoot, string relative, bool overwrite)
    {
        string target = SafePath(targetRoot, relative);
        if (File.Exists(target) && !overwrite) return;
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.Copy(source, temp);
            File.SetAttributes(temp, File.GetAttributes(temp) & ~FileAttributes.ReadOnly);
            if (File.Exists(target)) { File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly); File.Replace(temp, target, null); }
            else File.Move(temp, target);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    static void Expect(string path, string sha256, string name)
    {
        if (!File.Exists(path) || !String.Equals(Hash(path), sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Arquivo da cidade alterado ou ausente: " + name + ". Use Verificar arquivos da cidade.");
    }

    /// <summary>
    /// Every file Launcher/compatibility.json lists must match under Jogo/.
    /// </summary>
    public static void VerifyInstall(string root, CancellationToken cancel)
    {
        var manifest = Json.Deserialize<Compat>(File.ReadAllText(SafePath(root, "Launcher/compatibility.json")));
        if (manifest == null || manifest.files == null || manifest.files.Any(f => f == null)) throw new InvalidDataException("Manifesto de compatibilidade inválido.");
        foreach (FileHash file in manifest.files) {
            cancel.ThrowIfCancellationRequested();
            Expect(SafePath(root, GameFolder + "/" + file.path), file.sha256, file.path);
        }
    }

    /// <summary>
    /// The Launcher/ entries of the installed file list must match.
    /// </summary>
    public static void VerifyLauncherFiles(string root, CancellationToken cancel)
    {
        var files = Json.Deserialize<FileHash[]>(File.ReadAllText(SafePath(root, "arquivos-pacote.json")));
        if (files == null || files.Any(f => f == null)) throw new InvalidDataException("Lista de arquivos da cidade inválida.");
        foreach (FileHash file in files.Where(f => (f.path ?? "").Replace('\\', '/').StartsWith("Launcher/", StringComparison.Ordinal))) {
            cancel.ThrowIfCancellationRequested();
            Expect(SafePath(root, file.path), file.sha256, file.path);
        }
    }

    public static void VerifyConnection(string root, CityDefinition city)
    {
        var connection = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(SafePath(root, "Launcher/connection.json")));
        object id, url;
        if (connection == null || !connection.TryGetValue("server_id", out id) || !connection.TryGetValue("url", out url) || id as string != city.ServerId || url as string != city.Origin)
            throw new InvalidDataException("A instalação não aponta para a " + city.Name + ".");
    }

    /// <summary>
    /// Finds the city of the catalog's server id (the test modes have only a catalog).
    /// </summary>
    public static string Install(CityCatalog catalog, string token, string original, string library, CancellationToken cancel, Action<int, string> progress)
    {
        CityDefinition city = CityDirectory.All.FirstOrDefault(c => catalog != null && c.ServerId == catalog.server_id);
        if (city == null) throw new InvalidDataException("Cidade desconhecida no catálogo.");
        return Install(city, catalog, token, original, library, cancel, progress);
    }

    /// <summary>
    /// Returns the folder the city client starts from. A version already installed is reused and
    /// repaired; a new one is built in a staging folder and activated only when it verifies.
    /// </summary>
    public static string Install(CityDefinition city, CityCatalog catalog, string token, string original, string library, CancellationToken cancel, Action<int, string> progress)
    {
        string installed = InstallationPath(city, catalog, library);
        if (Directory.Exists(installed)) {
            // The game rewrites its speech and configuration files while it runs, so an installed
            // city is repaired before each start.
            PreparationDiagnostics.Step("repair", () => {
                progress(5, "Conferindo a " + city.Name + " instalada…");
                SpeechAssets.Repair(original, SafePath(installed, GameFolder), cancel, progress);
                CityConfigRepair.VerifyAndRepair(city, catalog, token, library, installed, cancel, progress);
            });
            progress(100, city.Name + " pronta.");
            return installed;
        }
        string cities = Path.Combine(library, "Cities");
        string work = Guid.NewGuid().ToString("N");
        string staging = SafePath(cities, "staging-" + work), package = SafePath(cities, "package-" + work);
        try {
            PreparationDiagnostics.Step("source_game", () => {
                progress(1, "Conferindo o seu jogo original…"); ValidateGame(original); SpeechAssets.Require(original);
                // A library inside the game would be copied into the city with the game's files.
                if ((Path.GetFullPath(library).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(Path.GetFullPath(original).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw PreparationDiagnostics.Failure("source_game", "overlapping_folders", "A pasta de instalação não pode ficar dentro do jogo original. Escolha outra em Pasta de instalação.");
            });
            string[] game = PreparationDiagnostics.Step("source_scan", () => GameFiles(original));
            PreparationDiagnostics.Step("storage", () => {
                // The package is unpacked beside its download, and the game is copied once more.
                long required = game.Sum(f => new FileInfo(Path.Combine(original, f)).Length) + 2 * catalog.bytes;
                Directory.CreateDirectory(cities);
                PreparationDiagnostics.RequireStorage(required, Free(library));
            });
            string zip = PreparationDiagnostics.Step("download", () => Download(city, catalog, token, library, cancel, progress));
            PreparationDiagnostics.Step("unpack", () => Unpack(zip, package, cancel, progress));
            PreparationDiagnostics.Step("copy_game", () => {
                for (int i = 0; i < game.Length; i++) {
                    cancel.ThrowIfCancellationRequested();
                    CopyOwnedFile(Path.Combine(original, game[i]), staging, GameFolder + "/" + game[i], false);
                    if (i % 25 == 0) progress(65 + i * 20 / game.Length, "Copiando o seu jogo: " + (i + 1) + " / " + game.Length);
                }
            });
            PreparationDiagnostics.Step("apply_package", () => {
                progress(86, "Aplicando os arquivos da " + city.Name + "…");
                foreach (string file in Directory.GetFiles(package, "*", SearchOption.AllDirectories)) {
                    cancel.ThrowIfCancellationRequested();
                    CopyOwnedFile(file, staging, CityRepair.Target(RelativeGamePath(package, file)), true);
                }
            });
            PreparationDiagnostics.Step("verify", () => {
                progress(93, "Verificando a instalação…");
                VerifyLauncherFiles(staging, cancel); VerifyConnection(staging, city); VerifyInstall(staging, cancel);
                SpeechAssets.Require(SafePath(staging, GameFolder));
            });
            PreparationDiagnostics.Step("activate", () => { cancel.ThrowIfCancellationRequested(); Directory.Move(staging, installed); });
            progress(100, city.Name + " instalada.");
            return installed;
        } finally {
            // Neither the unpacked package nor a failed staging folder is left behind.
            if (Directory.Exists(package)) RemoveOwned(package, cities);
            if (Directory.Exists(staging)) RemoveOwned(staging, cities);
        }
    }
}
