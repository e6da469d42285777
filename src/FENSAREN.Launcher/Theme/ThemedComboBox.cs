/*
 * Provides a selection box whose list opens in a ToolStripDropDown that hosts a new owner-drawn
 * ListBox. IMarkedItem lets items carry a diamond marker and a right-aligned note. The selection
 * lives only in _selected: the popup list copies it on open and writes back through SelectedIndex
 * when a row is picked by click or Enter. Arrow keys change the selection without opening the
 * list. The closed box and each list row both draw their text through DrawItemText. The time the
 * popup last closed is kept so that the click which dismisses it does not reopen it at once.
 */
namespace FENSAREN.Launcher.App.Theme;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Items that carry a color marker and inline note — served by <see cref="ThemedComboBox.DrawItemText"/>.</summary>
internal interface IMarkedItem
{
    Color? Marker { get; }
    string Note { get; }
}

/// <summary>
/// Dark forge combo box with a molten inset frame, custom item renderer and
/// diamond state markers. Owner-drawn dropdown — no OS chrome, no standard highlight.
/// </summary>
internal sealed class ThemedComboBox : ThemedControl
{
    private readonly List<object> _items = new();
    private int _selected = -1;
    /// <summary>
    /// _drop and _list are replaced on every Open; only the latest popup is kept, and it is
    /// disposed on the next Open and in Dispose.
    /// </summary>
    private ToolStripDropDown _drop;
    private ListBox _list;
    /// <summary>
    /// UTC time of the last popup close, read by OnMouseDown.
    /// </summary>
    private DateTime _closedAt;

    public ThemedComboBox()
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
        TabStop = true;
        ClickCursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.ComboBox;
    }

    /// <summary>Font for right-aligned item notes, or the control font when unset (per scale tier).</summary>
    public Font NoteFont { get; set; }

    public IReadOnlyList<object> Items => _items;

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Any out-of-range value becomes -1, meaning no selection: with three items, both 3
            // and -5 clear it.
            int v = value < -1 || value >= _items.Count ? -1 : value;
            if (_selected == v) return;
            _selected = v;
            AccessibleDescription = SelectedItem?.ToString(); // AT announcement; interim states announce nothing
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler SelectedIndexChanged;

    public object SelectedItem
    {
        get => _selected < 0 ? null : _items[_selected];
        // An object not in the list gives IndexOf -1, so assigning it clears the selection instead
        // of throwing.
        set => SelectedIndex = value == null ? -1 : _items.IndexOf(value);
    }

    public void SetItems(IEnumerable<object> items)
    {
        _items.Clear();
        _items.AddRange(items);
        // SelectedIndexChanged fires here only if something was selected before. The extra
        // Invalidate covers the case where the index was already -1 and the setter returned early.
        SelectedIndex = -1;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        // The popup is not in this control's Controls collection, so it is disposed here
        // explicitly.
        if (disposing) _drop?.Dispose();
        base.Dispose(disposing);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        Keys key = keyData & Keys.KeyCode;
        // Reporting Up and Down as input keys stops them from moving focus, so they reach
        // OnKeyDown.
        return key is Keys.Up or Keys.Down || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (!Enabled) return;
        if ((e.Alt && e.KeyCode == Keys.Down) || e.KeyCode is Keys.Space or Keys.F4)
        {
            Open();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Down && _selected < _items.Count - 1)
        {
            // Down from no selection (-1) goes to item 0. At the last item nothing changes and the
            // key is left unhandled.
            SelectedIndex = _selected + 1;
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Up && _selected > 0)
        {
            // Up stops at item 0 and never goes back to -1.
            SelectedIndex = _selected - 1;
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left && Enabled)
        {
            Focus();
            // A click on this control while the popup is open first closes the popup, which sets
            // _closedAt. Within 200 ms that same click counts as the dismissal and does not reopen
            // the popup.
            if ((DateTime.UtcNow - _closedAt).TotalMilliseconds > 200) Open();
        }
    }

    private void Open()
    {
        // With no items the list never opens, and no popup or list is created.
        if (_items.Count == 0) return;
        int row = S(30);
        _list = new ListBox
        {
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = row,
            BorderStyle = BorderStyle.None,
            BackColor = Palette.Basalt,
            ForeColor = Palette.White,
            IntegralHeight = false,
            Font = Font,
            Margin = Padding.Empty
        };
        // The list gets a copy of the items and the current selection. Hovering and keyboard moves
        // change only the list until Pick commits.
        _list.Items.AddRange(_items.ToArray());
        _list.SelectedIndex = _selected;
        _list.DrawItem += DrawListItem;
        _list.MouseMove += (_, e) =>
        {
            int i = _list.IndexFromPoint(e.Location);
            // The selection follows the mouse, so hovering shows through the Selected draw state.
            if (i >= 0 && i != _list.SelectedIndex) _list.SelectedIndex = i;
        };
        _list.MouseClick += (_, _) => Pick();
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                Pick();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // Escape closes without committing, so SelectedIndex keeps its old value.
                _drop?.Close(ToolStripDropDownCloseReason.Keyboard);
                e.Handled = true;
            }
        };

        // At most eight rows show. With 12 items at scale 1 the list is 8 x 30 = 240 px tall and
        // the popup 242 px; the extra 2 px are its 1 px padding at top and bottom.
        int visible = Math.Min(_items.Count, 8);
        var host = new ToolStripControlHost(_list)
        {
            AutoSize = false,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            Size = new Size(Width - 2, visible * row)
        };
        // Any earlier popup is disposed before it is replaced.
        _drop?.Dispose();
        _drop = new ToolStripDropDown
        {
            AutoSize = false,
            Padding = new Padding(1),
            Margin = Padding.Empty,
            DropShadowEnabled = true,
            Renderer = new FrameRenderer(),
            Size = new Size(Width, visible * row + 2)
        };
        _drop.Items.Add(host);
        _drop.Closed += (_, _) =>
        {
            _closedAt = DateTime.UtcNow;
            Invalidate();
        };
        // The popup is shown one pixel higher, so it overlaps the control's bottom border.
        _drop.Show(this, new Point(0, Height - 1));
        // Focus moves to the list so Enter, Escape and the arrow keys reach it.
        _list.Focus();
        Invalidate();
    }

    private void Pick()
    {
        if (_list != null && _list.SelectedIndex >= 0) SelectedIndex = _list.SelectedIndex;
        // The Closed handler sets _closedAt and repaints. Focus then returns here so keyboard use
        // continues on the box.
        _drop?.Close(ToolStripDropDownCloseReason.ItemClicked);
        Focus();
    }

    // The dropdown frame: the gold background shows through the 1 px padding as a border.
    private sealed class FrameRenderer : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var border = new SolidBrush(Palette.DarkGold);
            // Filling the whole strip with dark gold, and leaving the border hook empty, makes the
            // 1 px padding around the hosted list the only visible frame.
            e.Graphics.FillRectangle(border, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
        }
    }

    private void DrawListItem(object sender, DrawItemEventArgs e)
    {
        // Owner drawing can be called with index -1, for example on an empty list.
        if (e.Index < 0) return;
        var g = e.Graphics;
        bool sel = (e.State & DrawItemState.Selected) != 0;
        using (var back = new SolidBrush(sel ? Color.FromArgb(70, 30, 10) : Palette.Basalt))
            g.FillRectangle(back, e.Bounds);
        if (sel)
        {
            using var bar = new SolidBrush(Palette.Molten);
            // A molten bar 3 logical px wide marks the left edge of the selected row.
            g.FillRectangle(bar, e.Bounds.X, e.Bounds.Y, S(3), e.Bounds.Height);
        }
        DrawItemText(g, _items[e.Index], e.Bounds, sel ? Palette.WhiteHot : Palette.Beige, true);
    }

    private void DrawItemText(Graphics g, object item, Rectangle bounds, Color color, bool enabled)
    {
        // Text starts 12 logical px in and stops 10 px from the right edge; a marker or a note
        // then narrows this span.
        int left = bounds.X + S(12);
        int right = bounds.Right - S(10);
        if (item is IMarkedItem mi)
        {
            if (mi.Marker is { } mc)
            {
                ThemeDraw.Diamond(g, new PointF(left + Sf(4), bounds.Y + bounds.Height / 2f), Sf(4.5f), enabled ? mc : Palette.Disabled, Color.Black);
                // The diamond is centred 4 px into the text span and pushes the text 16 px right.
                left += S(16);
            }
            if (!string.IsNullOrEmpty(mi.Note))
            {
                var nf = NoteFont ?? Font;
                int noteW = TextRenderer.MeasureText(g, mi.Note, nf, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
                // Example at scale 1 with bounds at x 0, width 200 and a 40 px note: right is 190,
                // the note rect starts at 150 with width 42, and right drops to 190 - 52 = 138 for
                // the item text.
                var noteR = new Rectangle(right - noteW, bounds.Y, noteW + S(2), bounds.Height);
                ThemeDraw.DrawText(g, mi.Note, nf, noteR, enabled ? Palette.DarkGrayGold : Palette.Disabled,
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter, UiScale, true);
                right -= noteW + S(12);
            }
        }
        // The width is floored at 1 so a crowded row still gets a valid rect; overlong text ends
        // in an ellipsis.
        var textRect = new Rectangle(left, bounds.Y, Math.Max(1, right - left), bounds.Height);
        ThemeDraw.DrawText(g, item.ToString(), Font, textRect, color,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter, UiScale, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Erase with the field colour, not the base's transparent background.
        using var back = new SolidBrush(Palette.Field);
        e.Graphics.FillRectangle(back, ClientRectangle);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var r = ClientRectangle;
        bool lit = Enabled && (Hot || FocusCue);
        if (lit)
            ThemeDraw.Glow(g, new RectangleF(r.Width * .1f, r.Height * .4f, r.Width * .8f, r.Height * 1.4f),
                Palette.WithAlpha(Palette.Ember, 40));

        using (var ink = new Pen(Color.Black))
            g.DrawRectangle(ink, r.X, r.Y, r.Width - 1, r.Height - 1);
        // open is true only while a popup exists and is shown.
        bool open = _drop is { Visible: true };
        // The frame brightens on hover, focus cue, open popup or plain focus. Focused is checked
        // directly, so a box focused by the mouse stays lit even when focus cues are hidden.
        using (var frame = new Pen(!Enabled ? Palette.DisabledBorder : (lit || open || Focused) ? Palette.GoldYellow : Palette.DarkGold, Math.Max(1f, UiScale)))
        {
            var inner = Rectangle.Inflate(r, -1, -1);
            g.DrawRectangle(frame, inner.X, inner.Y, inner.Width - 1, inner.Height - 1);
        }

        int arrowW = S(30);
        // The right 30 logical px are kept for the arrow column, so item text and notes end before
        // the separator.
        var textArea = new Rectangle(0, 0, r.Width - arrowW, r.Height);
        object item = SelectedItem;
        if (item != null) DrawItemText(g, item, textArea, Enabled ? Palette.White : Palette.Disabled, Enabled);

        using (var sep = new Pen(Enabled ? Palette.WithAlpha(Palette.DarkGold, 160) : Palette.DisabledBorder))
            g.DrawLine(sep, r.Right - arrowW, r.Top + S(6), r.Right - arrowW, r.Bottom - S(7));

        var smoothing = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // a is the chevron's half-width. The points run from (cx - a, cy - a/2) down to (cx, cy +
        // a/2) and back up to (cx + a, cy - a/2).
        float cx = r.Right - arrowW / 2f, cy = r.Height / 2f, a = Sf(5);
        using (var arrow = new Pen(!Enabled ? Palette.Disabled : (Hot || open) ? Palette.WhiteHot : Palette.GoldYellow, Math.Max(1.5f, 2f * UiScale))
            { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        {
            g.DrawLines(arrow, new[] { new PointF(cx - a, cy - a / 2), new PointF(cx, cy + a / 2), new PointF(cx + a, cy - a / 2) });
        }
        g.Restore(smoothing);
    }
}
