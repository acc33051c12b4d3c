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
    public string Slug, Version, FileName, Sha256;
    public byte[] Data;
    public long Bytes;

    public static string Sha(byte[] data)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Builds the zip from source/Atualizacao-do-jogo plus the city's Launcher files. Entry times
    /// are fixed, so the same content always gives the same zip and the same hash.
    /// </summary>
    public static CityPackage Build(CityDefinition city, string version, string source, string origin)
    {
        var p = new CityPackage { City = city, Version = version, Slug = city.Name.ToLowerInvariant().Replace(" ", "") };
        p.FileName = p.Slug + "-" + version + ".zip";
        var entries = new List<KeyValuePair<string, byte[]>>();
        string game = Path.Combine(source, "Atualizacao-do-jogo");
        foreach (string file in Directory.GetFiles(game, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            entries.Add(Entry("Atualizacao-do-jogo/" + file.Substring(game.Length + 1).Replace('\\', '/'), File.ReadAllBytes(file)));
        // compatibility.json names files as they lie under the installed game folder.
        var compat = new { files = entries.Select(e => new { path = e.Key.Substring("Atualizacao-do-jogo/".Length), sha256 = Sha(e.Value) }).ToArray() };
        entries.Add(Entry("Launcher/connection.json", Text(new { server_id = city.ServerId, url = origin })));
        entries.Add(Entry("Launcher/compatibility.json", Text(compat)));
        // The city client is this same exe started with no arguments.
        entries.Add(Entry("Launcher/BayviewRP.exe", File.ReadAllBytes(typeof(CityPackage).Assembly.Location)));
        entries.Add(Entry("arquivos-pacote.json", Text(entries.Select(e => new { path = e.Key, sha256 = Sha(e.Value) }).ToArray())));
        // Kept in memory, so another server started from the same build cannot change it.
        using (var memory = new MemoryStream()) {
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (var e in entries) {
                    ZipArchiveEntry entry = zip.CreateEntry(e.Key, CompressionLevel.Optimal);
                    entry.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using (Stream s = entry.Open()) s.Write(e.Value, 0, e.Value.Length);
                }
            p.Data = memory.ToArray();
        }
        p.Bytes = p.Data.Length; p.Sha256 = Sha(p.Data);
        return p;
    }

    static KeyValuePair<string, byte[]> Entry(string name, byte[] data) { return new KeyValuePair<string, byte[]>(name, data); }
    static byte[] Text(object value) { return Program.Utf8.GetBytes(Program.Json.Serialize(value)); }
}
