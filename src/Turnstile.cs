using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// The server's robot check.
/// </summary>
static class Turnstile
{
    /// <summary>
    /// Shows {server}/turnstile in a modal dialog until the page navigates to an address carrying
    /// token=; gives that token, or null when the dialog is closed without one.
    /// </summary>
    public static string Chiedi(IWin32Window owner, string server)
    {
        string token = null;
        using (var f = new Form { Text = Localization.Pick("Vetrino: are you a person?", "Vetrino: sei una persona?"), StartPosition = FormStartPosition.CenterScreen,
                                  ClientSize = new Size(Program.ToPixels(420), Program.ToPixels(320)), ShowInTaskbar = false, TopMost = true })
        using (var w = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true })
        {
            w.Navigating += (s, e) =>
            {
                var m = Regex.Match(e.Url.Query, @"[?&]token=([^&]+)");
                if (m.Success) { token = Uri.UnescapeDataString(m.Groups[1].Value); e.Cancel = true; f.Close(); }
            };
            f.Controls.Add(w);
            w.Navigate(server + "/turnstile");
            f.ShowDialog(owner);
        }
        return token;
    }
}
