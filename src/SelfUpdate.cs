/*
 * Finds, downloads, verifies and installs newer launcher builds described by a signed release
 * record. Check fetches and parses the record. Prepare downloads the payload into a transaction
 * folder Updates/<id>, verifies it and stores payload.exe with release.json. Begin records the
 * running build in state.json, copies the installed launcher to updater.exe and starts that copy
 * with --apply-update. Apply, running as that copy, waits for the old process to end, swaps the
 * payload into Target under the named mutex, starts the new build with --updated and waits for its
 * Acknowledge; on failure it restores the previous file and records why.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

public static class SelfUpdate {
    public const string MutexName = @"Local\UndergroundMultiplayer-Launcher";
    public static string Target { get { return PackageInstaller.SafePath(PackageInstaller.Data, "UndergroundMultiplayer.exe"); } }
    public static int CurrentVersion { get { return VersionOf(Application.ExecutablePath); } }
    public static int VersionOf(string path) {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        if (info.FileMajorPart != 1 || info.FileMinorPart != 0 || info.FilePrivatePart != 0) throw new InvalidDataException("Versão do launcher inválida.");
        return info.FileBuildPart;
    }
    static string Local(string relative) { return PackageInstaller.SafePath(PackageInstaller.Data, relative); }
    /// <summary>
    /// Ids must be exactly 32 lowercase hex characters, the Guid "N" form, so an id read from the
    /// command line can hold no separators or dots.
    /// </summary>
    static string Tx(string id) { if (!Regex.IsMatch(id ?? "", "^[a-f0-9]{32}$")) throw new InvalidDataException("Atualização inválida."); return Local("Updates/" + id); }
    static string Item(string id, string name) { return PackageInstaller.SafePath(Tx(id), name); }
    /// <summary>
    /// The signed bytes are a fixed header line followed by version, byte count, hash and url
    /// joined by newlines, with numbers in invariant culture; changing the order or format breaks
    /// verification of every published signature.
    /// </summary>
    public static byte[] Payload(LauncherRelease r) { return Encoding.UTF8.GetBytes("UMP-LAUNCHER-RELEASE-1\n" + r.version.ToString(CultureInfo.InvariantCulture) + "\n" + r.bytes.ToString(CultureInfo.InvariantCulture) + "\n" + r.sha256 + "\n" + r.url); }
    public static void Validate(LauncherRelease r) {
        // Field checks run before the signature: version 138 to 999999, size 4096 to 20971520
        // bytes, a 64-character lowercase hex hash, and a url that must equal the fixed download
        // prefix plus "-v{version}.exe", so version 150 needs a url ending in "-v150.exe".
        if (r == null || r.schema != 1 || r.version < 138 || r.version > 999999 || r.bytes < 4096 || r.bytes > 20971520 || !Regex.IsMatch(r.sha256 ?? "", "^[a-f0-9]{64}$") || r.url != "https://203.0.113.10/downloads/releases/UndergroundMultiplayer-v" + r.version.ToString(CultureInfo.InvariantCulture) + ".exe") throw new InvalidDataException("A atualização não passou na verificação de origem.");
        // A failed RSA SHA-256 check, unusable key material or a non-base64 signature all surface
        // as the same InvalidDataException.
        try { using (RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp=false; rsa.FromXmlString(ReleaseKey.Xml); if (!rsa.VerifyData(Payload(r), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(r.signature ?? ""))) throw new CryptographicException(); } }
        catch (CryptographicException) { throw new InvalidDataException("A assinatura da atualização é inválida."); }
        catch (FormatException) { throw new InvalidDataException("A assinatura da atualização é inválida."); }
    }
    /// <summary>
    /// Validating first means an unsigned or malformed record is never reported as new.
    /// </summary>
    public static bool IsNew(LauncherRelease r, int current) { Validate(r); return r.version > current; }
    /// <summary>
    /// The length cap is applied before deserializing, and Validate also rejects a null result.
    /// </summary>
    public static LauncherRelease Parse(string raw) { if (raw.Length > 32768) throw new InvalidDataException("Resposta de atualização excessiva."); LauncherRelease r=PackageInstaller.Json.Deserialize<LauncherRelease>(raw); Validate(r); return r; }
    /// <summary>
    /// Redirects are off, so a 3xx reply fails the callers' status checks instead of being
    /// followed; caching is disabled so each check reaches the server.
    /// </summary>
    internal static HttpWebRequest Request(string url) { HttpWebRequest r=(HttpWebRequest)WebRequest.Create(url); r.Proxy=null; r.AllowAutoRedirect=false; r.Timeout=15000; r.ReadWriteTimeout=15000; r.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore); return r; }
    public static LauncherRelease Check(CancellationToken cancel) {
        HttpWebRequest req=Request(CityDirectory.Origin+"/downloads/launcher-update.json");
        // Cancellation aborts the request, which makes a pending GetResponse or Read throw.
        using (cancel.Register(delegate{req.Abort();}))
            using (HttpWebResponse response=(HttpWebResponse)req.GetResponse()){
                // An unknown length (-1) passes here; the read loop below enforces the 32768-byte
                // cap on bytes actually received.
                if (response.StatusCode!=HttpStatusCode.OK || response.ContentLength>32768) throw new IOException("Não foi possível consultar a atualização.");
                using (Stream input=response.GetResponseStream()) using (MemoryStream ms=new MemoryStream()) { byte[] buffer=new byte[4096]; int n; while((n=input.Read(buffer,0,buffer.Length))>0){ cancel.ThrowIfCancellationRequested(); if (ms.Length+n>32768) throw new InvalidDataException("Resposta excessiva."); ms.Write(buffer,0,n);} return Parse(Encoding.UTF8.GetString(ms.ToArray())); }
            }
    }
    public static bool GameRunning() { return Process.GetProcessesByName("speed2").Length>0 || Process.GetProcessesByName("BayviewRP").Length>0; }
    /// <summary>
    /// Any read failure, including a missing file, counts as not failed before.
    /// </summary>
    public static bool FailedBefore(LauncherRelease r) { try { return File.ReadAllText(Local("Updates/failed-release.txt"))==r.sha256; } catch { return false; } }
    /// <summary>
    /// The file must match the signed size, SHA-256 hash and embedded version; the record is
    /// revalidated first.
    /// </summary>
    public static void VerifyFile(LauncherRelease r,string file) { Validate(r); if (new FileInfo(file).Length!=r.bytes || PackageInstaller.Hash(file)!=r.sha256 || VersionOf(file)!=r.version) throw new InvalidDataException("Download incompleto ou alterado. Sua versão atual foi mantida."); }
    /// <summary>
    /// Returns the transaction id; progress runs 0 to 90 during download and reports 92 during
    /// verification.
    /// </summary>
    public static string Prepare(LauncherRelease r,CancellationToken cancel,Action<int,string> progress) {
        if (!IsNew(r,CurrentVersion)) throw new InvalidOperationException("O launcher já está atualizado.");
        if (GameRunning()) throw new IOException("Feche o jogo para atualizar o launcher.");
        string id=Guid.NewGuid().ToString("N"); Directory.CreateDirectory(Tx(id)); string partial=Item(id,"download.partial");
        try {
            HttpWebRequest req=Request(r.url); progress(0,"Baixando a atualização do launcher…");
            using(cancel.Register(delegate{req.Abort();}))
            using(HttpWebResponse response=(HttpWebResponse)req.GetResponse()){
                // The exact signed Content-Length is required, so a reply of unknown length is
                // rejected.
                if(response.StatusCode!=HttpStatusCode.OK || response.ContentLength!=r.bytes) throw new InvalidDataException("Tamanho da atualização incorreto.");
                // Downloaded bytes map to 0-90 progress: 5,000,000 of 10,000,000 bytes gives 45
                // and the label "50%".
                using(Stream input=response.GetResponseStream()) using(FileStream output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None)) PackageInstaller.CopyStream(input,output,r.bytes,cancel,delegate(long n){progress((int)(n*90/r.bytes),"Baixando o launcher: "+(n*100/r.bytes)+"%");});
            }
            // The file only gets the name payload.exe after verification, and release.json is
            // saved so later steps can re-parse and recheck it.
            cancel.ThrowIfCancellationRequested(); progress(92,"Verificando a atualização…"); VerifyFile(r,partial); File.Move(partial,Item(id,"payload.exe")); File.WriteAllText(Item(id,"release.json"),PackageInstaller.Json.Serialize(r)); return id;
        } catch { try { if (File.Exists(partial)) File.Delete(partial); } catch {} throw; }
    }
    public static void Begin(string id) {
        if (GameRunning()) throw new IOException("Feche o jogo para atualizar o launcher.");
        // The record and payload are checked again because the files on disk may have changed
        // since Prepare; the running executable must also be Target.
        LauncherRelease r=Parse(File.ReadAllText(Item(id,"release.json"))); VerifyFile(r,Item(id,"payload.exe")); if (!IsNew(r,CurrentVersion) || !SamePath(Application.ExecutablePath,Target)) throw new IOException("Reabra o launcher instalado e tente atualizar novamente.");
        // Apply compares this hash and version against both updater.exe and Target before
        // replacing anything.
        File.WriteAllText(Item(id,"state.json"),PackageInstaller.Json.Serialize(new LauncherUpdateState{oldHash=PackageInstaller.Hash(Target),oldVersion=CurrentVersion}));
        // The update runs from a copy so Target can be replaced while the helper runs; passing the
        // pid with the UTC start ticks lets WaitParent tell the launcher apart from a later
        // process that reuses its id.
        File.Copy(Target,Item(id,"updater.exe"),false); using(Process current=Process.GetCurrentProcess()) Start(Item(id,"updater.exe"),"--apply-update "+id+" "+current.Id+" "+current.StartTime.ToUniversalTime().Ticks);
    }
    internal static bool SamePath(string a,string b) { return string.Equals(Path.GetFullPath(a),Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase); }
    static Process Start(string exe,string args){ return Process.Start(new ProcessStartInfo{FileName=exe,Arguments=args,WorkingDirectory=Path.GetDirectoryName(exe),UseShellExecute=false}); }
    /// <summary>
    /// Waits up to 10 s; an abandoned mutex counts as acquired; on success the caller must release
    /// and dispose it.
    /// </summary>
    static Mutex Lock() { Mutex m=new Mutex(false,MutexName); bool ok=false; try{ try{ ok=m.WaitOne(10000); }catch(AbandonedMutexException){ ok=true; } if(!ok) throw new IOException("Outro launcher está aberto. Tente atualizar depois."); return m; } catch { m.Dispose(); throw; } }
    /// <summary>
    /// A matching process must be running Target and gets 30 s to exit.
    /// </summary>
    static void WaitParent(int pid,long ticks) {
        // A different start time means the parent already exited and the id was reused.
        // ArgumentException means no such process exists; InvalidOperationException that it
        // exited while being read.
        try { using(Process p=Process.GetProcessById(pid)) { if (p.StartTime.ToUniversalTime().Ticks!=ticks) return; if (!SamePath(p.MainModule.FileName,Target)) throw new IOException("Processo de atualização inválido."); if (!p.WaitForExit(30000)) throw new IOException("Feche o launcher para concluir a atualização."); } }
        catch (ArgumentException) { } catch (InvalidOperationException) { }
    }
    /// <summary>
    /// Called by the new build started with --updated: it verifies Target against the release, then
    /// writes the hash to ready.txt, which Apply polls.
    /// </summary>
    public static void Acknowledge(string id) { if(!SamePath(Application.ExecutablePath,Target)) throw new IOException("Instalação inválida."); LauncherRelease r=Parse(File.ReadAllText(Item(id,"release.json"))); VerifyFile(r,Target); File.WriteAllText(Item(id,"ready.txt"),r.sha256); }
    /// <summary>
    /// Best effort: failed-release.txt lets FailedBefore recognise this hash, and last-error.txt is
    /// shown once through LastError.
    /// </summary>
    static void RecordFailure(string id,LauncherRelease r,Exception ex) {
        try { Directory.CreateDirectory(Tx(id)); if(r!=null) File.WriteAllText(Local("Updates/failed-release.txt"),r.sha256); File.WriteAllText(Item(id,"result.txt"),"FAILED: "+ex.ToString()); File.WriteAllText(Local("Updates/last-error.txt"),"A atualização não iniciou. A versão anterior foi mantida. Tente Verificar atualizações novamente."); }
        catch {}
    }
    /// <summary>
    /// The message is returned once; the file is deleted after reading.
    /// </summary>
    public static string LastError() { try { string f=Local("Updates/last-error.txt"); if(!File.Exists(f)) return null; string m=File.ReadAllText(f); File.Delete(f); return m; } catch { return null; } }
    /// <summary>
    /// Returns 0 on confirmed success and 1 otherwise.
    /// </summary>
    public static int Apply(string id,int parent,long ticks) {
        LauncherRelease r=null; bool replaced=false, reopened=false; Process opened=null; string previous=null; LauncherUpdateState state=null;
        try {
        try {
            // reopened turns true only after the parent wait, so a failure before that point
            // starts no other launcher.
            if(!SamePath(Application.ExecutablePath,Item(id,"updater.exe"))) throw new IOException("Auxiliar de atualização inválido."); WaitParent(parent,ticks); reopened=true;
            // The helper's own hash must equal the recorded old hash, which ties it to the copy
            // Begin made.
            r=Parse(File.ReadAllText(Item(id,"release.json"))); state=PackageInstaller.Json.Deserialize<LauncherUpdateState>(File.ReadAllText(Item(id,"state.json"))); if(state==null || !Regex.IsMatch(state.oldHash??"","^[a-f0-9]{64}$") || r.version<=state.oldVersion || PackageInstaller.Hash(Application.ExecutablePath)!=state.oldHash) throw new IOException("Estado de atualização inválido."); previous=Item(id,"previous.exe");
            // Under the mutex, Target must still be the recorded old build and the payload must
            // verify again; File.Replace then installs it and keeps the old file as previous.exe.
            using(Mutex m=Lock()) { try { if (GameRunning()) throw new IOException("A atualização foi adiada porque o jogo está aberto."); if(PackageInstaller.Hash(Target)!=state.oldHash || VersionOf(Target)!=state.oldVersion) throw new IOException("O launcher mudou durante a atualização."); VerifyFile(r,Item(id,"payload.exe")); File.Replace(Item(id,"payload.exe"),Target,previous); replaced=true; } finally { m.ReleaseMutex(); } }
            opened=Start(Target,"--updated "+id); Stopwatch wait=Stopwatch.StartNew(); bool confirmed=false;
            // Polls every 100 ms for up to 30 s, and stops early if the new launcher exits. A read
            // that meets the new launcher still writing ready.txt waits for the next poll.
            while(wait.ElapsedMilliseconds<30000) { try { if(File.Exists(Item(id,"ready.txt")) && File.ReadAllText(Item(id,"ready.txt"))==r.sha256) { confirmed=true; break; } } catch(IOException) {} if(opened.HasExited) break; Thread.Sleep(100); }
            // Reached on timeout, or when the new build exited without writing the expected hash.
            if(!confirmed) throw new IOException("A nova versão não confirmou a inicialização.");
            File.WriteAllText(Item(id,"result.txt"),"SUCCESS v"+r.version); return 0;
        } catch(Exception ex) {
            // Rollback kills the new instance and restores previous.exe only if both files still
            // hold the expected hashes, keeping the rejected build as failed.exe before restarting
            // Target with --update-recovered.
            try { if(opened!=null && !opened.HasExited) { opened.Kill(); opened.WaitForExit(10000); } if(replaced) { using(Mutex m=Lock()) { try { if(PackageInstaller.Hash(previous)!=state.oldHash || PackageInstaller.Hash(Target)!=r.sha256) throw new IOException("Arquivos modificados durante a restauração."); File.Replace(previous,Target,Item(id,"failed.exe")); } finally { m.ReleaseMutex(); } } } RecordFailure(id,r,ex); if(reopened && File.Exists(Target)) Start(Target,"--update-recovered"); }
            catch(Exception ex2) { RecordFailure(id,r,ex2); MessageBox.Show("Não foi possível concluir a atualização. Reabra o Underground Multiplayer.\n"+ex2.Message,"Underground Multiplayer"); }
            return 1;
        }
        } finally { if(opened!=null) opened.Dispose(); }
    }
    /// <summary>
    /// Returns false when already running from Target; otherwise makes sure Target holds at least
    /// this build and returns true.
    /// </summary>
    public static bool InstallCanonical() {
        Directory.CreateDirectory(PackageInstaller.Data); if(SamePath(Application.ExecutablePath,Target)) return false;
        // The copy goes to a unique temporary name and is hash-checked before it takes Target's
        // place; an existing Target is kept as a uniquely named backup.
        if(!File.Exists(Target) || CurrentVersion>VersionOf(Target)) { string src=Local("launcher-install-"+Guid.NewGuid().ToString("N")+".exe"); File.Copy(Application.ExecutablePath,src,false); if(PackageInstaller.Hash(src)!=PackageInstaller.Hash(Application.ExecutablePath)) throw new IOException("Cópia do launcher incompleta."); if(File.Exists(Target)) { string backup=Local("launcher-before-install-"+Guid.NewGuid().ToString("N")+".exe"); File.Replace(src,Target,backup); } else File.Move(src,Target); }
        return true;
    }
    public static void OpenInstalled() { Start(Target,""); }
}
