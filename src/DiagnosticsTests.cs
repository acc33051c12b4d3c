/*
 * Runs a self-test of the startup and diagnostics code inside a throwaway temp folder and writes
 * one PASS line per passed check to the output file. It drives StartupProgress log parsing,
 * RemoteDiagnostics serialization, the encrypted report queue with its opt-out switch,
 * PreparationDiagnostics failure text, and StartupDiagnostic reading of a named shared-memory
 * block. The checks run in a fixed order and some depend on earlier ones: the queue counts assume
 * the single report queued first, and reporting must be switched back on before the later
 * queueing. The first failed check stops the run, adds a FAIL line and returns 1; success returns
 * 0.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

public static class DiagnosticsTests {
    public static int Run(string output) {
        // PackageInstaller.Data is saved here and restored in the finally block, which also
        // deletes the temp root, so files the checks write through it land under that root.
        var oldData=PackageInstaller.Data;
        var root=Path.Combine(Path.GetTempPath(),"ump-diag-test-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root); var lines=new List<string>();
        // Expect turns a false result into an exception carrying the check name; the catch below
        // records it as FAIL, so no later check runs.
        Action<bool,string> Expect=(ok,name)=>{if(!ok) throw new Exception(name); lines.Add("PASS "+name);};
        try{
            PackageInstaller.Data=root;
            var city=CityDirectory.ValreTor;
            var city146=new CityCatalog{version="v146",sha256=new string('3',64)};
            // Each AUTOJOIN marker must map to a phase: artwork plus splash gives 1, profile
            // request 2, profile accepted 3, car loading 4, and gameplay ready 5 with Ready set.
            Expect(StartupProgress.Parse("AUTOJOIN: ValreTor loading artwork ready.\nAUTOJOIN: UG_LS_Splash.fng message=ABC attempt=1").Phase==1,"artwork and splash do not indicate entry");
            Expect(!StartupProgress.Parse("AUTOJOIN: ValreTor loading artwork ready.").Ready,"modules/artwork alone cannot mark success");
            Expect(StartupProgress.Parse("AUTOJOIN: requested explicit RPTESTE profile loading.").Phase==2,"profile request stage");
            Expect(StartupProgress.Parse("AUTOJOIN: successful profile load applied and acknowledged.").Phase==3,"profile accepted stage");
            Expect(StartupProgress.Parse("AUTOJOIN: requesting saved career car loading.").Phase==4,"car loading stage");
            var ready=StartupProgress.Parse("AUTOJOIN: gameplay ready car=0123 xyz=0 0 0"); Expect(ready.Ready&&ready.Phase==5,"gameplay confirmation");
            Expect(StartupProgress.Parse("AUTOJOIN: timed out; menus restored.").TimedOut,"timeout not treated as success");
            // A marker that follows another prefix, as in a chat line, must not set Ready.
            Expect(!StartupProgress.Parse("CHAT: AUTOJOIN: gameplay ready car=spoof").Ready,"unrelated lines ignored");
            var diagnostic=RemoteDiagnostics.New(city146,Guid.NewGuid().ToString("N"),"startup_timeout");
            // The serialized report is decoded back to a dictionary to pin its exact key set: 17
            // keys, with the event name under "event".
            var decoded=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(RemoteDiagnostics.Serialize(diagnostic)); Expect(decoded.Count==17&&decoded.ContainsKey("event")&&!decoded.ContainsKey("eventName"),"allowlisted wire schema");
            // Path.ChangeExtension puts a copy of the report beside the output, so an output of
            // result.txt also produces result.json.
            File.WriteAllText(Path.ChangeExtension(output,"json"),RemoteDiagnostics.Serialize(diagnostic));
            var failure=RemoteDiagnostics.New(new CityCatalog{server_id=city.ServerId,version="v131",sha256=new string('3',64)},Guid.NewGuid().ToString("N"),"prepare_failed"); failure.preparation=PreparationDiagnostics.Capture(new IOException("x"));
            // Both the user text and the local record file must name the report's own catalog
            // version, v131 here, and not the v146 catalog used for the other reports.
            Expect(PreparationDiagnostics.UserText(new IOException("x"),failure).Contains(" · ValreTor v131")&&File.ReadAllText(PreparationDiagnostics.LocalRecord(failure,new IOException("x"))).StartsWith("ValreTor - "),"failure names its own city");
            var account=new string('a',32); RemoteDiagnostics.Queue(city,account,diagnostic);
            var files=Directory.GetFiles(root,"*.dat",SearchOption.AllDirectories); Expect(files.Length==1,"persistent report queued");
            // The raw queue file must not contain the event name as readable UTF-8 text.
            Expect(!Encoding.UTF8.GetString(File.ReadAllBytes(files[0])).Contains("startup_timeout"),"queue protected with user encryption");
            // Queuing the same report object a second time must leave exactly one file.
            RemoteDiagnostics.Queue(city,account,diagnostic); Expect(Directory.GetFiles(root,"*.dat",SearchOption.AllDirectories).Length==1,"duplicate queued once");
            // While reporting is disabled, a new report is dropped and Flush must return 0 even
            // though one report is still queued.
            RemoteDiagnostics.SetEnabled(city,false); RemoteDiagnostics.Queue(city,account,RemoteDiagnostics.New(city146,Guid.NewGuid().ToString("N"),"launch_started"));
            Expect(Directory.GetFiles(root,"*.dat",SearchOption.AllDirectories).Length==1,"opt out prevents collecting new report");
            Expect(RemoteDiagnostics.Flush(city,account,"unused",5)==0,"opt out prevents uploading queued reports");
            // Reporting is turned back on here, because the bounded-queue check further down needs
            // Queue to store files again.
            RemoteDiagnostics.SetEnabled(city,true);
            var scripts=Path.Combine(root,"game","Jogo","scripts"); Directory.CreateDirectory(scripts);
            // The log is backdated by one day against a cutoff of one minute ago, so Read must not
            // count its gameplay-ready line.
            var log=Path.Combine(scripts,"NFSU2OnFoot.log"); File.WriteAllText(log,"AUTOJOIN: gameplay ready car=old"); File.SetLastWriteTimeUtc(log,DateTime.UtcNow.AddDays(-1));
            Expect(!StartupProgress.Read(Path.Combine(root,"game"),DateTime.UtcNow.AddMinutes(-1)).Ready,"stale game log ignored");
            // Rewriting the file sets its write time to now, after the cutoff, so the same log is
            // read and gives phase 2.
            File.WriteAllText(log,"AUTOJOIN: requested explicit RPTESTE profile loading.");
            Expect(StartupProgress.Read(Path.Combine(root,"game"),DateTime.UtcNow.AddMinutes(-1)).Phase==2,"current session log accepted");
            // Only InvalidDataException counts as the refusal; any other exception type reaches
            // the FAIL handler.
            var caught=false; try{RemoteDiagnostics.Queue(city,"../other",diagnostic);}catch(InvalidDataException){caught=true;}
            Expect(caught,"invalid account queue path rejected");
            // One report is already queued, so 105 more distinct reports would make 106 files; the
            // expected 100 shows the queue is capped.
            for(var i=0;i<105;i++) RemoteDiagnostics.Queue(city,account,RemoteDiagnostics.New(city146,Guid.NewGuid().ToString("N"),"launch_started"));
            Expect(Directory.GetFiles(root,"*.dat",SearchOption.AllDirectories).Length==100,"offline queue bounded");
            var bridge=Guid.NewGuid().ToString("N");
            // NetworkState opens this 64 KiB named block by the bridge id; the test writes values
            // at fixed byte offsets, and each check below changes one of them and expects a new
            // result.
            using(var mapping=MemoryMappedFile.CreateNew("Local\\ValreTorRP.World."+bridge,65536))
            using(var view=mapping.CreateViewAccessor()){
                var magic=Encoding.ASCII.GetBytes("TCNW145A"); view.WriteArray<byte>(0,magic,0,8);
                view.Write(8,11u); view.Write(20,123u); view.Write(16,2u); view.Write(36,1u);
                view.Write(8192,2u); view.Write(8204,(uint)Environment.TickCount); view.Write(8208,1u);
                Expect(StartupDiagnostic.NetworkState(bridge,123)==1,"confirmed live network snapshot");
                view.Write(36,0u); Expect(StartupDiagnostic.NetworkState(bridge,123)==2,"normal menu transition is not a network fault");
                // The same snapshot queried with 124 instead of 123 must give -1.
                view.Write(36,1u); Expect(StartupDiagnostic.NetworkState(bridge,124)==-1,"other game session not observed");
                // Setting offset 8192 to 3 must give -1 rather than 0.
                view.Write(8192,3u); Expect(StartupDiagnostic.NetworkState(bridge,123)==-1,"partial network snapshot ignored");
                // Environment.TickCount counts milliseconds, so this moves the stored tick back 10
                // seconds, which with 4 at offset 8192 must give 0.
                view.Write(8192,4u); view.Write(8204,(uint)(Environment.TickCount-10000)); Expect(StartupDiagnostic.NetworkState(bridge,123)==0,"stale connection detected");
                view.Write(8204,(uint)Environment.TickCount); view.Write(8208,0u); Expect(StartupDiagnostic.NetworkState(bridge,123)==0,"explicit network disconnection detected");
            }
            // Leaving the using blocks closes the only handles to the named mapping, so it no
            // longer exists and NetworkState must return 0.
            Expect(StartupDiagnostic.NetworkState(bridge,123)==0,"missing network bridge detected");
            File.WriteAllLines(output,lines);return 0;}
        catch(Exception error){lines.Add("FAIL "+error);File.WriteAllLines(output,lines);return 1;}
        finally{PackageInstaller.Data=oldData;PackageInstaller.RemoveOwned(root,Path.GetTempPath());}
    }
}
