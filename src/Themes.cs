/*
 * Recolors a WinForms control tree with one of two fixed palettes. A UiTheme record holds the
 * named colors, and ByName picks Light or Dark. Apply walks the tree depth-first and has Paint set
 * colors by control type, with a control's string Tag choosing variants such as accent or muted.
 * The root form's own colors are set after the walk.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Layout;

namespace Max2Studio;

public sealed record UiTheme(string Name, Color Bg, Color Panel, Color Panel2, Color Accent, Color AccentDark,
    Color Fg, Color Muted, Color Good, Color Bad, Color Warn, Color ListBg, Color LogBg);

public static class Themes
{
    public static UiTheme Dark { get; } = new("dark",
        Color.FromArgb(22, 24, 30), Color.FromArgb(30, 33, 42), Color.FromArgb(37, 41, 52), Color.FromArgb(0, 180, 255), Color.FromArgb(0, 130, 190),
        Color.FromArgb(232, 235, 241), Color.FromArgb(148, 156, 171),
        Color.FromArgb(80, 200, 120), Color.FromArgb(235, 90, 90), Color.FromArgb(255, 190, 90),
        Color.FromArgb(16, 18, 24), Color.FromArgb(14, 16, 21));

    public static UiTheme Light { get; } = new("light",
        Color.FromArgb(243, 244, 247), Color.FromArgb(255, 255, 255), Color.FromArgb(232, 235, 240), Color.FromArgb(0, 130, 200), Color.FromArgb(0, 110, 175),
        Color.FromArgb(28, 30, 36), Color.FromArgb(110, 118, 132),
        Color.FromArgb(22, 160, 90), Color.FromArgb(210, 60, 60), Color.FromArgb(200, 130, 20),
        Color.FromArgb(255, 255, 255), Color.FromArgb(248, 249, 251));

    /// <summary>
    /// Any name other than exactly "light", including null or "Light", falls back to Dark.
    /// </summary>
    public static UiTheme ByName(string? name) => name == "light" ? Light : Dark;

    public static void Apply(Control root, UiTheme t)
    {
        Recurse(root, t);
        // Paint leaves Form untouched, so a root Form gets its back and fore colors only here; a
        // non-form root is painted by Recurse instead.
        if (root is Form f) { f.BackColor = t.Bg; f.ForeColor = t.Fg; }
    }

    private static void Recurse(Control c, UiTheme t)
    {
        // A "notheme" tag skips only this control; the loop below still recurses into its
        // children, so they are themed.
        if (c.Tag is not string tag || tag != "notheme")
            Paint(c, t);
        foreach (Control child in c.Controls)
            Recurse(child, t);
    }

    private static void Paint(Control c, UiTheme t)
    {
        // A null or non-string Tag becomes empty, so it matches no variant and the control takes
        // the default colors.
        string tag = c.Tag as string ?? "";
        switch (c)
        {
            case Button b:
                // Tag "accent" gives an accent background with white text; any other tag gives
                // Panel2 with Fg text.
                b.BackColor = tag == "accent" ? t.Accent : t.Panel2;
                if (tag == "accent") b.ForeColor = Color.White;
                else b.ForeColor = t.Fg;
                b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
                break;
            case Label l:
                // Label tags map to Accent, Muted, Good, Bad or Warn, and an unknown tag falls
                // back to Fg; the transparent background lets the parent's color show through.
                l.ForeColor = tag == "accent" ? t.Accent : tag == "muted" ? t.Muted : tag == "good" ? t.Good : tag == "bad" ? t.Bad : tag == "warn" ? t.Warn : t.Fg;
                l.BackColor = Color.Transparent;
                break;
            case TextBox tb:
                tb.BackColor = t.Panel2; tb.ForeColor = t.Fg; tb.BorderStyle = BorderStyle.FixedSingle;
                break;
            case ComboBox cb:
                cb.BackColor = t.Panel2; cb.ForeColor = t.Fg; cb.FlatStyle = FlatStyle.Flat;
                break;
            case ListView lv:
                lv.BackColor = t.ListBg; lv.ForeColor = t.Fg;
                break;
            case TreeView tv:
                tv.BackColor = t.ListBg; tv.ForeColor = t.Fg;
                break;
            case GroupBox gb:
                gb.ForeColor = t.Accent; gb.BackColor = t.Panel;
                break;
            case CheckBox cb:
                cb.ForeColor = t.Fg; cb.BackColor = Color.Transparent;
                break;
            case RadioButton rb:
                rb.ForeColor = t.Fg; rb.BackColor = Color.Transparent;
                break;
            // Panel subclasses such as FlowLayoutPanel and TableLayoutPanel also match here; tag
            // "panel2" gives Panel2 and every other tag gives Panel.
            case Panel p:
                p.BackColor = tag == "panel2" ? t.Panel2 : t.Panel;
                break;
            case ProgressBar pb:
                pb.ForeColor = t.Accent;
                break;
            case TrackBar tb:
                tb.BackColor = t.Panel;
                break;
            case NumericUpDown nud:
                nud.BackColor = t.Panel2; nud.ForeColor = t.Fg;
                break;
            case MenuStrip ms:
                ms.BackColor = t.Panel; ms.ForeColor = t.Fg;
                break;
            case StatusStrip ss:
                ss.BackColor = t.Panel; ss.ForeColor = t.Fg;
                break;
            case TabControl tab:
                tab.BackColor = t.Panel; tab.ForeColor = t.Fg;
                break;
            // PictureBox and Form keep their colors here.
            case PictureBox:
            case Form:
                break;
            default:
                // Any other control keeps its background and gets only the Fg text color.
                c.ForeColor = t.Fg;
                break;
        }
    }
}
