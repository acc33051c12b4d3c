/*
 * Holds the Discord connect data and helpers the launcher uses. Verify checks that a connect
 * response belongs to the city and, for player flows, to the logged-in character; OpenUrl accepts
 * only the city's /discord/connect/open address with a ticket query; Open starts a URL in the
 * system handler.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed class DiscordConnectInfo
{
    public string server_id, discord_id, guild_url, open_url, flow_id, poll_token, status, error;
    public int player_id, expires_seconds;
    public bool linked, available;
}

public static class DiscordUi
{
    public const string InviteUrl = "https://discord.gg/EXAMPLE-INVITE";
    public const string GuildUrl = "https://discord.com/channels/000000000000000000/000000000000000000";

    /// <summary>
    /// Only sizes with an embedded Underground.Discord&lt;size&gt;.png resource work. The image is
    /// copied into a new Bitmap because an image from Image.FromStream needs its stream kept open,
    /// and both are disposed here.
    /// </summary>
    public static Bitmap Icon(int size)
    {
        using (System.IO.Stream stream = typeof(DiscordUi).Assembly.GetManifestResourceStream("Underground.Discord" + size + ".png"))
        using (Image image = Image.FromStream(stream))
            return new Bitmap(image);
    }

    public static void Style(Button button)
    {
        UndergroundTheme.StyleButton(button, false);
        button.BackColor = Color.FromArgb(88, 101, 242);
        button.ForeColor = Color.White;
        button.FlatAppearance.BorderColor = Color.FromArgb(112, 123, 246);
        button.Image = Icon(24);
        button.TextImageRelation = TextImageRelation.ImageBeforeText;
        button.ImageAlign = ContentAlignment.MiddleCenter;
        button.Padding = new Padding(6, 0, 6, 0);
        button.AccessibleName = "Discord da Turbo City";
    }

    public static void Verify(CityDefinition city, SessionInfo session, DiscordConnectInfo value, bool player)
    {
        // A null response or one for another server is always rejected; the player ID is compared
        // only when player is true.
        if (value == null || value.server_id != city.ServerId)
            throw new InvalidOperationException("A resposta não pertence à Turbo City.");
        if (player && value.player_id != session.character.player_id)
            throw new InvalidOperationException("O ID não corresponde à conta logada. Entre novamente na cidade.");
    }

    public static string OpenUrl(CityDefinition city, string url)
    {
        Uri value;
        // Scheme, host and port must equal city.Origin, with no user info and no fragment, and the
        // query must be exactly ?ticket= followed by 32 to 64 characters from A-Z, a-z, 0-9, _ or
        // -. So ?ticket=<40 such characters> passes, while adding &x=1 fails because of the
        // anchors.
        if (!Uri.TryCreate(url, UriKind.Absolute, out value) ||
            value.GetLeftPart(UriPartial.Authority) != city.Origin || value.UserInfo != "" ||
            value.AbsolutePath != "/discord/connect/open" || value.Fragment != "" ||
            !Regex.IsMatch(value.Query, "^\\?ticket=[A-Za-z0-9_-]{32,64}$"))
            throw new InvalidOperationException("O endereço de confirmação do Discord não é válido.");
        return value.AbsoluteUri;
    }

    public static void OpenCommunity()
    {
        Open(GuildUrl);
    }

    /// <summary>
    /// Shell execute lets the system's default handler open the URL. Mono on Linux finds
    /// xdg-open but never runs it for a link, so there xdg-open is called directly.
    /// </summary>
    public static void Open(string url)
    {
        // The URL is wrapped in quotes so xdg-open gets it as one argument.
        if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
        else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
