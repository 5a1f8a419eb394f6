using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The marks over the primary screen. Each mark is framed by four thin Overlays of its own, so what it
/// marks stays visible and clickable with no window over it; they never take focus or clicks.
/// </summary>
class Overlay : Form
{
    private readonly List<Overlay> lati = new List<Overlay>();

    public Overlay()
    {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual; BackColor = Program.BLU;
    }

    protected override bool ShowWithoutActivation => true;

    /// <summary>
    /// WS_EX_NOACTIVATE, WS_EX_TRANSPARENT and WS_EX_TOOLWINDOW: no focus, and clicks go through.
    /// </summary>
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x20 | 0x80; return p; } }

    /// <summary>
    /// Frames each mark at its x, y, w, h (fractions of the primary screen); an empty list hides them.
    /// </summary>
    public void Metti(List<Dictionary<string, object>> segni)
    {
        foreach (var f in lati) f.Dispose();
        lati.Clear();
        var a = Screen.PrimaryScreen.Bounds;
        int s = Program.ToPixels(3);
        foreach (var d in segni)
        {
            var o = new Rectangle(a.X + (int)(Program.ToDouble(d["x"]) * a.Width), a.Y + (int)(Program.ToDouble(d["y"]) * a.Height),
                                  (int)(Program.ToDouble(d["w"]) * a.Width), (int)(Program.ToDouble(d["h"]) * a.Height));
            o.Inflate(2 * s, 2 * s);
            foreach (var b in new[] { new Rectangle(o.X, o.Y, o.Width, s), new Rectangle(o.X, o.Bottom - s, o.Width, s),
                                      new Rectangle(o.X, o.Y, s, o.Height), new Rectangle(o.Right - s, o.Y, s, o.Height) })
            {
                var f = new Overlay { Bounds = b };
                lati.Add(f); f.Show();
            }
        }
    }
}
