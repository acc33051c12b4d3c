/*
 * Checks that DiscordUi.OpenUrl returns an accepted connect URL unchanged and refuses altered
 * ones, that DiscordUi.Verify accepts connect info only when both the server id and the player id
 * match, and that Icon builds a bitmap of the requested size. Each pass increments a static
 * counter, so a full run writes PASS 15 to the output file; any failure writes FAIL with the
 * message and returns 1.
 */
using System;
using System.Drawing;
using System.IO;

public static class DiscordConnectTests {
    private static int checks;
    /// <summary>
    /// A check counts only when the action throws InvalidOperationException; a normal return, or
    /// any other exception type, fails the run.
    /// </summary>
    private static void Reject(Action action) {
        try { action(); } catch (InvalidOperationException) { checks++; return; }
        throw new Exception("An invalid Discord target or identity was accepted");
    }
    public static int Run(string output) {
        try {
            var city=CityDirectory.ValreTor;
            var session=new SessionInfo{character=new PlayerInfo{player_id=7}};
            var ticket=new string('a',43);
            var url=city.Origin+"/discord/connect/open?ticket="+ticket;
            if (DiscordUi.OpenUrl(city,url)!=url) throw new Exception("Valid URL rejected"); checks++;
            // Each variant changes one part of the valid URL: host, scheme, user info before the
            // host, an extra query parameter, a fragment, the path, a script scheme, an explicit
            // port, or a trailing encoded newline.
            var invalid=new[]{
                "https://evil.test/discord/connect/open?ticket="+ticket,
                "http://203.0.113.10/discord/connect/open?ticket="+ticket,
                "https://203.0.113.10@evil.test/discord/connect/open?ticket="+ticket,
                url+"&account=8",
                url+"#fragment",
                city.Origin+"/other?ticket="+ticket,
                "javascript:alert(1)",
                city.Origin+":444/discord/connect/open?ticket="+ticket,
                url+"%0a"
            };
            foreach (var value in invalid) Reject(()=>DiscordUi.OpenUrl(city,value));
            // Player id 7 matches the session's character, so this is the only combination
            // expected to pass; a different player, another server id or null must be refused.
            DiscordUi.Verify(city,session,new DiscordConnectInfo{server_id=city.ServerId,player_id=7},true); checks++;
            Reject(()=>DiscordUi.Verify(city,session,new DiscordConnectInfo{server_id=city.ServerId,player_id=8},true));
            Reject(()=>DiscordUi.Verify(city,session,new DiscordConnectInfo{server_id="another",player_id=7},true));
            Reject(()=>DiscordUi.Verify(city,session,null,true));
            using (var icon=DiscordUi.Icon(24)) { if (icon.Width!=24||icon.Height!=24) throw new Exception("Icon missing"); checks++; }
            File.WriteAllText(output,"PASS "+checks+" Discord URL and account checks"); return 0;
        } catch (Exception error) { File.WriteAllText(output,"FAIL "+error.Message); return 1; }
    }
}
