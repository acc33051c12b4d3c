/*
 * Tags preparation failures with a step and a reason kept in the exception's Data. It turns those
 * failures into a PreparationDetail, a local text record and a dialog, and it queues diagnostic
 * events for the city server. Step and Mark tag exceptions as they propagate, and Capture reads
 * the tags back and fills gaps from the exception type. RemoteDiagnostics writes each event
 * encrypted for the current user into a folder per city and character. Flush then sends the oldest
 * events and deletes each one the server confirms by id. A marker file per city switches queuing
 * and sending off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Forms = System.Windows.Forms;

/// <summary>
/// Defaults are the values Capture starts from; -1 in either size field means no size was recorded.
/// </summary>
public sealed class PreparationDetail
{
    public string step = "prepare";
    public string reason = "unknown";
    public string kind = "other";
    public long required_mb = -1;
    public long available_mb = -1;
}

public static class PreparationDiagnostics
{
    const string StepKey = "UMP.PrepareStep";
    const string ReasonKey = "UMP.PrepareReason";
    /// <summary>
    /// Mark stores, and Capture accepts, only step names in this set; any other step is dropped
    /// without notice.
    /// </summary>
    static readonly HashSet<string> Steps = new HashSet<string>((
        "prepare session source_game source_scan storage download unpack copy_game apply_package verify activate repair handoff start_city").Split(' '));
    /// <summary>
    /// An unlisted reason is ignored, which leaves Capture to infer a reason from the exception
    /// type.
    /// </summary>
    static readonly HashSet<string> Reasons = new HashSet<string>((
        "unknown not_enough_space overlapping_folders redirected_path missing_speech incompatible_game access_denied file_in_use path_too_long corrupt_package download_incomplete network io_error auth file_missing").Split(' '));

    /// <summary>
    /// Runs the action; if it throws, tags the exception and rethrows it with its stack intact.
    /// With nested Steps the innermost step is kept, because Mark never overwrites a step.
    /// </summary>
    public static T Step<T>(string step, Func<T> action)
    { try { return action(); } catch (Exception ex) { Mark(ex, step, null); throw; } }
    /// <summary>
    /// Wraps the Action in the generic form, returning null as the unused result.
    /// </summary>
    public static void Step(string step, Action action)
    { Step<object>(step, delegate { action(); return null; }); }
    /// <summary>
    /// Writes the step only if none is set yet, while a listed reason overwrites any earlier one.
    /// It returns the same exception so callers can throw it in one expression.
    /// </summary>
    public static Exception Mark(Exception ex, string step, string reason)
    {
        if (!ex.Data.Contains(StepKey) && Steps.Contains(step)) ex.Data[StepKey] = step;
        if (reason != null && Reasons.Contains(reason)) ex.Data[ReasonKey] = reason;
        return ex;
    }
    public static IOException Failure(string step, string reason, string message)
    {
        var ex = new IOException(message);
        Mark(ex, step, reason);
        return ex;
    }
    /// <summary>
    /// Example: 5.3 GB required and 2.7 GB available gives a message of 6 GB needed and 2 GB free,
    /// because the required figure is rounded up and the available one down.
    /// </summary>
    public static void RequireStorage(long required, long available)
    {
        if (available >= required) return;
        var ex = Failure("storage", "not_enough_space",
            "Espaço insuficiente. São necessários aproximadamente " + Math.Ceiling(required / (1024.0 * 1024 * 1024)) +
            " GB livres; há " + Math.Floor(available / (1024.0 * 1024 * 1024)) +
            " GB disponíveis. Escolha outra pasta de instalação ou libere espaço.");
        // Stored as long so that Capture accepts them. Required rounds up (1 byte gives 1 MB) and
        // available rounds down (1048575 bytes gives 0).
        ex.Data["UMP.RequiredMB"] = (required + 1048575) / 1048576;
        ex.Data["UMP.AvailableMB"] = available / 1048576;
        throw ex;
    }
    /// <summary>
    /// Keeps the listed step and reason tags, then sets kind from the exception type and infers a
    /// reason only where none was tagged. EndOfStream, PathTooLong, FileNotFound and
    /// DirectoryNotFound derive from IOException, so they must be tested before the general
    /// IOException branch.
    /// </summary>
    public static PreparationDetail Capture(Exception ex)
    {
        var d = new PreparationDetail();
        // A Data value of another type becomes null here and is treated as absent.
        var step = ex.Data[StepKey] as string;
        var reason = ex.Data[ReasonKey] as string;
        if (Steps.Contains(step ?? "")) d.step = step;
        if (Reasons.Contains(reason ?? "")) d.reason = reason;
        if (ex is UnauthorizedAccessException) {
            d.kind = "access";
            if (d.reason == "unknown") d.reason = "access_denied";
        } else if (ex is InvalidDataException) {
            d.kind = "invalid_data";
            if (d.reason == "unknown") d.reason = "corrupt_package";
        } else if (ex is EndOfStreamException) {
            d.kind = "io";
            if (d.reason == "unknown") d.reason = "download_incomplete";
        } else if (ex is PathTooLongException) {
            d.kind = "io";
            if (d.reason == "unknown") d.reason = "path_too_long";
        } else if (ex is FileNotFoundException || ex is DirectoryNotFoundException) {
            d.kind = "io";
            if (d.reason == "unknown") d.reason = "file_missing";
        } else if (ex is IOException) {
            d.kind = "io";
            if (d.reason == "unknown") {
                // Compared as unsigned so these high-bit HResults match; each code maps to the
                // reason beside it, and any other code to io_error.
                var code = (uint)ex.HResult;
                d.reason = code == 0x80070070 ? "not_enough_space" :
                    code == 0x80070020 || code == 0x80070021 ? "file_in_use" :
                    code == 0x80070005 ? "access_denied" : "io_error";
            }
        } else if (ex is System.Net.WebException) {
            d.kind = "http";
            if (d.reason == "unknown") d.reason = "network";
        } else if (ex is CityApiException) {
            d.kind = "http";
            // A 401 status counts as an auth failure, and every other API status as network.
            if (d.reason == "unknown") d.reason = ((CityApiException)ex).Status == 401 ? "auth" : "network";
        } else if (ex is System.ComponentModel.Win32Exception) d.kind = "process";
        // Sizes are copied only when they are longs from 0 to 1,000,000,000, so the values from
        // RequireStorage pass; an int or an out-of-range value leaves -1.
        foreach (var key in new[] { "Required", "Available" }) {
            var v = ex.Data["UMP." + key + "MB"];
            if (v is long && (long)v >= 0 && (long)v <= 1000000000) {
                if (key == "Required") d.required_mb = (long)v; else d.available_mb = (long)v;
            }
        }
        return d;
    }
    /// <summary>
    /// Overwrites one file with the latest failure, so only the last is kept. The message is capped
    /// at 4000 characters, and any error, including a null ev.preparation, returns null instead of
    /// throwing.
    /// </summary>
    public static string LocalRecord(DiagnosticEvent ev, Exception ex)
    {
        try {
            string folder = Path.Combine(PackageInstaller.Data, "Diagnostics");
            Directory.CreateDirectory(folder);
            string message = ex.Message ?? "";
            if (message.Length > 4000) message = message.Substring(0, 4000);
            // City name, UTC time in round-trip format, versions, event id, step, reason, the code
            // as eight hex digits, then the message.
            string text = ev.cityName + " - falha ao preparar\r\n" +
                DateTime.UtcNow.ToString("o") + "\r\n" +
                "Launcher: " + ev.launcher + " | Cidade: " + ev.city + "\r\n" +
                "Registro: " + ev.id + "\r\n" +
                "Etapa: " + ev.preparation.step + " | Motivo: " + ev.preparation.reason +
                " | Codigo: 0x" + ev.code.ToString("X8") + "\r\n" + message;
            string path = Path.Combine(folder, "last-prepare-error.txt");
            File.WriteAllText(path, text);
            return path;
        } catch { return null; }
    }
    /// <summary>
    /// Falls back to a fixed text when the message is blank and caps it at 4000 characters. It then
    /// adds that the game has not started and that saves were kept, plus the version, city, code
    /// and event id for the user to quote.
    /// </summary>
    public static string UserText(Exception ex, DiagnosticEvent ev)
    {
        string text = ex.Message;
        if (String.IsNullOrWhiteSpace(text)) text = "Não foi possível preparar os arquivos da cidade.";
        if (text.Length > 4000) text = text.Substring(0, 4000);
        return text + "\r\n\r\nO jogo ainda não foi iniciado. Seus saves foram preservados." +
            "\r\n\r\nLauncher v" + ev.launcher + " · " + ev.cityName + " " + ev.city +
            "\r\nCódigo: 0x" + ev.code.ToString("X8") + " · Registro: " + ev.id;
    }
    /// <summary>
    /// Shows the text modally over owner and disposes the dialog once it closes.
    /// </summary>
    public static void Show(Forms.IWin32Window owner, Exception ex, DiagnosticEvent ev)
    {
        using (var f = new PreparationErrorForm(UserText(ex, ev), ev.cityName)) f.ShowDialog(owner);
    }
}

/// <summary>
/// Laid out in code. The filling message panel is added before the docked bars, so it takes only
/// the space they leave between title and buttons.
/// </summary>
public sealed class PreparationErrorForm : Forms.Form
{
    public PreparationErrorForm(string message, string city)
    {
        Text = "Não foi possível abrir a " + city;
        StartPosition = Forms.FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = Forms.FormBorderStyle.FixedDialog;
        AutoScaleMode = Forms.AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(600, 335);
        BackColor = System.Drawing.Color.FromArgb(16, 24, 29);
        ForeColor = System.Drawing.Color.White;
        Font = new System.Drawing.Font("Segoe UI", 10);
        var title = new Forms.Label { Text = "Não foi possível preparar o jogo", Dock = Forms.DockStyle.Top, Height = 50,
            Padding = new Forms.Padding(16), Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold) };
        var box = new Forms.TextBox { Text = message, Multiline = true, ReadOnly = true, Dock = Forms.DockStyle.Fill,
            ScrollBars = Forms.ScrollBars.Vertical, BorderStyle = Forms.BorderStyle.None, BackColor = BackColor, ForeColor = ForeColor };
        var host = new Forms.Panel { Dock = Forms.DockStyle.Fill, Padding = new Forms.Padding(16, 4, 16, 8) };
        host.Controls.Add(box);
        var buttons = new Forms.FlowLayoutPanel { Dock = Forms.DockStyle.Bottom, Height = 54, Padding = new Forms.Padding(10),
            FlowDirection = Forms.FlowDirection.RightToLeft };
        var ok = new Forms.Button { Text = "Entendi", Width = 115, Height = 32, DialogResult = Forms.DialogResult.OK };
        var copy = new Forms.Button { Text = "Copiar erro", Width = 125, Height = 32 };
        // Setting the clipboard can fail while another program holds it; the button text reports
        // either outcome.
        copy.Click += delegate {
            try { Forms.Clipboard.SetText(message); copy.Text = "Copiado"; }
            catch { copy.Text = "Tente novamente"; }
        };
        // With right-to-left flow, OK is added first, so it sits at the far right.
        buttons.Controls.Add(ok);
        buttons.Controls.Add(copy);
        Controls.Add(host);
        Controls.Add(buttons);
        Controls.Add(title);
        // Both Enter and Escape close the dialog with OK.
        AcceptButton = CancelButton = ok;
    }
}

/// <summary>
/// Field names are the JSON keys; probe stays -1 unless set.
/// </summary>
public sealed class DiagnosticFile
{
    public string component;
    public string state;
    public int probe = -1;
    public string sha256;
}

/// <summary>
/// Lowercase field names are the JSON keys Payload emits, and -1 in the int counters means not
/// measured. Each instance gets a fresh 32-character hex id, which Queue uses as the file name and
/// Send expects the server to echo.
/// </summary>
public sealed class DiagnosticEvent
{
    public int schema = 1;
    public string id = Guid.NewGuid().ToString("N");
    public string launch;
    public int launcher = 161;
    public string eventName;
    public string city;
    public string package;
    public int phase;
    public int elapsed;
    public int os_build = Environment.OSVersion.Version.Build;
    public int modules = -1;
    public int account = -1;
    public int private_mode = -1;
    public int private_save = -1;
    public int hook = -1;
    public uint code;
    public DiagnosticFile[] files = new DiagnosticFile[0];
    public PreparationDetail preparation;
    /// <summary>
    /// The city's name for the local record and the dialog; Payload leaves it out.
    /// </summary>
    public string cityName;
    /// <summary>
    /// Lists the upload keys explicitly, so only these are sent; preparation is added only when
    /// set.
    /// </summary>
    public Dictionary<string, object> Payload()
    {
        var p = new Dictionary<string, object> {
            { "schema", schema }, { "id", id }, { "launch", launch }, { "event", eventName },
            { "city", city }, { "package", package }, { "phase", phase }, { "elapsed", elapsed },
            { "launcher", launcher }, { "os_build", os_build }, { "modules", modules },
            { "account", account }, { "private_mode", private_mode }, { "private_save", private_save },
            { "hook", hook }, { "code", code }, { "files", files }
        };
        if (preparation != null) p["preparation"] = preparation;
        return p;
    }
}

public static class RemoteDiagnostics
{
    /// <summary>
    /// Passed to DPAPI on both Protect and Unprotect; a change would make queued files
    /// undecryptable, and Flush would then delete them.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("UMP-DIAGNOSTICS-1");
    /// <summary>
    /// Reporting is on unless a marker file named after the city key exists.
    /// </summary>
    public static bool Enabled(CityDefinition city)
    {
        return !File.Exists(Path.Combine(PackageInstaller.Data, "Diagnostics", "disabled-" + city.Key));
    }
    public static void SetEnabled(CityDefinition city, bool enabled)
    {
        string path = Path.Combine(PackageInstaller.Data, "Diagnostics", "disabled-" + city.Key);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Enabling deletes the marker and disabling writes it.
        if (enabled) { if (File.Exists(path)) File.Delete(path); } else File.WriteAllText(path, "1");
    }
    public static DiagnosticEvent New(CityCatalog c, string launch, string kind)
    {
        // The display name is looked up by server id; an unknown id leaves it empty.
        CityDefinition known = Array.Find(CityDirectory.All, x => x.ServerId == c.server_id);
        return new DiagnosticEvent { launch = launch, eventName = kind, city = c.version, package = c.sha256, cityName = known == null ? "" : known.Name };
    }
    /// <summary>
    /// The actor must be exactly 32 lowercase hex characters or InvalidDataException is thrown. The
    /// city key is cut to 24 characters, so a shorter key makes Substring throw.
    /// </summary>
    static string Folder(CityDefinition city, string actor)
    {
        if (!Regex.IsMatch(actor ?? "", "^[a-f0-9]{32}$")) throw new InvalidDataException();
        return Path.Combine(PackageInstaller.Data, "Diagnostics", "Q", city.Key.Substring(0, 24), actor);
    }
    public static string Serialize(DiagnosticEvent e)
    {
        string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(e.Payload());
        // An event over 8192 UTF-8 bytes is refused, not truncated.
        if (Encoding.UTF8.GetByteCount(json) > 8192) throw new InvalidDataException();
        return json;
    }
    /// <summary>
    /// Does nothing while disabled. Before writing, it keeps only the 99 newest queued files, so
    /// with the new one the folder holds at most 100.
    /// </summary>
    public static void Queue(CityDefinition city, string actor, DiagnosticEvent e)
    {
        if (!Enabled(city)) return;
        string folder = Folder(city, actor);
        Directory.CreateDirectory(folder);
        var old = new DirectoryInfo(folder).GetFiles("*.dat");
        // Sorted newest first, so deletion starts from the 100th file.
        Array.Sort(old, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
        for (int i = 99; i < old.Length; i++) old[i].Delete();
        if (!Regex.IsMatch(e.id ?? "", "^[a-f0-9]{32}$")) throw new InvalidDataException();
        string final = Path.Combine(folder, e.id + ".dat");
        // Writes to a uniquely named temporary file and then moves it into place, so Flush only
        // finds complete files. If a file with this id already exists, the new copy is discarded
        // in finally.
        string temporary = final + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        byte[] raw = Encoding.UTF8.GetBytes(Serialize(e));
        // Encrypted with the current user's DPAPI key, so only that user, with the same entropy,
        // can decrypt it.
        byte[] protectedBytes = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
        try {
            File.WriteAllBytes(temporary, protectedBytes);
            if (!File.Exists(final)) File.Move(temporary, final);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Returns true only when the server answers ok with the same id. There is no proxy, no
    /// redirects and a 4-second timeout, and a body over 4096 bytes throws IOException, which stops
    /// the flush.
    /// </summary>
    static bool Send(CityDefinition city, string token, string json, string id)
    {
        var r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(city.Origin + "/diagnostics/report");
        r.Proxy = null;
        r.AllowAutoRedirect = false;
        r.Timeout = 4000;
        r.ReadWriteTimeout = 4000;
        r.Method = "POST";
        r.ContentType = "application/json";
        r.Headers["Authorization"] = "Bearer " + token;
        r.ServicePoint.Expect100Continue = false;
        byte[] b = Encoding.UTF8.GetBytes(json);
        r.ContentLength = b.Length;
        using (var rs = r.GetRequestStream()) rs.Write(b, 0, b.Length);
        using (var resp = r.GetResponse())
        using (var s = resp.GetResponseStream())
        using (var ms = new MemoryStream()) {
            byte[] buffer = new byte[1024]; int n;
            while ((n = s.Read(buffer, 0, buffer.Length)) > 0) {
                if (ms.Length + n > 4096) throw new IOException();
                ms.Write(buffer, 0, n);
            }
            var result = new System.Web.Script.Serialization.JavaScriptSerializer()
                .Deserialize<DiagnosticUpload>(Encoding.UTF8.GetString(ms.ToArray()));
            return result != null && result.ok && result.id == id;
        }
    }
    /// <summary>
    /// Sends up to limit queued events, oldest first, and returns how many the server confirmed. A
    /// mutex per city and actor lets only one flush run per folder; a second caller returns 0 at
    /// once.
    /// </summary>
    public static int Flush(CityDefinition city, string actor, string token, int limit)
    {
        if (!Enabled(city) || String.IsNullOrEmpty(token)) return 0;
        int sent = 0;
        using (var gate = new System.Threading.Mutex(false, @"Local\UMP-Diagnostics-" + city.Key + "-" + actor)) {
            bool owns;
            try { owns = gate.WaitOne(0); } catch (System.Threading.AbandonedMutexException) { owns = true; }
            if (!owns) return 0;
            try {
                string folder = Folder(city, actor);
                if (!Directory.Exists(folder)) return 0;
                var files = new DirectoryInfo(folder).GetFiles("*.dat");
                Array.Sort(files, (a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
                int count = Math.Min(limit, files.Length);
                for (int i = 0; i < count; i++) {
                    var f = files[i];
                    // Files older than 30 days or larger than 16384 bytes are deleted without
                    // being sent.
                    if (f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-30) || f.Length > 16384) { f.Delete(); continue; }
                    string json;
                    try {
                        // A file that cannot be decrypted, such as one written by another user, is
                        // deleted.
                        json = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(f.FullName),
                            Entropy, DataProtectionScope.CurrentUser));
                    } catch (System.Security.Cryptography.CryptographicException) { f.Delete(); continue; }
                    try {
                        // The file name without extension is the id the server must echo. A false
                        // answer, or a network or IO error, stops the loop and keeps the remaining
                        // files for a later flush.
                        if (!Send(city, token, json, Path.GetFileNameWithoutExtension(f.Name))) break;
                        File.Delete(f.FullName);
                        sent++;
                    } catch (System.Net.WebException) {
                        // Optional telemetry: keep the package locally and retry on a later run.
                        break;
                    } catch (IOException) {
                        break;
                    }
                }
            } finally { if (owns) gate.ReleaseMutex(); }
        }
        return sent;
    }
    /// <summary>
    /// Needs a session with a character. It queues the event, then tries to send up to three on the
    /// calling thread, and swallows every error.
    /// </summary>
    public static void Report(CityDefinition city, SessionInfo session, DiagnosticEvent e)
    {
        try {
            if (session == null || session.character == null) return;
            Queue(city, session.character.id, e);
            Flush(city, session.character.id, session.token, 3);
        } catch (Exception) { }
    }
    /// <summary>
    /// Same as Report, except the send runs on a thread-pool thread so the caller does not wait.
    /// </summary>
    public static void ReportLater(CityDefinition city, SessionInfo session, DiagnosticEvent e)
    {
        try {
            if (session == null || session.character == null) return;
            Queue(city, session.character.id, e);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                try { Flush(city, session.character.id, session.token, 3); } catch (Exception) { }
            });
        } catch (Exception) { }
    }
    /// <summary>
    /// Picks the most specific code: the native Win32 error, else the API's HTTP status, else the
    /// HResult. Each is cast to uint, the type of DiagnosticEvent.code.
    /// </summary>
    public static uint ErrorCode(Exception ex)
    {
        var win = ex as System.ComponentModel.Win32Exception;
        if (win != null) return (uint)win.NativeErrorCode;
        var api = ex as CityApiException;
        if (api != null) return (uint)api.Status;
        return (uint)ex.HResult;
    }
}
/// <summary>
/// The server's reply as Send reads it; field names match the JSON keys.
/// </summary>
public sealed class DiagnosticUpload { public string id; public bool ok; }
