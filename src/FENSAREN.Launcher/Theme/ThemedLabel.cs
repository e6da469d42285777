using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace FENSAREN.Launcher.App.Theme;

/// <summary>
/// Body text rendered through <see cref="TextRenderer"/>, with an optional drop shadow, an emphasised
/// tail segment on single-line labels, and an optional padlock glyph before the text.
/// </summary>
internal sealed class ThemedLabel : ThemedControl
{
    private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
                                        | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;

    /// <summary>Subtle black drop shadow.</summary>
    public bool Shadow { get; set; } = true;

    public ContentAlignment Align { get; set; } = ContentAlignment.TopLeft;

    /// <summary>Colour for the <see cref="Emphasis"/> tail segment.</summary>
    public Color EmphasisColor { get; set; } = Palette.LightGold;

    /// <summary>
    /// Text is indented 18 px past the padlock only when the padlock is shown.
    /// </summary>
    private int LockIndent => Locked ? S(18) : 0;

    public ThemedLabel()
    {
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
    }
    public bool SingleLine { get; set; }

    /// <summary>
    /// Trailing text drawn in the <see cref="EmphasisColor"/> colour and <see cref="EmphasisFont"/> face
    /// right after <see cref="Text"/>.
    /// Requires <see cref="SingleLine"/>; ignored otherwise.
    /// </summary>
    public string? Emphasis { get; set; }

    /// <summary>
    /// Optional typeface for the <see cref="Emphasis"/> tail. When null, falls back to
    /// <see cref="Control.Font"/>.
    /// </summary>
    public Font? EmphasisFont { get; set; }

    /// <summary>
    /// Draws a padlock glyph at the left of the label, with the text indented past it.
    /// </summary>
    public bool Locked { get; set; }

    /// <summary>Pixel height of one text line (and so of the padlock's line).</summary>
    public int LineHeight() => TextRenderer.MeasureText("Ag", Font, Size.Empty, TextFormatFlags.NoPadding).Height;

    /// <summary>Preferred height at the given width: one line for a <see cref="SingleLine"/> label,
    /// otherwise the wrapped text height.</summary>
    public int PreferredHeight(int width)
    {
        // Empty text collapses the label to zero height.
        if (string.IsNullOrEmpty(Text)) return 0;
        if (SingleLine) return LineHeight() + S(2);
        // The measuring width matches the paint rectangle (lock indent and right margin), and
        // Math.Max keeps it at least 1. The unbounded height lets wrapped text grow.
        return TextRenderer.MeasureText(Text, Font,
            new Size(Math.Max(1, width - LockIndent - S(1) - 1), int.MaxValue),
            Flags).Height + S(2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var flags = SingleLine
            ? TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding
            : Flags | TextFormatFlags.EndEllipsis;

        // Unlisted alignments, such as the bottom ones, fall back to top-left.
        flags |= Align switch
        {
            ContentAlignment.MiddleLeft => TextFormatFlags.VerticalCenter,
            ContentAlignment.MiddleCenter => TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter,
            ContentAlignment.MiddleRight => TextFormatFlags.Right | TextFormatFlags.VerticalCenter,
            ContentAlignment.TopRight => TextFormatFlags.Right,
            ContentAlignment.TopCenter => TextFormatFlags.HorizontalCenter,
            _ => TextFormatFlags.Left,
        };

        var padded = ClientRectangle;
        // One pixel of right margin so the last glyph isn't clipped.
        padded.Width -= S(1);

        var color = Enabled ? ForeColor : Palette.Disabled;

        if (Locked)
        {
            // The padlock is vertically centred on the first text line, not on the whole label height.
            int lineHeight = LineHeight();
            // Only a single-line, middle-left label is vertically centered. Every other layout
            // keeps the padlock on the top line.
            int lineTop = SingleLine && Align == ContentAlignment.MiddleLeft ? (Height - lineHeight) / 2 : 0;
            // A 12×13 glyph centered within one line height, tinted toward dark gold.
            DrawPadlock(e.Graphics, new RectangleF(0, lineTop + (lineHeight - Sf(13)) / 2f, Sf(12), Sf(13)), Palette.Mix(color, Palette.DarkGold, 0.35f));
            padded.X += LockIndent;
            padded.Width -= LockIndent;
        }

        if (SingleLine && !string.IsNullOrEmpty(Emphasis))
        {
            // Measure the base text, draw it in the base colour, then draw the tail in its own colour
            // in the remaining space after it.
            var baseWidth = TextRenderer.MeasureText(e.Graphics, Text, Font, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
            // The base text is drawn without an ellipsis so it is never shortened. Only the tail
            // can get the ellipsis.
            ThemeDraw.DrawText(e.Graphics, Text, Font, padded, color,
                flags & ~TextFormatFlags.EndEllipsis, UiScale, Shadow);
            // The tail starts where the base text ends. Its width is at least 1 px even when the
            // base fills the label.
            var clip = new Rectangle(padded.X + baseWidth, padded.Y,
                                     Math.Max(1, padded.Width - baseWidth), padded.Height);
            ThemeDraw.DrawText(e.Graphics, Emphasis, EmphasisFont ?? Font, clip,
                               Enabled ? EmphasisColor : Palette.Disabled,
                               flags, UiScale, Shadow);
        }
        else
        {
            ThemeDraw.DrawText(e.Graphics, Text, Font, padded, color, flags, UiScale, Shadow);
        }
    }

    /// <summary>Padlock (shackle arc + body with keyhole) in <paramref name="color"/> over a dark drop shadow.</summary>
    private void DrawPadlock(Graphics g, RectangleF b, Color color)
    {
        // Smoothing and the transform are changed below, so the caller's Graphics state is saved
        // and restored.
        var state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float bodyTop = b.Y + b.Height * 0.45f;
        var body = new RectangleF(b.X, bodyTop, b.Width, b.Bottom - bodyTop);
        var shackle = new RectangleF(b.X + b.Width * 0.20f, b.Y, b.Width * 0.6f, b.Height * 0.8f);
        float stroke = Math.Max(1.4f, 1.6f * UiScale);
        using (var dark = new Pen(Color.FromArgb(170, 0, 0, 0), stroke))
        using (var darkFill = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
        {
            // Shadow offset right-down, applied to both the shackle and the body.
            var dx = Math.Max(1f, UiScale);
            g.TranslateTransform(dx, dx);
            // Width is passed for both dimensions, so the shackle is the top half of a circle
            // (180° to 360°).
            g.DrawArc(dark, shackle.X, shackle.Y, shackle.Width, shackle.Width, 180, 180);
            g.FillRectangle(darkFill, body);
            // The shadow offset is undone before drawing the glyph itself.
            g.TranslateTransform(-dx, -dx);
        }
        using var pen = new Pen(color, stroke);
        g.DrawArc(pen, shackle.X, shackle.Y, shackle.Width, shackle.Width, 180, 180);
        // The legs run from the arc's horizontal midline down to the top of the body.
        float legY = shackle.Y + shackle.Width / 2f;
        g.DrawLine(pen, shackle.Left, legY, shackle.Left, bodyTop);
        g.DrawLine(pen, shackle.Right, legY, shackle.Right, bodyTop);
        using var fill = new SolidBrush(color);
        g.FillRectangle(fill, body);
        using var hole = new SolidBrush(Palette.Field);
        float unit = body.Height * 0.2f;
        // The keyhole's diameter is 40% of the body height. It is centered horizontally and its
        // top is 30% down the body.
        g.FillEllipse(hole, body.X + body.Width / 2f - unit, body.Y + body.Height * 0.3f, unit * 2, unit * 2);
        g.Restore(state);
    }
}
