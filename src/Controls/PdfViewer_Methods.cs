/*
 * Paints the viewer's annotation kinds (rich text, underline, line, image, watermark, shapes) and
 * page numbers onto a Graphics, and handles the text-insertion commands that add new annotations.
 * Drawing converts stored page coordinates to screen pixels by multiplying by _zoom, and text font
 * sizes are also multiplied by DisplayScale. Text layout splits fragments into lines, aligns every
 * fragment on a shared baseline, and records each linked fragment's screen rectangle in
 * _linkRects. The editing methods do the reverse: they divide mouse positions by _zoom, pass the
 * result to _editor, append an Annotation to _document.Annotations and repaint through
 * RenderCurrentPage.
 */
using PelsaTor.Forms;
using PelsaTor.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public partial class PdfViewer
    {
        /// <summary>
        /// Lays out and draws a text annotation built from styled fragments in two passes: it first
        /// groups fragments into lines (hard newlines only, or newlines plus width-based wrapping
        /// when AutoWrap is set), then draws each line. Each linked fragment also adds its area to
        /// _linkRects.
        /// </summary>
        private void DrawTextWithFragments(Graphics g, Annotation ann)
        {
            // A null or empty fragment list draws nothing and adds no link areas.
            if (ann.Fragments == null || ann.Fragments.Count == 0) return;

            // Missing font name falls back to Arial, and a non-positive font size falls back to
            // 12.
            string fontName = string.IsNullOrEmpty(ann.FontName) ? "Arial" : ann.FontName;
            float baseSize = (ann.FontSize > 0 ? ann.FontSize : 12f);
            // Used only for empty lines in the non-wrapping branch. Lines that have text take
            // their height from GetLineHeight.
            float pdfLineHeight = baseSize * ann.LineSpacing * _zoom;
            // Font sizes are multiplied by both _zoom and DisplayScale, while positions, widths
            // and line heights use _zoom alone.
            float scale = _zoom * DisplayScale;
            float boxWidth = ann.Bounds.Width * _zoom;
            // Character spacing is in page units, so it is zoomed like positions. Any non-zero
            // value switches measuring and drawing to one character at a time.
            float charSpacing = ann.CharacterSpacing * _zoom;

            // A fragment's own FontSize overrides the annotation's base size. Every call returns a
            // new Font, so each caller wraps it in a using block.
            Font CreateFontForFragment(TextFragment frag)
            {
                FontStyle style = FontStyle.Regular;
                if (frag.Bold) style |= FontStyle.Bold;
                if (frag.Italic) style |= FontStyle.Italic;
                if (frag.Underline) style |= FontStyle.Underline;
                float currentFontSize = (frag.FontSize ?? baseSize) * scale;
                return new Font(fontName, currentFontSize, style);
            }

            // Возвращает высоту текущей строки с учётом самого крупного шрифта в ней
            float GetLineHeight(List<TextFragment> lineFrags)
            {
                // Starts from the base size, so a line of smaller fragments is never shorter than
                // a base-size line. Example: base 12 with one 18-point fragment, spacing 1.2 and
                // zoom 2 gives 18 * 1.2 * 2 = 43.2.
                float maxSize = baseSize;
                foreach (var f in lineFrags)
                {
                    float s = f.FontSize ?? baseSize;
                    if (s > maxSize) maxSize = s;
                }
                return maxSize * ann.LineSpacing * _zoom;
            }

            // Измерение ширины с поддержкой межбуквенного интервала (включая пробелы)
            float MeasureTextWidth(string text, Font font)
            {
                if (string.IsNullOrEmpty(text)) return 0f;
                // Without extra spacing, the whole string is measured in one call using the
                // typographic format, which adds no padding.
                if (charSpacing == 0f)
                    return g.MeasureString(text, font, int.MaxValue, TypographicFormat).Width;
                // Измеряем каждый символ отдельно, включая пробелы
                float total = 0f;
                // Each character adds its own width plus one spacing, so n characters get n
                // spacings and the last one is removed below. Example: widths 5, 6, 5 with spacing
                // 2 give 7 + 8 + 7 - 2 = 20.
                foreach (char ch in text)
                {
                    total += g.MeasureString(ch.ToString(), font, int.MaxValue, TypographicFormat).Width + charSpacing;
                }
                total -= charSpacing; // вычитаем лишний интервал после последнего символа
                return total;
            }

            // Without AutoWrap, only newline characters break lines. Text wider than the box is
            // not wrapped.
            if (!ann.AutoWrap)
            {
                // Строим список строк без переносов
                var lines = new List<List<TextFragment>>();
                var currentLineFrags = new List<TextFragment>();
                foreach (var frag in ann.Fragments)
                {
                    if (string.IsNullOrEmpty(frag.Text)) continue;
                    // A fragment with no newline continues the current line, so one visual line
                    // can hold fragments with different styles.
                    string[] parts = frag.Text.Split('\n');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // Each newline closes the current line, even an empty one. "a\n\nb"
                        // therefore gives the lines "a", empty, "b".
                        if (i > 0)
                        {
                            lines.Add(currentLineFrags);
                            currentLineFrags = new List<TextFragment>();
                        }
                        // Empty pieces add no fragment, so the line they would start stays empty.
                        if (!string.IsNullOrEmpty(parts[i]))
                        {
                            // Each piece becomes a new fragment with the source fragment's style,
                            // color, link and size, so the input list is left unchanged.
                            currentLineFrags.Add(new TextFragment
                            {
                                Text = parts[i],
                                Bold = frag.Bold,
                                Italic = frag.Italic,
                                Underline = frag.Underline,
                                Color = frag.Color,
                                LinkDestination = frag.LinkDestination,
                                FontSize = frag.FontSize
                            });
                        }
                    }
                }
                // A trailing newline leaves an empty current line, which is not added, so it
                // creates no extra blank line at the end.
                if (currentLineFrags.Count > 0) lines.Add(currentLineFrags);

                // Lines are stacked downward from the top of the annotation bounds, in zoomed
                // pixels.
                float currentY = ann.Bounds.Y * _zoom;

                foreach (var lineFrags in lines)
                {
                    // Blank lines advance by the base-size line height because they have no
                    // fragments to measure.
                    if (lineFrags.Count == 0)
                    {
                        currentY += pdfLineHeight;
                        continue;
                    }

                    // Высота текущей строки (по самому крупному шрифту)
                    float lineHeight = GetLineHeight(lineFrags);

                    // Вычисляем максимальный отступ сверху (ascent) для выравнивания базовой линии
                    float maxAscent = 0;
                    foreach (var f in lineFrags)
                    {
                        using (Font font = CreateFontForFragment(f))
                        {
                            float asc = GetFontAscent(font, g);
                            if (asc > maxAscent) maxAscent = asc;
                        }
                    }

                    // Общая ширина строки (с учётом межбуквенного интервала внутри фрагментов)
                    float lineTotalWidth = 0;
                    foreach (var f in lineFrags)
                    {
                        using (Font font = CreateFontForFragment(f))
                        {
                            lineTotalWidth += MeasureTextWidth(f.Text, font);
                        }
                    }

                    float startX = ann.Bounds.X * _zoom;
                    // Left alignment and any other value keep startX at the box's left edge.
                    // Center and Right shift it by the free space, which becomes negative when the
                    // line is wider than the box, so the text then starts left of the box.
                    switch (ann.TextAlignment)
                    {
                        case TextAlignment.Center: startX += (boxWidth - lineTotalWidth) / 2f; break;
                        case TextAlignment.Right: startX += (boxWidth - lineTotalWidth); break;
                    }

                    float drawX = startX;
                    foreach (var frag in lineFrags)
                    {
                        // Linked fragments are always painted blue, whatever their own Color.
                        using (Font fragFont = CreateFontForFragment(frag))
                        using (Brush brush = !string.IsNullOrEmpty(frag.LinkDestination) ? new SolidBrush(Color.Blue) : new SolidBrush(frag.Color))
                        {
                            float fragAscent = GetFontAscent(fragFont, g);
                            // Shifts each fragment down by the difference between the tallest
                            // ascent and its own, so all fragments share the baseline currentY +
                            // maxAscent. Example: maxAscent 20 and fragment ascent 14 draw it 6
                            // pixels lower.
                            float fragY = currentY + maxAscent - fragAscent;
                            float fragWidth = 0f;

                            // Both paths measure width the same way MeasureTextWidth does, so the
                            // drawn width matches the width used for alignment.
                            if (charSpacing == 0f)
                            {
                                // Стандартный вывод без разрыва
                                g.DrawString(frag.Text, fragFont, brush, drawX, fragY, TypographicFormat);
                                SizeF size = g.MeasureString(frag.Text, fragFont, int.MaxValue, TypographicFormat);
                                fragWidth = size.Width;
                            }
                            else
                            {
                                // Посимвольный вывод: каждый символ с явным сдвигом
                                float runX = drawX;
                                foreach (char ch in frag.Text)
                                {
                                    string s = ch.ToString();
                                    g.DrawString(s, fragFont, brush, (float)runX, (float)fragY, TypographicFormat);
                                    SizeF size = g.MeasureString(s, fragFont, int.MaxValue, TypographicFormat);
                                    float charWidth = (float)size.Width;
                                    runX += charWidth + charSpacing;
                                    fragWidth += charWidth + charSpacing;
                                }
                                // Removes the spacing after the last character, matching
                                // MeasureTextWidth.
                                if (frag.Text.Length > 0) fragWidth -= charSpacing; // корректируем
                            }

                            // The link rectangle covers the full line height from the line top,
                            // not just the glyphs. It is in zoomed screen coordinates.
                            if (!string.IsNullOrEmpty(frag.LinkDestination))
                                _linkRects.Add(new LinkRect { Rect = new RectangleF(drawX, currentY, fragWidth, lineHeight), Url = frag.LinkDestination });
                            // The next fragment starts right after this one. No spacing is added
                            // between fragments.
                            drawX += fragWidth;
                        }
                    }
                    // Advances by this line's own height, so a line with a large fragment pushes
                    // later lines down.
                    currentY += lineHeight;
                }
            }
            else
            {
                // --- РЕЖИМ АВТО-ПЕРЕНОСА ---
                var wrappedLines = new List<List<TextFragment>>();
                // currentLine and currentWidth are shared with AddFragmentToLine and reset at
                // every newline or wrap.
                var currentLine = new List<TextFragment>();
                float currentWidth = 0;

                // Добавление фрагмента в строку с переносом
                void AddFragmentToLine(TextFragment frag, float width)
                {
                    // Starts a new line only when the token would overflow and the line already
                    // holds something. A single token wider than the box is kept whole on its own
                    // line and is not split.
                    if (currentWidth + width > boxWidth && currentLine.Count > 0)
                    {
                        wrappedLines.Add(currentLine);
                        currentLine = new List<TextFragment>();
                        currentWidth = 0;
                    }
                    currentLine.Add(frag);
                    currentWidth += width;
                }

                // Разбиваем фрагменты на токены (слова и пробелы)
                foreach (var frag in ann.Fragments)
                {
                    if (string.IsNullOrEmpty(frag.Text)) continue;
                    var lines = frag.Text.Split('\n');
                    for (int lineIdx = 0; lineIdx < lines.Length; lineIdx++)
                    {
                        // A newline always closes the current line, even an empty one, so
                        // consecutive newlines produce blank lines.
                        if (lineIdx > 0)
                        {
                            wrappedLines.Add(currentLine);
                            currentLine = new List<TextFragment>();
                            currentWidth = 0;
                        }
                        // Empty pieces add nothing. Their only effect is the line break above.
                        if (string.IsNullOrEmpty(lines[lineIdx])) continue;

                        int pos = 0;
                        // Splits a line into alternating runs of whitespace and non-whitespace.
                        // Example: "hi  you" gives "hi", "  ", "you". Whitespace runs are wrapped
                        // like words, so a wrapped line can begin with spaces.
                        while (pos < lines[lineIdx].Length)
                        {
                            bool isSpace = char.IsWhiteSpace(lines[lineIdx][pos]);
                            int start = pos;
                            while (pos < lines[lineIdx].Length && char.IsWhiteSpace(lines[lineIdx][pos]) == isSpace) pos++;
                            string token = lines[lineIdx].Substring(start, pos - start);

                            // Each token keeps its source fragment's formatting, so the lines can
                            // be drawn and measured like the non-wrapping ones.
                            var tokenFrag = new TextFragment
                            {
                                Text = token,
                                Bold = frag.Bold,
                                Italic = frag.Italic,
                                Underline = frag.Underline,
                                Color = frag.Color,
                                LinkDestination = frag.LinkDestination,
                                FontSize = frag.FontSize
                            };

                            using (Font tokenFont = CreateFontForFragment(tokenFrag))
                            {
                                // Widths include character spacing, so wrapping decisions match
                                // the widths drawn later.
                                float tokenWidth = MeasureTextWidth(token, tokenFont); // с учётом межбуквенного
                                AddFragmentToLine(tokenFrag, tokenWidth);
                            }
                        }
                    }
                }
                // As in the non-wrapping branch, a final empty line left by a trailing newline is
                // dropped.
                if (currentLine.Count > 0) wrappedLines.Add(currentLine);

                float drawY = ann.Bounds.Y * _zoom;
                foreach (var lineFrags in wrappedLines)
                {
                    float lineHeight = GetLineHeight(lineFrags);

                    // For an empty line, GetLineHeight returns the base-size height, the same
                    // value as pdfLineHeight.
                    if (lineFrags.Count == 0) { drawY += lineHeight; continue; }

                    float maxAscent = 0;
                    foreach (var f in lineFrags)
                    {
                        using (Font font = CreateFontForFragment(f))
                        {
                            float asc = GetFontAscent(font, g);
                            if (asc > maxAscent) maxAscent = asc;
                        }
                    }

                    float lineTotalWidth = 0;
                    foreach (var f in lineFrags)
                    {
                        using (Font font = CreateFontForFragment(f))
                        {
                            lineTotalWidth += MeasureTextWidth(f.Text, font);
                        }
                    }

                    float startX = ann.Bounds.X * _zoom;
                    switch (ann.TextAlignment)
                    {
                        case TextAlignment.Center: startX += (boxWidth - lineTotalWidth) / 2f; break;
                        case TextAlignment.Right: startX += (boxWidth - lineTotalWidth); break;
                    }

                    float drawX = startX;
                    foreach (var frag in lineFrags)
                    {
                        using (Font fragFont = CreateFontForFragment(frag))
                        using (Brush brush = !string.IsNullOrEmpty(frag.LinkDestination) ? new SolidBrush(Color.Blue) : new SolidBrush(frag.Color))
                        {
                            float fragAscent = GetFontAscent(fragFont, g);
                            // Same baseline rule as the non-wrapping branch: every fragment's
                            // baseline sits at drawY + maxAscent.
                            float fragY = drawY + maxAscent - fragAscent;
                            float fragWidth = 0f;

                            if (charSpacing == 0f)
                            {
                                g.DrawString(frag.Text, fragFont, brush, drawX, fragY, TypographicFormat);
                                SizeF size = g.MeasureString(frag.Text, fragFont, int.MaxValue, TypographicFormat);
                                fragWidth = size.Width;
                            }
                            else
                            {
                                float runX = drawX;
                                foreach (char ch in frag.Text)
                                {
                                    string s = ch.ToString();
                                    g.DrawString(s, fragFont, brush, (float)runX, (float)fragY, TypographicFormat);
                                    SizeF size = g.MeasureString(s, fragFont, int.MaxValue, TypographicFormat);
                                    float charWidth = (float)size.Width;
                                    runX += charWidth + charSpacing;
                                    fragWidth += charWidth + charSpacing;
                                }
                                if (frag.Text.Length > 0) fragWidth -= charSpacing;
                            }

                            // Records the link area from the line top over the full line height,
                            // in zoomed screen coordinates.
                            if (!string.IsNullOrEmpty(frag.LinkDestination))
                                _linkRects.Add(new LinkRect { Rect = new RectangleF(drawX, drawY, fragWidth, lineHeight), Url = frag.LinkDestination });
                            drawX += fragWidth;
                        }
                    }
                    drawY += lineHeight;
                }
            }
        }

        /// <summary>
        /// Draws a fixed black 2-pixel line under the annotation bounds and ignores the
        /// annotation's color and line width.
        /// </summary>
        private void DrawUnderlineAnnotation(Graphics g, Annotation ann)
        {
            using (Pen pen = new Pen(Color.Black, 2))
            {
                // The 2-pixel gap below the bounds is in screen pixels and does not change with
                // zoom.
                g.DrawLine(pen,
                    ann.Bounds.X * _zoom,
                    ann.Bounds.Y * _zoom + (ann.Bounds.Height * _zoom) + 2,
                    ann.Bounds.X * _zoom + (ann.Bounds.Width * _zoom),
                    ann.Bounds.Y * _zoom + (ann.Bounds.Height * _zoom) + 2);
            }
        }

        /// <summary>
        /// Draws a straight line between the stored start and end points using the annotation's
        /// color, zoomed width and dash style.
        /// </summary>
        private void DrawLineAnnotation(Graphics g, Annotation ann)
        {
            // Zoomed coordinates are truncated to whole pixels.
            Point p1 = new Point((int)(ann.StartPoint.X * _zoom), (int)(ann.StartPoint.Y * _zoom));
            Point p2 = new Point((int)(ann.EndPoint.X * _zoom), (int)(ann.EndPoint.Y * _zoom));
            float width = ann.LineWidth * _zoom;

            using (Pen pen = new Pen(ann.Color, width))
            {
                pen.DashStyle = ann.LineDashStyle;
                g.DrawLine(pen, p1, p2);
            }
        }

        private void DrawImageAnnotation(Graphics g, Annotation ann)
        {
            // No image bytes means nothing is drawn.
            if (ann.ImageData == null || ann.ImageData.Length == 0) return;

            // The image is decoded from the byte array on every paint. Any failure, such as bytes
            // that are not an image, is caught and simply leaves the image undrawn.
            try
            {
                using (MemoryStream ms = new MemoryStream(ann.ImageData))
                using (Image img = Image.FromStream(ms))
                {
                    Rectangle rect = new Rectangle(
                        (int)(ann.Bounds.X * _zoom),
                        (int)(ann.Bounds.Y * _zoom),
                        (int)(ann.Bounds.Width * _zoom),
                        (int)(ann.Bounds.Height * _zoom));

                    // The image is stretched to fill the zoomed bounds, whatever its own aspect
                    // ratio.
                    g.DrawImage(img, rect);

                    // The border is drawn after the image, so it sits on top of the image edges.
                    if (ann.UseBorder)
                    {
                        float borderWidth = ann.BorderWidth * _zoom;
                        using (Pen borderPen = new Pen(ann.BorderColor, borderWidth))
                        {
                            g.DrawRectangle(borderPen, rect);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws watermark text either tiled across the whole picture box or once at its center,
        /// rotated by WatermarkRotation.
        /// </summary>
        private void DrawWatermarkAnnotation(Graphics g, Annotation ann)
        {
            try
            {
                // Unlike text annotations, the watermark font is scaled by _zoom only, without
                // DisplayScale.
                float fontSize = ann.WatermarkFontSize * _zoom;
                // The alpha is the opacity times WATERMARK_OPACITY_MULTIPLIER. Color.FromArgb
                // throws if the result is outside 0–255, and the catch below then replaces the
                // watermark with an error message.
                using (Font font = new Font("Arial", fontSize, FontStyle.Regular))
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(
                    (int)(ann.WatermarkOpacity * WATERMARK_OPACITY_MULTIPLIER),
                    ann.Color)))
                {
                    if (ann.WatermarkTileMode)
                    {
                        DrawTiledWatermark(g, ann, font, brush);
                    }
                    else
                    {
                        DrawCenteredWatermark(g, ann, font, brush);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while drawing the watermark, including an invalid font size or
                // alpha, is shown as red error text at the top-left corner instead.
                using (Font font = new Font("Arial", 20))
                using (SolidBrush brush = new SolidBrush(Color.Red))
                {
                    g.DrawString("Ошибка: " + ex.Message, font, brush, 10, 10);
                }
            }
        }

        /// <summary>
        /// Repeats the text over the whole picture box area starting at its origin, not over the
        /// page bounds. Each tile is rotated about its own top-left corner.
        /// </summary>
        private void DrawTiledWatermark(Graphics g, Annotation ann, Font font, SolidBrush brush)
        {
            SizeF textSize = g.MeasureString(ann.Text, font);
            // Tiles are spaced 1.5 text widths apart horizontally and 2 text heights apart
            // vertically.
            float step = textSize.Width * 1.5f;
            float vStep = textSize.Height * 2;
            // A zero step would never advance the loops, so zero-size text returns early.
            if (step <= 0 || vStep <= 0) return;

            for (float x = 0; x < _pictureBox.Width; x += step)
            {
                for (float y = 0; y < _pictureBox.Height; y += vStep)
                {
                    // Resetting before each tile stops rotations from adding up from one tile to
                    // the next. This also drops any transform the Graphics had before the call.
                    g.ResetTransform();
                    g.TranslateTransform(x, y);
                    g.RotateTransform(ann.WatermarkRotation);
                    g.DrawString(ann.Text, font, brush, 0, 0);
                }
            }

            // Leaves the Graphics with the identity transform for the drawing that follows.
            g.ResetTransform();
        }

        /// <summary>
        /// Rotates the text around the center of the picture box, not the page, and leaves an
        /// identity transform afterward.
        /// </summary>
        private void DrawCenteredWatermark(Graphics g, Annotation ann, Font font, SolidBrush brush)
        {
            SizeF textSize = g.MeasureString(ann.Text, font);
            // Width and Height are integers, so halving them drops any odd pixel.
            float centerX = _pictureBox.Width / 2;
            float centerY = _pictureBox.Height / 2;

            g.ResetTransform();
            g.TranslateTransform(centerX, centerY);
            g.RotateTransform(ann.WatermarkRotation);
            // Offsetting by half the measured size puts the middle of the text on the rotation
            // center.
            g.DrawString(ann.Text, font, brush, -textSize.Width / 2, -textSize.Height / 2);
            g.ResetTransform();
        }

        /// <summary>
        /// Draws a diamond, ellipse, rounded rectangle or triangle inside the zoomed, truncated
        /// bounds, either filled and outlined or outline-only.
        /// </summary>
        private void DrawShapeAnnotation(Graphics g, Annotation ann)
        {
            Rectangle rect = new Rectangle(
                (int)(ann.Bounds.X * _zoom),
                (int)(ann.Bounds.Y * _zoom),
                (int)(ann.Bounds.Width * _zoom),
                (int)(ann.Bounds.Height * _zoom));

            float width = ann.LineWidth * _zoom;

            using (Pen pen = new Pen(ann.Color, width))
            {
                if (ann.IsFilled)
                {
                    // FillOpacity is the alpha of the fill and must lie in 0–255 for
                    // Color.FromArgb. The fill uses the same color as the outline.
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(ann.FillOpacity, ann.Color)))
                    {
                        DrawShapeWithFill(g, ann, rect, pen, brush);
                    }
                }
                else
                {
                    DrawShapeOutline(g, ann, rect, pen);
                }
            }
        }

        /// <summary>
        /// Fills each shape before drawing its outline, so the outline stays visible on top of the
        /// fill.
        /// </summary>
        private void DrawShapeWithFill(Graphics g, Annotation ann, Rectangle bounds, Pen pen, SolidBrush brush)
        {
            // Shape types without a case here draw nothing.
            switch (ann.ShapeType)
            {
                case ShapeType.Diamond:
                    Point[] diamondPoints = GetDiamondPoints(bounds);
                    g.FillPolygon(brush, diamondPoints);
                    g.DrawPolygon(pen, diamondPoints);
                    break;

                case ShapeType.Ellipse:
                    g.FillEllipse(brush, bounds);
                    g.DrawEllipse(pen, bounds);
                    break;

                case ShapeType.RoundedRectangle:
                    DrawRoundedRectangle(g, bounds, ann.CornerRadius * _zoom, pen, brush, true);
                    break;

                case ShapeType.Triangle:
                    Point[] trianglePoints = GetTrianglePoints(bounds, ann.TriangleOrientation);
                    g.FillPolygon(brush, trianglePoints);
                    g.DrawPolygon(pen, trianglePoints);
                    break;
            }
        }

        /// <summary>
        /// Outline-only version of the same switch. Unlisted shape types draw nothing here either.
        /// </summary>
        private void DrawShapeOutline(Graphics g, Annotation ann, Rectangle bounds, Pen pen)
        {
            switch (ann.ShapeType)
            {
                case ShapeType.Diamond:
                    Point[] diamondPoints = GetDiamondPoints(bounds);
                    g.DrawPolygon(pen, diamondPoints);
                    break;

                case ShapeType.Ellipse:
                    g.DrawEllipse(pen, bounds);
                    break;

                case ShapeType.RoundedRectangle:
                    DrawRoundedRectangle(g, bounds, ann.CornerRadius * _zoom, pen, null, false);
                    break;

                case ShapeType.Triangle:
                    Point[] trianglePoints = GetTrianglePoints(bounds, ann.TriangleOrientation);
                    g.DrawPolygon(pen, trianglePoints);
                    break;
            }
        }

        /// <summary>
        /// Uses the midpoints of the four edges, clockwise from the top. Example: bounds (10, 20,
        /// 100, 50) give (60,20), (110,45), (60,70), (10,45), with integer halves.
        /// </summary>
        private Point[] GetDiamondPoints(Rectangle bounds)
        {
            return new Point[]
            {
                new Point(bounds.X + bounds.Width / 2, bounds.Y),
                new Point(bounds.X + bounds.Width, bounds.Y + bounds.Height / 2),
                new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height),
                new Point(bounds.X, bounds.Y + bounds.Height / 2)
            };
        }

        /// <summary>
        /// Puts the apex at the midpoint of the edge named by the orientation, with the base along
        /// the opposite edge.
        /// </summary>
        private Point[] GetTrianglePoints(Rectangle bounds, TriangleOrientation orientation)
        {
            int centerX = bounds.X + bounds.Width / 2;
            int centerY = bounds.Y + bounds.Height / 2;

            switch (orientation)
            {
                case TriangleOrientation.Top:
                    return new Point[]
                    {
                        new Point(centerX, bounds.Y),
                        new Point(bounds.X + bounds.Width, bounds.Y + bounds.Height),
                        new Point(bounds.X, bounds.Y + bounds.Height)
                    };

                case TriangleOrientation.Bottom:
                    return new Point[]
                    {
                        new Point(centerX, bounds.Y + bounds.Height),
                        new Point(bounds.X, bounds.Y),
                        new Point(bounds.X + bounds.Width, bounds.Y)
                    };

                case TriangleOrientation.Left:
                    return new Point[]
                    {
                        new Point(bounds.X, centerY),
                        new Point(bounds.X + bounds.Width, bounds.Y),
                        new Point(bounds.X + bounds.Width, bounds.Y + bounds.Height)
                    };

                case TriangleOrientation.Right:
                    return new Point[]
                    {
                        new Point(bounds.X + bounds.Width, centerY),
                        new Point(bounds.X, bounds.Y),
                        new Point(bounds.X, bounds.Y + bounds.Height)
                    };

                // An unknown orientation yields an empty point array.
                default:
                    return new Point[0];
            }
        }

        /// <summary>
        /// Builds a closed path from four corner arcs, fills it when requested and always outlines
        /// it.
        /// </summary>
        private void DrawRoundedRectangle(Graphics g, Rectangle bounds, float radius,
            Pen pen, SolidBrush brush, bool filled)
        {
            try
            {
                // Clamps the radius to half the shorter side, computed with integer division.
                // Example: bounds 100 by 40 and radius 30 give r = 20. The radius is also raised
                // to at least 1.
                float maxRadius = Math.Min(bounds.Width, bounds.Height) / 2;
                float r = radius;

                if (r > maxRadius)
                    r = maxRadius;

                if (r < 1)
                    r = 1;

                using (GraphicsPath path = new GraphicsPath())
                {
                    // Each arc uses an r-by-r box, so r acts as the corner's diameter and the
                    // visible rounding has radius r/2.
                    path.AddArc(bounds.X, bounds.Y, r, r, 180, 90);
                    path.AddArc(bounds.Right - r, bounds.Y, r, r, 270, 90);
                    path.AddArc(bounds.Right - r, bounds.Bottom - r, r, r, 0, 90);
                    path.AddArc(bounds.X, bounds.Bottom - r, r, r, 90, 90);
                    path.CloseFigure();

                    if (filled)
                    {
                        g.FillPath(brush, path);
                    }
                    g.DrawPath(pen, path);
                }
            }
            catch (Exception)
            {
                // If building or drawing the path throws, a plain rectangle with the same fill and
                // outline is drawn instead.
                if (filled)
                {
                    g.FillRectangle(brush, bounds);
                }
                g.DrawRectangle(pen, bounds);
            }
        }

        /// <summary>
        /// Draws the current page's number only when numbering settings exist and are enabled. The
        /// number counts only active pages.
        /// </summary>
        private void DrawPageNumbers(Graphics g)
        {
            if (_document?.Metadata?.PageNumbering == null) return;

            var settings = _document.Metadata.PageNumbering;
            if (!settings.Enabled) return;

            // Получаем размер текущей страницы из метаданных (а не из рендерера!)
            float pageWidthPt, pageHeightPt;
            // Page size comes first from the metadata, then from the renderer if it has that page,
            // and otherwise a fixed 595 by 842 points is used.
            var sizeInfo = _document.Metadata.GetPageSize(_currentPage);
            if (sizeInfo != null)
            {
                pageWidthPt = sizeInfo.Width;
                pageHeightPt = sizeInfo.Height;
            }
            else if (_renderer != null && _currentPage < _renderer.PageCount)
            {
                var sizeF = _renderer.GetPageSize(_currentPage);
                pageWidthPt = sizeF.Width;
                pageHeightPt = sizeF.Height;
            }
            else
            {
                pageWidthPt = 595;
                pageHeightPt = 842;
            }

            // Определяем номер в последовательном порядке (только активные страницы)
            int activeIndex = GetActivePagesInOrder().IndexOf(_currentPage) + 1;
            // The number is the page's position among active pages, starting at 1. Example: active
            // pages [0, 2, 3] and current page 2 give 2. A page missing from that list gets
            // IndexOf -1, which becomes 0, so nothing is drawn.
            if (activeIndex <= 0) return; // страница неактивна — не рисуем

            // settings.Format is a composite format string, and the active index is passed to it
            // as argument 0.
            string pageNumberText = string.Format(settings.Format, activeIndex);

            // Масштабируем размер шрифта под текущий масштаб
            float scale = _zoom * DisplayScale;
            // As for text annotations, the font scales with _zoom and DisplayScale, while the
            // margin and positions scale with _zoom only.
            float scaledFontSize = settings.FontSize * scale;

            using (Font font = new Font(settings.FontName, scaledFontSize, FontStyle.Regular))
            using (SolidBrush brush = new SolidBrush(settings.Color))
            {
                SizeF textSize = g.MeasureString(pageNumberText, font);
                // The 20-unit margin is in page units, so it grows with zoom.
                float margin = 20 * _zoom;
                float pageWidth = pageWidthPt * _zoom;
                float pageHeight = pageHeightPt * _zoom;

                float x;
                // Any alignment other than Left or Right centers the number.
                switch (settings.Alignment)
                {
                    case TextAlignment.Left: x = margin; break;
                    case TextAlignment.Right: x = pageWidth - textSize.Width - margin; break;
                    default: x = (pageWidth - textSize.Width) / 2; break;
                }

                float y;
                if (settings.VerticalPosition == PageNumberPosition.Top)
                    y = margin;
                else
                    y = pageHeight - textSize.Height - margin;

                // The background rectangle extends 2 pixels beyond the text on every side and is
                // skipped for a transparent color.
                if (settings.UseBackground && settings.BackgroundColor != Color.Transparent)
                {
                    using (SolidBrush bgBrush = new SolidBrush(settings.BackgroundColor))
                    {
                        g.FillRectangle(bgBrush, x - 2, y - 2, textSize.Width + 4, textSize.Height + 4);
                    }
                }

                g.DrawString(pageNumberText, font, brush, x, y);
            }
        }

        /// <summary>
        /// Covers the selected area with an empty replacement in the background color, then draws
        /// the new text at the selection's top-left corner and records it as a text annotation.
        /// </summary>
        public void ReplaceSelectedText(string newText, Color backColor, Color textColor, float fontSize, string fontName)
        {
            // Selections 5 pixels or smaller in either direction are treated as no selection, and
            // the user is asked to select an area.
            if (_currentSelection.Width > 5 && _currentSelection.Height > 5)
            {
                // Converts screen pixels back to page units. Example: at zoom 2, a selection
                // starting at x = 100 maps to 50.
                float pdfX = _currentSelection.X / _zoom;
                float pdfY = _currentSelection.Y / _zoom;
                float pdfWidth = _currentSelection.Width / _zoom;
                float pdfHeight = _currentSelection.Height / _zoom;
                RectangleF pdfRect = new RectangleF(pdfX, pdfY, pdfWidth, pdfHeight);

                // The first editor call passes empty text with backColor as its color over the
                // whole selected rectangle.
                var replacement = new TextReplacement
                {
                    PageNumber = _currentPage,
                    Position = pdfRect,
                    NewText = "",
                    TextColor = backColor,
                    FontSize = fontSize,
                    FontName = fontName
                };
                _editor.ReplaceText(replacement);

                PointF pdfPos = new PointF(_currentSelection.X / _zoom, _currentSelection.Y / _zoom);
                var settings = new TextSettings
                {
                    Text = newText,
                    Color = textColor,
                    FontName = fontName,
                    FontSize = fontSize,
                    Bold = false,
                    Italic = false,
                    Underline = false,
                    CharacterSpacing = 0,
                    Alignment = TextAlignment.Left
                };
                // The second call draws the new text with plain left-aligned settings at the
                // selection's top-left.
                _editor.DrawText(_currentPage, pdfPos, settings);

                // The annotation's size is a fixed 200 by 50 screen pixels turned into page units,
                // so its page size depends on the zoom at the time of the call.
                Annotation ann = new Annotation
                {
                    PageNumber = _currentPage,
                    Bounds = new RectangleF(pdfPos.X, pdfPos.Y, 200 / _zoom, 50 / _zoom),
                    Color = textColor,
                    Text = newText,
                    Type = AnnotationType.Text,
                    CreatedAt = DateTime.Now,
                    FontName = fontName,
                    FontSize = fontSize,
                    FontBold = false,
                    FontItalic = false,
                    FontUnderline = false,
                    CharacterSpacing = 0,
                    TextAlignment = TextAlignment.Left
                };
                _document.Annotations.Add(ann);

                // Clearing the selection before repainting removes its outline and means the next
                // replacement needs a new selection.
                _currentSelection = Rectangle.Empty;
                RenderCurrentPage();
            }
            else
            {
                CustomMessageBox.Show("Сначала выделите область мышкой", "Информация",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Inserts text at the last click position. It draws the text through _editor and then
        /// records a matching annotation, along with its precomputed lines.
        /// </summary>
        public void AddText(TextSettings settings)
        {
            // Point.Empty is the "no click yet" marker, so a click exactly at (0, 0) is also
            // treated as no click.
            if (_lastClickPosition == Point.Empty)
            {
                CustomMessageBox.Show("Сначала кликните мышкой в нужное место", "Информация",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // The click position is in screen pixels and is divided by _zoom to get page
                // units.
                PointF pdfPos = new PointF(_lastClickPosition.X / _zoom, _lastClickPosition.Y / _zoom);
                _editor.DrawText(_currentPage, pdfPos, settings);

                // Разбиваем текст на строки (учитываем авто-перенос, если есть)
                List<string> lines;
                // Wrapped lines are computed for a fixed 200-pixel box and stored in the
                // annotation as TextLines.
                if (settings.AutoWrap)
                {
                    float boxWidth = 200f; // фиксированная ширина текстового блока (в пикселях UI)
                    lines = BuildLinesFromText(settings.Text, boxWidth, settings.FontName, settings.FontSize,
                                               settings.Bold, settings.Italic, settings.Underline);
                }
                else
                {
                    // Without wrapping, lines split on CRLF or LF, keeping empty lines. Null text
                    // gives an empty list.
                    lines = settings.Text?.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList() ?? new List<string>();
                }

                // The bounds are a fixed 200 by 50 screen pixels converted to page units, and all
                // text settings are copied onto the annotation.
                Annotation ann = new Annotation
                {
                    PageNumber = _currentPage,
                    Bounds = new RectangleF(pdfPos.X, pdfPos.Y, 200 / _zoom, 50 / _zoom),
                    Color = settings.Color,
                    Text = settings.Text,
                    Type = AnnotationType.Text,
                    CreatedAt = DateTime.Now,
                    FontName = settings.FontName,
                    FontSize = settings.FontSize,
                    FontBold = settings.Bold,
                    FontItalic = settings.Italic,
                    FontUnderline = settings.Underline,
                    CharacterSpacing = settings.CharacterSpacing,
                    TextAlignment = settings.Alignment,
                    LinkDestination = settings.LinkDestination,
                    ExportAsGraphics = settings.ExportAsGraphics,
                    AutoWrap = settings.AutoWrap,          // ← сохраняем
                    TextLines = lines                       // ← сохраняем вычисленные строки
                };

                _document.Annotations.Add(ann);
                // The annotation is saved to JSON and the page is repainted after the annotation
                // is added, so both include the new text.
                _document.SaveAnnotationsToJson();
                RenderCurrentPage();
                // Clearing the click position means each insertion needs a fresh click.
                _lastClickPosition = Point.Empty;
                _isModified = true;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                RebuildSelectableList();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ошибка вставки текста: " + ex.Message, "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only checks that a document with pages is open and shown, then raises RequestNoteMode.
        /// Creating the note itself is left to whoever handles that event.
        /// </summary>
        public void AddNote()
        {
            if (_pictureBox.Image == null || _document == null || _document.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            RequestNoteMode?.Invoke(this, EventArgs.Empty);
        }
    }
}
