/*
 * Part of the PDF viewer control that handles chemical and math formula annotations, freehand pen
 * strokes, OCR recognition and search, export of chosen pages with their annotations drawn on,
 * sizing of text annotations and password-based AES helpers. Formula JSON is checked by
 * EnsureElementTypesFromAssembly before every polymorphic deserialization shown here. Interactive
 * edits change _document.Annotations or a formula storage, save to JSON, record a history action
 * and re-render. The FromHistory methods change storage and redraw without recording history. OCR
 * moves to each page with GoToPage, reads the picture box bitmap and stores word boxes in page
 * units through the OCR service, and SearchInOcr merges those results with text annotations.
 */
using PelsaTor.Forms;
using PelsaTor.Models;
using PelsaTor.Services;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using UglyToad.PdfPig;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        /// <summary>
        /// Salt shared by Encrypt and Decrypt for key derivation; changing it makes anything
        /// encrypted before the change impossible to decrypt with the same password.
        /// </summary>
        private static readonly byte[] KeySalt = Encoding.ASCII.GetBytes("<salt-placeholder>");

        /// <summary>
        /// Places a chemical formula where the user clicked. Screen pixels become page units by
        /// dividing by _zoom, so a click at (200, 100) at zoom 2 lands at (100, 50). When
        /// _pendingChemFormulaId is set, the call is an edit: that ID is reused and the earlier
        /// history action for it is reverted and cancelled. Otherwise a new GUID is used.
        /// </summary>
        private void InsertChemFormulaAtPosition(Point position, string formulaJson)
        {
            if (_chemFormulaStorage == null) return;

            PointF pagePos = new PointF(position.X / _zoom, position.Y / _zoom);
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            // Every "$type" in the JSON is checked first, so TypeNameHandling.Auto below only
            // meets types from the assembly of IChemFormulaElement. A mismatch throws before
            // anything is created.
            EnsureElementTypesFromAssembly(formulaJson, typeof(IChemFormulaElement));
            var elements = JsonConvert.DeserializeObject<List<IChemFormulaElement>>(formulaJson, settings);
            var composite = new ChemCompositeElement();
            composite.Children = elements;
            var previewControl = new ChemFormulaPreviewControl(composite, 1);
            // The formula is measured by a preview at scale 1 and divided by _zoom, so its
            // page-unit size shrinks as zoom grows.
            SizeF size = previewControl.MeasureFormula(composite);
            RectangleF bounds = new RectangleF(pagePos.X, pagePos.Y, size.Width / _zoom, size.Height / _zoom);

            string formulaId = _pendingChemFormulaId ?? Guid.NewGuid().ToString();

            var ann = new Annotation
            {
                PageNumber = _currentPage,
                Bounds = bounds,
                Type = AnnotationType.ChemFormula,
                ChemFormulaDataJson = formulaJson,
                CreatedAt = DateTime.Now,
                Id = formulaId
            };
            _document.Annotations.Add(ann);
            _document.SaveAnnotationsToJson();

            // Edit path: the old AddChemFormulaAction is reverted and marked cancelled before the
            // new one is added. Undo then sees a single live action for this formula ID.
            if (_pendingChemFormulaId != null)
            {
                // Удаляем старое действие редактирования
                var oldAction = CurrentPageHistory.Actions.OfType<AddChemFormulaAction>()
                    .FirstOrDefault(a => a.ChemFormulaId == formulaId && !a.IsCanceled);
                if (oldAction != null)
                {
                    oldAction.Revert();
                    oldAction.IsCanceled = true;
                }
                // Обновляем/добавляем формулу в хранилище
                if (_chemFormulaStorage.GetFormulaById(formulaId) != null)
                    _chemFormulaStorage.UpdateFormula(formulaId, _currentPage, formulaJson, bounds);
                else
                    _chemFormulaStorage.AddWithId(formulaId, _currentPage, formulaJson, bounds);
                CurrentPageHistory.AddAction(new AddChemFormulaAction(this, _currentPage, pagePos, formulaJson, bounds, formulaId, _pendingChemFormulaPreview));
            }
            else
            {
                _chemFormulaStorage.AddWithId(formulaId, _currentPage, formulaJson, bounds);
                CurrentPageHistory.AddAction(new AddChemFormulaAction(this, _currentPage, pagePos, formulaJson, bounds, formulaId, _pendingChemFormulaPreview));
            }

            // Перестраиваем список селектируемых объектов
            RebuildSelectableList();
            // The selectable list is rebuilt both before and after rendering. The lookup below
            // uses the list from the second call.
            SaveHistoryToJson();
            RenderCurrentPage();
            RebuildSelectableList();

            // Выделяем только что созданную формулу
            var newItem = _selectableItems.FirstOrDefault(i => i.Id == formulaId);
            if (newItem != null)
            {
                // The new formula is selected so the user can move or edit it at once; Invalidate
                // only repaints, without a full page render.
                _annotationSelectionMode = true;
                _selectedItem = newItem;
                _pictureBox.Invalidate();
            }

            // The flag is set and the event raised unconditionally, unlike SetModified, which
            // raises it only on a change.
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Re-applies a formula from history by upserting it into storage by ID. It does not touch
        /// _document.Annotations or record a new history action.
        /// </summary>
        public void AddChemFormulaFromHistory(int pageNumber, PointF position, string formulaJson, RectangleF bounds, string formulaId)
        {
            if (_chemFormulaStorage == null) return;
            if (_chemFormulaStorage.GetFormulaById(formulaId) == null)
                _chemFormulaStorage.AddWithId(formulaId, pageNumber, formulaJson, bounds);
            else
                _chemFormulaStorage.UpdateFormula(formulaId, pageNumber, formulaJson, bounds);
            RenderCurrentPage();
        }
        /// <summary>
        /// Undo counterpart: removes the formula from storage by ID only. The selectable list is
        /// rebuilt so a removed formula can no longer be picked.
        /// </summary>
        public void RemoveChemFormulaFromHistory(int pageNumber, string formulaId)
        {
            if (_chemFormulaStorage == null) return;
            _chemFormulaStorage.Remove(formulaId);
            RebuildSelectableList();
            RenderCurrentPage();
        }
        /// <summary>
        /// Walks every token of the JSON, including nested children. It throws
        /// JsonSerializationException if any "$type" is not a string, cannot be resolved by
        /// Type.GetType, or resolves to a type outside elementType's assembly. JSON whose root is
        /// not an object or array is not checked.
        /// </summary>
        private static void EnsureElementTypesFromAssembly(string json, Type elementType)
        {
            if (!(JToken.Parse(json) is JContainer root)) return;
            foreach (var prop in root.DescendantsAndSelf().OfType<JProperty>().Where(p => p.Name == "$type"))
            {
                string typeName = prop.Value.Type == JTokenType.String ? (string)prop.Value : null;
                Type t = typeName != null ? Type.GetType(typeName, false) : null;
                if (t == null || t.Assembly != elementType.Assembly)
                    throw new JsonSerializationException("Unexpected type in formula data: " + typeName);
            }
        }
        /// <summary>
        /// Returns an empty list instead of null when no formula storage exists, so callers can
        /// enumerate the result directly.
        /// </summary>
        public List<FormulaData> GetAllFormulas()
        {
            return _formulaStorage?.GetAllFormulas() ?? new List<FormulaData>();
        }
        public List<ChemFormulaData> GetAllChemFormulas()
        {
            return _chemFormulaStorage?.GetAllFormulas() ?? new List<ChemFormulaData>();
        }
        /// <summary>
        /// Escape first leaves math formula preview, otherwise chemical formula preview. Returning
        /// true consumes the key; any other key, or Escape outside preview, goes to the base
        /// handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                if (_formulaPreviewMode)
                {
                    ExitFormulaPreviewMode();
                    return true;
                }
                if (_chemFormulaPreviewMode)
                {
                    ExitChemFormulaPreviewMode();
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        /// <summary>
        /// Writes a new PDF holding the chosen pages. Input is 1-based, is converted to 0-based,
        /// and duplicates are removed: [3, 1, 3] becomes [0, 2]. Results and errors are shown in
        /// message boxes rather than thrown.
        /// </summary>
        public void SaveSelectedPages(string outputPath, List<int> pageNumbers1Based)
        {
            if (pageNumbers1Based == null || pageNumbers1Based.Count == 0)
            {
                CustomMessageBox.Show("Не выбрано ни одной страницы.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Преобразуем в 0-based и сортируем
            var pageNumbers0Based = pageNumbers1Based.Select(p => p - 1).Distinct().OrderBy(p => p).ToList();
            try
            {
                // Import mode is needed for PdfSharp to copy pages from this document into another
                // one.
                using (PdfDocument sourceDoc = PdfReader.Open(_document.FilePath, PdfDocumentOpenMode.Import))
                using (PdfDocument newDoc = new PdfDocument())
                {
                    foreach (int pageNum0 in pageNumbers0Based)
                    {
                        if (pageNum0 >= 0 && pageNum0 < sourceDoc.PageCount)
                            newDoc.AddPage(sourceDoc.Pages[pageNum0]);
                        else
                        {
                            // An index past the source PDF still gets a blank page, sized from
                            // metadata or 595×842 by default. This keeps exactly one new page per
                            // entry, so the annotation loop below can map newIdx straight to
                            // pageNumbers0Based[newIdx].
                            var page = newDoc.AddPage();
                            var sizeInfo = _document.Metadata.GetPageSize(pageNum0);
                            page.Width = sizeInfo?.Width ?? 595;
                            page.Height = sizeInfo?.Height ?? 842;
                        }
                    }
                    for (int newIdx = 0; newIdx < newDoc.PageCount; newIdx++)
                    {
                        int srcIndex = pageNumbers0Based[newIdx];
                        var pageAnnotations = _document.Annotations.Where(a => a.PageNumber == srcIndex).ToList();
                        var newPage = newDoc.Pages[newIdx];
                        // Annotations are stored with 0-based page numbers, so the source index
                        // selects them. They are drawn onto the copied page.
                        foreach (var ann in pageAnnotations)
                            DrawAnnotationOnPdfPage(newPage, ann);
                    }
                    newDoc.Save(outputPath);
                }
                CustomMessageBox.Show("Сохранено: " + outputPath, "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ошибка сохранения: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Reports the outcome through OcrCompleted instead of throwing, including when no document
        /// is open or the page index is out of range.
        /// </summary>
        public async Task RecognizeCurrentPage()
        {
            if (_document == null || _currentPage < 0 || _currentPage >= TotalPages) { OcrCompleted?.Invoke(this, "Нет открытого документа."); return; }
            try { await RecognizePageInternal(_currentPage); OcrCompleted?.Invoke(this, "Поиск завершён"); }
            catch (Exception ex) { OcrCompleted?.Invoke(this, "Ошибка: " + ex.Message); }
        }
        /// <summary>
        /// Case-insensitive search. Results from the OCR service come first, then every word of
        /// each text annotation that contains the query, with confidence 100 and the annotation's
        /// whole bounds. OrderBy is stable, so within a page OCR hits stay ahead of annotation
        /// hits.
        /// </summary>
        public List<OcrSearchResult> SearchInOcr(string searchText)
        {
            var results = new List<OcrSearchResult>();
            if (string.IsNullOrEmpty(searchText) || _document == null) return results;
            string searchLower = searchText.ToLowerInvariant();
            var ocrResults = _ocrService.Search(_document.FilePath, searchText);
            results.AddRange(ocrResults);
            foreach (var ann in _document.Annotations)
            {
                if (ann.Type == AnnotationType.Text && !string.IsNullOrEmpty(ann.Text))
                {
                    var words = ann.Text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var word in words)
                        if (word.ToLowerInvariant().Contains(searchLower))
                            results.Add(new OcrSearchResult { PageNumber = ann.PageNumber, Word = new OcrWord { Text = word, Confidence = 100, Bounds = ann.Bounds }, Bounds = ann.Bounds, IsAnnotation = true });
                }
            }
            results = results.OrderBy(r => r.PageNumber).ToList();
            return results;
        }
        /// <summary>
        /// Recognizes every active page in turn; inactive pages are skipped but still count in
        /// total. The finally block returns to the page the user was on, because each recognition
        /// navigates away. A page that throws adds to errors and does not advance progress.
        /// </summary>
        public async Task RecognizeAllPagesAsync(Action<int, int> progressCallback = null)
        {
            if (_document == null || _renderer == null) return;
            int total = TotalPages, processed = 0, errors = 0;
            int originalPage = _currentPage;
            try { for (int i = 0; i < total; i++) { if (_document.IsPageActive(i)) { try { await RecognizePageInternal(i); processed++; progressCallback?.Invoke(processed, total); } catch (Exception) { errors++; } } } }
            finally { GoToPage(originalPage); }
            if (errors > 0) OcrCompleted?.Invoke(this, $"Распознано {processed} из {total} страниц (ошибок: {errors})");
            else OcrCompleted?.Invoke(this, $"Распознано {processed} из {total} страниц");
        }
        /// <summary>
        /// Navigates to the page so it is rendered, waits 50 ms for the picture box image, then
        /// runs OCR on a worker thread. The resulting boxes are converted to page units and the
        /// page's stored OCR entry is replaced.
        /// </summary>
        private async Task RecognizePageInternal(int pageNumber)
        {
            if (_renderer == null || pageNumber >= _renderer.PageCount) return;
            GoToPage(pageNumber);
            await Task.Delay(50);
            var img = _pictureBox.Image;
            Bitmap pageImage = img as Bitmap;
            if (pageImage == null) return;
            // Zoom is captured before the await, so the conversion uses the zoom the bitmap was
            // rendered at.
            float currentZoom = _zoom;
            List<OcrWord> words;
            try { words = await Task.Run(() => _ocrService.RecognizeImage(pageImage)); }
            catch (Exception) { return; }
            float pageWidth = 595, pageHeight = 842;
            var sizeInfo = _document.Metadata.GetPageSize(pageNumber);
            if (sizeInfo != null) { pageWidth = sizeInfo.Width; pageHeight = sizeInfo.Height; }
            var scaledWords = words.Select(w =>
            {
                // Pixel boxes are divided by 2 × zoom. At zoom 1.5, a word at X = 300 px maps to
                // 300 / 3 = 100 page units.
                var scaledBounds = new RectangleF(w.Bounds.X / (2f * currentZoom), w.Bounds.Y / (2f * currentZoom), w.Bounds.Width / (2f * currentZoom), w.Bounds.Height / (2f * currentZoom));
                // Boxes are clipped to the page. A box starting at X = −10 with width 30 becomes X
                // = 0 with width 20, and negative sizes are floored at 0.
                if (scaledBounds.X < 0) { scaledBounds.Width += scaledBounds.X; scaledBounds.X = 0; }
                if (scaledBounds.Y < 0) { scaledBounds.Height += scaledBounds.Y; scaledBounds.Y = 0; }
                if (scaledBounds.X + scaledBounds.Width > pageWidth) scaledBounds.Width = pageWidth - scaledBounds.X;
                if (scaledBounds.Y + scaledBounds.Height > pageHeight) scaledBounds.Height = pageHeight - scaledBounds.Y;
                if (scaledBounds.Width < 0) scaledBounds.Width = 0;
                if (scaledBounds.Height < 0) scaledBounds.Height = 0;
                return new OcrWord { Text = w.Text, Confidence = w.Confidence, Bounds = scaledBounds };
            }).ToList();
            var ocrData = _ocrService.LoadOcrData(_document.FilePath)?.Pages ?? new List<OcrPageData>();
            // An old entry for this page is removed first, so re-recognizing a page replaces its
            // words instead of duplicating them.
            ocrData.RemoveAll(p => p.PageNumber == pageNumber);
            ocrData.Add(new OcrPageData { PageNumber = pageNumber, Words = scaledWords, CreatedAt = DateTime.Now });
            _ocrService.SaveOcrData(_document.FilePath, ocrData);
        }
        /// <summary>
        /// Stores the highlighted OCR box and its page; Invalidate only repaints the overlay.
        /// ClearOcrFlag re-renders the whole page instead.
        /// </summary>
        public void SetOcrFlag(int pageNumber, RectangleF rawBounds)
        {
            _ocrFlagBounds = rawBounds;
            _ocrFlagPage = pageNumber;
            _pictureBox.Invalidate();
        }
        public void ClearOcrFlag() { _ocrFlagBounds = null; _ocrFlagPage = -1; RenderCurrentPage(); }
        public void SetTextEditMode(bool value) => _textEditMode = value;
        public void SetTextEditorWordWrap(bool wordWrap) { if (_textEditor != null) _textEditor.WordWrap = wordWrap; }
        public bool GetTextEditMode() => _textEditMode;
        public TextSettings GetCurrentTextSettings() => _currentTextSettings;
        public void SetCurrentTextSettings(TextSettings value) => _currentTextSettings = value;
        public RichTextBox GetTextEditor() => _textEditor;
        /// <summary>
        /// Resets other modes first, then turns on pen mode with the chosen colour and thickness
        /// and discards any unfinished stroke.
        /// </summary>
        public void ActivatePenMode(PenSettings settings)
        {
            ResetAllModes();
            _penMode = true;
            _penColor = settings.Color;
            _penThickness = settings.Thickness;
            _isPenDrawing = false;
            _currentPenStroke.Clear();
            this.Cursor = Cursors.Cross;
        }
        /// <summary>
        /// Pen points are kept in page units and scaled by _zoom when drawn, as is the line width.
        /// A stroke with fewer than two points draws nothing. Round caps and joins keep the joints
        /// between consecutive segments smooth.
        /// </summary>
        private void DrawPenStroke(Graphics g, Annotation ann)
        {
            if (ann.PenPoints == null || ann.PenPoints.Count < 2)
                return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float scaledLineWidth = ann.LineWidth * _zoom;
            using (var pen = new Pen(ann.Color, scaledLineWidth))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                for (int i = 0; i < ann.PenPoints.Count - 1; i++)
                {
                    PointF p1 = ann.PenPoints[i];
                    PointF p2 = ann.PenPoints[i + 1];
                    // умножаем на текущий зум
                    g.DrawLine(pen,
                        p1.X * _zoom, p1.Y * _zoom,
                        p2.X * _zoom, p2.Y * _zoom);
                }
            }
        }

        /// <summary>
        /// Re-adds a stroke when history is replayed. Only the given annotation object is added and
        /// saved; the other arguments are not read here.
        /// </summary>
        public void AddPenStrokeFromHistory(int pageNumber, List<PointF> points, Color color, float thickness, Annotation annotation)
        {
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
        }
        /// <summary>
        /// Smooths a polyline with a Catmull-Rom curve. Each pair of neighbours produces segments +
        /// 1 points, so 3 input points with 8 segments give 2 × 9 = 18 points. Neighbouring spans
        /// share their joining point, so it appears twice. At the ends the first or last point
        /// stands in for the missing neighbour. Fewer than two points returns the input list
        /// itself.
        /// </summary>
        private List<PointF> CatmullRomSpline(List<PointF> points, int segments = 8, float tension = 0.5f)
        {
            if (points == null || points.Count < 2) return points ?? new List<PointF>();
            List<PointF> result = new List<PointF>();
            for (int i = 0; i < points.Count - 1; i++)
            {
                PointF p0 = (i == 0) ? points[i] : points[i - 1];
                PointF p1 = points[i];
                PointF p2 = points[i + 1];
                PointF p3 = (i + 2 < points.Count) ? points[i + 2] : points[i + 1];
                for (int j = 0; j <= segments; j++)
                {
                    // At t = 0 the weights reduce to p1 and at t = 1 to p2, so the curve passes
                    // through every input point.
                    float t = (float)j / segments;
                    float t2 = t * t;
                    float t3 = t2 * t;
                    float x = 0.5f * ((-t3 + 2 * t2 - t) * p0.X + (3 * t3 - 5 * t2 + 2) * p1.X + (-3 * t3 + 4 * t2 + t) * p2.X + (t3 - t2) * p3.X);
                    float y = 0.5f * ((-t3 + 2 * t2 - t) * p0.Y + (3 * t3 - 5 * t2 + 2) * p1.Y + (-3 * t3 + 4 * t2 + t) * p2.Y + (t3 - t2) * p3.Y);
                    result.Add(new PointF(x, y));
                }
            }
            return result;
        }
        /// <summary>
        /// AES with a key and IV both derived from the password by PBKDF2 (10000 iterations,
        /// KeySalt). The first 32 bytes become the key and the next 16 the IV. Decrypt repeats the
        /// same derivation, so one password gives the same key and IV in both.
        /// </summary>
        private static byte[] Encrypt(byte[] data, string password)
        {
            using (Aes aes = Aes.Create())
            {
                using (var pbkdf2 = new Rfc2898DeriveBytes(password, KeySalt, 10000))
                {
                    aes.Key = pbkdf2.GetBytes(32);
                    aes.IV = pbkdf2.GetBytes(16);
                }
                using (MemoryStream ms = new MemoryStream())
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    // FlushFinalBlock writes the padded last block; without it ms would lack the
                    // final bytes.
                    cs.Write(data, 0, data.Length); cs.FlushFinalBlock(); return ms.ToArray();
                }
            }
        }
        /// <summary>
        /// Mirror of Encrypt. A wrong password gives a different key, which normally surfaces as a
        /// CryptographicException from the padding check in FlushFinalBlock.
        /// </summary>
        private static byte[] Decrypt(byte[] encrypted, string password)
        {
            using (Aes aes = Aes.Create())
            {
                using (var pbkdf2 = new Rfc2898DeriveBytes(password, KeySalt, 10000))
                {
                    aes.Key = pbkdf2.GetBytes(32);
                    aes.IV = pbkdf2.GetBytes(16);
                }
                using (MemoryStream ms = new MemoryStream())
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(encrypted, 0, encrypted.Length); cs.FlushFinalBlock(); return ms.ToArray();
                }
            }
        }
        /// <summary>
        /// Replaces by Id: the first match is removed and the new object appended, so the
        /// annotation moves to the end of the list. If there is no match, the annotation is simply
        /// added.
        /// </summary>
        public void ReplaceAnnotation(Annotation newAnnotation)
        {
            var old = _document.Annotations.FirstOrDefault(a => a.Id == newAnnotation.Id);
            if (old != null)
                _document.Annotations.Remove(old);
            _document.Annotations.Add(newAnnotation);
            SetModified(true);
            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
        }
        /// <summary>
        /// Recomputes width and height of a text annotation from its text while keeping its
        /// position. Text is measured in screen pixels and converted to points with 72 / DPI: at 96
        /// DPI a 200 px line becomes 150 points wide. Nothing happens without a rendered page
        /// image.
        /// </summary>
        public void UpdateAnnotationBounds(Annotation ann)
        {
            if (ann == null)
                return;
            if (_pictureBox.Image == null)
                return;
            float screenDpi = _appSettings.GetScreenDPI();
            float dpiScale = 72f / screenDpi;
            // A font size of zero or less falls back to 12.
            float defaultFontSize = ann.FontSize > 0 ? ann.FontSize : 12;
            using (Graphics g = _pictureBox.CreateGraphics())
            {
                float maxWidth = 0;
                float totalHeight = 0;
                // Formatted path: the fragments are regrouped into lines, and each '\n' inside a
                // fragment starts a new line. Empty pieces are dropped but their line breaks are
                // kept, and a trailing line is added only if it holds text. For example, "a\n"
                // then "b" gives the lines [a] and [b].
                if (ann.Fragments != null && ann.Fragments.Count > 0)
                {
                    var lines = new List<List<TextFragment>>();
                    var currentLine = new List<TextFragment>();
                    foreach (var frag in ann.Fragments)
                    {
                        if (string.IsNullOrEmpty(frag.Text)) continue;
                        string[] parts = frag.Text.Split(new[] { '\n' });
                        for (int partIdx = 0; partIdx < parts.Length; partIdx++)
                        {
                            if (partIdx > 0)
                            {
                                lines.Add(currentLine);
                                currentLine = new List<TextFragment>();
                            }
                            if (!string.IsNullOrEmpty(parts[partIdx]))
                            {
                                currentLine.Add(new TextFragment
                                {
                                    Text = parts[partIdx],
                                    Bold = frag.Bold,
                                    Italic = frag.Italic,
                                    Underline = frag.Underline,
                                    Color = frag.Color,
                                    FontSize = frag.FontSize
                                });
                            }
                        }
                    }
                    if (currentLine.Count > 0)
                        lines.Add(currentLine);
                    foreach (var line in lines)
                    {
                        // Line width is the sum of each fragment measured in its own style and
                        // size.
                        float lineWidth = 0;
                        float lineMaxFontSize = defaultFontSize;
                        foreach (var frag in line)
                        {
                            float fs = frag.FontSize ?? defaultFontSize;
                            if (fs > lineMaxFontSize) lineMaxFontSize = fs;
                            FontStyle style = FontStyle.Regular;
                            if (frag.Bold) style |= FontStyle.Bold;
                            if (frag.Italic) style |= FontStyle.Italic;
                            if (frag.Underline) style |= FontStyle.Underline;
                            using (Font font = new Font(ann.FontName ?? "Arial", fs, style))
                            {
                                SizeF size = g.MeasureString(frag.Text, font);
                                lineWidth += size.Width;
                            }
                        }
                        if (lineWidth > maxWidth)
                            maxWidth = lineWidth;
                        // Line height uses the largest font size on the line, never below the
                        // default, in regular style, multiplied by LineSpacing.
                        using (Font font = new Font(ann.FontName ?? "Arial", lineMaxFontSize))
                        {
                            totalHeight += font.GetHeight(g) * ann.LineSpacing;
                        }
                    }
                }
                else
                {
                    FontStyle baseStyle = FontStyle.Regular;
                    if (ann.FontBold) baseStyle |= FontStyle.Bold;
                    if (ann.FontItalic) baseStyle |= FontStyle.Italic;
                    if (ann.FontUnderline) baseStyle |= FontStyle.Underline;
                    // Plain path: lines are split on CRLF or LF and empty lines are kept. Height
                    // is one base-font height per line times LineSpacing, so "a\n\nb" counts 3
                    // lines.
                    var lines = (ann.Text ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                    using (Font baseFont = new Font(ann.FontName ?? "Arial", defaultFontSize, baseStyle))
                    {
                        foreach (string line in lines)
                        {
                            SizeF size = g.MeasureString(line, baseFont);
                            if (size.Width > maxWidth)
                                maxWidth = size.Width;
                        }
                        totalHeight = baseFont.GetHeight(g) * lines.Length * ann.LineSpacing;
                    }
                }
                ann.Bounds = new RectangleF(ann.Bounds.X, ann.Bounds.Y, maxWidth * dpiScale, totalHeight * dpiScale);
            }
        }
        /// <summary>
        /// Raises ModifiedStateChanged only when the flag actually changes.
        /// </summary>
        public void SetModified(bool modified) { if (_isModified != modified) { _isModified = modified; ModifiedStateChanged?.Invoke(this, EventArgs.Empty); } }
        /// <summary>
        /// For a Dika project unpacked into a temp folder, prefers document.pdf, then the first
        /// *.pdf the directory listing returns, and null if there is none. Otherwise it returns the
        /// document's file path, or null with no document.
        /// </summary>
        public string GetPhysicalPdfPath()
        {
            if (IsDikaProject && _tempProjectFolder != null)
            {
                string pdfPath = Path.Combine(_tempProjectFolder, "document.pdf");
                if (File.Exists(pdfPath))
                    return pdfPath;
                var files = Directory.GetFiles(_tempProjectFolder, "*.pdf");
                if (files.Length > 0)
                    return files[0];
                return null;
            }
            return _document?.FilePath;
        }
        /// <summary>
        /// Stores the note text and author until the user clicks a spot. Text editing is switched
        /// off and the editor hidden, so the click places the note instead of going to text.
        /// </summary>
        public void EnterNotePlacementMode(string noteText, string author)
        {
            _waitingForNotePlacement = true;
            _pendingNoteText = noteText;
            _pendingNoteAuthor = author;
            this.Cursor = Cursors.Cross;
            ResetAllModes();
            _textEditMode = false;
            _currentTextSettings = null;
            if (_textEditor != null)
                _textEditor.Visible = false;
        }
        public NoteManager GetNoteManager() => _noteManager;
        /// <summary>
        /// Draws a math formula annotation into g at the origin, sized as bounds × zoom; bounds of
        /// 80×20 at zoom 1.5 give a 120×30 area. The caller must position g beforehand. A size of
        /// zero or less falls back to 100×50, and other annotation types or empty JSON draw
        /// nothing.
        /// </summary>
        public void RenderFormulaToGraphics(Graphics g, Annotation ann, float zoom)
        {
            if (ann.Type == AnnotationType.Formula && !string.IsNullOrEmpty(ann.FormulaDataJson))
            {
                var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
                // Same type check as for chemical formulas, here limited to the assembly of
                // IFormulaElement.
                EnsureElementTypesFromAssembly(ann.FormulaDataJson, typeof(IFormulaElement));
                var elements = JsonConvert.DeserializeObject<List<IFormulaElement>>(ann.FormulaDataJson, settings);
                if (elements != null && elements.Count > 0)
                {
                    var composite = new CompositeElement();
                    composite.Children = elements;
                    var previewControl = new FormulaPreviewControl(composite, zoom);
                    int width = (int)(ann.Bounds.Width * zoom);
                    int height = (int)(ann.Bounds.Height * zoom);
                    if (width <= 0) width = 100;
                    if (height <= 0) height = 50;
                    previewControl.DrawFormula(g, composite, new Rectangle(0, 0, width, height));
                }
            }
        }
    }
}
