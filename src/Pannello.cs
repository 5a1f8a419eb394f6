/*
 * Runs a small always-on-top panel that takes a question, captures the primary screen, collects
 * the UI Automation names visible in the last app the user worked in, posts both to the server and
 * shows the reply thread plus marks on an overlay. Typed text goes through Manda, which either
 * continues the current session with Passo or lets Smista ask the server whether the screen is
 * needed; Smista then calls Passo or hands the text to the chat. The session id, the target
 * rectangle and the busy flags are shared fields that Disponi reads after every change to lay out
 * and enable the controls. A low-level mouse hook turns a click inside the target into an
 * automatic "fatto" step, while hotkeys and a tray icon open, close or capture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Forms;
using System.Web.Script.Serialization;

class Pannello : Form
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    private readonly string lab;
    /// <summary>
    /// Server session id; null means the next Passo starts a new conversation, and it also hides
    /// the reply chips.
    /// </summary>
    private string sessione;
    /// <summary>
    /// True while Passo is running; Passo and Manda return early while it is set, so only one
    /// request is in flight.
    /// </summary>
    private bool occupato;
    /// <summary>
    /// Whether Win32.Escludi succeeded; when false, Passo fades the panel out before each capture
    /// instead.
    /// </summary>
    private bool escluso;
    private bool smisto;
    /// <summary>
    /// Target as x, y, w, h fractions of the primary screen bounds, or null when no click is being
    /// watched.
    /// </summary>
    private double[] bersaglio;
    private long apertoDa = Voce.CurrentUnixMillis();
    private readonly int mio = System.Diagnostics.Process.GetCurrentProcess().Id;
    /// <summary>
    /// Last foreground window owned by another process, kept current by the 250 ms timer so the
    /// panel itself never counts.
    /// </summary>
    private IntPtr ultimaApp;

    private IntPtr hook;
    /// <summary>
    /// Kept in a field so the delegate stays reachable for as long as the native hook may call it.
    /// </summary>
    private readonly Win32.HookProc gancio;
    private Rectangle barra;

    private readonly Overlay overlay = new Overlay();
    private readonly Filo filo = new Filo();
    private readonly TextBox campo = new TextBox();
    private readonly Bottone invia = new Bottone("↑", false);
    private readonly Bottone chiudi = new Bottone("✕", false);
    private readonly Bottone[] chips = {
        new Bottone(Localization.Pick("done", "fatto"), true),
        new Bottone(Localization.Pick("can't find it", "non lo trovo"), true),
        new Bottone(Localization.Pick("new", "nuova"), true),
    };
    private readonly Image faccia = Program.Faccia();
    private readonly NotifyIcon icona = new NotifyIcon();
    private readonly List<Voce> voci = new List<Voce>();

    public Pannello(string lab, string domanda)
    {
        this.lab = lab;
        this.domanda = domanda;
        // Seeds ultimaApp before the timer first ticks, so a question asked right away still knows
        // the previous app.
        ultimaApp = Win32.GetForegroundWindow();

        Text = "Vetrino";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        StartPosition = FormStartPosition.Manual;
        DoubleBuffered = true;
        AutoScaleMode = AutoScaleMode.None;

        var a = Screen.PrimaryScreen.WorkingArea;
        // Centred horizontally in the working area, with the top 18% of its height down.
        Location = new Point(a.X + (a.Width - Program.ToPixels(460)) / 2, a.Y + (int)(a.Height * 0.18));

        campo.BorderStyle = BorderStyle.None;
        campo.Font = new Font("Segoe UI", 12);
        campo.BackColor = Color.White;
        campo.ForeColor = Program.INK;
        campo.KeyDown += (s, e) =>
        {
            // Enter sends and Esc hides; SuppressKeyPress stops the single-line box from beeping
            // or inserting text.
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Manda(campo.Text); }
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Chiudi(); }
        };
        invia.Sfondo = Program.BLU; invia.Inchiostro = Color.White;
        invia.Click += (s, e) => Manda(campo.Text);
        chiudi.Sfondo = Color.Transparent; chiudi.Inchiostro = Program.MUTO; chiudi.Font = new Font("Segoe UI", 9);
        chiudi.Click += (s, e) => Chiudi();
        chips[0].Click += (s, e) => Passo("fatto");
        // Sent as a normal step so the server treats it like a typed reply in the same session.
        chips[1].Click += (s, e) => Passo("non lo trovo, dimmi meglio dov'è");
        chips[2].Click += (s, e) => Nuova();
        foreach (var b in chips) { b.Sfondo = Color.FromArgb(235, 255, 255, 255); b.Inchiostro = Program.BLU; }

        Controls.AddRange(new Control[] { campo, invia, chiudi, filo });
        Controls.AddRange(chips);
        MouseDown += Trascina;

        icona.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        icona.Text = "Vetrino — " + Scorciatoia.Testo;
        icona.ContextMenuStrip = new ContextMenuStrip();
        icona.ContextMenuStrip.Items.Add(Localization.Pick("Screen helper", "Aiuto sullo schermo") + " (" + Scorciatoia.Testo + ")", null, (s, e) => Apri());
        icona.ContextMenuStrip.Items.Insert(0, new ToolStripMenuItem(Localization.Pick("Open Vetrino", "Apri Vetrino"), null, (s, e) => Program.Guscio.Mostra()));
        icona.ContextMenuStrip.Items.Add(Localization.Pick("Send my screen to the chat", "Manda lo schermo alla chat") + " (" + Scorciatoia.TestoFoto + ")", null, (s, e) => Program.CatturaEAllega());
        icona.ContextMenuStrip.Items.Add(Localization.Pick("Settings", "Impostazioni") + " (Ctrl+,)", null, (s, e) => Program.Guscio.ApriImpostazioni());
        icona.ContextMenuStrip.Items.Add(Localization.Pick("Quit", "Esci"), null, (s, e) => { icona.Visible = false; Program.Esci(); });
        icona.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Program.Guscio.Mostra(); };
        icona.Visible = true;
        // Tray icon and mouse hook are torn down on any application exit, since OnFormClosing only
        // runs when this form closes.
        Application.ApplicationExit += (s, e) => { icona.Visible = false; if (hook != IntPtr.Zero) { Win32.UnhookWindowsHookEx(hook); hook = IntPtr.Zero; } };

        var t = new Timer { Interval = 250 };
        t.Tick += (s, e) =>
        {
            var f = Win32.GetForegroundWindow();
            uint pid; Win32.GetWindowThreadProcessId(f, out pid);
            // A zero handle or one of this process's windows leaves the previous app in place.
            if (f != IntPtr.Zero && pid != mio) ultimaApp = f;
        };
        t.Start();

        gancio = (c, w, l) =>
        {
            int msg = w.ToInt32();
            // Only button-down messages are acted on; the lParam points to a structure whose
            // leading coordinates are read as a POINT.
            if (c >= 0 && (msg == 0x201 /*sx gu*/ || msg == 0x204 /*dx gu*/))
                if (bersaglio != null && IsHandleCreated && !IsDisposed)
                {
                    Win32.POINT p = (Win32.POINT)Marshal.PtrToStructure(l, typeof(Win32.POINT));
                    // BeginInvoke queues Cliccato on the form's thread so the hook returns at
                    // once; errors from a handle going away are ignored.
                    try { BeginInvoke((Action)(() => Cliccato(p))); } catch { }
                }
            // The message is always passed on, so clicks still reach other hooks and applications.
            return Win32.CallNextHookEx(IntPtr.Zero, c, w, l);
        };
        hook = Win32.SetWindowsHookEx(Win32.WH_MOUSE_LL, gancio, Win32.GetModuleHandle(null), 0);
        // Without the hook the user must press "fatto" by hand; everything else keeps working.
        if (hook == IntPtr.Zero) Program.Log("gancio", "SetWindowsHookEx fallita: il clic sul riquadro non conta come «fatto»");

        Disponi();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Hotkeys need the window handle, so registration waits until it exists.
        RegistraTasto();
        int angoli = 2;
        Win32.DwmSetWindowAttribute(Handle, 33, ref angoli, sizeof(int));
        escluso = Win32.Escludi(Handle);                 // niente foto del proprio pannello
        // Sets the grey placeholder text shown while the box is empty.
        Win32.SendMessage(campo.Handle, 0x1501, (IntPtr)1,
                      Localization.Pick("ask anything, or what you want to do on your PC", "chiedi qualcosa, o cosa vuoi fare sul PC"));   // Cue
    }

    public void RegistraTasto()
    {
        // Unregistering first lets this run again after the shortcut changes without failing on
        // ids 1 and 2 already being taken.
        Win32.UnregisterHotKey(Handle, 1);
        Win32.UnregisterHotKey(Handle, 2);
        bool ok1 = Win32.RegisterHotKey(Handle, 1, Scorciatoia.Mod | Win32.MOD_NOREPEAT, Scorciatoia.Tasto);
        // MOD_NOREPEAT keeps a held key from firing repeatedly; id 2 is the capture shortcut, id 1
        // toggles the panel.
        bool ok2 = Win32.RegisterHotKey(Handle, 2, Scorciatoia.Mod | Win32.MOD_NOREPEAT, 0x46);   // F: foto
        if (!ok1 || !ok2)
        {
            Program.Log("tasti", "RegisterHotKey V=" + ok1 + " F=" + ok2 + " (un'altra app ha gia' Ctrl+Alt+V/F?)");
            try
            {
                // The balloon can throw if the tray icon is not ready, which is ignored since the
                // failure is already logged.
                icona.ShowBalloonTip(6000, "Vetrino",
                    Localization.Pick("A keyboard shortcut is already used by another app (Ctrl+Alt+V / Ctrl+Alt+F). Use the icon near the clock instead.",
                        "Una scorciatoia è già usata da un'altra app (Ctrl+Alt+V / Ctrl+Alt+F). Usa l'icona vicino all'orologio."),
                    ToolTipIcon.Warning);
            }
            catch { }
        }
        icona.Text = "Vetrino — " + Scorciatoia.Testo;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (domanda != null)
        {
            // A question passed at start-up is sent after 1.5 s plus an optional delay in seconds;
            // an unset or non-numeric variable leaves d at 0, and "2" gives 3500 ms.
            int d; int.TryParse(Environment.GetEnvironmentVariable("VETRINO_SCHERMO_RITARDO"), out d);
            var t = new Timer { Interval = 1500 + d * 1000 };
            t.Tick += (s, e2) => { t.Stop(); Manda(domanda); };
            t.Start();
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == Win32.WM_HOTKEY)
        {
            // Id 2 captures and attaches; any other hotkey id shows or hides the panel.
            if (m.WParam.ToInt32() == 2) Program.CatturaEAllega();
            else if (Visible) Chiudi(); else Apri();
        }
        base.WndProc(ref m);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The user closing the form only hides it, so the tray, hook and hotkeys stay alive; other
        // close reasons remove the tray icon.
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Chiudi(); return; }
        icona.Visible = false;
        base.OnFormClosing(e);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Vertical gradient behind everything, then the white pill-shaped input bar drawn from the
        // barra rectangle computed in Disponi.
        using (var sfondo = new LinearGradientBrush(ClientRectangle,
                   Color.FromArgb(214, 236, 255), Color.FromArgb(240, 247, 255), 90f))
            g.FillRectangle(sfondo, ClientRectangle);
        using (var b = new SolidBrush(Color.White))
        using (var tondo = Program.Tondo(barra, barra.Height / 2f))
            g.FillPath(b, tondo);

        if (faccia != null)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            int dim = Program.ToPixels(30);
            // Face image sits 8 units inside the bar's left edge and is centred vertically, which
            // is why the text box starts 46 units in.
            g.DrawImage(faccia, barra.X + Program.ToPixels(8), barra.Y + (barra.Height - dim) / 2, dim, dim);
        }
    }

    private void Trascina(object s, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        // Releasing capture and faking a caption click lets the borderless window be dragged by
        // its background.
        Win32.ReleaseCapture(); Win32.SendMessage(Handle, Win32.WM_NCLBUTTONDOWN, (IntPtr)Win32.HTCAPTION, IntPtr.Zero);
    }

    private void Disponi()
    {
        // Rebuilds the whole layout from state; with ToPixels as identity the bar is 440 by 46 at
        // (10,10), the close button starts at x 420 and send at x 386.
        int m = Program.ToPixels(10), larg = Program.ToPixels(460), w = larg - 2 * m, riga = Program.ToPixels(46), bt = Program.ToPixels(30);
        barra = new Rectangle(m, m, w, riga);
        int xTesto = m + Program.ToPixels(46), xMax = m + w - Program.ToPixels(8);
        chiudi.Bounds = new Rectangle(xMax - Program.ToPixels(22), m + (riga - bt) / 2, Program.ToPixels(22), bt);
        invia.Bounds = new Rectangle(chiudi.Left - bt - Program.ToPixels(4), m + (riga - bt) / 2, bt, bt);
        campo.Bounds = new Rectangle(xTesto, m + (riga - campo.PreferredHeight) / 2,
                                     invia.Left - xTesto - Program.ToPixels(8), campo.PreferredHeight);

        int y = m + riga;
        // Voices are shown in timestamp order while the list keeps insertion order.
        var tutte = voci.OrderBy(v => v.Timestamp).ToList();
        // The waiting line reads "looking at your screen" during Passo and just an ellipsis while
        // Smista waits.
        filo.Voci = tutte; filo.Attesa = occupato || smisto; filo.AttesaTesto = occupato ? Localization.Pick("looking at your screen…", "guardo il tuo schermo…") : "…";
        filo.Visible = tutte.Count > 0 || filo.Attesa;
        if (filo.Visible)
        {
            y += Program.ToPixels(8);
            // Thread height is capped at half the primary working area so the panel cannot outgrow
            // the screen.
            int h = Math.Min(filo.Altezza(w), Screen.PrimaryScreen.WorkingArea.Height / 2);
            filo.Bounds = new Rectangle(m, y, w, h);
            // Scrolls the thread to its latest message after resizing.
            y += h; filo.Fondo();
        }

        // Chips only make sense as replies: a session is open, nothing is running and the last
        // voice came from the server.
        bool chipOk = sessione != null && !occupato && voci.Count > 0 && !voci[voci.Count - 1].IsOwn;
        int cx = m;
        foreach (var b in chips)
        {
            b.Visible = chipOk;
            // Each chip is its text width plus 24 units wide, laid left to right with 6 units
            // between them.
            int cw = TextRenderer.MeasureText(b.Text, b.Font).Width + Program.ToPixels(24);
            b.Bounds = new Rectangle(cx, y + Program.ToPixels(4), cw, Program.ToPixels(28));
            cx += cw + Program.ToPixels(6);
        }
        if (chipOk) y += Program.ToPixels(36);

        // Mentre Vetrino guarda o aspetta la risposta non si può mandare.
        campo.Enabled = invia.Enabled = !occupato && !smisto;
        // Client height follows the content, so the form grows and shrinks with the thread and
        // chips.
        ClientSize = new Size(larg, y + m);
        Invalidate(true);
    }

    public void Apri()
    {
        // apertoDa is reset only when coming back from hidden, not when an open panel is
        // re-activated.
        if (!Visible) apertoDa = Voce.CurrentUnixMillis();
        Show(); Activate(); Win32.SetForegroundWindow(Handle); campo.Focus();
    }

    public void Chiedi(string testo)
    {
        // Clearing the session makes this question start a fresh conversation.
        sessione = null;
        Apri(); Passo(testo);
    }

    private async void Smista(string t)
    {
        // smisto disables input and shows the waiting line until the routing answer arrives.
        smisto = true; Disponi();
        string app = "", risp = null;
        try
        {
            uint pid; Win32.GetWindowThreadProcessId(ultimaApp, out pid);
            // Process name of the last app goes to the server; if it cannot be read it stays an
            // empty string.
            app = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName;
        }
        catch { }
        var corpo = Json.Serialize(new Dictionary<string, object> {
            ["testo"] = t, ["app"] = app, ["sistema"] = "windows" });
        int c = await Task.Run(() =>
            Rete.Chiama(Program.Server + "/api/smista", "POST", corpo, 8000, out risp));
        smisto = false; Disponi();
        var r = c == 200 ? Rete.Oggetto(risp) : null;
        // Anything but an explicit boolean false for "schermo" falls back to the screen path,
        // including network errors and non-200 replies.
        if (r == null || !r.ContainsKey("schermo") || !(r["schermo"] is bool) || (bool)r["schermo"])
        {
            sessione = null;
            Passo(t);
        }
        else { Program.Guscio.MandaInChat(t); Chiudi(); }
    }

    private void Cliccato(Win32.POINT p)
    {
        // Ignored when no target is set, a step is running or the panel is hidden.
        if (bersaglio == null || occupato || !Visible) return;
        var a = Screen.PrimaryScreen.Bounds;
        // Click converted to fractions of the primary screen, matching the server's target
        // coordinates.
        double x = (p.X - a.X) / (double)a.Width;
        double y = (p.Y - a.Y) / (double)a.Height;
        const double cuscino = 0.02;
        var b = bersaglio;
        // A 0.02 margin widens the target on each side: with x 0.40 and w 0.10, clicks up to 0.52
        // count and 0.53 does not.
        if (x < b[0] - cuscino || x > b[0] + b[2] + cuscino || y < b[1] - cuscino || y > b[1] + b[3] + cuscino) return;
        // Target cleared at once so a second click during the delay cannot send "fatto" twice.
        bersaglio = null; overlay.Metti(new List<Dictionary<string, object>>());
        // The 1.2 s pause gives the clicked app time to react before the next capture.
        var t = new Timer { Interval = 1200 };
        t.Tick += (s, e) => { t.Stop(); t.Dispose(); Passo("fatto"); };
        t.Start();
    }

    private readonly string domanda;

    async void Passo(string testo)
    {
        if (occupato) return;
        // Old target and marks are removed first so they do not appear in the new screenshot.
        occupato = true; bersaglio = null; overlay.Metti(new List<Dictionary<string, object>>());
        voci.Add(new Voce(true, testo)); Disponi();
        try
        {
            // When the window could not be excluded from capture it is made invisible for 150 ms
            // so it is not in the image.
            if (!escluso) { Opacity = 0; await Task.Delay(150); }
            // Window and session are copied to locals before the background task so later field
            // changes cannot alter this request.
            var a = ultimaApp;
            var id = sessione;
            string corpo = await Task.Run(() => {
                var bt = new Dictionary<string, object>();
                double asp;
                string im = Cattura(out asp);
                bt["testo"] = testo; bt["immagine"] = im; bt["aspetto"] = asp;
                bt["parole"] = Leggi(a);
                bt["sistema"] = "windows";
                if (id != null) bt["id"] = id;
                return Json.Serialize(bt);
            });
            if (!escluso) Opacity = 1;
            string url = (Environment.GetEnvironmentVariable("VETRINO_SCHERMO") ?? Program.Server) + "/api/schermo";
            // Browser cookies are copied over before the request, which carries the same session
            // as the shell.
            await Program.Guscio.CopiaBiscotti();
            string risp = null;
            // Screen request allows up to 90 s.
            int c = await Task.Run(() => Rete.Chiama(url, "POST", corpo, 90000, out risp));
            // A 429 with code "robot" gets one retry with a Turnstile token added to the same
            // body; without a token the 429 stands and is reported below.
            if (c == 429 && Rete.GetString(Rete.Oggetto(risp), "code") == "robot")
            {
                string tok = Turnstile.Chiedi(this, Program.Server);
                if (tok != null)
                {
                    var conToken = Rete.Oggetto(corpo); conToken["turnstile"] = tok;
                    var corpoToken = Json.Serialize(conToken);
                    c = await Task.Run(() => Rete.Chiama(url, "POST", corpoToken, 90000, out risp));
                }
            }
            // If the panel was hidden while waiting, the answer is discarded and state reset.
            if (!Visible) { Opacity = 1; occupato = false; Disponi(); return; }   // chiuso mentre aspettavo
            if (c != 200)
                throw new Exception(Rete.GetString(Rete.Oggetto(risp), "error") ?? Localization.Pick("Vetrino isn't answering", "Vetrino non risponde"));
            var r = Json.Deserialize<Dictionary<string, object>>(risp);
            // A missing or non-boolean "fine" throws here and ends up as an error message in the
            // thread; true closes the session.
            bool fine = (bool)r["fine"];
            sessione = fine ? null : (string)r["id"];
            var b = r.ContainsKey("bersaglio") ? r["bersaglio"] as Dictionary<string, object> : null;
            bersaglio = b == null ? null : new[] { Program.ToDouble(b["x"]), Program.ToDouble(b["y"]), Program.ToDouble(b["w"]), Program.ToDouble(b["h"]) };
            // All reply bubbles become one voice, joined by line breaks.
            voci.Add(new Voce(false, string.Join("\n", Rete.GetList(r, "bolle").Select(o => o.ToString()))));
            overlay.Metti(Rete.GetList(r, "segni").OfType<Dictionary<string, object>>().ToList());
        }
        catch (Exception ex)
        {
            // Errors are shown as a server-side voice rather than a dialog, and the panel is made
            // visible again.
            Opacity = 1; voci.Add(new Voce(false, Localization.Pick("I can't: ", "non ci riesco: ") + ex.Message));
        }
        // Reached on success and on error, so the busy flag is always cleared and input
        // re-enabled.
        occupato = false; Disponi();
    }

    public static string Cattura(out double aspetto)
    {
        var r = Screen.PrimaryScreen.Bounds;
        // Aspect ratio is taken from the full screen size, before scaling.
        aspetto = r.Width / (double)r.Height;
        using (var grande = new Bitmap(r.Width, r.Height))
        {
            using (var g = Graphics.FromImage(grande))
            {
                IntPtr dc = g.GetHdc(), src = Win32.GetDC(IntPtr.Zero);
                // Copies the whole primary screen from the desktop device context into the bitmap.
                Win32.BitBlt(dc, 0, 0, r.Width, r.Height, src, r.X, r.Y, 0x40CC0020);
                Win32.ReleaseDC(IntPtr.Zero, src);
                g.ReleaseHdc(dc);
            }
            // Width is capped at 1600 px keeping the ratio: 1920 by 1080 becomes 1600 by 900,
            // while a 1280-wide screen is left as is.
            double k = Math.Min(1.0, 1600.0 / r.Width);
            int lw = (int)(r.Width * k), lh = (int)(r.Height * k);
            using (var b = new Bitmap(lw, lh))
            {
                using (var g = Graphics.FromImage(b))
                { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(grande, 0, 0, lw, lh); }
                var enc = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
                var ps = new EncoderParameters(1); ps.Param[0] = new EncoderParameter(Encoder.Quality, 75L);
                // JPEG at quality 75, returned as base64 for the JSON body.
                using (var m = new MemoryStream()) { b.Save(m, enc, ps); return Convert.ToBase64String(m.ToArray()); }
            }
        }
    }

    private static List<Dictionary<string, object>> Leggi(IntPtr app)
    {
        var parole = new List<Dictionary<string, object>>();
        var sc = Screen.PrimaryScreen.Bounds;
        var radici = new List<IntPtr>();
        uint pid = 0;
        // The remembered app is the first root; its process id selects the other windows to
        // include.
        if (app != IntPtr.Zero) { radici.Add(app); Win32.GetWindowThreadProcessId(app, out pid); }
        Win32.EnumWindows((h, l) =>
        {
            if (h == app || !Win32.IsWindowVisible(h)) return true;
            uint p; Win32.GetWindowThreadProcessId(h, out p);
            // Other visible windows of the same process, plus any window of class "#32768", are
            // also read.
            if ((pid != 0 && p == pid) || Win32.Classe(h) == "#32768") radici.Add(h);
            return true;
        }, IntPtr.Zero);
        var tray = Win32.FindWindow("Shell_TrayWnd", null);
        if (tray != IntPtr.Zero) radici.Add(tray);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var note = new System.Text.StringBuilder();
        foreach (var h in radici)
        {
            // Overall budget: stop starting new windows after 3 s or once 1500 names are
            // collected.
            if (sw.ElapsedMilliseconds > 3000 || parole.Count >= 1500) break;
            var loc = new List<Dictionary<string, object>>();
            var nota = new System.Text.StringBuilder();
            // Each root is read on its own background thread so a hung app can be abandoned
            // instead of blocking this call.
            var th = new System.Threading.Thread(() =>
            {
                try
                {
                    // Caching name and bounds fetches them with the search, instead of one
                    // cross-process call per property.
                    var cr = new CacheRequest();
                    cr.Add(AutomationElement.NameProperty);
                    cr.Add(AutomationElement.BoundingRectangleProperty);
                    using (cr.Activate())
                    {
                        var el = AutomationElement.FromHandle(h).FindAll(TreeScope.Subtree,
                            new PropertyCondition(AutomationElement.IsOffscreenProperty, false));
                        nota.AppendLine(Win32.Classe(h) + " elementi=" + el.Count);
                        foreach (AutomationElement e in el)
                        {
                            string n = e.Cached.Name;
                            var r = e.Cached.BoundingRectangle;
                            // Skips unnamed, long-named, tiny or partly off-screen elements.
                            if (string.IsNullOrEmpty(n) || n.Length > 60 || r.IsEmpty || r.Width <= 2 || r.Height <= 2
                                || r.Left < sc.Left || r.Top < sc.Top || r.Right > sc.Right || r.Bottom > sc.Bottom) continue;
                            loc.Add(new Dictionary<string, object> {
                                ["t"] = n,
                                ["x"] = (r.Left - sc.X) / sc.Width, ["y"] = (r.Top - sc.Y) / sc.Height,
                                ["w"] = r.Width / sc.Width, ["h"] = r.Height / sc.Height });
                            if (loc.Count >= 1500) break;
                        }
                    }
                }
                catch (Exception ex) { nota.AppendLine(Win32.Classe(h) + " errore " + ex.Message); }
            });
            th.IsBackground = true;
            th.Start();
            // Each wait is what remains of 3.5 s but at least 500 ms; on timeout that window's
            // results are dropped and the thread left running.
            if (!th.Join(Math.Max(500, 3500 - (int)sw.ElapsedMilliseconds))) { note.AppendLine(Win32.Classe(h) + " timeout"); continue; }
            note.Append(nota.ToString());
            // Taking only the remaining room keeps the total at 1500 names at most.
            parole.AddRange(loc.Take(1500 - parole.Count));
        }
        if (Environment.GetEnvironmentVariable("VETRINO_DIAG") == "1")
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "vetrino-ax.txt"), note + "ms=" + sw.ElapsedMilliseconds + "\n" + string.Join("\n", parole.Select(d => d["t"] + " " + d["x"] + " " + d["y"]))); } catch { }
        return parole;
    }

    /// <summary>
    /// Starts a new topic: session, target and marks are cleared and a prompt is added to the
    /// thread.
    /// </summary>
    private void Nuova() { sessione = null; bersaglio = null; overlay.Metti(new List<Dictionary<string, object>>()); voci.Add(new Voce(false, Localization.Pick("what do you want to learn to do?", "cosa vuoi imparare a fare?"))); Disponi(); campo.Focus(); }
    /// <summary>
    /// Hiding does not cancel a running Passo, which sees the panel hidden and drops its result.
    /// </summary>
    private void Chiudi() { bersaglio = null; overlay.Metti(new List<Dictionary<string, object>>()); Hide(); }
    /// <summary>
    /// Within an open session, text starting with a short reply such as "ok" or "fatto" goes
    /// straight to Passo, so "ok grazie" also matches; anything else is routed through Smista.
    /// </summary>
    private void Manda(string t0) { var t = (t0 ?? "").Trim(); if (t.Length == 0 || occupato) return; campo.Text = ""; if (sessione != null && Regex.IsMatch(t, @"^(fatto|ok|fatto!|non lo trovo|non c'è|dove|non vedo|ho fatto)", RegexOptions.IgnoreCase)) Passo(t); else Smista(t); }
}
