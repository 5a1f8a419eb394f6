using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The chat window ("Open Vetrino"): the thread with the server above a text bar; closing only hides it.
/// </summary>
class Guscio : Form
{
    private readonly Filo filo = new Filo();
    private readonly TextBox campo = new TextBox();
    private readonly Bottone invia = new Bottone("↑", false);
    private int attese;

    public Guscio()
    {
        Text = "Vetrino"; KeyPreview = true; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(240, 247, 255); Padding = new Padding(Program.ToPixels(10)); ClientSize = new Size(Program.ToPixels(420), Program.ToPixels(560));
        var barra = new Panel { Dock = DockStyle.Bottom, Height = Program.ToPixels(50), Padding = new Padding(Program.ToPixels(10)), BackColor = Color.White };
        campo.BorderStyle = BorderStyle.None; campo.Font = new Font("Segoe UI", 12); campo.ForeColor = Program.INK; campo.Dock = DockStyle.Fill;
        invia.Dock = DockStyle.Right; invia.Width = Program.ToPixels(30);
        barra.Controls.Add(campo); barra.Controls.Add(invia);
        filo.Dock = DockStyle.Fill; filo.Resize += (s, e) => filo.Fondo();
        Controls.Add(filo); Controls.Add(barra);
        campo.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Invia(); } };
        invia.Click += (s, e) => Invia();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Control && e.KeyCode == Keys.Oemcomma) { e.Handled = true; ApriImpostazioni(); }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        base.OnFormClosing(e);
    }

    public void Mostra() { Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); Win32.SetForegroundWindow(Handle); campo.Focus(); }

    private void Invia() { var t = campo.Text.Trim(); if (t.Length == 0) return; campo.Text = ""; MandaInChat(t); }

    /// <summary>
    /// Sends the text, and the screenshot (base64 JPEG) when there is one, to /api/chat; the reply
    /// becomes one message, and a question about the screen goes on to the panel.
    /// </summary>
    public async void MandaInChat(string text, string immagine = null)
    {
        Mostra();
        filo.Voci.Add(new Voce(true, text)); attese++; Aggiorna();
        var d = new Dictionary<string, object> { ["testo"] = text, ["sistema"] = "windows" };
        if (immagine != null) d["immagine"] = immagine;
        var corpo = Rete.Json.Serialize(d);
        string risp = null;
        int c = await Task.Run(() => Rete.Chiama(Program.Server + "/api/chat", "POST", corpo, 90000, out risp));
        var r = Rete.Oggetto(risp);
        attese--;
        filo.Voci.Add(new Voce(false, c == 200 ? string.Join("\n", Rete.GetList(r, "bolle"))
            : Localization.Pick("I can't: ", "non ci riesco: ") + (Rete.GetString(r, "error") ?? Localization.Pick("Vetrino isn't answering", "Vetrino non risponde"))));
        Aggiorna();
        if (c == 200 && r != null && r.TryGetValue("schermo", out var s) && s is true) Program.Pannello.Chiedi(text);
    }

    private void Aggiorna() { filo.Attesa = attese > 0; filo.Fondo(); }

    /// <summary>
    /// The chat reaches the server through Rete as the panel does, so it has no cookies of its own to
    /// hand over.
    /// </summary>
    public Task CopiaBiscotti() => Task.CompletedTask;

    /// <summary>
    /// Picks the letter of the panel's shortcut, Ctrl+Alt+letter (F stays the photo key), saves it and
    /// registers it again.
    /// </summary>
    public void ApriImpostazioni()
    {
        using (var f = new Form { Text = Localization.Pick("Settings", "Impostazioni"), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                                  ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(Program.ToPixels(320), Program.ToPixels(90)) })
        {
            int m = Program.ToPixels(12);
            var l = new Label { Text = Localization.Pick("Screen helper: Ctrl+Alt+", "Aiuto sullo schermo: Ctrl+Alt+"), AutoSize = true, Location = new Point(m, m + 3) };
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(Program.ToPixels(200), m), Width = Program.ToPixels(60) };
            c.Items.AddRange("ABCDEGHIJKLMNOPQRSTUVWXYZ".Select(x => x.ToString()).ToArray());
            c.SelectedItem = Scorciatoia.Lettera.ToString();
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(Program.ToPixels(230), Program.ToPixels(52)) };
            f.Controls.AddRange(new Control[] { l, c, ok }); f.AcceptButton = ok;
            if (f.ShowDialog() != DialogResult.OK) return;
            Scorciatoia.Salva(((string)c.SelectedItem)[0]);
        }
        Program.Pannello.RegistraTasto();
    }
}
