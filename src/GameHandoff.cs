/*
 * Passes a session token to another process through a single-use file in the user's local
 * application data. Write serializes the token, server id, endpoint and issue time to JSON, seals
 * it with DPAPI for the current user, and stores it under a random name. Read accepts only a
 * 32-hex-digit name directly in that folder, deletes the file before decrypting, and returns the
 * data only when it is under two minutes old and matches the given server id and endpoint. Both
 * sides use the same Entropy bytes, and Unprotect fails if these differ.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public sealed class HandoffData { public string token; public string server_id; public string endpoint; public long issued; }
public static class GameHandoff {
    public static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"UndergroundMultiplayer","Transfers");
    private static byte[] Entropy=Encoding.UTF8.GetBytes("UMP-HANDOFF-1");
    public static string Write(string token,string id,string endpoint){
        // Guid "N" format gives 32 lowercase hex digits, exactly the name Read demands, and
        // CreateNew below will not overwrite an existing file.
        Directory.CreateDirectory(Root); var path=Path.Combine(Root,Guid.NewGuid().ToString("N")+".dat");
        var clear=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new HandoffData{token=token,server_id=id,endpoint=endpoint,issued=DateTime.UtcNow.Ticks}));
        // The plaintext JSON buffer is zeroed as soon as it is sealed.
        var sealedForUser=ProtectedData.Protect(clear,Entropy,DataProtectionScope.CurrentUser); Array.Clear(clear,0,clear.Length);
        // Inheritance is cut off, so only the current user holds any access rule on the new file.
        // A runtime without Windows ACLs (Mono) throws NotImplementedException; the file is then
        // created the same way without one.
        FileStream file; try{
        var security=new FileSecurity(); security.SetAccessRuleProtection(true,false); security.SetOwner(WindowsIdentity.GetCurrent().User); security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,FileSystemRights.FullControl,AccessControlType.Allow));
        file=new FileStream(path,FileMode.CreateNew,FileSystemRights.Write,FileShare.None,4096,FileOptions.None,security);}catch(NotImplementedException){file=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);}
        // Flush(true) writes the bytes through to disk before the path is returned.
        using(file){file.Write(sealedForUser,0,sealedForUser.Length);file.Flush(true);} return path;
    }
    public static HandoffData Read(string path,string id,string endpoint){
        if(String.IsNullOrEmpty(path))return null; path=Path.GetFullPath(path);
        if(!String.Equals(Path.GetDirectoryName(path),Path.GetFullPath(Root),StringComparison.OrdinalIgnoreCase)||!Regex.IsMatch(Path.GetFileName(path),"^[a-f0-9]{32}\\.dat$"))throw new InvalidDataException("Transferência de sessão inválida.");
        // A reparse point is refused, and anything over 16384 bytes is refused before it is read.
        if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||new FileInfo(path).Length>16384)throw new InvalidDataException("Sessão inválida.");
        // Deleting before Unprotect and the checks makes each file usable once: a second Read, or
        // one after a failed check, finds no file and throws.
        var sealedData=File.ReadAllBytes(path); File.Delete(path);
        var clear=ProtectedData.Unprotect(sealedData,Entropy,DataProtectionScope.CurrentUser);
        // Age is a tick difference, so a future issue time (negative) or more than 2 minutes
        // (1,200,000,000 ticks) is refused, as is a mismatched server id or endpoint and an empty
        // or over-128-character token.
        try{var value=new JavaScriptSerializer().Deserialize<HandoffData>(Encoding.UTF8.GetString(clear));var age=DateTime.UtcNow.Ticks-value.issued;if(age<0||age>TimeSpan.FromMinutes(2).Ticks||value.server_id!=id||value.endpoint!=endpoint||String.IsNullOrEmpty(value.token)||value.token.Length>128)throw new InvalidDataException("Sessão vencida. Entre novamente pelo Underground Multiplayer.");return value;}
        finally{Array.Clear(clear,0,clear.Length);}
    }
}
