/*
 * Draws and drives a two-state box with an optional pill badge after its label, on top of the
 * hover, focus and scale handling in ThemedControl. A mouse click, a Space key-up and the
 * accessible default action all flip Checked, and its setter repaints and raises CheckedChanged
 * only on a real change. PreferredHeight, PreferredWidth and OnPaint share the same Box, Gap and
 * BadgeRoom reservations. As a result, a parent sized by the preferred methods gives the painter
 * the same text width it measured with. Pixel measures go through S or Sf, so the glyph follows
 * UiScale.
 */
namespace FENSAREN.Launcher.App.Theme;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Dark forge square box with a molten check and an inline ember badge — no OS check glyph.
/// Renders its own focus ring; the check never flickers with the hover state and is distinguishable
/// from the disabled box.
/// </summary>
internal sealed partial class ThemedCheckBox : ThemedControl
{
    /// <summary>
    /// WordBreak lets a long label wrap. The same flags are used for measuring in PreferredHeight
    /// and for drawing, so measured and painted line breaks match.
    /// </summary>
    private const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.LeftAndRightPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
    private bool _checked;
    private const float BadgeTracking = 0.15f;

    public ThemedCheckBox()
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
        TabStop = true;
        ClickCursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    public event EventHandler CheckedChanged;

    public bool Checked
    {
        get => _checked;
        set
        {
            // Assigning the current value does nothing: there is no repaint and no CheckedChanged,
            // so a handler that writes Checked back does not loop.
            if (_checked == value)
            {
                return;
            }
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Orange inline badge after the label. Null or empty = none.</summary>
    public string Badge { get; set; }

    /// <summary>Font used for tracked badge glyphs, or the control font when unset.</summary>
    public Font BadgeFont { get; set; }

    private int Box => S(18);

    private int Gap => S(10);

    /// <summary>
    /// The pill's width is the tracked badge text width, rounded up, plus 14 logical px of side
    /// padding. Its height is a fixed 16 logical px. A null or empty Badge gives Size.Empty.
    /// </summary>
    private Size BadgeSize() => string.IsNullOrEmpty(Badge) ? Size.Empty : new Size((int)Math.Ceiling(ThemeDraw.MeasureSpaced(Badge, BadgeFont ?? Font, BadgeTracking).Width) + S(14), S(16));

    // Reserved right of the label so the pill never collides with the shrinking text.
    private int BadgeRoom => string.IsNullOrEmpty(Badge) ? 0 : S(8) + BadgeSize().Width;

    /// <summary>Height needed to show the label wrapped within <paramref name="width"/>.</summary>
    public int PreferredHeight(int width)
    {
        // The text gets what is left after the box, the gap and the badge reservation, floored at
        // 1 px so MeasureText gets a positive wrap width. Example at scale 1, width 300, no badge:
        // 300 - 18 - 10 - 0 = 272.
        int textW = Math.Max(1, width - Box - Gap - BadgeRoom);
        int h = TextRenderer.MeasureText(Text, Font, new Size(textW, int.MaxValue), Flags).Height;
        // Four logical px of slack are added either way. With a one-line label 15 px high the
        // result is max(22, 19) = 22, so the box, not the text, sets the minimum.
        return Math.Max(Box + S(4), h + S(4));
    }

    /// <summary>Width needed on one line — for siblings and form-width math.</summary>
    public int PreferredWidth() => Box + Gap + TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width + BadgeRoom + S(4);

    protected override void OnClick(EventArgs e)
    {
        if (Enabled)
        {
            // Taking focus first lets the focus ring and Space toggling follow a mouse click. A
            // disabled box neither focuses nor toggles, though base.OnClick still runs.
            Focus();
            Checked = !Checked;
        }
        base.OnClick(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Toggling on key-up rather than key-down means a held Space, which repeats key-down,
        // flips the state once.
        if (e.KeyCode == Keys.Space && Enabled)
        {
            Checked = !Checked;
            e.Handled = true;
        }
        base.OnKeyUp(e);
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new CheckAccessible(this);

    // Check-button states — the base Control instance reports as an unnamed container.
    private sealed partial class CheckAccessible : ControlAccessibleObject
    {
        /// <summary>
        /// Adds Checked to the base states, so assistive tools read the check state straight from
        /// Checked.
        /// </summary>
        public override AccessibleStates State => base.State | (_owner.Checked ? AccessibleStates.Checked : 0);
        public override string DefaultAction => _owner.Checked ? "Uncheck" : "Check";
        private ThemedCheckBox _owner;
        /// <summary>
        /// Goes through the same OnClick path as the mouse, so the Enabled guard and the focus move
        /// apply to the accessible action too.
        /// </summary>
        public override void DoDefaultAction() => _owner.OnClick(EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // A ring with no focused box reads as empty — hover carries itself alongside the focus ring.
        bool lit = Enabled && (Hot || FocusCue);
        // labelH is the height of one text line; it centres the box and the badge on the first
        // line even when the label wraps.
        int labelH = TextRenderer.MeasureText("Ag", Font, Size.Empty, TextFormatFlags.NoPadding).Height;
        // Example: labelH 15 and Box 18 give (15 - 18) / 2 = -1 by integer division, plus 2 = 1,
        // so the box sits at y = 1. Math.Max keeps it from going above the control.
        var box = new Rectangle(0, Math.Max(0, (labelH - Box) / 2 + S(2)), Box, Box);

        if (lit)
        {
            // The glow area reaches 4 logical px past the box on every side.
            ThemeDraw.Glow(g, RectangleF.Inflate(box, S(4), S(4)), Palette.WithAlpha(Palette.Ember, 60));
        }

        // The graphics state is saved so anti-aliasing covers only the box and the check. It is
        // restored before the label is drawn.
        var smoothing = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel offset puts a 1 px stroke on pixel centres, so the outline stays crisp
        // instead of spreading over two pixels.
        var inner = new RectangleF(box.X + .5f, box.Y + .5f, box.Width - 1, box.Height - 1);
        float corner = Sf(3); // nested corner: outer − stroke·√2 ≈ 3.16; 3 px keeps both arcs legible
        using (var fill = ThemeDraw.Chamfer(inner, corner))
        using (var field = new SolidBrush(Color.FromArgb(235, Palette.Field)))
        {
            g.FillPath(field, fill);
        }
        using (var notch = ThemeDraw.Chamfer(inner, corner))
        using (var outline = new Pen(Color.Black))
        {
            g.DrawPath(outline, notch);
        }
        // px is the inset of the coloured ring, at least one pixel. The ring's corner shrinks by
        // 0.6 per inset pixel, floored at 1, so the inner chamfer follows the outer one.
        float px = Math.Max(1f, UiScale);
        var ring = RectangleF.Inflate(inner, -px, -px);
        // The disabled colour wins over lit; otherwise hover or a focus cue brightens the ring
        // from dark gold to gold-yellow.
        using (var border = ThemeDraw.Chamfer(ring, Math.Max(1f, corner - px * 0.6f)))
        using (var edge = new Pen(!Enabled ? Palette.DisabledBorder : lit ? Palette.GoldYellow : Palette.DarkGold, Math.Max(1f, UiScale)))
        {
            g.DrawPath(edge, border);
        }

        // one-px interior rule under the top bevel lifts the 18 px field above flat fill
        if (Enabled)
        {
            using (var rule = new Pen(Palette.WithAlpha(Palette.LightGold, lit ? 60 : 28), 1f))
            {
                // The highlight line sits 1.5 logical px below the ring top (never less than 1.5)
                // and stops short of each side by the corner size, so it does not cross the
                // chamfer.
                float ru = ring.Top + Math.Max(1.5f, 1.5f * UiScale);
                g.DrawLine(rule, ring.Left + corner, ru, ring.Right - corner, ru);
            }
        }

        if (Checked)
        {
            // The mark fits a box inset 4 logical px per side; at scale 1 that is a 10 x 10 area
            // inside the 18 px box.
            var cm = RectangleF.Inflate(box, -Sf(4), -Sf(4));
            // The left end is 55% down, the valley is 38% across near the bottom, and the right
            // tip is near the top.
            var mark = new[]
            {
                new PointF(cm.Left, cm.Top + cm.Height * .55f),
                new PointF(cm.Left + cm.Width * .38f, cm.Bottom - cm.Height * .05f),
                new PointF(cm.Right, cm.Top + cm.Height * .05f)
            };
            using (var shadow = new Pen(Color.FromArgb(200, 0, 0, 0), Math.Max(2.5f, 3 * UiScale)) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                // The shadow is the same polyline shifted one pixel right and down, drawn first so
                // the coloured stroke covers it. The translate is undone at once so later drawing
                // is not shifted.
                g.TranslateTransform(1, 1);
                g.DrawLines(shadow, mark);
                g.TranslateTransform(-1, -1);
            }
            // A disabled check keeps its shape but drops to alpha 153, so it stays readable
            // against the disabled box.
            using var glyph = new Pen(Enabled ? Palette.Molten : Palette.WithAlpha(Palette.Molten, 153), Math.Max(2f, 2.6f * UiScale)) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLines(glyph, mark);
        }

        g.Restore(smoothing);

        // The label area starts after the box and the gap and stops before the badge reservation,
        // matching the width PreferredHeight measured with.
        var textRect = new Rectangle(Box + Gap, S(2), Math.Max(1, Width - Box - Gap - BadgeRoom), Height - S(2));
        ThemeDraw.DrawText(g, Text, Font, textRect,
            Enabled ? (lit ? Palette.WhiteHot : Palette.LightGold) : Palette.DarkGrayGold,
            Flags, UiScale, true);

        if (!string.IsNullOrEmpty(Badge))
        {
            // With WordBreak this is the width of the widest wrapped line. Capped at the text
            // rect, it makes the pill follow the end of a short label and sit at the start of the
            // reserved room for a long one.
            int tw = TextRenderer.MeasureText(g, Text, Font, new Size(textRect.Width, int.MaxValue), Flags).Width;
            var sz = BadgeSize();
            int bx = textRect.X + Math.Min(tw, textRect.Width) + S(8);
            // The pill centres on the first text line, using the text rect's 2 px top offset plus
            // 1 more logical px.
            float by = S(2) + (labelH - sz.Height) / 2f + Sf(1);
            DrawBadge(g, new RectangleF(bx, by, sz.Width, sz.Height));
        }
    }

    private void DrawBadge(Graphics g, RectangleF r)
    {
        var smoothing = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = new GraphicsPath())
        {
            // Two half-circle arcs, each with a diameter equal to the pill height, form the
            // rounded ends; CloseFigure joins them with the straight top and bottom edges.
            float d = r.Height;
            path.AddArc(r.X, r.Y, d, d, 90, 180);
            path.AddArc(r.Right - d, r.Y, d, d, 270, 180);
            path.CloseFigure();
            using (var fill = new SolidBrush(Palette.WithAlpha(Palette.Ember, 40))) g.FillPath(fill, path);
            using var stroke = new Pen(Palette.Molten, 1);
            g.DrawPath(stroke, path);
        }
        // Smoothing is restored before the spaced badge text is drawn.
        g.Restore(smoothing);
        ThemeDraw.DrawSpaced(g, Badge, BadgeFont ?? Font, r, Palette.Molten, null, BadgeTracking, ContentAlignment.MiddleCenter);
    }
}
