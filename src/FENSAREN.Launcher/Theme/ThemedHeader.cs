namespace FENSAREN.Launcher.App.Theme;

/// <summary>
/// A section heading: upper-case gold lettering, tracked, with a faint divider along its lower edge.
/// </summary>
internal sealed class ThemedHeader : ThemedControl
{
    public ThemedHeader()
    {
        // Non-selectable static text; the divider is drawn inside OnPaint.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var text = Text.ToUpperInvariant();
        // The bottom 7 px are kept free of lettering for the divider drawn 3 px above the lower
        // edge.
        var textHeight = Height - S(7);

        // Flat gold lettering with a dark-gold shadow, kept above the divider.
        var shadow = Palette.Mix(Palette.GoldYellow, Palette.DarkGold, 0.35f);
        // The shadow offset never drops below 1.5 px, so it stays visible at scales under 1.
        ThemeDraw.DrawSpaced(g, text, Font, new RectangleF(0, 0, Width, textHeight),
            Palette.GoldYellow, shadow, 0.14f, ContentAlignment.MiddleLeft,
            shadowOffset: Math.Max(1.5f, 2f * UiScale));

        ThemeDraw.Divider(g, 0, Height - Sf(3), Width, UiScale);
    }
}
