/*
 * Paints a focusable push button in one of the ButtonLook styles and implements IButtonControl, so
 * a form can use it as its accept or cancel button. Mouse clicks, PerformClick and Space key
 * releases all pass through OnClick, which copies DialogResult to the owning form before raising
 * Click. The Link look draws only text, with an underline on hover; other looks draw a chamfered
 * gradient face whose colors follow the disabled, pressed, hot-or-focused and resting states, with
 * Accent using ember tones. PreferredWidth and OnPaint both measure the same Label text.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FENSAREN.Launcher.App.Theme;

// THE EVERFORGE — custom buttons: dark stone with chamfered corners, dark
// gold border, gold text; hover lifts the border to yellow and throws a warm
// ember glow; a press nudges the caption a pixel downward.
// Disabled buttons go cold stone with burnt-out letters.
// Drawn with explicit paths.
internal class ThemedButton : ThemedControl, IButtonControl
{
    /// <summary>
    /// Set by the form through NotifyDefault; it only brightens the border while the button also
    /// has focus.
    /// </summary>
    private bool _isDefault;

    /// <summary>
    /// Uppercases captions for every look except Link.
    /// </summary>
    public bool Caps { get; set; } = true;
    /// <summary>
    /// Letter spacing for measuring and drawing captions; OnPaint drops to 0.02 when the caption
    /// would not fit.
    /// </summary>
    private const float Tracking = 0.09f;

    public ThemedButton()
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
        TabStop = true;
        ClickCursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
    }

    public ButtonLook Look { get; set; }
    public DialogResult DialogResult { get; set; }

    public void NotifyDefault(bool value)
    {
        if (_isDefault != value)
        {
            _isDefault = value;
            Invalidate();
        }
    }

    public void PerformClick()
    {
        // Hidden or disabled buttons ignore both programmatic and Space-key clicks.
        if (Enabled && Visible) OnClick(EventArgs.Empty);
    }

    // Measured caption + 18px padding each side.
    public int PreferredWidth()
    {
        string caption = Label();
        // Link width is plain text plus S(4); other looks use the spaced width at Tracking,
        // rounded up, plus S(18) on each side.
        if (Look == ButtonLook.Link)
            return TextRenderer.MeasureText(caption, Font, System.Drawing.Size.Empty,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width + S(4);
        return (int)Math.Ceiling(ThemeDraw.MeasureSpaced(caption, Font, Tracking).Width)
               + S(18 * 2);
    }

    private string Label() => Caps && Look != ButtonLook.Link ? Text.ToUpperInvariant() : Text;

    protected override void OnClick(EventArgs e)
    {
        var form = FindForm();
        // DialogResult is assigned before base.OnClick, so Click handlers already see it on the
        // form; None leaves the form's result untouched.
        if (form != null && DialogResult != DialogResult.None)
            form.DialogResult = DialogResult;
        base.OnClick(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Space acts on release through PerformClick, so it shares PerformClick's
        // enabled-and-visible check.
        if (e.KeyCode == Keys.Space && Enabled)
        {
            PerformClick();
            e.Handled = true;
        }
        base.OnKeyUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var client = ClientRectangle;
        string caption = Label();
        // Hover or focus cue counts only when enabled, so disabled buttons never highlight.
        bool hi = Enabled && (Hot || FocusCue);

        if (Look == ButtonLook.Link)
        {
            var color = !Enabled ? Palette.Disabled
                        : hi ? Palette.LightGold : Palette.Molten;
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                        | TextFormatFlags.NoPadding;
            ThemeDraw.DrawText(g, caption, Font, client, color, flags, UiScale, true);
            if (hi)
            {
                // Stone-cut underline.
                var size = TextRenderer.MeasureText(g, caption, Font, client.Size, flags);
                // The underline sits S(2) above the bottom of the vertically centered text and
                // ends at the text width or the client edge, whichever is smaller.
                int y = client.Height / 2 + size.Height / 2 - S(2);
                using var pen = new Pen(Palette.WithAlpha(color, 180), Math.Max(1f, UiScale));
                g.DrawLine(pen, 0, y, Math.Min(client.Width - 1, size.Width), y);
            }
            return;
        }

        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Offset by half a unit and shrunk by 1.5 so the outline strokes stay inside the client
        // rectangle.
        var bounds = new RectangleF(0.5f, 0.5f, client.Width - 1.5f, client.Height - 1.5f);
        float cut = Sf(5);
        using var shape = ThemeDraw.Chamfer(bounds, cut);

        bool accent = Look == ButtonLook.Accent;
        Color top, bottom;
        // Color precedence is disabled, then pressed, then hot or focused, then rest; Accent swaps
        // each pair for ember tones.
        if (!Enabled)
        {
            // Disabled: cold stone, burnt-out letters.
            top = Color.FromArgb(225, 28, 26, 32);
            bottom = Color.FromArgb(225, 16, 15, 19);
        }
        else if (Pressed)
        {
            top = accent ? Color.FromArgb(245, 40, 12, 4) : Color.FromArgb(245, 12, 10, 16);
            bottom = accent ? Color.FromArgb(245, 70, 22, 6) : Color.FromArgb(245, 28, 24, 34);
        }
        else if (hi)
        {
            top = accent ? Color.FromArgb(245, 120, 40, 10) : Color.FromArgb(245, 62, 54, 66);
            bottom = accent ? Color.FromArgb(245, 52, 16, 6) : Color.FromArgb(245, 24, 20, 30);
        }
        else
        {
            top = accent ? Color.FromArgb(240, 92, 30, 8) : Color.FromArgb(236, 46, 41, 54);
            bottom = accent ? Color.FromArgb(240, 40, 12, 4) : Color.FromArgb(236, 18, 16, 24);
        }
        using (var fill = new LinearGradientBrush(new RectangleF(0, 0, client.Width, client.Height),
                   top, bottom, LinearGradientMode.Vertical))
            g.FillPath(fill, shape);

        // The glow is clipped to the face and skipped while pressed, so the sunk look stays dark.
        if (hi && !Pressed)
        {
            var glow = accent ? Palette.WithAlpha(Palette.Ember, 90)
                              : Palette.WithAlpha(Palette.Molten, 34);
            using var clip = g.Clip;
            g.SetClip(shape);
            ThemeDraw.Glow(g, new RectangleF(client.Width * 0.1f, client.Height * 0.35f,
                               client.Width * 0.8f, client.Height * 1.3f), glow);
            g.Clip = clip;
        }

        // A default button takes the bright border only while focused; disabled buttons use the
        // disabled border.
        var borderColor = Enabled
            ? (hi || (_isDefault && Focused)
                ? Palette.GoldYellow : Palette.DarkGold)
            : Palette.DisabledBorder;
        using (var halo = new Pen(Color.FromArgb(190, 0, 0, 0), Math.Max(1f, UiScale)))
            g.DrawPath(halo, shape);
        // The gold border is drawn one stroke width inside the black halo, with the same cut.
        using (var inner = ThemeDraw.Chamfer(
                   RectangleF.Inflate(bounds, -Math.Max(1f, UiScale), -Math.Max(1f, UiScale)), cut))
        using (var pen = new Pen(borderColor, Math.Max(1f, UiScale)))
            g.DrawPath(pen, inner);
        if (Enabled)
        {
            // Stone bevel catch-light along the top inside edge.
            using var bevel = new Pen(Palette.WithAlpha(Palette.LightGold, hi ? 60 : 28), 1);
            float y = bounds.Top + Math.Max(2f, 2f * UiScale);
            g.DrawLine(bevel, bounds.Left + cut, y, bounds.Right - cut, y);
        }

        var letters = !Enabled ? Palette.Disabled
                      : hi ? Palette.WhiteHot : Palette.LightGold;
        float left = S(8);
        var box = new RectangleF(left, 0, client.Width - S(16), client.Height);
        if (Pressed && Enabled) box.Offset(0, Math.Max(1f, UiScale));
        // There is no font shrink here: an overlong caption only tightens to 0.02 tracking, and
        // disabled captions get no second gradient color.
        bool fits = ThemeDraw.MeasureSpaced(caption, Font, Tracking).Width <= box.Width;
        ThemeDraw.DrawSpaced(g, caption, Font, box, letters,
            Enabled ? Palette.Mix(letters, Palette.GoldYellow, 0.55f) : null,
            fits ? Tracking : 0.02f, ContentAlignment.MiddleCenter,
            Math.Max(1.5f, 2f * UiScale), null, 0);
    }
}
