using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PelsaTor.Forms;
using PelsaTor.Models;
using PelsaTor.Services;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Пользовательский элемент управления для отображения PDF-документов.
    /// Поддерживает навигацию, масштабирование, выделение текста и аннотации (текст, изображения, таблицы, фигуры).
    /// </summary>
    public partial class PdfViewer : UserControl
    {
        #region - OCR Способы

        /// <summary>
        /// Возвращает распознанный текст, попадающий в текущее выделенное теким областью
        /// </summary>
        public string GetOcrTextInSelection()
        {
            // An empty selection returns "" without touching stored OCR data. The data is loaded
            // again on every call.
            if (_currentSelection.IsEmpty)
                return "";

            // Загружаем OCR данные для текущей страницы
            var ocrData = _ocrService.LoadOcrData(_document.FilePath);
            // Only words of the current page are used. Missing data or a missing page gives "".
            var pageData = ocrData?.Pages.FirstOrDefault(p => p.PageNumber == _currentPage);
            if (pageData == null)
                return "";

            // Преобразуем выделенный прямоугольник из экранных координат в координаты PDF
            var pdfRect = new RectangleF(
                _currentSelection.X / _zoom,
                _currentSelection.Y / _zoom,
                _currentSelection.Width / _zoom,
                _currentSelection.Height / _zoom);

            // Собираем текст всех слов, чей ограничивающий прямоугольник пересекается с выделением
            var textParts = pageData.Words
                .Where(w => w.Bounds.IntersectsWith(pdfRect))
                .Select(w => w.Text);

            return string.Join(" ", textParts);
        }

        /// <summary>
        /// Возвращает распознанный текст из заданного прямоугольника (в экранных координатах)
        /// </summary>
        public string GetOcrTextInSelection(Rectangle selection)
        {
            // This overload is the same as the parameterless one, but takes the rectangle in
            // PictureBox coordinates.
            if (selection.IsEmpty)
                return "";

            var ocrData = _ocrService.LoadOcrData(_document.FilePath);
            var pageData = ocrData?.Pages.FirstOrDefault(p => p.PageNumber == _currentPage);
            if (pageData == null)
                return "";

            // Screen coordinates become PDF units by dividing by _zoom. Example: at zoom 2,
            // (100,40,60,20) becomes (50,20,30,10).
            var pdfRect = new RectangleF(
                selection.X / _zoom,
                selection.Y / _zoom,
                selection.Width / _zoom,
                selection.Height / _zoom);

            // A word that only partly overlaps the selection is still returned whole.
            var textParts = pageData.Words
                .Where(w => w.Bounds.IntersectsWith(pdfRect))
                .Select(w => w.Text);

            // Words are joined with single spaces in stored order, so line breaks are lost.
            return string.Join(" ", textParts);
        }

        /// <summary>
        /// Переводит пользователя в режим выделения области для OCR
        /// </summary>
        public void StartOcrSelectionMode()
        {
            // Other modes are reset first, so their flags do not stay active alongside OCR
            // selection.
            ResetAllModes();
            _ocrSelectionMode = true;
            _ocrSelectionRect = Rectangle.Empty;
            Cursor = Cursors.Cross;
            _pictureBox.Invalidate();
        }

        /// <summary>
        /// Метод для сброса режима выделения OCR
        /// </summary>
        public void ExitOcrSelectionMode()
        {
            // Does nothing outside OCR mode, so a cursor set by another mode is left alone.
            if (_ocrSelectionMode)
            {
                _ocrSelectionMode = false;
                _ocrSelectionRect = Rectangle.Empty;
                // Cleared so a drag in progress does not continue once the mode is gone.
                _isSelecting = false;
                Cursor = Cursors.Default;
                _pictureBox.Invalidate();
            }
        }


        /// <summary>
        /// Возвращает полный текст страницы, включая OCR-слои и текст из текстовых аннотаций.
        /// </summary>
        public string GetFullPageText(int pageNumber)
        {
            var sb = new StringBuilder();

            // 1. OCR-текст страницы
            string ocrText = GetOcrTextForPage(pageNumber);
            if (!string.IsNullOrEmpty(ocrText))
                sb.AppendLine(ocrText);

            // 2. Текст из текстовых аннотаций на этой странице
            if (_document != null)
            {
                // Only these four types contribute. For images this runs recognition on each one
                // during the call.
                var textAnnotations = _document.Annotations
                    .Where(a => a.PageNumber == pageNumber &&
                                (a.Type == AnnotationType.Text ||
                                 a.Type == AnnotationType.Note ||
                                 a.Type == AnnotationType.Table ||
                                 a.Type == AnnotationType.Image));

                foreach (var ann in textAnnotations)
                {
                    string annText = ExtractTextFromAnnotation(ann);
                    if (!string.IsNullOrEmpty(annText))
                        sb.AppendLine(annText);
                }
            }

            // TrimEnd drops the last newline. The result is "" when nothing is found.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Возвращает полный текст из выделенной области (OCR + аннотации).
        /// </summary>
        public string GetFullTextInSelection(Rectangle selection)
        {
            // Uses _currentPage, unlike GetFullPageText, which takes a page number.
            var sb = new StringBuilder();

            // 1. OCR текст в выделении
            string ocrText = GetOcrTextInSelection(selection);
            if (!string.IsNullOrEmpty(ocrText))
                sb.AppendLine(ocrText);

            // 2. Аннотации, пересекающиеся со выделением
            if (_document != null && !selection.IsEmpty)
            {
                var pdfRect = new RectangleF(
                    selection.X / _zoom,
                    selection.Y / _zoom,
                    selection.Width / _zoom,
                    selection.Height / _zoom);

                // Every annotation type is checked here, but the extractor returns null for types
                // other than the four it handles.
                var annotations = _document.Annotations.Where(a =>
                    a.PageNumber == _currentPage &&
                    a.Bounds.IntersectsWith(pdfRect));

                foreach (var ann in annotations)
                {
                    string annText = ExtractTextFromAnnotation(ann);
                    if (!string.IsNullOrEmpty(annText))
                        sb.AppendLine(annText);
                }
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Извлекает текст из аннотации в зависимости от её типа.
        /// </summary>
        private string ExtractTextFromAnnotation(Annotation ann)
        {
            switch (ann.Type)
            {
                case AnnotationType.Text:
                    // Text wins over TextLines. The lines are joined only when Text is null.
                    return ann.Text ?? (ann.TextLines != null ? string.Join("\n", ann.TextLines) : null);
                case AnnotationType.Note:
                    return ann.NoteText;
                case AnnotationType.Table:
                    // Cells are flattened row by row with single spaces.
                    if (ann.TableData != null)
                        return string.Join(" ", ann.TableData.Cells.SelectMany(row => row));
                    return null;
                case AnnotationType.Image:
                    var sb = new StringBuilder();
                    if (!string.IsNullOrEmpty(ann.Text))
                        sb.AppendLine(ann.Text); // подпись
                    if (ann.ImageData != null && ann.ImageData.Length > 0)
                    {
                        // Any failure here is swallowed, whether the bytes are unreadable or
                        // recognition fails. The caption, if any, is still returned.
                        try
                        {
                            // The MemoryStream has to stay open for as long as the Image built
                            // from it is used, so both are disposed together after recognition. A
                            // non-bitmap image makes the cast throw, and the catch below handles
                            // that.
                            using (var ms = new MemoryStream(ann.ImageData))
                            using (var img = Image.FromStream(ms))
                            {
                                // Распознаём изображение в реальном времени
                                var ocrWords = _ocrService.RecognizeImage((Bitmap)img);
                                if (ocrWords != null && ocrWords.Count > 0)
                                {
                                    string imgText = string.Join(" ", ocrWords.Select(w => w.Text));
                                    sb.AppendLine(imgText);
                                }
                            }
                        }
                        catch (Exception )
                        {
                            // Если распознавание не удалось, просто пропускаем
                        }
                    }
                    // Can be "" when there is no caption and nothing was recognized.
                    return sb.ToString().TrimEnd();
                default:
                    return null;
            }
        }



        /// <summary>
        /// Проверяет, есть ли OCR-данные для страницы.
        /// </summary>
        public bool HasOcrDataForPage(int pageNumber)
        {
            var ocrData = _ocrService.LoadOcrData(_document.FilePath);
            if (ocrData == null) return false;
            return ocrData.Pages.Any(p => p.PageNumber == pageNumber);
        }

        /// <summary>
        /// Очищает OCR-слой для указанной страницы.
        /// </summary>
        public void ClearOcrDataForPage(int pageNumber)
        {
            // Removes every entry with this page number and saves the rest. Nothing is saved when
            // no data exists.
            var ocrData = _ocrService.LoadOcrData(_document.FilePath);
            if (ocrData != null && ocrData.Pages != null)
            {
                ocrData.Pages.RemoveAll(p => p.PageNumber == pageNumber);
                _ocrService.SaveOcrData(_document.FilePath, ocrData.Pages);
            }
        }

        /// <summary>
        /// Проверяет, есть ли OCR-данные хотя бы для одной страницы документа.
        /// </summary>
        public bool HasAnyOcrData()
        {
            var ocrData = _ocrService.LoadOcrData(_document.FilePath);
            // A null page list counts as no data.
            return ocrData != null && ocrData.Pages != null && ocrData.Pages.Count > 0;
        }

        /// <summary>
        /// Очищает все OCR-данные для текущего документа.
        /// </summary>
        public void ClearAllOcrData()
        {
            var ocrData = _ocrService.LoadOcrData(_document.FilePath);
            if (ocrData != null)
            {
                ocrData.Pages.Clear();
                // An empty list is saved, so stored data is cleared without deleting the file.
                _ocrService.SaveOcrData(_document.FilePath, ocrData.Pages);
            }
        }

        #endregion




        #region - Вставка изображения на страницу

        /// <summary>
        /// Вставляет переданное изображение на текущую страницу PDF.
        /// </summary>
        /// <param name="image">Изображение для вставки (будет сохранено как PNG во временный файл).</param>
        /// <param name="caption">Подпись к изображению.</param>
        /// <param name="desiredWidthPoints">Желаемая ширина в пунктах (опционально).
        /// Если задано, изображение будет масштабировано под эту ширину без ограничений на размер страницы.</param>
        /// <param name="desiredHeightPoints">Желаемая высота в пунктах (опционально).
        /// Если задано, изображение будет масштабировано под эту высоту без ограничений на размер страницы.</param>
        public void InsertImageOnCurrentPage(Image image, string caption = null,
                                              float? desiredWidthPoints = null, float? desiredHeightPoints = null)
        {
            // Throws when no document is loaded or no editor exists.
            if (_document == null || _editor == null)
                throw new InvalidOperationException("Документ не загружен.");

            var (pageWidth, pageHeight) = GetPageSizeInPoints(_currentPage);

            // Преобразуем Image в PNG‑байты для хранения в аннотации
            byte[] imageBytes;
            using (var ms = new MemoryStream())
            {
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                imageBytes = ms.ToArray();
            }

            float imgWidthPt, imgHeightPt;
            // Определяем желаемые размеры изображения на листе
            if (desiredWidthPoints.HasValue && desiredHeightPoints.HasValue)
            {
                // Используем переданные точные размеры
                imgWidthPt = desiredWidthPoints.Value;
                // Exact sizes are used only when both are given. If just one is set, it is ignored
                // and the DPI path below runs.
                imgHeightPt = desiredHeightPoints.Value;
            }
            else
            {
                // Старое поведение: исходя из DPI и максимальных размеров страницы
                float dpi = _appSettings.GetScreenDPI();
                // Pixels become points at 72 per inch. Example: 960 px at 96 DPI gives 720 pt.
                imgWidthPt = image.Width * 72f / dpi;
                imgHeightPt = image.Height * 72f / dpi;
                // Example: on a 595×842 page the limit is 476×673.6. A 720×360 image gets scale
                // min(0.661, 1.87) and becomes 476×238.
                float maxWidth = pageWidth * 0.8f;
                float maxHeight = pageHeight * 0.8f;
                if (imgWidthPt > maxWidth || imgHeightPt > maxHeight)
                {
                    // Math.Min keeps the aspect ratio. Scaling only happens when the image is too
                    // large, so an image is never enlarged.
                    float scale = Math.Min(maxWidth / imgWidthPt, maxHeight / imgHeightPt);
                    imgWidthPt *= scale;
                    imgHeightPt *= scale;
                }
            }

            // Позиция для вставки: центрируем на странице
            float x = (pageWidth - imgWidthPt) / 2;
            // Example: a 476 pt wide image on a 595 pt page gets x = 59.5. Exact sizes larger than
            // the page give negative offsets.
            float y = (pageHeight - imgHeightPt) / 2;

            // Временный файл для PdfEditor (PdfSharp требует путь)
            string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".png");
            // The GUID file name keeps parallel inserts from overwriting each other's temporary
            // files.
            File.WriteAllBytes(tempPath, imageBytes);

            // Добавляем изображение в PDF
            _editor.InsertImage(_currentPage, new PointF(x, y), tempPath, imgWidthPt, imgHeightPt);

            // Создаём аннотацию с изображением (для сохранения в JSON)
            var ann = new Annotation
            {
                PageNumber = _currentPage,
                Bounds = new RectangleF(x, y, imgWidthPt, imgHeightPt),
                Color = Color.Transparent,
                Text = caption ?? "Изображение",
                Type = AnnotationType.Image,
                CreatedAt = DateTime.Now,
                ImageData = imageBytes,
                UseBorder = false
            };
            // The annotation is added before the JSON save so that it is included in the file.
            _document.Annotations.Add(ann);
            _document.SaveAnnotationsToJson();

            // The page is rendered after the annotation exists so the insert is visible. The
            // selectable list is rebuilt so the new image can be picked.
            RenderCurrentPage(); // перерисовать страницу с новой вставкой
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            RebuildSelectableList(); // обновить список объектов для выделения

            // Удаляем временный файл
            try
            {
                // A failed delete is ignored, and the file is left in the temp folder.
                File.Delete(tempPath);
            }
            catch
            {
            }
        }

        #endregion





        #region - Способы работы с графикой


        /// <summary>
        /// Переводит пользователя в режим создания скриншота.
        /// После вызова этого метода пользователь может мышью выделить прямоугольную область на странице.
        /// </summary>
        public void StartScreenshotMode()
        {
            ResetAllModes();
            _screenshotMode = true;
            _screenshotRect = Rectangle.Empty;
            Cursor = Cursors.Cross;
            _pictureBox.Invalidate();
        }

        /// <summary>
        /// Выходит из режима создания скриншота.
        /// Очищает выделение, возвращает курсор в обычный режим, сбрасывает флаг скриншота.
        /// </summary>
        public void ExitScreenshotMode()
        {
            // Unlike the OCR exit, this runs unconditionally and always resets the cursor.
            _screenshotMode = false;
            _screenshotRect = Rectangle.Empty;
            Cursor = Cursors.Default;
            _pictureBox.Invalidate();
        }

        /// <summary>
        /// Очищает текущее выделение скриншота (прямоугольник не рисуется).
        /// Режим остаётся активным, можно выделять заново.
        /// </summary>
        public void ClearScreenshotRect()
        {
            // The mode stays on. Only the drawn rectangle is removed.
            _screenshotRect = Rectangle.Empty;
            _pictureBox.Invalidate();
        }

        /// <summary>
        /// Возвращает текущий прямоугольник скриншота в координатах PictureBox.
        /// Пустой, если выделение не сделано.
        /// </summary>
        public Rectangle ScreenshotRect => _screenshotRect;

        /// <summary>
        /// Создаёт изображение из переданного прямоугольника, включая отрисовку всех аннотаций.
        /// </summary>
        /// <param name="screenRect">Прямоугольник выделения в координатах PictureBox.</param>
        /// <returns>Изображение с нужной областью, включая подписи, таблицы, фигуры, заметки и ошибки.</returns>
        public Image GetScreenshotWithAnnotations(Rectangle screenRect)
        {
            // Returns null when nothing is rendered, when the image is not a Bitmap, or when the
            // selection misses the image.
            if (_pictureBox.Image == null)
                return null;


            // Обрезаем текущий отрендеренный Image
            var bmpOriginal = _pictureBox.Image as Bitmap;
            if (bmpOriginal == null)
                return null;

            // Ограничиваем прямоугольник границами изображения
            var screenCropRect = screenRect;
            // Clipping keeps the copy inside the bitmap. Example: a 800×1000 image and rect
            // (-20,50,100,100) give (0,50,80,100).
            screenCropRect.Intersect(new Rectangle(0, 0, bmpOriginal.Width, bmpOriginal.Height));
            if (screenCropRect.Width <= 0 || screenCropRect.Height <= 0)
                return null;

            // Создаём битмап выделенной области
            var screenshot = new Bitmap(screenCropRect.Width, screenCropRect.Height);
            // The crop is copied to the origin. The translation then lets annotations be drawn in
            // PictureBox coordinates. Example: an annotation at (300,400) with the crop at
            // (250,350) lands at (50,50).
            using (Graphics g = Graphics.FromImage(screenshot))
            {
                // Копируем выделенную область
                g.DrawImage(bmpOriginal, 0, 0, screenCropRect, GraphicsUnit.Pixel);

                // Смещаем систему координат для корректного рисования аннотаций внутри выделенной области
                g.TranslateTransform(-screenCropRect.X, -screenCropRect.Y);

                // Рисуем все аннотации, видимые в выделенной области
                DrawAnnotations(g);

                // Сбрасываем трансформацию
                g.ResetTransform();
            }

            // The caller owns the returned Bitmap and must dispose it.
            return screenshot;
        }


        #endregion




        #region - Доп методы на дополнение работы основного


        #region - Способ работы с RichTextBox - Извлечение фрагментов по форматированию
        /// <summary>
        /// Извлекает фрагменты текста из RichTextBox, определяя границы по Font.Size и SelectionColor.
        /// Ссылки определяются по маркерам: белый текст с размером 4.0
        /// </summary>
        public List<TextFragment> ExtractFragmentsFromRichTextBox(RichTextBox rtb)
        {
            var fragments = new List<TextFragment>();
            if (rtb == null || string.IsNullOrEmpty(rtb.Text))
                return fragments;

            // The caller's selection is saved here and restored in finally, with its length
            // clamped to the end of the text.
            int oldSelStart = rtb.SelectionStart;
            int oldSelLength = rtb.SelectionLength;

            // Painting is switched off while formatting is read character by character. The
            // finally block turns it back on, even after an exception.
            SendMessage(rtb.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            try
            {
                string fullText = rtb.Text;
                int i = 0;
                string pendingLink = null; // ссылка для текущего фрагмента

                while (i < fullText.Length)
                {
                    // Локальная переменная для текущего символа, чтобы не путать с уже пройденными
                    char currentChar = fullText[i];

                    // Если текущий символ — невидимый маркер (3)
                    if (currentChar == '\u200B' && i + 1 < fullText.Length && fullText[i] == '\u200B')
                    {
                        // Ищем закрывающий маркер (4) следующий после i+1
                        int endMarker2 = fullText.IndexOf('\u200B', i + 1);
                        // The URL is the text between two zero-width spaces, and it is attached to
                        // the next visible fragment. If the closing marker is missing, or directly
                        // follows the opening one, the marker is handled as an ordinary character.
                        if (endMarker2 > i + 1)
                        {
                            string link = fullText.Substring(i + 1, endMarker2 - (i + 1)); 
                            pendingLink = link;
                            i = endMarker2 + 1; // пропускаем маркер (4)
                            continue; // Переходим к следующей итерации, не создавая фрагмент для самого маркера
                        }
                        // Если не нашли закрывающий маркер — добавляем как обычный символ (защита)
                    }

                    // Читаем атрибуты первого видимого символа
                    var firstAttr = ReadFormatAt(rtb, i);
                    string fontFamily = firstAttr.FontFamily;
                    float fontSize = firstAttr.FontSize;
                    uint flags = firstAttr.Flags;
                    Color color = firstAttr.Color;

                    // Пропускаем невидимые символы (размер < 1, белый цвет)
                    if (fontSize < 1f || color == Color.White)
                    {
                        // Any character smaller than 1 point, or pure white, is treated as hidden
                        // and never becomes part of a fragment.
                        i++;
                        continue;
                    }

                    // Собираем непрерывный фрагмент с одинаковыми атрибутами
                    int startIndex = i;
                    while (i < fullText.Length)
                    {
                        // A run ends at a marker, so the link that follows attaches to its own
                        // fragment.
                        if (fullText[i] == '\u200B' && i > startIndex)
                            break;

                        var attr = ReadFormatAt(rtb, i);
                        // A new fragment starts when the family, style flags or color change, or
                        // when the size differs by more than 0.01.
                        if (attr.FontSize < 1f || attr.Color == Color.White ||
                            attr.FontFamily != fontFamily ||
                            Math.Abs(attr.FontSize - fontSize) > 0.01f ||
                            attr.Flags != flags ||
                            attr.Color != color)
                            break;
                        i++;
                    }

                    string fragmentText = fullText.Substring(startIndex, i - startIndex);
                    // Flag bits are 1 bold, 2 italic and 4 underline. The size is turned from
                    // screen size back into points. Example: with _zoom 1.5 and DisplayScale 1.25,
                    // a 22.5 screen font gives 12.
                    fragments.Add(new TextFragment
                    {
                        Text = fragmentText,
                        Bold = (flags & 1) != 0,
                        Italic = (flags & 2) != 0,
                        Underline = (flags & 4) != 0,
                        Color = color,
                        LinkDestination = pendingLink,
                        FontSize = fontSize / _zoom / DisplayScale // преобразуем в пунктовый размер без здума
                    });
                    // A link belongs to one fragment only.
                    pendingLink = null;
                }
            }
            finally
            {
                if (oldSelStart <= rtb.TextLength)
                    rtb.Select(oldSelStart, Math.Min(oldSelLength, rtb.TextLength - oldSelStart));
                // Redraw is re-enabled first, then one Invalidate repaints the control.
                SendMessage(rtb.Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
                rtb.Invalidate();
            }
            return fragments;
        }

        #endregion
        #region - Способ работы с RichTetxBox - Добавление фрагментов по форматированию


        /// <summary>
        /// Заполняет RichTextBox фрагментами из аннотации.
        /// Полностью очищает rtb перед заполнением.
        /// Ссылки вставляются с маркерами-разделителями: белый текст с размером 4.0 до и после URL.
        /// </summary>
        public void LoadFragmentsIntoRichTextBox(RichTextBox rtb, Annotation ann)
        {
            // A null argument leaves the control unchanged.
            if (rtb == null || ann == null) return;

            rtb.SuspendLayout();
            try
            {
                // Clear runs first, so loading replaces the previous content instead of appending
                // to it.
                rtb.Clear();

                // Fragments are appended before the paragraph marks are normalized, because
                // normalizing needs the final text.
                var fragmentsToLoad = PrepareFragmentsForLoad(ann);
                AppendFragmentsToRichTextBox(rtb, ann, fragmentsToLoad);
                NormalizeParagraphMarks(rtb);
            }
            finally
            {
                rtb.ResumeLayout();
            }

            // ВАЖНАЯ СТРОКА: Сбрасываем выделение в начало.
            // Это "переносит" каретку из конца документа, которой управляла загрузка шрифтов.
            rtb.Select(0, 0);
        }

        /// <summary>
        /// Возвращает фрагменты аннотации, а если их нет — один фрагмент из свойств аннотации.
        /// </summary>
        private static List<TextFragment> PrepareFragmentsForLoad(Annotation ann)
        {
            // The stored list itself is returned, not a copy. Without fragments, a single fragment
            // is built from the annotation-wide properties.
            if (ann.Fragments != null && ann.Fragments.Count > 0)
                return ann.Fragments;

            // Fallback: фрагмент с глобальными свойствами
            return new List<TextFragment>
            {
                new TextFragment
                {
                    Text = ann.Text ?? string.Empty,
                    Bold = ann.FontBold,
                    Italic = ann.FontItalic,
                    Underline = ann.FontUnderline,
                    Color = ann.Color,
                    FontSize = ann.FontSize,
                    LinkDestination = ann.LinkDestination
                }
            };
        }

        /// <summary>
        /// Вставляет фрагменты в RichTextBox, применяя форматирование и вставляя разделители ссылок.
        /// </summary>
        private void AppendFragmentsToRichTextBox(RichTextBox rtb, Annotation ann, List<TextFragment> fragments)
        {
            // Fallbacks are Arial and 12 when the annotation has no font name or no positive size.
            string defaultFontName = string.IsNullOrEmpty(ann.FontName) ? "Arial" : ann.FontName;
            float defaultFontSize = ann.FontSize > 0 ? ann.FontSize : 12f;

            foreach (var frag in fragments)
            {
                // Fragments with empty text are skipped along with their link.
                if (string.IsNullOrEmpty(frag.Text)) continue;

                // Вставляем невидимый маркер-разделитель перед ссылкой
                if (!string.IsNullOrEmpty(frag.LinkDestination))
                {
                    // The link is stored as ZWSP + URL + ZWSP right before the visible text. This
                    // is the layout ExtractFragmentsFromRichTextBox parses.
                    string marker = "\u200B" + frag.LinkDestination + "\u200B";
                    int pos = rtb.TextLength;
                    rtb.AppendText(marker);
                    rtb.Select(pos, marker.Length);
                    // White is the color the reading side uses to skip these characters.
                    rtb.SelectionColor = Color.White;
                    // The control keeps the formatting itself, so the Font can be disposed right
                    // after it is assigned.
                    using (var font = new Font(rtb.Font.FontFamily, 1f))
                    {
                        rtb.SelectionFont = font;
                    }
                }
                int start = rtb.TextLength;
                rtb.AppendText(frag.Text);
                rtb.Select(start, frag.Text.Length);

                FontStyle fragStyle = FontStyle.Regular;
                if (frag.Bold) fragStyle |= FontStyle.Bold;
                if (frag.Italic) fragStyle |= FontStyle.Italic;
                if (frag.Underline) fragStyle |= FontStyle.Underline;

                // Points are converted to screen size, the inverse of extraction. Example: 12 pt
                // at _zoom 1.5 and DisplayScale 1.25 gives 22.5.
                float fragSize = (frag.FontSize ?? defaultFontSize) * _zoom * DisplayScale;
                using (var font = new Font(defaultFontName, fragSize, fragStyle))
                {
                    rtb.SelectionFont = font;
                }
                rtb.SelectionColor = frag.Color;	
            }
        }


        /// <summary>
        /// Исправляет абзацные знаки, чтобы их FontSize был ≥2px.
        /// Если знак "пробит", используется форматирование предшествующего видимого символа.
        /// </summary>
        private static void NormalizeParagraphMarks(RichTextBox rtb)
        {
            if (rtb == null || rtb.TextLength == 0) return;

            string text = rtb.Text;
            int oldSelStart = rtb.SelectionStart;
            int oldSelLength = rtb.SelectionLength;

            try
            {
                // Ищем все \n в тексте (абзацные разделители)
                var newlinePositions = new List<int>();
                // The positions come from a snapshot of the text. Formatting changes do not alter
                // the text, so the positions remain valid.
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == '\n')
                        newlinePositions.Add(i);
                }

                // Добавляем позицию в конец текста (для последнего абзаца)
                newlinePositions.Add(rtb.TextLength);

                foreach (int newlinePos in newlinePositions)
                {
                    // Для каждого \n ищем последний непробитый видимый символ, предшествующий ему,
                    // и берём его форматирование для абзацного знака.
                    var (fontToApply, colorToApply) = FindLastVisibleFormat(rtb, text, newlinePos);
                    // If a paragraph has no visible character before its break, the mark keeps its
                    // current format.
                    if (fontToApply != null)
                    {
                        if (newlinePos < rtb.TextLength)
                        {
                            rtb.Select(newlinePos, 1);
                        }
                        else
                        {
                            rtb.Select(rtb.TextLength, 0);
                        }

                        rtb.SelectionFont = fontToApply;
                        rtb.SelectionColor = colorToApply;
                    }
                }
            }
            finally
            {
                if (oldSelStart <= rtb.TextLength)
                    rtb.Select(oldSelStart, Math.Min(oldSelLength, rtb.TextLength - oldSelStart));
            }
        }



        /// <summary>
        /// Ищет последний непробитый видимый символ идя назад от beforePos
        /// </summary>
        private static (Font font, Color color) FindLastVisibleFormat(RichTextBox rtb, string text, int beforePos)
        {
            for (int i = beforePos - 1; i >= 0; i--)
            {
                if (text[i] == '\u200B') // поиск маркера 3:
                {
                    int lastMarker = text.LastIndexOf('\u200B', i - 1);
                    if (lastMarker >= 0)
                        i = lastMarker;
                    continue;
                }

                // Stop at a line break, so a paragraph mark never borrows formatting from the
                // paragraph before it.
                if (text[i] == '\n' || text[i] == '\r') 
                    break;

                // This moves the selection. The caller restores it afterwards.
                rtb.Select(i, 1);
                var font = rtb.SelectionFont;

                // Anything smaller than 2 points counts as hidden, which covers the 1-point link
                // markers. The returned Font is the control's SelectionFont for that character.
                if (font != null && font.Size >= 2f)
                    return (font, rtb.SelectionColor);
            }
            return (null, Color.Empty);
        }

        #endregion


        #region - Методы в режиме редактирования текстовых полей (кнопки редактирования) - Нажимают сразу и толко изменяют выделенный в данный момент текст (даже если выделения нет, т.е. комбинация в первом методе)


        /// <summary>
        /// Меняет жирность выделен текста.
        /// Использует FontStyle.Bold, сохраняет остальные стили.
        /// </summary>
        private void ToggleBold()
        {
            // Does nothing without a selection. The same holds for the other style buttons.
            if (_textEditor == null || _textEditor.SelectionLength == 0)
                return;
            // SelectionFont is null over mixed fonts, so the style falls back to the editor font.
            FontStyle style = _textEditor.SelectionFont?.Style ?? _textEditor.Font.Style;
            bool bold = (style & FontStyle.Bold) != 0;
            FontStyle newStyle = bold ? (style & ~FontStyle.Bold) : (style | FontStyle.Bold);
            // The selection keeps its own family and size, with only the style toggled.
            _textEditor.SelectionFont = new Font(_textEditor.SelectionFont ?? _textEditor.Font, newStyle);
        }

        /// <summary>
        /// Переключает курсив для выделенного текста.
        /// Использует FontStyle.Italic, сохраняет остальные стили.
        /// </summary>
        private void ToggleItalic()
        {
            if (_textEditor == null || _textEditor.SelectionLength == 0)
                return;
            FontStyle style = _textEditor.SelectionFont?.Style ?? _textEditor.Font.Style;
            bool italic = (style & FontStyle.Italic) != 0;
            FontStyle newStyle = italic ? (style & ~FontStyle.Italic) : (style | FontStyle.Italic);
            _textEditor.SelectionFont = new Font(_textEditor.SelectionFont ?? _textEditor.Font, newStyle);
        }

        /// <summary>
        /// Переключает подчёркивание для выделенного текста.
        /// Использует FontStyle.Underline, сохраняет остальные стили.
        /// </summary>
        private void ToggleUnderline()
        {
            if (_textEditor == null || _textEditor.SelectionLength == 0)
                return;
            FontStyle style = _textEditor.SelectionFont?.Style ?? _textEditor.Font.Style;
            bool underline = (style & FontStyle.Underline) != 0;
            FontStyle newStyle = underline ? (style & ~FontStyle.Underline) : (style | FontStyle.Underline);
            _textEditor.SelectionFont = new Font(_textEditor.SelectionFont ?? _textEditor.Font, newStyle);
        }

        /// <summary>
        /// Применяет выбранный цвет к выделенному тексту в открытом диалоге.
        /// </summary>
        private void ChangeColor()
        {
            if (_textEditor == null || _textEditor.SelectionLength == 0)
                return;

            // The flag marks that a dialog is open. The finally block resets it and returns focus
            // to the editor.
            _isDialogOpen = true;
            try
            {
                using (var dialog = new CustomColorDialog(_textEditor.SelectionColor))
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        _textEditor.SelectionColor = dialog.SelectedColor;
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

        /// <summary>
        /// Меняет размер шрифта для выделенного текста.
        /// Открывает диалог ввода размера (в пикселях на странице).
        /// Затем пересчитывает шрифт для RichTextBox (размер в пикселях на экране).
        /// </summary>
        private void ChangeFontSize()
        {
            if (_textEditor == null || _textEditor.SelectionLength == 0) return;

            var currentFont = _textEditor.SelectionFont ?? _textEditor.Font;
            // Screen size is turned back into points. Example: 22.5 at _zoom 1.5 and DisplayScale
            // 1.25 gives 12.
            float currentPt = currentFont.Size / _zoom / DisplayScale; // обратная конверсия: из пикселей на экране в pt

            _isDialogOpen = true;
            try
            {
                using (var dlg = new FontSizeDialog(currentPt))
                {
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                    {
                        // Points are converted back to screen size for the editor.
                        float newSizeScreen = dlg.SelectedSizePt * _zoom * DisplayScale;
                        _textEditor.SelectionFont = new Font(currentFont.FontFamily, newSizeScreen, currentFont.Style);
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

        /// <summary>
        /// Вставляет гиперссылку в текстовый редактор через диалог ввода URL и текста ссылки.
        /// </summary>
        private void InsertHyperlink()
        {
            if (_textEditor == null) return;

            _isDialogOpen = true;
            try
            {
            using (var form = new Form())
            {
                form.Text = "Вставка гиперссылки";
                form.Size = new Size(400, 150);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterParent;
                form.MaximizeBox = false;
                form.MinimizeBox = false;

                var lblUrl = new Label { Text = "URL:", Location = new Point(10, 15), Size = new Size(40, 20) };
                var txtUrl = new TextBox { Location = new Point(60, 12), Size = new Size(300, 20), Text = "http://" };
                var lblText = new Label { Text = "Текст:", Location = new Point(10, 45), Size = new Size(40, 20) };
                var txtText = new TextBox { Location = new Point(60, 42), Size = new Size(300, 20) };

                // Если есть выделенный текст, используем его как текст ссылки
                if (_textEditor.SelectionLength > 0)
                    txtText.Text = _textEditor.SelectedText;

                var btnOk = new Button { Text = "ОК", Location = new Point(200, 80), Size = new Size(75, 25), DialogResult = DialogResult.OK };
                var btnCancel = new Button { Text = "Отмена", Location = new Point(285, 80), Size = new Size(75, 25), DialogResult = DialogResult.Cancel };

                form.Controls.AddRange(new Control[] { lblUrl, txtUrl, lblText, txtText, btnOk, btnCancel });
                form.AcceptButton = btnOk;
                form.CancelButton = btnCancel;

                if (form.ShowDialog() == DialogResult.OK)
                {
                    string url = txtUrl.Text.Trim();
                    string linkText = string.IsNullOrEmpty(txtText.Text) ? url : txtText.Text;

                    // An empty URL aborts. The finally block still resets the flag.
                    if (string.IsNullOrEmpty(url))
                        return;

                    int insertPos = _textEditor.SelectionStart;

                    // Вставляем разделители и URL: маркер 3, URL, маркер 4, видимый текст
                    string insertion = "\u200B" + url + "\u200B" + linkText;
                    // This replaces any selected text with the whole block.
                    _textEditor.SelectedText = insertion;

                    // URL начинается с позиции insertPos+1 (после первого маркера)
                    int urlStart = insertPos + 1;
                    _textEditor.Select(urlStart, url.Length);
                    _textEditor.SelectionColor = Color.White;
                    _textEditor.SelectionFont = new Font(_textEditor.Font.FontFamily, 4.0f);

                    // Выделяем видимый текст
                    int linkTextStart = insertPos + 2 + url.Length;
                    _textEditor.Select(linkTextStart, linkText.Length);
                    _textEditor.SelectionColor = Color.Blue;
                    _textEditor.SelectionFont = new Font(_textEditor.Font, FontStyle.Underline);

                    // Ставим курсор после вставленного блока
                    _textEditor.Select(insertPos + insertion.Length, 0);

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

        #endregion

        #region - Вспомогательные методы шрифта

        /// <summary>
        /// Вычисляет расстояние от верхней границы ячейки до baseline для заданного шрифта.
        /// Использует формулу DrawString: GDI сдвигает baseline вниз на ascent * (dpiY / 72).
        /// Это точно соответствует координате Y, которую PdfEditor передаёт в XTextFormatter.DrawString,
        /// так как LayoutRectangle.Y = pdfY - ascent * GAP_K.
        /// </summary>
        private static float GetFontAscent(Font font, Graphics g)
        {
            if (font == null) return 0;
            var fam = font.FontFamily;
            float em = fam.GetEmHeight(font.Style);
            // Fallback when the family reports no em height: ascent is taken as 0.75 of the size.
            if (em <= 0) return font.Size * 0.75f * g.DpiY / 72f;
            float cellAscent = fam.GetCellAscent(font.Style);
            // Example: em 2048, cell ascent 1536, size 12, DpiY 96 gives 12 × 0.75 × 96/72 = 12.
            return font.Size * cellAscent / em * g.DpiY / 72f;
        }

        /// <summary>
        /// Разбивает текст на строки переноса по заданной ширине области.
        /// </summary>
        private List<string> BuildLinesFromText(string text, float maxWidth,
                                                string fontName, float fontSize,
                                                bool bold, bool italic, bool underline)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(text)) return result;

            FontStyle style = FontStyle.Regular;
            if (bold) style |= FontStyle.Bold;
            if (italic) style |= FontStyle.Italic;
            if (underline) style |= FontStyle.Underline;

            // A size of zero or less falls back to 12 points before scaling to the screen.
            float screenSize = (fontSize > 0 ? fontSize : 12f) * _zoom * DisplayScale;
            // Example: 200 pt at _zoom 1.5 gives a 301.5 px limit.
            float fitWidth = maxWidth * _zoom + 1.5f;

            using (Graphics g = _pictureBox.CreateGraphics())
            using (Font font = new Font(fontName, screenSize, style))
            {
                // Empty paragraphs yield "" so blank lines are kept.
                foreach (string paragraph in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                {
                    if (string.IsNullOrEmpty(paragraph))
                    {
                        result.Add("");
                        continue;
                    }

                    // Consecutive spaces produce empty words. A word wider than the limit stays
                    // unbroken on its own line.
                    string[] words = paragraph.Split(' ');
                    string current = "";
                    foreach (string word in words)
                    {
                        string test = current.Length == 0 ? word : current + " " + word;
                        if (g.MeasureString(test, font).Width <= fitWidth)
                        {
                            current = test;
                        }
                        else
                        {
                            if (current.Length > 0) result.Add(current);
                            current = word;
                        }
                    }
                    if (current.Length > 0) result.Add(current);
                }
            }
            return result;
        }

        /// <summary>
        /// Пересчитывает строки переноса для текстовой аннотации на основе
        /// её текущих свойств (границы, шрифт, форматирование).
        /// </summary>
        private void RecalculateTextLines(Annotation ann)
        {
            // Null or empty text leaves TextLines unchanged.
            if (ann == null || string.IsNullOrEmpty(ann.Text)) return;

            float maxWidth = ann.Bounds.Width;
            ann.TextLines = BuildLinesFromText(ann.Text, maxWidth,
                                               ann.FontName, ann.FontSize,
                                               ann.FontBold, ann.FontItalic, ann.FontUnderline);
        }

        #endregion

        #endregion
    }
}
