/*
 * Draws and animates a chamfered button whose face sits inside a ring kept free for a glow halo,
 * and accepts mouse presses and clicks only inside that face. State setters and the hover, focus,
 * enable and visibility events call Kick, which starts a timer. On each tick Animate eases _glow
 * toward TargetGlow and advances the _pulse phase, stopping the timer once nothing pulses and the
 * glow has settled. OnPaint reads _glow (or ForcedGlow) and _pulse to tint the halo rings, face
 * gradient, washes, edge, gems and caption. A caption ending in a percent value after a space is
 * split across two fonts, and DrawFitted tightens tracking or shrinks the font until text fits.
 */
using System.Drawing.Drawing2D;

namespace FENSAREN.Launcher.App.Theme;

// The play button: an ember-lit chamfered button with a glowing halo. The
// idle ember breathes, hover brightens it, and while work is underway the
// glow pulses. Every layer is an explicit path fill; the animation runs on
// a cheap GDI timer.
internal sealed class PlayButton : ThemedButton
{
    // When zero or greater, pins the glow to this value instead of the animated one.
    public float ForcedGlow { get; set; } = -1f;

    /// <summary>
    /// Eased glow level from 0 to 1; TargetGlow only yields 0, 0.28, 0.55 or 1, and Animate closes
    /// a quarter of the remaining gap per tick.
    /// </summary>
    private float _glow;
    /// <summary>
    /// Pulse phase in radians, kept in [0, 2π) by the modulo in Animate and fed to MathF.Sin in
    /// OnPaint; at 0.06 per tick a busy cycle takes about 105 ticks.
    /// </summary>
    private float _pulse;
    private bool _busy;
    private bool _ready;
    private bool _still;
    private string _caption = "PLAY";
    public const int GlowMarginLogical = 18;

    /// <summary>
    /// Runs only between a Kick that starts it and the Animate tick that stops it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 33 };

    public PlayButton()
    {
        _timer.Tick += (_, _) => Animate();
        AccessibleName = "Play";
    }

    // Luminous ring between the face and the client edge.
    public int GlowMargin => S(GlowMarginLogical);

    public string Caption
    {
        get => _caption;
        set
        {
            // Ordinal comparison, so only a real change updates the accessible description and
            // repaints; uppercasing happens at paint time, not here.
            if (!string.Equals(_caption, value, StringComparison.Ordinal))
            {
                _caption = value;
                AccessibleDescription = value;
                Invalidate();
            }
        }
    }

    // While busy the glow pulses.
    public bool Busy
    {
        get => _busy;
        set
        {
            if (_busy != value)
            {
                _busy = value;
                Invalidate();
                // Kick after the change because Busy both sets the target glow to 0.55 and makes
                // Animating true; Kick only ever starts the timer, Animate is what stops it.
                Kick();
            }
        }
    }

    // Only a ready, enabled, idle button keeps its ember breathing.
    public bool Ready
    {
        get => _ready;
        set
        {
            if (_ready != value)
            {
                _ready = value;
                Invalidate();
                Kick();
            }
        }
    }

    // Done: the forge cools — the button holds its color, the ember rests.
    public bool Still
    {
        get => _still;
        set
        {
            // Setting Still makes Animating false, so the next tick stops the timer once the glow
            // settles, and OnPaint drops both the busy pulse and the breathing boost.
            if (_still != value)
            {
                _still = value;
                Invalidate();
                Kick();
            }
        }
    }

    // Breathing needs a ready, enabled, idle button.
    private bool Breathing => _ready && Enabled && !_busy;
    // The timer keeps spinning while there is a pulse to drive.
    private bool Animating => (_busy || Breathing) && !_still;

    /// <summary>
    /// Optional caption fonts: a percent caption is split only when both are set, and without
    /// SmallFont an overlong caption stays in Font.
    /// </summary>
    public Font? SmallFont { get; set; }
    public Font? PercentFont { get; set; }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Each of these events can change what TargetGlow or Animating returns, so Kick restarts the
    /// timer if the glow now has somewhere to go.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Kick(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Kick(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Kick(); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); Kick(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Kick(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Kick(); }

    /// <summary>
    /// Inset by GlowMargin on every side; Math.Max keeps the face at least 1 wide and high when the
    /// control is smaller than twice the margin.
    /// </summary>
    private Rectangle Face()
    {
        int m = GlowMargin;
        return new Rectangle(m, m, Math.Max(1, Width - 2 * m), Math.Max(1, Height - 2 * m));
    }

    protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
    {
        // Presses in the halo ring are dropped so only the visible face behaves as the button.
        if (Face().Contains(e.Location)) base.OnMouseDown(e);
    }

    protected override void OnClick(EventArgs e)
    {
        // Only mouse clicks are position-checked; PerformClick and the Space key arrive as plain
        // EventArgs and reach base.OnClick.
        if (e is System.Windows.Forms.MouseEventArgs m && !Face().Contains(m.Location)) return;
        base.OnClick(e);
    }

    // Target ember intensity for the current state.
    private float TargetGlow
    {
        get
        {
            // Checks run in order: hidden beats busy, busy beats disabled; an enabled button rests
            // at 0.28 until hovered or focused, then goes to 1, and a disabled idle one drops to
            // 0.
            if (!Visible) return 0f;
            if (Busy) return 0.55f;
            if (!Enabled || (!Hot && !FocusCue)) return Enabled ? 0.28f : 0f;
            return 1f;
        }
    }

    private void Kick()
    {
        // Without a handle or while hidden the timer stays off; OnHandleCreated and
        // OnVisibleChanged call Kick again later.
        if (!IsHandleCreated || !Visible) return;
        if (Animating || Math.Abs(_glow - TargetGlow) > 0.01f) _timer.Start();
    }

    private void Animate()
    {
        float target = TargetGlow;
        // Exponential ease: going from 0.28 toward 1, the first tick gives 0.28 + 0.72 × 0.25 =
        // 0.46, the next 0.595.
        _glow += (target - _glow) * 0.25f;
        // The pulse phase only advances while there is something to animate.
        if (Animating) _pulse = (_pulse + (Busy ? 0.06f : 0.08293805f)) % (MathF.PI * 2f);
        // Stops only when no pulse is needed and the glow is within 0.01 of target, snapping the
        // last step so repaints end.
        if (!Animating && Math.Abs(_glow - target) < 0.01f)
        {
            _glow = target;
            _timer.Stop();
        }
        Invalidate();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Snap to the target so the first paint shows the resting glow instead of fading in from
        // 0, then Kick, because earlier Kicks returned without a handle.
        _glow = TargetGlow;
        Kick();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        var face = Face();
        var b = new RectangleF(face.X, face.Y, face.Width, face.Height);
        float cut = Sf(13);
        // ForcedGlow replaces the eased value and suppresses breathing, but the busy pulse below
        // still scales it.
        float glow = ForcedGlow >= 0f ? ForcedGlow : _glow;
        // The busy pulse multiplies glow by 0.5 to 1, so 0.55 swings between 0.275 and 0.55;
        // breathing instead adds up to 0.22, capped at 1, only at rest without hover or focus.
        if (Busy && !Still) glow *= 0.75f + 0.25f * MathF.Sin(_pulse);
        else if (Breathing && !Still && !Hot && !FocusCue && ForcedGlow < 0f)
            glow = Math.Min(1f, glow + 0.22f * (0.5f + 0.5f * MathF.Sin(_pulse)));
        // A busy button keeps its warm look even while disabled.
        bool lit = Enabled || Busy;

        if (lit && glow > 0.01f)
        {
            int reach = GlowMargin;
            // Rings go from outermost inward in steps of reach/9 (at least 1): with reach 18 the
            // step is 2, spread 18 gives f = 0 and is skipped, and spread 2 gives f ≈ 0.89, alpha
            // ≈ 55 at full glow.
            for (int spread = reach; spread >= 1; spread -= Math.Max(1, reach / 9))
            {
                float f = 1f - spread / (float)reach;
                int a = (int)(glow * f * f * 70);
                // Rings fainter than alpha 8 are skipped, which drops the outer ones at low glow.
                if (a < 8) continue;
                var halo = RectangleF.Inflate(b, spread, spread);
                // The cut grows with the spread so each ring's chamfer stays parallel to the
                // face's.
                using var path = ThemeDraw.Chamfer(halo, cut + spread);
                using var pen = new Pen(Palette.WithAlpha(Palette.Ember, a), Math.Max(2f, reach / 6f));
                g.DrawPath(pen, path);
            }
        }

        using var shape = ThemeDraw.Chamfer(b, cut);
        // The sunk colors need Enabled, so a busy but disabled button never shows them.
        bool down = Pressed && Enabled;
        Color top, bottom;
        if (!lit)
        {
            top = Color.FromArgb(250, 46, 18, 10);
            bottom = Color.FromArgb(250, 22, 9, 6);
        }
        else if (down)
        {
            top = Color.FromArgb(255, 44, 12, 4);
            bottom = Color.FromArgb(255, 86, 26, 6);
        }
        else
        {
            // The top color blends from darker to brighter ember as glow rises.
            top = Palette.Mix(Color.FromArgb(255, 92, 28, 8),
                Color.FromArgb(255, 132, 44, 10), glow);
            bottom = Color.FromArgb(255, 30, 8, 3);
        }
        using (var fill = new LinearGradientBrush(b, top, bottom,
                   LinearGradientMode.Vertical))
            g.FillPath(fill, shape);

        if (lit)
        {
            // Ember wash from the lower bevel so the crest reads as heated.
            using var clip = g.Clip;
            // Clipping to the face keeps the washes and scan lines out of the halo ring; the saved
            // clip is put back afterwards.
            g.SetClip(shape);
            ThemeDraw.Glow(g, new RectangleF(b.X - b.Width * 0.15f, b.Y + b.Height * 0.45f,
                                             b.Width * 1.3f, b.Height * 1.25f),
                Palette.WithAlpha(Palette.Ember, (int)(70 + 110 * glow)));
            ThemeDraw.Glow(g, new RectangleF(b.X + b.Width * 0.2f, b.Y + b.Height * 0.7f,
                                             b.Width * 0.6f, b.Height * 0.7f),
                Palette.WithAlpha(Palette.Molten, (int)(30 + 90 * glow)));
            // Scan lines (game HUD furniture).
            using var scan = new Pen(Color.FromArgb(16, 0, 0, 0), 1);
            // One faint line every Sf(4), starting Sf(4) below the top edge.
            for (float y = b.Top + Sf(4); y < b.Bottom; y += Sf(4))
                g.DrawLine(scan, b.Left, y, b.Right, y);
            g.Clip = clip;
        }

        // Black halo + gold edge.
        float edge = Math.Max(1.5f, 2f * UiScale);
        // The black pen is one unit wider than the gold pen drawn over it, leaving a thin dark rim
        // outside the gold.
        using (var halo = new Pen(Color.FromArgb(220, 0, 0, 0), edge + 1))
            g.DrawPath(halo, shape);
        var edgeTop = lit ? Palette.Mix(Palette.GoldYellow, Palette.WhiteHot, glow * 0.6f)
                          : Palette.WithAlpha(Palette.GoldYellow, 128);
        var edgeBottom = lit ? Palette.DarkGold
                             : Palette.WithAlpha(Palette.DarkGold, 128);
        using (var edgeBrush = new LinearGradientBrush(
                   RectangleF.Inflate(b, 1, 1), edgeTop, edgeBottom,
                   LinearGradientMode.Vertical))
        using (var pen = new Pen(edgeBrush, edge))
            g.DrawPath(pen, shape);
        // Inner floor line.
        var inner = RectangleF.Inflate(b, -Sf(5), -Sf(5));
        // The inner outline is inset Sf(5) and uses a smaller cut so its chamfer follows the outer
        // one.
        using (var innerPath = ThemeDraw.Chamfer(inner, cut - Sf(4)))
        using (var shadow = new Pen(Color.FromArgb(150, 0, 0, 0), Math.Max(1f, UiScale)))
        {
            g.DrawPath(shadow, innerPath);
            using var highlight = new Pen(Palette.WithAlpha(Palette.Molten,
                lit ? (int)(50 + 60 * glow) : 30), 1);
            using var highlightPath = ThemeDraw.Chamfer(RectangleF.Inflate(inner, -1, -1), cut - Sf(5));
            g.DrawPath(highlight, highlightPath);
        }
        // Cardinal gems.
        var gem = lit ? Palette.Mix(Palette.GoldYellow, Palette.WhiteHot, glow * 0.5f)
                      : Palette.WithAlpha(Palette.GoldYellow, 128);
        float mid = b.Top + b.Height / 2f;
        // Larger diamonds sit at the left and right midpoints, smaller ones at the top and bottom
        // centers.
        ThemeDraw.Diamond(g, new PointF(b.Left, mid), Sf(6), gem, Color.Black);
        ThemeDraw.Diamond(g, new PointF(b.Right, mid), Sf(6), gem, Color.Black);
        ThemeDraw.Diamond(g, new PointF(b.Left + b.Width / 2f, b.Top), Sf(4), gem, Color.Black);
        ThemeDraw.Diamond(g, new PointF(b.Left + b.Width / 2f, b.Bottom), Sf(4), gem, Color.Black);

        string caption = Caption.ToUpperInvariant();
        // The caption box is Sf(22) narrower on each side so text clears the side gems; a press
        // shifts it down.
        var box = RectangleF.Inflate(b, -Sf(22), 0);
        if (down) box.Offset(0, Math.Max(1f, UiScale));
        Color bright, ember, outline;
        if (!lit)
        {
            bright = Palette.Mix(Palette.DarkGold, Palette.GoldYellow, 0.2f);
            ember = Palette.DarkGold;
        }
        else
        {
            bright = Palette.Mix(Palette.LightGold, Palette.WhiteHot, glow);
            ember = Palette.Mix(Palette.GoldYellow, Palette.Molten, glow);
        }
        outline = Color.FromArgb(lit ? 200 : 160, 20, 6, 2);

        // A caption like "UPDATING 42%" splits at its last space: "UPDATING" goes in SmallFont
        // over the band from 12% to 46% of the box, "42%" in PercentFont from 46% to 90%.
        int split = caption.LastIndexOf(' ');
        if (split > 0 && caption.EndsWith('%') && SmallFont != null && PercentFont != null)
        {
            var word = new RectangleF(box.X, box.Y + box.Height * 0.12f,
                box.Width, box.Height * 0.34f);
            var percent = new RectangleF(box.X, box.Y + box.Height * 0.46f,
                box.Width, box.Height * 0.44f);
            DrawFitted(g, caption[..split], SmallFont, word, 0.1f, bright, ember, outline);
            DrawFitted(g, caption[(split + 1)..], PercentFont, percent, 0.08f, bright, ember, outline);
            return;
        }
        // With no SmallFont there is nothing to fall back to, so Font is used and DrawFitted
        // shrinks it if needed.
        bool fits = ThemeDraw.MeasureSpaced(caption, Font, 0.16f).Width <= box.Width
                    || SmallFont == null;
        DrawFitted(g, caption, fits ? Font : SmallFont!, box, fits ? 0.16f : 0.1f,
            bright, ember, outline);
    }

    private void DrawFitted(Graphics g, string text, Font font, RectangleF box,
        float tracking, Color top, Color bottom, Color outline)
    {
        float width = ThemeDraw.MeasureSpaced(text, font, tracking).Width;
        // Too wide at the requested tracking: retry at 0.02, and only if still too wide build a
        // temporary smaller font below.
        if (width > box.Width)
        {
            tracking = 0.02f;
            width = ThemeDraw.MeasureSpaced(text, font, tracking).Width;
        }
        // Fonts under 60% of the control's Font get a thinner shadow and outline, with floors of 2
        // and 1.5.
        float shadow = Math.Max(2f, 3f * UiScale * (font.Size < Font.Size * 0.6f ? 0.7f : 1f));
        float outlineWidth = Math.Max(1.5f, 2.5f * UiScale * (font.Size < Font.Size * 0.6f ? 0.6f : 1f));
        if (width <= box.Width)
        {
            ThemeDraw.DrawSpaced(g, text, font, box, top, bottom,
                tracking, ContentAlignment.MiddleCenter, shadow, outline, outlineWidth);
            return;
        }
        // Scales by the width ratio with 3% slack: text 200 wide in a 150-wide box gets 0.75 ×
        // 0.97 ≈ 0.73 of its size; the temporary font is disposed after drawing.
        using var fitted = new Font(font.FontFamily, font.Size * box.Width / width * 0.97f,
            font.Style, font.Unit);
        ThemeDraw.DrawSpaced(g, text, fitted, box, top, bottom,
            tracking, ContentAlignment.MiddleCenter, shadow, outline, outlineWidth);
    }
}
