// Stands in for the player's own copy of the original game, the folder "Localizar meu jogo" picks.
using System;
using System.IO;
using System.Linq;
using System.Text;

static class OriginalGame
{
    public static int Run(string folder)
    {
        folder = Path.GetFullPath(folder);
        Write(Path.Combine(folder, "speed2.exe"), "Stand-in for the original game executable.\n");
        foreach (string data in new[] { "SOUND", "CARS", "TRACKS", "GLOBAL" })
            Write(Path.Combine(folder, data, "stand-in.txt"), "Stand-in game data: " + data + "\n");
        SpeechArchive(Path.Combine(folder, "SDATA", "sdat.viv"));
        Console.WriteLine(Path.Combine(folder, "speed2.exe"));
        return 0;
    }

    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text, Program.Utf8);
    }

    static void Be(BinaryWriter w, uint n) { w.Write(new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n }); }

    /// <summary>
    /// The same bytes as SpeechAssetsTests.Archive writes: a BIG4 header (big-endian size, count,
    /// table end), four one-byte speech entries, then their data.
    /// </summary>
    static void SpeechArchive(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string[] names = new[] { ".big", ".csi", ".evt", ".idx" }.Select(e => "speech/UG2_Speech" + e).ToArray();
        uint table = 16 + (uint)names.Sum(n => 9 + n.Length), size = table + (uint)names.Length;
        using (var f = File.Create(path)) using (var w = new BinaryWriter(f)) {
            w.Write(Encoding.ASCII.GetBytes("BIG4")); Be(w, size); Be(w, (uint)names.Length); Be(w, table);
            for (int i = 0; i < names.Length; i++) { Be(w, table + (uint)i); Be(w, 1); w.Write(Encoding.ASCII.GetBytes(names[i])); w.Write((byte)0); }
            w.Write(new byte[names.Length]);
        }
    }
}
