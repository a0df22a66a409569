/*
 * Renders a plain-text file into a PDF. ConvertToPdf reads the file, splits it into lines, wraps
 * each line to the page width with WrapLine and draws the pieces top to bottom, starting a new
 * page when the next line would cross the bottom margin. Wrapped lines with no character at or
 * above 0x2000 are drawn as plain text. Other lines go through DrawMixedLine, which draws ordinary
 * runs as text and each symbol cluster as a PNG from SymbolImageLibrary scaled to the font size,
 * or as a '?' when no usable image comes back. MeasureLineWidth sizes symbols the same way, so
 * wrapping and drawing agree.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace PelsaTor.Services.Converters
{
    /// <summary>
    /// Conversão de TXT para PDF.
    /// </summary>
    public class TxtToPdfConverter : IDocumentToPdfConverter
    {
        /// <summary>
        /// Page geometry and margin shared by layout and page breaks; the usable text width is
        /// PageW minus two margins, 595 - 80 = 515.
        /// </summary>
        private const double PageW = 595;
        private const double PageH = 842;
        private const double Margin = 40;
        private const double FontSize = 11;

        public string[] SupportedExtensions { get { return new string[] { ".txt" }; } }
        public bool IsAvailable { get { return true; } }

        public void ConvertToPdf(string sourcePath, string outputPdfPath)
        {
            // A "\r\n" file splits on '\n' and keeps the trailing '\r', which is trimmed per line
            // below.
            string raw = ReadTextWithEncodingDetection(sourcePath);
            string[] lines = raw.Split('\n');

            using (PdfDocument pdfDoc = new PdfDocument())
            {
                XFont font = new XFont("Arial", FontSize);
                // Line pitch is the font height plus 2 extra units of spacing.
                double lineH = font.GetHeight() + 2;
                double maxWidth = PageW - Margin * 2;

                PdfPage page = null;
                XGraphics gfx = null;
                double y = Margin;

                // Local function that mutates the captured page, gfx and y, so every drawing call
                // after it targets the new page with y reset to the top margin.
                void NewPage()
                {
                    if (gfx != null) gfx.Dispose();
                    page = pdfDoc.AddPage();
                    page.Width = PageW;
                    page.Height = PageH;
                    gfx = XGraphics.FromPdfPage(page);
                    y = Margin;
                }

                NewPage();

                foreach (string rawLine in lines)
                {
                    string cleanLine = rawLine.TrimEnd('\r');
                    // The lazy WrapLine sequence is copied into a list first so all its measuring
                    // uses the current gfx before NewPage below can dispose that gfx
                    // mid-iteration.
                    foreach (string wrappedLine in new List<string>(WrapLine(cleanLine, gfx, font, maxWidth)))
                    {
                        // y is the drawing baseline. A line is moved to a fresh page when its
                        // pitch would pass the bottom margin.
                        if (y + lineH > PageH - Margin) NewPage();
                        if (!ContainsSymbols(wrappedLine))
                        {
                            gfx.DrawString(wrappedLine, font, XBrushes.Black, Margin, y);
                        }
                        else
                        {
                            DrawMixedLine(gfx, wrappedLine, Margin, y, maxWidth, font);
                        }
                        y += lineH;
                    }
                }

                // The last page's graphics are disposed before saving.
                if (gfx != null) gfx.Dispose();
                pdfDoc.Save(outputPdfPath);
            }
        }

        /// <summary>
        /// Compares individual UTF-16 code units, so any surrogate pair also counts as containing
        /// symbols.
        /// </summary>
        private static bool ContainsSymbols(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] >= 0x2000) return true;
            }
            return false;
        }

        private static void DrawMixedLine(XGraphics gfx, string text, double x, double baselineY, double maxW, XFont font)
        {
            if (string.IsNullOrEmpty(text)) return;
            double currentX = x;
            double maxX = x + maxW;
            // Converts the font's ascent from design units to points; it is used to lift each
            // image so its top sits one ascent above the baseline.
            double fontEmAscent = font.Size * font.CellAscent / font.CellSpace;

            StringBuilder textRun = new StringBuilder();
            // Draws the pending plain-text run at currentX. If the run would pass maxX, it is cut
            // with TruncateToWidth and currentX advances by the cut width.
            void FlushRun()
            {
                if (textRun.Length == 0) return;
                string s = textRun.ToString();
                double w = gfx.MeasureString(s, font).Width;
                if (currentX + w > maxX)
                {
                    s = TruncateToWidth(s, font, gfx, maxX - currentX);
                    w = gfx.MeasureString(s, font).Width;
                }
                if (s.Length > 0)
                {
                    gfx.DrawString(s, font, XBrushes.Black, currentX, baselineY);
                    currentX += w;
                }
                textRun.Clear();
            }

            int i = 0;
            while (i < text.Length)
            {
                int dl = 1;
                // A cluster is one code unit or a surrogate pair, plus any following U+FE0F/U+FE0E
                // variation selectors. For example, a pair followed by U+FE0F gives dl = 3.
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    dl = 2;
                while (i + dl < text.Length && (text[i + dl] == '\uFE0F' || text[i + dl] == '\uFE0E')) dl++;
                string clusterChar = text.Substring(i, dl);
                int point = char.ConvertToUtf32(clusterChar, 0);
                if (point >= 0x2000)
                {
                    // The pending text run is flushed first so text and images keep their order
                    // along the line.
                    FlushRun();
                    byte[] png = SymbolImageLibrary.GetPng(clusterChar, font.Size);
                    // A null PNG or one shorter than 24 bytes is drawn as '?'. As with images, the
                    // rest of the line is dropped once the next item would pass maxX.
                    if (png == null || png.Length < 24)
                    {
                        double w = gfx.MeasureString("?", font).Width;
                        if (currentX + w > maxX) break;
                        gfx.DrawString("?", font, XBrushes.Black, currentX, baselineY);
                        currentX += w;
                        i += dl;
                        continue;
                    }
                    using (MemoryStream ms = new MemoryStream(png))
                    using (XImage ximg = XImage.FromStream(ms))
                    {
                        double ar = (double)ximg.PixelWidth / ximg.PixelHeight;
                        // Images are drawn font.Size tall with their width set by the pixel aspect
                        // ratio. For example, a 64x32 image at size 11 is drawn 22 wide.
                        double displayH = font.Size;
                        double displayW = displayH * ar;
                        if (currentX + displayW > maxX) break;
                        double imgY = baselineY - fontEmAscent;
                        gfx.DrawImage(ximg, currentX, imgY, displayW, displayH);
                        currentX += displayW;
                    }
                }
                else
                {
                    textRun.Append(clusterChar);
                }
                i += dl;
            }
            // Any text left after the last symbol, or before a break, is drawn here.
            FlushRun();
        }

        private static string ReadTextWithEncodingDetection(string path)
        {
            try
            {
                // Encoding comes from a byte-order mark when present, otherwise UTF-8. On any
                // exception, File.ReadAllText is used instead.
                using (StreamReader r = new StreamReader(path, Encoding.UTF8, true))
                    return r.ReadToEnd();
            }
            catch { return File.ReadAllText(path); }
        }

        private static IEnumerable<string> WrapLine(string line, XGraphics gfx, XFont font, double maxW)
        {
            // An empty line still yields one empty piece, so blank lines advance y.
            if (string.IsNullOrEmpty(line)) { yield return ""; yield break; }
            if (!ContainsSymbols(line))
            {
                // Greedy word packing on single spaces. A single word wider than maxW is yielded
                // on its own line without being split.
                string[] words = line.Split(' ');
                string current = "";
                foreach (string word in words)
                {
                    string test = current.Length == 0 ? word : current + " " + word;
                    if (gfx.MeasureString(test, font).Width <= maxW) { current = test; continue; }
                    if (current.Length > 0) yield return current;
                    current = word;
                }
                if (current.Length > 0) yield return current;
                yield break;
            }
            // Lines with symbols keep a running width instead of re-measuring the joined string,
            // because the symbol widths come from MeasureLineWidth.
            string[] wordsRaw = line.Split(' ');
            string accum = "";
            double accumW = 0;
            foreach (string word in wordsRaw)
            {
                double wordW = MeasureLineWidth(word, gfx, font);
                double spaceW = accum.Length > 0 ? gfx.MeasureString(" ", font).Width : 0;
                // A break only happens when something has already been accumulated, so an
                // oversized first word stays on its line.
                if (accumW + spaceW + wordW > maxW && accum.Length > 0)
                {
                    yield return accum;
                    accum = word;
                    accumW = wordW;
                }
                else
                {
                    accum = accum + (accum.Length > 0 ? " " : "") + word;
                    accumW += spaceW + wordW;
                }
            }
            if (accum.Length > 0) yield return accum;
        }

        /// <summary>
        /// Gives the same width that DrawMixedLine uses for a word: text runs are measured with the
        /// font, symbol clusters by image aspect ratio, and missing images as '?'.
        /// </summary>
        private static double MeasureLineWidth(string text, XGraphics gfx, XFont font)
        {
            if (!ContainsSymbols(text)) return gfx.MeasureString(text, font).Width;
            double total = 0;
            StringBuilder textRun = new StringBuilder();
            void FlushRun()
            {
                if (textRun.Length == 0) return;
                total += gfx.MeasureString(textRun.ToString(), font).Width;
                textRun.Clear();
            }
            int i = 0;
            while (i < text.Length)
            {
                int dl = 1;
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    dl = 2;
                while (i + dl < text.Length && (text[i + dl] == '\uFE0F' || text[i + dl] == '\uFE0E')) dl++;
                string clusterChar = text.Substring(i, dl);
                int point = char.ConvertToUtf32(clusterChar, 0);
                if (point >= 0x2000)
                {
                    FlushRun();
                    byte[] png = SymbolImageLibrary.GetPng(clusterChar, font.Size);
                    if (png != null && png.Length >= 24)
                    {
                        // Per the PNG format, bytes 16–23 hold the big-endian pixel width and
                        // height from the IHDR chunk, so the image is not decoded. A height of 0
                        // falls back to a ratio of 1.
                        int pw = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
                        int ph = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
                        total += font.Size * (ph > 0 ? (double)pw / ph : 1);
                    }
                    else
                    {
                        total += gfx.MeasureString("?", font).Width;
                    }
                }
                else
                {
                    textRun.Append(clusterChar);
                }
                i += dl;
            }
            FlushRun();
            return total;
        }

        /// <summary>
        /// Drops one trailing character at a time and appends an ellipsis until the result fits.
        /// For example, an overflowing "abcdef" tries "abcde…" and then "abcd…". If nothing fits,
        /// it returns a bare ellipsis even when that is wider than maxW.
        /// </summary>
        private static string TruncateToWidth(string text, XFont font, XGraphics gfx, double maxW)
        {
            if (string.IsNullOrEmpty(text)) return text;
            if (gfx.MeasureString(text, font).Width <= maxW) return text;
            for (int length = text.Length - 1; length > 0; length--)
            {
                string candidate = text.Substring(0, length) + "…";
                if (gfx.MeasureString(candidate, font).Width <= maxW) return candidate;
            }
            return "…";
        }
    }
}
