namespace FENSAREN.Launcher.App.Theme;

/// <summary>FENSAREN-styled modal dialogs — the sister skin of <see cref="ThemedForm"/>.</summary>
/// <remarks>
/// Gives the launcher's popups the launcher's face: the dimmed backdrop art, a frosted panel with a gold
/// hairline frame and corner motif, a caption with gold hairlines and diamonds, and a gold close button.
/// It inherits from <see cref="ThemedForm"/>, so the DPI scaling machinery (<c>S()</c>/<c>Sf()</c>)
/// applies unchanged.
/// </remarks>
internal abstract class ThemedDialog : ThemedForm
{
    // The face is rendered once per size and blitted on every paint.
    private Bitmap? _face;

    /// <summary>Logical top of the content area, below the caption.</summary>
    protected const int ContentTop = 80;

    protected ThemedDialog(string title)
    {
        Title = title;
        // The window text carries the prefix, while Title stays bare for the caption that
        // RenderFace draws upper-cased.
        Text = "FENSAREN - " + title;
        // Dialogs center on their owner; Show switches ownerless ones to the screen center.
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        CloseButton = new IconButton
        {
            Glyph = Glyph.Close,
            Framed = false,
            Text = "Close",
            TabStop = false,
        };
        // Only closes the form. Under ShowDialog, WinForms reports Cancel when a modal form is
        // closed without a DialogResult.
        CloseButton.Click += (_, _) => Close();
        Controls.Add(CloseButton);

        // The window icon is the launcher's mark; the source icon is disposed once cloned.
        if (Art.CreateIcon() is { } icon)
        {
            // Clone first, then let the using dispose the source, so the form owns an icon that
            // nothing else disposes.
            using (icon) Icon = (Icon)icon.Clone();
        }
    }

    public string Title { get; }
    protected IconButton CloseButton { get; }

    /// <summary>Height of the caption strip in logical pixels — tracked as the drag region.</summary>
    protected override int CaptionHeight => 58;

    /// <summary>Escape closes (cancel) — the classic cancel-button behavior.</summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
        if (keyData == Keys.Escape)
        {
            // Cancel is set before Close so ShowDialog returns Cancel even if a button had already
            // set another result.
            DialogResult = DialogResult.Cancel;
            Close();
            return true;
        }

        // Every other key keeps the default handling, such as Enter for AcceptButton and Tab
        // navigation.
        return base.ProcessDialogKey(keyData);
    }

    protected override void LayoutUi()
    {
        // A 46×32 logical button inset 6 px from the top-right corner. At 1.5× it is 69×48, placed
        // at x = width − 78, y = 9.
        CloseButton.SetBounds(ClientSize.Width - S(46) - S(6), S(6), S(46), S(32));
        // Any scale change invalidates the pre-rendered face.
        _face?.Dispose();
        _face = null;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var size = ClientSize;
        // A minimized or zero-sized client has nothing to paint, and a Bitmap of zero width or
        // height cannot be constructed.
        if (size.Width <= 0 || size.Height <= 0) return;
        // Re-rendering on a size mismatch also covers resizes that reach paint before LayoutUi has
        // dropped the cache.
        if (_face is null || _face.Size != size)
        {
            _face?.Dispose();
            _face = RenderFace(size);
        }

        // Source-copy blit: the face replaces the clip region's pixels outright.
        e.Graphics.CompositingMode = MonoSafeDpi.OnMono ? System.Drawing.Drawing2D.CompositingMode.SourceOver : System.Drawing.Drawing2D.CompositingMode.SourceCopy; // libgdiplus blits SourceCopy as black; the face is opaque
        // The face is client-sized, so the clip rectangle is both source and destination and only
        // invalidated pixels are copied.
        e.Graphics.DrawImage(_face, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);
        // Restored so that anything painted afterwards with this Graphics blends normally.
        e.Graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
    }

    /// <summary>
    /// The dialog face: the launcher's dimmed background art, a vertical falloff and ember glow so
    /// chrome and content read against it, the frosted content panel, the gold frame, and the caption
    /// with its gold hairlines and diamonds.
    /// </summary>
    private Bitmap RenderFace(Size size)
    {
        var bitmap = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bitmap);
        var full = new Rectangle(Point.Empty, size);

        // Opaque base first.
        using (var solid = new System.Drawing.Drawing2D.LinearGradientBrush(full, Palette.BasaltLight, Palette.Void,
                   System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            g.FillRectangle(solid, full);

        // The background art scaled to cover the dialog with a 25% zoom, nudged 2% upward, at 22% opacity.
        var art = Art.Background;
        // Cover-fit, then zoom. For 1920×1080 art on a 540×240 dialog: max(0.281, 0.222) × 1.25 ≈
        // 0.352, giving about 675×380.
        var artScale = Math.Max((float)size.Width / art.Width, (float)size.Height / art.Height) * 1.25f;
        var artW = art.Width * artScale;
        var artH = art.Height * artScale;

        // Centered horizontally, so the overflow is cropped evenly. In the example above x = (540
        // − 675) / 2 = −67.5.
        Art.DrawHighQuality(g, art, new RectangleF((size.Width - artW) / 2f, -artH * 0.02f, artW, artH), 0.22f);

        // Global vertical falloff — the backdrop recedes toward the bottom.
        using (var falloff = new System.Drawing.Drawing2D.LinearGradientBrush(
                   new RectangleF(0, -1, size.Width, size.Height + 2),
                   Palette.WithAlpha(Palette.Void, 60), Palette.WithAlpha(Palette.Void, 200),
                   System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            g.FillRectangle(falloff, full);
        // The glow rectangle spills past both sides and the bottom, so only its upper falloff
        // shows inside the dialog.
        ThemeDraw.Glow(g, new RectangleF(-size.Width * 0.2f, size.Height * 0.55f, size.Width * 1.4f, size.Height * 0.9f),
            Palette.WithAlpha(Palette.Ember, 26));

        // The frosted panel — only the area the content sits on (below the caption, above the footer
        // margin), not the whole window; the caption keeps the raw backdrop behind it.
        var contentTop = S(ContentTop);
        // 28 px side margins, from 14 px above ContentTop down to 22 px above the bottom. At 1× on
        // 540×240 this is (28, 66, 484, 152).
        var contentPanel = new Rectangle(S(28), contentTop - S(14), size.Width - S(56), size.Height - contentTop + S(14) - S(22));
        // Very small windows can leave the panel empty or negative, so both the fill and the
        // outline are skipped.
        if (contentPanel.Width > 0 && contentPanel.Height > 0)
        {
            using (var fill = new SolidBrush(Palette.PanelFill))
                g.FillRectangle(fill, contentPanel);
            using var outline = new Pen(Palette.WithAlpha(Palette.DarkGold, 90));
            // DrawRectangle strokes width + 1 pixels, hence the −1 to keep the outline inside the
            // fill.
            g.DrawRectangle(outline, contentPanel.X, contentPanel.Y, contentPanel.Width - 1, contentPanel.Height - 1);
        }

        ThemeDraw.Frame(g, full, UiScale, Palette.DarkGold, true, null);
        // A second hairline 7 px inside the outer frame.
        var inner = Rectangle.Inflate(full, -S(7), -S(7));
        using (var pen = new Pen(Palette.WithAlpha(Palette.DarkGold, 150)))
            g.DrawRectangle(pen, inner.X, inner.Y, inner.Width - 1, inner.Height - 1);

        // Caption band: gold lettering centered horizontally.
        var bar = new RectangleF(0, S(22), size.Width, S(34));
        var cap = Title.ToUpperInvariant();
        var capW = ThemeDraw.MeasureSpaced(cap, Fonts.DialogTitle, 0.18f).Width;

        ThemeDraw.DrawSpaced(g, cap, Fonts.DialogTitle, bar,
            Palette.LightGold, Palette.GoldYellow, 0.18f, ContentAlignment.MiddleCenter,
            shadowOffset: Sf(2.5f));

        // Gold hairlines either side of the caption, fading to nothing at the outer ends and meeting
        // small diamonds next to the caption.
        var capY = bar.Y + bar.Height / 2f + Sf(1);
        var capGap = Sf(18);
        // Capped at 150, and shrunk to keep an 18 px gap to the caption and 24 px to the edge.
        // With width 540 and caption 200: (540 − 200) / 2 − 18 − 24 = 128.
        var hairW = Math.Min(Sf(150), (size.Width - capW) / 2f - capGap - Sf(24));
        // Below 20 px the hairlines would be stubs, so they are dropped together with their
        // diamonds.
        if (hairW > Sf(20))
        {
            var leftRight = (size.Width - capW) / 2f - capGap;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The gradient rectangle is 1 px larger than the line on each side, so the line's end
            // pixels stay inside the gradient rather than in its tiled repeat.
            using (var leftB = new System.Drawing.Drawing2D.LinearGradientBrush(
                       new RectangleF(leftRight - hairW - 1, capY - 1, hairW + 2, 2),
                       Palette.WithAlpha(Palette.DarkGold, 0), Palette.GoldYellow,
                       System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
            using (var leftP = new Pen(leftB, Math.Max(1, UiScale)))
                g.DrawLine(leftP, leftRight - hairW, capY, leftRight, capY);

            var rightLeft = (size.Width + capW) / 2f + capGap;
            using (var rightB = new System.Drawing.Drawing2D.LinearGradientBrush(
                       new RectangleF(rightLeft - 1, capY - 1, hairW + 2, 2),
                       Palette.GoldYellow, Palette.WithAlpha(Palette.DarkGold, 0),
                       System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
            using (var rightP = new Pen(rightB, Math.Max(1, UiScale)))
                g.DrawLine(rightP, rightLeft, capY, rightLeft + hairW, capY);

            // The diamonds sit 6 px in from the caption-side ends of the hairlines, where those
            // lines are full gold.
            ThemeDraw.Diamond(g, new PointF(leftRight + Sf(6), capY), Sf(4), Palette.GoldYellow);
            ThemeDraw.Diamond(g, new PointF(rightLeft - Sf(6), capY), Sf(4), Palette.GoldYellow);
        }

        return bitmap;
    }

    protected override void Dispose(bool disposing)
    {
        // The cached face is a GDI+ bitmap that the form itself created, so it is released here.
        if (disposing) _face?.Dispose();
        base.Dispose(disposing);
    }
}
