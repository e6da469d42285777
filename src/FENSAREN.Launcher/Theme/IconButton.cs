using System.Drawing.Drawing2D;

namespace FENSAREN.Launcher.App.Theme;

/// <summary>
/// A square button that shows a drawn <see cref="Theme.Glyph"/> instead of its caption. Framed buttons
/// sit on a chamfered stone plate; unframed ones (the title bar's) show only the glyph. A latched button stays lit while what it opens is showing.
/// </summary>
internal sealed class IconButton : ThemedButton
{
    public Glyph Glyph { get; set; }

    /// <summary>Draws the stone plate and gold border behind the glyph.</summary>
    public bool Framed { get; set; } = true;

    /// <summary>Held on: the panel this button toggles is open.</summary>
    public bool Latched { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool hi = Enabled && (Hot || FocusCue);
        var bounds = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);

        if (Framed)
        {
            using var shape = ThemeDraw.Chamfer(bounds, Sf(5));
            var fill = Pressed || Latched ? Color.FromArgb(240, 64, 22, 6) : Color.FromArgb(232, 30, 26, 36);
            using (var brush = new SolidBrush(fill))
                g.FillPath(brush, shape);
            if (hi)
            {
                using var clip = g.Clip;
                g.SetClip(shape);
                ThemeDraw.Glow(g, new RectangleF(0, Height * 0.3f, Width, Height * 1.2f), Palette.WithAlpha(Palette.Ember, 80));
                g.Clip = clip;
            }
            var border = !Enabled ? Palette.DisabledBorder : hi || Latched ? Palette.GoldYellow : Palette.DarkGold;
            using var pen = new Pen(border, Math.Max(1f, UiScale));
            g.DrawPath(pen, shape);
        }
        else if (hi || Pressed)
        {
            var wash = Glyph == Glyph.Close ? Color.FromArgb(200, 150, 30, 20) : Palette.WithAlpha(Palette.GoldYellow, 90);
            using var brush = new SolidBrush(wash);
            g.FillRectangle(brush, ClientRectangle);
        }

        var ink = !Enabled ? Palette.Disabled : hi ? Palette.WhiteHot : Latched ? Palette.Molten : Palette.GoldYellow;
        var center = new PointF(Width / 2f, Height / 2f);
        using var stroke = new Pen(ink, Math.Max(1.5f, 2f * UiScale)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        float r = Sf(Framed ? 9 : 6);
        switch (Glyph)
        {
            case Glyph.Close:
                g.DrawLine(stroke, center.X - r, center.Y - r, center.X + r, center.Y + r);
                g.DrawLine(stroke, center.X - r, center.Y + r, center.X + r, center.Y - r);
                break;
            case Glyph.Minimize:
                g.DrawLine(stroke, center.X - r, center.Y + r * 0.5f, center.X + r, center.Y + r * 0.5f);
                break;
            case Glyph.Log:
                for (int line = -1; line <= 1; line++)
                {
                    float y = center.Y + line * r * 0.6f;
                    g.DrawLine(stroke, center.X - r, y, center.X + (line == 1 ? r * 0.3f : r), y);
                }
                break;
            default:
                // Gear: a ring with eight teeth around a hub.
                float ring = r * 0.62f;
                g.DrawEllipse(stroke, center.X - ring, center.Y - ring, 2 * ring, 2 * ring);
                for (int tooth = 0; tooth < 8; tooth++)
                {
                    double a = tooth * Math.PI / 4;
                    float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
                    g.DrawLine(stroke, center.X + cos * ring, center.Y + sin * ring, center.X + cos * r, center.Y + sin * r);
                }
                float hub = r * 0.22f;
                using (var dot = new SolidBrush(ink))
                    g.FillEllipse(dot, center.X - hub, center.Y - hub, 2 * hub, 2 * hub);
                break;
        }
    }
}
