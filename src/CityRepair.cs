/*
 * Checks an installed city against the signed package described by its catalog entry and restores
 * any file whose SHA-256 differs or is missing. VerifyAndRepair first tries a receipt encrypted
 * for the current user; only when it is absent or stale does it download the archive, verify it
 * and rebuild the receipt from the package manifest. When differences exist, Apply stages every
 * replacement under RepairStaging and checks its hash before committing anything. It then swaps
 * files in with backups under RepairBackups and rolls back the committed ones in reverse if any
 * step fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// The verified file list of one package, kept protected so healthy checks need no download.
/// </summary>
public sealed class RepairReceipt { public int schema; public string hash; public long bytes; public FileHash[] files; }
/// <summary>
/// Static entry points; callers need only VerifyAndRepair or RepairArchive, and the helpers below
/// assume their inputs were checked by ValidateFiles or Entries.
/// </summary>
public static class CityRepair {
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("UMP-CITY-REPAIR-1");
    /// <summary>
    /// 2 &lt;&lt; 20 is 2,097,152 bytes, the cap for the manifest entry and, with 32 KiB of slack,
    /// for the encrypted receipt file.
    /// </summary>
    const int MetadataLimit = 2 << 20;
    const string Manifest = "arquivos-pacote.json";
    const string GameFolder = "Atualizacao-do-jogo";
    const int EntryLimit = 10000;
    /// <summary>
    /// 8 GiB cap on the summed uncompressed sizes of all zip entries.
    /// </summary>
    const long ByteLimit = 8589934592L;

    /// <summary>
    /// Maps a package path to its place under the city root, normalising backslashes first; for
    /// example "Atualizacao-do-jogo\bin\a.dll" becomes "Jogo/bin/a.dll". The manifest and Launcher
    /// paths keep their names, and anything else throws.
    /// </summary>
    public static string Target(string path) {
        path = path.Replace('\\','/');
        if (path == Manifest || path.StartsWith("Launcher/", StringComparison.Ordinal)) return path;
        // Substring(20) drops the 19-character game folder name plus its slash.
        if (path.StartsWith(GameFolder+"/", StringComparison.Ordinal)) return "Jogo/" + path.Substring(20);
        throw new InvalidDataException("Arquivo fora do conteúdo da cidade.");
    }
    /// <summary>
    /// Enforces the rules every receipt must keep: 2 to 10,000 entries, 64-hex-digit hashes,
    /// targets that resolve inside root, no two entries mapping to the same target ignoring case,
    /// and the manifest plus both Launcher JSON files present.
    /// </summary>
    static void ValidateFiles(FileHash[] files, string root) {
        if (files == null || files.Length < 2 || files.Length > EntryLimit) throw new InvalidDataException("Lista de reparo inválida.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files) {
            if (f == null || !Regex.IsMatch(f.sha256 ?? "","^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Hash inválido na lista de reparo.");
            string t = Target(f.path); PackageInstaller.SafePath(root, t);
            if (!seen.Add(t)) throw new InvalidDataException("Arquivo duplicado na lista de reparo.");
        }
        if (!seen.Contains(Manifest) || !seen.Contains("Launcher/connection.json") || !seen.Contains("Launcher/compatibility.json")) throw new InvalidDataException("O pacote não tem os dados de verificação da cidade.");
    }
    static string ReceiptPath(CityCatalog c, string library) {
        return PackageInstaller.SafePath(Path.Combine(library,"RepairMetadata"), c.sha256 + ".dat");
    }
    /// <summary>
    /// Returns null on any unreadable, foreign-user, oversized, mismatched or invalid receipt, so
    /// the caller falls back to downloading instead of failing.
    /// </summary>
    static RepairReceipt ReadReceipt(CityCatalog c, string library, string root) {
        try {
            string p = ReceiptPath(c, library);
            if (!File.Exists(p) || new FileInfo(p).Length > MetadataLimit + (1<<15)) return null;
            byte[] j = ProtectedData.Unprotect(File.ReadAllBytes(p), Entropy, DataProtectionScope.CurrentUser);
            var r = PackageInstaller.Json.Deserialize<RepairReceipt>(Encoding.UTF8.GetString(j));
            // Tying the receipt to the catalog's hash and size means a new package version
            // silently invalidates the old receipt.
            if (r == null || r.schema != 1 || r.hash != c.sha256 || r.bytes != c.bytes) return null;
            ValidateFiles(r.files, root); return r;
        } catch (CryptographicException) { return null; } catch (IOException) { return null; } catch (ArgumentException) { return null; } catch (InvalidOperationException) { return null; }
    }
    /// <summary>
    /// Writes to a uniquely named temp file and then replaces or moves it into place, so an
    /// existing receipt is swapped whole rather than rewritten in place; finally removes a leftover
    /// temp file if either step failed.
    /// </summary>
    static void SaveReceipt(RepairReceipt r, CityCatalog c, string library) {
        string p = ReceiptPath(c,library); Directory.CreateDirectory(Path.GetDirectoryName(p));
        string t = p+"."+Guid.NewGuid().ToString("N")+".tmp";
        try {
            File.WriteAllBytes(t, ProtectedData.Protect(Encoding.UTF8.GetBytes(PackageInstaller.Json.Serialize(r)), Entropy, DataProtectionScope.CurrentUser));
            if (File.Exists(p)) File.Replace(t,p,null); else File.Move(t,p);
        } finally { if (File.Exists(t)) File.Delete(t); }
    }
    static string Sha(Stream stream) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Opens the archive and rejects it unless both length and SHA-256 match the catalog, then
    /// rewinds the stream because hashing left it at the end. The caller owns the returned stream,
    /// and it is disposed here only on failure.
    /// </summary>
    static FileStream VerifiedArchive(string path, CityCatalog c, CancellationToken cancel) {
        cancel.ThrowIfCancellationRequested();
        var f = new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        try { if (f.Length != c.bytes || Sha(f) != c.sha256) throw new InvalidDataException("O pacote de reparo não passou na verificação."); cancel.ThrowIfCancellationRequested(); f.Position=0; return f; }
        catch { f.Dispose(); throw; }
    }
    /// <summary>
    /// Indexes file entries by their normalised zip name, skipping directory entries and rejecting
    /// oversized archives, paths escaping root, case-insensitive duplicates, negative sizes and a
    /// running total above ByteLimit.
    /// </summary>
    static Dictionary<string,ZipArchiveEntry> Entries(ZipArchive zip, string root) {
        var m = new Dictionary<string,ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase); long total=0;
        if (zip.Entries.Count > EntryLimit) throw new InvalidDataException("Pacote excessivo.");
        foreach (var e in zip.Entries) {
            if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) continue;
            string n=e.FullName.Replace('\\','/'); PackageInstaller.SafePath(root,n);
            // The upper 16 bits of ExternalAttributes hold the Unix mode, and type 0xA000 marks a
            // symbolic link, which is refused.
            if (m.ContainsKey(n) || ((e.ExternalAttributes>>16)&0xF000)==0xA000 || e.Length<0 || (total+=e.Length)>ByteLimit) throw new InvalidDataException("Conteúdo inválido no pacote.");
            m.Add(n,e);
        }
        return m;
    }
    static byte[] ReadMetadata(ZipArchiveEntry entry) {
        if (entry.Length < 1 || entry.Length > MetadataLimit) throw new InvalidDataException("Lista de arquivos inválida.");
        using (var s=entry.Open()) using (var m=new MemoryStream()) { PackageInstaller.CopyStream(s,m,entry.Length,CancellationToken.None,null); return m.ToArray(); }
    }
    /// <summary>
    /// Builds a receipt from the archive's manifest. The manifest may not list itself, so its own
    /// hash is computed from the bytes just read and appended. The receipt therefore also detects a
    /// tampered manifest on disk.
    /// </summary>
    static RepairReceipt ReadPackage(ZipArchive zip, CityCatalog c, string root) {
        var entries = Entries(zip,root);
        ZipArchiveEntry manifest;
        if (!entries.TryGetValue(Manifest, out manifest)) throw new InvalidDataException("Pacote sem lista de arquivos.");
        byte[] bytes = ReadMetadata(manifest);
        // A leading UTF-8 byte order mark is stripped before the JSON is parsed.
        string json = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        var manifestFiles = PackageInstaller.Json.Deserialize<FileHash[]>(json);
        if (manifestFiles == null || manifestFiles.Any(f => f==null || f.path==Manifest)) throw new InvalidDataException("Lista de arquivos inválida.");
        string hash; using(var m=new MemoryStream(bytes)) hash=Sha(m);
        var all = manifestFiles.Concat(new[]{new FileHash{path=Manifest,sha256=hash}}).ToArray();
        ValidateFiles(all, root);
        // Every listed path must exist in the archive, so Apply can index entries without a
        // missing-key check.
        foreach (var f in all) if (!entries.ContainsKey(f.path.Replace('\\','/'))) throw new InvalidDataException("Arquivo listado ausente no pacote: "+f.path);
        return new RepairReceipt{schema=1,hash=c.sha256,bytes=c.bytes,files=all};
    }
    /// <summary>
    /// Returns entries whose target is missing or whose lower-cased hash differs. Progress runs
    /// from 10 to 75 and is reported every 15 files; with 300 files, file 30 reports 10+30*65/300 =
    /// 16.
    /// </summary>
    static List<FileHash> Differences(RepairReceipt r, string root, CancellationToken cancel, Action<int,string> progress) {
        var changed=new List<FileHash>(); int n=0;
        foreach (var f in r.files) {
            cancel.ThrowIfCancellationRequested();
            string p=PackageInstaller.SafePath(root,Target(f.path));
            if (!File.Exists(p) || PackageInstaller.Hash(p)!=f.sha256.ToLowerInvariant()) changed.Add(f);
            if ((++n%15)==0) progress(10+n*65/r.files.Length, "Verificando arquivos da cidade: "+n+" / "+r.files.Length);
        }
        return changed;
    }
    public static int RepairArchive(string root, string archive, CityCatalog c, CancellationToken cancel, Action<int,string> progress) {
        using (var file=VerifiedArchive(archive,c,cancel)) using (var zip=new ZipArchive(file,ZipArchiveMode.Read)) {
            return Apply(root,zip,ReadPackage(zip,c,root),cancel,progress);
        }
    }
    sealed class Change {
        public string target, temp, backup, relative; public bool existed, committed; public FileAttributes attributes;
    }
    /// <summary>
    /// Returns the number of files replaced, or 0 when nothing differs. Differences is evaluated
    /// again here because RepairArchive is public and may be called without a prior check.
    /// </summary>
    static int Apply(string root, ZipArchive zip, RepairReceipt receipt, CancellationToken cancel, Action<int,string> progress) {
        var changed=Differences(receipt,root,cancel,progress);
        if (changed.Count==0) return 0;
        var entries=Entries(zip,root);
        // The timestamp plus GUID gives each run its own staging and backup folders, so runs never
        // collide.
        string id=DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N");
        string staging=PackageInstaller.SafePath(root,"RepairStaging/"+id), backupRoot="RepairBackups/"+id;
        var tx=new List<Change>(); Directory.CreateDirectory(staging);
        try {
            // Phase one: extract and hash-check every replacement before touching the
            // installation, so a corrupt entry aborts with nothing changed.
            foreach (var f in changed) {
                cancel.ThrowIfCancellationRequested();
                string rel=Target(f.path), temp=PackageInstaller.SafePath(staging,rel), target=PackageInstaller.SafePath(root,rel);
                Directory.CreateDirectory(Path.GetDirectoryName(temp));
                var e=entries[f.path.Replace('\\','/')];
                using (var s=e.Open()) using (var o=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { PackageInstaller.CopyStream(s,o,e.Length,cancel,null); o.Flush(true); }
                if (PackageInstaller.Hash(temp)!=f.sha256.ToLowerInvariant()) throw new InvalidDataException("Conteúdo de reparo corrompido: "+rel);
                // existed is sampled now and decides later whether commit uses Replace with a
                // backup or a plain Move, and whether rollback restores or deletes.
                tx.Add(new Change{target=target,temp=temp,relative=rel,backup=PackageInstaller.SafePath(root,backupRoot+"/"+rel),existed=File.Exists(target)});
            }
            // Phase two commits one file at a time, marking each as committed only after its swap
            // succeeds, so rollback touches only files actually changed. Progress goes from 80 up
            // to 99.
            for (int i=0;i<tx.Count;i++) {
                cancel.ThrowIfCancellationRequested(); var x=tx[i]; PackageInstaller.SafePath(root,x.relative);
                Directory.CreateDirectory(Path.GetDirectoryName(x.target));
                if (x.existed) {
                    Directory.CreateDirectory(Path.GetDirectoryName(x.backup));
                    // Read-only is cleared so File.Replace can overwrite the target; the saved
                    // attributes are reapplied if the replace throws and again during rollback.
                    x.attributes=File.GetAttributes(x.target); File.SetAttributes(x.target,x.attributes&~FileAttributes.ReadOnly);
                    try { File.Replace(x.temp,x.target,x.backup,true); } catch { File.SetAttributes(x.target,x.attributes); throw; }
                } else File.Move(x.temp,x.target);
                x.committed=true;
                progress(80+(i+1)*19/tx.Count, "Reparando arquivos da cidade: "+(i+1)+" / "+tx.Count);
            }
            cancel.ThrowIfCancellationRequested(); return tx.Count;
        } catch {
            // Rolls back in reverse commit order, restoring backups over replaced files and
            // deleting files that did not exist before.
            foreach (var x in tx.Where(x=>x.committed).Reverse()) {
                try { if (x.existed) { if (File.Exists(x.target)) File.Replace(x.backup,x.target,null,true); else File.Move(x.backup,x.target); File.SetAttributes(x.target,x.attributes); } else if (File.Exists(x.target)) File.Delete(x.target); }
                catch (Exception) { throw new IOException("O reparo foi interrompido. Há cópias dos arquivos anteriores em "+backupRoot+". Feche o jogo e use Verificar arquivos da cidade."); }
            }
            throw;
        } finally { if (Directory.Exists(staging)) PackageInstaller.RemoveOwned(staging,Path.Combine(root,"RepairStaging")); }
    }
    /// <summary>
    /// Returns the number of repaired files. The root must equal the catalog's installation path.
    /// The archive is downloaded at most once, either to build a missing receipt or to repair, and
    /// is reused when both are needed.
    /// </summary>
    public static int VerifyAndRepair(CityDefinition city, CityCatalog catalog, string token, string library, string root, CancellationToken cancel, Action<int,string> progress) {
        PackageInstaller.Validate(catalog,city);
        if (!string.Equals(Path.GetFullPath(root), Path.GetFullPath(PackageInstaller.InstallationPath(city,catalog,library)), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Pasta da cidade incorreta.");
        cancel.ThrowIfCancellationRequested(); progress(2,"Conferindo os componentes da cidade…");
        RepairReceipt receipt=ReadReceipt(catalog,library,root); string archive=null;
        if (receipt==null) {
            archive=PackageInstaller.Download(city,catalog,token,library,cancel,progress);
            using (var file=VerifiedArchive(archive,catalog,cancel)) using (var zip=new ZipArchive(file,ZipArchiveMode.Read)) receipt=ReadPackage(zip,catalog,root);
            SaveReceipt(receipt,catalog,library);
        }
        int fixedCount=0;
        // Differences runs here to decide whether a download is needed, and RepairArchive runs it
        // again against the archive.
        if (Differences(receipt,root,cancel,progress).Count>0) {
            progress(5,"Restaurando os arquivos necessários da cidade…");
            if (archive==null) archive=PackageInstaller.Download(city,catalog,token,library,cancel,progress);
            fixedCount=RepairArchive(root,archive,catalog,cancel,progress);
        }
        // Connection and install checks run even when nothing was repaired.
        PackageInstaller.VerifyConnection(root,city); PackageInstaller.VerifyInstall(root,cancel);
        progress(100, fixedCount==0 ? "Arquivos da cidade verificados." : fixedCount+" arquivo(s) da cidade reparado(s). Os anteriores foram guardados.");
        return fixedCount;
    }
}
