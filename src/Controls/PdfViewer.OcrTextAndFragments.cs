using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text;
using PelsaTor.Models;
using PelsaTor.Services;
using PelsaTor.Forms;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        // Публичный метод для получения распознанного текста в области выделения
        public string GetOcrTextInSelection()
        {
            // An empty selection returns "" without loading OCR data. Otherwise the OCR pages are
            // reloaded on every call and only the current page is searched.
            if (_currentSelection.IsEmpty) return "";
            var ocrData = _ocrService.LoadOcrData(_document.FilePath);
            var page = ocrData?.Pages.FirstOrDefault(p => p.PageNumber == _currentPage);
            if (page == null) return "";
            // Converts picture-box pixels to page units by dividing by the zoom. For example,
            // X=200 at _zoom 2 becomes 100.
            RectangleF pdfRect = new RectangleF(
                _currentSelection.X / _zoom,
                _currentSelection.Y / _zoom,
                _currentSelection.Width / _zoom,
                _currentSelection.Height / _zoom
            );
            // IntersectsWith also picks up words that are only partly inside the selection. Words
            // keep the order they have in page.Words.
            var words = page.Words.Where(w => w.Bounds.IntersectsWith(pdfRect));
            return string.Join(" ", words.Select(w => w.Text));
        }
        /// <summary>
        /// Does the same as the parameterless overload, but for a caller-supplied rectangle in
        /// picture-box pixels. GetFullTextInSelection uses it to get the OCR part of its result.
        /// </summary>
        public string GetOcrTextInSelection(Rectangle selection)
        {
            if (selection.IsEmpty) return "";
            var ocrData = _ocrService.LoadOcrData(_document.FilePath);
            var page = ocrData?.Pages.FirstOrDefault(p => p.PageNumber == _currentPage);
            if (page == null) return "";
            RectangleF pdfRect = new RectangleF(
                selection.X / _zoom,
                selection.Y / _zoom,
                selection.Width / _zoom,
                selection.Height / _zoom
            );
            var words = page.Words.Where(w => w.Bounds.IntersectsWith(pdfRect));
            return string.Join(" ", words.Select(w => w.Text));
        }

        // Методы управления режимом OCR-выделения
        public void StartOcrSelectionMode()
        {
            // Other modes are reset first so that only OCR selection reacts to the mouse.
            // Invalidate repaints to remove any old selection frame.
            ResetAllModes();
            _ocrSelectionMode = true;
            _ocrSelectionRect = Rectangle.Empty;
            this.Cursor = Cursors.Cross;
            _pictureBox.Invalidate();
        }
        public void ExitOcrSelectionMode()
        {
            // Does nothing when the mode is already off, so it can be called unconditionally.
            if (_ocrSelectionMode)
            {
                _ocrSelectionMode = false;
                _ocrSelectionRect = Rectangle.Empty;
                _isSelecting = false;
                this.Cursor = Cursors.Default;
                _pictureBox.Invalidate();
            }
        }
        public string GetFullPageText(int pageNumber)
        {
            // OCR text comes first, then the text of each annotation on the page in list order.
            // Each non-empty piece goes on its own line.
            StringBuilder sb = new StringBuilder();

            // 1. Текст из OCR
            string ocrText = GetOcrTextForPage(pageNumber);
            if (!string.IsNullOrEmpty(ocrText))
                sb.AppendLine(ocrText);

            // 2. Тексты из всех аннотаций на этой странице
            if (_document != null)
            {
                // Annotations are matched by page number only, with no position test, unlike
                // GetFullTextInSelection.
                var anns = _document.Annotations.Where(a => a.PageNumber == pageNumber);
                foreach (var ann in anns)
                {
                    string annText = ExtractTextFromAnnotation(ann);
                    if (!string.IsNullOrEmpty(annText))
                        sb.AppendLine(annText);
                }
            }

            // TrimEnd removes the newline left by the last AppendLine, so a page with no text
            // gives "".
            return sb.ToString().TrimEnd();
        }


        // Аннотации
        public string GetFullTextInSelection(Rectangle selection)
        {
            // The OCR words come first, then the texts of annotations on the current page that
            // touch the same area.
            StringBuilder sb = new StringBuilder();
            string ocrText = GetOcrTextInSelection(selection);
            if (!string.IsNullOrEmpty(ocrText))
                sb.AppendLine(ocrText);

            // An empty selection still goes through the OCR overload, which returns "", and no
            // annotations are added.
            if (_document != null && !selection.IsEmpty)
            {
                // Uses the same pixel-to-page conversion as the OCR lookup, so both sources are
                // tested against one rectangle.
                RectangleF pdfRect = new RectangleF(
                    selection.X / _zoom,
                    selection.Y / _zoom,
                    selection.Width / _zoom,
                    selection.Height / _zoom
                );

                var anns = _document.Annotations.Where(a =>
                    a.PageNumber == _currentPage &&
                    (a.Bounds.IntersectsWith(pdfRect) || a.Bounds.Contains(pdfRect))
                );
                foreach (var ann in anns)
                {
                    string annText = ExtractTextFromAnnotation(ann);
                    if (!string.IsNullOrEmpty(annText))
                        sb.AppendLine(annText);
                }
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns null for types that carry no text, and for a table without data. Callers skip
        /// null and empty results.
        /// </summary>
        private string ExtractTextFromAnnotation(Annotation ann)
        {
            switch (ann.Type)
            {
                case AnnotationType.Text:
                    // The stored Text is preferred. Only when it is null are the wrapped TextLines
                    // joined with newlines.
                    return ann.Text ?? (ann.TextLines != null ? string.Join("\n", ann.TextLines) : null);
                case AnnotationType.Note:
                    return ann.NoteText;
                case AnnotationType.Table:
                    if (ann.TableData != null)
                    {
                        // Cells are flattened row by row, so the cell text reads left to right and
                        // top to bottom, separated by spaces.
                        var cellTexts = ann.TableData.Cells.SelectMany(row => row);
                        return string.Join(" ", cellTexts);
                    }
                    // A table whose TableData is null falls through to the final return null.
                    break;
                case AnnotationType.Image:
                    // Для изображений — подпись и текст внутри картинки через Tesseract
                    StringBuilder imgSb = new StringBuilder();
                    // The caption goes first. Recognised words from the picture follow on a second
                    // line.
                    if (!string.IsNullOrEmpty(ann.Text)) imgSb.AppendLine(ann.Text);
                    if (ann.ImageData != null && ann.ImageData.Length > 0)
                    {
                        // Any failure while decoding the bytes or recognising them is swallowed,
                        // so the result is then the caption alone, or "" with no caption.
                        try
                        {
                            using (var ms = new MemoryStream(ann.ImageData))
                            using (var img = Image.FromStream(ms))
                            {
                                // Вызываем Tesseract для распознавания текста внутри картинки
                                var words = _ocrService.RecognizeImage((Bitmap)img);
                                if (words != null && words.Count > 0)
                                    imgSb.AppendLine(string.Join(" ", words.Select(w => w.Text)));
                            }
                        }
                        catch (Exception) { }
                    }
                    // TrimEnd drops the trailing newline left by AppendLine.
                    return imgSb.ToString().TrimEnd();
            }
            return null;
        }
        // Проверка, есть ли OCR-данные для страницы
        public bool HasOcrDataForPage(int pageNumber)
        {
            // True only when the saved OCR data has at least one page entry with this number.
            var ocrData = _ocrService.LoadOcrData(_document.FilePath);
            return ocrData != null && ocrData.Pages.Any(p => p.PageNumber == pageNumber);
        }
        // Очистка OCR только
        public void ClearOcrDataForPage(int pageNumber)
        {
            // RemoveAll drops every entry with this page number, including duplicates. The
            // remaining pages are written back through the service.
            var ocrData = _ocrService.LoadOcrData(_document.FilePath);
            if (ocrData != null && ocrData.Pages != null)
            {
                ocrData.Pages.RemoveAll(p => p.PageNumber == pageNumber);
                _ocrService.SaveOcrData(_document.FilePath, ocrData.Pages);
            }
        }

        /// <summary>
        /// Проверяет наличие OCR-данных для всего документа.
        /// </summary>
        public bool HasAnyOcrData()
        {
            // False when nothing is stored, when the page list is null, or when the list is empty.
            var ocrData = _ocrService.LoadOcrData(_document.FilePath);
            return ocrData != null && ocrData.Pages != null && ocrData.Pages.Count > 0;
        }

        /// <summary>
        /// Очищает OCR-данные для всего документа.
        /// </summary>
        public void ClearAllOcrData()
        {
            // Saves an empty page list rather than removing the stored data.
            var ocrData = _ocrService.LoadOcrData(_document.FilePath);
            if (ocrData != null)
            {
                ocrData.Pages.Clear();
                _ocrService.SaveOcrData(_document.FilePath, ocrData.Pages);
            }
        }
        /// <summary>
        /// Encodes the image once as PNG. The bytes are used both for the temporary file handed to
        /// the editor and for the annotation, so the image can be read back later for OCR. Throws
        /// InvalidOperationException when no document or editor is loaded.
        /// </summary>
        public void InsertImageOnCurrentPage(Image image, string caption = null,
                                         float? desiredWidthPoints = null,
                                         float? desiredHeightPoints = null)
        {
            if (_document == null || _editor == null)
                throw new InvalidOperationException("Документ не загружен.");

            var (pageWidth, pageHeight) = GetPageSizeInPoints(_currentPage);
            byte[] imageBytes;
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                imageBytes = ms.ToArray();
            }

            float width, height;
            // The caller's size is used only when both dimensions are given. It is then taken
            // as-is, without the 80% page limit.
            if (desiredWidthPoints.HasValue && desiredHeightPoints.HasValue)
            {
                width = desiredWidthPoints.Value;
                height = desiredHeightPoints.Value;
            }
            else
            {
                // Рассчитать автоматически: использовать DPI экрана
                float screenDpi = _appSettings.GetScreenDPI();
                // Converts pixels to points at 72 per inch. Example: 960×480 px at 96 DPI gives
                // 720×360 pt.
                width = image.Width * 72f / screenDpi;
                height = image.Height * 72f / screenDpi;
                // Если слишком большое, уменьшим (не более 80% страницы)
                float maxWidth = pageWidth * 0.8f;
                float maxHeight = pageHeight * 0.8f;
                if (width > maxWidth || height > maxHeight)
                {
                    // One uniform factor keeps the aspect ratio. Example on a 595×842 pt page: the
                    // limits are 476×673.6, the scale is min(0.661, 1.87) = 0.661, and 720×360
                    // becomes 476×238.
                    float scale = Math.Min(maxWidth / width, maxHeight / height);
                    width *= scale;
                    height *= scale;
                }
            }

            // Позиция: центр страницы
            float x = (pageWidth - width) / 2f;
            // Centres the image on the page. Continuing the example: x = (595−476)/2 = 59.5 and y
            // = (842−238)/2 = 302.
            float y = (pageHeight - height) / 2f;

            // Сохраняем временный файл
            string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".png");
            File.WriteAllBytes(tempPath, imageBytes);

            // Вставляем через PdfEditor
            _editor.InsertImage(_currentPage,
                new PointF(x, y),
                tempPath,
                width, height);

            // Создаём аннотацию без рамки (прозрачный цвет и UseBorder = false)
            var newImgAnn = new Annotation
            {
                PageNumber = _currentPage,
                Bounds = new RectangleF(x, y, width, height),
                Color = Color.Transparent,      // ← скрываем рамку
                Text = caption ?? "Изображение",
                Type = AnnotationType.Image,
                CreatedAt = DateTime.Now,
                ImageData = imageBytes,
                UseBorder = false               // ← рамка выключена
            };
            // The annotation is saved to JSON before the undo action is recorded. That keeps the
            // stored annotation list and the history in step.
            _document.Annotations.Add(newImgAnn);
            _document.SaveAnnotationsToJson();
            CurrentPageHistory.AddAction(new AddImageAnnotationAction(this, _currentPage, newImgAnn));
            SaveHistoryToJson();

            // Re-renders the page, raises the modified event and rebuilds the selectable list, so
            // the new image can be picked at once.
            RenderCurrentPage();
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            RebuildSelectableList();

            // The temporary file is removed only after the editor call returns. Any deletion
            // failure is ignored.
            try { File.Delete(tempPath); } catch { }
        }
        public void StartScreenshotMode()
        {
            // Like StartOcrSelectionMode, it clears the other modes and any earlier rectangle
            // before showing the cross cursor.
            ResetAllModes();
            _screenshotMode = true;
            _screenshotRect = Rectangle.Empty;
            this.Cursor = Cursors.Cross;
            _pictureBox.Invalidate();
        }

        public void ExitScreenshotMode()
        {
            // Unlike ExitOcrSelectionMode, this resets the state whether or not the mode was on.
            _screenshotMode = false;
            _screenshotRect = Rectangle.Empty;
            this.Cursor = Cursors.Default;
            _pictureBox.Invalidate();
        }

        public void ClearScreenshotRect()
        {
            // Clears only the drawn rectangle. Screenshot mode itself stays active.
            _screenshotRect = Rectangle.Empty;
            _pictureBox.Invalidate();
        }

        public Rectangle ScreenshotRect => _screenshotRect;

        /// <summary>
        /// screenRect is in the pixel coordinates of the picture box image. It is clipped to the
        /// bitmap, and null is returned when there is no bitmap or no overlap. The caller owns the
        /// returned bitmap.
        /// </summary>
        public Image GetScreenshotWithAnnotations(Rectangle screenRect)
        {
            if (_pictureBox.Image == null) return null;
            if (!(_pictureBox.Image is Bitmap originalBitmap)) return null;
            Rectangle clippedRect = screenRect;
            clippedRect.Intersect(new Rectangle(0, 0, originalBitmap.Width, originalBitmap.Height));
            if (clippedRect.Width <= 0 || clippedRect.Height <= 0) return null;
            Bitmap resultBitmap = new Bitmap(clippedRect.Width, clippedRect.Height);
            using (Graphics g = Graphics.FromImage(resultBitmap))
            {
                // Copies the clipped region of the rendered page to the origin of the new bitmap.
                g.DrawImage(originalBitmap, 0, 0, clippedRect,
                    GraphicsUnit.Pixel);
                // Shifts drawing so that annotations painted in full-page coordinates line up with
                // the crop. For example, with a crop at (100,50), an annotation at (120,70) lands
                // at (20,20).
                g.TranslateTransform(-clippedRect.X, -clippedRect.Y);
                DrawAnnotations(g);
                g.ResetTransform();
            }
            return resultBitmap;
        }


        /// <summary>
        /// Walks the editor text character by character and groups runs with the same face, size,
        /// style and colour into fragments. Hidden link blocks are turned into the LinkDestination
        /// of the fragment that follows them. An empty or null box gives an empty list.
        /// </summary>
        public List<TextFragment> ExtractFragmentsFromRichTextBox(RichTextBox rtb)
        {
            var fragments = new List<TextFragment>();
            if (rtb == null || string.IsNullOrEmpty(rtb.Text)) return fragments;

            int savedStart = rtb.SelectionStart;
            int savedLength = rtb.SelectionLength;

            // Redrawing is turned off for the whole scan and turned back on in finally, followed
            // by Invalidate, so the box repaints once.
            SendMessage(rtb.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            try
            {
                string text = rtb.Text;
                int i = 0;
                string pendingLink = null;

                while (i < text.Length)
                {
                    // Скрытая ссылка: адрес между двумя маркерами нулевой ширины
                    if (i + 1 < text.Length && text[i] == '\u200B')
                    {
                        int secondMarker = text.IndexOf('\u200B', i + 1);
                        if (secondMarker > i + 1)
                        {
                            pendingLink = text.Substring(i + 1, secondMarker - (i + 1));
                            i = secondMarker + 1;
                            continue;
                        }
                    }

                    var (charFace, font, savedStyle, savedColor) = ReadFormatAt(rtb, i);
                    float fontSize = font;

                    // A character below 1 pt or in white is treated as hidden and dropped one at a
                    // time. It never starts a fragment, even when its colour was chosen on
                    // purpose.
                    if (fontSize < 1.0f || savedColor == Color.White)
                    {
                        i++;
                        continue;
                    }

                    // The inner loop always takes at least the character at fragStart, since it
                    // matches its own format. Each fragment is therefore non-empty and the scan
                    // always moves forward.
                    int fragStart = i;
                    while (i < text.Length)
                    {
                        // Stops a run at a marker after its first character, so the outer loop can
                        // read the next hidden link.
                        if (text[i] == '\u200B' && i > fragStart) break;

                        var (cf2, size2, style2, color2) = ReadFormatAt(rtb, i);
                        // Sizes within 0.01 count as equal. This absorbs rounding in the scaled
                        // font sizes.
                        if (size2 < 1.0f || color2 == Color.White || cf2 != charFace ||
                            Math.Abs(size2 - fontSize) > 0.01f || style2 != savedStyle || color2 != savedColor)
                            break;

                        i++;
                    }

                    // Style bits 1, 2 and 4 match FontStyle Bold, Italic and Underline. The size
                    // goes back to points: a 24 px font at _zoom 2 and DisplayScale 1 is stored as
                    // 12.
                    fragments.Add(new TextFragment
                    {
                        Text = text.Substring(fragStart, i - fragStart),
                        Bold = (savedStyle & 1) != 0,
                        Italic = (savedStyle & 2) != 0,
                        Underline = (savedStyle & 4) != 0,
                        Color = savedColor,
                        LinkDestination = pendingLink,
                        FontSize = fontSize / _zoom / DisplayScale
                    });
                    // Only the first fragment after a link block gets the address. Text after it,
                    // even in the same format, forms a new fragment with no link.
                    pendingLink = null; // Сброс после использования
                }
            }
            finally
            {
                // Restores the caller's selection, clamped to the current text length.
                if (savedStart <= rtb.TextLength)
                    rtb.Select(savedStart, Math.Min(savedLength, rtb.TextLength - savedStart));

                SendMessage(rtb.Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
                rtb.Invalidate();
            }
            return fragments;
        }

        public void LoadFragmentsIntoRichTextBox(RichTextBox rtb, Annotation ann)
        {
            if (rtb == null || ann == null) return;
            // Under Mono a RichTextBox drops its formatting when its handle is first made, so the
            // handle is made before the fragments are written.
            _ = rtb.Handle;

            // Clearing, appending and normalising must run in this order. Normalising reads the
            // formats that appending has just written.
            rtb.SuspendLayout();
            try
            {
                rtb.Clear();

                // Подготовка фрагментов
                var fragments = PrepareFragmentsForLoad(ann);

                // Добавление фрагментов
                AppendFragmentsToRichTextBox(rtb, ann, fragments);

                // Нормализация переносов
                NormalizeParagraphMarks(rtb);
            }
            finally
            {
                rtb.ResumeLayout();
            }

            // Leaves the caret at the start with nothing selected.
            rtb.Select(0, 0);
        }

        // ─────────────────────────────────────────────────────────────────
        // Подготовка списка TextFragment для загрузки в RichTextBox.
        // Если фрагментов нет, строится один фрагмент из свойств аннотации.
        // ─────────────────────────────────────────────────────────────────
        private static List<TextFragment> PrepareFragmentsForLoad(Annotation ann)
        {
            // Returns the annotation's own list instance, not a copy.
            if (ann.Fragments != null && ann.Fragments.Count > 0)
                return ann.Fragments;

            return new List<TextFragment>
            {
                new TextFragment
                {
                    // A size of zero or less becomes null, so AppendFragmentsToRichTextBox uses
                    // its 12 pt fallback instead.
                    Text = ann.Text ?? string.Empty,
                    Bold = ann.FontBold,
                    Italic = ann.FontItalic,
                    Underline = ann.FontUnderline,
                    Color = ann.Color,
                    FontSize = ann.FontSize > 0 ? ann.FontSize : (float?)null,
                    LinkDestination = ann.LinkDestination
                }
            };
        }

        /// <summary>
        /// Each fragment is written in the annotation's font family. Only style, size and colour
        /// vary by fragment. A fragment with empty text is skipped together with its link.
        /// </summary>
        private void AppendFragmentsToRichTextBox(
            RichTextBox rtb,
            Annotation ann,
            List<TextFragment> fragments)
        {
            string fallbackFont = string.IsNullOrEmpty(ann.FontName) ? "Arial" : ann.FontName;
            float fallbackSize = ann.FontSize > 0 ? ann.FontSize : 12f;

            foreach (var frag in fragments)
            {
                if (string.IsNullOrEmpty(frag.Text)) continue;

                if (!string.IsNullOrEmpty(frag.LinkDestination))
                {
                    // Writes the link as marker + address + marker in white at size 1.
                    // ExtractFragmentsFromRichTextBox later turns this back into LinkDestination.
                    string hiddenTarget = "\u200B" + frag.LinkDestination + "\u200B";
                    int start = rtb.TextLength;
                    rtb.Select(start, 0);
                    rtb.AppendText(hiddenTarget);
                    rtb.Select(start, hiddenTarget.Length);
                    rtb.SelectionColor = Color.White;
                    rtb.SelectionFont = new Font(rtb.Font.FontFamily, 1);
                }

                int fragStart = rtb.TextLength;
                // Under Mono, text appended while the previous fragment is still selected shifts
                // the next Select, so the selection is collapsed to the end first.
                rtb.Select(fragStart, 0);
                rtb.AppendText(frag.Text);
                rtb.Select(fragStart, frag.Text.Length);

                FontStyle style = FontStyle.Regular;
                if (frag.Bold) style |= FontStyle.Bold;
                if (frag.Italic) style |= FontStyle.Italic;
                if (frag.Underline) style |= FontStyle.Underline;

                // Converts points to the displayed size. For example, 12 pt at _zoom 1.5 and
                // DisplayScale 1 is shown at 18. ExtractFragmentsFromRichTextBox divides by the
                // same factors.
                float sz = frag.FontSize ?? fallbackSize;
                rtb.SelectionFont = new Font(fallbackFont, sz * _zoom * DisplayScale, style);

                rtb.SelectionColor = frag.Color;
            }
        }

        /// <summary>
        /// Исправляет все невидимые переносы строк.
        /// </summary>
        private static void NormalizeParagraphMarks(RichTextBox rtb)
        {
            // Gives every '\n', and the insertion point at the end of the text, the font and
            // colour of the last visible character in its paragraph. A break then keeps the
            // paragraph's visible format rather than the size-1 white format of a hidden link
            // before it.
            if (rtb == null || rtb.TextLength == 0) return;

            string text = rtb.Text;
            int savedSelStart = rtb.SelectionStart;
            int savedSelLen = rtb.SelectionLength;

            try
            {
                // Собираем позиции всех '\n'
                var nlPositions = new List<int>();
                // Positions come from one text snapshot. Changing fonts and colours does not
                // change the text length, so the positions stay valid during the loop.
                for (int i = 0; i < text.Length; i++)
                    if (text[i] == '\n') nlPositions.Add(i);

                // Добавляем конец текста как «псевдо-позицию» для последнего параграфа
                nlPositions.Add(rtb.TextLength);

                foreach (int nlPos in nlPositions)
                {
                    // Ищем последний видимый символ, предшествующий этому '\n'
                    var (lastFont, lastColor) = FindLastVisibleFormat(rtb, text, nlPos);
                    // A paragraph with no visible character is left as it is.
                    if (lastFont == null) continue;

                    // Выбираем сам '\n' и применяем к нему формат
                    if (nlPos < rtb.TextLength)
                        rtb.Select(nlPos, 1);
                    else
                        rtb.Select(rtb.TextLength, 0);

                    rtb.SelectionFont = lastFont;
                    rtb.SelectionColor = lastColor;
                }
            }
            finally
            {
                // Restores the selection that the per-character selects have moved.
                if (savedSelStart <= rtb.TextLength)
                    rtb.Select(savedSelStart, Math.Min(savedSelLen, rtb.TextLength - savedSelStart));
            }
        }

        /// <summary>
        /// Находит форматирование последнего ВИДИМОГО символа перед заданной позицией в пределах абзаца.
        /// Пропускает скрытые ссылки (пары \u200B...\u200B и адрес между ними).
        /// </summary>
        private static (Font font, Color color) FindLastVisibleFormat(
            RichTextBox rtb, string text, int beforePos)
        {
            // Scans backwards from just before beforePos. It stops at a line break and returns
            // (null, Color.Empty) when no visible character is found.
            for (int i = beforePos - 1; i >= 0; i--)
            {
                // Встретили закрывающий маркер ссылки
                if (text[i] == '\u200B')
                {
                    // Ищем открывающий маркер этого же блока
                    int openPos = text.LastIndexOf('\u200B', i - 1);
                    // Jumps to the opening marker. The loop's i-- then continues just before the
                    // link block, so the address is never inspected.
                    if (openPos >= 0)
                        i = openPos; // перепрыгиваем через скрытый переход
                    continue;
                }

                // Дошли до начала абзаца — дальше не ищем
                if (text[i] == '\n' || text[i] == '\r')
                    break;

                // Selecting a character is how its format is read, so this moves the editor
                // selection. NormalizeParagraphMarks restores it afterwards.
                rtb.Select(i, 1);
                var f = rtb.SelectionFont;
                // Fonts under 2 pt count as hidden. This covers the size-1 link text written by
                // AppendFragmentsToRichTextBox.
                if (f != null && f.Size >= 2f) // маленькие — скрытые ссылки, пропускаем
                    return (f, rtb.SelectionColor);
            }

            return (null, Color.Empty);
        }



        /// <summary>Переключает жирный шрифт для выделенного текста.</summary>
        private void ToggleBold()
        {
            if (_textEditor == null || _textEditor.SelectionLength == 0) return;
            // XOR toggles only this one style bit. The selection's own family and size are kept;
            // the editor's base font is used only when the selection has no single font.
            FontStyle newStyle = (_textEditor.SelectionFont?.Style ?? _textEditor.Font.Style) ^ FontStyle.Bold;
            _textEditor.SelectionFont = new Font(_textEditor.SelectionFont ?? _textEditor.Font, newStyle);
        }

        /// <summary>Переключает курсив для выделенного текста.</summary>
        private void ToggleItalic()
        {
            if (_textEditor == null || _textEditor.SelectionLength == 0) return;
            // Same pattern as ToggleBold. For example, Bold|Italic ^ Italic leaves Bold. Nothing
            // happens without a selection.
            FontStyle newStyle = (_textEditor.SelectionFont?.Style ?? _textEditor.Font.Style) ^ FontStyle.Italic;
            _textEditor.SelectionFont = new Font(_textEditor.SelectionFont ?? _textEditor.Font, newStyle);
        }

        /// <summary>Переключает подчёркивание для выделенного текста.</summary>
        private void ToggleUnderline()
        {
            if (_textEditor == null || _textEditor.SelectionLength == 0) return;
            // Same XOR toggle, applied to the Underline bit only.
            FontStyle newStyle = (_textEditor.SelectionFont?.Style ?? _textEditor.Font.Style) ^ FontStyle.Underline;
            _textEditor.SelectionFont = new Font(_textEditor.SelectionFont ?? _textEditor.Font, newStyle);
        }

        /// <summary>Открывает диалог выбора цвета и применяет его к выделенному тексту.</summary>
        private void ChangeColor()
        {
            if (_textEditor == null || _textEditor.SelectionLength == 0) return;
            // The flag is true only while the modal dialog is up and is cleared in finally, even
            // if the dialog throws. Focus then goes back to the editor.
            _isDialogOpen = true;
            try
            {
                using (var colorDlg = new CustomColorDialog(_textEditor.SelectionColor))
                {
                    if (colorDlg.ShowDialog(this) == DialogResult.OK)
                    {
                        _textEditor.SelectionColor = colorDlg.SelectedColor;
                        _textEditor.Invalidate();
                    }
                }
            }
            finally
            {
                _isDialogOpen = false;
                _textEditor.Focus(); // возвращаем фокус после закрытия
            }
        }

       
        // ─────────────────────────────────────────────────────────────────────
        // ChangeFontSize: спрашивает размер у пользователя и применяет к
        // выделенному фрагменту без изменения семейства/стиля/цвета.
        // ─────────────────────────────────────────────────────────────────────
        private void ChangeFontSize()
        {
            if (_textEditor == null || _textEditor.SelectionLength == 0) return;

            // With mixed fonts in the selection, SelectionFont is null, so the editor's base font
            // supplies the family, style and starting size.
            Font cur = _textEditor.SelectionFont ?? _textEditor.Font;
            // Текущий размер в пт (память) = размер экранного шрифта / зум
            float currentPt = cur.Size / _zoom / DisplayScale;

            _isDialogOpen = true;
            try
            {
                using (var dlg = new PelsaTor.Forms.FontSizeDialog(currentPt))
                {
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                    {
                        // Converts the chosen points back to the displayed size. For example, 12
                        // pt at _zoom 1.5 and DisplayScale 1 becomes 18, matching the division
                        // above. The colour is not touched.
                        float newEmSize = dlg.SelectedSizePt * _zoom * DisplayScale;
                        _textEditor.SelectionFont = new Font(cur.FontFamily, newEmSize, cur.Style);
                        _textEditor.Invalidate();
                    }
                }
            }
            finally
            {
                _isDialogOpen = false;
                _textEditor.Focus();
            }
        }
        /// <summary>Открывает диалог для вставки гиперссылки и добавляет её в текст.</summary>
        private void InsertHyperlink()
        {
            if (_textEditor == null) return;
            _isDialogOpen = true;
            // Builds a small modal form in code that asks for a URL and a display text. When text
            // is selected, it pre-fills the display text.
            using (var dlg = new Form())
            {
                dlg.Text = "Вставка гиперссылки";
                dlg.Size = new Size(400, 150);
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;

                var lblUrl = new Label() { Text = "URL:", Location = new Point(10, 15), Size = new Size(40, 20) };
                var txtUrl = new TextBox() { Location = new Point(60, 12), Size = new Size(300, 20), Text = "http://" };
                var lblText = new Label() { Text = "Текст:", Location = new Point(10, 45), Size = new Size(40, 20) };
                var txtText = new TextBox() { Location = new Point(60, 42), Size = new Size(300, 20) };
                if (_textEditor.SelectionLength > 0)
                    txtText.Text = _textEditor.SelectedText;

                var btnOk = new Button() { Text = "ОК", Location = new Point(200, 80), Size = new Size(75, 25), DialogResult = DialogResult.OK };
                var btnCancel = new Button() { Text = "Отмена", Location = new Point(285, 80), Size = new Size(75, 25), DialogResult = DialogResult.Cancel };

                dlg.Controls.AddRange(new Control[] { lblUrl, txtUrl, lblText, txtText, btnOk, btnCancel });
                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    string url = txtUrl.Text.Trim();
                    // With no display text, the URL itself is shown.
                    string displayText = string.IsNullOrEmpty(txtText.Text) ? url : txtText.Text;
                    if (string.IsNullOrEmpty(url)) return;

                    int insertPos = _textEditor.SelectionStart;
                    // Вставляем: <невидимый URL>[видимый текст]
                    string finalText = "\u200B" + url + "\u200B" + displayText; // marker + url + marker + displayText

                    // Replaces the selection with marker + URL + marker + text, all starting at
                    // insertPos.
                    _textEditor.SelectedText = finalText;
                    // Example: with insertPos 10 and an 8-character URL, the URL covers 11–18, the
                    // closing marker sits at 19, and the display text starts at 20 = 10 + 2 + 8.
                    int urlStart = insertPos + 1;

                    // Делаем URL невидимым (белый цвет, мелкий шрифт)
                    _textEditor.Select(urlStart, url.Length);
                    _textEditor.SelectionColor = Color.White;
                    // The URL is hidden by white colour and 4 pt size. The markers keep whatever
                    // format the insertion gave them.
                    _textEditor.SelectionFont = new Font(_textEditor.Font.FontFamily, 4f);

                    // Затем делаем видимый текст синим и подчёркнутым
                    int displayStart = insertPos + 2 + url.Length;
                    _textEditor.Select(displayStart, displayText.Length);
                    _textEditor.SelectionColor = Color.Blue;
                    // The visible text is blue and underlined, in the editor's base font rather
                    // than the surrounding text's font.
                    _textEditor.SelectionFont = new Font(_textEditor.Font, FontStyle.Underline);

                    // Снимается выделение
                    _textEditor.Select(insertPos + finalText.Length, 0);
                    _textEditor.Invalidate();
                }

            }
            _isDialogOpen = false;
            _textEditor.Focus();
        }
        /// <summary>
        /// Возвращает высоту ascent (выше baseline) шрифта в пикселях при заданном Graphics.
        /// </summary>
        private static float GetFontAscent(Font font, Graphics g)
        {
            // Treats font.Size as points and scales the family's ascent to device pixels. Example:
            // 12 pt with cell ascent 1800 and em height 2000 at 96 DPI gives 12 × 0.9 × 96/72 =
            // 14.4 px.
            if (font == null) return 0f;
            FontFamily family = font.FontFamily;
            float emHeight = family.GetEmHeight(font.Style);
            // Without a usable em height, three quarters of the size is used as the ascent.
            if (emHeight <= 0f)
                return font.Size * 0.75f * g.DpiY / 72f;
            float cellAscent = family.GetCellAscent(font.Style);
            return font.Size * cellAscent / emHeight * g.DpiY / 72f;
        }

        /// <summary>
        /// Разбивает строку символов на строки, перенос по словам
        /// с проверкой фактической ширины MeasureString (не приближением).
        /// </summary>
        private List<string> BuildLinesFromText(
            string text, float maxWidth,
            string fontName, float fontSize,
            bool bold, bool italic, bool underline)
        {
            var lines = new List<string>();
            // Null or empty text gives an empty list.
            if (string.IsNullOrEmpty(text)) return lines;

            FontStyle style = FontStyle.Regular;
            if (bold) style |= FontStyle.Bold;
            if (italic) style |= FontStyle.Italic;
            if (underline) style |= FontStyle.Underline;

            // Measuring uses the displayed font size. A size of zero or less falls back to 12 pt.
            float drawSize = (fontSize > 0 ? fontSize : 12f) * _zoom * DisplayScale;
            // Example: a width of 100 at _zoom 2 allows 201.5 px. The extra 1.5 px tolerates small
            // measuring differences.
            float maxWidthPx = maxWidth * _zoom + 1.5f;

            using (Graphics g = _pictureBox.CreateGraphics())
            using (Font f = new Font(fontName, drawSize, style))
            {
                // Handles both \r\n and \n breaks. An empty paragraph adds an empty line, so blank
                // lines are kept.
                foreach (string paragraph in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                {
                    if (string.IsNullOrEmpty(paragraph)) { lines.Add(""); continue; }

                    // Greedy wrap: words are added while the measured line still fits. A single
                    // word wider than the limit gets a line of its own and is not broken.
                    // Consecutive spaces give empty tokens, which keep the extra spaces.
                    string[] tokens = paragraph.Split(' ');
                    string cur = "";
                    foreach (string token in tokens)
                    {
                        string test = cur.Length == 0 ? token : cur + " " + token;
                        float w = g.MeasureString(test, f).Width;
                        if (w <= maxWidthPx) { cur = test; continue; }
                        if (cur.Length > 0) lines.Add(cur);
                        cur = token;
                    }
                    if (cur.Length > 0) lines.Add(cur);
                }
            }
            return lines;
        }


        /// <summary>
        /// Записывает текущий текст аннотации ann.Text в TextLines, разбив по ширине
        /// прямоугольника с учетом переноса по словам.
        /// </summary>
        private void RecalculateTextLines(Annotation ann)
        {
            // Returns without change when there is no text, so any earlier TextLines stay as they
            // were.
            if (ann == null || string.IsNullOrEmpty(ann.Text)) return;
            // Wraps to the annotation's width in page units. BuildLinesFromText scales it by the
            // zoom before measuring.
            float maxWidth = ann.Bounds.Width;
            ann.TextLines = BuildLinesFromText(ann.Text, maxWidth,
                ann.FontName, ann.FontSize,
                ann.FontBold, ann.FontItalic, ann.FontUnderline);
        }
    }
}
