// Stands in for the city platform server: catalogs, packages, accounts, Discord linking and
// diagnostics of every city, on 127.0.0.1 only. State lives in memory for one run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

sealed class Account
{
    public CityDefinition City;
    public string User, Password, Id, Name, Code, DiscordId, DiscordName;
    public int PlayerId;
}

sealed class DiscordFlow
{
    public Account Owner;
    public string Id, Poll, Ticket, Status = "pending", Error;
    public DateTime Expires;
}

sealed class Reply
{
    public int Status = 200;
    public string Type = "application/json; charset=utf-8";
    public byte[] Body;
}

/// <summary>
/// A refusal the player reads: a status and a Portuguese message.
/// </summary>
sealed class Refusal : Exception
{
    public readonly int Status;
    public Refusal(int status, string message) : base(message) { Status = status; }
}

static class PlatformServer
{
    const int ExpirySeconds = 300;
    static string origin;
    static readonly Dictionary<string, CityPackage> packages = new Dictionary<string, CityPackage>();
    static readonly List<Account> accounts = new List<Account>();
    static readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();
    static readonly List<DiscordFlow> flows = new List<DiscordFlow>();
    static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

    public static int Run()
    {
        origin = CityDirectory.Origin;
        Match m = Regex.Match(origin, "^http://127\\.0\\.0\\.1:([0-9]{1,5})$");
        if (!m.Success || int.Parse(m.Groups[1].Value) < 1 || int.Parse(m.Groups[1].Value) > 65535) {
            Console.Error.WriteLine("UMP_PLATFORM_ORIGIN deve ser http://127.0.0.1:PORTA (agora: " + origin + ").");
            return 2;
        }
        string here = Path.GetDirectoryName(typeof(PlatformServer).Assembly.Location);
        // The exe lies in build/stubs/, so the package source is ../../stubs/city-package.
        string source = Path.GetFullPath(Path.Combine(here, "..", "..", "stubs", "city-package"));
        foreach (CityDefinition city in CityDirectory.All) {
            CityPackage p = CityPackage.Build(city, city == CityDirectory.TurboCity ? "v146" : "v131", source, origin);
            packages[city.ServerId] = p;
            Console.WriteLine("Pacote de " + city.Name + ": " + p.FileName + " (" + p.Bytes + " bytes, sha256 " + p.Sha256 + ")");
        }
        var listener = new HttpListener();
        listener.Prefixes.Add(origin + "/");
        try { listener.Start(); }
        catch (HttpListenerException e) { Console.Error.WriteLine("Não foi possível abrir " + origin + ": " + e.Message); return 1; }
        Console.WriteLine("Servidor das cidades em " + origin);
        // One request at a time on this thread keeps the in-memory state simple.
        while (true) {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (HttpListenerException e) { Console.Error.WriteLine("Servidor: " + e.Message); continue; }
            Serve(context);
        }
    }

    static void Serve(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        Reply reply;
        try { reply = Route(request); }
        catch (Refusal r) { reply = Json(new { error = r.Message }, r.Status); }
        catch (IOException e) {
            // The body could not be read: the client went away mid-request.
            Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " cliente desconectado: " + e.Message);
            try { context.Response.Abort(); } catch (Exception) { }
            return;
        }
        catch (Exception e) { Console.WriteLine("  erro interno: " + e); reply = Json(new { error = "Erro interno do servidor." }, 500); }
        Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " " + reply.Status);
        HttpListenerResponse response = context.Response;
        try {
            response.StatusCode = reply.Status;
            response.ContentType = reply.Type;
            response.ContentLength64 = reply.Body.Length;
            // A package arrives at a modest pace, as over a player's connection, so the progress
            // and Cancelar can be seen; everything else at once.
            int piece = reply.Type == "application/zip" ? 1024 : Math.Max(reply.Body.Length, 1);
            for (int at = 0; at < reply.Body.Length; at += piece) {
                response.OutputStream.Write(reply.Body, at, Math.Min(piece, reply.Body.Length - at));
                if (piece == 1024) Thread.Sleep(150);
            }
            response.Close();
        } catch (Exception e) {
            // A client that went away must not stop the server.
            Console.WriteLine("  cliente desconectado: " + e.Message);
            try { response.Abort(); } catch (Exception) { }
        }
    }

    static Reply Route(HttpListenerRequest q)
    {
        string path = q.Url.AbsolutePath, method = q.HttpMethod;
        if (method == "GET" && path.StartsWith("/catalog/")) return Catalog(path.Substring("/catalog/".Length));
        if (method == "GET" && path.StartsWith("/packages/")) {
            CityPackage p = packages.Values.FirstOrDefault(x => "/packages/" + x.FileName == path);
            if (p == null) throw new Refusal(404, "Pacote não encontrado.");
            return new Reply { Type = "application/zip", Body = p.Data };
        }
        if (method == "GET" && path == "/downloads/launcher-update.json") {
            // The main build writes the release record one folder above this exe.
            string file = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(PlatformServer).Assembly.Location)), "launcher-update.json");
            if (!File.Exists(file)) throw new Refusal(404, "Registro de atualização indisponível.");
            return new Reply { Body = File.ReadAllBytes(file) };
        }
        if (method == "POST" && path == "/register") return Register(Body(q));
        if (method == "POST" && path == "/login") return Login(Body(q));
        if (method == "GET" && path == "/me") { Account a = Session(q); return Json(Character(a)); }
        if (method == "POST" && path == "/logout") { Session(q); sessions.Remove(Token(q)); return Json(new { }); }
        if (method == "GET" && path == "/discord/connect/config") return Json(new { server_id = CityDirectory.TurboCity.ServerId, available = true });
        if (method == "GET" && path == "/discord/connect/open") return Open(q.QueryString["ticket"]);
        if (method == "GET" && path == "/discord/status") {
            Account a = Discord(q, null);
            return Json(new { server_id = a.City.ServerId, player_id = a.PlayerId, linked = a.DiscordId != null, discord_id = a.DiscordId });
        }
        if (method == "POST" && path == "/discord/connect/start") { var b = Body(q); return Start(Discord(q, b)); }
        if (method == "POST" && path == "/discord/connect/poll") { var b = Body(q); return Poll(Flow(Discord(q, b), b)); }
        if (method == "POST" && path == "/discord/connect/cancel") {
            var b = Body(q); DiscordFlow f = Flow(Discord(q, b), b);
            if (f.Status == "pending") f.Status = "cancelled";
            return Json(new { server_id = CityDirectory.TurboCity.ServerId, status = f.Status });
        }
        if (method == "POST" && path == "/discord/link") { var b = Body(q); return LinkWithCode(Discord(q, b), Text(b, "code").Trim()); }
        if (method == "POST" && path == "/diagnostics/report") return Diagnostics(q);
        throw new Refusal(404, "Endereço desconhecido.");
    }

    static Reply Catalog(string serverId)
    {
        CityPackage p;
        if (!packages.TryGetValue(serverId, out p)) throw new Refusal(404, "Cidade desconhecida.");
        return Json(new {
            server_id = p.City.ServerId, city = p.Slug, name = p.City.Name, version = p.Version,
            package_url = origin + "/packages/" + p.FileName, sha256 = p.Sha256, bytes = p.Bytes,
            online = sessions.Values.Count(a => a.City == p.City), capacity = 64, min_launcher = 161
        });
    }

    static Reply Register(Dictionary<string, object> b)
    {
        CityDefinition city = City(Text(b, "server_id"));
        string user = Text(b, "username").Trim(), password = Text(b, "password"), name = Text(b, "character").Trim();
        if (!Regex.IsMatch(user, "^[A-Za-z0-9_]{3,20}$")) throw new Refusal(400, "Use de 3 a 20 letras, números ou _ no usuário.");
        if (password.Length < 12 || password.Length > 128) throw new Refusal(400, "A senha precisa ter de 12 a 128 caracteres.");
        if (name.Length < 3 || name.Length > 32) throw new Refusal(400, "O nome do personagem precisa ter de 3 a 32 caracteres.");
        if (accounts.Any(a => a.City == city && String.Equals(a.User, user, StringComparison.OrdinalIgnoreCase))) throw new Refusal(409, "Este usuário já existe nesta cidade.");
        if (accounts.Any(a => a.City == city && String.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))) throw new Refusal(409, "Este nome de personagem já está em uso nesta cidade.");
        var account = new Account {
            City = city, User = user, Password = password, Id = Guid.NewGuid().ToString("N"), Name = name,
            PlayerId = accounts.Count(a => a.City == city) + 1, Code = Random(8, "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789")
        };
        accounts.Add(account);
        Console.WriteLine("Conta criada na " + city.Name + ": " + user + " / " + name + " (ID " + account.PlayerId + ")");
        // Only Turbo City has Discord; its bot would answer /vincular with this code.
        if (city == CityDirectory.TurboCity) Console.WriteLine("Código /vincular de " + name + " (ID " + account.PlayerId + "): " + account.Code);
        return SignIn(account);
    }

    static Reply Login(Dictionary<string, object> b)
    {
        CityDefinition city = City(Text(b, "server_id"));
        string user = Text(b, "username").Trim(), password = Text(b, "password");
        Account account = accounts.FirstOrDefault(a => a.City == city && String.Equals(a.User, user, StringComparison.OrdinalIgnoreCase));
        if (account == null || account.Password != password) throw new Refusal(401, "Usuário ou senha incorretos.");
        return SignIn(account);
    }

    static Reply SignIn(Account account)
    {
        string token = Random(64, "0123456789abcdef");
        sessions[token] = account;
        return Json(new { token = token, character = Character(account) });
    }

    static object Character(Account a) { return new { id = a.Id, name = a.Name, player_id = a.PlayerId }; }

    static Reply Start(Account a)
    {
        if (a.DiscordId != null) return Json(new { server_id = a.City.ServerId, player_id = a.PlayerId, linked = true });
        // A new flow replaces any earlier one still waiting for the same player.
        foreach (DiscordFlow old in flows.Where(f => f.Owner == a && f.Status == "pending")) old.Status = "cancelled";
        const string urlSafe = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_-";
        var flow = new DiscordFlow { Owner = a, Id = Random(32, urlSafe), Poll = Random(48, urlSafe), Ticket = Random(40, urlSafe), Expires = DateTime.UtcNow.AddSeconds(ExpirySeconds) };
        flows.Add(flow);
        return Json(new {
            server_id = a.City.ServerId, player_id = a.PlayerId, linked = false, status = flow.Status, flow_id = flow.Id,
            poll_token = flow.Poll, expires_seconds = ExpirySeconds, open_url = origin + "/discord/connect/open?ticket=" + flow.Ticket
        });
    }

    static Reply Poll(DiscordFlow f)
    {
        Expire(f);
        return Json(new { server_id = f.Owner.City.ServerId, player_id = f.Owner.PlayerId, linked = f.Owner.DiscordId != null, status = f.Status, error = f.Error });
    }

    static void Expire(DiscordFlow f)
    {
        if (f.Status == "pending" && DateTime.UtcNow > f.Expires) { f.Status = "failed"; f.Error = "A confirmação expirou. Clique para tentar novamente."; }
    }

    /// <summary>
    /// The page the player's browser gets after confirming on Discord.
    /// </summary>
    static Reply Open(string ticket)
    {
        DiscordFlow f = flows.FirstOrDefault(x => ticket != null && x.Ticket == ticket);
        if (f == null) return Page(404, "Confirmação não encontrada.");
        Expire(f);
        if (f.Status != "pending") return Page(410, "Esta confirmação já foi usada, cancelada ou expirou. Volte ao launcher e tente novamente.");
        // No Discord authorization takes place in this stub: loading the ticket's page alone links
        // the account.
        Link(f.Owner);
        f.Status = "linked";
        return Page(200, "Discord vinculado a " + f.Owner.Name + " (ID " + f.Owner.PlayerId + "). Pode voltar ao launcher.");
    }

    static Reply LinkWithCode(Account a, string code)
    {
        if (code.Length == 0 || !String.Equals(code, a.Code, StringComparison.OrdinalIgnoreCase)) throw new Refusal(400, "Código inválido ou expirado.");
        Link(a);
        return Json(new { server_id = a.City.ServerId, discord_id = a.DiscordId, discord_name = a.DiscordName, name = a.Name, player_id = a.PlayerId, linked = true });
    }

    static void Link(Account a)
    {
        if (a.DiscordId != null) return;
        // The Discord id and name are made up here, from random digits and the character name,
        // rather than taken from any Discord account.
        a.DiscordId = Random(1, "123456789") + Random(17, "0123456789");
        a.DiscordName = Regex.Replace(a.Name.ToLowerInvariant(), "[^a-z0-9_]", "_");
        Console.WriteLine("Discord vinculado: " + a.Name + " (ID " + a.PlayerId + ") = " + a.DiscordName + " / " + a.DiscordId);
    }

    static Reply Diagnostics(HttpListenerRequest q)
    {
        Session(q);
        string raw = Read(q);
        Dictionary<string, object> e = Parse(raw);
        object id;
        if (!e.TryGetValue("id", out id) || !(id is string)) throw new Refusal(400, "Diagnóstico sem identificador.");
        Console.WriteLine("Diagnóstico recebido: " + raw.Replace("\r", "").Replace("\n", " "));
        return Json(new { ok = true, id = (string)id });
    }

    // Discord routes belong to Turbo City: a session of another city, or another server id in
    // the body, is refused.
    static Account Discord(HttpListenerRequest q, Dictionary<string, object> body)
    {
        Account a = Session(q);
        if (a.City != CityDirectory.TurboCity || (body != null && Text(body, "server_id") != CityDirectory.TurboCity.ServerId))
            throw new Refusal(404, "O Discord só está disponível na Turbo City.");
        return a;
    }

    static DiscordFlow Flow(Account a, Dictionary<string, object> b)
    {
        string id = Text(b, "flow_id"), poll = Text(b, "poll_token");
        DiscordFlow f = flows.FirstOrDefault(x => x.Owner == a && x.Id == id && x.Poll == poll);
        if (f == null) throw new Refusal(404, "Vinculação não encontrada. Clique para tentar novamente.");
        return f;
    }

    static CityDefinition City(string serverId)
    {
        CityDefinition city = CityDirectory.All.FirstOrDefault(c => c.ServerId == serverId);
        if (city == null) throw new Refusal(404, "Cidade desconhecida.");
        return city;
    }

    static string Token(HttpListenerRequest q)
    {
        string header = q.Headers["Authorization"] ?? "";
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : "";
    }

    static Account Session(HttpListenerRequest q)
    {
        Account a;
        if (!sessions.TryGetValue(Token(q), out a)) throw new Refusal(401, "Sessão encerrada. Entre novamente na cidade.");
        return a;
    }

    static string Read(HttpListenerRequest q)
    {
        // Bodies here are small JSON; 64 KiB is far above any of them.
        using (var ms = new MemoryStream()) {
            byte[] buffer = new byte[8192]; int n;
            while ((n = q.InputStream.Read(buffer, 0, buffer.Length)) > 0) {
                if (ms.Length + n > 65536) throw new Refusal(413, "Pedido grande demais.");
                ms.Write(buffer, 0, n);
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }

    static Dictionary<string, object> Body(HttpListenerRequest q) { return Parse(Read(q)); }

    static Dictionary<string, object> Parse(string text)
    {
        try { Dictionary<string, object> d = Program.Json.Deserialize<Dictionary<string, object>>(text); if (d != null) return d; }
        catch (Exception) { }
        throw new Refusal(400, "Pedido inválido.");
    }

    static string Text(Dictionary<string, object> b, string key)
    {
        object v;
        return b.TryGetValue(key, out v) && v is string ? (string)v : "";
    }

    static string Random(int length, string alphabet)
    {
        // Rejection sampling keeps every character equally likely.
        var s = new StringBuilder(); byte[] one = new byte[1];
        int limit = 256 - 256 % alphabet.Length;
        while (s.Length < length) { random.GetBytes(one); if (one[0] < limit) s.Append(alphabet[one[0] % alphabet.Length]); }
        return s.ToString();
    }

    static Reply Json(object value, int status = 200) { return new Reply { Status = status, Body = Program.Utf8.GetBytes(Program.Json.Serialize(value)) }; }

    static Reply Page(int status, string message)
    {
        string html = "<html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><title>Discord</title></head><body><p>" + message.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</p></body></html>\n";
        return new Reply { Status = status, Type = "text/html; charset=utf-8", Body = Program.Utf8.GetBytes(html) };
    }
}
