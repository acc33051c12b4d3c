/*
 * Decides whether a game folder contains usable speech audio and restores it from an original
 * installation. Speech counts as present either as an SDATA/sdat.viv archive whose directory lists
 * a full set under speech/, or as loose files in SPEECH or SOUND/SPEECH. A full set means one
 * language suffix with all four extensions. Repair copies the found files into the target through
 * temporary names and then requires the target to pass the same check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
public static class SpeechAssets {
    static readonly string[] Suffixes = new[]{"","_FR","_GR","_IT","_JP","_SP"}, Extensions = new[]{".big",".csi",".evt",".idx"};
    /// <summary>
    /// For example UG2_Speech_FR with .big, .csi, .evt and .idx all present completes the set.
    /// </summary>
    static bool Complete(HashSet<string> names,string prefix){ return Array.Exists(Suffixes,delegate(string s){ return Array.TrueForAll(Extensions,delegate(string e){ return names.Contains(prefix+"UG2_Speech"+s+e); }); }); }
    /// <summary>
    /// A short read throws EndOfStreamException, an IOException that ValidArchive turns into false.
    /// </summary>
    static uint BigEndian(BinaryReader r) { byte[] b=r.ReadBytes(4); if(b.Length!=4) throw new EndOfStreamException(); return ((uint)b[0]<<24)|((uint)b[1]<<16)|((uint)b[2]<<8)|b[3]; }
    public static bool ValidArchive(string path) {
        if(!File.Exists(path)) return false;
        try { using(FileStream fs=File.OpenRead(path)) using(BinaryReader r=new BinaryReader(fs)) {
            string magic=System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)); if(magic!="BIG4" && magic!="BIGF") return false;
            // Header fields after the magic are total size, entry count and the offset where the
            // directory ends, all big-endian.
            uint size=BigEndian(r), count=BigEndian(r), first=BigEndian(r);
            // The declared size must equal the real file length.
            if(size!=fs.Length || count<4 || count>10000 || first<16 || first>4194304 || first>size) return false;
            HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each entry needs room for two 4-byte numbers plus a terminator before the directory
            // end; names must be printable ASCII, at most 260 bytes and NUL-terminated; entries
            // pointing outside the data, rooted names or "."/".." segments reject the archive, and
            // empty entries are not counted.
            for(uint i=0;i<count;i++) { if(fs.Position+9>first) return false; uint offset=BigEndian(r), length=BigEndian(r); System.Text.StringBuilder name=new System.Text.StringBuilder(); bool terminated=false; for(int j=0;j<260 && fs.Position<first;j++) { byte b=r.ReadByte(); if(b==0) { terminated=true; break; } if(b<32 || b>126) return false; name.Append((char)b); } if(!terminated || offset<first || (long)offset+length>size) return false; string n=name.ToString().Replace('\\','/'); if(n.StartsWith("/") || Array.Exists(n.Split('/'),delegate(string part){return part==".." || part=="." ;})) return false; if(length!=0) names.Add(n); }
            return Complete(names,"speech/");
        } } catch(IOException) { return false; }
    }
    static string[] Sources(string game) {
        // The archive is preferred and becomes the only source.
        string big=PackageInstaller.SafePath(game,"SDATA/sdat.viv"); if(ValidArchive(big)) return new[]{"SDATA/sdat.viv"};
        foreach(var d in new[]{"SPEECH","SOUND/SPEECH"}) { string dir=PackageInstaller.SafePath(game,d); if(!Directory.Exists(dir)) continue;
            HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only non-empty files count toward the set.
            foreach(string p in Directory.GetFiles(dir)) { string safe=PackageInstaller.SafePath(game,d+"/"+Path.GetFileName(p)); if(new FileInfo(safe).Length>0) names.Add(Path.GetFileName(safe)); }
            // Only files with the four speech extensions are returned, as paths relative to the
            // game folder.
            if(Complete(names,"")) return names.Where(n=>Extensions.Contains(Path.GetExtension(n).ToLowerInvariant())).Select(n=>d+"/"+n).ToArray();
        }
        return new string[0];
    }
    public static bool Available(string game) { return Sources(game).Length>0; }
    public static void Require(string game) { if(!Available(game)) throw PreparationDiagnostics.Mark(new InvalidDataException("Faltam arquivos de fala (SDATA\\sdat.viv). Restaure o NFSU2 completo e use Localizar meu jogo."),"source_game","missing_speech"); }
    public static void Repair(string original,string target,System.Threading.CancellationToken cancel,Action<int,string> progress) {
        cancel.ThrowIfCancellationRequested();
        // Nothing is copied when the target already has speech.
        if(Available(target)) return;
        string[] sources=Sources(original);
        // With no sources Require throws the missing-speech error.
        if(sources.Length==0) Require(original);
        else {
            progress(10,"Restaurando os arquivos de fala do seu jogo original…");
            // Each file is written to a unique temporary name, flushed, then moved or swapped in,
            // keeping any existing file as a backup; the finally block removes a temporary left by
            // a failure.
            foreach(string source in sources) { cancel.ThrowIfCancellationRequested(); string from=PackageInstaller.SafePath(original,source), to=PackageInstaller.SafePath(target,source); Directory.CreateDirectory(Path.GetDirectoryName(to)); string temp=PackageInstaller.SafePath(target,source+".repair-"+Guid.NewGuid().ToString("N")); try { using(FileStream input=File.OpenRead(from)) using(FileStream output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { PackageInstaller.CopyStream(input,output,input.Length,cancel,null); output.Flush(true); } cancel.ThrowIfCancellationRequested(); if(File.Exists(to)) File.Replace(temp,to,to+".before-audio-repair-"+Guid.NewGuid().ToString("N")); else File.Move(temp,to); } finally { if(File.Exists(temp)) File.Delete(temp); } }
            // Confirms that the target now passes the same check.
            Require(target);
        }
    }
}
