// Stands in for the city's game client (Launcher/BayviewRP.exe in an installed city): it takes the
// launcher's session handoff, loads the city modules and writes the startup log the launcher watches.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

static class CityClient
{
    const string Account = "01_NFSU2Account.asi";
    static readonly string[] Modules = { Account, "00_NFSUnderground2.WidescreenFix.asi", "NFSU2OnFoot.asi" };

    public static int Run()
    {
        string launcher = Path.GetDirectoryName(typeof(CityClient).Assembly.Location);
        string scripts = Path.Combine(Path.GetDirectoryName(launcher), "Jogo", "scripts");
        try {
            var connection = Program.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(launcher, "connection.json")));
            var session = GameHandoff.Read(Environment.GetEnvironmentVariable("UMP_HANDOFF_PATH"), connection["server_id"] as string, connection["url"] as string);
            if (session == null) throw new InvalidDataException("Nenhuma sessão recebida do launcher.");
            Console.WriteLine("Cliente da cidade: sessão recebida para " + session.server_id + ".");
        } catch (Exception e) {
            // A refused session starts no game, so no log is written.
            Console.Error.WriteLine("Cliente da cidade: " + e.GetType().Name + ": " + e.Message);
            return 1;
        }
        bool fail = Environment.GetEnvironmentVariable("UMP_STUB_CLIENT_FAIL") == "1";
        // Mapped files are what the launcher sees among the game's loaded modules; they stay
        // mapped for the whole session. The failure path leaves the account module out.
        var loaded = new List<IDisposable>();
        foreach (string module in Modules) {
            string path = Path.Combine(scripts, module);
            if (fail && module == Account) continue;
            if (!File.Exists(path)) { Console.Error.WriteLine("Cliente da cidade: módulo ausente: " + path); continue; }
            var map = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
            loaded.Add(map); loaded.Add(map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read));
        }
        string[] lines = fail
            ? new[] { "AUTOJOIN: requested explicit RPTESTE profile loading.", "AUTOJOIN: timed out; menus restored." }
            : new[] { "AUTOJOIN: requested explicit RPTESTE profile loading.", "AUTOJOIN: successful profile load applied and acknowledged.",
                      "AUTOJOIN: requesting saved career car loading.", "AUTOJOIN: gameplay ready car=stand-in-coupe" };
        // The launcher reads the log while it is written, so it is shared and flushed per line.
        var stream = new FileStream(Path.Combine(scripts, "NFSU2OnFoot.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        using (var log = new StreamWriter(stream, Program.Utf8) { AutoFlush = true }) {
            foreach (string line in lines) { Thread.Sleep(1000); log.WriteLine(line); Console.WriteLine("Cliente da cidade: " + line); }
            // The game session itself.
            Thread.Sleep(15000);
        }
        foreach (IDisposable item in loaded) item.Dispose();
        Console.WriteLine("Cliente da cidade: sessão encerrada.");
        return fail ? 1 : 0;
    }
}
