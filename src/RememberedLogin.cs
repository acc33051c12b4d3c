/*
 * Stores a username and password for the current user, sealed with DPAPI, in a small binary file.
 * Save writes version 1 and the two strings, seals them and swaps the file in through a temp file;
 * Load reverses this and returns null instead of throwing when the file is absent, too large,
 * unreadable, of another version or over the length limits.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public sealed class RememberedLogin {
    public string Username;
    public string Password;
    public static RememberedLogin Load(string path){
        // The record is an Int32 version followed by two length-prefixed BinaryWriter strings; a
        // file over 8192 bytes, a version other than 1, a username over 32 characters or a
        // password over 128 gives null, and the decrypted buffer is zeroed either way.
        try{if(!File.Exists(path)||new FileInfo(path).Length>8192)return null;var sealedData=File.ReadAllBytes(path);var clear=ProtectedData.Unprotect(sealedData,null,DataProtectionScope.CurrentUser);try{using(var input=new BinaryReader(new MemoryStream(clear),Encoding.UTF8)){if(input.ReadInt32()!=1)return null;var value=new RememberedLogin{Username=input.ReadString(),Password=input.ReadString()};return value.Username.Length<=32&&value.Password.Length<=128?value:null;}}finally{Array.Clear(clear,0,clear.Length);}}
        catch(IOException){return null;}catch(CryptographicException){return null;}catch(UnauthorizedAccessException){return null;}
    }
    public static void Forget(string path){if(File.Exists(path))File.Delete(path);}
    public static void Save(string path,string username,string password){
        // leaveOpen true keeps the memory stream usable for ToArray after the writer flushes on
        // dispose.
        byte[] clear;using(var memory=new MemoryStream()){using(var output=new BinaryWriter(memory,Encoding.UTF8,true)){output.Write(1);output.Write(username);output.Write(password);}clear=memory.ToArray();}
        byte[] sealedData;try{sealedData=ProtectedData.Protect(clear,null,DataProtectionScope.CurrentUser);}finally{Array.Clear(clear,0,clear.Length);}
        Directory.CreateDirectory(Path.GetDirectoryName(path));var temp=path+".tmp";
        // The sealed bytes go to a .tmp file first, which then replaces the old file or is moved
        // into place if there is none; the finally deletes a leftover .tmp if either step fails.
        try{File.WriteAllBytes(temp,sealedData);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
