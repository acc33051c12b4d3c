/*
 * Shows a modal dialog that signs a user into one selected city or creates an account there, and
 * can prefill or remember the login through CityCredentials. The constructor builds fixed-position
 * controls and loads any saved login unless preview is set. Mode shows or hides the signup-only
 * fields and restacks the controls below them. SignIn validates the input, locks the form, and
 * runs PlatformApi.Authenticate off the UI thread. On success it saves or forgets the credentials
 * and closes with OK and Result set. While a request is in flight, the busy flag blocks repeat
 * submits and closing.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows.Forms;

public sealed class CityAccountForm : Form {
    readonly CityDefinition city;
    TextBox user, pass, name, confirm;
    CheckBox creating, remember;
    Label status, nameLabel, confirmLabel;
    Button submit;
    /// <summary>
    /// True only while SignIn awaits authentication; FormClosing cancels any close while it is set.
    /// </summary>
    bool busy;
    /// <summary>
    /// Assigned from Authenticate just before DialogResult becomes OK; stays null if the dialog is
    /// dismissed without a successful attempt.
    /// </summary>
    public SessionInfo Result;

    public CityAccountForm(CityDefinition selected, bool signup = false, bool preview = false) {
        city = selected;
        UndergroundTheme.Apply(this); Text = city.Name + " — Conta da cidade"; ClientSize = new Size(490, 570);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        LabelAt(city.Name.ToUpperInvariant(), 24, 20, 442, 33, 18, UndergroundTheme.Yellow);
        LabelAt("Sua conta e seu personagem pertencem a esta cidade.", 24, 60, 442, 28, 9, UndergroundTheme.Muted);
        LabelAt("Usuário", 24, 101, 442, 22, 9, UndergroundTheme.Muted);
        user = Box(126, false, 20);
        LabelAt("Senha", 24, 165, 442, 22, 9, UndergroundTheme.Muted);
        pass = Box(190, true, 128);
        creating = new CheckBox { Text = "Criar uma conta na " + city.Name, Location = new Point(24, 229), Size = new Size(442, 28) };
        Controls.Add(creating);
        nameLabel = LabelAt("Nome do personagem", 24, 266, 442, 22, 9, UndergroundTheme.Muted);
        name = Box(290, false, 32);
        confirmLabel = LabelAt("Repita a senha (12 a 128 caracteres)", 24, 329, 442, 22, 9, UndergroundTheme.Muted);
        confirm = Box(353, true, 128);
        remember = new CheckBox { Text = "Lembrar de mim nesta cidade", Location = new Point(24, 392), Size = new Size(442, 28) };
        Controls.Add(remember);
        status = LabelAt("Sua senha lembrada é protegida pelo Windows.", 24, 426, 442, 64, 9, UndergroundTheme.Muted);
        submit = new Button { Location = new Point(24, 502), Size = new Size(442, 43) };
        UndergroundTheme.StyleButton(submit, true); Controls.Add(submit);
        AcceptButton = submit;
        creating.CheckedChanged += delegate { Mode(); };
        submit.Click += async delegate { await SignIn(); };
        // Preview mode reads no stored login, and unchecking remember then deletes nothing.
        if (!preview) {
        try {
            if (city.Key == CityDirectory.TurboCity.Key) CityCredentials.ImportTurboCity();
            var saved = CityCredentials.Load(city);
            if (saved != null) { user.Text = saved.Username; pass.Text = saved.Password; remember.Checked = true; }
        } catch (Exception) { status.Text = "Não foi possível ler o login lembrado. Entre novamente."; }
        }
        // Unchecking the box forgets the stored login at once, without waiting for a submit.
        remember.CheckedChanged += delegate { if (!remember.Checked && !preview) { try { CityCredentials.Forget(city); } catch (Exception) { status.Text = "Não foi possível apagar o login lembrado. Tente novamente."; } } };
        // If signup is false, CheckedChanged does not fire, so the explicit Mode call is what lays
        // out the sign-in view.
        creating.Checked = signup;
        Mode();
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
        FormClosed += delegate { pass.Clear(); confirm.Clear(); };
    }

    void Mode() {
        bool make = creating.Checked;
        nameLabel.Visible = name.Visible = confirmLabel.Visible = confirm.Visible = make;
        // Example: in sign-in mode remember sits at 271, status at 306 with bottom 370, submit at
        // 382 with bottom 425, giving a client height of 449; signup mode yields 570, the
        // constructor's size.
        remember.Top = make ? 392 : 271;
        status.Top = remember.Bottom + 7;
        submit.Top = status.Bottom + 12;
        ClientSize = new Size(490, submit.Bottom + 24);
        submit.Text = make ? "Criar conta na " + city.Name : "Entrar na " + city.Name;
    }

    Label LabelAt(string text, int x, int y, int w, int h, float size, Color color) {
        var label = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), ForeColor = color,
            Font = new Font("Segoe UI", size) };
        Controls.Add(label); return label;
    }

    TextBox Box(int y, bool secret, int max) {
        var box = new TextBox { Location = new Point(24, y), Size = new Size(442, 28), UseSystemPasswordChar = secret,
            MaxLength = max, BackColor = UndergroundTheme.Surface, ForeColor = UndergroundTheme.Ink, BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(box); return box;
    }

    async Task SignIn() {
        if (busy) return;
        // The username and character are trimmed, but the password is sent exactly as typed.
        string username = user.Text.Trim(), password = pass.Text, character = name.Text.Trim();
        bool make = creating.Checked;
        if (!Regex.IsMatch(username, "^[a-zA-Z0-9_]{3,20}$")) { status.Text = "Use de 3 a 20 letras, números ou _ no usuário."; return; }
        // The length, confirmation and character checks apply only when creating; sign-in passes
        // any password, even an empty one.
        if (make && (password.Length < 12 || password.Length > 128 || password != confirm.Text || character.Length < 3)) {
            status.Text = "Preencha o personagem e confirme uma senha de 12 a 128 caracteres."; return;
        }
        busy = true;
        submit.Enabled = creating.Enabled = remember.Enabled = user.Enabled = pass.Enabled = name.Enabled = confirm.Enabled = false;
        status.Text = make ? "Criando sua conta nesta cidade…" : "Entrando na " + city.Name + "…";
        try {
            // Any exception from Authenticate lands in the catch below, and its message is shown
            // as the status.
            Result = await Task.Run(() => PlatformApi.Authenticate(city, username, password, character, make));
            // A failure to save or forget only shows a message; the sign-in still counts as
            // successful.
            try { if (remember.Checked) CityCredentials.Save(city, username, password); else CityCredentials.Forget(city); }
            catch (Exception) { MessageBox.Show(this, "Você entrou, mas não foi possível guardar sua preferência de login.", city.Name); }
            // busy is cleared first because FormClosing would otherwise cancel this Close.
            busy = false; DialogResult = DialogResult.OK; Close();
        } catch (Exception ex) {
            // Only the secret boxes are cleared, so the username and character survive a retry.
            status.Text = ex.Message; pass.Clear(); confirm.Clear();
        } finally {
            password = null; busy = false;
            submit.Enabled = creating.Enabled = remember.Enabled = user.Enabled = pass.Enabled = name.Enabled = confirm.Enabled = true;
        }
    }
}
