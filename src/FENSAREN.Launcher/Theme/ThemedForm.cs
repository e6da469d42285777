using System.Drawing.Drawing2D;

namespace FENSAREN.Launcher.App.Theme;

/// <summary>
/// A frameless, double-buffered launcher surface. Owns DPI scaling, non-client hit-testing and
/// resizing: layout is written in logical pixels and scaled by <see cref="UiScale"/>, which follows
/// the device DPI unless <see cref="ForcedScale"/> pins it.
/// </summary>
internal abstract class ThemedForm : Form
{
    private const int WmNcHitTest = 0x0084;
    private const int HtClient = 1;
    private const int HtCaption = 2;
    private const int HtLeft = 10;
    private const int HtRight = 11;
    private const int HtTop = 12;
    private const int HtTopLeft = 13;
    private const int HtTopRight = 14;
    private const int HtBottom = 15;
    private const int HtBottomLeft = 16;
    private const int HtBottomRight = 17;

    private float? _forcedScale;

    protected ThemedForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        // Scaling is done by hand through UiScale, and WinForms auto-scaling on top of that would
        // scale twice.
        AutoScaleMode = AutoScaleMode.None;
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Palette.Void;
        ForeColor = Palette.White;
        // Lets the form see keys before the focused child does, such as Escape in ThemedDialog.
        KeyPreview = true;
        MaximizeBox = false;
        // This uses the DPI known at construction time. OnHandleCreated corrects it once the real
        // monitor DPI is available.
        UiScale = MonoSafeDpi.Of(this) / 96f;
        Fonts = new ThemeFonts(UiScale);
        MonoSafeDpi.OnChanged(this, OnDpiChanged);
    }

    /// <summary>DPI scale factor: 1.0 at 96 dpi; the whole layout is this times its logical size.</summary>
    public float UiScale { get; private set; }
    /// <summary>DPI-scaled typography — recreated whenever <see cref="UiScale"/> changes.</summary>
    public ThemeFonts Fonts { get; private set; }

    /// <summary>Height of the in-client caption strip in logical pixels — tracked as the drag region.</summary>
    protected virtual int CaptionHeight => 34;

    /// <summary>Whether the form can be resized from its edges; a resizable form gets scale-aware
    /// HTLEFT/HTTOP/* hit testing in <see cref="WndProc"/>.</summary>
    protected virtual bool Resizable => false;

    /// <summary>
    /// When set, the scale is pinned to this value regardless of the monitor's device DPI; null
    /// returns to the device scale. Setting it rescales and resizes the window to its logical canvas.
    /// </summary>
    internal float? ForcedScale
    {
        get => _forcedScale;
        set
        {
            _forcedScale = value;
            // Null falls back to the current device scale.
            SetScale(value ?? MonoSafeDpi.Of(this) / 96f);
            SizeToLogical();
        }
    }

    /// <summary>
    /// True once the subclass's widgets exist — the DPI/layout hooks may fire before its constructor
    /// creates them, and <see cref="LayoutUi"/> must not run against null controls.
    /// </summary>
    protected bool LayoutReady { get; set; }

    /// <summary>Logical px → device px at the current <see cref="UiScale"/>.</summary>
    protected int S(float logical) => (int)Math.Round(logical * UiScale);
    /// <summary>Logical float → device float (Sf = scaled float).</summary>
    protected float Sf(float logical) => logical * UiScale;

    /// <summary>The whole-form layout contract: size/position every child control at the current UiScale.</summary>
    protected abstract void LayoutUi();

    /// <summary>The window's logical client size, applied by <see cref="SizeToLogical"/>.</summary>
    protected abstract Size LogicalSize { get; }

    /// <summary>The window's logical minimum size; defaults to <see cref="LogicalSize"/>.
    /// Read by <see cref="SetScale"/>, which sets <see cref="Control.MinimumSize"/> to this × scale.</summary>
    protected virtual Size LogicalMinimumSize => LogicalSize;

    protected void SetScale(float scale)
    {
        // Fonts are rebuilt only when the scale actually changes. The old set is kept until layout
        // has handed the new fonts to the controls.
        var oldFonts = Math.Abs(Fonts.Scale - scale) > 0.001f ? Fonts : null;
        UiScale = scale;
        if (oldFonts is not null) Fonts = new ThemeFonts(scale);

        // The minimum size is set before layout so that the LayoutUi pass already sees the clamped
        // size.
        MinimumSize = new Size(S(LogicalMinimumSize.Width), S(LogicalMinimumSize.Height));
        ThemedControl.ApplyScale(this, scale);
        OnScaleChanged();
        if (LayoutReady) LayoutUi();
        Invalidate(true);
        // Disposed last, after LayoutUi has reassigned fonts, so no control is laid out or painted
        // with a disposed font.
        oldFonts?.Dispose();
    }

    /// <summary>Hook: subclasses that cache device-pixel fields keyed to UiScale override this.</summary>
    protected virtual void OnScaleChanged() { }

    protected void SizeToLogical() => ClientSize = new(S(LogicalSize.Width), S(LogicalSize.Height));

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // CS_DROPSHADOW on the window class; WS_MINIMIZEBOX on the frameless window.
            cp.ClassStyle |= 0x00020000;
            cp.Style |= 0x00020000;
            return cp;
        }
    }

    private void OnDpiChanged(int deviceDpiNew, Rectangle suggestedRectangle)
    {
        // A pinned scale ignores device DPI changes.
        if (ForcedScale is not null) return;

        SetScale(deviceDpiNew / 96f);
        // Bounds are applied after rescaling, so the window takes the system-suggested rectangle
        // for the new DPI.
        Bounds = suggestedRectangle;
    }

    /// <summary>
    /// Catches a device DPI that differs from the scale chosen at construction once the handle exists,
    /// unless the scale is pinned.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The 0.001 tolerance avoids a redundant rescale when the DPI is unchanged.
        if (ForcedScale is null && Math.Abs(MonoSafeDpi.Of(this) / 96f - UiScale) > 0.001f)
        {
            SetScale(MonoSafeDpi.Of(this) / 96f);
            SizeToLogical();
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (LayoutReady) LayoutUi();
        Invalidate();
    }

    /// <summary>Routes WM_NCHITTEST client points through <see cref="HitTest"/>.</summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmNcHitTest)
        {
            base.WndProc(ref m);
            // Only points the default handler calls client are reclassified, so other hit codes
            // pass through untouched.
            if ((int)m.Result == HtClient)
            {
                // LParam packs two signed 16-bit screen coordinates. The short casts keep negative
                // positions on monitors left of or above the primary, e.g. 0xFFF6 becomes −10.
                var screen = new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16));
                m.Result = HitTest(PointToClient(screen));
            }
            return;
        }

        base.WndProc(ref m);
    }

    private nint HitTest(Point p)
    {
        // Edge resizing only applies in the normal window state.
        if (Resizable && WindowState == FormWindowState.Normal)
        {
            var border = S(6);
            var left = p.X < border;
            var right = p.X >= ClientSize.Width - border;
            var top = p.Y < border;
            var bottom = p.Y >= ClientSize.Height - border;
            // Corners are tested before single edges, because a corner point is also on two edges.
            if (top && left) return HtTopLeft;
            if (top && right) return HtTopRight;
            if (bottom && left) return HtBottomLeft;
            if (bottom && right) return HtBottomRight;
            if (left) return HtLeft;
            if (right) return HtRight;
            if (top) return HtTop;
            if (bottom) return HtBottom;
        }

        // Anything in the caption strip, or flagged by IsDragArea, drags the window.
        return p.Y < S(CaptionHeight) || IsDragArea(p) ? HtCaption : HtClient;
    }

    /// <summary>True where a client point outside the caption strip should also drag the window.</summary>
    protected virtual bool IsDragArea(Point client) => false;

    protected override void Dispose(bool disposing)
    {
        if (disposing) Fonts.Dispose();
        base.Dispose(disposing);
    }
}
