namespace FENSAREN.Launcher.App.Theme;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

/// <summary>Low-level GDI+ draw helpers shared by the themed controls and the form.</summary>
internal static class ThemeDraw
{
    // Advance metrics shared by both measurement paths so they always agree.
    private static readonly StringFormat Typographic = CreateTypographic();

    // One shared measuring surface, graphics kept alive — creating a Graphics per query is the
    // expensive part.
    private static readonly Bitmap MeasureBitmap = new(1, 1);
    private static readonly Graphics MeasureGraphics = Graphics.FromImage(MeasureBitmap);

    /// <summary>Em size in pixels (at 96 dpi unless the font is already pixel-sized).</summary>
    public static float EmPixels(Font font) => font.Unit == GraphicsUnit.Pixel ? font.Size : font.SizeInPoints * 96f / 72f;

    /// <summary>Text rasterised through a <see cref="GraphicsPath"/> with extra space after
    /// each glyph, <paramref name="trackingEm"/> ems wide.</summary>
    public static GraphicsPath SpacedPath(string text, Font font, float trackingEm, out SizeF size)
    {
        var path = new GraphicsPath();
        // Em size in pixels, e.g. a 12 pt font gives 12 × 96 / 72 = 16 px, the size AddString
        // expects.
        float em = EmPixels(font);
        float x = 0;
        var family = font.FontFamily;
        int style = (int)font.Style;

        foreach (char ch in text)
        {
            // One character at a time, so the tracking can be added after each advance.
            string one = ch.ToString();
            // A space adds no outline but still advances x, so words keep their gaps.
            if (ch != ' ')
                path.AddString(one, family, style, em, new PointF(x, 0), Typographic);
            // Tracking goes after every glyph, e.g. 0.09 em on a 16 px em adds 1.44 px per
            // character.
            x += Advance(one, font) + trackingEm * em;
        }
        // Takes back the tracking after the last glyph so the width ends at its advance. Empty
        // text leaves width 0.
        if (text.Length > 0) x -= trackingEm * em;

        // Line spacing converted from design units to pixels at this em size; this height ignores
        // the ink.
        float height = em * family.GetLineSpacing(font.Style) / family.GetEmHeight(font.Style);
        size = new SizeF(x, height);
        return path;
    }

    /// <summary>Measured width of text drawn by <see cref="DrawSpaced"/> under the same tracking.</summary>
    public static SizeF MeasureSpaced(string text, Font font, float trackingEm)
    {
        using GraphicsPath path = SpacedPath(text, font, trackingEm, out SizeF size);
        // The path is built only for its size, so measuring costs as much as building the glyphs.
        return size;
    }

    // Width of a single character, measured in pixels on the shared surface.
    private static float Advance(string s, Font font)
    {
        // The measuring Graphics is one static instance, so calls are serialised on it.
        lock (MeasureGraphics)
        {
            // Settings are set again on every call so each measurement runs under the same
            // rendering state.
            MeasureGraphics.TextRenderingHint = TextRenderingHint.AntiAlias;
            MeasureGraphics.PageUnit = GraphicsUnit.Pixel;

            // Pixel-sized fonts already match the em size AddString uses and are measured
            // directly.
            if (font.Unit == GraphicsUnit.Pixel)
                return MeasureGraphics.MeasureString(s, font, PointF.Empty, Typographic).Width;

            // A point-sized font is rebuilt in pixels at its 96 dpi em size. This keeps the
            // advance independent of the bitmap's dpi and matching the path's scale.
            using var world = new Font(font.FontFamily, EmPixels(font), font.Style, GraphicsUnit.Pixel);
            return MeasureGraphics.MeasureString(s, world, PointF.Empty, Typographic).Width;
        }
    }

    private static StringFormat CreateTypographic()
    {
        // Cloned because GenericTypographic is a shared instance, and changing its flags would
        // affect every user of it.
        var sf = (StringFormat)StringFormat.GenericTypographic.Clone();
        // MeasureTrailingSpaces gives a lone space a real width instead of zero; NoWrap keeps one
        // character on one line.
        sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        return sf;
    }

    /// <summary>Draws tracked text aligned inside <paramref name="bounds"/>: horizontally by its
    /// advance width, vertically by its ink bounds. Optional drop shadow, outline and vertical
    /// gradient down to <paramref name="bottom"/>.</summary>
    public static void DrawSpaced(Graphics g, string text, Font font, RectangleF bounds, Color color, Color? bottom, float trackingEm, ContentAlignment align = ContentAlignment.MiddleLeft, float shadowOffset = 2f, Color? outline = null, float outlineWidth = 0f)
    {
        if (string.IsNullOrEmpty(text)) return;

        using GraphicsPath path = SpacedPath(text, font, trackingEm, out SizeF size);
        // Ink bounds at the origin; vertical alignment uses these, horizontal uses the advance
        // width in size.
        RectangleF box = path.GetBounds();
        float x = align is ContentAlignment.TopCenter or ContentAlignment.MiddleCenter or ContentAlignment.BottomCenter
            ? bounds.X + (bounds.Width - size.Width) / 2
            : align is ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight
                ? bounds.Right - size.Width
                : bounds.X;
        // Subtracting box.Top moves the ink, not the line box, to the edge; the middle case
        // centres the ink height.
        float y = align is ContentAlignment.TopLeft or ContentAlignment.TopCenter or ContentAlignment.TopRight
            ? bounds.Y - box.Top
            : align is ContentAlignment.BottomLeft or ContentAlignment.BottomCenter or ContentAlignment.BottomRight
                ? bounds.Bottom - box.Bottom
                : bounds.Y + (bounds.Height - box.Height) / 2 - box.Top;

        using var offset = new Matrix();
        // Whole-pixel offset so glyph edges fall on the same pixel phase wherever the text is
        // placed.
        offset.Translate(MathF.Round(x), MathF.Round(y));
        path.Transform(offset);

        // Saved so the smoothing and pixel-offset changes don't leak to the caller.
        var gs = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;

        // Shadow is filled first so the outline and body paint over it.
        if (shadowOffset > 0)
        {
            using var shadowPath = (GraphicsPath)path.Clone();
            using var shadowTf = new Matrix();
            shadowTf.Translate(shadowOffset, shadowOffset);
            shadowPath.Transform(shadowTf);
            using var shadow = new SolidBrush(Palette.Shadow);
            g.FillPath(shadow, shadowPath);
        }

        // Stroke and body share the rasterised path, so the ring and the fill always line up.
        if (outline is { } ink && outlineWidth > 0)
        {
            // Round joins stop sharp glyph corners from spiking out of the stroke.
            using var ring = new Pen(ink, outlineWidth) { LineJoin = LineJoin.Round };
            g.DrawPath(ring, path);
        }

        if (bottom is { } bot)
        {
            RectangleF pb = path.GetBounds();
            // Width is kept at least 1 because a zero-sized gradient rectangle throws. The 1 px
            // margin above and below keeps the top and bottom ink rows off the tiled gradient's
            // seam.
            using var grad = new LinearGradientBrush(new RectangleF(pb.X, pb.Y - 1, Math.Max(1f, pb.Width), pb.Height + 2), color, bot, LinearGradientMode.Vertical);
            g.FillPath(grad, path);
        }
        else
        {
            using var fill = new SolidBrush(color);
            g.FillPath(fill, path);
        }

        g.Restore(gs);
    }

    /// <summary>GDI text with an optional black drop shadow offset by the scale; prefix characters are drawn as-is.</summary>
    public static void DrawText(Graphics g, string text, Font font, Rectangle bounds, Color color, TextFormatFlags flags, float scale, bool shadow = true)
    {
        if (string.IsNullOrEmpty(text)) return;
        // NoPrefix makes '&' draw literally instead of underlining the next character.
        flags |= TextFormatFlags.NoPrefix;

        if (shadow)
        {
            // Shadow offset is the rounded scale but never under 1 px, e.g. scale 1.25 gives 1 and
            // scale 2 gives 2.
            int off = Math.Max(1, (int)Math.Round(scale));
            var shadowBounds = bounds;
            shadowBounds.Offset(off, off);
            TextRenderer.DrawText(g, text, font, shadowBounds, Color.Black, flags);
        }

        TextRenderer.DrawText(g, text, font, bounds, color, flags);
    }

    /// <summary>Rectangle with all four corners cut by <paramref name="cut"/> px.</summary>
    public static GraphicsPath Chamfer(RectangleF r, float cut)
    {
        // Cut is capped at half the shorter side so opposite chamfers can't cross, e.g. a 20×8
        // rect with cut 5 uses 4.
        cut = Math.Min(cut, Math.Min(r.Width, r.Height) / 2f);
        var p = new GraphicsPath();
        // Eight corners in clockwise order from the top edge's left end.
        ReadOnlySpan<PointF> pts =
        [
            new(r.Left + cut, r.Top), new(r.Right - cut, r.Top),
            new(r.Right, r.Top + cut), new(r.Right, r.Bottom - cut),
            new(r.Right - cut, r.Bottom), new(r.Left + cut, r.Bottom),
            new(r.Left, r.Bottom - cut), new(r.Left, r.Top + cut),
        ];
        p.AddPolygon(pts);
        return p;
    }

    /// <summary>Solid gem with optional rim.</summary>
    public static void Diamond(Graphics g, PointF center, float radius, Color fill, Color? edge = null)
    {
        var pts = new[]
        {
            new PointF(center.X, center.Y - radius),
            new PointF(center.X + radius, center.Y),
            new PointF(center.X, center.Y + radius),
            new PointF(center.X - radius, center.Y),
        };
        var gs = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var b = new SolidBrush(fill)) g.FillPolygon(b, pts);
        if (edge is { } e) using (var p = new Pen(e, 1f)) g.DrawPolygon(p, pts);
        g.Restore(gs);
    }

    /// <summary>Ornate frame: outer shadow, gold border, thin inner rule, optional corner brackets and gems.</summary>
    public static void Frame(Graphics g, Rectangle r, float scale, Color border, bool corners = true, Color? cornerColor = null)
    {
        var gs = g.Save();
        g.SmoothingMode = SmoothingMode.None;

        // DrawRectangle covers width + 1 pixels, hence the −1, −3 and −7 to stay inside r at
        // insets 0, 1 and 3.
        using (var outer = new Pen(Color.FromArgb(170, 0, 0, 0))) g.DrawRectangle(outer, r.X, r.Y, r.Width - 1, r.Height - 1);
        using (var band = new Pen(border)) g.DrawRectangle(band, r.X + 1, r.Y + 1, r.Width - 3, r.Height - 3);
        using (var inner = new Pen(Palette.WithAlpha(Palette.GoldYellow, 34))) g.DrawRectangle(inner, r.X + 3, r.Y + 3, r.Width - 7, r.Height - 7);

        if (corners)
        {
            Color cc = cornerColor ?? Palette.GoldYellow;
            float len = 14 * scale;
            // Bracket stroke is never thinner than 2 px.
            float pen = Math.Max(2, 2 * scale);
            using var bracket = new Pen(cc, pen) { StartCap = LineCap.Square, EndCap = LineCap.Square };

            // Brackets clamped inside the border, never past the rectangle.
            float inset = 1f + pen / 2;
            float L = r.Left + inset, T = r.Top + inset;
            // Right and Bottom are exclusive, so −1 moves onto the last pixel before the inset.
            float R = r.Right - 1 - inset, B = r.Bottom - 1 - inset;

            g.DrawLines(bracket, [new PointF(L, T + len), new PointF(L, T), new PointF(L + len, T)]);
            g.DrawLines(bracket, [new PointF(R - len, T), new PointF(R, T), new PointF(R, T + len)]);
            g.DrawLines(bracket, [new PointF(L, B - len), new PointF(L, B), new PointF(L + len, B)]);
            g.DrawLines(bracket, [new PointF(R - len, B), new PointF(R, B), new PointF(R, B - len)]);

            float gem = 3.2f * scale;
            // Gems sit 7 × scale in from each corner, inside the 14 × scale bracket arms.
            float gx = 7 * scale;
            Diamond(g, new PointF(L + gx, T + gx), gem, cc);
            Diamond(g, new PointF(R - gx, T + gx), gem, cc);
            Diamond(g, new PointF(L + gx, B - gx), gem, cc);
            Diamond(g, new PointF(R - gx, B - gx), gem, cc);
        }

        g.Restore(gs);
    }

    /// <summary>Horizontal rule that fades to transparent at its right end, led by a diamond at its left end.</summary>
    public static void Divider(Graphics g, float x, float y, float width, float scale, Color? color = null)
    {
        // Two pixels or less draws nothing.
        if (width <= 2) return;
        Color c = color ?? Palette.DarkGold;
        var gs = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Start the rule past the diamond at the left end.
        float ruleStart = x + 9 * scale;
        // The fade starts after the diamond. Its width is clamped to 1 because 9 × scale can
        // exceed a short width.
        using (var fade = new LinearGradientBrush(new RectangleF(ruleStart, y - 1, Math.Max(1f, width - 9 * scale), 2), c, Palette.WithAlpha(c, 0), LinearGradientMode.Horizontal))
        using (var pen = new Pen(fade, Math.Max(1f, scale)))
            g.DrawLine(pen, ruleStart, y, x + width, y);

        // Centre and radius are both 3.5 × scale, so the left tip touches x and the right tip
        // stays before ruleStart.
        Diamond(g, new PointF(x + 3.5f * scale, y), 3.5f * scale, Palette.GoldYellow);
        g.Restore(gs);
    }

    /// <summary>Radial ember glow composited onto whatever is already on the surface.</summary>
    public static void Glow(Graphics g, RectangleF bounds, Color color)
    {
        // Too small or fully transparent glows are skipped before any brush is built.
        if (bounds.Width < 2 || bounds.Height < 2 || color.A == 0) return;
        using var path = new GraphicsPath();
        path.AddEllipse(bounds);
        // One transparent surround colour runs the whole rim, so the glow fades evenly from the
        // centre outwards.
        using var brush = new PathGradientBrush(path)
        {
            CenterColor = color,
            SurroundColors = [Palette.WithAlpha(color, 0)],
        };
        g.FillPath(brush, path);
    }
}
