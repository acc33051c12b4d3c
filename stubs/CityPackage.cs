// Stands in for a city's release package: the zip the platform serves and the launcher installs.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

sealed class CityPackage
{
    public CityDefinition City;
    public string Slug, Version, FileName, Path, Sha256;
    public long Bytes;

    public static string Sha(byte[] data)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Builds the zip from source/Atualizacao-do-jogo plus the city's Launcher files. Entry times
    /// are fixed, so the same content always gives the same zip and the same hash.
    /// </summary>
    public static CityPackage Build(CityDefinition city, string version, string source, string folder, string origin)
    {
        var p = new CityPackage { City = city, Version = version, Slug = city.Name.ToLowerInvariant().Replace(" ", "") };
        p.FileName = p.Slug + "-" + version + ".zip";
        p.Path = System.IO.Path.Combine(folder, p.FileName);
        var entries = new List<KeyValuePair<string, byte[]>>();
        string game = System.IO.Path.Combine(source, "Atualizacao-do-jogo");
        foreach (string file in Directory.GetFiles(game, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            entries.Add(Entry("Atualizacao-do-jogo/" + file.Substring(game.Length + 1).Replace('\\', '/'), File.ReadAllBytes(file)));
        // compatibility.json names files as they lie under the installed game folder.
        var compat = new { files = entries.Select(e => new { path = e.Key.Substring("Atualizacao-do-jogo/".Length), sha256 = Sha(e.Value) }).ToArray() };
        entries.Add(Entry("Launcher/connection.json", Text(new { server_id = city.ServerId, url = origin })));
        entries.Add(Entry("Launcher/compatibility.json", Text(compat)));
        // The city client is this same exe started with no arguments.
        entries.Add(Entry("Launcher/BayviewRP.exe", File.ReadAllBytes(typeof(CityPackage).Assembly.Location)));
        entries.Add(Entry("arquivos-pacote.json", Text(entries.Select(e => new { path = e.Key, sha256 = Sha(e.Value) }).ToArray())));
        Directory.CreateDirectory(folder);
        string temp = p.Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (ZipArchive zip = ZipFile.Open(temp, ZipArchiveMode.Create))
                foreach (var e in entries) {
                    ZipArchiveEntry entry = zip.CreateEntry(e.Key, CompressionLevel.Optimal);
                    entry.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using (Stream s = entry.Open()) s.Write(e.Value, 0, e.Value.Length);
                }
            if (File.Exists(p.Path)) File.Delete(p.Path);
            File.Move(temp, p.Path);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
        byte[] zipBytes = File.ReadAllBytes(p.Path);
        p.Bytes = zipBytes.Length; p.Sha256 = Sha(zipBytes);
        return p;
    }

    static KeyValuePair<string, byte[]> Entry(string name, byte[] data) { return new KeyValuePair<string, byte[]>(name, data); }
    static byte[] Text(object value) { return Program.Utf8.GetBytes(Program.Json.Serialize(value)); }
}
