/*
 * Links the signed-in Turbo City character to a Discord account from a fixed-size dialog. When the
 * dialog is shown, LoadState reads the current link status and the connect config, then sets the
 * busy, linked, ready and manual flags that decide what the single main button does. Begin
 * requests a connect flow, opens it in the browser and polls every three seconds until the link
 * succeeds, fails, is cancelled or times out. Closing the dialog cancels the lifetime token and,
 * if a flow is still open and unlinked, sends a cancel request in the background. The code-based
 * link opens a separate legacy dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed class CityDiscordForm : Form
{
    private readonly CityDefinition city;
    private readonly SessionInfo session;
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    private Label status;
    private Label details;
    private Button connect;
    private LinkLabel fallback;
    private DiscordConnectInfo flow;
    /// <summary>
    /// busy blocks a second LoadState or Begin while one runs, linked, ready and manual choose the
    /// button action, and closing marks that shutdown has begun.
    /// </summary>
    private bool busy, linked, ready, closing, manual;

    public CityDiscordForm(CityDefinition city, SessionInfo session) : this(city, session, false) { }
    /// <summary>
    /// With preview set, the status check on Shown is skipped and ready starts true, so the first
    /// click goes straight to Begin.
    /// </summary>
    public CityDiscordForm(CityDefinition city, SessionInfo session, bool preview)
    {
        // Any city other than Turbo City, or a missing session or character, throws here before
        // any control is created.
        if (city.Key != CityDirectory.TurboCity.Key || session == null || session.character == null)
            throw new InvalidOperationException("Entre na conta da Turbo City para conectar ao Discord.");
        this.city = city;
        this.session = session;
        UndergroundTheme.Apply(this);
        Text = "Comunidade — " + city.Name;
        ClientSize = new Size(570, 375);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false;
        var logo = new PictureBox { Left=26, Top=24, Width=48, Height=48, Image=DiscordUi.Icon(48), SizeMode=PictureBoxSizeMode.Zoom, BackColor=Color.FromArgb(88,101,242) };
        this.Controls.Add(logo);
        AddLabel("DISCORD DA TURBO CITY", 90, 23, 452, 29, 16, UndergroundTheme.Ink);
        AddLabel("Sua conta, seu ID e sua comunidade.", 91, 57, 450, 25, 10, UndergroundTheme.Muted);
        var identity = new CarbonPanel { Left=26, Top=100, Width=518, Height=80 };
        this.Controls.Add(identity);
        var name = new Label { Left=16, Top=12, Width=480, Height=24, Text=session.character.name + "  ·  ID " + session.character.player_id, Font=new Font("Segoe UI",13F,FontStyle.Bold), ForeColor=UndergroundTheme.Ink, BackColor=Color.Transparent };
        identity.Controls.Add(name);
        var job = new Label { Left=16, Top=43, Width=480, Height=22, Text="Seu ID e sua profissão acompanham a cidade", Font=new Font("Segoe UI",9F), ForeColor=UndergroundTheme.Muted, BackColor=Color.Transparent };
        identity.Controls.Add(job);
        details = AddLabel("Confirme sua conta no Discord. Depois, seu ID e os cargos\nda cidade serão sincronizados automaticamente.", 26, 197, 518, 47, 10, UndergroundTheme.Muted);
        status = AddLabel(preview ? "Pronto para conectar sua conta." : "Conferindo seu vínculo…", 26, 253, 518, 40, 9, UndergroundTheme.Yellow);
        connect = new Button { Text="  Conectar com Discord", Left=26, Top=307, Width=300, Height=42 };
        DiscordUi.Style(connect); this.Controls.Add(connect);
        // The button's action is chosen in this order: a linked account opens the community, ready
        // starts a flow, manual opens the invite, and otherwise the status check runs again.
        connect.Click += async (s,e)=> {
            if (linked) { DiscordUi.OpenCommunity(); return; }
            if (ready) await Begin();
            else if (manual) { DiscordUi.Open(DiscordUi.InviteUrl); }
            else await LoadState(false);
        };
        fallback = new LinkLabel { Text="Vincular com código", Left=345, Top=319, Width=200, Height=25, LinkColor=UndergroundTheme.Muted, ActiveLinkColor=UndergroundTheme.Ink, Font=new Font("Segoe UI",9F) };
        this.Controls.Add(fallback);
        fallback.LinkClicked += (s,e)=> { using (var legacy=new LegacyCityDiscordForm(city,session)) legacy.ShowDialog(this); };
        if (!preview) Shown += async (s,e)=> await LoadState(true); else ready = true;
        // closing is set before the token is cancelled so that pending awaits see Gone. flow is
        // copied first because Begin may set it to null, and errors from the background cancel
        // request are ignored.
        FormClosing += (s,e)=> { closing = true; lifetime.Cancel(); var old=flow; if (old!=null && !linked) Task.Run(()=> { try { PlatformApi.Request<DiscordConnectInfo>(city,"/discord/connect/cancel",new { server_id=city.ServerId,flow_id=old.flow_id,poll_token=old.poll_token }, session.token); } catch {} }); };
    }

    /// <summary>
    /// Checked after every await, because the form may have closed or been disposed while the
    /// request ran.
    /// </summary>
    private bool Gone { get { return closing || IsDisposed; } }
    private Label AddLabel(string text,int x,int y,int w,int h,int size,Color color){ var label=new Label{Text=text,Left=x,Top=y,Width=w,Height=h,Font=new Font("Segoe UI",size),ForeColor=color}; this.Controls.Add(label); return label; }
    /// <summary>
    /// The flag is always updated so that finally blocks clear it, but the controls are touched
    /// only while the form is alive.
    /// </summary>
    private void Busy(bool value){ busy=value; if(Gone)return; connect.Enabled=fallback.Enabled=!value; }
    private DiscordConnectInfo LoadCurrent(){ return PlatformApi.Request<DiscordConnectInfo>(city,"/discord/status",null,session.token); }
    /// <summary>
    /// openWhenLinked is true only from Shown. In that case a linked account opens the community
    /// and closes the dialog, a ready state starts Begin, and manual mode opens the invite.
    /// </summary>
    private async Task LoadState(bool openWhenLinked)
    {
        if (busy) return;
        bool open=false;
        Busy(true);
        try {
            DiscordConnectInfo current = await Task.Run(LoadCurrent);
            if(Gone) return;
            DiscordUi.Verify(city, session, current, current != null && current.linked);
            if(current.linked){ ShowLinked(); if(openWhenLinked){ DiscordUi.OpenCommunity(); Close(); } return; }
            // Config is requested without the session token.
            DiscordConnectInfo config = await Task.Run(()=>PlatformApi.Request<DiscordConnectInfo>(city,"/discord/connect/config",null,null));
            if(Gone) return;
            DiscordUi.Verify(city, session, config, false);
            ready = config.available;
            manual = !ready;
            open = ready && openWhenLinked;
            status.Text = ready ? "Pronto. O Discord abrirá no seu navegador." : "Entre na comunidade. Para ligar seu ID por enquanto,\nuse “Vincular com código”.";
            connect.Text = ready ? "  Conectar com Discord" : "  Entrar no Discord";
            if(manual){
                details.Text = "Entre na comunidade e use /vincular. Depois, escolha\n“Vincular com código” para confirmar seu ID.";
                if(openWhenLinked) DiscordUi.Open(DiscordUi.InviteUrl);
            }
        }
        catch(Exception ex){ if(!Gone){ status.Text=ex.Message; connect.Text="  Tentar novamente"; } }
        finally { Busy(false); }
        // Begin is called only after finally has cleared busy; otherwise its own busy check would
        // return at once.
        if(open && !Gone) await Begin();
    }
    private void ShowLinked(){ linked=true; ready=true; status.Text="Conta vinculada! Seu ID e sua profissão acompanham a cidade."; details.Text="O Discord já está conectado ao seu ID.\nVocê pode abrir a comunidade pelo botão abaixo."; connect.Text="  Abrir comunidade"; fallback.Visible=false; }
    private async Task Begin()
    {
        if (busy || Gone) return;
        Busy(true);
        // Until a validated flow is stored, closing the dialog sends no cancel request for an
        // earlier flow.
        flow = null;
        try {
            DiscordConnectInfo result=await Task.Run(()=>PlatformApi.Request<DiscordConnectInfo>(city,"/discord/connect/start",new { server_id=city.ServerId },session.token));
            if(Gone)return;
            DiscordUi.Verify(city, session, result, true);
            if(result.linked){ ShowLinked(); DiscordUi.OpenCommunity(); return; }
            // flow_id must be 24–64 and poll_token 32–64 characters of letters, digits, underscore
            // or hyphen, and the expiry must be 1–600 seconds; anything else is shown as an error.
            if(!Regex.IsMatch(result.flow_id??"","^[A-Za-z0-9_-]{24,64}$")||!Regex.IsMatch(result.poll_token??"","^[A-Za-z0-9_-]{32,64}$")||result.expires_seconds<1||result.expires_seconds>600)
                throw new InvalidOperationException("A confirmação recebida não é válida.");
            flow=result;
            string target = DiscordUi.OpenUrl(city, result.open_url);
            DiscordUi.Open(target);
            status.Text="Confirme as contas no navegador.\nVocê pode fechar esta janela para cancelar.";
            connect.Text="  Aguardando confirmação…";
            // The deadline counts from the moment the browser opens. With 600 seconds and a
            // three-second delay, that is at most about 200 polls.
            var wait=Stopwatch.StartNew(); int failures=0;
            while(wait.Elapsed.TotalSeconds<result.expires_seconds)
            {
                // Closing the dialog cancels this delay, and the resulting
                // OperationCanceledException is caught silently below.
                await Task.Delay(3000, lifetime.Token);
                if(Gone)return;
                DiscordConnectInfo state=null;
                try {
                    // A CityApiException ends polling at once. Other errors are counted and the
                    // third in a row is rethrown, while any success resets the count: two errors
                    // followed by a success leaves failures at 0.
                    await Task.Run(()=>state=PlatformApi.Request<DiscordConnectInfo>(city,"/discord/connect/poll",new { server_id=city.ServerId,flow_id=result.flow_id,poll_token=result.poll_token },session.token));
                    failures=0;
                }
                catch(CityApiException){ throw; }
                catch(Exception){ if(++failures>=3) throw; continue; }
                if(Gone)return;
                DiscordUi.Verify(city, session, state, true);
                // Clearing flow means that closing the dialog afterwards sends no cancel request.
                if(state.linked) { ShowLinked(); flow=null; return; }
                if(state.status=="failed" || state.status=="cancelled") throw new InvalidOperationException(state.error ?? "Vinculação cancelada. Clique para tentar novamente.");
                // Any other status simply keeps polling.
                if(state.status=="confirm") status.Text="Falta apenas confirmar o vínculo no navegador.";
            }
            throw new InvalidOperationException("A confirmação expirou. Clique para tentar novamente.");
        }
        catch(OperationCanceledException){}
        catch(Exception ex){ if(!Gone){ status.Text=ex.Message; connect.Text="  Tentar novamente"; } }
        finally { Busy(false); }
    }
}
