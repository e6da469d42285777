/*
 * Builds and owns the launcher's sixteen fonts from one UI scale factor. The constructor stores
 * the scale, then creates each font through Serif or Sans, which multiply a base pixel size by it.
 * The two family names are picked lazily, once per process, as the first listed face installed on
 * the machine. Dispose releases every font, so no caller may use them afterwards.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace FENSAREN.Launcher.App.Theme;

/// <summary>
/// The launcher's fonts: a serif for buttons, headers and titles, a sans for body and log
/// text, each given in pixels and multiplied by the UI scale.
/// </summary>
internal sealed class ThemeFonts : IDisposable
{
    public ThemeFonts(float scale)
    {
        // This assignment must come before the font lines, because Serif and Sans read Scale. For
        // example, at scale 1.5 Header becomes 15 × 1.5 = 22.5 pixels.
        Scale = scale;
        Header = Serif(15f, FontStyle.Bold);
        Button = Serif(13f, FontStyle.Bold);
        ButtonSmall = Serif(12f, FontStyle.Bold);
        Play = Serif(36f, FontStyle.Bold);
        PlayBusy = Serif(16f, FontStyle.Bold);
        PlayPercent = Serif(30f, FontStyle.Bold);
        DialogTitle = Serif(21f, FontStyle.Bold);
        Option = Serif(15.5f, FontStyle.Regular);
        Account = Serif(16f, FontStyle.Regular);
        TitleStrip = Serif(12f, FontStyle.Bold);
        Body = Sans(13f, FontStyle.Regular);
        BodyBold = Sans(13f, FontStyle.Bold);
        Small = Sans(12f, FontStyle.Regular);
        Tiny = Sans(11f, FontStyle.Regular);
        Log = Sans(12f, FontStyle.Regular);
        Badge = Serif(10f, FontStyle.Bold);
    }

    public float Scale { get; }
    public Font Header { get; }
    public Font Button { get; }
    public Font ButtonSmall { get; }
    public Font Play { get; }
    public Font PlayBusy { get; }
    public Font PlayPercent { get; }
    public Font DialogTitle { get; }
    public Font Option { get; }
    public Font Account { get; }
    public Font TitleStrip { get; }
    public Font Body { get; }
    public Font BodyBold { get; }
    public Font Small { get; }
    public Font Tiny { get; }
    public Font Log { get; }
    public Font Badge { get; }

    public void Dispose()
    {
        foreach (var f in new[] { Header, Button, ButtonSmall, Play, PlayBusy, PlayPercent,
                                  DialogTitle, Option, Account, TitleStrip, Body, BodyBold,
                                  Small, Tiny, Log, Badge })
            f.Dispose();
    }

    /// <summary>
    /// Static and lazy, so the installed-font lookup runs at most once per list, when the first
    /// font is created, and every instance shares the result.
    /// </summary>
    private static readonly Lazy<string> SerifName = new(() =>
        FirstInstalled("Palatino Linotype", "Book Antiqua", "Constantia", "Georgia", "Times New Roman"));
    private static readonly Lazy<string> SansName = new(() =>
        FirstInstalled("Segoe UI", "Tahoma", "Arial"));

    private Font Serif(float px, FontStyle style) => new(SerifName.Value, px * Scale, style, GraphicsUnit.Pixel);
    private Font Sans(float px, FontStyle style) => new(SansName.Value, px * Scale, style, GraphicsUnit.Pixel);

    private static string FirstInstalled(params string[] names)
    {
        using var installed = new InstalledFontCollection();
        var families = installed.Families.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Names are matched case-insensitively and in list order. If none is installed, the
        // generic serif family name is used, and this holds for the sans list too.
        return names.FirstOrDefault(families.Contains) ?? FontFamily.GenericSerif.Name;
    }
}
