/*
 * Keeps one RSA owner key per server on this Windows user account and signs messages with it.
 * Create generates a 3072-bit pair, passes the private key XML to Store and returns only the
 * public key XML. Store encrypts the bytes with DPAPI for the current user, using the server id as
 * entropy. Sign reads and decrypts the same file and returns a Base64 SHA-256 signature. KeyPath
 * supplies the file location to all three.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed class CityCatalog { public string server_id, city, name, version, package_url, sha256, launcher_url; public long bytes; public int online, capacity, min_launcher; }
public sealed class FileHash { public string path, sha256; }
public sealed class Compat { public FileHash[] files; }
public sealed class UmpSettings { public string original, library; }
public static class OwnerIdentity
{
    public static string KeyPath(string serverId)
    {
        // The id must be exactly 32 lowercase hex characters, and null is checked as empty, so it
        // fails. This also keeps path separators out of the file name.
        if (!Regex.IsMatch(serverId ?? "", "^[0-9a-f]{32}$")) throw new InvalidDataException("Servidor invalido.");
        var root = Environment.GetEnvironmentVariable("TURBOCITY_OWNER_KEY_ROOT");
        // An unset or empty override variable falls back to the per-user local application data
        // folder.
        if (string.IsNullOrEmpty(root)) root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NFSU2RP", "OwnerKeys");
        return Path.Combine(root, serverId + ".dpapi");
    }
    public static string Create(string serverId)
    {
        // The existing file is checked before any key is generated.
        var p = KeyPath(serverId); if (File.Exists(p)) throw new InvalidOperationException("Chave existente. Nao sera substituida.");
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        using (var rsa = new RSACryptoServiceProvider(3072))
        {
            // The pair is not kept in a key container, so the DPAPI file is its only stored copy.
            rsa.PersistKeyInCsp = false;
            byte[] pair = Encoding.UTF8.GetBytes(rsa.ToXmlString(true));
            // The private key bytes are zeroed after storing, even when Store throws.
            try { Store(serverId, pair); } finally { Array.Clear(pair, 0, pair.Length); }
            return rsa.ToXmlString(false);
        }
    }
    public static void Store(string serverId, byte[] raw)
    {
        var p = KeyPath(serverId); Directory.CreateDirectory(Path.GetDirectoryName(p));
        // Because the server id is the entropy, a file renamed to another id's path will not
        // decrypt.
        byte[] protectedData = ProtectedData.Protect(raw, Encoding.UTF8.GetBytes(serverId), DataProtectionScope.CurrentUser);
        FileStream s;
        try {
        var access = new System.Security.AccessControl.FileSecurity(); access.SetAccessRuleProtection(true, false);
        access.SetOwner(WindowsIdentity.GetCurrent().User);
        access.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(WindowsIdentity.GetCurrent().User, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        // CreateNew throws if the file already exists, so a stored key is never overwritten, even
        // when Store is called directly. The ACL drops inherited rules and grants only the current
        // user; a runtime without Windows ACLs (Mono) throws NotImplementedException, and the file
        // is then created the same way without one.
        s = new FileStream(p, FileMode.CreateNew, System.Security.AccessControl.FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, access);
        } catch (NotImplementedException) { s = new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
        using (s) { s.Write(protectedData, 0, protectedData.Length); s.Flush(true); }
    }
    public static string Sign(string serverId, string message)
    {
        var p = KeyPath(serverId);
        if (!File.Exists(p)) throw new InvalidOperationException("A chave do proprietario nao esta neste Windows. Use seu computador de administrador.");
        byte[] stored = File.ReadAllBytes(p);
        // Oversized files are rejected before decryption is attempted.
        if (stored.Length > 16384) throw new InvalidDataException("Chave invalida.");
        byte[] xml = ProtectedData.Unprotect(stored, Encoding.UTF8.GetBytes(serverId), DataProtectionScope.CurrentUser);
        try { using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(Encoding.UTF8.GetString(xml)); return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(message), CryptoConfig.MapNameToOID("SHA256"))); } }
        finally { Array.Clear(xml, 0, xml.Length); }
    }
    /// <summary>
    /// BitConverter yields uppercase pairs such as "AB-CD"; these become "abcd", so a SHA-256
    /// result is always 64 lowercase hex characters.
    /// </summary>
    public static string Sha(string text) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }
}
