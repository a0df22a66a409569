/*
 * Flattens annotations into an exported PDF with PdfSharp. DrawAnnotationOnPdfPage opens an
 * appending XGraphics for one annotation and switches on its type to helpers for borders, images,
 * shapes, laid-out text, tables, watermarks and formulas. Colours pass through ToXColor with their
 * alpha, and fonts through CreatePdfFont. Note icons and rendered formulas are turned into PNG
 * bytes and, like stored images, drawn by DrawImageOnPdf. Several helpers repeat the on-screen
 * drawing rules, such as skipping reply notes and unreadable images or formulas.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PelsaTor.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace PelsaTor.Controls
{
    public partial class PdfViewer
    {
        /// <summary>
        /// Flattens one annotation onto a page of an exported PDF. Annotations are stored in page
        /// units at zoom 1, which are PDF points with the origin at the top left, the same
        /// coordinates XGraphics uses on a PDF page, so bounds are drawn as they are.
        /// </summary>
        private void DrawAnnotationOnPdfPage(PdfPage page, Annotation ann)
        {
            // Append puts the drawing after the page's existing content. Each call opens and
            // disposes its own XGraphics, so annotations drawn later cover earlier ones.
            using (XGraphics gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
            {
                RectangleF b = ann.Bounds;
                switch (ann.Type)
                {
                    case AnnotationType.Highlight:
                        // Opacity is the alpha byte itself, so it must be 0–255 or Color.FromArgb
                        // throws. For example, 90 gives a fill about 35% opaque.
                        gfx.DrawRectangle(new XSolidBrush(ToXColor(Color.FromArgb(ann.Opacity, ann.Color))),
                            b.X, b.Y, b.Width, b.Height);
                        // Border sides are drawn after the fill so they sit on top of it.
                        if (ann.UseBorder) DrawBorderSidesOnPdf(gfx, ann);
                        break;

                    case AnnotationType.Underline:
                        // Underlines ignore the annotation's colour: always a black 2-point line,
                        // 2 points below the bounds.
                        gfx.DrawLine(new XPen(XColors.Black, 2), b.Left, b.Bottom + 2, b.Right, b.Bottom + 2);
                        break;

                    case AnnotationType.Line:
                        // Lines are placed by StartPoint and EndPoint; Bounds is not used for
                        // them.
                        var linePen = new XPen(ToXColor(ann.Color), ann.LineWidth)
                        {
                            DashStyle = ConvertToXDashStyle(ann.LineDashStyle)
                        };
                        gfx.DrawLine(linePen, ann.StartPoint.X, ann.StartPoint.Y, ann.EndPoint.X, ann.EndPoint.Y);
                        break;

                    case AnnotationType.PenStroke:
                        // DrawLines needs at least two points, so a stroke with fewer is left out.
                        if (ann.PenPoints == null || ann.PenPoints.Count < 2) break;
                        var strokePen = new XPen(ToXColor(ann.Color), ann.LineWidth)
                        {
                            LineCap = XLineCap.Round,
                            LineJoin = XLineJoin.Round
                        };
                        // Round caps and joins keep a thick freehand stroke free of spikes at
                        // sharp turns.
                        gfx.DrawLines(strokePen, ann.PenPoints.Select(p => new XPoint(p.X, p.Y)).ToArray());
                        break;

                    case AnnotationType.Shape:
                        DrawShapeOnPdf(gfx, ann);
                        break;

                    case AnnotationType.Image:
                        // Empty data draws neither the image nor its border. The border comes
                        // after the image so it frames it from above.
                        if (ann.ImageData == null || ann.ImageData.Length == 0) break;
                        DrawImageOnPdf(gfx, ann.ImageData, b);
                        if (ann.UseBorder)
                            gfx.DrawRectangle(new XPen(ToXColor(ann.BorderColor), ann.BorderWidth), b.X, b.Y, b.Width, b.Height);
                        break;

                    case AnnotationType.Note:
                        // Как на экране: у ответов значка нет
                        if (!string.IsNullOrEmpty(ann.ParentAnnotationId)) break;
                        // The icon is saved as PNG bytes because DrawImageOnPdf takes bytes. It is
                        // drawn as a NOTE_ICON_SIZE square at the top-left of the bounds, whatever
                        // the bounds' size.
                        Image icon = GetNoteIconImage();
                        if (icon == null) break;
                        using (var ms = new MemoryStream())
                        {
                            icon.Save(ms, ImageFormat.Png);
                            DrawImageOnPdf(gfx, ms.ToArray(), new RectangleF(b.X, b.Y, NOTE_ICON_SIZE, NOTE_ICON_SIZE));
                        }
                        break;

                    case AnnotationType.Text:
                        DrawTextOnPdf(gfx, ann);
                        break;

                    case AnnotationType.Table:
                        DrawTableOnPdf(gfx, ann);
                        break;

                    case AnnotationType.Watermark:
                        DrawWatermarkOnPdf(gfx, page, ann);
                        break;

                    case AnnotationType.Formula:
                    case AnnotationType.ChemFormula:
                        DrawFormulaOnPdf(gfx, ann);
                        break;
                }
            }
        }

        /// <summary>
        /// Keeping the alpha lets translucent fills and text carry their transparency into the PDF.
        /// </summary>
        private static XColor ToXColor(Color c) => XColor.FromArgb(c.A, c.R, c.G, c.B);

        /// <summary>
        /// The flags are OR-ed together, so bold and italic give a BoldItalic font.
        /// </summary>
        private static XFont CreatePdfFont(string family, float size, bool bold, bool italic, bool underline)
        {
            XFontStyleEx style = XFontStyleEx.Regular;
            if (bold) style |= XFontStyleEx.Bold;
            if (italic) style |= XFontStyleEx.Italic;
            if (underline) style |= XFontStyleEx.Underline;
            return new XFont(family, size, style);
        }

        /// <summary>
        /// Each side is optional on its own, e.g. only top and bottom give two horizontal rules.
        /// Each line is centred on the edge, so half its width falls outside the bounds.
        /// </summary>
        private static void DrawBorderSidesOnPdf(XGraphics gfx, Annotation ann)
        {
            var pen = new XPen(ToXColor(ann.BorderColor), ann.BorderWidth);
            RectangleF r = ann.Bounds;
            if (ann.BorderTop) gfx.DrawLine(pen, r.Left, r.Top, r.Right, r.Top);
            if (ann.BorderBottom) gfx.DrawLine(pen, r.Left, r.Bottom, r.Right, r.Bottom);
            if (ann.BorderLeft) gfx.DrawLine(pen, r.Left, r.Top, r.Left, r.Bottom);
            if (ann.BorderRight) gfx.DrawLine(pen, r.Right, r.Top, r.Right, r.Bottom);
        }

        /// <summary>
        /// JPEG data goes into the PDF as it is; any other format GDI+ reads is passed as PNG.
        /// Unreadable data draws nothing, as on screen.
        /// </summary>
        private static void DrawImageOnPdf(XGraphics gfx, byte[] data, RectangleF rect)
        {
            // Any failure, whether GDI+ cannot decode the bytes or PdfSharp cannot read the
            // result, is swallowed, and the image is simply missing from the page.
            try
            {
                byte[] bytes = data;
                using (var ms = new MemoryStream(data))
                using (var img = Image.FromStream(ms))
                {
                    // GDI+ only probes the format here. BMP, GIF, TIFF and the like are re-encoded
                    // as PNG, while JPEG keeps its original bytes.
                    if (!img.RawFormat.Equals(ImageFormat.Jpeg))
                    {
                        using (var png = new MemoryStream())
                        {
                            img.Save(png, ImageFormat.Png);
                            bytes = png.ToArray();
                        }
                    }
                }
                // The decoded GDI+ image has been disposed by now; PdfSharp reads its own copy
                // from these bytes.
                using (var ms = new MemoryStream(bytes))
                using (XImage ximg = XImage.FromStream(ms))
                {
                    // The picture is stretched to fill the rectangle, so its aspect ratio follows
                    // the rectangle, not the image.
                    gfx.DrawImage(ximg, rect.X, rect.Y, rect.Width, rect.Height);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The shape's outline and fill share the annotation colour. Only the fill uses FillOpacity
        /// as its alpha.
        /// </summary>
        private void DrawShapeOnPdf(XGraphics gfx, Annotation ann)
        {
            RectangleF b = ann.Bounds;
            var rect = new XRect(b.X, b.Y, b.Width, b.Height);
            var pen = new XPen(ToXColor(ann.Color), ann.LineWidth);
            // A null brush makes PdfSharp draw the outline only.
            XBrush brush = ann.IsFilled ? new XSolidBrush(ToXColor(Color.FromArgb(ann.FillOpacity, ann.Color))) : null;
            // The triangle and diamond point helpers take an integer Rectangle. Truncating drops
            // fractions, e.g. X 10.7 becomes 10, so these two shapes can shift by under a point
            // against the others.
            Rectangle ib = Rectangle.Truncate(b);

            switch (ann.ShapeType)
            {
                case ShapeType.Ellipse:
                    gfx.DrawEllipse(pen, brush, rect);
                    break;
                case ShapeType.RoundedRectangle:
                    // The radius is capped at half the shorter side and raised to at least 1. For
                    // example, CornerRadius 30 on a 40×20 box becomes 10.
                    float radius = Math.Min(ann.CornerRadius, Math.Min(b.Width, b.Height) / 2);
                    if (radius < 1) radius = 1;
                    gfx.DrawRoundedRectangle(pen, brush, rect, new XSize(radius, radius));
                    break;
                case ShapeType.Triangle:
                    // Shape types with no case here draw nothing.
                    gfx.DrawPolygon(pen, brush, ToXPoints(GetTrianglePoints(ib, ann.TriangleOrientation)), XFillMode.Winding);
                    break;
                case ShapeType.Diamond:
                    gfx.DrawPolygon(pen, brush, ToXPoints(GetDiamondPoints(ib)), XFillMode.Winding);
                    break;
            }
        }

        private static XPoint[] ToXPoints(Point[] points) => points.Select(p => new XPoint(p.X, p.Y)).ToArray();

        /// <summary>
        /// Lays the text out line by line as the screen does: fragments split at '\n' and, with
        /// AutoWrap, wrapped at word boundaries to the box width; plain Text/TextLines use the
        /// annotation's own style. Each line is as tall as its largest font times LineSpacing.
        /// </summary>
        private void DrawTextOnPdf(XGraphics gfx, Annotation ann)
        {
            RectangleF b = ann.Bounds;
            // A transparent background colour is skipped even when UseBackground is set.
            if (ann.UseBackground && ann.BackgroundColor.A > 0)
                gfx.DrawRectangle(new XSolidBrush(ToXColor(ann.BackgroundColor)), b.X, b.Y, b.Width, b.Height);
            if (ann.UseBorder && ann.BorderWidth > 0)
                DrawBorderSidesOnPdf(gfx, ann);

            // Missing font settings fall back to Arial at 12 points. A fragment without its own
            // size uses this base size.
            string family = string.IsNullOrEmpty(ann.FontName) ? "Arial" : ann.FontName;
            float baseSize = ann.FontSize > 0 ? ann.FontSize : 12;
            float spacing = ann.CharacterSpacing;

            XFont FontOf(TextFragment f) => CreatePdfFont(family, f.FontSize ?? baseSize, f.Bold, f.Italic, f.Underline);

            // With character spacing, each character is measured alone and spacing is added
            // between characters. For example, widths 5 and 6 with spacing 1 give 5+1+6 = 12.
            double Measure(string text, XFont font)
            {
                if (string.IsNullOrEmpty(text)) return 0;
                if (spacing == 0) return gfx.MeasureString(text, font).Width;
                return text.Sum(c => gfx.MeasureString(c.ToString(), font).Width + spacing) - spacing;
            }

            var lines = new List<List<TextFragment>>();
            bool hasFragments = ann.Fragments != null && ann.Fragments.Count > 0;
            if (hasFragments)
            {
                var current = new List<TextFragment>();
                double width = 0;
                foreach (var frag in ann.Fragments)
                {
                    if (string.IsNullOrEmpty(frag.Text)) continue;
                    // Every paragraph after the first closes the line being built. So a '\n'
                    // inside a fragment starts a new line, and a fragment ending in '\n' leaves
                    // the next fragment on a fresh line.
                    string[] paragraphs = frag.Text.Split('\n');
                    for (int p = 0; p < paragraphs.Length; p++)
                    {
                        if (p > 0)
                        {
                            lines.Add(current);
                            current = new List<TextFragment>();
                            width = 0;
                        }
                        // Runs of spaces and of other characters alternate, so wrapping breaks
                        // only between words.
                        string para = paragraphs[p];
                        int start = 0;
                        while (start < para.Length)
                        {
                            int end = start;
                            // Without AutoWrap the whole paragraph is one token and never breaks.
                            if (!ann.AutoWrap)
                                end = para.Length;
                            else
                                while (end < para.Length && char.IsWhiteSpace(para[end]) == char.IsWhiteSpace(para[start])) end++;

                            var token = new TextFragment
                            {
                                Text = para.Substring(start, end - start),
                                Bold = frag.Bold,
                                Italic = frag.Italic,
                                Underline = frag.Underline,
                                Color = string.IsNullOrEmpty(frag.LinkDestination) ? frag.Color : Color.Blue,
                                FontSize = frag.FontSize
                            };
                            double tokenWidth = Measure(token.Text, FontOf(token));
                            // A break happens only when the line already holds a token. A single
                            // word wider than the box still goes on a line of its own and runs
                            // past the right edge.
                            if (ann.AutoWrap && current.Count > 0 && width + tokenWidth > b.Width)
                            {
                                lines.Add(current);
                                current = new List<TextFragment>();
                                width = 0;
                            }
                            current.Add(token);
                            width += tokenWidth;
                            start = end;
                        }
                    }
                }
                // The last line has no following break, so it is added here if anything is in it.
                if (current.Count > 0) lines.Add(current);
            }
            else
            {
                // TextLines wins over Text; otherwise Text is split at '\n' after removing '\r'.
                // These lines are never wrapped, all use the annotation's style, and they have no
                // per-fragment size.
                IEnumerable<string> source = ann.TextLines != null && ann.TextLines.Count > 0
                    ? ann.TextLines
                    : (ann.Text ?? "").Replace("\r", "").Split('\n');
                foreach (string line in source)
                {
                    lines.Add(new List<TextFragment>
                    {
                        new TextFragment
                        {
                            Text = line ?? "",
                            Bold = ann.FontBold,
                            Italic = ann.FontItalic,
                            Underline = ann.FontUnderline,
                            Color = ann.Color
                        }
                    });
                }
            }

            double y = b.Y;
            foreach (var line in lines)
            {
                // A line is as tall as the larger of the base size and its largest fragment, times
                // LineSpacing. For example, base 12 with an 18-point fragment and spacing 1.2
                // gives 21.6. An empty line uses the base size.
                float maxSize = line.Count == 0 ? baseSize : Math.Max(baseSize, line.Max(f => f.FontSize ?? baseSize));
                double lineHeight = maxSize * ann.LineSpacing;
                var fonts = line.Select(FontOf).ToList();
                // Fragments of different sizes share one baseline, set by the tallest ascent.
                double ascent = fonts.Count == 0 ? 0 : fonts.Max(f => f.Size * f.CellAscent / f.FontFamily.GetEmHeight(f.Style));
                double total = line.Select((f, i) => Measure(f.Text, fonts[i])).Sum();

                double x = b.X;
                // Centre adds half the free width, e.g. box 200 and text 120 start 40 points in.
                // Text wider than the box gets a negative offset and starts left of the box.
                if (ann.TextAlignment == TextAlignment.Center) x += (b.Width - total) / 2;
                else if (ann.TextAlignment == TextAlignment.Right) x += b.Width - total;

                for (int i = 0; i < line.Count; i++)
                {
                    var brush = new XSolidBrush(ToXColor(line[i].Color));
                    // Without spacing a fragment is drawn in one call. With spacing each character
                    // is drawn and advanced separately, so the spacing also follows a fragment's
                    // last character.
                    if (spacing == 0)
                    {
                        gfx.DrawString(line[i].Text, fonts[i], brush, x, y + ascent, XStringFormats.BaseLineLeft);
                        x += Measure(line[i].Text, fonts[i]);
                    }
                    else
                    {
                        foreach (char c in line[i].Text)
                        {
                            gfx.DrawString(c.ToString(), fonts[i], brush, x, y + ascent, XStringFormats.BaseLineLeft);
                            x += gfx.MeasureString(c.ToString(), fonts[i]).Width + spacing;
                        }
                    }
                }
                // Lines are stacked from the top of the bounds with no clipping, so extra lines
                // run below the box.
                y += lineHeight;
            }
        }

        /// <summary>
        /// Grid, cell fills and cell text as DrawTableAnnotation draws them; the header row (when
        /// shown) is bold on the light header fill.
        /// </summary>
        private void DrawTableOnPdf(XGraphics gfx, Annotation ann)
        {
            TableData t = ann.TableData;
            if (t == null) return;

            // Stored widths are used only when there is one per column. Otherwise the bounds width
            // is shared equally, e.g. 300 over 3 columns gives 100 each.
            float[] colWidths = t.ColumnWidths != null && t.ColumnWidths.Length == t.ColumnCount
                ? t.ColumnWidths
                : Enumerable.Repeat(ann.Bounds.Width / t.ColumnCount, t.ColumnCount).ToArray();
            // Stored heights likewise need one per row; otherwise every row gets RowHeight.
            float[] rowHeights = t.RowHeights != null && t.RowHeights.Length == t.RowCount
                ? t.RowHeights
                : Enumerable.Repeat(t.RowHeight, t.RowCount).ToArray();
            var borderPen = new XPen(ToXColor(t.BorderColor), t.BorderWidth);
            string family = t.FontName ?? "Arial";

            float y = ann.Bounds.Y;
            for (int row = 0; row < t.RowCount; row++)
            {
                float x = ann.Bounds.X;
                bool header = t.ShowHeader && row == 0;
                for (int col = 0; col < t.ColumnCount; col++)
                {
                    float w = colWidths[col], h = rowHeights[row];
                    CellStyle style = null;
                    // Styles are keyed "row_col", e.g. "2_0" for row 2, column 0. With no
                    // dictionary or no entry, style stays null and the table defaults apply.
                    t.CellStyles?.TryGetValue($"{row}_{col}", out style);

                    // The header fill is fixed and ignores any cell style.
                    Color bg = header ? Color.FromArgb(200, 230, 230) : style?.BackgroundColor ?? t.CellBackgroundColor;
                    gfx.DrawRectangle(new XSolidBrush(ToXColor(bg)), x, y, w, h);

                    // Rows or columns missing from Cells count as empty cells, so a ragged Cells
                    // list still draws a full grid.
                    string text = row < t.Cells.Count && col < t.Cells[row].Count ? t.Cells[row][col] : "";
                    if (!string.IsNullOrEmpty(text))
                    {
                        // The header font is always bold at the table size and ignores cell
                        // styles. Underline comes only from the table, never from a cell style.
                        XFont font = header
                            ? CreatePdfFont(family, t.FontSize, true, false, false)
                            : CreatePdfFont(family, style?.FontSize ?? t.FontSize, style?.Bold ?? t.FontBold,
                                            style?.Italic ?? t.FontItalic, t.FontUnderline);
                        Color color = header ? t.TextColor : style?.TextColor ?? t.TextColor;
                        // The text area is inset 2 points on each side from the cell.
                        DrawCellTextOnPdf(gfx, text, font, new XSolidBrush(ToXColor(color)),
                            new XRect(x + 2, y + 2, w - 4, h - 4),
                            style?.HorizontalAlignment ?? t.TextAlignment,
                            style?.VerticalAlignment ?? VerticalAlignment.Center);
                    }

                    // The border is drawn last so it sits over the fill and text. Each cell draws
                    // all four sides, so shared edges are drawn twice.
                    gfx.DrawRectangle(borderPen, x, y, w, h);
                    x += w;
                }
                y += rowHeights[row];
            }
        }

        private static void DrawCellTextOnPdf(XGraphics gfx, string text, XFont font, XBrush brush, XRect rect,
                                              TextAlignment hAlign, VerticalAlignment vAlign)
        {
            // Greedy word wrap: words are added while the line fits the width. A word too wide for
            // the cell stays alone on its line, repeated spaces collapse, and an empty paragraph
            // still gives an empty line.
            var lines = new List<string>();
            foreach (string paragraph in text.Replace("\r", "").Split('\n'))
            {
                string current = "";
                foreach (string word in paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string test = current.Length == 0 ? word : current + " " + word;
                    if (current.Length == 0 || gfx.MeasureString(test, font).Width <= rect.Width)
                        current = test;
                    else
                    {
                        lines.Add(current);
                        current = word;
                    }
                }
                lines.Add(current);
            }

            // Every line gets the font's full height, and lines are not clipped to the cell.
            double lineHeight = font.GetHeight();
            double top = rect.Y;
            // For example, a 40-point-high area holding 2 lines of 14 starts 6 points down when
            // centred. Text taller than the area starts above it.
            if (vAlign == VerticalAlignment.Center) top += (rect.Height - lines.Count * lineHeight) / 2;
            else if (vAlign == VerticalAlignment.Bottom) top = rect.Bottom - lines.Count * lineHeight;

            var format = new XStringFormat
            {
                Alignment = hAlign == TextAlignment.Center ? XStringAlignment.Center
                          : hAlign == TextAlignment.Right ? XStringAlignment.Far : XStringAlignment.Near,
                LineAlignment = XLineAlignment.Near
            };
            foreach (string line in lines)
            {
                // Empty lines are not drawn but still move the next line down.
                if (line.Length > 0)
                    gfx.DrawString(line, font, brush, new XRect(rect.X, top, rect.Width, lineHeight), format);
                top += lineHeight;
            }
        }

        /// <summary>
        /// Tiles from the top left of the page (steps of 1.5 × text width and 2 × text height),
        /// each copy turned about its own corner, or one copy turned about the page centre.
        /// </summary>
        private void DrawWatermarkOnPdf(XGraphics gfx, PdfPage page, Annotation ann)
        {
            if (string.IsNullOrEmpty(ann.Text)) return;

            var font = new XFont("Arial", ann.WatermarkFontSize, XFontStyleEx.Regular);
            // The opacity is scaled into the alpha byte, so the product must stay within 0–255 or
            // Color.FromArgb throws.
            var brush = new XSolidBrush(ToXColor(Color.FromArgb(
                (int)(ann.WatermarkOpacity * WATERMARK_OPACITY_MULTIPLIER), ann.Color)));
            XSize size = gfx.MeasureString(ann.Text, font);
            double pageWidth = page.Width.Point;
            double pageHeight = page.Height.Point;

            // Only tile start points are limited to the page. For example, text 100 points wide on
            // a 595-point page starts columns at 0, 150, 300 and 450, and rotated copies can reach
            // past the edges.
            if (ann.WatermarkTileMode)
            {
                for (double x = 0; x < pageWidth; x += size.Width * 1.5)
                {
                    for (double y = 0; y < pageHeight; y += size.Height * 2)
                    {
                        // Saving and restoring the state around each tile keeps translations and
                        // rotations from adding up across tiles.
                        XGraphicsState state = gfx.Save();
                        gfx.TranslateTransform(x, y);
                        gfx.RotateTransform(ann.WatermarkRotation);
                        gfx.DrawString(ann.Text, font, brush, 0, 0, XStringFormats.TopLeft);
                        gfx.Restore(state);
                    }
                }
            }
            else
            {
                XGraphicsState state = gfx.Save();
                // The text is shifted back by half its measured size, so its centre sits on the
                // page centre after rotation.
                gfx.TranslateTransform(pageWidth / 2, pageHeight / 2);
                gfx.RotateTransform(ann.WatermarkRotation);
                gfx.DrawString(ann.Text, font, brush, -size.Width / 2, -size.Height / 2, XStringFormats.TopLeft);
                gfx.Restore(state);
            }
        }

        /// <summary>
        /// Formulas are rendered by their preview controls into a bitmap at 4 pixels per point and
        /// placed as an image of the measured size; a formula that cannot be read is skipped, as
        /// on screen.
        /// </summary>
        private void DrawFormulaOnPdf(XGraphics gfx, Annotation ann)
        {
            // Rendering at 4 pixels per point and then dividing the size by 4 keeps formulas sharp
            // in the PDF.
            const float scale = 4f;
            try
            {
                SizeF size;
                Action<Graphics, Rectangle> draw;
                // The two branches differ only in element and control types. Each yields a
                // measured pixel size and a draw callback for the shared rendering below.
                if (ann.Type == AnnotationType.Formula)
                {
                    if (string.IsNullOrEmpty(ann.FormulaDataJson)) return;
                    var elements = DeserializeFormulaElements<IFormulaElement>(ann.FormulaDataJson);
                    if (elements == null || elements.Count == 0) return;
                    var root = new CompositeElement { Children = elements };
                    var preview = new FormulaPreviewControl(root, scale);
                    size = preview.MeasureFormula(root);
                    draw = (g, r) => preview.DrawFormula(g, root, r);
                }
                else
                {
                    if (string.IsNullOrEmpty(ann.ChemFormulaDataJson)) return;
                    var elements = DeserializeFormulaElements<IChemFormulaElement>(ann.ChemFormulaDataJson);
                    if (elements == null || elements.Count == 0) return;
                    var root = new ChemCompositeElement { Children = elements };
                    var preview = new ChemFormulaPreviewControl(root, scale);
                    size = preview.MeasureFormula(root);
                    draw = (g, r) => preview.DrawFormula(g, root, r);
                }

                // Sizes are truncated to whole pixels. A zero size makes the Bitmap constructor
                // throw, and the catch below leaves the formula out.
                int width = (int)size.Width, height = (int)size.Height;
                using (var bmp = new Bitmap(width, height))
                using (var ms = new MemoryStream())
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.Transparent);
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                        draw(g, new Rectangle(0, 0, width, height));
                    }
                    bmp.Save(ms, ImageFormat.Png);
                    // The image is placed at the top-left of the bounds at its measured size, not
                    // stretched to the bounds. For example, a 400×120-pixel render takes 100×30
                    // points.
                    DrawImageOnPdf(gfx, ms.ToArray(), new RectangleF(ann.Bounds.X, ann.Bounds.Y, width / scale, height / scale));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
