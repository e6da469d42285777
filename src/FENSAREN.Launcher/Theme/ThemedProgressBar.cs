/*
 * Draws a progress bar on a dark plate, either as a fill proportional to Value or, in
 * indeterminate mode, as a gradient band that slides back and forth. A WinForms timer advances
 * _phase every 33 ms and repaints. UpdateTimer runs that timer only while the bar is
 * indeterminate, visible and has a handle, and it is re-checked whenever any of those three
 * change. OnPaint reads the shared fields and draws the plate, then the sweep or the fill, then
 * two border rectangles on top.
 */
namespace FENSAREN.Launcher.App.Theme;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

/// <summary>Ornate progress bar: obsidian plate, ember fill with molten core and a bright leading edge. Indeterminate mode runs a sun-glint sweep.</summary>
internal sealed class ThemedProgressBar : ThemedControl
{
    private double _value;
    private bool _indeterminate;
    private float _phase;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 33 };

    public ThemedProgressBar()
    {
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        AccessibleRole = AccessibleRole.ProgressBar;
        _timer.Tick += (_, _) =>
        {
            // Each tick adds 0.012, so a full 0-to-2 cycle takes about 167 ticks, roughly 5.5 s;
            // the modulo keeps the phase in [0, 2).
            _phase = (_phase + 0.012f) % 2f;
            Invalidate();
        };
    }

    /// <summary>Fill fraction, 0..1. No effect while <see cref="Indeterminate"/>.</summary>
    public double Value
    {
        get => _value;
        set
        {
            double v = Math.Clamp(value, 0, 1);
            // Changes of 0.0005 or less are dropped, so there is no repaint or accessible-text
            // update. For example, setting 0.4503 after 0.45 leaves _value at 0.45.
            if (Math.Abs(v - _value) > 0.0005)
            {
                _value = v;
                AccessibleDescription = $"{Math.Round(v * 100)}%";
                Invalidate();
            }
        }
    }

    /// <summary>Sweeping "working" state for when no fraction is known yet.</summary>
    public bool Indeterminate
    {
        get => _indeterminate;
        set
        {
            if (_indeterminate != value)
            {
                _indeterminate = value;
                UpdateTimer();
                Invalidate();
            }
        }
    }

    /// <summary>Sweep position, 0..2.</summary>
    public float Phase
    {
        get => _phase;
        // Unlike the timer tick, this setter stores the value as given, with no wrap or clamp.
        set { _phase = value; Invalidate(); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        UpdateTimer();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        UpdateTimer();
    }

    private void UpdateTimer()
    {
        // Stopping the timer whenever any condition fails means a hidden or handle-less bar does
        // no repaint work.
        if (_indeterminate && Visible && IsHandleCreated) _timer.Start();
        else _timer.Stop();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        var full = ClientRectangle;
        // Below 4 px in either direction nothing is drawn at all, not even the border.
        if (full.Width < 4 || full.Height < 4) return;

        using (var plate = new SolidBrush(Color.FromArgb(225, 5, 4, 8)))
            g.FillRectangle(plate, full);

        Rectangle track = Rectangle.Inflate(full, -S(2f), -S(2f));
        if (track.Width > 0 && track.Height > 0)
        {
            if (_indeterminate)
            {
                // Glint sweeps the plate twice per cycle, easing in and out.
                float t = _phase <= 1f ? _phase : 2f - _phase;
                // Phase 0..1 maps to t going forward and 1..2 maps it back, then smoothstep
                // 3t²−2t³ eases it. For example, phase 1.5 gives t 0.5, which stays 0.5.
                t = t * t * (3f - 2f * t);
                float band = track.Width * 0.28f;
                // At t=0 the band sits wholly left of the track, and at t=1 its left edge is at
                // track.Right, so it enters and leaves completely; the clip below hides the
                // overhang.
                float x = track.Left - band + (track.Width + band) * t;
                var head = new RectangleF(x, track.Top, band, track.Height);

                using var fill = new LinearGradientBrush(
                    new RectangleF(head.X - 1, head.Y, head.Width + 2, head.Height),
                    Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal);
                fill.InterpolationColors = new ColorBlend
                {
                    Colors = new[] { Palette.WithAlpha(Palette.Ember, 0), Palette.Ember, Palette.Molten, Palette.Ember, Palette.WithAlpha(Palette.Ember, 0) },
                    Positions = new[] { 0f, 0.30f, 0.5f, 0.70f, 1f },
                };
                // The caller's clip is saved and restored so the border drawn afterwards is not
                // limited to the track.
                using var clip = g.Clip;
                g.SetClip(track);
                g.FillRectangle(fill, head);
                g.Clip = clip;
            }
            else if (_value > 0)
            {
                // The width follows _value; a 200 px track at 0.25 gives 50 px. The brush spans
                // the whole track, so the colour at the tip shows how far along the track it is.
                var bar = new RectangleF(track.X, track.Y, (float)(track.Width * _value), track.Height);

                using (var fill = new LinearGradientBrush(
                    new RectangleF(track.X - 1, track.Y, track.Width + 2, track.Height),
                    Palette.Blood, Palette.Molten, LinearGradientMode.Horizontal))
                {
                    fill.InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Color.FromArgb(150, 40, 10), Palette.Ember, Palette.Molten },
                        Positions = new[] { 0f, 0.6f, 1f },
                    };
                    g.FillRectangle(fill, bar);
                }
                // Core of heat along the top.
                using (var core = new SolidBrush(Color.FromArgb(110, 255, 243, 218)))
                    g.FillRectangle(core, bar.X, bar.Y, bar.Width, Math.Max(1f, bar.Height / 4f));

                // Bold edge glow at the leading tip.
                var gs = g.Save();
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float tip = bar.Right;
                // The glow is centred on the tip and extends past the track top and bottom, so it
                // can spill onto the plate edge.
                ThemeDraw.Glow(g, new RectangleF(tip - Sf(10f), track.Top - Sf(6f), Sf(20f), track.Height + Sf(12f)), Palette.WithAlpha(Palette.WhiteHot, 200));
                g.Restore(gs);
            }
        }

        // The borders are drawn last so they sit over the fill and any glow overflow.
        using (var rim = new Pen(Color.Black)) g.DrawRectangle(rim, full.X, full.Y, full.Width - 1, full.Height - 1);
        using (var gold = new Pen(Palette.DarkGold)) g.DrawRectangle(gold, full.X + 1, full.Y + 1, full.Width - 3, full.Height - 3);
    }
}
