/*
 * Renders each kind of annotation onto a Graphics surface in zoomed view coordinates: text boxes
 * (anchor marker, background, per-side border, text), underlines, lines, images, watermarks and
 * shapes. Each drawer multiplies the annotation's Bounds, points and widths by _zoom, and text
 * font sizes are also multiplied by DisplayScale. Text with Fragments goes through
 * DrawTextWithFragments. That method groups fragments into lines, by '\n' only or also by box
 * width when AutoWrap is set, then aligns each line on a shared baseline. It appends a LinkRect to
 * _linkRects for every linked piece it draws. Shape drawing dispatches by ShapeType to fill or
 * outline helpers backed by small geometry helpers, and the watermark helpers reset the Graphics
 * transform when done.
 */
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
        /// Draws a text annotation in layers, in this order: link anchor marker, background fill,
        /// border sides, then text, so the text sits on top of the fill and border. Only the text
        /// step is inside the try block. If it fails, for example because a font cannot be created,
        /// the layers already drawn stay and the rest of the text is skipped silently.
        /// </summary>
        private void DrawTextAnnotation(Graphics g, Annotation ann)
        {
            // Рисуем маркер-якорь, если аннотация является ссылкой
            if (!ann.IsImportedFromPdf && !string.IsNullOrEmpty(ann.LinkDestination))
            {
                // The marker glyph size follows zoom, so at _zoom 2 the glyph is drawn at size 24.
                float markerSize = 12 * _zoom;

                // Places the marker left of the box with a gap of 5 zoomed units and centres it
                // vertically. With _zoom 1, Bounds X 100, Y 50, Height 30 and markerSize 12, icon
                // is (100 - 12 - 5, 50 + (30 - 12) / 2) = (83, 59).
                PointF icon = new PointF(
                    ann.Bounds.X * _zoom - markerSize - 5 * _zoom,
                    ann.Bounds.Y * _zoom + (ann.Bounds.Height * _zoom - markerSize) / 2
                );

                // The font and brush are created for this one draw and disposed straight after it.
                using (var markerFont = new Font("Segoe UI Symbol", markerSize))
                {
                    using (var markerBrush = new SolidBrush(Color.FromArgb(100, 100, 255)))
                    {
                        g.DrawString("⚓", markerFont, markerBrush, icon.X, icon.Y);
                    }
                }
            }

            // Фон (заливка)
            if (ann.UseBackground && ann.BackgroundColor != Color.Transparent)
            {
                // Color.Transparent is compared by value first. This alpha check also skips fully
                // transparent colours that do not compare equal to it, such as one built with
                // FromArgb and alpha 0.
                if (ann.BackgroundColor.A > 0)
                {
                    // Fill coordinates are truncated to whole pixels, while the border below uses
                    // float coordinates, so the two edges can differ by less than a pixel.
                    Rectangle bgRect = new Rectangle(
                        (int)(ann.Bounds.X * _zoom),
                        (int)(ann.Bounds.Y * _zoom),
                        (int)(ann.Bounds.Width * _zoom),
                        (int)(ann.Bounds.Height * _zoom)
                    );

                    using (var brush = new SolidBrush(ann.BackgroundColor))
                    {
                        g.FillRectangle(brush, bgRect);
                    }
                }
            }

            // Рамка (по отдельным сторонам)
            if (ann.UseBorder && ann.BorderWidth > 0)
            {
                RectangleF borderRect = new RectangleF(
                    ann.Bounds.X * _zoom,
                    ann.Bounds.Y * _zoom,
                    ann.Bounds.Width * _zoom,
                    ann.Bounds.Height * _zoom
                );
                // Pen width scales with zoom, and GDI+ centres the pen on each line, so half the
                // border width falls outside the box.
                float scaledBorderWidth = ann.BorderWidth * _zoom;
                using (Pen borderPen = new Pen(ann.BorderColor, scaledBorderWidth))
                {
                    // Each side is a separate line, so any combination of the four sides can be
                    // shown independently.
                    if (ann.BorderTop)
                        g.DrawLine(borderPen, borderRect.Left, borderRect.Top, borderRect.Right, borderRect.Top);
                    if (ann.BorderBottom)
                        g.DrawLine(borderPen, borderRect.Left, borderRect.Bottom, borderRect.Right, borderRect.Bottom);
                    if (ann.BorderLeft)
                        g.DrawLine(borderPen, borderRect.Left, borderRect.Top, borderRect.Left, borderRect.Bottom);
                    if (ann.BorderRight)
                        g.DrawLine(borderPen, borderRect.Right, borderRect.Top, borderRect.Right, borderRect.Bottom);
                }
            }

            // Текст и фрагменты
            try
            {
                // Если есть фрагменты - используем их
                if (ann.Fragments != null && ann.Fragments.Count > 0)
                {
                    // Fragments take precedence. When present, Text and TextLines are not used for
                    // drawing, and the method returns after the fragment layout.
                    DrawTextWithFragments(g, ann);
                    return;
                }

                // Иначе рисуем обычный однолинейный/многострочный текст (fallback)
                if (string.IsNullOrEmpty(ann.Text) && (ann.TextLines == null || ann.TextLines.Count == 0))
                    return;

                // Style flags are OR-combined, so bold, italic and underline can all be set
                // together.
                FontStyle fontStyle = FontStyle.Regular;
                if (ann.FontBold) fontStyle |= FontStyle.Bold;
                if (ann.FontItalic) fontStyle |= FontStyle.Italic;
                if (ann.FontUnderline) fontStyle |= FontStyle.Underline;

                // Defaults are Arial and 12 points when the annotation has no name or a
                // non-positive size.
                string fontName = string.IsNullOrEmpty(ann.FontName) ? "Arial" : ann.FontName;
                float fontSize = ann.FontSize > 0 ? ann.FontSize : 12;

                // Используем DisplayScale для масштабирования шрифта
                float scaledFontSize = fontSize * _zoom * DisplayScale;

                // Example: FontSize 10, _zoom 1.5 and DisplayScale 1 give a 15-point font. With
                // LineSpacing 1.2, effectiveLineHeight is 10 × 1.2 × 1.5 = 18.
                using (Font font = new Font(fontName, scaledFontSize, fontStyle))
                using (SolidBrush brush = new SolidBrush(ann.Color))
                {
                    // Рисуем строки с учетом межстрочного расстояния (UX-3.2)
                    float effectiveLineHeight = ((fontSize > 0 ? fontSize : 12) * ann.LineSpacing) * _zoom;
                    // Spacing scales with zoom. At zero, each line is measured and drawn as a
                    // whole string rather than one character at a time.
                    float charSpacing = ann.CharacterSpacing * _zoom;
                    float boxWidth = ann.Bounds.Width * _zoom;

                    // Отрисовка строки с поддержкой интервалов и выравнивания
                    void DrawLineWithSpacing(string text, float x, float y)
                    {
                        // DrawLineWithSpacing captures g, font, brush, charSpacing and boxWidth
                        // from the enclosing scope, so it is only valid inside this using block.
                        // Empty lines return before any measuring.
                        if (string.IsNullOrEmpty(text)) return;

                        float totalWidth = 0;
                        if (charSpacing == 0)
                        {
                            SizeF textSize = g.MeasureString(text, font);
                            totalWidth = textSize.Width;
                        }
                        else
                        {
                            // With spacing, the width is the sum of the glyph widths plus one gap
                            // between each pair. Three glyphs 10 wide with spacing 2 give
                            // 10+2+10+2+10+2 − 2 = 34.
                            foreach (char c in text)
                            {
                                SizeF charSize = g.MeasureString(c.ToString(), font);
                                totalWidth += charSize.Width + charSpacing;
                            }
                            if (text.Length > 0)
                                totalWidth -= charSpacing;
                        }

                        float boundsX = ann.Bounds.X * _zoom;

                        float alignX = boundsX;
                        // Left, and any other value, keeps the box's left edge. For a box 200 wide
                        // and text 120 wide, Center starts at boundsX + 40 and Right at boundsX +
                        // 80. Text wider than the box gives a negative offset and starts left of
                        // the box.
                        if (ann.TextAlignment == PelsaTor.Models.TextAlignment.Center)
                        {
                            alignX = boundsX + (boxWidth - totalWidth) / 2f;
                        }
                        else if (ann.TextAlignment == PelsaTor.Models.TextAlignment.Right)
                        {
                            alignX = boundsX + boxWidth - totalWidth;
                        }

                        // Without spacing the string is drawn in one call, matching the
                        // single-call measurement used for alignment above.
                        if (charSpacing == 0)
                        {
                            g.DrawString(text, font, brush, alignX, y);
                            return;
                        }

                        // Per-character drawing advances by each glyph's measured width plus
                        // spacing, mirroring the width sum above, so the aligned extent matches
                        // what is drawn.
                        float currentX = alignX;
                        foreach (char c in text)
                        {
                            string charStr = c.ToString();
                            SizeF charSize = g.MeasureString(charStr, font);
                            g.DrawString(charStr, font, brush, currentX, y);
                            currentX += charSize.Width + charSpacing;
                        }
                    }

                    // TextLines is used in preference to Text. Every entry advances Y by
                    // effectiveLineHeight even when empty, so blank entries leave blank rows.
                    if (ann.TextLines != null && ann.TextLines.Count > 0)
                    {
                        float currentLineY = ann.Bounds.Y * _zoom;
                        foreach (var line in ann.TextLines)
                        {
                            if (!string.IsNullOrEmpty(line))
                            {
                                DrawLineWithSpacing(line, ann.Bounds.X * _zoom, currentLineY);
                            }
                            currentLineY += effectiveLineHeight;
                        }
                    }
                    else if (!string.IsNullOrEmpty(ann.Text))
                    {
                        // Plain Text is drawn once, starting at the box's top edge.
                        DrawLineWithSpacing(ann.Text, ann.Bounds.X * _zoom, ann.Bounds.Y * _zoom);
                    }
                }
            }
            catch (Exception)
            {
                // Игнорируем ошибки рисования
            }
        }

        /// <summary>
        /// Lays out rich-text fragments inside the annotation box and draws them. Each fragment can
        /// override bold, italic, underline, colour, size and link, but all share the annotation's
        /// font family, LineSpacing and CharacterSpacing. Layout has two phases. First, fragments
        /// are regrouped into lines of copied pieces. Then each line is measured for height,
        /// baseline and width, aligned, and drawn piece by piece from left to right.
        /// </summary>
        private void DrawTextWithFragments(Graphics g, Annotation ann)
        {
            // Also guards direct calls, since the caller has already checked for fragments.
            if (ann.Fragments == null || ann.Fragments.Count == 0) return;

            string fontName = string.IsNullOrEmpty(ann.FontName) ? "Arial" : ann.FontName;
            float baseSize = ann.FontSize > 0 ? ann.FontSize : 12;

            // Масштаб для визуализации с учетом DPI-скейла
            float displayScale = DisplayScale;

            // ЛОГИКА МЕЖСТРОЧНОГО РАССТОЯНИЯ (UX-3.2)
            float effectiveLineHeight = (baseSize * ann.LineSpacing) * _zoom;

            // RectangleF is a struct, so bounds is a copy, and it is reassigned from ann.Bounds
            // before each later use.
            RectangleF bounds = ann.Bounds;
            float boxWidth = bounds.Width * _zoom; // Доступная ширина для wrap/align

            // === Межбуквенный интервал (UX-3.1) ===
            float charSpacing = ann.CharacterSpacing * _zoom;

            // Вспомогательная функция для создания шрифта фрагмента
            Font CreateFontForFragment(TextFragment frag)
            {
                // CreateFontForFragment builds a new Font on every call, and every caller wraps it
                // in using. The same fragment's font is created separately for metrics, width and
                // drawing. Example: base 12, fragment FontSize 18, _zoom 1 and displayScale 1.25
                // give 22.5.
                FontStyle fStyle = FontStyle.Regular;
                if (frag.Bold) fStyle |= FontStyle.Bold;
                if (frag.Italic) fStyle |= FontStyle.Italic;
                if (frag.Underline) fStyle |= FontStyle.Underline;

                // A null fragment size falls back to the annotation's base size before scaling.
                float currentSize = (frag.FontSize ?? baseSize) * _zoom * displayScale;
                return new Font(fontName, currentSize, fStyle);
            }

            float GetLineHeight(List<TextFragment> lineFrags)
            {
                // A line's height comes from the largest point size among its fragments, and is
                // never less than the base size. Base 12, fragments of 10 and 20, LineSpacing 1.5
                // and _zoom 1 give 20 × 1.5 = 30. An empty list returns the base height, which
                // spaces blank lines in the wrapped path.
                float maxFontSize = baseSize;
                foreach (var f in lineFrags)
                {
                    float fSize = f.FontSize ?? baseSize;
                    if (fSize > maxFontSize) maxFontSize = fSize;
                }
                return (maxFontSize * ann.LineSpacing) * _zoom;
            }

            // Измерение ширины с TypographicFormat для высокой точности
            float MeasureTextWidth(string text, Font font)
            {
                // Measures with unlimited layout width, so the measurement never wraps. It uses
                // TypographicFormat, the same format used for drawing, so measured and drawn
                // widths agree.
                if (string.IsNullOrEmpty(text)) return 0;
                if (charSpacing == 0)
                {
                    return g.MeasureString(text, font, int.MaxValue, TypographicFormat).Width;
                }
                else
                {
                    // Sums the glyph widths with a gap after each glyph, then removes the trailing
                    // gap. "ab" with widths 8 and 9 and spacing 3 gives 8+3+9+3−3 = 20.
                    float w = 0;
                    foreach (char c in text)
                    {
                        w += g.MeasureString(c.ToString(), font, int.MaxValue, TypographicFormat).Width + charSpacing;
                    }
                    w -= charSpacing;
                    return w;
                }
            }

            // Without AutoWrap, lines break only at '\n' characters inside fragment text, and a
            // long line simply runs past the box edge.
            if (!ann.AutoWrap)
            {
                // Сначала разбиваем фрагменты по \n, затем отрисовываем
                var paragraphLines = new List<List<TextFragment>>();
                // currentLineFragments collects pieces until a '\n' closes the line. A fragment
                // can close several lines, and the next fragment continues whichever line is still
                // open.
                var currentLineFragments = new List<TextFragment>();

                foreach (var frag in ann.Fragments)
                {
                    // Null or empty fragments contribute neither text nor line breaks.
                    if (string.IsNullOrEmpty(frag.Text)) continue;

                    // "ab\ncd" splits to ["ab","cd"], and "ab\n" to ["ab",""], which closes the
                    // line and opens an empty one. "\n\n" closes two lines, the second of them
                    // empty.
                    string[] lines = frag.Text.Split(new[] { '\n' }, StringSplitOptions.None);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (i > 0)
                        {
                            // Every piece after the first starts a new line, so the line collected
                            // so far is closed even when it is empty, which records a blank row.
                            paragraphLines.Add(currentLineFragments);
                            currentLineFragments = new List<TextFragment>();
                        }
                        // Pieces are copied into new fragments, so splitting never alters
                        // ann.Fragments. Empty pieces are dropped but have already counted as line
                        // boundaries.
                        if (!string.IsNullOrEmpty(lines[i]))
                        {
                            currentLineFragments.Add(new TextFragment
                            {
                                Text = lines[i],
                                Bold = frag.Bold,
                                Italic = frag.Italic,
                                Underline = frag.Underline,
                                Color = frag.Color,
                                LinkDestination = frag.LinkDestination, // Передаем ссылку
                                FontSize = frag.FontSize
                            });
                        }
                    }
                }

                // The last open line is kept only if it has content, so a trailing '\n' adds no
                // blank row at the end.
                if (currentLineFragments.Count > 0)
                {
                    paragraphLines.Add(currentLineFragments);
                }

                bounds = ann.Bounds;
                // currentY is the top of the current line in view coordinates and moves down line
                // by line.
                float currentY = bounds.Y * _zoom;

                foreach (var lineFrags in paragraphLines)
                {
                    // Blank rows advance by the base line height, because they have no fragments
                    // to size them.
                    if (lineFrags.Count == 0)
                    {
                        currentY += effectiveLineHeight;
                        continue;
                    }

                    // One pass finds the largest point size, used for line height, and the largest
                    // font ascent, used for the shared baseline.
                    float maxFontSize = baseSize;
                    float maxAscent = 0;
                    foreach (var f in lineFrags)
                    {
                        float fSize = f.FontSize ?? baseSize;
                        if (fSize > maxFontSize) maxFontSize = fSize;

                        using (var fontForMetrics = CreateFontForFragment(f))
                        {
                            float ascent = GetFontAscent(fontForMetrics, g);
                            if (ascent > maxAscent) maxAscent = ascent;
                        }
                    }

                    float lineHeight = (maxFontSize * ann.LineSpacing) * _zoom;
                    // currentLineY is the baseline shared by all fragments on the line. Each
                    // fragment is drawn at the baseline minus its own ascent, so mixed sizes line
                    // up. With a line top of 100 and a largest ascent of 20, a fragment with
                    // ascent 12 is drawn at y 108.
                    float currentLineY = currentY + maxAscent;
                    float totalLineWidth = 0;

                    // The total width is measured before drawing, because alignment needs it to
                    // choose the starting X.
                    foreach (var frag in lineFrags)
                    {
                        using (var fontForWidth = CreateFontForFragment(frag))
                        {
                            totalLineWidth += MeasureTextWidth(frag.Text, fontForWidth);
                        }
                    }

                    bounds = ann.Bounds;
                    float lineX = bounds.X * _zoom;

                    if (ann.TextAlignment == Models.TextAlignment.Center)
                    {
                        lineX += (boxWidth - totalLineWidth) / 2f;
                    }
                    else if (ann.TextAlignment == Models.TextAlignment.Right)
                    {
                        lineX += (boxWidth - totalLineWidth);
                    }

                    // Fragments are drawn left to right, each starting where the previous one's
                    // measured width ended. Linked fragments are painted blue in place of their
                    // own colour.
                    foreach (var frag in lineFrags)
                    {
                        using (var fontForDraw = CreateFontForFragment(frag))
                        using (Brush b = new SolidBrush(!string.IsNullOrEmpty(frag.LinkDestination) ? Color.Blue : frag.Color))
                        {
                            float ascent = GetFontAscent(fontForDraw, g);
                            float drawY = currentLineY - ascent;

                            float fragWidth = 0;

                            // The advance width is measured with the same format used to draw, so
                            // it matches the width MeasureTextWidth reported for alignment.
                            if (charSpacing == 0)
                            {
                                g.DrawString(frag.Text, fontForDraw, b, lineX, drawY, TypographicFormat);

                                SizeF sz = g.MeasureString(frag.Text, fontForDraw, int.MaxValue, TypographicFormat);
                                fragWidth = sz.Width;
                            }
                            else
                            {
                                // Characters are drawn one by one with spacing after each. The
                                // trailing gap is removed from fragWidth, so the next fragment
                                // follows without an extra gap.
                                float cX = lineX;
                                foreach (char c in frag.Text)
                                {
                                    string cStr = c.ToString();
                                    g.DrawString(cStr, fontForDraw, b, cX, drawY, TypographicFormat);

                                    SizeF cSize = g.MeasureString(cStr, fontForDraw, int.MaxValue, TypographicFormat);
                                    float cWidth = cSize.Width;
                                    cX += cWidth + charSpacing;
                                    fragWidth += (cWidth + charSpacing);
                                }
                                if (frag.Text.Length > 0) fragWidth -= charSpacing;
                            }

                            // A linked piece records its rectangle in view coordinates. It starts
                            // at the piece's X and at the line top rather than the baseline, and
                            // is as wide as drawn and as tall as the line. One rectangle is
                            // appended per linked piece.
                            if (!string.IsNullOrEmpty(frag.LinkDestination))
                            {
                                _linkRects.Add(new LinkRect
                                {
                                    Rect = new RectangleF(lineX, currentY, fragWidth, lineHeight),
                                    Url = frag.LinkDestination
                                });
                            }

                            lineX += fragWidth;
                        }
                    }
                    // Each line advances by its own height, so a line with a larger fragment
                    // pushes later lines further down.
                    currentY += lineHeight;
                }
            }
            else
            {
                // === Перенос по ширине ===
                var wrappedLines = new List<List<TextFragment>>();
                // This is the wrap state: the line being filled and its accumulated width.
                // AddFragmentToLine and the manual-break step below both reset it when a line is
                // closed.
                var currentLine = new List<TextFragment>();
                float currentWidth = 0;

                // Uses greedy wrapping: a token joins the current line unless it would push the
                // width past boxWidth while the line already has content. With boxWidth 100,
                // currentWidth 80 and a token of 30, 110 exceeds 100, so the line closes and the
                // token starts a new one. A token wider than the box on an empty line stays and
                // overflows.
                void AddFragmentToLine(TextFragment frag, float width)
                {
                    // Если текущая строка не пустая и добавление фрагмента превысит ширину
                    if (currentWidth + width > boxWidth && currentLine.Count > 0)
                    {
                        wrappedLines.Add(currentLine);
                        currentLine = new List<TextFragment>();
                        currentWidth = 0;
                    }
                    currentLine.Add(frag);
                    currentWidth += width;
                }

                // Fragments flow into the same running line, so a short fragment can continue the
                // line begun by the previous one.
                foreach (var frag in ann.Fragments)
                {
                    if (string.IsNullOrEmpty(frag.Text)) continue;

                    // 1. Обработка ручных переносов
                    string[] paragraphs = frag.Text.Split(new[] { '\n' }, StringSplitOptions.None);
                    // Each '\n' closes the current line even if it is empty, giving a blank row.
                    // This reset does not go through AddFragmentToLine.
                    for (int pIdx = 0; pIdx < paragraphs.Length; pIdx++)
                    {
                        if (pIdx > 0)
                        {
                            // Ручной перенос строки
                            wrappedLines.Add(currentLine);
                            currentLine = new List<TextFragment>();
                            currentWidth = 0;
                        }

                        // Empty paragraph pieces add no tokens, but they have already acted as
                        // breaks.
                        if (string.IsNullOrEmpty(paragraphs[pIdx])) continue;

                        // 2. Разбиваем на слова/пробелы для интеллектуального переноса
                        int start = 0;
                        // Splits the paragraph into alternating runs of whitespace and
                        // non-whitespace, so "hi  there" gives "hi", "  " and "there". Whitespace
                        // runs are tokens too and count toward width, so a run that overflows
                        // begins the next line.
                        while (start < paragraphs[pIdx].Length)
                        {
                            bool isWhitespace = char.IsWhiteSpace(paragraphs[pIdx][start]);
                            int end = start;
                            while (end < paragraphs[pIdx].Length && char.IsWhiteSpace(paragraphs[pIdx][end]) == isWhitespace)
                            {
                                end++;
                            }

                            string tokenText = paragraphs[pIdx].Substring(start, end - start);

                            // Each token copies the source fragment's style, size and link, with
                            // only the text replaced.
                            var tokenFrag = new TextFragment
                            {
                                Text = tokenText,
                                Bold = frag.Bold,
                                Italic = frag.Italic,
                                Underline = frag.Underline,
                                Color = frag.Color,
                                LinkDestination = frag.LinkDestination,
                                FontSize = frag.FontSize
                            };

                            // Each token is measured with its own font. The drawing loop advances
                            // by the same per-fragment width, so wrap decisions match the drawn
                            // extent.
                            using (var tokenFont = CreateFontForFragment(tokenFrag))
                            {
                                float tokenWidth = MeasureTextWidth(tokenText, tokenFont);
                                AddFragmentToLine(tokenFrag, tokenWidth);
                            }

                            start = end;
                        }
                    }
                }

                // Keeps the final line only if it has content, as in the unwrapped path.
                if (currentLine.Count > 0) wrappedLines.Add(currentLine);

                // 3. Отрисовка по списку обернутых строк
                bounds = ann.Bounds;
                // Drawing repeats the unwrapped path's per-line steps, except that line height
                // comes from GetLineHeight.
                float currentY = bounds.Y * _zoom;

                foreach (var lineFrags in wrappedLines)
                {
                    // Height is computed before the empty check, so blank rows get GetLineHeight's
                    // base-size height.
                    float lineH = GetLineHeight(lineFrags);
                    if (lineFrags.Count == 0)
                    {
                        currentY += lineH;
                        continue;
                    }

                    float maxAscent = 0;
                    foreach (var f in lineFrags)
                    {
                        using (var font = CreateFontForFragment(f))
                        {
                            float ascent = GetFontAscent(font, g);
                            if (ascent > maxAscent) maxAscent = ascent;
                        }
                    }

                    // This baseline is shared by all fragments on the wrapped line, as in the
                    // unwrapped path.
                    float currentLineY = currentY + maxAscent;
                    float totalLineWidth = 0;
                    foreach (var frag in lineFrags)
                    {
                        using (var font = CreateFontForFragment(frag))
                        {
                            totalLineWidth += MeasureTextWidth(frag.Text, font);
                        }
                    }

                    bounds = ann.Bounds;
                    float lineX = bounds.X * _zoom;

                    if (ann.TextAlignment == Models.TextAlignment.Center)
                        lineX += (boxWidth - totalLineWidth) / 2f;
                    else if (ann.TextAlignment == Models.TextAlignment.Right)
                        lineX += (boxWidth - totalLineWidth);

                    // The left-to-right draw loop matches the unwrapped path, including blue link
                    // colouring.
                    foreach (var frag in lineFrags)
                    {
                        using (var fontForDraw = CreateFontForFragment(frag))
                        using (Brush b = new SolidBrush(!string.IsNullOrEmpty(frag.LinkDestination) ? Color.Blue : frag.Color))
                        {
                            float ascent = GetFontAscent(fontForDraw, g);
                            float drawY = currentLineY - ascent;

                            float fragWidth = 0;
                            if (charSpacing == 0)
                            {
                                g.DrawString(frag.Text, fontForDraw, b, lineX, drawY, TypographicFormat);

                                SizeF sz = g.MeasureString(frag.Text, fontForDraw, int.MaxValue, TypographicFormat);
                                fragWidth = sz.Width;
                            }
                            else
                            {
                                float cX = lineX;
                                foreach (char c in frag.Text)
                                {
                                    string cStr = c.ToString();
                                    g.DrawString(cStr, fontForDraw, b, cX, drawY, TypographicFormat);

                                    SizeF sz = g.MeasureString(cStr, fontForDraw, int.MaxValue, TypographicFormat);
                                    float cWidth = sz.Width;
                                    cX += cWidth + charSpacing;
                                    fragWidth += (cWidth + charSpacing);
                                }
                                if (frag.Text.Length > 0) fragWidth -= charSpacing;
                            }

                            // Link rectangles span the full line height lineH, from the line top.
                            if (!string.IsNullOrEmpty(frag.LinkDestination))
                            {
                                _linkRects.Add(new LinkRect
                                {
                                    Rect = new RectangleF(lineX, currentY, fragWidth, lineH),
                                    Url = frag.LinkDestination
                                });
                            }
                            lineX += fragWidth;
                        }
                    }
                    // Lines stack by their own heights, so taller fragments push the following
                    // lines down.
                    currentY += lineH;
                }
            }
        }

        private void DrawUnderlineAnnotation(Graphics g, Annotation ann)
        {
            using (Pen pen = new Pen(Color.Black, 2))
            {
                g.DrawLine(pen,
                    ann.Bounds.X * _zoom, ann.Bounds.Y * _zoom + ann.Bounds.Height * _zoom + 2,
                    ann.Bounds.X * _zoom + ann.Bounds.Width * _zoom, ann.Bounds.Y * _zoom + ann.Bounds.Height * _zoom + 2);
            }
        }

        /// <summary>
        /// Endpoints are scaled and then truncated to whole pixels, so StartPoint (10.7, 4.2) at
        /// _zoom 1 becomes (10, 4).
        /// </summary>
        private void DrawLineAnnotation(Graphics g, Annotation ann)
        {
            Point start = new Point(
                (int)(ann.StartPoint.X * _zoom),
                (int)(ann.StartPoint.Y * _zoom)
            );
            Point end = new Point(
                (int)(ann.EndPoint.X * _zoom),
                (int)(ann.EndPoint.Y * _zoom)
            );
            float scaledLineWidth = ann.LineWidth * _zoom;

            using (Pen pen = new Pen(ann.Color, scaledLineWidth))
            {
                // The dash pattern comes from the annotation, and its segment lengths follow the
                // scaled pen width.
                pen.DashStyle = ann.LineDashStyle;
                g.DrawLine(pen, start, end);
            }
        }

        /// <summary>
        /// Decodes the stored bytes on every draw and stretches the image to fill the zoomed bounds
        /// without keeping its aspect ratio. Any decoding or drawing error is swallowed, so invalid
        /// data draws nothing.
        /// </summary>
        private void DrawImageAnnotation(Graphics g, Annotation ann)
        {
            if (ann.ImageData == null || ann.ImageData.Length == 0)
                return;

            try
            {
                // The outer using keeps the stream open until the image is disposed, because an
                // image from Image.FromStream needs its stream for its whole lifetime.
                using (var ms = new System.IO.MemoryStream(ann.ImageData))
                using (var image = Image.FromStream(ms))
                {
                    Rectangle drawRect = new Rectangle(
                        (int)(ann.Bounds.X * _zoom),
                        (int)(ann.Bounds.Y * _zoom),
                        (int)(ann.Bounds.Width * _zoom),
                        (int)(ann.Bounds.Height * _zoom)
                    );
                    g.DrawImage(image, drawRect);

                    // The border is drawn over the image's outer edge after the image, using the
                    // same integer rectangle.
                    if (ann.UseBorder)
                    {
                        float scaledBorderWidth = ann.BorderWidth * _zoom;
                        using (Pen borderPen = new Pen(ann.BorderColor, scaledBorderWidth))
                        {
                            g.DrawRectangle(borderPen, drawRect);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one font and one translucent brush, then hands them to the tiled or centred
        /// drawer. The family is always Arial, and the size scales with zoom but not with
        /// DisplayScale. Alpha is WatermarkOpacity × WATERMARK_OPACITY_MULTIPLIER, truncated to
        /// int. Color.FromArgb throws for alpha outside 0–255, and that or any other failure is
        /// caught and shown as a red message at (10, 10).
        /// </summary>
        private void DrawWatermarkAnnotation(Graphics g, Annotation ann)
        {
            try
            {
                float scaledFontSize = ann.WatermarkFontSize * _zoom;
                using (var font = new Font("Arial", scaledFontSize, FontStyle.Regular))
                using (var brush = new SolidBrush(Color.FromArgb(
                    (int)(ann.WatermarkOpacity * WATERMARK_OPACITY_MULTIPLIER),
                    ann.Color)))
                {
                    if (ann.WatermarkTileMode)
                    {
                        // Плитка (повторяющиеся водяные знаки)
                        DrawTiledWatermark(g, ann, font, brush);
                    }
                    else
                    {
                        // Центрированный водяной знак
                        DrawCenteredWatermark(g, ann, font, brush);
                    }
                }
            }
            catch (Exception ex)
            {
                // Отображаем ошибку вместо исключения
                using (var errorFont = new Font("Arial", 20))
                using (var errorBrush = new SolidBrush(Color.Red))
                {
                    g.DrawString($"Ошибка: {ex.Message}", errorFont, errorBrush, 10, 10);
                }
            }
        }

        /// <summary>
        /// Repeats the text across the whole picture box area rather than the annotation bounds.
        /// Steps are 1.5 × text width and 2 × text height, so text 100×20 on a 400×200 box gives X
        /// 0, 150, 300 and Y 0, 40, 80, 120, 160: fifteen copies, each rotated about its own
        /// top-left corner.
        /// </summary>
        private void DrawTiledWatermark(Graphics g, Annotation ann, Font font, SolidBrush brush)
        {
            SizeF textSize = g.MeasureString(ann.Text, font);
            float scaledWidth = textSize.Width * 1.5f;  
            float scaledHeight = textSize.Height * 2.0f;  
            // A zero or negative step would leave the loops stuck, so the method stops here when
            // the measured size is not positive.
            if (scaledWidth <= 0 || scaledHeight <= 0)
                return;

            for (float x = 0; x < _pictureBox.Width; x += scaledWidth)
            {
                for (float y = 0; y < _pictureBox.Height; y += scaledHeight)
                {
                    // The transform is reset for each tile so the rotations do not add up. The
                    // final reset also discards any transform the caller had set.
                    g.ResetTransform();
                    g.TranslateTransform(x, y);
                    g.RotateTransform(ann.WatermarkRotation);
                    g.DrawString(ann.Text, font, brush, 0, 0);
                }
            }
            g.ResetTransform();
        }

        /// <summary>
        /// Rotates the text about the picture box centre. Translating to the centre and drawing at
        /// minus half the text size puts the middle of the text on the pivot, so a 800×600 box with
        /// 200×40 text draws at (−100, −20) relative to (400, 300).
        /// </summary>
        private void DrawCenteredWatermark(Graphics g, Annotation ann, Font font, SolidBrush brush)
        {
            SizeF textSize = g.MeasureString(ann.Text, font);
            // The division is integer before conversion to float, so an odd width of 801 gives a
            // centre of 400.
            float centerX = _pictureBox.Width / 2;
            float centerY = _pictureBox.Height / 2;

            g.ResetTransform();
            g.TranslateTransform(centerX, centerY);
            g.RotateTransform(ann.WatermarkRotation);
            g.DrawString(ann.Text, font, brush,
                -textSize.Width / 2, -textSize.Height / 2);
            g.ResetTransform();
        }

        /// <summary>
        /// Converts the bounds to whole zoomed pixels and builds a pen from Color and LineWidth. It
        /// then picks filled or outline drawing. The fill uses the same colour with FillOpacity as
        /// alpha, which must be 0–255 or Color.FromArgb throws.
        /// </summary>
        private void DrawShapeAnnotation(Graphics g, Annotation ann)
        {
            Rectangle bounds = new Rectangle(
                (int)(ann.Bounds.X * _zoom),
                (int)(ann.Bounds.Y * _zoom),
                (int)(ann.Bounds.Width * _zoom),
                (int)(ann.Bounds.Height * _zoom)
            );

            float scaledLineWidth = ann.LineWidth * _zoom;

            using (Pen pen = new Pen(ann.Color, scaledLineWidth))
            {
                if (ann.IsFilled)
                {
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(ann.FillOpacity, ann.Color)))
                    {
                        DrawShapeWithFill(g, ann, bounds, pen, brush);
                    }
                }
                else
                {
                    DrawShapeOutline(g, ann, bounds, pen);
                }
            }
        }

        private void DrawShapeWithFill(Graphics g, Annotation ann, Rectangle bounds, Pen pen, SolidBrush brush)
        {
            switch (ann.ShapeType)
            {
                // Filled shapes are filled first and then outlined, so the outline stays visible
                // on top of the fill.
                case ShapeType.Ellipse:
                    g.FillEllipse(brush, bounds);
                    g.DrawEllipse(pen, bounds);
                    break;

                case ShapeType.RoundedRectangle:
                    // The corner radius is scaled by zoom here. DrawRoundedRectangle then clamps
                    // it to the shape's size.
                    DrawRoundedRectangle(g, bounds, ann.CornerRadius * _zoom, pen, brush, true);
                    break;

                case ShapeType.Triangle:
                    Point[] trianglePoints = GetTrianglePoints(bounds, ann.TriangleOrientation);
                    g.FillPolygon(brush, trianglePoints);
                    g.DrawPolygon(pen, trianglePoints);
                    break;

                case ShapeType.Diamond:
                    Point[] diamondPoints = GetDiamondPoints(bounds);
                    g.FillPolygon(brush, diamondPoints);
                    g.DrawPolygon(pen, diamondPoints);
                    break;
            }
        }

        private void DrawShapeOutline(Graphics g, Annotation ann, Rectangle bounds, Pen pen)
        {
            // Shape types without a case here, as in DrawShapeWithFill, draw nothing.
            switch (ann.ShapeType)
            {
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

                case ShapeType.Diamond:
                    Point[] diamondPoints = GetDiamondPoints(bounds);
                    g.DrawPolygon(pen, diamondPoints);
                    break;
            }
        }

        /// <summary>
        /// The vertices are the midpoints of the four edges, clockwise from the top. Integer
        /// division rounds halves down, so a width of 11 puts the top vertex 5 pixels in.
        /// </summary>
        private Point[] GetDiamondPoints(Rectangle bounds)
        {
            return new Point[]
            {
                new Point(bounds.X + bounds.Width / 2, bounds.Y),           // Вершина 1 (сверху)
                new Point(bounds.X + bounds.Width, bounds.Y + bounds.Height / 2), // Вершина 2 (справа)
                new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height), // Вершина 3 (снизу)
                new Point(bounds.X, bounds.Y + bounds.Height / 2)          // Вершина 4 (слева)
            };
        }

        /// <summary>
        /// Each orientation puts the apex at the middle of the named edge and the base along the
        /// opposite edge. Unrecognised orientations return an empty array.
        /// </summary>
        private Point[] GetTrianglePoints(Rectangle bounds, TriangleOrientation orientation)
        {
            // Midpoints use integer division, so with X 0 and Width 11, centerX is 5.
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

                default:
                    return new Point[0];
            }
        }

        /// <summary>
        /// Builds a closed path of four corner arcs, clockwise from the top-left, then fills it if
        /// requested and outlines it. The radius is clamped to half the shorter side and to at
        /// least 1, so a 100×40 rectangle with radius 30 uses 20.
        /// </summary>
        private void DrawRoundedRectangle(Graphics g, Rectangle bounds, float radius, Pen pen, SolidBrush brush, bool filled)
        {
            try
            {
                float maxRadius = Math.Min(bounds.Width, bounds.Height) / 2;
                if (radius > maxRadius) radius = maxRadius;
                if (radius < 1) radius = 1;  

                using (GraphicsPath path = new GraphicsPath())
                {
                    // AddArc takes the arc's bounding square, so radius here is that square's side
                    // and each corner curve's real radius is half of it. The angles 180, 270, 0
                    // and 90 give the top-left, top-right, bottom-right and bottom-left quarters.
                    path.AddArc(bounds.X, bounds.Y, radius, radius, 180, 90);
                    path.AddArc(bounds.Right - radius, bounds.Y, radius, radius, 270, 90);
                    path.AddArc(bounds.Right - radius, bounds.Bottom - radius, radius, radius, 0, 90);
                    path.AddArc(bounds.X, bounds.Bottom - radius, radius, radius, 90, 90);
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
                // If building or drawing the path throws, a plain rectangle is drawn instead. The
                // brush is only used when filled is true, so the null brush passed in outline mode
                // is never touched.
                if (filled)
                    g.FillRectangle(brush, bounds);
                g.DrawRectangle(pen, bounds);
            }
        }
    }
}
