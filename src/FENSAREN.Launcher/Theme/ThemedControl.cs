/*
 * Base for owner-painted controls. It turns on double-buffered user painting with a transparent
 * back colour, tracks hover and left-button press, and repaints whenever a state that changes the
 * look changes. Each control has its own UiScale, which ApplyScale pushes down a control tree; S
 * and Sf use it so subclasses write geometry in logical pixels. Subclasses read Hot, Pressed and
 * FocusCue while painting, and set ClickCursor to get a cursor that falls back to the default
 * while disabled.
 */
namespace FENSAREN.Launcher.App.Theme;

using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using System.ComponentModel;

/// <summary>
/// Owner-drawn base for every themed launcher control: double-buffered, transparent, size-driven.
/// Geometry scales through <see cref="S"/> / <see cref="Sf"/>.
/// </summary>
internal abstract class ThemedControl : Control
{
    private float _uiScale = 1f;
    private Cursor _clickCursor;

    protected ThemedControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        ForeColor = Palette.White;
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public float UiScale
    {
        get => _uiScale;
        set
        {
            // Changes smaller than 0.001 are ignored, so reapplying the same scale triggers no
            // hook call and no repaint.
            if (Math.Abs(_uiScale - value) <= 0.001f) return;
            _uiScale = value;
            OnUiScaleChanged();
            Invalidate();
        }
    }

    /// <summary>Walks a control tree and pushes the compositor scale into every themed descendant.</summary>
    public static void ApplyScale(Control root, float scale)
    {
        // Recurses into every child, themed or not, so themed controls inside plain panels are
        // reached. The root itself is not scaled.
        foreach (Control c in root.Controls)
        {
            if (c is ThemedControl t) t.UiScale = scale;
            ApplyScale(c, scale);
        }
    }

    protected bool Hot { get; private set; }

    protected bool Pressed { get; private set; }

    /// <summary>
    /// True only while this control holds a keyboard cue worth showing: focused, focus cues visible
    /// and enabled.
    /// </summary>
    protected bool FocusCue => Focused && ShowFocusCues && Enabled;

    /// <summary>Interactive controls set this; <see cref="UpdateCursor"/> resolves it against enabled state.</summary>
    protected Cursor ClickCursor
    {
        get => _clickCursor;
        set
        {
            _clickCursor = value;
            UpdateCursor();
        }
    }

    private void UpdateCursor()
    {
        // With no ClickCursor set, the cursor is left unchanged.
        if (_clickCursor != null) Cursor = Enabled ? _clickCursor : Cursors.Default;
    }

    /// <summary>
    /// Math.Round rounds ties to the even number: S(18) at scale 1.25 is 22.5, which becomes 22.
    /// </summary>
    protected int S(float logical) => (int)Math.Round(logical * _uiScale);

    /// <summary>
    /// Not rounded, for anti-aliased strokes and sub-pixel geometry.
    /// </summary>
    protected float Sf(float logical) => logical * _uiScale;

    protected virtual void OnUiScaleChanged()
    {
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        Hot = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        Hot = false;
        // Leaving also clears Pressed, so a press dragged outside the control is no longer drawn
        // as pressed.
        Pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only the left button counts as a press.
        if (e.Button == MouseButtons.Left)
        {
            Pressed = true;
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (Pressed)
        {
            Pressed = false;
            Invalidate();
        }
        base.OnMouseUp(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        if (!Enabled)
        {
            // Disabling clears hover and press so the control paints in its neutral state, and the
            // cursor is re-resolved against the new Enabled value.
            Hot = false;
            Pressed = false;
        }
        UpdateCursor();
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        // Subclasses paint Text themselves, so a text change has to repaint.
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        // Focus changes repaint so focus rings and colours based on FocusCue update.
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate();
        base.OnLostFocus(e);
    }
}
