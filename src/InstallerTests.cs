/*
 * Runs the installer self-tests in a fresh temp folder and writes one PASS or FAIL line per named
 * check to installer-selftest.txt beside the executable. Check runs an action and records its
 * outcome without stopping the run, while Rejected makes an action fail if it completes without
 * throwing. Both helpers and the same root are handed to the config repair, city repair and speech
 * asset suites, so their results share one list. Run returns 1 if any line starts with FAIL,
 * otherwise 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

public static class InstallerTests {
    public static int Run() {
        var results=new List<string>();var root=Path.Combine(Path.GetTempPath(),"ump-tests-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);
        Action<string,Action> Check=(name,action)=>{try{action();results.Add("PASS "+name);}catch(Exception error){results.Add("FAIL "+name+": "+error.Message);}};
        // Any exception type counts as a refusal; only a normal return fails the check.
        Action<Action> Rejected=action=>{var rejected=false;try{action();}catch{rejected=true;}if(!rejected)throw new Exception("Entrada perigosa aceita");};
        // Each name tries a different escape: parent segment, rooted path, drive path, a colon as
        // used by alternate data streams, an inner parent segment, the reserved NUL name, a
        // trailing dot and space, and an empty segment.
        Check("Path traversal / ADS / reserved / trailing spaces",()=>{foreach(var bad in new[]{"../x","/x","C:/x","file:stream","a/../x","NUL.txt","bad. ","a//b"})Rejected(()=>PackageInstaller.SafePath(root,bad));});
        Check("Game relative path preserves nested layout",()=>{var game=Path.Combine(root,"Game folder");var item=Path.Combine(game,"CARS","RX8","TEXTURES.BIN");if(PackageInstaller.RelativeGamePath(game,item)!=Path.Combine("CARS","RX8","TEXTURES.BIN"))throw new Exception("Estrutura alterada");});
        // The game folder has forward slashes and a trailing slash, and the item goes into CARS
        // and back up, so after normalizing the expected result is just speed2.exe.
        Check("Game relative path normalizes separators and trailing slash",()=>{var game=Path.Combine(root,"Game folder");var item=Path.Combine(game,"CARS","..","speed2.exe");if(PackageInstaller.RelativeGamePath(game.Replace('\\','/')+"/",item)!="speed2.exe")throw new Exception("Caminho relativo incorreto");});
        // GameOther starts with the text Game, so a check by string prefix alone would pass it;
        // the method must refuse it.
        Check("Game relative path rejects a sibling with matching prefix",()=>{var game=Path.Combine(root,"Game");Rejected(()=>PackageInstaller.RelativeGamePath(game,Path.Combine(root,"GameOther","speed2.exe")));});
        // The game folder itself and a path leading out of it both have no relative path inside
        // the game.
        Check("Game relative path rejects root and parent escape",()=>{var game=Path.Combine(root,"Game");Rejected(()=>PackageInstaller.RelativeGamePath(game,game));Rejected(()=>PackageInstaller.RelativeGamePath(game,Path.Combine(game,"..","speed2.exe")));});
        Check("Normal nested path",()=>{if(!PackageInstaller.SafePath(root,"Launcher/a.json").StartsWith(root))throw new Exception("Caminho incorreto");});
        // Each copy expects exactly 3 bytes: a 2-byte source ends early and a 4-byte source runs
        // over, and both must throw.
        Check("Truncated stream rejected",()=>Rejected(()=>PackageInstaller.CopyStream(new MemoryStream(new byte[2]),new MemoryStream(),3,CancellationToken.None,null)));
        Check("Oversized stream rejected",()=>Rejected(()=>PackageInstaller.CopyStream(new MemoryStream(new byte[4]),new MemoryStream(),3,CancellationToken.None,null)));
        // The token is cancelled before the call, so even a copy whose length matches at 4 bytes
        // must fail.
        Check("Cancellation respected",()=>{var source=new CancellationTokenSource();source.Cancel();Rejected(()=>PackageInstaller.CopyStream(new MemoryStream(new byte[4]),new MemoryStream(),4,source.Token,null));});
        // Besides the throw, escaped.txt must not exist one level above the unpack folder, so
        // nothing may be written before the bad entry is refused.
        Check("ZIP traversal rejected before extraction",()=>{var zip=Path.Combine(root,"bad.zip");using(var archive=ZipFile.Open(zip,ZipArchiveMode.Create))using(var writer=new StreamWriter(archive.CreateEntry("../escaped.txt").Open()))writer.Write("bad");Rejected(()=>PackageInstaller.Unpack(zip,Path.Combine(root,"unpack"),CancellationToken.None,delegate{}));if(File.Exists(Path.Combine(root,"escaped.txt")))throw new Exception("Arquivo escapou");});
        // A zip made on Windows may mark folders and separate names with \.
        Check("ZIP with backslash names unpacks into folders",()=>{var zip=Path.Combine(root,"back.zip");using(var archive=ZipFile.Open(zip,ZipArchiveMode.Create)){archive.CreateEntry("vazio\\");using(var writer=new StreamWriter(archive.CreateEntry("sub\\a.txt").Open()))writer.Write("ok");}PackageInstaller.Unpack(zip,Path.Combine(root,"back"),CancellationToken.None,delegate{});if(File.ReadAllText(Path.Combine(root,"back","sub","a.txt"))!="ok")throw new Exception("Arquivo ausente");});
        // A.txt and a.txt collide on a case-insensitive file system, so the archive must be
        // refused.
        Check("ZIP duplicate case rejected",()=>{var zip=Path.Combine(root,"dup.zip");using(var archive=ZipFile.Open(zip,ZipArchiveMode.Create)){archive.CreateEntry("A.txt");archive.CreateEntry("a.txt");}Rejected(()=>PackageInstaller.Unpack(zip,Path.Combine(root,"dup"),CancellationToken.None,delegate{}));});
        Check("Package hash rejects modified data",()=>{var file=Path.Combine(root,"hash");File.WriteAllText(file,"original");var hash=PackageInstaller.Hash(file);File.WriteAllText(file,"changed");if(hash==PackageInstaller.Hash(file))throw new Exception("Hash idêntico");});
        // One catalog is changed a field at a time: a package URL on another host is refused, an
        // IP-address URL passes, and min_launcher passes at 131, 134 and 161 but is refused at
        // 162.
        Check("Catalog prevents foreign origin",()=>{var city=new CityCatalog{server_id="745214d08c9d4807a45527e7841cac5f",city="valretor",version="v131",bytes=5000,sha256=new string('a',64),min_launcher=131,package_url="https://evil.example/packages/test.zip"};Rejected(()=>PackageInstaller.Validate(city));city.package_url="https://203.0.113.10/packages/test.zip";PackageInstaller.Validate(city);city.min_launcher=134;PackageInstaller.Validate(city);city.min_launcher=161;PackageInstaller.Validate(city);city.min_launcher=162;Rejected(()=>PackageInstaller.Validate(city));});
        // The first handoff is read once and must be gone afterwards, and a second read must fail;
        // a fresh handoff read with a different server id must also fail.
        Check("Handoff bound to server and one use",()=>{var path=GameHandoff.Write(new string('x',43),"745214d08c9d4807a45527e7841cac5f","https://203.0.113.10");var value=GameHandoff.Read(path,"745214d08c9d4807a45527e7841cac5f","https://203.0.113.10");if(value.token.Length!=43||File.Exists(path))throw new Exception("Sessão não consumida");Rejected(()=>GameHandoff.Read(path,"745214d08c9d4807a45527e7841cac5f","https://203.0.113.10"));path=GameHandoff.Write(new string('x',43),"745214d08c9d4807a45527e7841cac5f","https://203.0.113.10");Rejected(()=>GameHandoff.Read(path,new string('a',32),"https://203.0.113.10"));});
        // RemoveOwned must refuse a target that is the allowed parent folder itself.
        Check("Cleanup refuses parent directory",()=>Rejected(()=>PackageInstaller.RemoveOwned(root,root)));
        // The source must stay read-only and unchanged; the installed copy is then marked
        // read-only, yet the overwrite with true must replace it and clear the flag, and a target
        // with a parent segment must be refused.
        Check("Read-only original copied and patched without changing source",()=>{var original=Path.Combine(root,"readonly-original.bin");var patch=Path.Combine(root,"patch.bin");var city=Path.Combine(root,"new-city");File.WriteAllText(original,"original");File.SetAttributes(original,FileAttributes.ReadOnly);File.WriteAllText(patch,"updated");PackageInstaller.CopyOwnedFile(original,city,"FRONTEND/FrontB.lzc",false);var installed=Path.Combine(city,"FRONTEND","FrontB.lzc");File.SetAttributes(installed,FileAttributes.ReadOnly);PackageInstaller.CopyOwnedFile(patch,city,"FRONTEND/FrontB.lzc",true);if(File.ReadAllText(original)!="original"||(File.GetAttributes(original)&FileAttributes.ReadOnly)==0||File.ReadAllText(installed)!="updated"||(File.GetAttributes(installed)&FileAttributes.ReadOnly)!=0)throw new Exception("Source modified or update failed");Rejected(()=>PackageInstaller.CopyOwnedFile(patch,city,"../escaped.bin",true));});
        // Removal must succeed even though the nested copy is read-only.
        Check("Failed staging cleanup removes read-only copies",()=>{var city=Path.Combine(root,"failed-city");var game=Path.Combine(city,"Jogo");Directory.CreateDirectory(game);var copied=Path.Combine(game,"data.bin");File.WriteAllText(copied,"partial");File.SetAttributes(copied,FileAttributes.ReadOnly);PackageInstaller.RemoveOwned(city,root);if(Directory.Exists(city))throw new Exception("Failed staging remained");});
        CityConfigRepairTests.Run(root,Check,Rejected);
        CityRepairTests.Run(root,Check,Rejected);
        SpeechAssetsTests.Run(root,Check,Rejected);
        // The temp root is removed with the system temp folder as the parent it must lie inside.
        string log=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"installer-selftest.txt");File.WriteAllLines(log,results.ToArray());PackageInstaller.RemoveOwned(root,Path.GetTempPath());return results.Exists(x=>x.StartsWith("FAIL"))?1:0;
    }
}
