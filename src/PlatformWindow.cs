/* Underground Multiplayer platform client */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Main launcher form: the user picks a city, signs in to that city only, checks its catalog,
/// installs or verifies its package, updates the launcher itself and starts the city client. The
/// working flag gates every action: each handler returns early while it is set, and Busy keeps it
/// in step with which buttons are enabled.
/// </summary>
public sealed class PlatformWindow : Form {
    Label status;
    Label cityStatus;
    Label identity;
    Label pathLabel;
    Label updateStatus;
    Button account;
    Button signup;
    Button logout;
    Button play;
    Button choose;
    Button cancel;
    Button update;
    Button cityUpdate;
    Button checkCity;
    Button original;
    Button discordCity;
    Label title;
    ListBox cities;
    CityDefinition selected;
    CityCatalog catalog;
    /// <summary>
    /// Sessions are kept in memory and keyed by city, so a token from one city is never used for
    /// another. Entries are removed on sign-out, when /me answers 401, and after a successful
    /// launch.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, SessionInfo> sessions = new System.Collections.Generic.Dictionary<string, SessionInfo>();
    UmpSettings settings;
    ProgressBar bar;
    CheckBox diagnosticConsent;
    /// <summary>
    /// Exists only while a cancellable operation runs. The Cancel button and FormClosing signal it,
    /// and the method that created it disposes it and sets it back to null in its finally block.
    /// </summary>
    CancellationTokenSource cancellation;
    bool working;
    bool preview;
    Color ink = UndergroundTheme.Background, surface = UndergroundTheme.Surface, muted = UndergroundTheme.Muted, accent = UndergroundTheme.Yellow;

    public PlatformWindow() : this(false) {}
    public PlatformWindow(bool preview) : this(preview, CityDirectory.All) { }
    /// <summary>
    /// Every control is created at a form-relative pixel position first. Reparent then moves each
    /// one into the panel whose bounds contain it. In preview mode no settings file is read, no
    /// network check runs and consent is not stored. directory must hold at least one city, because
    /// directory[0] is selected.
    /// </summary>
    public PlatformWindow(bool preview, CityDefinition[] directory) {
        this.preview = preview;
        UndergroundTheme.Apply(this);
        ClientSize = new Size(1000,818);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        Controls.Add(new UndergroundHeader { Location = Point.Empty, Size = new Size(1000, 100) });
        var leftPanel = new CarbonPanel { Location = new Point(24, 124), Size = new Size(292, 504) };
        Controls.Add(leftPanel);
        var artwork = new CarbonPanel { Location = new Point(336, 124), Size = new Size(640, 504) };
        Controls.Add(artwork);
        LabelAt("SUAS CIDADES", 46, 148, 248, 28, 12, accent).Font = new System.Drawing.Font("Segoe UI", 12, FontStyle.Bold);
        LabelAt("Escolha onde quer jogar.", 46, 180, 248, 26, 9, muted);
        cities = new ListBox { Location = new Point(46,216), Size = new Size(248,215), BackColor = surface, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font=new System.Drawing.Font("Segoe UI",12F), IntegralHeight = false };
        Controls.Add(cities);
        foreach(CityDefinition city in directory) cities.Items.Add(city);
        LabelAt("Cada cidade tem sua própria conta,\nseu personagem e suas atualizações.",46,451,248,58,9,muted);
        choose = ButtonAt("Pasta de instalação", 46, 528, 248, 33, false); choose.Click += (s,e)=>ChooseLibrary();
        original = ButtonAt("Localizar meu jogo", 46, 571, 248, 33, false); original.Click += (s,e)=>ChooseGame();

        artwork.Controls.Add(new CityArtwork { Location = Point.Empty, Size = new Size(640, 270) });
        title = LabelAt("", 354, 409, 445, 42, 25, UndergroundTheme.Ink); title.Font = new System.Drawing.Font("Arial", 25, FontStyle.Bold | FontStyle.Italic);
        cityStatus = LabelAt("", 354, 455, 600, 36, 9, muted);
        identity = LabelAt("", 354, 497, 600, 27, 9, muted);
        account = ButtonAt("Entrar nesta cidade", 354, 530, 214, 32, false); account.Click += (s,e)=>Authenticate(false);
        signup = ButtonAt("Criar conta nesta cidade", 580, 530, 224, 32, false); signup.Click += (s,e)=>Authenticate(true);
        logout = ButtonAt("Sair", 816, 530, 140, 32, false); logout.Click += async (s,e)=>await SignOut();
        discordCity = ButtonAt(" Discord", 814, 410, 142, 38, false); DiscordUi.Style(discordCity);
        // The dialog opens only after EnsureSession has confirmed or obtained a session for the
        // selected city. Errors from the token check are shown in the status line.
        discordCity.Click += async (s,e)=>{ if(working)return; try{ if(await EnsureSession()) using(var dialog=new CityDiscordForm(selected,Session)) dialog.ShowDialog(this); }catch(Exception exception){ status.Text=exception.Message; } };
        play = ButtonAt("Jogar  ↗", 354, 576, 166, 37, true); play.Click += async (s,e)=>await PrepareCity(true);
        cityUpdate = ButtonAt("Atualizar cidade", 532, 576, 254, 37, false); cityUpdate.Click += async (s,e)=>await PrepareCity(false);
        checkCity = ButtonAt("Verificar atualização", 798, 576, 158, 37, false); checkCity.Font = new System.Drawing.Font("Segoe UI",8,FontStyle.Regular);
        checkCity.Click += async (s,e)=>await CheckSelected();
        LabelAt("Necessário: Need for Speed Underground 2 — versão 1.2 instalado.", 26, 639, 948, 23, 9, accent);
        update = ButtonAt("Atualizar launcher", 26, 671, 230, 32, false); update.Click += async (s,e)=>await UpdateLauncher(true);
        updateStatus = LabelAt("Launcher v" + 161 + " · Verificação automática", 272, 678, 700, 24, 9, muted);
        status = LabelAt("Escolha a cidade. Não é preciso ter uma conta no launcher.", 26, 716, 815, 35, 9, muted);
        pathLabel = LabelAt("", 26, 752, 948, 16, 8, muted); pathLabel.AutoEllipsis = true;
        cancel = ButtonAt("Cancelar", 865, 716, 109, 32, false); cancel.Enabled = false;
        cancel.Click += (s, e) => { if (cancellation != null) cancellation.Cancel(); };
        diagnosticConsent = new CheckBox { Text = "Enviar diagnóstico técnico à cidade (sem senhas, saves ou conversas)", Left = 26, Top = 781, Width = 930, Height = 26, ForeColor = muted, Font = new System.Drawing.Font("Segoe UI", 9) };
        Controls.Add(diagnosticConsent);
        // Consent is stored per city. RenderCity also sets Checked, which fires this handler and
        // writes back the value it just read from RemoteDiagnostics.Enabled.
        diagnosticConsent.CheckedChanged += (s, e) => { if (!preview && selected != null) RemoteDiagnostics.SetEnabled(selected, diagnosticConsent.Checked); };
        bar = new ProgressBar { Location = new Point(26, 772), Size = new Size(948, 6) };
        Controls.Add(bar);
        // Must run after every control has been added, since it moves only controls that already
        // exist on the form.
        Reparent(leftPanel); Reparent(artwork);
        settings = preview ? new UmpSettings { library = "Biblioteca de cidades" } : LoadSettings();
        pathLabel.Text = "Instalação: " + settings.library;
        // Changing city discards the catalog, so RenderCity shows the "check for updates" state
        // with city update disabled until CheckSelected fills the catalog again. While the handle
        // does not exist yet, as during construction, no network check is made.
        cities.SelectedIndexChanged += async (s,e)=>{
            this.selected=(CityDefinition)cities.SelectedItem; catalog=null; RenderCity();
            if(!preview && IsHandleCreated) await CheckSelected();
        };
        selected = directory[0];
        cities.SelectedIndex=0;
        RenderCity();
        // On first show, a just-finished self-update is acknowledged, and the last update error is
        // read before the automatic checks run. The city is checked when the process started in
        // recovery or when no launcher update was started.
        if(!preview) Shown += async (s,e)=>{
            if(Entry.UpdatedTransaction!=null) SelfUpdate.Acknowledge(Entry.UpdatedTransaction);
            string lastError=SelfUpdate.LastError();
            // UpdateLauncher returns true only after it has started the updater and closed the
            // form, so the city check is skipped in that case.
            if(Entry.Recovered || !await UpdateLauncher(false)) await CheckSelected();
            // Shown after the checks, whose own status lines would hide it.
            if(lastError!=null && !IsDisposed) status.Text=lastError;
        };
        // Closing is refused while working. The close request cancels the running operation
        // instead. UpdateLauncher and PrepareCity clear working before their own Close call so
        // that call goes through.
        FormClosing += (s,e)=>{ if(working){ e.Cancel=true; if(cancellation!=null)cancellation.Cancel(); status.Text="Aguarde a operação terminar antes de fechar."; } };
    }

    /// <summary>
    /// Returns null when the selected city has no session in this run.
    /// </summary>
    SessionInfo Session { get { SessionInfo found; return sessions.TryGetValue(selected.Key, out found) ? found : null; } }

    /// <summary>
    /// Redraws the right-hand panel from the selected city, its session and its catalog. Without a
    /// catalog the city update button stays disabled. A city counts as installed when the directory
    /// PackageInstaller derives from the city, catalog and library exists. Sizes use integer
    /// division, so 524288000 bytes / 1048576 shows as 500 MB and a 1.9 MB package shows as 1 MB.
    /// </summary>
    void RenderCity() {
        diagnosticConsent.Checked = preview || RemoteDiagnostics.Enabled(selected);
        title.Text = selected.Name;
        SessionInfo session = Session;
        identity.Text = session==null ? "Conta exclusiva da "+selected.Name+". Entre ou crie sua conta." : selected.Name+" · Olá, "+session.character.name+"! ID "+session.character.player_id;
        account.Text = session==null ? "Entrar nesta cidade" : "Trocar conta";
        signup.Visible = session==null; logout.Visible = session!=null;
        discordCity.Visible = selected.Key==CityDirectory.TurboCity.Key;
        if(catalog==null){ cityStatus.Text = preview ? "ROLEPLAY · CONTA E ATUALIZAÇÃO POR CIDADE" : "Clique em Verificar atualização para consultar a cidade."; cityUpdate.Text="Atualizar cidade"; cityUpdate.Enabled=false; return; }
        bool installed = Directory.Exists(PackageInstaller.InstallationPath(selected,catalog,settings.library));
        cityStatus.Text = "Online · "+catalog.online+" / "+catalog.capacity+" jogadores · "+catalog.version+"\n"+(installed?"Versão instalada. Só esta cidade será verificada.":"Pacote disponível · "+(catalog.bytes/1048576)+" MB para esta cidade.");
        cityUpdate.Text = installed ? "Verificar arquivos da cidade" : "Instalar / atualizar cidade";
        cityUpdate.Enabled = !working;
    }

    /// <summary>
    /// canCancel enables Cancel only for operations that create a cancellation source. The city
    /// update button also needs a catalog to be enabled.
    /// </summary>
    void Busy(bool value, bool canCancel=false) {
        working=value; diagnosticConsent.Enabled=!value; discordCity.Enabled=!value; cities.Enabled=!value; account.Enabled=!value; signup.Enabled=!value; logout.Enabled=!value; play.Enabled=!value; choose.Enabled=!value; original.Enabled=!value; update.Enabled=!value; checkCity.Enabled=!value; cityUpdate.Enabled=!value&&catalog!=null; cancel.Enabled=value&&canCancel;
    }

    /// <summary>
    /// The city is captured in a local so the status message names the city whose catalog was
    /// fetched. On failure the catalog is set to null, which disables city update, and the finally
    /// block re-renders either way.
    /// </summary>
    async System.Threading.Tasks.Task CheckSelected() {
        if(working) return;
        CityDefinition city=selected;
        Busy(true, false);
        status.Text="Verificando atualização da "+city.Name+"…";
        try{
            CityCatalog current=await System.Threading.Tasks.Task.Run(()=>PlatformApi.Catalog(city));
            catalog=current;
            status.Text=Directory.Exists(PackageInstaller.InstallationPath(city,catalog,settings.library))
                ? city.Name+" já tem a versão "+catalog.version+" instalada."
                : "O pacote da "+city.Name+" está disponível. Atualize só quando quiser jogar nela.";
        }catch(Exception exception){ catalog=null; status.Text=exception.Message; }
        finally{ Busy(false, false); RenderCity(); }
    }

    /// <summary>
    /// Modal sign-in or sign-up, refused while busy or while the game or city client runs. On OK
    /// the session is stored under the city key, and queued diagnostics for that city are flushed
    /// on a background task that ignores every exception. The city and session are copied to locals
    /// first, so the task does not read fields that may change later.
    /// </summary>
    bool Authenticate(bool signupMode) {
        if(working || GameRunning()) { status.Text="Feche o jogo e a janela da cidade para trocar de conta."; return false; }
        using(var dialog=new CityAccountForm(selected,signupMode,false)) {
            if(dialog.ShowDialog(this)!=DialogResult.OK) return false;
            sessions[selected.Key]=dialog.Result;
            CityDefinition diagCity=selected; SessionInfo diagSession=dialog.Result;
            System.Threading.Tasks.Task.Run(()=>{ try{RemoteDiagnostics.Flush(diagCity,diagSession.character.id,diagSession.token,10);}catch(Exception){} });
            RenderCity(); status.Text="Conectado à "+selected.Name+". Esta conta não será usada em outras cidades.";
            return true;
        }
    }

    /// <summary>
    /// An existing token is checked with /me. Only a 401 discards it and falls through to the
    /// sign-in dialog; any other error goes to the caller. With no session the dialog opens
    /// directly, and the result is false if the user cancels.
    /// </summary>
    async System.Threading.Tasks.Task<bool> EnsureSession() {
        CityDefinition city=selected;
        SessionInfo old=Session;
        if(old!=null){
            Busy(true, false);
            try{ await System.Threading.Tasks.Task.Run(()=>PlatformApi.Request<PlayerInfo>(city,"/me",null,old.token)); return true; }
            catch(CityApiException exception){ if(exception.Status!=401) throw; sessions.Remove(city.Key); RenderCity(); }
            finally{ Busy(false, false); }
        }
        return Authenticate(false);
    }

    /// <summary>
    /// Remembered credentials are forgotten first, and if that fails nothing else changes. The
    /// local session is removed before the server logout, so the user counts as signed out locally
    /// even when the server call fails.
    /// </summary>
    async System.Threading.Tasks.Task SignOut() {
        if(working) return;
        CityDefinition city=selected; SessionInfo old=Session;
        try{ CityCredentials.Forget(city); }
        catch(Exception exception){ status.Text="Não foi possível apagar o login lembrado: "+exception.Message; return; }
        sessions.Remove(city.Key); RenderCity();
        Busy(true, false);
        try{
            if(old!=null) await System.Threading.Tasks.Task.Run(()=>PlatformApi.Request<System.Collections.Generic.Dictionary<string,object>>(city,"/logout",new { },old.token));
            status.Text="Você saiu da "+city.Name+". O login lembrado nesta cidade foi removido.";
        }catch(Exception){ status.Text="Login local removido. Não foi possível encerrar a sessão no servidor."; }
        finally{ Busy(false, false); }
    }

    /// <summary>
    /// Returns true only when the updater has been started and the form closed; callers stop on
    /// true. Automatic runs skip a release that failed before, while manual runs retry it. 161 is
    /// the build number a release is compared against.
    /// </summary>
    async System.Threading.Tasks.Task<bool> UpdateLauncher(bool manual) {
        if(working) return false;
        if(GameRunning()) { if(manual) status.Text="Feche o jogo para atualizar o launcher."; return false; }
        Busy(true, true); cancellation=new CancellationTokenSource(); CancellationToken token=cancellation.Token;
        updateStatus.Text="Verificando somente o launcher…";
        try{
            LauncherRelease release=await System.Threading.Tasks.Task.Run(()=>SelfUpdate.Check(token));
            token.ThrowIfCancellationRequested();
            if(!SelfUpdate.IsNew(release, 161)) { updateStatus.Text="Launcher v"+161+" · Atualizado"; return false; }
            if(!manual && SelfUpdate.FailedBefore(release)) { updateStatus.Text="Atualização do launcher disponível · Clique em Atualizar launcher"; return false; }
            updateStatus.Text="Atualizando o launcher para v"+release.version+" · Vai reabrir sozinho";
            string file=await System.Threading.Tasks.Task.Run(()=>SelfUpdate.Prepare(release,token,Progress)); token.ThrowIfCancellationRequested();
            // working is cleared before Close so FormClosing does not cancel it. The finally block
            // skips UI updates once the form is disposed.
            SelfUpdate.Begin(file); working=false; Close(); return true;
        }catch(Exception exception){ updateStatus.Text="Launcher v"+161+" · Verificação não concluída"; status.Text=token.IsCancellationRequested ? "Atualização cancelada. Sua versão foi mantida." : exception.Message; return false; }
        finally{ working=false; if(!IsDisposed){Busy(false, false); bar.Value=0;} cancellation.Dispose(); cancellation=null; }
    }

    /// <summary>
    /// Invoked from background work during download, install and repair. It posts to the UI thread
    /// and clamps the value, so 120 becomes 100 and -5 becomes 0.
    /// </summary>
    void Progress(int value,string message){ if(!IsDisposed) BeginInvoke(new Action(()=>{bar.Value=Math.Max(0,Math.Min(100,value));status.Text=message;})); }

    /// <summary>
    /// Play first tries a launcher update, then refreshes the catalog. The update button on an
    /// installed city only verifies and repairs files. Otherwise the package is installed, and for
    /// Play the client is started.
    /// </summary>
    async System.Threading.Tasks.Task PrepareCity(bool launch) {
        if(working) return;
        if(GameRunning()) { status.Text="Feche o jogo antes de atualizar ou abrir uma cidade."; return; }
        try{
            if(launch && await UpdateLauncher(false)) return;
            await CheckSelected();
            if(catalog==null) return;
            CityDefinition city=selected; CityCatalog release=catalog;
            string installed=PackageInstaller.InstallationPath(city,release,settings.library);
            bool exists=Directory.Exists(installed);
            if(!launch && exists) {
                if(!await EnsureSession()) return;
                SessionInfo checkSession=Session;
                Busy(true, true); cancellation=new CancellationTokenSource(); CancellationToken checkToken=cancellation.Token;
                // Each stage runs inside PreparationDiagnostics.Step under its own name: repair,
                // prepare, handoff or start_city. A missing session passes an empty token.
                await System.Threading.Tasks.Task.Run(()=>PreparationDiagnostics.Step("repair",()=>CityRepair.VerifyAndRepair(city,release,checkSession==null?"":checkSession.token,settings.library,installed,checkToken,Progress)));
                status.Text=city.Name+" está atualizada. Arquivos verificados e reparados quando necessário.";
                return;
            }
            if(!await EnsureSession()) return;
            // Installing needs the base game folder. FindGame may end in a file dialog and returns
            // false if the user cancels it.
            if(!FindGame()) return;
            SessionInfo session=Session;
            Busy(true, true); cancellation=new CancellationTokenSource(); CancellationToken token=cancellation.Token;
            installed=await System.Threading.Tasks.Task.Run(()=>PreparationDiagnostics.Step("prepare",()=>PackageInstaller.Install(city,release,session.token,settings.original,settings.library,token,Progress)));
            token.ThrowIfCancellationRequested();
            if(!launch){ status.Text=city.Name+" atualizada. Clique em Jogar quando quiser entrar."; return; }
            // The handoff file carries the session token to the city client, and its path is
            // passed through an environment variable. If the process fails to start, the file is
            // deleted and the error is rethrown to the outer handlers.
            string handoff=PreparationDiagnostics.Step("handoff",()=>GameHandoff.Write(session.token,city.ServerId,city.Origin));
            try{
                ProcessStartInfo start=new ProcessStartInfo{FileName=Path.Combine(installed,"Launcher","BayviewRP.exe"),WorkingDirectory=Path.Combine(installed,"Launcher"),UseShellExecute=false};
                start.EnvironmentVariables["UMP_HANDOFF_PATH"]=handoff;
                using(Process process=PreparationDiagnostics.Step("start_city",()=>Process.Start(start)))
                    CityStartupWatch.Start(process,installed,city,release,session);
            }catch{ if(File.Exists(handoff)) File.Delete(handoff); throw; }
            // After a successful start the in-memory session is dropped and the form closes.
            // working is cleared so FormClosing allows it.
            sessions.Remove(city.Key); working=false; Close();
        }catch(OperationCanceledException){ status.Text="Operação cancelada. A versão anterior da cidade foi mantida."; }
        catch(Exception exception){ status.Text=cancellation!=null&&cancellation.IsCancellationRequested?"Cancelado. Você pode continuar o download depois.":exception.Message;
            // A report is built only when the failure was not a cancellation and both a catalog
            // and a session exist. It gets a fresh id of 32 hex digits from the "N" format, is
            // recorded locally, and is queued for sending later. The id is then shown to the user.
            if(catalog!=null&&Session!=null&&(cancellation==null||!cancellation.IsCancellationRequested)){ DiagnosticEvent failure=RemoteDiagnostics.New(catalog,Guid.NewGuid().ToString("N"),"prepare_failed");failure.code=RemoteDiagnostics.ErrorCode(exception);failure.preparation=PreparationDiagnostics.Capture(exception);PreparationDiagnostics.LocalRecord(failure,exception);RemoteDiagnostics.ReportLater(selected,Session,failure);status.Text="Não foi possível preparar o jogo. Registro: "+failure.id;PreparationDiagnostics.Show(this,exception,failure);} }
        finally{ working=false; if(cancellation!=null){cancellation.Dispose();cancellation=null;} if(!IsDisposed){Busy(false, false);RenderCity();bar.Value=0;} }
    }

    /// <summary>
    /// The controls are first copied into an array, because setting Parent removes a control from
    /// this.Controls while it is being enumerated. A control is moved only when its bounds lie
    /// wholly inside the panel. Example: a label at (46,148) placed into a panel at (24,124) ends
    /// up at (22,24).
    /// </summary>
    void Reparent(Panel panel) {
        Control[] children=this.Controls.Cast<Control>().ToArray();
        foreach(Control child in children) if(!ReferenceEquals(child,panel)&&panel.Bounds.Contains(child.Bounds)){ Point offset=new Point(child.Left-panel.Left,child.Top-panel.Top); child.Parent=panel; child.Location=offset; }
    }

    /// <summary>
    /// Any read failure yields an empty string.
    /// </summary>
    string ReadLastUser(){try{return File.ReadAllText(Path.Combine(PackageInstaller.Data,"last-user.txt"));}catch{return "";}}

    /// <summary>
    /// Falls back to a Library folder under Data when the file is missing, unreadable or not valid
    /// JSON, or has an empty library path.
    /// </summary>
    UmpSettings LoadSettings() {
        try { UmpSettings s=PackageInstaller.Json.Deserialize<UmpSettings>(File.ReadAllText(Path.Combine(PackageInstaller.Data,"settings.json"))); if(s!=null&&!string.IsNullOrEmpty(s.library)) return s; }
        catch {}
        return new UmpSettings { library=Path.Combine(PackageInstaller.Data,"Library") };
    }
    /// <summary>
    /// Creates the data folder before writing and refreshes the path label to match.
    /// </summary>
    void SaveSettings() { Directory.CreateDirectory(PackageInstaller.Data); File.WriteAllText(Path.Combine(PackageInstaller.Data,"settings.json"), PackageInstaller.Json.Serialize(settings)); pathLabel.Text="Instalação: "+settings.library; }
    Label LabelAt(string text,int x,int y,int w,int h,float size,Color color) { var label=new Label{Text=text,Location=new Point(x,y),Size=new Size(w,h),ForeColor=color,BackColor=Color.Transparent,Font=new System.Drawing.Font("Segoe UI",size)}; Controls.Add(label); return label; }
    /// <summary>
    /// The caption sits 24 px above the box. Passwords are limited to 128 characters and other
    /// input to 20.
    /// </summary>
    TextBox Box(int x,int y,bool password,string label) { LabelAt(label,x,y-24,248,23,9,muted); var box=new TextBox{Location=new Point(x,y),Size=new Size(248,29),UseSystemPasswordChar=password,BackColor=surface,ForeColor=Color.White,BorderStyle=BorderStyle.FixedSingle,MaxLength=password?128:20}; Controls.Add(box); return box; }
    Button ButtonAt(string text,int x,int y,int w,int h,bool primary) { var b=new Button{Text=text,Location=new Point(x,y),Size=new Size(w,h),BackColor=primary?accent:surface,ForeColor=primary?ink:Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand}; UndergroundTheme.StyleButton(b,primary); Controls.Add(b); return b; }
    /// <summary>
    /// Matches by process name, so any running process with either name blocks updates, launches
    /// and account changes.
    /// </summary>
    bool GameRunning() { return Process.GetProcessesByName("speed2").Length>0 || Process.GetProcessesByName("BayviewRP").Length>0; }

    void ChooseLibrary() {
        if(working) return;
        using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="Escolha onde guardar a cidade. O launcher criará uma pasta Underground Multiplayer.",SelectedPath=settings.library}) {
            // Installs go into an "Underground Multiplayer" subfolder of the chosen folder. OK on
            // the current library, where the dialog opens, keeps it rather than nesting another.
            if(dialog.ShowDialog(this)==DialogResult.OK && !SelfUpdate.SamePath(dialog.SelectedPath,settings.library)) { settings.library=Path.Combine(dialog.SelectedPath,"Underground Multiplayer"); SaveSettings(); RenderCity(); }
        }
    }

    /// <summary>
    /// The folder containing the chosen executable must pass ValidateGame before it is saved. On a
    /// validation error the message is shown and the method returns false.
    /// </summary>
    bool ChooseGame() {
        if(working) return false;
        using(OpenFileDialog dialog=new OpenFileDialog{Title="Selecione o speed2.exe do seu NFS Underground 2",Filter="Need for Speed Underground 2|speed2.exe",FileName="speed2.exe"}) {
            if(dialog.ShowDialog(this)==DialogResult.OK) {
                try { string folder=Path.GetDirectoryName(dialog.FileName); PackageInstaller.ValidateGame(folder); settings.original=folder; SaveSettings(); return true; }
                catch(Exception exception){status.Text=exception.Message;}
            }
        }
        return false;
    }

    /// <summary>
    /// Search order: the saved path, then the registry install directory in the 32-bit and 64-bit
    /// views, then the default Program Files (x86) location, and finally the file dialog. The first
    /// folder that validates is saved. Missing keys, unreadable values and invalid folders are
    /// skipped silently.
    /// </summary>
    bool FindGame() {
        try{if(!string.IsNullOrEmpty(settings.original)){PackageInstaller.ValidateGame(settings.original);return true;}}catch{}
        var candidates=new System.Collections.Generic.List<string>();
        foreach(RegistryView view in new[]{RegistryView.Registry32,RegistryView.Registry64}) {
            try { using(RegistryKey hive=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,view))using(RegistryKey key=hive.OpenSubKey(@"SOFTWARE\EA GAMES\Need for Speed Underground 2")) if(key!=null) candidates.Add(Convert.ToString(key.GetValue("Install Dir"))); }catch{}
        }
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"EA GAMES","Need for Speed Underground 2"));
        foreach(string candidate in candidates) {
            try{PackageInstaller.ValidateGame(candidate);settings.original=candidate;SaveSettings();return true;}catch{}
        }
        return ChooseGame();
    }
}
