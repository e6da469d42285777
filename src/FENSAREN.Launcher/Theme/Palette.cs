namespace FENSAREN.Launcher.App.Theme;

/// <summary>
/// THE EVERFORGE colours: near-black void and basalt stone, dark gold frames, gold and white-hot
/// lettering, ember and molten glow. Every themed control and form draws with these.
/// </summary>
internal static class Palette
{
    /// <summary>The window base behind the art.</summary>
    public static readonly Color Void = Color.FromArgb(4, 3, 6);
    /// <summary>Dark stone: dropdown lists, tooltips.</summary>
    public static readonly Color Basalt = Color.FromArgb(18, 16, 22);
    /// <summary>Lighter stone, the top of the dialog gradient.</summary>
    public static readonly Color BasaltLight = Color.FromArgb(30, 26, 34);
    /// <summary>The inset field of text boxes, combo boxes and the log.</summary>
    public static readonly Color Field = Color.FromArgb(14, 11, 12);
    /// <summary>The frosted-black fill of panels (translucent over the art).</summary>
    public static readonly Color PanelFill = Color.FromArgb(200, 10, 8, 12);

    public static readonly Color DarkGold = Color.FromArgb(138, 104, 52);
    public static readonly Color GoldYellow = Color.FromArgb(232, 188, 92);
    public static readonly Color LightGold = Color.FromArgb(242, 222, 172);
    public static readonly Color DarkGrayGold = Color.FromArgb(142, 130, 108);
    public static readonly Color Beige = Color.FromArgb(214, 200, 172);
    public static readonly Color White = Color.FromArgb(236, 232, 224);
    public static readonly Color WhiteHot = Color.FromArgb(255, 247, 230);

    public static readonly Color Ember = Color.FromArgb(230, 92, 24);
    public static readonly Color Molten = Color.FromArgb(255, 152, 52);
    public static readonly Color Blood = Color.FromArgb(120, 16, 8);
    /// <summary>Problem text.</summary>
    public static readonly Color Error = Color.FromArgb(238, 86, 66);

    /// <summary>Text and glyphs of disabled controls.</summary>
    public static readonly Color Disabled = Color.FromArgb(104, 98, 96);
    public static readonly Color DisabledBorder = Color.FromArgb(70, 64, 62);
    /// <summary>The drop shadow under tracked lettering.</summary>
    public static readonly Color Shadow = Color.FromArgb(200, 0, 0, 0);

    /// <summary>The colour with its alpha replaced (0..255, clamped).</summary>
    public static Color WithAlpha(this Color color, int alpha) =>
        Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), color.R, color.G, color.B);

    /// <summary>Linear blend from <paramref name="from"/> (t = 0) to <paramref name="to"/> (t = 1), alpha included.</summary>
    public static Color Mix(Color from, Color to, float t)
    {
        t = Math.Max(0f, Math.Min(1f, t));
        int Lerp(int a, int b) => (int)Math.Round(a + (b - a) * t);
        return Color.FromArgb(Lerp(from.A, to.A), Lerp(from.R, to.R), Lerp(from.G, to.G), Lerp(from.B, to.B));
    }
}
