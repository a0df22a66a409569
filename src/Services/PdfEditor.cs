/*
 * Opens one PDF file for modification through PDFsharp and edits its pages in memory: text,
 * highlights, lines, shapes, images, watermarks and notes, plus adding and removing pages. Most
 * drawing methods first check the disposed flag and the page index, then open an XGraphics on the
 * page and dispose it before returning. Prepend mode places the drawing before the page's existing
 * content, so that content paints over it, and Append mode lays the drawing on top. Nothing
 * reaches disk until Save writes the document, either to a chosen path or back over the source
 * file. A small PageRange type formats a start and end page as text.
 */
using System;
using System.Drawing;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Annotations;
using PelsaTor.Models;

namespace PelsaTor.Services
{
    /// <summary>
    /// Owns one opened PdfDocument for its whole lifetime and releases it in Dispose; every edit
    /// changes that shared document.
    /// </summary>
    public class PdfEditor : IDisposable
    {
        /// <summary>
        /// Set once by the constructor. Because the constructor rethrows on failure, a caller never
        /// gets an instance whose document failed to open.
        /// </summary>
        private PdfDocument _pdfDocument;
        /// <summary>
        /// Kept only so the parameterless Save can write back to the file that was opened.
        /// </summary>
        private string _filePath;
        /// <summary>
        /// Set by Dispose. Methods that check it throw ObjectDisposedException afterwards; the
        /// document reference itself is not cleared.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// If opening fails for any reason, including a wrong password, the exception is passed on
        /// to the caller, so no editor without a document is ever handed out.
        /// </summary>
        public PdfEditor(string filePath, string password = null)
        {
            _filePath = filePath;
            try
            {
                // An empty password is treated the same as no password, so the file is opened
                // without one.
                if (string.IsNullOrEmpty(password))
                {
                    _pdfDocument = PdfReader.Open(filePath, PdfDocumentOpenMode.Modify);
                }
                else
                {
                    _pdfDocument = PdfReader.Open(filePath, password, PdfDocumentOpenMode.Modify);
                }
            }
            catch
            {
                _pdfDocument = null;
                throw;
            }
        }

        /// <summary>
        /// Returns 0 for an empty document.
        /// </summary>
        public int PageCount => _pdfDocument?.PageCount ?? 0;

        /// <summary>
        /// Copies the four values unchanged, so a replacement's Position must already be in the
        /// units that XGraphics draws in.
        /// </summary>
        private PdfSharp.Drawing.XRect ConvertToPoints(RectangleF pixelRect)
        {
            return new PdfSharp.Drawing.XRect(
                pixelRect.X,
                pixelRect.Y,
                pixelRect.Width,
                pixelRect.Height
            );
        }

        /// <summary>
        /// Covers an area with an opaque white box and writes new text over it, which hides the old
        /// text visually without removing it from the content stream.
        /// </summary>
        public void ReplaceText(TextReplacement replacement)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PdfEditor));
            if (replacement == null) throw new ArgumentNullException(nameof(replacement));
            // Unlike several other methods, both a negative index and one past the last page throw
            // here instead of being ignored.
            if (replacement.PageNumber < 0 || replacement.PageNumber >= _pdfDocument.PageCount)
                throw new ArgumentOutOfRangeException(nameof(replacement.PageNumber));

            // Append places this drawing in the content stream after the page's existing
            // content.
            using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(
                _pdfDocument.Pages[replacement.PageNumber],
                PdfSharp.Drawing.XGraphicsPdfPageOptions.Append))
            {
                var rect = ConvertToPoints(replacement.Position);
                // The white box is drawn before the text in the same appended stream, so the old
                // page content underneath is painted over and the new text stays visible on top.
                var background = new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColors.White);
                gfx.DrawRectangle(background, rect.X, rect.Y, rect.Width, rect.Height);
                // A null font name falls back to Arial, and a size of zero or less falls back to
                // 12; for example, FontSize 0 gives a 12-unit font.
                var font = new PdfSharp.Drawing.XFont(
                    replacement.FontName ?? "Arial",
                    replacement.FontSize > 0 ? replacement.FontSize : 12);
                // Only the red, green and blue parts are taken, so the text is always fully opaque
                // whatever alpha the color carries.
                var textColor = PdfSharp.Drawing.XColor.FromArgb(
                    replacement.TextColor.R,
                    replacement.TextColor.G,
                    replacement.TextColor.B);

                // The drawing point is moved down by one font height from the rectangle's top. For
                // a rectangle at Y 100 with a font 14 high, the text is drawn at Y 114, inside the
                // white box.
                gfx.DrawString(
                    replacement.NewText,
                    font,
                    new PdfSharp.Drawing.XSolidBrush(textColor),
                    rect.X,
                    rect.Y + font.Height);
            }
        }

        /// <summary>
        /// Puts a filled rectangle before the page's existing content, so text already on the page
        /// stays drawn over the highlight.
        /// </summary>
        public void AddHighlightUnderContent(int pageNumber, RectangleF area, Color color, int opacity = 100)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PdfEditor));
            // A page index at or past the end returns without drawing anything instead of
            // throwing.
            if (pageNumber >= _pdfDocument.PageCount) return;

            using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(_pdfDocument.Pages[pageNumber],
                PdfSharp.Drawing.XGraphicsPdfPageOptions.Prepend))
            {
                var rect = new PdfSharp.Drawing.XRect(area.X, area.Y, area.Width, area.Height);
                // The opacity is passed straight through as the alpha value, without the percent
                // scaling that AddHighlight applies. The default of 100 therefore gives an alpha
                // of 100 out of 255.
                var highlightColor = PdfSharp.Drawing.XColor.FromArgb(opacity, color.R, color.G, color.B);
                var highlightBrush = new PdfSharp.Drawing.XSolidBrush(highlightColor);
                gfx.DrawRectangle(highlightBrush, rect);
            }
        }

        /// <summary>
        /// Adds a note in two ways at once: a small circle with an "i" drawn into the page content,
        /// and a PDF text annotation that a viewer shows as a note icon holding the text and the
        /// author.
        /// </summary>
        public void AddNote(int pageNumber, PointF position, string noteText, string author = "Пользователь", string iconPath = null)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PdfEditor));
            // An index past the end is ignored silently, while a negative index throws.
            if (pageNumber >= _pdfDocument.PageCount) return;
            if (pageNumber < 0) throw new ArgumentOutOfRangeException(nameof(pageNumber));

            PdfPage page = _pdfDocument.Pages[pageNumber];

            using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(
                page,
                PdfSharp.Drawing.XGraphicsPdfPageOptions.Prepend))
            {
                var pen = new PdfSharp.Drawing.XPen(PdfSharp.Drawing.XColors.Red, 1.5);
                var brush = new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(255, 255, 200));

                // The circle is 14 by 14 units with its top-left corner at the given position, in
                // XGraphics coordinates where Y grows downward.
                gfx.DrawEllipse(pen, brush, position.X, position.Y, 14, 14);

                var font = new PdfSharp.Drawing.XFont("Arial", 10, PdfSharp.Drawing.XFontStyleEx.Bold);
                // The offsets of 4 and 10 place the letter roughly inside the 14-unit circle.
                gfx.DrawString("i", font, PdfSharp.Drawing.XBrushes.Red, position.X + 4, position.Y + 10);
            }

            var annotation = new PdfTextAnnotation();
            annotation.Contents = noteText;
            annotation.Title = author;
            annotation.Subject = "Комментарий к документу";
            annotation.Icon = PdfTextAnnotationIcon.Note;

            // Annotation rectangles use PDF page space, where Y grows upward from the bottom edge,
            // so the drawing Y is flipped against the page height.
            double pageHeight = (double)page.Height;
            // Covers the drawn circle with a 2-unit margin on each side. Example: on a page 842
            // high with position (100, 50), the corners are (98, 776) and (116, 794), and the
            // circle spans 778 to 792 in the same space.
            annotation.Rectangle = new PdfSharp.Pdf.PdfRectangle(
                new PdfSharp.Drawing.XPoint(position.X - 2, pageHeight - position.Y - 16),
                new PdfSharp.Drawing.XPoint(position.X + 16, pageHeight - position.Y + 2)
            );

            page.Annotations.Add(annotation);
        }

        private void DrawDefaultNote(PdfSharp.Drawing.XGraphics gfx, PointF position)
        {
            var pen = new PdfSharp.Drawing.XPen(PdfSharp.Drawing.XColors.Red, 1);
            var brush = new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(255, 255, 200));

            gfx.DrawEllipse(pen, brush, position.X, position.Y, 15, 15);

            var font = new PdfSharp.Drawing.XFont("Arial", 10, PdfSharp.Drawing.XFontStyleEx.Bold);
            gfx.DrawString("!", font, PdfSharp.Drawing.XBrushes.Red, position.X + 5, position.Y + 11);
        }

        /// <summary>
        /// Writes multi-line styled text starting at a point, with per-line alignment inside a box
        /// width, optional extra spacing between characters, and a line-height multiplier.
        /// </summary>
        public void DrawText(int pageNumber, PointF position, TextSettings settings)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PdfEditor));
            if (pageNumber >= _pdfDocument.PageCount) return;
            if (pageNumber < 0) throw new ArgumentOutOfRangeException(nameof(pageNumber));

            using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(
                _pdfDocument.Pages[pageNumber],
                PdfSharp.Drawing.XGraphicsPdfPageOptions.Prepend))
            {
                PdfSharp.Drawing.XFontStyleEx fontStyle = PdfSharp.Drawing.XFontStyleEx.Regular;
                // The style flags are combined with OR, so Bold and Italic together give a
                // bold-italic font.
                if (settings.Bold) fontStyle |= PdfSharp.Drawing.XFontStyleEx.Bold;
                if (settings.Italic) fontStyle |= PdfSharp.Drawing.XFontStyleEx.Italic;
                if (settings.Underline) fontStyle |= PdfSharp.Drawing.XFontStyleEx.Underline;

                var font = new PdfSharp.Drawing.XFont(
                    settings.FontName ?? "Arial",
                    settings.FontSize,
                    fontStyle
                );

                var textColor = PdfSharp.Drawing.XColor.FromArgb(
                    settings.Color.R,
                    settings.Color.G,
                    settings.Color.B
                );
                var brush = new PdfSharp.Drawing.XSolidBrush(textColor);

                // Lines are split on the newline character only; each piece is drawn on its own
                // row.
                string[] lines = settings.Text.Split('\n');
                float yPos = position.Y;
                // A box width of zero or less falls back to 200, and this width is used only to
                // align lines to the center or the right.
                float boxWidth = settings.BoxWidth > 0 ? settings.BoxWidth : 200;

                foreach (string line in lines)
                {
                    // An empty line draws nothing but still moves down one line, so blank lines in
                    // the text keep their vertical space.
                    if (string.IsNullOrEmpty(line))
                    {
                        yPos += (float)font.GetHeight() * settings.LineSpacing;
                        continue;
                    }

                    XSize textSize = gfx.MeasureString(line, font);
                    float xPos = position.X;

                    if (settings.Alignment == Models.TextAlignment.Center)
                        xPos = position.X + (boxWidth - (float)textSize.Width) / 2;
                    else if (settings.Alignment == Models.TextAlignment.Right)
                        xPos = position.X + boxWidth - (float)textSize.Width;

                    // With no extra spacing, the whole line is drawn in one call, which keeps the
                    // font's own spacing between characters.
                    if (settings.CharacterSpacing == 0)
                    {
                        gfx.DrawString(line, font, brush, xPos, yPos);
                    }
                    else
                    {
                        // Each character is measured and drawn on its own, then X advances by its
                        // width plus the spacing. Characters 6 wide with spacing 2 land at X, X +
                        // 8 and X + 16.
                        double currentX = xPos;
                        foreach (char c in line)
                        {
                            string charStr = c.ToString();
                            XSize charSize = gfx.MeasureString(charStr, font);
                            gfx.DrawString(charStr, font, brush, currentX, yPos);
                            currentX += charSize.Width + settings.CharacterSpacing;
                        }
                    }

                    // The advance is the font height times LineSpacing; a height of 14 with
                    // LineSpacing 1.5 moves down 21 units per line.
                    yPos += (float)font.GetHeight() * settings.LineSpacing;
                }
            }
        }

        /// <summary>
        /// Draws a 1.5-unit black line across the full width of the bounds, 2 units below their
        /// bottom edge (Y plus Height).
        /// </summary>
        public void UnderlineText(int pageNumber, RectangleF textBounds)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PdfEditor));
            if (pageNumber < 0 || pageNumber >= _pdfDocument.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageNumber));

            using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(
                _pdfDocument.Pages[pageNumber],
                PdfSharp.Drawing.XGraphicsPdfPageOptions.Prepend))
            {
                var pen = new PdfSharp.Drawing.XPen(PdfSharp.Drawing.XColors.Black, 1.5);
                float y = textBounds.Bottom + 2;
                gfx.DrawLine(pen, textBounds.X, y, textBounds.Right, y);
            }
        }

        /// <summary>
        /// Writes the whole document, with all edits made so far, to the given path. A null
        /// document returns without writing, and an empty path throws.
        /// </summary>
        public void Save(string outputPath)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PdfEditor));
            if (_pdfDocument == null) return;
            if (string.IsNullOrEmpty(outputPath))
                throw new ArgumentException("Путь для сохранения не может быть пустым", nameof(outputPath));

            _pdfDocument.Save(outputPath);
        }

        /// <summary>
        /// Writes back over the source file. After Dispose, the document field is still set, so the
        /// call reaches Save(string), which throws ObjectDisposedException.
        /// </summary>
        public void Save()
        {
            if (_pdfDocument == null) return;
            Save(_filePath);
        }

        /// <summary>
        /// Can be called more than once; only the first call disposes the document and sets the
        /// flag.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _pdfDocument?.Dispose();
                _disposed = true;
            }
        }

        /// <summary>
        /// Draws a straight opaque line of the given width between two points. The color's alpha is
        /// dropped because only red, green and blue are used.
        /// </summary>
        public void DrawLine(int pageNumber, PointF start, PointF end, Color color, float width = 2.0f)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PdfEditor));
            if (pageNumber >= _pdfDocument.PageCount) return;
            if (pageNumber < 0) throw new ArgumentOutOfRangeException(nameof(pageNumber));

            using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(
                _pdfDocument.Pages[pageNumber],
                PdfSharp.Drawing.XGraphicsPdfPageOptions.Prepend))
            {
                var lineColor = PdfSharp.Drawing.XColor.FromArgb(color.R, color.G, color.B);
                var pen = new PdfSharp.Drawing.XPen(lineColor, width);
                gfx.DrawLine(pen, start.X, start.Y, end.X, end.Y);
            }
        }

        public void InsertImage(int pageNumber, PointF position, string imagePath, float width, float height)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PdfEditor));
            if (pageNumber >= _pdfDocument.PageCount) return;
            if (pageNumber < 0) throw new ArgumentOutOfRangeException(nameof(pageNumber));
            // The file is checked before any graphics are opened, so a missing image throws
            // without touching the page.
            if (!File.Exists(imagePath)) throw new FileNotFoundException("Файл изображения не найден", imagePath);

            using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(
                _pdfDocument.Pages[pageNumber],
                PdfSharp.Drawing.XGraphicsPdfPageOptions.Prepend))
            using (var image = PdfSharp.Drawing.XImage.FromFile(imagePath))
            {
                // The image is stretched to the given width and height whatever its own
                // proportions, and it is disposed together with the graphics at the end of the
                // block.
                gfx.DrawImage(image, position.X, position.Y, width, height);
            }
        }

        /// <summary>
        /// Draws rotated text on top of the page content, either once at the page center or
        /// repeated in a grid over the whole page, with opacity given as a percent.
        /// </summary>
        public void AddWatermark(int pageNumber, string text, Color color, float fontSize, int opacity, float rotation, bool tileMode)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PdfEditor));
            if (pageNumber < 0 || pageNumber >= _pdfDocument.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageNumber));

            PdfPage page = _pdfDocument.Pages[pageNumber];
            using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(
                page,
                PdfSharp.Drawing.XGraphicsPdfPageOptions.Append))
            {
                // Converts the percent to an alpha from 0 to 255; for example, 40 gives (int)(40 ×
                // 2.55) = 102.
                var brush = new PdfSharp.Drawing.XSolidBrush(
                    PdfSharp.Drawing.XColor.FromArgb((int)(opacity * 2.55), color.R, color.G, color.B)
                );
                var font = new PdfSharp.Drawing.XFont("Arial", fontSize, PdfSharp.Drawing.XFontStyleEx.Regular);

                // The saved state is the untransformed graphics; restoring it removes any
                // translation and rotation applied after it.
                var state = gfx.Save();

                if (tileMode)
                {
                    var textSize = gfx.MeasureString(text, font);
                    float pageWidth = (float)(double)page.Width;
                    float pageHeight = (float)(double)page.Height;
                    // Example: text 100×20 points wide gives steps of 150 horizontally and 40
                    // vertically. A step of zero, from empty text, draws nothing.
                    float stepX = (float)(textSize.Width * 1.5);
                    float stepY = (float)(textSize.Height * 2.0);
                    if (stepX <= 0 || stepY <= 0)
                        return;

                    // The grid starts one page size before the origin and runs to twice the page
                    // size. This way, the rotated copies still reach the corners after being
                    // turned about their own origins.
                    float startX = -pageWidth;
                    float startY = -pageHeight;

                    // Example for a 595 × 842 page with steps of 150 and 40: x runs over 12
                    // columns and y over 64 rows, which makes 768 copies.
                    for (float x = startX; x < pageWidth * 2; x += stepX)
                    {
                        for (float y = startY; y < pageHeight * 2; y += stepY)
                        {
                            // Transforms add to each other, so the state is restored and saved
                            // again before each copy. Each copy is then moved and rotated from a
                            // clean state instead of from where the previous copy left it.
                            gfx.Restore(state);
                            state = gfx.Save();

                            gfx.TranslateTransform(x, y);
                            gfx.RotateTransform(rotation);

                            gfx.DrawString(text, font, brush, 0, 0);
                        }
                    }
                }
                else
                {
                    var textSize = gfx.MeasureString(text, font);
                    float centerX = (float)(double)page.Width / 2;
                    float centerY = (float)(double)page.Height / 2;

                    // Moves the drawing point back by half the measured size, so the text is
                    // placed around the translated and rotated origin at the page center.
                    float drawX = -(float)(textSize.Width / 2);
                    float drawY = -(float)(textSize.Height / 2);

                    gfx.TranslateTransform(centerX, centerY);
                    gfx.RotateTransform(rotation);
                    gfx.DrawString(text, font, brush, drawX, drawY);
                }

                gfx.Restore(state);
            }
        }

        /// <summary>
        /// Draws a diamond, ellipse, rounded rectangle or triangle in the bounds. A filled shape
        /// gets an outline plus a translucent fill of the same color; an unfilled shape gets only
        /// the outline.
        /// </summary>
        public void DrawShape(int pageNumber, RectangleF bounds, ShapeType shapeType, Color color, float lineWidth, bool filled, float cornerRadius = 10, TriangleOrientation triangleOrientation = TriangleOrientation.Top)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PdfEditor));
            // Only an index past the end is ignored here; there is no separate check for negative
            // numbers.
            if (pageNumber >= _pdfDocument.PageCount) return;

            using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(
                _pdfDocument.Pages[pageNumber],
                PdfSharp.Drawing.XGraphicsPdfPageOptions.Prepend))
            {
                var rect = new PdfSharp.Drawing.XRect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
                var pen = new PdfSharp.Drawing.XPen(PdfSharp.Drawing.XColor.FromArgb(color.R, color.G, color.B), lineWidth);
                PdfSharp.Drawing.XBrush brush = null;

                if (filled)
                {
                    // The fill uses an alpha of 100 out of 255, which is about 39 percent, so
                    // content under the shape stays partly visible.
                    brush = new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(100, color.R, color.G, color.B));
                }

                // A ShapeType value that matches no case draws nothing.
                switch (shapeType)
                {
                    case ShapeType.Diamond:
                        // The System.Drawing points are copied into XPoint values, because the
                        // XGraphics polygon calls take XPoint arrays.
                        var diamondPoints = GetDiamondPoints(bounds);
                        var xPoints = new PdfSharp.Drawing.XPoint[diamondPoints.Length];
                        for (int i = 0; i < diamondPoints.Length; i++)
                            xPoints[i] = new PdfSharp.Drawing.XPoint(diamondPoints[i].X, diamondPoints[i].Y);

                        if (filled)
                            gfx.DrawPolygon(pen, brush, xPoints, PdfSharp.Drawing.XFillMode.Alternate);
                        else
                            gfx.DrawPolygon(pen, xPoints);
                        break;

                    case ShapeType.Ellipse:
                        if (filled)
                            gfx.DrawEllipse(pen, brush, rect);
                        else
                            gfx.DrawEllipse(pen, rect);
                        break;

                    case ShapeType.RoundedRectangle:
                        // The corner radius is used for both axes, so the corners are circular
                        // arcs; the default is 10.
                        if (filled)
                            gfx.DrawRoundedRectangle(pen, brush, rect, new PdfSharp.Drawing.XSize(cornerRadius, cornerRadius));
                        else
                            gfx.DrawRoundedRectangle(pen, rect, new PdfSharp.Drawing.XSize(cornerRadius, cornerRadius));
                        break;

                    case ShapeType.Triangle:
                        var trianglePoints = GetTrianglePoints(bounds, triangleOrientation);
                        var xTrianglePoints = new PdfSharp.Drawing.XPoint[trianglePoints.Length];
                        for (int i = 0; i < trianglePoints.Length; i++)
                            xTrianglePoints[i] = new PdfSharp.Drawing.XPoint(trianglePoints[i].X, trianglePoints[i].Y);

                        if (filled)
                            gfx.DrawPolygon(pen, brush, xTrianglePoints, PdfSharp.Drawing.XFillMode.Alternate);
                        else
                            gfx.DrawPolygon(pen, xTrianglePoints);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the midpoints of the top, right, bottom and left edges in that order. For bounds
        /// (10, 20, 100, 60) they are (60, 20), (110, 50), (60, 80) and (10, 50).
        /// </summary>
        private PointF[] GetDiamondPoints(RectangleF bounds)
        {
            return new PointF[]
            {
        new PointF(bounds.X + bounds.Width / 2, bounds.Y),
        new PointF(bounds.X + bounds.Width, bounds.Y + bounds.Height / 2),
        new PointF(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height),
        new PointF(bounds.X, bounds.Y + bounds.Height / 2)
            };
        }

        /// <summary>
        /// The first point is the apex, at the middle of the named edge, and the other two are the
        /// corners of the opposite edge. For example, Top puts the apex at the top center and the
        /// base along the bottom.
        /// </summary>
        private PointF[] GetTrianglePoints(RectangleF bounds, TriangleOrientation orientation)
        {
            float centerX = bounds.X + bounds.Width / 2;
            float centerY = bounds.Y + bounds.Height / 2;

            switch (orientation)
            {
                case TriangleOrientation.Top:
                    return new PointF[]
                    {
                        new PointF(centerX, bounds.Y),
                        new PointF(bounds.X + bounds.Width, bounds.Y + bounds.Height),
                        new PointF(bounds.X, bounds.Y + bounds.Height)
                    };

                case TriangleOrientation.Bottom:
                    return new PointF[]
                    {
                        new PointF(centerX, bounds.Y + bounds.Height),
                        new PointF(bounds.X, bounds.Y),
                        new PointF(bounds.X + bounds.Width, bounds.Y)
                    };

                case TriangleOrientation.Left:
                    return new PointF[]
                    {
                        new PointF(bounds.X, centerY),
                        new PointF(bounds.X + bounds.Width, bounds.Y),
                        new PointF(bounds.X + bounds.Width, bounds.Y + bounds.Height)
                    };

                case TriangleOrientation.Right:
                    return new PointF[]
                    {
                        new PointF(bounds.X + bounds.Width, centerY),
                        new PointF(bounds.X, bounds.Y),
                        new PointF(bounds.X, bounds.Y + bounds.Height)
                    };

                default:
                    // An orientation outside the four named values gives an empty array, so no
                    // triangle points exist.
                    return new PointF[0];
            }
        }

        /// <summary>
        /// Inserts a blank page right after the given index, with the same width, height and
        /// orientation as that page. For example, index 2 puts the new page at index 3.
        /// </summary>
        public void AddNewPage(int afterPageIndex)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PdfEditor));
            if (afterPageIndex < 0 || afterPageIndex >= _pdfDocument.PageCount)
                throw new ArgumentOutOfRangeException(nameof(afterPageIndex));

            var newPage = new PdfPage();

            var currentPage = _pdfDocument.Pages[afterPageIndex];
            newPage.Width = currentPage.Width;
            newPage.Height = currentPage.Height;
            newPage.Orientation = currentPage.Orientation;

            _pdfDocument.Pages.Insert(afterPageIndex + 1, newPage);
        }

        /// <summary>
        /// Appends a blank page with the given size at the end of the document.
        /// </summary>
        public void AddNewPage(float width, float height)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PdfEditor));

            var newPage = new PdfPage();
            newPage.Width = width;
            newPage.Height = height;
            _pdfDocument.Pages.Add(newPage);
        }

        public void DeletePage(int pageIndex)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PdfEditor));
            if (pageIndex < 0 || pageIndex >= _pdfDocument.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageIndex));

            _pdfDocument.Pages.RemoveAt(pageIndex);
        }

        /// <summary>
        /// Appends a page. When the document already had pages, the new page takes the first page's
        /// width and height; otherwise it keeps the library's default size.
        /// </summary>
        public void AddNewPageInMemory()
        {
            if (_pdfDocument == null)
                throw new InvalidOperationException("Документ не загружен");

            PdfPage newPage = _pdfDocument.AddPage();

            // The count includes the page just added, so a count above 1 means a page existed
            // before it.
            if (_pdfDocument.PageCount > 1)
            {
                var firstPage = _pdfDocument.Pages[0];
                newPage.Width = firstPage.Width;
                newPage.Height = firstPage.Height;
            }
        }

        public void MarkPageAsDeleted(int pageIndex)
        {
            if (_pdfDocument == null)
                throw new InvalidOperationException("Документ не загружен");

            if (pageIndex < 0 || pageIndex >= _pdfDocument.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageIndex));

        }

        public void RestorePage(int pageIndex)
        {
            if (_pdfDocument == null)
                throw new InvalidOperationException("Документ не загружен");
        }

        /// <summary>
        /// Returns the live document, not a copy. Changes made through it show up in this editor,
        /// and disposing the editor disposes it.
        /// </summary>
        public PdfDocument GetDocument()
        {
            if (_pdfDocument == null)
                throw new InvalidOperationException("Документ не загружен");

            return _pdfDocument;
        }

        /// <summary>
        /// Draws a translucent rectangle on top of the page content, with opacity given as a
        /// percent.
        /// </summary>
        public void AddHighlight(int pageNumber, RectangleF area, Color color, int opacity = 100)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PdfEditor));
            if (pageNumber >= _pdfDocument.PageCount) return;

            using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(_pdfDocument.Pages[pageNumber],
                PdfSharp.Drawing.XGraphicsPdfPageOptions.Append))
            {
                var rect = new PdfSharp.Drawing.XRect(area.X, area.Y, area.Width, area.Height);
                // The percent is scaled to 0–255 with integer division; for example, 40 gives 40 ×
                // 255 / 100 = 102, and 33 gives 84.
                var highlightColor = PdfSharp.Drawing.XColor.FromArgb(opacity * 255 / 100, color.R, color.G, color.B);
                var highlightBrush = new PdfSharp.Drawing.XSolidBrush(highlightColor);
                gfx.DrawRectangle(highlightBrush, rect);
            }
        }
    }

    /// <summary>
    /// Holds a start and an end page with no check on their order or range.
    /// </summary>
    public class PageRange
    {
        public int StartPage { get; set; }
        public int EndPage { get; set; }

        public PageRange(int start, int end)
        {
            StartPage = start;
            EndPage = end;
        }

        /// <summary>
        /// Gives a single number when both ends match, for example "5", and otherwise "start-end",
        /// for example "3-7".
        /// </summary>
        public override string ToString()
        {
            if (StartPage == EndPage)
                return $"{StartPage}";
            return $"{StartPage}-{EndPage}";
        }
    }

}
