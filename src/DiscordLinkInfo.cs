/// <summary>
/// Data fields describing a character's Discord link for one server.
/// </summary>
public sealed class DiscordLinkInfo
{
    public string server_id;
    public string discord_id;
    public string discord_name;
    public string name;
    public int player_id;
    public bool linked;
}
