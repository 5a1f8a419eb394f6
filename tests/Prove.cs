/*
 * Runs the real program in-process on an STA thread against a local test server, then drives it
 * with xdotool keystrokes and pointer moves, and with reflection on the panel's private fields and
 * methods. The static constructor picks the port, sets the environment, starts Main and waits for
 * the panel's handle before any test runs. The helpers route every read and call through the
 * panel's UI thread. Tests share one panel, so each one hides it again and restores what it
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The program as Main starts it, on the display, with the server stand-in on a free loopback port.
/// </summary>
public class Prove
{
    static readonly Server Srv;
    static Pannello P => Program.Pannello;

    static Prove()
    {
        // Binding to port 0 lets the OS choose a free port; the listener is stopped right away so
        // the server can take that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int porta = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Srv = new Server(porta);
        // Set before Main starts, so the program sees them when it starts; the config folder lands
        // under the temp directory.
        Environment.SetEnvironmentVariable("VETRINO_SERVER", "http://127.0.0.1:" + porta);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "vetrino-prove"));
        // Background thread so it does not keep the test process alive; Windows Forms needs the
        // STA apartment set before Start.
        var t = new Thread(() => Program.Main(new string[0])) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA); t.Start();
        while (P == null || !P.IsHandleCreated) Thread.Sleep(100);
        // A Windows Forms program of another process, with a "Salva" button, under the pointer.
        Process.Start("csharp", "-r:System.Windows.Forms -e \"var f = new System.Windows.Forms.Form { Text = \\\"Prova\\\", StartPosition = 0, Left = 700, Top = 450 }; f.Controls.Add(new System.Windows.Forms.Button { Text = \\\"Salva\\\", Left = 40, Top = 40 }); System.Windows.Forms.Application.Run(f);\"");
        // The search blocks until the window titled Prova exists.
        Xdotool("search --sync --name Prova"); Xdotool("mousemove 850 650"); Thread.Sleep(600);
    }

    /// <summary>
    /// Invoke blocks until the delegate has run on the panel's UI thread and returns its result.
    /// </summary>
    static T Su<T>(Func<T> f) => (T)P.Invoke(f);
    static void Su(Action f) => P.Invoke(f);
    /// <summary>
    /// Re-checks the condition on the UI thread every 100 ms and fails the test after 30 seconds.
    /// </summary>
    static void Aspetta(Func<bool> c) { var s = Stopwatch.StartNew(); while (!Su(c)) { Assert.True(s.ElapsedMilliseconds < 30000, "timeout"); Thread.Sleep(100); } }
    /// <summary>
    /// Finds only instance fields that are not public; a wrong name yields null and the next
    /// GetValue then throws.
    /// </summary>
    static FieldInfo F(object o, string n) => o.GetType().GetField(n, BindingFlags.NonPublic | BindingFlags.Instance);
    static object Campo(object o, string n) => F(o, n).GetValue(o);
    static void Metodo(object o, string n, params object[] a) => Su(() => o.GetType().GetMethod(n, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, a));
    static void Xdotool(string a) => Process.Start("xdotool", a).WaitForExit();
    static List<Voce> Voci => (List<Voce>)Campo(P, "voci");
    /// <summary>
    /// Gives the text of the last entry only when it is a reply (not IsOwn); otherwise an empty
    /// string, which Chiedi's wait relies on.
    /// </summary>
    static string Ultima(List<Voce> v) => v.Count > 0 && !v.Last().IsOwn ? v.Last().Testo : "";
    static List<Voce> Chat => ((Filo)Campo(Program.Guscio, "filo")).Voci;
    /// <summary>
    /// Looks only at each form's direct controls, not nested ones.
    /// </summary>
    static Form Dialogo<T>() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.OfType<T>().Any());

    [Fact]
    public void Scorciatoia_apre_e_chiude_il_pannello()
    {
        Xdotool("key ctrl+alt+v"); Aspetta(() => P.Visible);
        Xdotool("key ctrl+alt+v"); Aspetta(() => !P.Visible);
    }

    [Fact]
    public void Impostazioni_registrano_il_tasto_nuovo()
    {
        P.BeginInvoke((Action)Program.Guscio.ApriImpostazioni);
        Aspetta(() => Dialogo<ComboBox>() != null);
        // The first button is clicked after choosing K, which applies the new letter.
        Su(() => { var f = Dialogo<ComboBox>(); f.Controls.OfType<ComboBox>().First().SelectedItem = "K"; f.Controls.OfType<Button>().First().PerformClick(); });
        Xdotool("key ctrl+alt+v"); Thread.Sleep(500); Assert.False(Su(() => P.Visible));
        Xdotool("key ctrl+alt+k"); Aspetta(() => P.Visible);
        // Puts V back and re-registers it so later tests using ctrl+alt+v still work.
        Su(() => { Scorciatoia.Salva('V'); P.RegistraTasto(); P.Hide(); });
    }

    [Fact]
    public void Clic_nel_bersaglio_manda_fatto()
    {
        // The panel moves to the origin so the screen coordinates below map directly to target
        // fractions.
        Su(() => { P.Apri(); Voci.Clear(); P.Location = new Point(0, 0); F(P, "bersaglio").SetValue(P, new[] { 0.5, 0.5, 0.1, 0.1 }); });
        Xdotool("mousemove 600 440 mousedown 1 sleep 0.1 mouseup 1"); Thread.Sleep(500);   // 0.469 of the width: outside the padding
        // A click that misses leaves the target in place.
        Assert.NotNull(Su(() => Campo(P, "bersaglio")));
        Xdotool("mousemove 627 470 mousedown 1 sleep 0.1 mouseup 1");   // 0.49 and 0.59: inside it
        Aspetta(() => Voci.Any(v => v.IsOwn && v.Testo == "fatto"));
        // The pointer goes back over the Prova window for the next test.
        Su(() => P.Hide()); Xdotool("mousemove 850 650"); Thread.Sleep(600);
    }

    static void Chiedi(string t)
    {
        // A whitespace-only message must add no entry before the real question is sent.
        Su(() => { P.Apri(); Voci.Clear(); Metodo(P, "Manda", "   "); Assert.Empty(Voci); Metodo(P, "Manda", t); });
        Aspetta(() => Ultima(Voci) != "");
    }

    [Fact]
    public void Domanda_sullo_schermo_mostra_bersaglio_e_segni()
    {
        Chiedi("come premo Salva");
        Assert.Equal("Premi «Salva».", Su(() => Ultima(Voci)));
        var b = Su(() => (double[])Campo(P, "bersaglio"));
        // The Salva button sits at 700+40 by 450+40 on a 1280×800 screen, so 0.578 and 0.6125,
        // compared to two decimals.
        Assert.Equal(740 / 1280.0, b[0], 2); Assert.Equal(490 / 800.0, b[1], 2);
        // Counts only visible Overlay forms.
        Assert.Equal(4, Su(() => Application.OpenForms.OfType<Overlay>().Count(f => f.Visible)));
        Su(() => P.Hide());
    }

    [Fact]
    public void Sessione_continua_finisce_e_ricomincia()
    {
        Chiedi("come premo Salva");
        var chips = Su(() => (Control[])Campo(P, "chips"));
        // Chip 1 asks where the button is, chip 0 says it is done, chip 2 starts over.
        Metodo(chips[1], "OnClick", EventArgs.Empty);
        Aspetta(() => Ultima(Voci) == "«Salva» è in basso a destra.");
        Metodo(chips[0], "OnClick", EventArgs.Empty);
        // A finished session also clears the sessione field.
        Aspetta(() => Ultima(Voci) == "Bene, fatto!" && Campo(P, "sessione") == null);
        Metodo(chips[2], "OnClick", EventArgs.Empty);
        Assert.Equal("what do you want to learn to do?", Su(() => Ultima(Voci)));
        Su(() => P.Hide());
    }

    [Fact]
    public void Domanda_non_sullo_schermo_va_alla_chat()
    {
        Su(() => { P.Apri(); Metodo(P, "Manda", "chi era Garibaldi"); });
        // The reply echoes the question in lower case, and the panel is hidden once it goes to the
        // chat.
        Aspetta(() => !P.Visible && Ultima(Chat) == "Hai scritto: chi era garibaldi");
    }

    [Fact]
    public void Foto_dello_schermo_alla_chat()
    {
        Su(() => P.Apri()); Thread.Sleep(500);
        // Cattura returns the screenshot as base64 image bytes.
        var im = new Bitmap(new MemoryStream(Convert.FromBase64String(Su(() => Pannello.Cattura(out _)))));
        Assert.True(im.GetPixel(P.Left + 5, P.Top + 5).B > 200);   // the panel's light background, on a black screen
        Xdotool("key ctrl+alt+f");
        Aspetta(() => Ultima(Chat) == "Ho ricevuto il tuo schermo: 1280×800 pixel.");
        Su(() => { P.Hide(); Program.Guscio.Hide(); });
    }

    [Fact]
    public void Controllo_robot()
    {
        Srv.Robot = true;
        Su(() => { P.Apri(); Voci.Clear(); Metodo(P, "Manda", "come premo Salva"); });
        Aspetta(() => Dialogo<WebBrowser>() != null);
        Su(() => Dialogo<WebBrowser>().Close());
        Aspetta(() => Ultima(Voci) == "I can't: robot check needed");
        Su(() => Metodo(P, "Manda", "come premo Salva"));
        Aspetta(() => Dialogo<WebBrowser>() != null);
        // The token is scraped from the server's turnstile page.
        var token = System.Text.RegularExpressions.Regex.Match(new WebClient().DownloadString(Program.Server + "/turnstile"), @"token=(\w+)").Groups[1].Value;
        // A navigation to the turnstile URL carrying the token is fed to the browser's handler
        // directly.
        Su(() => Metodo(Dialogo<WebBrowser>().Controls.OfType<WebBrowser>().First(), "OnNavigating", new WebBrowserNavigatingEventArgs(new Uri(Program.Server + "/turnstile?token=" + token), "")));
        Aspetta(() => Ultima(Voci) == "Premi «Salva».");
        Srv.Robot = false; Su(() => P.Hide());
    }

    [Fact]
    public void Domanda_dalla_riga_di_comando_e_tasto_gia_preso()
    {
        var log = Path.Combine(Path.GetTempPath(), "vetrino.log");
        File.Delete(log);
        // The server's request lines are read from Console.Out, which may be written from other
        // threads, hence the synchronized writer.
        var o = new StringWriter(); Console.SetOut(TextWriter.Synchronized(o));
        var p = Process.Start("mono", "\"" + typeof(Program).Assembly.Location + "\" \"chi era Garibaldi\"");
        // Kill in finally so the second program never outlives the test.
        try { Aspetta(() => o.ToString().Contains("POST /api/smista 200") && o.ToString().Contains("POST /api/chat 200")); }
        finally { p.Kill(); }
        Assert.Contains("RegisterHotKey V=False F=False", File.ReadAllText(log));   // this process holds both keys
    }
}
