/*
 * Renders a CSV file as a table on one or more landscape PDF pages using PdfSharp. ConvertToPdf
 * reads the file, ParseCsv splits it into rows of cells, and shorter rows are padded to the width
 * of the widest row. The first row is drawn as a shaded header at the top of every page, and the
 * remaining rows are drawn below it in equal-width columns. Each cell goes through DrawCellText,
 * which draws plain text directly. Text with characters at or above U+2000 goes to DrawMixedLine,
 * which draws those characters as PNG pictures from SymbolImageLibrary. Text too wide for its cell
 * is cut and ends in an ellipsis.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelsaTor.Services.Converters
{
    public class CsvToPdfConverter : IDocumentToPdfConverter
    {
        /// <summary>
        /// Page size is in points, and the width is larger than the height, so every page is
        /// landscape. Margin applies on all four sides of the page, and CellPadding applies inside
        /// each cell.
        /// </summary>
        private const double PageW = 842;
        private const double PageH = 595;
        private const double Margin = 30;
        private const double CellPadding = 3;

        /// <summary>
        /// A new single-entry array is built on each read.
        /// </summary>
        public string[] SupportedExtensions => new[] { ".csv" };
        public bool IsAvailable => true;

        public void ConvertToPdf(string sourcePath, string outputPdfPath)
        {
            // The whole file is read at once. ParseCsv treats each line separately, so a quoted
            // field cannot continue onto the next line.
            string[] lines = File.ReadAllLines(sourcePath, Encoding.UTF8);
            List<List<string>> rows = ParseCsv(lines);

            // This only catches a file with no lines at all. A file with only blank lines still
            // yields rows, each holding one empty cell.
            if (rows.Count == 0)
                throw new InvalidOperationException("CSV-файл пуст.");

            // The widest row sets the column count. For example, rows of 3, 5 and 4 cells give 5
            // columns, and the loop below appends "" cells to the shorter rows so that rows[i][j]
            // exists for every j below colCount.
            int colCount = 0;
            foreach (var r in rows)
                if (r.Count > colCount) colCount = r.Count;

            if (colCount == 0)
                throw new InvalidOperationException("В CSV нет колонок.");

            foreach (var r in rows)
                while (r.Count < colCount) r.Add("");

            using (var document = new PdfDocument())
            {
                var headerFont = new XFont("Arial", 9, XFontStyleEx.Bold);
                var cellFont = new XFont("Arial", 9);

                // Высота каждой строки
                double ascentHeader = headerFont.Size * headerFont.CellAscent / headerFont.CellSpace;
                // The ascent is the distance from the top of the text to its baseline. Adding it
                // to the cell's top plus CellPadding gives the baseline that DrawCellText
                // receives, so the glyph tops sit CellPadding below the cell edge.
                double ascentCell = cellFont.Size * cellFont.CellAscent / cellFont.CellSpace;
                // Every row has one fixed height: the taller of the two fonts' line heights plus 6
                // points, which is CellPadding above and below the text.
                double cellH = Math.Max(headerFont.GetHeight(), cellFont.GetHeight()) + 6;

                double usableW = PageW - 2 * Margin;
                // Example: 842 − 2×30 leaves 782 usable points, so with 4 columns each is 195.5
                // wide and text may use 189.5 of it. With very many columns colW drops below 6,
                // and maxW is then held at 1 so truncation still gets a positive width.
                double colW = usableW / colCount;

                PdfPage page = document.AddPage();
                page.Width = PageW;
                page.Height = PageH;
                // gfx is replaced for each new page and disposed before the next page is added and
                // before saving, so drawing always targets the current page.
                var gfx = XGraphics.FromPdfPage(page);

                var headerBrush = new XSolidBrush(XColor.FromArgb(210, 210, 210));
                var linePen = new XPen(XColors.Gray, 0.5);

                // Draws rows[0] as the header. It captures gfx, so after a page break it draws on
                // the new page. Each cell is filled first and outlined second, so the border stays
                // visible over the grey fill.
                void DrawHeaderRow(double y)
                {
                    for (int j = 0; j < colCount; j++)
                    {
                        double x = Margin + j * colW;
                        gfx.DrawRectangle(headerBrush, x, y, colW, cellH);
                        gfx.DrawRectangle(linePen, x, y, colW, cellH);
                        double maxW = Math.Max(1, colW - 2 * CellPadding);
                        DrawCellText(gfx, rows[0][j] ?? "", x + CellPadding, y + CellPadding + ascentHeader, maxW, headerFont);
                    }
                }

                // rowTop is the top edge of the next row. The header always takes the first row
                // slot of a page.
                double rowTop = Margin;
                DrawHeaderRow(rowTop);
                rowTop += cellH;

                // Data starts at index 1 because rows[0] is the header, so a one-line CSV gives a
                // single page showing only the header.
                for (int i = 1; i < rows.Count; i++)
                {
                    // A row that would cross the bottom margin at 595 − 30 = 565 starts a new
                    // page. That page gets the header again before the row is drawn on it.
                    if (rowTop + cellH > PageH - Margin)
                    {
                        gfx.Dispose();
                        page = document.AddPage();
                        page.Width = PageW;
                        page.Height = PageH;
                        gfx = XGraphics.FromPdfPage(page);
                        rowTop = Margin;
                        DrawHeaderRow(rowTop);
                        rowTop += cellH;
                    }

                    for (int j = 0; j < colCount; j++)
                    {
                        double x = Margin + j * colW;
                        // Data cells are only outlined, not filled.
                        gfx.DrawRectangle(linePen, x, rowTop, colW, cellH);
                        double maxW = Math.Max(1, colW - 2 * CellPadding);
                        DrawCellText(gfx, rows[i][j] ?? "", x + CellPadding, rowTop + CellPadding + ascentCell, maxW, cellFont);
                    }
                    rowTop += cellH;
                }

                gfx.Dispose();
                // The document is saved only after the last page's graphics are disposed.
                document.Save(outputPdfPath);
            }
        }

        /// <summary>
        /// Рисует строку в ячейке. Если строка содержит эмодзи — прерывает только проблемные символы.
        /// Каждый символ эмодзи растеризуется отдельно, остальной текст рисуется нормально.
        /// </summary>
        private static void DrawCellText(XGraphics gfx, string text, double x, double baselineY, double maxW, XFont font)
        {
            // A null or empty cell draws no text, leaving only the outline drawn by the caller.
            if (string.IsNullOrEmpty(text))
                return;

            // Быстрый путь: нет символов от U+2000 — обычный рендер
            if (!ContainsSymbols(text))
            {
                // Plain text is cut to maxW only when it is wider than that.
                string truncated = TruncateToWidth(text, font, gfx, maxW);
                gfx.DrawString(truncated, font, XBrushes.Black, x, baselineY);
                return;
            }

            // Смешанный текст: разбиваем посимвольно, эмодзи — как растровые картинки
            DrawMixedLine(gfx, text, x, baselineY, maxW, font);
        }

        /// <summary>
        /// Рисует строку с поддержкой эмодзи: накапливает буквы в буфер, при эмодзи —
        /// сбрасывает буфер обычным DrawString и вставляет картинку.
        /// </summary>
        private static void DrawMixedLine(XGraphics gfx, string text, double x, double baselineY, double maxW, XFont font)
        {
            // This is the same ascent formula the caller uses. Here it turns the baseline back
            // into the line's top, which is where each picture's top edge goes.
            double ascent = font.Size * font.CellAscent / font.CellSpace;
            double currentX = x;
            // maxX is the right limit for both text runs and pictures. currentX advances after
            // each piece that is drawn.
            double maxX = x + maxW;
            var textRun = new StringBuilder();

            // Draws the buffered ordinary characters as a single string. It runs before every
            // picture, which keeps text and pictures in source order, and once more at the end. A
            // run wider than the remaining space is cut with an ellipsis.
            void FlushRun()
            {
                if (textRun.Length == 0) return;
                string run = textRun.ToString();
                double w = gfx.MeasureString(run, font).Width;
                if (currentX + w > maxX)
                {
                    run = TruncateToWidth(run, font, gfx, maxX - currentX);
                    w = gfx.MeasureString(run, font).Width;
                }
                if (run.Length > 0)
                {
                    gfx.DrawString(run, font, XBrushes.Black, currentX, baselineY);
                    currentX += w;
                }
                textRun.Clear();
            }

            int pos = 0;
            while (pos < text.Length)
            {
                // Проверяем суррогатную пару
                int charLen = 1;
                // A valid surrogate pair is handled as one character.
                if (char.IsHighSurrogate(text[pos]) && pos + 1 < text.Length && char.IsLowSurrogate(text[pos + 1]))
                    charLen = 2;

                // Присоединяем селекторы вариантов
                while (pos + charLen < text.Length && (text[pos + charLen] == '\uFE0F' || text[pos + charLen] == '\uFE0E'))
                    charLen++;

                string ch = text.Substring(pos, charLen);
                // The code point comes from the first character only, so any joined selectors do
                // not change it.
                int codepoint = char.ConvertToUtf32(ch, 0);

                // Для эмодзи (не буквы/цифры) — растеризуем отдельно
                if (codepoint >= 0x2000)
                {
                    // Every code point at U+2000 or above, including every surrogate-pair
                    // character, takes the picture path. Lower characters are collected into the
                    // text run instead.
                    FlushRun();
                    // The picture is requested at font.Size. A null result, or one shorter than 24
                    // bytes, falls back to drawing "?".
                    byte[] png = SymbolImageLibrary.GetPng(ch, font.Size);
                    if (png != null && png.Length >= 24)
                    {
                        using (var ms = new MemoryStream(png))
                        using (var img = XImage.FromStream(ms))
                        {
                            // The width keeps the picture's aspect ratio. For example, a 64×32
                            // picture drawn at 9 points becomes 18×9.
                            double imgRatio = img.PixelWidth / (double)img.PixelHeight;
                            double imgH = font.Size;
                            double imgW = imgH * imgRatio;
                            // If the picture would cross maxX, the whole loop stops, so this
                            // symbol and everything after it is left out with no ellipsis.
                            if (currentX + imgW > maxX) break;
                            double imgX = currentX;
                            double imgY = baselineY - ascent;
                            gfx.DrawImage(img, imgX, imgY, imgW, imgH);
                            currentX += imgW;
                        }
                    }
                    else
                    {
                        // Fallback: рисуем «?» обычным шрифтом
                        double w = gfx.MeasureString("?", font).Width;
                        // The fallback "?" follows the same stop rule when there is no room for
                        // it.
                        if (currentX + w > maxX) break;
                        gfx.DrawString("?", font, XBrushes.Black, currentX, baselineY);
                        currentX += w;
                    }
                }
                else
                {
                    // Обычный символ
                    textRun.Append(ch);
                }

                // Advances past the surrogate pair and any joined selectors.
                pos += charLen;
            }

            // Draws any text that comes after the last symbol.
            FlushRun();
        }

        /// <summary>
        /// This checks UTF-16 units, not code points, so any surrogate also counts. A match only
        /// routes the text to DrawMixedLine, which judges each code point again.
        /// </summary>
        private static bool ContainsSymbols(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char ch in text)
            {
                // Быстрая проверка: если есть символ больше U+2000 — возможно эмодзи
                if (ch >= 0x2000) return true;
            }
            return false;
        }

        private static List<List<string>> ParseCsv(string[] lines)
        {
            var rows = new List<List<string>>();
            // The header line decides the separator: an unquoted semicolon there means
            // semicolon-separated.
            char delim = ',';
            // Only the first non-empty line is scanned. The outer break ends the search after that
            // line whether or not a semicolon was found, so later lines never change the
            // separator.
            foreach (string l in lines)
            {
                if (l.Length == 0) continue;
                bool quoted = false;
                foreach (char c in l)
                    if (c == '"') quoted = !quoted;
                    else if (c == ';' && !quoted) { delim = ';'; break; }
                break;
            }
            // Every line becomes a row, including an empty line, which becomes a row with one
            // empty cell.
            foreach (string line in lines)
            {
                var row = new List<string>();
                bool inQuotes = false;
                var cur = new StringBuilder();

                for (int i = 0; i < line.Length; i++)
                {
                    char ch = line[i];
                    // Inside quotes, the separator is kept as text, and a doubled quote stands for
                    // one quote, so "a""b" gives a"b.
                    if (inQuotes)
                    {
                        if (ch == '"')
                        {
                            if (i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                            else inQuotes = false;
                        }
                        else cur.Append(ch);
                    }
                    else
                    {
                        // A quote starts quoting anywhere in an unquoted field, and the quote
                        // marks themselves are dropped, so x"y,z"w gives the single cell xy,zw.
                        if (ch == '"') inQuotes = true;
                        else if (ch == delim)
                        { row.Add(cur.ToString()); cur.Clear(); }
                        else cur.Append(ch);
                    }
                }
                // The text after the last separator is always added, so a,b, gives three cells,
                // the last one empty.
                row.Add(cur.ToString());
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Обрезает текст так, чтобы он влез в maxWidth, добавляя «…» в конце.
        /// </summary>
        private static string TruncateToWidth(string text, XFont font, XGraphics gfx, double maxW)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Text that already fits is returned unchanged.
            if (gfx.MeasureString(text, font).Width <= maxW) return text;

            // Removes one character at a time from the end and measures each shorter prefix with
            // "…" added, returning the longest one that fits. If even one character plus the
            // ellipsis is too wide, the ellipsis alone is returned, even when it is wider than
            // maxW.
            for (int chars = text.Length - 1; chars > 0; chars--)
            {
                string attempt = text.Substring(0, chars) + "…";
                if (gfx.MeasureString(attempt, font).Width <= maxW)
                    return attempt;
            }
            return "…";
        }
    }
}
