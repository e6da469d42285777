namespace FENSAREN.Launcher.App.Theme;

/// <summary>
/// The launcher's system surface: a frosted-black panel with the gold hairline frame and, optionally,
/// the corner motif. Children paint on top.
/// </summary>
internal sealed class ThemedPanel : ThemedControl
{
    /// <summary>Interior fill. A zero-alpha colour leaves the interior unfilled (chrome-only elements).</summary>
    public Color Fill { get; set; } = Palette.PanelFill;
    public Color Border { get; set; } = Palette.DarkGold;
    public bool Corners { get; set; } = true;
    public bool Framed { get; set; } = true;

    public ThemedPanel()
    {
        SetStyle(ControlStyles.ContainerControl, true);
        // The panel only hosts children and never takes focus itself.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
    }

    /// <summary>Optional colour for the corner motif, passed to the frame drawing.</summary>
    public Color? CornerColor { get; set; }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The base background is painted first, so a partly transparent Fill blends over it.
        base.OnPaintBackground(e);
        if (Fill.A > 0)
        {
            using var brush = new SolidBrush(Fill);
            e.Graphics.FillRectangle(brush, ClientRectangle);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The frame is drawn before base.OnPaint, so anything the base paint step draws lands over
        // it.
        if (Framed) ThemeDraw.Frame(e.Graphics, ClientRectangle, UiScale, Border, Corners, CornerColor);
        base.OnPaint(e);
    }
}
