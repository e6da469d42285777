using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace FENSAREN.Launcher.App.Theme;

/// <summary>
/// A themed text field: a borderless TextBox on a dark field, framed by a black outer line and
/// a gold inner ring that brightens while the box is hot and turns gold-yellow while it has
/// focus. With <see cref="CompactPath"/> set, the text is shortened to fit while not edited.
/// </summary>
internal sealed class ThemedTextBox : ThemedControl
{
    public ThemedTextBox()
    {
        // Only the inner TextBox takes focus; a mouse down forwards focus to it.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        var inner = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Palette.Field,
            ForeColor = Palette.White,
            AutoSize = false,
            HideSelection = true,
        };
        Inner = inner;
        inner.GotFocus += (_, _) =>
        {
            if (CompactPath && !_editing)
            {
                // entering: the real path replaces the compacted one, caret to the end.
                _editing = true;
                SetInner(_full);
                Inner.SelectionStart = Inner.TextLength;
            }
            // Set in every case so that OnPaint and IsCompacted see the edit state.
            _editing = true;
            Invalidate();
        };
        inner.LostFocus += (_, _) =>
        {
            // Keep the edited text before compacting replaces Inner.Text.
            _full = Inner.Text;
            _editing = false;
            ShowCompact();
            Invalidate();
        };
        // Only while editing does Inner.Text hold the real value, so compacted text never
        // overwrites _full.
        inner.TextChanged += (_, _) => { if (_editing) _full = Inner.Text; };
        inner.ReadOnlyChanged += (_, _) =>
        {
            Inner.BackColor = Palette.Field;
            // The back colour is set again so the field stays dark when ReadOnly toggles;
            // read-only text is dimmed.
            Inner.ForeColor = Inner.ReadOnly ? Palette.DarkGrayGold : Palette.White;
            Invalidate();
        };
        NativeTheme.UseDarkTheme(Inner);
        Controls.Add(Inner);
        Cursor = Cursors.IBeam;
    }

    public TextBox Inner { get; }

    /// <summary>While not being edited, show a shortened form of the text that fits the box.
    /// Text still returns the full value; focus swaps the full value back in.</summary>
    public bool CompactPath { get; set; }

    public bool IsCompacted => CompactPath && !_editing && !string.Equals(Inner.Text, _full);

    [AllowNull]
    public override string Text
    {
        // While compacted, Inner.Text is a shortened copy, so the stored full value is returned
        // instead.
        get => CompactPath && !_editing ? _full : Inner.Text;
        set
        {
            // Null is stored as an empty string.
            _full = value ?? string.Empty;
            if (_editing || !CompactPath)
            {
                SetInner(_full);
                return;
            }
            ShowCompact();
        }
    }

    private bool _editing;
    private string _full = string.Empty;
    private const string Ellipsis = "…";

    /// <summary>Sets the inner text only when it differs from the current one.</summary>
    private void SetInner(string text)
    {
        if (!string.Equals(Inner.Text, text))
            Inner.Text = text;
    }

    private void ShowCompact() => SetInner(CompactPath ? Compact(_full, Inner.Width - S(2)) : _full);

    /// <summary>Shortens a path to the given width: the whole path if it fits, else the start
    /// and the last component joined by '…', a cut-off text with '…' next, and a single '…' as
    /// last resort.</summary>
    private string Compact(string path, int width)
    {
        // A width of zero or less, as before layout, leaves the path whole.
        if (width <= 0 || Fits(path, width))
            return path;

        // Only backslashes split the path, and a trailing one is dropped first. Fewer than three
        // parts go straight to plain truncation.
        var parts = path.TrimEnd('\\').Split('\\');
        if (parts.Length >= 3)
        {
            // keep the last component and drop the folders before it one at a time, then cut
            // characters off the remaining front until it fits.
            var last = parts[^1];
            // For C:\a\b\c\file, k=3 tries C:\a\b\…\file, then k=2 tries C:\a\…\file; at least the
            // root and one folder stay.
            for (int k = parts.Length - 2; k >= 2; k--)
            {
                var candidate = string.Join('\\', parts.Take(k)) + @"\…\" + last;
                if (Fits(candidate, width))
                    return candidate;
            }
            var front = string.Join('\\', parts.Take(parts.Length - 1));
            // Cut characters from the front but keep the root, its separator and one more
            // character: with root C: the shortest is C:\a.
            for (int i = front.Length - 1; i > parts[0].Length + 1; i--)
            {
                var candidate = front[..i].TrimEnd() + @"…\" + last;
                if (Fits(candidate, width))
                    return candidate;
            }
            // path is reassigned, so the truncation loop below works on this shorter form.
            path = parts[0] + @"\…\" + last;
            if (Fits(path, width))
                return path;
        }
        // At least two characters are kept before the ellipsis.
        for (int i = path.Length - 1; i > 1; i--)
        {
            var candidate = path[..i] + Ellipsis;
            if (Fits(candidate, width))
                return candidate;
        }
        return Ellipsis;
    }

    /// <summary>
    /// Measured with the control's Font, which Inner shares, and without padding.
    /// </summary>
    private bool Fits(string text, int width) =>
        TextRenderer.MeasureText(text, Font, Size.Empty,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width <= width;

    protected override void OnFontChanged(EventArgs e)
    {
        // Inner gets the control's font so that measuring with Font matches the shown text.
        Inner.Font = Font;
        base.OnFontChanged(e);
        PlaceInner();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        PlaceInner();
    }

    protected override void OnUiScaleChanged() => PlaceInner();

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Inner.Focus();
        base.OnMouseDown(e);
    }

    private void PlaceInner()
    {
        int pad = S(9);
        // The height is one text line plus S(4), centred vertically; the width is never below 1.
        int h = TextRenderer.MeasureText("Ag", Font, Size.Empty,
            TextFormatFlags.NoPadding).Height + S(4);
        Inner.SetBounds(pad, Math.Max(0, (Height - h) / 2), Math.Max(1, Width - 2 * pad), h);
        // The size may have changed, so the compact form is rebuilt.
        if (CompactPath && !_editing)
            ShowCompact();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        using var back = new SolidBrush(Palette.Field);
        e.Graphics.FillRectangle(back, ClientRectangle);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var rect = ClientRectangle;

        using (var outer = new Pen(Color.Black))
            g.DrawRectangle(outer, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
        // The ring is gold-yellow with focus, a half mix while hot, and dark gold otherwise; its
        // width follows UiScale, at least 1.
        using (var inner = new Pen(Inner.Focused ? Palette.GoldYellow : Hot ? Palette.Mix(Palette.DarkGold, Palette.GoldYellow, 0.5f) : Palette.DarkGold, Math.Max(1f, UiScale)))
        {
            var r = Rectangle.Inflate(rect, -1, -1);
            g.DrawRectangle(inner, r.X, r.Y, r.Width - 1, r.Height - 1);
        }
        // A translucent line under the top edge gives an inset look.
        using (var shade = new Pen(Color.FromArgb(120, 0, 0, 0)))
            g.DrawLine(shade, rect.X + 2, rect.Y + 2, rect.Right - 3, rect.Y + 2);
    }
}
