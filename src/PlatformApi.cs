using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

public sealed class PlayerInfo { public string id; public string name; public int player_id; }
public sealed class SessionInfo { public string token; public PlayerInfo character; }

/// <summary>
/// A refusal from the city platform. Status 401 means the session is gone.
/// </summary>
public sealed class CityApiException : Exception
{
    public readonly int Status;
    public CityApiException(int status, string message) : base(message) { Status = status; }
}

public static class PlatformApi
{
    /// <summary>
    /// GET when body is null, else POST of body as JSON. Any status outside 2xx becomes a
    /// CityApiException with the server's error text; a network failure stays a WebException.
    /// </summary>
    public static T Request<T>(CityDefinition city, string path, object body, string token)
    {
        // The same request settings as SelfUpdate: no proxy, no redirects, bounded waits.
        HttpWebRequest r = SelfUpdate.Request(city.Origin + path);
        r.Accept = "application/json";
        if (!String.IsNullOrEmpty(token)) r.Headers["Authorization"] = "Bearer " + token;
        if (body != null) {
            r.Method = "POST"; r.ContentType = "application/json"; r.ServicePoint.Expect100Continue = false;
            byte[] data = Encoding.UTF8.GetBytes(PackageInstaller.Json.Serialize(body));
            r.ContentLength = data.Length;
            using (Stream output = r.GetRequestStream()) output.Write(data, 0, data.Length);
        }
        HttpWebResponse response;
        // Error statuses arrive as a WebException that still carries the response.
        try { response = (HttpWebResponse)r.GetResponse(); }
        catch (WebException ex) { response = ex.Response as HttpWebResponse; if (response == null) throw; }
        using (response) {
            int status = (int)response.StatusCode;
            string text;
            using (Stream input = response.GetResponseStream()) using (var ms = new MemoryStream()) {
                // The answer is capped at 1 MiB, as SelfUpdate caps its own.
                byte[] buffer = new byte[8192]; int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                    if (ms.Length + n > 1048576) throw new InvalidDataException("Resposta excessiva da cidade.");
                    ms.Write(buffer, 0, n);
                }
                text = Encoding.UTF8.GetString(ms.ToArray());
            }
            if (status < 200 || status > 299) {
                string message = null;
                try { var error = PackageInstaller.Json.Deserialize<Dictionary<string, object>>(text); if (error != null && error.ContainsKey("error")) message = error["error"] as string; } catch (Exception) { }
                throw new CityApiException(status, String.IsNullOrWhiteSpace(message) ? "A cidade não aceitou o pedido (HTTP " + status + ")." : message);
            }
            return PackageInstaller.Json.Deserialize<T>(text);
        }
    }

    public static CityCatalog Catalog(CityDefinition city)
    {
        CityCatalog catalog = Request<CityCatalog>(city, "/catalog/" + city.ServerId, null, null);
        PackageInstaller.Validate(catalog, city);
        return catalog;
    }

    public static SessionInfo Authenticate(CityDefinition city, string username, string password, string character, bool create)
    {
        SessionInfo session = create
            ? Request<SessionInfo>(city, "/register", new { server_id = city.ServerId, username = username, password = password, character = character }, null)
            : Request<SessionInfo>(city, "/login", new { server_id = city.ServerId, username = username, password = password }, null);
        // The character id names the diagnostics queue folder, so only 32 lowercase hex passes.
        if (session == null || String.IsNullOrEmpty(session.token) || session.character == null || !Regex.IsMatch(session.character.id ?? "", "^[a-f0-9]{32}$"))
            throw new InvalidDataException("Resposta de login inválida da cidade.");
        return session;
    }
}
