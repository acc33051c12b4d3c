using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Links the Discord account with the code that /vincular gives in the community, for when
/// linking in the browser is not available.
/// </summary>
public sealed class LegacyCityDiscordForm : Form
{
    private readonly CityDefinition city;
    private readonly SessionInfo session;
    private TextBox code;
    private Button link;
    private Label status;
    private bool busy;

    public LegacyCityDiscordForm(CityDefinition city, SessionInfo session)
    {
        // Only a signed-in Turbo City character can use this dialog.
        if (city.Key != CityDirectory.TurboCity.Key || session == null || session.character == null)
            throw new InvalidOperationException("Entre na conta da Turbo City para conectar ao Discord.");
        this.city = city;
        this.session = session;
        UndergroundTheme.Apply(this);
        Text = "Vincular com código — " + city.Name;
        ClientSize = new Size(570, 285);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false;
        AddLabel("VINCULAR COM CÓDIGO", 26, 23, 518, 29, 16, UndergroundTheme.Ink);
        AddLabel("Use /vincular na comunidade e digite aqui o código\nque você recebeu.", 26, 60, 518, 47, 10, UndergroundTheme.Muted);
        AddLabel("Código", 26, 119, 518, 22, 9, UndergroundTheme.Muted);
        code = new TextBox { Left=26, Top=143, Width=340, Height=32, MaxLength=12, CharacterCasing=CharacterCasing.Upper, Font=new Font("Segoe UI",12F), BackColor=UndergroundTheme.Surface, ForeColor=UndergroundTheme.Ink, BorderStyle=BorderStyle.FixedSingle };
        this.Controls.Add(code);
        link = new Button { Text="Vincular", Left=380, Top=141, Width=164, Height=36 };
        UndergroundTheme.StyleButton(link, true); this.Controls.Add(link);
        AcceptButton = link;
        status = AddLabel("O código liga o Discord a " + session.character.name + "  ·  ID " + session.character.player_id + ".", 26, 195, 518, 66, 9, UndergroundTheme.Yellow);
        link.Click += async (s,e)=> await Link();
        // Closing is refused while the request runs, so the answer always finds the form.
        FormClosing += (s,e)=> { if (busy) e.Cancel = true; };
    }

    private Label AddLabel(string text,int x,int y,int w,int h,int size,Color color){ var label=new Label{Text=text,Left=x,Top=y,Width=w,Height=h,Font=new Font("Segoe UI",size),ForeColor=color}; this.Controls.Add(label); return label; }
    private void Busy(bool value){ busy=value; if(IsDisposed)return; link.Enabled=code.Enabled=!value; }

    private async Task Link()
    {
        if (busy) return;
        string value = code.Text.Trim().ToUpperInvariant();
        // Checked before any request, so a typo never reaches the platform. Enter clicks the
        // accept button, which takes the focus under Mono; the box gets it back after every try so
        // a refused code can be retyped at once.
        if (value.Length == 0) { status.Text = "Digite o código que o /vincular mostrou."; code.Focus(); return; }
        if (!Regex.IsMatch(value, "^[A-Z0-9]{6,12}$")) { status.Text = "Código inválido. Use só as letras e os números que o /vincular mostrou."; code.Focus(); return; }
        Busy(true);
        status.Text = "Vinculando sua conta…";
        try {
            DiscordLinkInfo result = await Task.Run(()=>PlatformApi.Request<DiscordLinkInfo>(city,"/discord/link",new { server_id=city.ServerId, code=value },session.token));
            // The answer must be this city's, for the signed-in character, as in the browser flow,
            // and say linked.
            DiscordUi.Verify(city, session, result == null ? null : new DiscordConnectInfo { server_id = result.server_id, player_id = result.player_id }, true);
            if (!result.linked)
                throw new InvalidOperationException("A cidade não confirmou o vínculo. Gere um novo código com /vincular.");
            status.Text = "Conta vinculada! O Discord " + result.discord_name + " está ligado a " + result.name + "  ·  ID " + result.player_id + ".";
            code.Clear();
        }
        // A refusal shows the server's own message.
        catch (Exception ex) { if (!IsDisposed) status.Text = ex.Message; }
        finally { Busy(false); if (!IsDisposed) code.Focus(); }
    }
}
