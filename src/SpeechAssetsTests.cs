/*
 * Tests speech-archive validation and repair against small synthetic BIG4 archives built on disk.
 * Run executes the cases in a fixed order on a shared source folder and target folder, and several
 * cases rely on files left by earlier ones. Examples: the truncation case cuts the archive written
 * by the case before it, and the backup case expects the "damaged" file written by the
 * cancellation case. The test callback receives a case name and body, and rejects runs an action
 * that is expected to fail.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
public static class SpeechAssetsTests {
    /// <summary>
    /// Writes n as four bytes, most significant first, so the archive header and entry fields are
    /// big-endian.
    /// </summary>
    static void Be(BinaryWriter w, uint n) { w.Write(new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n }); }
    static readonly string[] Ext = new[] { ".big", ".csi", ".evt", ".idx" };
    static void Archive(string path, string suffix, bool missing) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // With missing set, only the first three extensions are used, so the ".idx" entry is left
        // out.
        var names = Ext.Take(missing ? 3 : 4).Select(e => "speech/UG2_Speech" + suffix + e).ToArray();
        // Each entry takes 9 bytes plus its name: a 4-byte offset, a 4-byte size and a null
        // terminator. For the English archive, each of the four names is 21 characters, giving 16
        // + 4 × 30 = 136 for table and 140 for dataPosition.
        uint table = 16 + (uint)names.Sum(n => 9 + n.Length), dataPosition = table + (uint)names.Length;
        using (var f = File.Create(path)) using (var w = new BinaryWriter(f)) {
            // Header order is the magic, then dataPosition (which equals the total file length),
            // then the entry count, then table.
            w.Write(System.Text.Encoding.ASCII.GetBytes("BIG4")); Be(w, dataPosition); Be(w, (uint)names.Length); Be(w, table);
            // Entry i points one byte past the previous entry and has size 1, so the entries' data
            // fills the bytes from table up to dataPosition.
            for (int i = 0; i < names.Length; i++) { Be(w, table + (uint)i); Be(w, 1); w.Write(System.Text.Encoding.ASCII.GetBytes(names[i])); w.Write((byte)0); }
            // Writes one zero byte per entry, which makes the file exactly dataPosition bytes
            // long.
            w.Write(new byte[names.Length]);
        }
    }
    public static void Run(string root, Action<string, Action> test, Action<Action> rejects) {
        string src = Path.Combine(root, "audio-source"), dst = Path.Combine(root, "audio-target"); Directory.CreateDirectory(src); Directory.CreateDirectory(dst);
        string a = Path.Combine(src, "SDATA", "sdat.viv");
        test("Missing speech data is rejected before game launch", () => rejects(() => SpeechAssets.Require(src)));
        test("English BIG4 speech archive accepted", () => { Archive(a, "", false); SpeechAssets.Require(src); });
        test("Localized speech bank accepted", () => { Archive(a, "_SP", false); SpeechAssets.Require(src); });
        // Cutting one byte leaves the last entry's data past the end of the file and the header
        // length larger than the file size.
        test("Truncated archive rejected", () => { using (var f = new FileStream(a, FileMode.Open, FileAccess.Write)) f.SetLength(f.Length - 1); rejects(() => SpeechAssets.Require(src)); });
        test("Missing companion file rejected", () => { Archive(a, "", true); rejects(() => SpeechAssets.Require(src)); });
        test("Repair restores an existing city without changing original", () => { Archive(a, "", false); string before = PackageInstaller.Hash(a); string save = Path.Combine(dst, "save.dat"); File.WriteAllText(save, "preserve"); SpeechAssets.Repair(src, dst, CancellationToken.None, (n, s) => { }); if (PackageInstaller.Hash(a) != before || PackageInstaller.Hash(Path.Combine(dst, "SDATA", "sdat.viv")) != before || File.ReadAllText(save) != "preserve") throw new Exception("Repair changed unrelated data"); });
        test("Healthy city is not overwritten", () => { string installed = PackageInstaller.Hash(Path.Combine(dst, "SDATA", "sdat.viv")); Archive(a, "_FR", false); SpeechAssets.Repair(src, dst, CancellationToken.None, (n, s) => { }); if (PackageInstaller.Hash(Path.Combine(dst, "SDATA", "sdat.viv")) != installed) throw new Exception("Healthy audio replaced"); });
        test("Cancellation leaves damaged city audio untouched", () => { string target = Path.Combine(dst, "SDATA", "sdat.viv"); File.WriteAllText(target, "damaged"); var c = new CancellationTokenSource(); c.Cancel(); rejects(() => SpeechAssets.Repair(src, dst, c.Token, (n, s) => { })); if (File.ReadAllText(target) != "damaged") throw new Exception("Cancelled repair changed data"); });
        test("Damaged city repaired with recoverable backup", () => {
            SpeechAssets.Repair(src, dst, CancellationToken.None, (n, s) => { });
            SpeechAssets.Require(dst);
            var backups = Directory.GetFiles(Path.Combine(dst, "SDATA"), "*.before-audio-repair-*");
            if (backups.Length != 1 || File.ReadAllText(backups[0]) != "damaged") throw new Exception("Backup missing");
        });
        // Only the four Italian files exist under s, so GameFiles must report every one of them.
        test("Loose speech copied by game inventory", () => { string s = Path.Combine(root, "loose-audio"); Directory.CreateDirectory(Path.Combine(s, "SPEECH")); foreach (var e in Ext) File.WriteAllText(Path.Combine(s, "SPEECH", "UG2_Speech_IT" + e), "sample"); SpeechAssets.Require(s); if (PackageInstaller.GameFiles(s).Count() != 4) throw new Exception("Loose audio omitted from copy"); });
        test("Previously installed city receives audio repair through Install", () => {
            var fixture = CityRepairTests.Create(root); string lib = fixture.library, expected = fixture.root;
            string original = Path.Combine(root, "original"); Directory.CreateDirectory(original);
            foreach (var folder in new[] { "SOUND", "CARS", "TRACKS", "GLOBAL" }) Directory.CreateDirectory(Path.Combine(original, folder));
            File.WriteAllText(Path.Combine(original, "speed2.exe"), "test-game");
            Archive(Path.Combine(original, "SDATA", "sdat.viv"), "", false);
            // The fixture's existing city must be detected and returned, not a fresh install
            // location.
            string actual = PackageInstaller.Install(fixture.catalog, "", original, lib, CancellationToken.None, (n, s) => { });
            if (actual != expected) throw new Exception("Existing city not reused");
            SpeechAssets.Require(Path.Combine(expected, "Jogo"));
        });
    }
}
