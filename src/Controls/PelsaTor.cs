/*
 * Extends the PdfViewer control with text-annotation editing, an A4 crop frame and image
 * insertion, and adds an event-args type that snapshots an annotation's text settings. Text
 * annotations flow from the Annotation model into a TextSettings copy for the editor. Edits flow
 * back as Text plus TextLines, which the page renderer and the height measurement read. The A4
 * frame is kept in PDF units in _a4FrameInPdf, together with _a4FrameVisible and
 * _a4FrameLandscape. ShowA4Frame must set it before FormatToA4AndSave, panel scrolling or
 * rescaling act on it, and each of those returns early while the frame is hidden or empty.
 * FormatToA4AndSave crops the framed area, fits it onto an A4 page through a temporary PDF, and
 * converts that page into a new numbered .dika file.
 */
#pragma warning disable 1591
namespace PelsaTor.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;

    using PelsaTor.Models;
    using PelsaTor.Services;
    using PdfSharp.Drawing;
    using PdfSharp.Pdf;

    public class EditTextEventArgs : EventArgs
    {
        public Annotation Annotation { get; }
        public TextSettings Settings { get; }
        public string FullText { get; } // полный текст с переносами строк (\n)

        /// <summary>
        /// Builds both values once from the annotation. FullText prefers Text, falls back to
        /// TextLines joined with \n, and is empty when both are null. Settings fall back to Arial
        /// for a null font, 12 for a non-positive size and 1.2 for a non-positive line spacing; all
        /// other fields are copied unchanged.
        /// </summary>
        public EditTextEventArgs(Annotation ann)
        {
            Annotation = ann;
            FullText = ann.Text ?? (ann.TextLines != null ? string.Join("\n", ann.TextLines) : "");
            Settings = new TextSettings
            {
                FontName = ann.FontName ?? "Arial",
                FontSize = ann.FontSize > 0 ? ann.FontSize : 12f,
                Color = ann.Color,
                Bold = ann.FontBold,
                Italic = ann.FontItalic,
                Underline = ann.FontUnderline,
                CharacterSpacing = ann.CharacterSpacing,
                Alignment = ann.TextAlignment,
                LineSpacing = ann.LineSpacing > 0 ? ann.LineSpacing : 1.2f,
                Text = FullText,
                AutoWrap = ann.AutoWrap,
                NumberingEnabled = ann.NumberingEnabled,
                UseBorder = ann.UseBorder,
                BorderColor = ann.BorderColor,
                BorderWidth = ann.BorderWidth,
                BorderLeft = ann.BorderLeft,
                BorderRight = ann.BorderRight,
                BorderTop = ann.BorderTop,
                BorderBottom = ann.BorderBottom,
                BackgroundColor = ann.BackgroundColor,
                UseBackground = ann.UseBackground
            };
        }
    }

    public partial class PdfViewer : UserControl
    {
        /// <summary>
        /// Returns the text block height in PDF points. The tallest font among the base size and
        /// all fragment sizes sets one uniform line height, which is multiplied by the line-spacing
        /// factor and the line count. A null annotation or one with no lines gives 0.
        /// </summary>
        public float ComputeAnnotationHeight(Annotation ann)
        {
            if (ann == null || ann.TextLines == null || ann.TextLines.Count == 0) return 0f;

            // базовый размер без DisplayScale
            float baseSize = ann.FontSize > 0 ? ann.FontSize : 12f;
            float lineSpacing = ann.LineSpacing > 0 ? ann.LineSpacing : 1.2f;

            // максимальный размер шрифта для строк
            float maxFontSize = baseSize;
            if (ann.Fragments != null && ann.Fragments.Count > 0)
            {
                foreach (var f in ann.Fragments)
                {
                    // A fragment with no size of its own inherits the base size, so it can only
                    // raise the maximum, never lower it.
                    float fs = f.FontSize ?? baseSize;
                    if (fs > maxFontSize) maxFontSize = fs;
                }
            }

            // The font is built at display scale so GDI measures it at screen size, and the result
            // is then divided back into points. For example, if a line measures 13.8 pt, a spacing
            // of 1.2 and 3 lines give 13.8 × 1.2 × 3 = 49.68 pt. CreateGraphics needs the picture
            // box to exist.
            using (Font font = new Font(ann.FontName ?? "Arial", maxFontSize * DisplayScale))
            using (Graphics g = _pictureBox.CreateGraphics())
            {
                float lineHeight_px = font.GetHeight(g);
                float lineHeight_pt = lineHeight_px / DisplayScale; // обратно в PDF-точки
                return lineHeight_pt * lineSpacing * ann.TextLines.Count;
            }
        }

        /// <summary>
        /// Switches the viewer into text edit mode for the given annotation and opens the editor
        /// over it. Settings are copied as stored, without the fallbacks that EditTextEventArgs
        /// applies, so a null font name or a zero size reaches the editor unchanged.
        /// </summary>
        public void EnterEditMode(Annotation annotation)
        {
            if (annotation == null) return;
            // InsertNumberedLine writes the edited text back into _editingAnnotation.
            _editingAnnotation = annotation;
            _textEditMode = true;
            _currentTextSettings = new TextSettings
            {
                FontName = annotation.FontName,
                FontSize = annotation.FontSize,
                Color = annotation.Color,
                Bold = annotation.FontBold,
                Italic = annotation.FontItalic,
                Underline = annotation.FontUnderline,
                CharacterSpacing = annotation.CharacterSpacing,
                Alignment = annotation.TextAlignment,
                LineSpacing = annotation.LineSpacing,
                UseBackground = annotation.UseBackground,
                BackgroundColor = annotation.BackgroundColor,
                UseBorder = annotation.UseBorder,
                BorderColor = annotation.BorderColor,
                BorderWidth = annotation.BorderWidth,
                BorderLeft = annotation.BorderLeft,
                BorderRight = annotation.BorderRight,
                BorderTop = annotation.BorderTop,
                BorderBottom = annotation.BorderBottom,
                LinkDestination = annotation.LinkDestination,
                Text = annotation.Text,
                NumberingEnabled = annotation.NumberingEnabled
            };

            // Координаты в экранных пикселях с учётом zoom
            var origin = new Point((int)(annotation.Bounds.X * _zoom), (int)(annotation.Bounds.Y * _zoom));
            // Bounds are in PDF units, so multiplying by _zoom gives the pixel position before
            // display scaling. For example, X = 100 at zoom 1.5 gives 150 px.
            ShowTextEditor(origin);  // DisplayScale уже применяется внутри ShowTextEditor
        }

        /// <summary>
        /// Rebuilds TextLines from Text. With autoWrap, BuildLinesFromText breaks the text to fit
        /// the annotation width; otherwise the text is broken only at explicit CRLF or LF breaks.
        /// Null or empty Text returns early and leaves both AutoWrap and TextLines as they were.
        /// </summary>
        public void UpdateAnnotationTextLines(Annotation annotation, bool autoWrap)
        {
            if (annotation == null || string.IsNullOrEmpty(annotation.Text)) return;

            annotation.AutoWrap = autoWrap;
            if (autoWrap)
            {
                // The width is passed in the same units as Bounds, together with the annotation's
                // own font and style flags.
                float boxWidth = annotation.Bounds.Width;
                annotation.TextLines = BuildLinesFromText(
                    annotation.Text,
                    boxWidth ,
                    annotation.FontName,
                    annotation.FontSize ,
                    annotation.FontBold,
                    annotation.FontItalic,
                    annotation.FontUnderline);
            }
            else
            {
                // Both separators are listed so that a CRLF pair counts as one break and leaves no
                // stray CR. None keeps empty entries, so "a\n\nb" gives three lines.
                annotation.TextLines = annotation.Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList() ?? new List<string>();
            }
        }
        private static readonly StringFormat TypographicFormat = CreateTypographicFormat();
        /// <summary>
        /// Builds the cached measuring format by modifying a clone, so the GenericTypographic
        /// instance itself is not changed.
        /// </summary>
        private static StringFormat CreateTypographicFormat()
        {
            var fmt = (StringFormat)StringFormat.GenericTypographic.Clone();
            // MeasureTrailingSpaces makes spaces at the end of a string count toward its measured
            // width, which measurement otherwise leaves out.
            fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            return fmt;
        }
        /// <summary>
        /// Adds a numbered line in the editor while numbering is on. It takes the number from the
        /// current line or from the nearest numbered line above, inserts it after the current
        /// line's indent, renumbers the text and writes it back to the annotation. It does nothing
        /// when there is no editor or numbering is off.
        /// </summary>
        private void InsertNumberedLine()
        {
            if (_textEditor == null || !(_currentTextSettings?.NumberingEnabled ?? false)) return;

            int selStart = _textEditor.SelectionStart;
            int currentLine = _textEditor.GetLineFromCharIndex(selStart);
            string[] lines = _textEditor.Lines;
            // The caret can sit past the last entry of Lines, for example after a trailing break,
            // and that case is treated as an empty line.
            string currentLineText = currentLine < lines.Length ? lines[currentLine] : "";

            // 1. Извлекаем ведущие пробелы и табуляции
            string leadingIndent = "";
            // Only leading spaces and tabs are copied, so the new number lines up under the
            // current line.
            foreach (char c in currentLineText)
            {
                if (c == ' ' || c == '\t')
                    leadingIndent += c;
                else
                    break;
            }

            // 2. Упрощённый номер (без вложенной логики)
            int nextNumber = 1;
            // A number needs a dot followed by whitespace: "3. x" matches, while "3.x" and "3)" do
            // not. For example, "  3. item" gives the indent "  " and the next number 4.
            if (Regex.IsMatch(currentLineText.TrimStart(), @"^\d+\.\s"))
            {
                if (int.TryParse(Regex.Match(currentLineText.TrimStart(), @"^\d+").Value, out int existing))
                    nextNumber = existing + 1;
            }
            else
            {
                // When the current line is not numbered, the nearest numbered line above decides
                // the number; if there is none, numbering starts at 1.
                for (int i = currentLine - 1; i >= 0; i--)
                {
                    string prev = lines[i].TrimStart();
                    if (Regex.IsMatch(prev, @"^\d+\.\s") &&
                        int.TryParse(Regex.Match(prev, @"^\d+").Value, out int prevNum))
                    {
                        nextNumber = prevNum + 1;
                        break;
                    }
                }
            }

            // 3. Строка для вставки: отступ + номер
            string numberedPrefix = leadingIndent + $"{nextNumber}. ";

            // A blank or whitespace-only line is replaced in place by the prefix rather than
            // followed by a new line, so no empty line is left behind.
            if (string.IsNullOrWhiteSpace(currentLineText))
            {
                // Пустая строка: вставляем номер НА ЭТУ ЖЕ СТРОКУ
                int lineStart = _textEditor.GetFirstCharIndexFromLine(currentLine);
                if (lineStart >= 0)
                {
                    int lineLength = currentLineText.Length;
                    _textEditor.Select(lineStart, lineLength);
                    _textEditor.SelectedText = numberedPrefix;
                    // Курсор в конец вставленной строки
                    _textEditor.Select(lineStart + numberedPrefix.Length, 0);
                }
            }
            else
            {
                // Непустая строка: переносим на новую строку
                _textEditor.SelectedText = "\n" + numberedPrefix;
                // The inserted text starts at the caret, so the new caret is one character past
                // the break plus the prefix length. For example, caret 10 with prefix "4. " gives
                // 14.
                int cursorPos = selStart + 1 + numberedPrefix.Length;
                _textEditor.Select(cursorPos, 0);
            }

            // 4. Перенумеровать строки
            RenumberAllLines();

            // 5. Сохранить текст и обновить предпросмотр
            if (_editingAnnotation != null)
            {
                // Text and Lines are copied only after renumbering, so the annotation and the
                // repainted page show the final numbers.
                _editingAnnotation.Text = _textEditor.Text;
                _editingAnnotation.TextLines = _textEditor.Lines.ToList();
                RenderCurrentPage();
            }
        }

        /// <summary>
        /// Rewrites each leading number so that numbered lines run 1, 2, 3 in text order, with
        /// unnumbered lines skipped. For example, "5. a", "b", "2. c" become "1. a", "b", "2. c".
        /// The regex is applied to the untrimmed line, so an indented number such as "  3. " is not
        /// matched and keeps its value.
        /// </summary>
        private void RenumberAllLines()
        {
            if (_textEditor == null || !(_currentTextSettings?.NumberingEnabled ?? false))
                return;

            int originalSelStart = _textEditor.SelectionStart;
            int totalLines = _textEditor.Lines.Length;
            int currentNumber = 1;

            for (int i = 0; i < totalLines; i++)
            {
                // The line's start offset is recomputed from Lines on every pass, because each
                // replacement can change line lengths. The +1 counts one character per line break.
                int lineStart = _textEditor.Lines.Take(i).Sum(l => l.Length + 1);
                if (lineStart < 0) continue;
                if (_textEditor.Lines[i].Length == 0) continue;

                // Ищем номер в начале строки
                var match = Regex.Match(_textEditor.Lines[i], @"^(\d+)\.\s");
                if (match.Success)
                {
                    int numStart = lineStart + match.Index;
                    int numLen = match.Length;

                    // The old number is selected and replaced through SelectedText. Its font and
                    // colour are read first and reapplied, so the new number keeps the look of the
                    // one it replaced.
                    _textEditor.Select(numStart, numLen);
                    string oldText = _textEditor.SelectedText;

                    Font oldFont = _textEditor.SelectionFont;
                    Color oldColor = _textEditor.SelectionColor;

                    // Заменяем номер
                    string newNumberText = $"{currentNumber}. ";
                    _textEditor.SelectedText = newNumberText;

                    // Восстанавливаем атрибуты для вставленного номера
                    _textEditor.Select(numStart, newNumberText.Length);
                    _textEditor.SelectionFont = oldFont;
                    _textEditor.SelectionColor = oldColor;

                    // Курсор в конец номера
                    _textEditor.Select(numStart + newNumberText.Length, 0);

                    currentNumber++;
                }
            }

            // The caret returns to its old character offset. If the text is now shorter than that
            // offset, the caret stays where the last replacement left it.
            if (originalSelStart <= _textEditor.Text.Length)
                _textEditor.SelectionStart = originalSelStart;
            _textEditor.SelectionLength = 0;
        }

        /// <summary>
        /// Shows the A4 crop frame centred on the visible part of the page; without a document it
        /// does nothing. The frame's screen size depends only on DPI and _a4FrameScale, so its size
        /// in PDF units shrinks as zoom grows. Unlike the resize path, this placement is not
        /// clamped to the page.
        /// </summary>
        public void ShowA4Frame(bool landscape)
        {
            if (_document == null) return;

            // 1. Размер фрейма в экранных пикселях (с учётом DPI)
            float frameWidthPx = GetA4FrameWidthPx(landscape);
            float frameHeightPx = GetA4FrameHeightPx(landscape);

            // 2. Размер фрейма в пунктах PDF
            float scaleX = frameWidthPx / _zoom;
            // At 96 DPI and a frame scale of 1, a portrait frame is 793.3 px wide, which is 396.7
            // PDF units at zoom 2.
            float scaleY = frameHeightPx / _zoom;

            // 3. Центр видимой области на панели
            Point scroll = _panel.AutoScrollPosition;
            // AutoScrollPosition is negative when scrolled, so subtracting it adds the scrolled
            // distance. With a client width of 800 and scroll X of -200, the centre is at 600 px,
            // which is 300 at zoom 2. That puts the left edge at 300 - 198.3 = 101.7.
            float centerScreenX = (_panel.ClientSize.Width / 2f) - scroll.X;
            float centerScreenY = (_panel.ClientSize.Height / 2f) - scroll.Y;

            // 4. Центр в координатах PDF
            float centerPdfX = centerScreenX / _zoom;
            float centerPdfY = centerScreenY / _zoom;

            // 5. Фрейм строго по центру
            _a4FrameInPdf = new RectangleF(
                centerPdfX - scaleX / 2,
                centerPdfY - scaleY / 2,
                scaleX,
                scaleY);

            _a4FrameLandscape = landscape;
            _a4FrameVisible = true;

            _pictureBox.Invalidate();            
            this.Select();
            this.Focus();
        }

        /// <summary>
        /// Clears the drag flag and the rectangle along with visibility, so scroll handling,
        /// rescaling and saving all treat the frame as inactive.
        /// </summary>
        public void HideA4Frame()
        {
            _isDraggingA4Content = false;
            _a4FrameVisible = false;
            _a4FrameInPdf = RectangleF.Empty;
            _pictureBox.Invalidate();
        }

        // ========== МАСШТАБ ФРЕЙМА ==========

        /// <summary>Ширина A4 фрейма в экранных пикселях (с учётом DPI и масштаба).</summary>
        public float GetA4FrameWidthPx(bool landscape)
        {
            // DPI comes from the settings and falls back to 96 when there are none. Points become
            // pixels at dpi/72, so 595 × 96/72 = 793.3 px, and _a4FrameScale then scales that
            // value.
            float dpi = _appSettings?.GetScreenDPI() ?? 96f;
            // A4: 210 × 297 мм = 595 × 842 пт
            float widthPt = landscape ? 842f : 595f;
            return widthPt * (dpi / 72f) * _a4FrameScale;
        }

        /// <summary>Высота A4 фрейма в экранных пикселях (с учётом DPI и масштаба).</summary>
        public float GetA4FrameHeightPx(bool landscape)
        {
            // Same as the width with the sides swapped: a portrait height is 842 × 96/72 = 1122.7
            // px at 96 DPI and scale 1.
            float dpi = _appSettings?.GetScreenDPI() ?? 96f;
            float heightPt = landscape ? 595f : 842f;
            return heightPt * (dpi / 72f) * _a4FrameScale;
        }

        /// <summary>
        /// Пересчитывает размер видимого фрейма, сохраняя текущий центр.
        /// Вызывается при изменении масштаба.
        /// </summary>
        private void ResizeVisibleFrameKeepingCenter()
        {
            if (!_a4FrameVisible || _a4FrameInPdf.IsEmpty) return;

            // Текущий центр фрейма
            float centerX = _a4FrameInPdf.X + _a4FrameInPdf.Width / 2;
            float centerY = _a4FrameInPdf.Y + _a4FrameInPdf.Height / 2;

            // Новый размер фрейма в пунктах PDF
            float newWidthPdf = GetA4FrameWidthPx(_a4FrameLandscape) / _zoom;
            float newHeightPdf = GetA4FrameHeightPx(_a4FrameLandscape) / _zoom;

            // Новый левый верхний угол, от центра
            float newX = centerX - newWidthPdf / 2;
            float newY = centerY - newHeightPdf / 2;

            // Границы страницы (чтобы фрейм не вылезал за край)
            var pageSize = _document?.Metadata?.GetPageSize(_currentPage);
            if (pageSize != null)
            {
                // Clamping keeps the whole frame on the page. When the frame is larger than the
                // page, the maximum becomes 0 and the frame is pinned to the top-left corner.
                float maxX = Math.Max(0, pageSize.Width - newWidthPdf);
                float maxY = Math.Max(0, pageSize.Height - newHeightPdf);
                newX = Math.Max(0, Math.Min(maxX, newX));
                newY = Math.Max(0, Math.Min(maxY, newY));
            }

            _a4FrameInPdf = new RectangleF(newX, newY, newWidthPdf, newHeightPdf);
            _pictureBox.Invalidate();
        }


        /// <summary>
        /// Crops the area under the A4 frame, fits it onto a blank A4 page in the frame's
        /// orientation, and converts that page into a new .dika file. It returns false when there
        /// is no document or visible frame, when a side is under 10 units, when the area misses the
        /// page, when no path can be built, or on any exception. Otherwise it hides the frame,
        /// raises FragmentSaved and returns true.
        /// </summary>
        public bool FormatToA4AndSave() 
        {
            if (_document == null || !_a4FrameVisible || _a4FrameInPdf.IsEmpty) return false; 

            Bitmap fragment = null;

            try
            {
                float fragX = _a4FrameInPdf.X;
                float fragY = _a4FrameInPdf.Y;
                float fragWpt = _a4FrameInPdf.Width;
                float fragHpt = _a4FrameInPdf.Height;

                if (fragWpt < 10 || fragHpt < 10)
                {
                    return false;
                }

                var pageSize = _document.Metadata?.GetPageSize(_currentPage);
                // Without page size metadata, the page is taken as portrait A4.
                float pageWidthPt = pageSize?.Width ?? 595f;
                float pageHeightPt = pageSize?.Height ?? 842f;

                // ==================== ЭТАП 1: ПОЛУЧЕНИЕ ФРАГМЕНТА ====================
                var metadata = _document.Metadata;

                // For documents made from an image, the crop is cut from the source file at its
                // own resolution. Any exception here sets the fragment to null and falls through
                // to the rendering path.
                if (metadata.IsImageDerived && !string.IsNullOrEmpty(metadata.SourceImagePath) &&
                    File.Exists(metadata.SourceImagePath))
                {
                    try
                    {
                        using (var originalBmp = new Bitmap(metadata.SourceImagePath))
                        {
                            // This is pixels per PDF unit in the source image. A 2480 px wide
                            // image on a 595 pt page gives about 4.17, so a frame edge at 100 maps
                            // to pixel 417.
                            float scaleX_img = (float)originalBmp.Width / pageWidthPt;
                            float scaleY_img = (float)originalBmp.Height / pageHeightPt;

                            // Ограничиваем фрейм границами страницы
                            float clampedLeft = Math.Max(0, fragX);
                            float clampedTop = Math.Max(0, fragY);
                            float clampedWidth = Math.Min(fragWpt, pageWidthPt - clampedLeft);
                            float clampedHeight = Math.Min(fragHpt, pageHeightPt - clampedTop);

                            if (clampedWidth < 1 || clampedHeight < 1)
                                return false;

                            int imgSrcX = (int)Math.Round(clampedLeft * scaleX_img);
                            int imgSrcY = (int)Math.Round(clampedTop * scaleY_img);
                            int imgSrcW = (int)Math.Round(clampedWidth * scaleX_img);
                            int imgSrcH = (int)Math.Round(clampedHeight * scaleY_img);

                            // Rounding can push the rectangle one pixel past the bitmap, so the
                            // width and height are cut to what remains.
                            imgSrcW = Math.Min(imgSrcW, originalBmp.Width - imgSrcX);
                            imgSrcH = Math.Min(imgSrcH, originalBmp.Height - imgSrcY);

                            if (imgSrcW <= 0 || imgSrcH <= 0)
                                return false;

                            // The clone is taken inside the using block because the source bitmap
                            // is disposed immediately afterwards.
                            fragment = originalBmp.Clone(
                                new Rectangle(imgSrcX, imgSrcY, imgSrcW, imgSrcH),
                                originalBmp.PixelFormat);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Ошибка: {ex.Message}");
                        fragment = null;
                    }
                }

                // Если картинка не получена — рендерим страницу и вырезаем нужный фрагмент
                if (fragment == null)
                {
                    // Разрешение для рендринга
                    float targetDpi = 300f / 72f;
                    // targetDpi is pixels per point for a 300 DPI render, about 4.17. If the frame
                    // area at that density would exceed 25 million pixels, the density is scaled
                    // by the square root of the ratio so the count lands at the limit. For
                    // example, a 1190 × 1684 frame would need about 34.8 million pixels, giving a
                    // factor of about 0.85 and a density of about 3.53.
                    float areaPx = fragWpt * fragHpt;
                    double maxSafePx = 25000000.0;

                    float renderDpi = targetDpi;
                    if (areaPx * targetDpi * targetDpi > maxSafePx)
                    {
                        renderDpi *= (float)Math.Sqrt(maxSafePx / (areaPx * targetDpi * targetDpi));
                    }

                    // Without a renderer, or with an out-of-range page, the blank bitmap from
                    // CreateEmptyPageBitmap is cropped instead.
                    Bitmap pageBitmap = (_renderer != null && _currentPage < _renderer.PageCount)
                        ? _renderer.RenderPage(_currentPage, renderDpi)
                        : CreateEmptyPageBitmap();

                    try
                    {
                        // Размер отрендеренной страницы в пунктах
                        float renderedWidthPt = pageBitmap.Width / renderDpi;
                        float renderedHeightPt = pageBitmap.Height / renderDpi;

                        // Ограничиваем фрейм границами отрендеренной страницы
                        if (fragX < 0)
                        {
                            // A negative origin first shortens the extent by the overhang and then
                            // moves to 0, so only the on-page part is cut. For example, X = -20
                            // with width 300 gives X = 0 and width 280.
                            fragWpt += fragX;
                            fragX = 0;
                        }
                        if (fragY < 0)
                        {
                            fragHpt += fragY;
                            fragY = 0;
                        }
                        if (fragX + fragWpt > renderedWidthPt)
                            fragWpt = renderedWidthPt - fragX;
                        if (fragY + fragHpt > renderedHeightPt)
                            fragHpt = renderedHeightPt - fragY;

                        if (fragWpt < 1 || fragHpt < 1)
                            return false;

                        // Координаты в отрендеренном изображении
                        int src_x = (int)Math.Round(fragX * renderDpi);
                        int src_y = (int)Math.Round(fragY * renderDpi);
                        int src_w = (int)Math.Round(fragWpt * renderDpi);
                        int src_h = (int)Math.Round(fragHpt * renderDpi);

                        // Финальная проверка границ изображения
                        if (src_x < 0)
                        {
                            // Pixel-space clipping repeats the point-space step, because rounding
                            // can put an edge a pixel outside the bitmap and Clone rejects such
                            // rectangles.
                            src_w += src_x;
                            src_x = 0;
                        }
                        if (src_y < 0)
                        {
                            src_h += src_y;
                            src_y = 0;
                        }
                        if (src_x + src_w > pageBitmap.Width)
                            src_w = pageBitmap.Width - src_x;
                        if (src_y + src_h > pageBitmap.Height)
                            src_h = pageBitmap.Height - src_y;

                        if (src_w <= 0 || src_h <= 0)
                            return false;

                        // ВЫРЕЗАЕМ НУЖНЫЙ ФРАГМЕНТ
                        fragment = pageBitmap.Clone(
                            new Rectangle(src_x, src_y, src_w, src_h),
                            pageBitmap.PixelFormat);
                    }
                    finally
                    {
                        // The full-page render is disposed on every path, including the early
                        // returns, once the fragment has been copied out.
                        pageBitmap.Dispose();
                    }
                }
                // ==================== ЭТАП 2: ФОРМАТИРОВАНИЕ В A4 ====================


                // Создаём .dika файл
                string fragmentDikaPath = BuildFragmentDikaPath();
                // The fragment is released here because the outer catch runs only on exceptions,
                // not on this return.
                if (string.IsNullOrEmpty(fragmentDikaPath))
                {
                    fragment.Dispose();
                    return false;
                }

                // Создаём временный PDF
                float a4WidthPt = _a4FrameLandscape ? 842f : 595f;
                float a4HeightPt = _a4FrameLandscape ? 595f : 842f;

                // A GUID name keeps temporary files from clashing; the file is needed only until
                // the conversion below.
                string tempPdfPath = Path.Combine(Path.GetTempPath(),
                    Guid.NewGuid().ToString() + ".pdf");

                using (var pdfDoc = new PdfDocument())
                {
                    var page = pdfDoc.AddPage();
                    page.Width = PdfSharp.Drawing.XUnit.FromPoint(a4WidthPt);
                    page.Height = PdfSharp.Drawing.XUnit.FromPoint(a4HeightPt);

                    using (var gfx = XGraphics.FromPdfPage(page))
                    using (var ms = new MemoryStream())
                    {
                        // The fragment passes through a PNG stream because the XImage is loaded
                        // from a stream, and PNG keeps the pixels lossless.
                        fragment.Save(ms, ImageFormat.Png);
                        ms.Position = 0;

                        using (var xImg = PdfSharp.Drawing.XImage.FromStream(ms))
                        {
                            // Вписываем фрагмент в A4 с сохранением пропорций
                            float imgRatio = (float)fragment.Width / fragment.Height;
                            // If the ratios differ by less than 0.01, the image is stretched to
                            // the full page. A wider image fills the width and is centred
                            // vertically, and a taller one fills the height and is centred
                            // horizontally. For example, 1000 × 500 px (ratio 2) on portrait A4
                            // (ratio 0.707) is drawn at 595 × 297.5 with Y = 272.25.
                            float pageRatio = a4WidthPt / a4HeightPt;

                            float drawWidth, drawHeight, drawX, drawY;

                            if (Math.Abs(imgRatio - pageRatio) < 0.01f)
                            {
                                drawWidth = a4WidthPt;
                                drawHeight = a4HeightPt;
                                drawX = 0;
                                drawY = 0;
                            }
                            else if (imgRatio > pageRatio)
                            {
                                drawWidth = a4WidthPt;
                                drawHeight = a4WidthPt / imgRatio;
                                drawX = 0;
                                drawY = (a4HeightPt - drawHeight) / 2f;
                            }
                            else
                            {
                                drawHeight = a4HeightPt;
                                drawWidth = a4HeightPt * imgRatio;
                                drawY = 0;
                                drawX = (a4WidthPt - drawWidth) / 2f;
                            }

                            gfx.DrawImage(xImg, drawX, drawY, drawWidth, drawHeight);
                        }
                    }

                    // The PDF is saved before the document is disposed, and ConvertPdfToDika then
                    // reads it from this path.
                    pdfDoc.Save(tempPdfPath);
                }

                // The fragment is nulled after disposal so the catch block cannot dispose it a
                // second time.
                fragment.Dispose();
                fragment = null;

                // Конвертируем в .dika
                ConvertPdfToDika(tempPdfPath, fragmentDikaPath);

                // Очищаем временный PDF
                try { File.Delete(tempPdfPath); } catch { }

                // Проверяем создание .dika
                bool dikaCreated = File.Exists(fragmentDikaPath);

                // Деактивируем фрейм
                _a4FrameVisible = false;
                // The frame is cleared only on this path; the earlier returns leave it visible so
                // another attempt can be made.
                _a4FrameInPdf = RectangleF.Empty;
                _pictureBox.Invalidate();

                // Subscribers receive null instead of a path when ConvertPdfToDika left no file,
                // yet the method still returns true.
                FragmentSaved?.Invoke(this, dikaCreated ? fragmentDikaPath : null);
                return true;
            }
            catch (Exception ex)
            {
                fragment?.Dispose();
                return false;
            }
        }

        /// <summary>
        /// Вставляет графический объект как интерактивную перетаскиваемую аннотацию.
        /// imageData — байты jpeg/png, caption — необязательная подпись.
        /// </summary>
        public Annotation InsertImageAsMovable(byte[] imageData, string caption = null)
        {
            if (_document == null || imageData == null || imageData.Length == 0)
                return null;

            var (pageWidth, pageHeight) = GetPageSizeInPoints(_currentPage);

            int imgWidthPx, imgHeightPx;
            using (var ms = new MemoryStream(imageData))
            using (var img = Image.FromStream(ms))
            {
                imgWidthPx = img.Width;
                imgHeightPx = img.Height;
            }

            // Pixel size is converted to points using the screen DPI, so 960 × 480 px at 96 DPI
            // becomes 720 × 360.
            float sourceDpi = _appSettings?.GetScreenDPI() ?? 96f;
            float displayWidth = imgWidthPx * 72f / sourceDpi;
            float displayHeight = imgHeightPx * 72f / sourceDpi;

            // Ограничиваем до 80% страницы, сохраняя пропорции
            float maxWidth = pageWidth * 0.8f;
            float maxHeight = pageHeight * 0.8f;
            if (displayWidth > maxWidth || displayHeight > maxHeight)
            {
                // A single ratio for both sides keeps the proportions. On a 595 × 842 page the
                // limit is 476 × 673.6, so 720 × 360 becomes 476 × 238 and is centred at (59.5,
                // 302).
                float ratio = Math.Min(maxWidth / displayWidth, maxHeight / displayHeight);
                displayWidth *= ratio;
                displayHeight *= ratio;
            }

            var bounds = new RectangleF(
                (pageWidth - displayWidth) / 2f,
                (pageHeight - displayHeight) / 2f,
                displayWidth,
                displayHeight);

            var ann = new Annotation
            {
                Id = System.Guid.NewGuid().ToString(),
                PageNumber = _currentPage,
                Bounds = bounds,
                Color = System.Drawing.Color.Transparent,
                Text = caption ?? "Изображение",
                Type = AnnotationType.Image,
                CreatedAt = System.DateTime.Now,
                ImageData = imageData,
                UseBorder = false
            };
            // The annotation is stored and saved to JSON before the selectable list is rebuilt,
            // because the lookup below searches that rebuilt list by Id.
            _document.Annotations.Add(ann);
            _document.SaveAnnotationsToJson();

            RebuildSelectableList();
            RenderCurrentPage();

            // The addition is recorded in the current page's history, and the history is saved
            // together with the annotation.
            var action = new AddImageAnnotationAction(this, _currentPage, ann);
            CurrentPageHistory.AddAction(action);
            SaveHistoryToJson();

            _selectedItem = _selectableItems.FirstOrDefault(i => i.Id == ann.Id);
            // Selection mode and the selection event follow only if the new item was found in the
            // rebuilt list.
            if (_selectedItem != null)
            {
                _annotationSelectionMode = true;
                _pictureBox.Invalidate();
                AnnotationSelectionRequested?.Invoke(this,
                    new System.Collections.Generic.List<ISelectable> { _selectedItem });
            }

            SetModified(true);
            return ann;
        }
     
        // Гиперссылки на странице: прямоугольник + адрес ссылки
        private class LinkRect
        {
            public RectangleF Rect { get; set; }
            public string Url { get; set; }
        }

        private enum AnnotationResizeHandle
        {
            None,
            TopLeft,
            Top,
            TopRight,
            Left,
            Right,
            BottomLeft,
            Bottom,
            BottomRight
        }

        /// <summary>
        /// Field order, field types and the 32-character inline face name follow the Win32
        /// CHARFORMAT2W layout, with sequential Unicode marshalling. Reordering or resizing any
        /// field shifts every field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CHARFORMAT2W
        {
            /// <summary>
            /// By Win32 convention, cbSize must hold the marshalled size of this struct before it
            /// is passed to native code.
            /// </summary>
            public int cbSize;
            public uint dwMask;
            public uint dwEffects;
            public int yHeight;
            public int yOffset;
            public int crTextColor;
            public byte bCharSet;
            public byte bPitchAndFamily;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szFaceName;
            public ushort wWeight;
            public short sSpacing;
            public int crBackColor;
            public int lcid;
            public int dwReserved;
            public short sStyle;
            public ushort wKerning;
            public byte bUnderlineType;
            public byte bAnimation;
            public byte bRevAuthor;
            public byte bUnderlineColor;
        }

        private enum ResizeDirection
        {
            None,
            BottomRight,
            Right,
            Bottom
        }

        /// <summary>
        /// Finds the first free name of the form &lt;base&gt;_фрагмент_NN.dika in a PelsaTor folder
        /// under the user's documents folder, creating the folder if needed. It returns null
        /// without metadata. The base comes from the source image path, else the .dika project
        /// path, else the document path.
        /// </summary>
        private string BuildFragmentDikaPath()
        {
            if (_document?.Metadata == null) return null;

            string baseFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "PelsaTor");
            Directory.CreateDirectory(baseFolder);

            // Берём имя родителя; если source_image — используем сохранённый путь из метаданных
            string baseName;
            if (!string.IsNullOrEmpty(_document.Metadata.SourceImagePath))
            {
                baseName = Path.GetFileNameWithoutExtension(_document.Metadata.SourceImagePath);
            }
            else if (IsDikaProject)
            {
                baseName = Path.GetFileNameWithoutExtension(_currentDikaPath);
            }
            else
            {
                baseName = Path.GetFileNameWithoutExtension(_document.FilePath);
            }

            // Убираем _фрагмент_NN если уже есть суффикс
            int prefixIdx = baseName.IndexOf("_фрагмент_", StringComparison.OrdinalIgnoreCase);
            if (prefixIdx > 0) baseName = baseName.Substring(0, prefixIdx);

            int num = 1;
            string path;
            // Numbers count up from 01 until no file with that name exists; D2 pads to two digits
            // and widens past 99.
            do
            {
                path = Path.Combine(baseFolder, $"{baseName}_фрагмент_{num:D2}.dika");
                num++;
            } while (File.Exists(path));

            return path;
        }

        // ==================== СИНХРОНИЗАЦИЯ ФРЕЙМА С ПРОКРУТКОЙ ====================

        private void Panel_Scroll(object sender, ScrollEventArgs e)
        {           
            if (_isDraggingA4Content) return;// Во время перетаскивания фрейм уже обновлён — системный пересчёт не нужен
            if (!_a4FrameVisible || _a4FrameInPdf.IsEmpty) return;
            if (_pictureBox.Image == null) return;

            // The frame stays fixed on screen while the page scrolls, because it moves in PDF
            // units by the scroll delta divided by zoom. For example, scrolling 120 px down at
            // zoom 2 moves it 60 units down.
            int dScroll = e.NewValue - e.OldValue;
            if (dScroll == 0) return;

            float newX = _a4FrameInPdf.X;
            float newY = _a4FrameInPdf.Y;

            if (e.ScrollOrientation == ScrollOrientation.HorizontalScroll)
                newX += dScroll / _zoom;
            else if (e.ScrollOrientation == ScrollOrientation.VerticalScroll)
                newY += dScroll / _zoom;
            else
                return;

            var pageSize = _document?.Metadata?.GetPageSize(_currentPage);
            if (pageSize != null)
            {
                // The moved frame is clamped inside the page. A frame larger than the page is
                // pinned at 0 on that axis.
                newX = Math.Max(0, Math.Min(pageSize.Width - _a4FrameInPdf.Width, newX));
                newY = Math.Max(0, Math.Min(pageSize.Height - _a4FrameInPdf.Height, newY));
            }

            _a4FrameInPdf = new RectangleF(newX, newY, _a4FrameInPdf.Width, _a4FrameInPdf.Height);
            _pictureBox.Invalidate();
        }
    }
}
#pragma warning restore 1591
