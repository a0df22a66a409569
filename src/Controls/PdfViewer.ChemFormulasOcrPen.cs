/*
 * Handles several viewer tasks: placing chemical formula annotations, keyboard handling, page
 * export, OCR, pen strokes, text sizing and notes. In formula preview mode a click inserts the
 * pending formula JSON at the clicked spot, in page units (client pixels divided by _zoom), and
 * records it in the document annotations, the formula storage and the page history. Export copies
 * the chosen pages into a new PDF and draws their annotations on them. OCR shows each page, copies
 * the rendered bitmap and recognizes it on a worker thread, then scales the word boxes to page
 * units and replaces that page's stored OCR data. Search merges those OCR hits with word matches
 * from text annotations.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using PelsaTor.Models;
using PelsaTor.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TypeNameHandling = Newtonsoft.Json.TypeNameHandling;
using PelsaTor.Forms;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Text;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        /// <summary>
        /// Attached while preview mode is on and detached by ExitChemFormulaPreviewMode. It acts
        /// only when the mode flag is set and pending JSON exists. The insert runs before the exit,
        /// so it still sees the pending id and preview fields; the exit then clears the JSON, root
        /// and size.
        /// </summary>
        private void PictureBox_ChemFormulaPreviewMouseClick(object sender, MouseEventArgs e)
        {
            if (_chemFormulaPreviewMode && !string.IsNullOrEmpty(_pendingChemFormulaJson))
            {
                InsertChemFormulaAtPosition(e.Location, _pendingChemFormulaJson);
                ExitChemFormulaPreviewMode();
            }
        }

        /// <summary>
        /// Detaching both handlers stops later moves and clicks from reaching the preview logic.
        /// The re-render removes whatever the preview last drew on the page.
        /// </summary>
        private void ExitChemFormulaPreviewMode()
        {
            _chemFormulaPreviewMode = false;
            _pendingChemFormulaJson = "";
            _pendingChemFormulaRoot = null;
            _pendingChemFormulaSize = SizeF.Empty;
            _pictureBox.MouseMove -= PictureBox_ChemFormulaPreviewMouseMove;
            _pictureBox.MouseClick -= PictureBox_ChemFormulaPreviewMouseClick;
            this.Cursor = Cursors.Default;
            RenderCurrentPage();
        }

        /// <summary>
        /// A click at (300,150) at zoom 1.5 becomes page point (200,100). The JSON is type-checked
        /// before Newtonsoft deserializes it with TypeNameHandling.Auto. A rejected or malformed
        /// formula throws from here and nothing has been stored yet. The size is measured at scale
        /// 1.0 and divided by _zoom, so 120x40 at zoom 2 gives bounds of 60x20.
        /// </summary>
        private void InsertChemFormulaAtPosition(Point position, string formulaJson)
        {
            if (_chemFormulaStorage == null) return;

            PointF pdfPoint = new PointF(
                position.X / _zoom,
                position.Y / _zoom);

            EnsureChemFormulaElementTypes(formulaJson);
            var jsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            var children = JsonConvert.DeserializeObject<List<IChemFormulaElement>>(formulaJson, jsonSettings);
            var composite = new ChemCompositeElement { Children = children };
            var preview = new ChemFormulaPreviewControl(composite, 1.0f);
            SizeF size = preview.MeasureFormula(composite);

            RectangleF bounds = new RectangleF(
                pdfPoint.X,
                pdfPoint.Y,
                size.Width / _zoom,
                size.Height / _zoom);

            // A pending id means an existing formula is being re-placed, so it keeps its identity;
            // otherwise a fresh GUID is used.
            string formulaId = _pendingChemFormulaId ?? Guid.NewGuid().ToString();

            var annotation = new Annotation
            {
                PageNumber = _currentPage,
                Bounds = bounds,
                Type = AnnotationType.ChemFormula,
                ChemFormulaDataJson = formulaJson,
                CreatedAt = DateTime.Now,
                Id = formulaId
            };
            // Any annotation with the same id is removed first, so a re-placed formula replaces
            // its entry and does not duplicate it.
            var existingAnnotation = _document.Annotations.FirstOrDefault(a => a.Id == formulaId);
            if (existingAnnotation != null)
                _document.Annotations.Remove(existingAnnotation);
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();

            // When editing, the earlier live AddChemFormulaAction for this id is reverted and
            // marked canceled, so at most one active action describes the formula. Storage is
            // checked after that revert, so whatever the revert left there decides between update
            // and add.
            if (_pendingChemFormulaId != null)
            {
                var oldAction = CurrentPageHistory.Actions
                    .OfType<AddChemFormulaAction>()
                    .FirstOrDefault(a => a.ChemFormulaId == formulaId && !a.IsCanceled);
                if (oldAction != null)
                {
                    oldAction.Revert();
                    oldAction.IsCanceled = true;
                }

                if (_chemFormulaStorage.GetFormulaById(formulaId) != null)
                {
                    _chemFormulaStorage.UpdateFormula(formulaId, _currentPage, formulaJson, bounds);
                }
                else
                {
                    _chemFormulaStorage.AddWithId(formulaId, _currentPage, formulaJson, bounds);
                }
                CurrentPageHistory.AddAction(new AddChemFormulaAction(this, _currentPage, pdfPoint, formulaJson, bounds, formulaId, _pendingChemFormulaPreview));
            }
            else
            {
                _chemFormulaStorage.AddWithId(formulaId, _currentPage, formulaJson, bounds);
                CurrentPageHistory.AddAction(new AddChemFormulaAction(this, _currentPage, pdfPoint, formulaJson, bounds, formulaId, _pendingChemFormulaPreview));
            }
            RebuildSelectableList();

            SaveHistoryToJson();
            RenderCurrentPage();
            // The list is rebuilt again after rendering, and the lookup below needs the new
            // formula to be in it.
            RebuildSelectableList();

            // The new formula is selected at once if it appears among the selectable items; if it
            // does not, the selection is left as it was.
            var insertedItem = _selectableItems.FirstOrDefault(i => i.Id == formulaId);
            if (insertedItem != null)
            {
                _annotationSelectionMode = true;
                _selectedItem = insertedItem;
                _pictureBox.Invalidate();
            }

            // The flag is set directly and the event always fires, unlike SetModified, which fires
            // only when the value changes.
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Walks every "$type" property at any depth before polymorphic deserialization. A name
        /// passes only if it has the form "Namespace.Type, Assembly" with no '[', its simple
        /// assembly name matches the assembly of IChemFormulaElement (ignoring case), and the
        /// resolved type implements that interface. For example, "X.Y, OtherLib" fails the assembly
        /// check and throws. A value with no comma, or whose comma is the first character, also
        /// throws. JSON whose root is not an object or array returns without checks.
        /// </summary>
        private static void EnsureChemFormulaElementTypes(string json)
        {
            var root = JToken.Parse(json) as JContainer;
            if (root == null) return;
            var ownAssembly = typeof(IChemFormulaElement).Assembly;
            foreach (var prop in root.Descendants().OfType<JProperty>().Where(p => p.Name == "$type").ToList())
            {
                // A non-string "$type" gives a null name, so no type is resolved and the exception
                // below is thrown.
                string name = prop.Value.Type == JTokenType.String ? (string)prop.Value : null;
                int comma = name?.IndexOf(',') ?? -1;
                Type type = null;
                if (comma > 0 && name.IndexOf('[') < 0)
                {
                    // AssemblyName parses everything after the first comma, so version, culture
                    // and key token are dropped and only the simple name is compared.
                    string assemblyName = new System.Reflection.AssemblyName(name.Substring(comma + 1).Trim()).Name;
                    if (string.Equals(assemblyName, ownAssembly.GetName().Name, StringComparison.OrdinalIgnoreCase))
                        type = ownAssembly.GetType(name.Substring(0, comma).Trim());
                }
                if (type == null || !typeof(IChemFormulaElement).IsAssignableFrom(type))
                    throw new JsonSerializationException($"Недопустимый тип элемента формулы: {name}");
            }
        }

        /// <summary>
        /// Used when history replays a formula insertion. It inserts or updates the storage entry
        /// by id and re-renders. It does not touch _document.Annotations or the selectable list,
        /// and does not read the position argument.
        /// </summary>
        public void AddChemFormulaFromHistory(int pageNumber, PointF position, string formulaJson, RectangleF bounds, string formulaId)
        {
            if (_chemFormulaStorage == null) return;

            if (_chemFormulaStorage.GetFormulaById(formulaId) == null)
            {
                _chemFormulaStorage.AddWithId(formulaId, pageNumber, formulaJson, bounds);
            }
            else
            {
                _chemFormulaStorage.UpdateFormula(formulaId, pageNumber, formulaJson, bounds);
            }

            RenderCurrentPage();
        }

        /// <summary>
        /// Rebuilding the selectable list after removal keeps the removed formula out of selection
        /// before the page is redrawn.
        /// </summary>
        public void RemoveChemFormulaFromHistory(int pageNumber, string formulaId)
        {
            if (_chemFormulaStorage == null) return;
            _chemFormulaStorage.Remove(formulaId);
            RebuildSelectableList();
            RenderCurrentPage();
        }

        /// <summary>
        /// Without a storage object, each call returns a new empty list instead of null.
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
        /// Escape is consumed only while a preview mode is active. Formula preview is checked
        /// first, so if both flags are set only that mode is left by this press. Any other Escape
        /// falls through to the base handler.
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

            // Перемещение рамки A4
            if (_a4FrameVisible && !_a4FrameInPdf.IsEmpty && _pictureBox.Image != null)
            {
                // Masking with KeyCode lets Shift, or any other modifier, still count as an arrow
                // press.
                var key = keyData & Keys.KeyCode;
                if (key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down)
                {
                    // The step is in screen pixels and is divided by _zoom into page units, so
                    // Shift+Right at zoom 2 moves the frame 5 units.
                    float step = (keyData & Keys.Shift) != 0 ? 10f : 1f;
                    float dx = 0, dy = 0;
                    switch (key)
                    {
                        case Keys.Left: dx = -step; break;
                        case Keys.Right: dx = step; break;
                        case Keys.Up: dy = -step; break;
                        case Keys.Down: dy = step; break;
                    }
                    float newX = _a4FrameInPdf.X + dx / _zoom;
                    float newY = _a4FrameInPdf.Y + dy / _zoom;

                    // Ограничиваем, чтобы рамка не выходила за границы страницы
                    var pageInfo = _document?.Metadata?.GetPageSize(_currentPage);
                    if (pageInfo != null)
                    {
                        // Max is applied after Min, so a frame wider or taller than the page is
                        // pinned at 0 instead of going negative.
                        newX = Math.Max(0, Math.Min(pageInfo.Width - _a4FrameInPdf.Width, newX));
                        newY = Math.Max(0, Math.Min(pageInfo.Height - _a4FrameInPdf.Height, newY));
                    }

                    _a4FrameInPdf = new RectangleF(newX, newY, _a4FrameInPdf.Width, _a4FrameInPdf.Height);
                    _pictureBox.Invalidate();
                    // Returning true marks the key as handled, so the arrows do not also move
                    // focus or scroll.
                    return true;
                }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Builds a new PDF from the chosen pages and reports success or failure in a message box
        /// instead of throwing.
        /// </summary>
        public void SaveSelectedPages(string outputPath, List<int> pageNumbers1Based)
        {
            if (pageNumbers1Based == null || pageNumbers1Based.Count == 0)
            {
                CustomMessageBox.Show("Не выбрано ни одной страницы.", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Input is 1-based and may repeat or be unordered; [3,1,3] becomes [0,2], so output
            // follows page order, not selection order.
            List<int> pageIndices0 = pageNumbers1Based
                .Select(p => p - 1)
                .Distinct()
                .OrderBy(p => p)
                .ToList();

            try
            {
                // PdfSharp needs Import mode on the source before its pages can be added to
                // another document.
                using (var originalDoc = PdfReader.Open(_document.FilePath, PdfDocumentOpenMode.Import))
                using (var newDoc = new PdfSharp.Pdf.PdfDocument())
                {
                    // Копируем страницы
                    foreach (int pageIndex in pageIndices0)
                    {
                        // An index beyond the source gets a blank page sized from metadata, or
                        // 595x842 points (A4) if no size is known.
                        if (pageIndex >= 0 && pageIndex < originalDoc.PageCount)
                        {
                            newDoc.AddPage(originalDoc.Pages[pageIndex]);
                        }
                        else
                        {
                            var emptyPage = newDoc.AddPage();
                            var pageSize = _document.Metadata.GetPageSize(pageIndex);
                            emptyPage.Width = pageSize?.Width ?? 595;
                            emptyPage.Height = pageSize?.Height ?? 842;
                        }
                    }

                    // Рисуем аннотации на каждой скопированной странице
                    for (int i = 0; i < newDoc.PageCount; i++)
                    {
                        // Exactly one page was added per index, in order, so output page i matches
                        // pageIndices0[i]. Annotation page numbers are compared with these 0-based
                        // indices.
                        int srcIndex = pageIndices0[i];
                        var annotations = _document.Annotations.Where(a => a.PageNumber == srcIndex).ToList();
                        var pdfPage = newDoc.Pages[i];
                        foreach (var ann in annotations)
                        {
                            DrawAnnotationOnPdfPage(pdfPage, ann);
                        }
                    }

                    newDoc.Save(outputPath);
                }

                CustomMessageBox.Show($"Сохранено: {outputPath}", "Успех",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка сохранения: {ex.Message}", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reports the outcome only through OcrCompleted. RecognizePageInternal returns quietly on
        /// its own early exits and on recognition errors, so those cases still produce the
        /// completion message; only other exceptions reach the catch.
        /// </summary>
        public async Task RecognizeCurrentPage()
        {
            if (_document == null || _currentPage < 0 || _currentPage >= TotalPages)
            {
                OcrCompleted?.Invoke(this, "Нет открытого документа.");
                return;
            }
            try
            {
                await RecognizePageInternal(_currentPage);
                OcrCompleted?.Invoke(this, "Поиск завершён");
            }
            catch (Exception ex)
            {
                OcrCompleted?.Invoke(this, $"Ошибка: {ex.Message}");
            }
        }
        /// <summary>
        /// OCR hits come from the service with the original search text. Text annotations are
        /// matched here per whitespace-separated word, by case-insensitive substring, so "cat"
        /// finds two hits in "Concatenate cats". Each hit uses the whole annotation's bounds with
        /// confidence 100 and IsAnnotation set.
        /// </summary>
        public List<OcrSearchResult> SearchInOcr(string searchText)
        {
            var results = new List<OcrSearchResult>();
            if (string.IsNullOrEmpty(searchText) || _document == null) return results;

            string lower = searchText.ToLowerInvariant();

            // Поиск в OCR-данных
            var ocrResults = _ocrService.Search(_document.FilePath, searchText);
            results.AddRange(ocrResults);

            // Поиск в текстовых аннотациях (Text)
            foreach (var ann in _document.Annotations)
            {
                if (ann.Type == AnnotationType.Text && !string.IsNullOrEmpty(ann.Text))
                {
                    string[] words = ann.Text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < words.Length; i++)
                    {
                        if (words[i].ToLowerInvariant().Contains(lower))
                        {
                            results.Add(new OcrSearchResult
                            {
                                PageNumber = ann.PageNumber,
                                Word = new OcrWord
                                {
                                    Text = words[i],
                                    Confidence = 100,
                                    Bounds = ann.Bounds
                                },
                                Bounds = ann.Bounds,
                                IsAnnotation = true
                            });
                        }
                    }
                }
            }

            // Сортируем по номеру страницы
            results = results.OrderBy(r => r.PageNumber).ToList();
            return results;
        }

        /// <summary>
        /// Recognizes every active page in turn. A failing page is counted and the loop moves on.
        /// Inactive pages are skipped yet still counted in total, so the message can read "8 of 10"
        /// with no errors. Progress is reported only after each successful page.
        /// </summary>
        public async Task RecognizeAllPagesAsync(Action<int, int> progressCallback = null)
        {
            if (_document == null || _renderer == null) return;
            int total = TotalPages;
            int processed = 0;
            int errors = 0;
            int originalPage = _currentPage;

            try
            {
                for (int i = 0; i < total; i++)
                {
                    if (!_document.IsPageActive(i)) continue;
                    try
                    {
                        await RecognizePageInternal(i);
                        processed++;
                        progressCallback?.Invoke(processed, total);
                    }
                    catch (Exception)
                    {
                        errors++;
                    }
                }
            }
            finally
            {
                // Recognition navigates through the pages, so the page the user was on is restored
                // even if the loop throws.
                GoToPage(originalPage);
            }

            if (errors > 0)
            {
                OcrCompleted?.Invoke(this, $"Распознано {processed} из {total} страниц (ошибок: {errors})");
            }
            else
            {
                OcrCompleted?.Invoke(this, $"Распознано {processed} из {total} страниц");
            }
        }

        /// <summary>
        /// Recognizes whatever the picture box shows, so the page is opened first. Task.Delay(50)
        /// yields to the UI thread so the page can render before its bitmap is read.
        /// </summary>
        private async Task RecognizePageInternal(int pageNumber)
        {
            if (_renderer == null || pageNumber >= _renderer.PageCount) return;

            GoToPage(pageNumber);
            await Task.Delay(50);

            Bitmap shownImage = _pictureBox.Image as Bitmap;
            if (shownImage == null) return;
            // The worker thread gets its own copy, so the displayed image can repaint or change.
            Bitmap pageImage = new Bitmap(shownImage);

            // The zoom is captured before the await, so mapping uses the zoom the copied image was
            // rendered at.
            float currentZoom = _zoom;

            List<OcrWord> rawWords;
            try
            {
                rawWords = await Task.Run(() => _ocrService.RecognizeImage(pageImage));
            }
            catch (Exception)
            {
                // A recognition failure returns before the load and save below, so any OCR data
                // stored earlier for the page is kept.
                return;
            }
            finally
            {
                pageImage.Dispose();
            }

            float pageWidth = 595, pageHeight = 842;
            var pageInfo = _document.Metadata.GetPageSize(pageNumber);
            if (pageInfo != null) { pageWidth = pageInfo.Width; pageHeight = pageInfo.Height; }

            // Word boxes are divided by twice the zoom; at zoom 1.5, x=600 becomes 200 page units.
            var words = rawWords.Select(w => new OcrWord
            {
                Text = w.Text,
                Confidence = w.Confidence,
                Bounds = new RectangleF(
                    w.Bounds.X / (2f * currentZoom),
                    w.Bounds.Y / (2f * currentZoom),
                    w.Bounds.Width / (2f * currentZoom),
                    w.Bounds.Height / (2f * currentZoom))
            }).Select(w =>
            {
                // Boxes are clipped to the page: X=-5, W=20 becomes X=0, W=15. A box fully outside
                // the page ends with zero width or height rather than negative.
                var b = w.Bounds;
                if (b.X < 0) { b.Width += b.X; b.X = 0; }
                if (b.Y < 0) { b.Height += b.Y; b.Y = 0; }
                if (b.X + b.Width > pageWidth) b.Width = pageWidth - b.X;
                if (b.Y + b.Height > pageHeight) b.Height = pageHeight - b.Y;
                if (b.Width < 0) b.Width = 0;
                if (b.Height < 0) b.Height = 0;
                w.Bounds = b;
                return w;
            }).ToList();

            // The whole OCR file is read, this page's entry is dropped and the new one appended,
            // then everything is saved, so re-running a page replaces its words. With no stored
            // data a new list is started.
            var storage = _ocrService.LoadOcrData(_document.FilePath);
            var pages = storage?.Pages ?? new List<OcrPageData>();
            pages.RemoveAll(p => p.PageNumber == pageNumber);

            var newPage = new OcrPageData
            {
                PageNumber = pageNumber,
                Words = words,
                CreatedAt = DateTime.Now
            };
            pages.Add(newPage);
            _ocrService.SaveOcrData(_document.FilePath, pages);
        }
        /// <summary>
        /// Only invalidates, so the flag is drawn on the next paint without re-rendering the page.
        /// </summary>
        public void SetOcrFlag(int pageNumber, RectangleF rawBounds)
        {
            _ocrFlagBounds = rawBounds;
            _ocrFlagPage = pageNumber;
            _pictureBox.Invalidate();
        }

        /// <summary>
        /// A null bounds value and page -1 mean that no flag is shown.
        /// </summary>
        public void ClearOcrFlag()
        {
            _ocrFlagBounds = null;
            _ocrFlagPage = -1;
            RenderCurrentPage();
        }

        public void SetTextEditMode(bool value)
        {
            _textEditMode = value;
        }

        public void SetTextEditorWordWrap(bool wordWrap)
        {
            if (_textEditor != null)
                _textEditor.WordWrap = wordWrap;
        }

        public bool GetTextEditMode()
        {
            return _textEditMode;
        }

        public TextSettings GetCurrentTextSettings()
        {
            return _currentTextSettings;
        }

        public void SetCurrentTextSettings(TextSettings value)
        {
            _currentTextSettings = value;
        }

        public RichTextBox GetTextEditor()
        {
            return _textEditor;
        }

        /// <summary>
        /// ResetAllModes runs first, so the pen settings set after it are the ones left in effect.
        /// The stroke buffer is cleared so points from an earlier stroke are not joined to the next
        /// one.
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
        /// Points and width are stored in page units and scaled by _zoom here. Round caps and joins
        /// hide the seams between the separate segments. Strokes with fewer than 2 points draw
        /// nothing.
        /// </summary>
        private void DrawPenStroke(Graphics g, Annotation ann)
        {
            if (ann.PenPoints == null || ann.PenPoints.Count < 2) return;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            float thickness = ann.LineWidth * _zoom;

            using (Pen pen = new Pen(ann.Color, thickness))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;

                for (int i = 0; i < ann.PenPoints.Count - 1; i++)
                {
                    g.DrawLine(pen,
                        ann.PenPoints[i].X * _zoom,
                        ann.PenPoints[i].Y * _zoom,
                        ann.PenPoints[i + 1].X * _zoom,
                        ann.PenPoints[i + 1].Y * _zoom);
                }
            }
        }

        /// <summary>
        /// Adds the given annotation as is, saves and re-renders; the other arguments are not read.
        /// Nothing checks for an existing entry with the same id, so a second call adds a second
        /// copy.
        /// </summary>
        public void AddPenStrokeFromHistory(int pageNumber, List<PointF> points, Color color, float thickness, Annotation annotation)
        {
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
        }

        /// <summary>
        /// Samples a Catmull-Rom curve through every input point. The end points are repeated as
        /// outer control points. Each pair gives segments+1 samples, u=0 yielding p1 and u=1
        /// yielding p2, so shared points appear twice. Three points with 8 segments give 2*9=18
        /// points. Under two points the same list instance comes back, or a new empty list for
        /// null.
        /// </summary>
        private List<PointF> CatmullRomSpline(List<PointF> points, int segments = 8, float tension = 0.5f)
        {
            if (points == null || points.Count < 2)
                return points ?? new List<PointF>();

            List<PointF> result = new List<PointF>();

            for (int i = 0; i < points.Count - 1; i++)
            {
                PointF p0 = i == 0 ? points[i] : points[i - 1];
                PointF p1 = points[i];
                PointF p2 = points[i + 1];
                PointF p3 = (i + 2 < points.Count) ? points[i + 2] : points[i + 1];

                for (int t = 0; t <= segments; t++)
                {
                    float u = (float)t / segments;
                    float u2 = u * u;
                    float u3 = u2 * u;

                    float x = 0.5f * ((-u3 + 2 * u2 - u) * p0.X +
                                      (3 * u3 - 5 * u2 + 2) * p1.X +
                                      (-3 * u3 + 4 * u2 + u) * p2.X +
                                      (u3 - u2) * p3.X);

                    float y = 0.5f * ((-u3 + 2 * u2 - u) * p0.Y +
                                      (3 * u3 - 5 * u2 + 2) * p1.Y +
                                      (-3 * u3 + 4 * u2 + u) * p2.Y +
                                      (u3 - u2) * p3.Y);

                    result.Add(new PointF(x, y));
                }
            }
            return result;
        }

        /// <summary>
        /// Key and IV both come from PBKDF2 (Rfc2898DeriveBytes, 10000 iterations, fixed salt): the
        /// first 32 bytes form the AES-256 key and the next 16 the IV. The same password therefore
        /// always yields the same key and IV, which lets Decrypt reproduce them. The output is bare
        /// ciphertext padded to 16-byte blocks by the default PKCS7 padding, so 20 bytes of input
        /// give 32.
        /// </summary>
        private static byte[] Encrypt(byte[] data, string password)
        {
            using (var aes = Aes.Create())
            {
                // Ключ 256 бит
                using (var deriveBytes = new Rfc2898DeriveBytes(password,
                    Encoding.UTF8.GetBytes("SALT_PLACEHOLDER"), 10000))
                {
                    aes.Key = deriveBytes.GetBytes(32);
                    aes.IV = deriveBytes.GetBytes(16);
                }

                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(data, 0, data.Length);
                        // ToArray is read before the CryptoStream is disposed, so the final padded
                        // block must be flushed first or it would be missing.
                        cs.FlushFinalBlock();
                        return ms.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors Encrypt's derivation exactly. With a different password the key differs, and the
        /// padding check in FlushFinalBlock then normally throws CryptographicException.
        /// </summary>
        private static byte[] Decrypt(byte[] encrypted, string password)
        {
            using (var aes = Aes.Create())
            {
                using (var deriveBytes = new Rfc2898DeriveBytes(password,
                    Encoding.UTF8.GetBytes("SALT_PLACEHOLDER"), 10000))
                {
                    aes.Key = deriveBytes.GetBytes(32);
                    aes.IV = deriveBytes.GetBytes(16);
                }

                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(encrypted, 0, encrypted.Length);
                        cs.FlushFinalBlock();
                        return ms.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Matches by Id. A missing id simply adds the annotation, and a replaced one moves to the
        /// end of the list.
        /// </summary>
        public void ReplaceAnnotation(Annotation newAnnotation)
        {
            // Находим старую аннотацию и заменяем её
            var oldAnn = _document.Annotations.FirstOrDefault(a => a.Id == newAnnotation.Id);
            if (oldAnn != null)
            {
                _document.Annotations.Remove(oldAnn);
            }
            _document.Annotations.Add(newAnnotation);
            SetModified(true);

            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
        }

        /// <summary>
        /// Measures with the picture box's Graphics in screen pixels, then converts to points with
        /// 72/DPI; at 96 DPI, 200 px becomes 150 pt. Only width and height change; X and Y are
        /// kept. Without a displayed image nothing is measured.
        /// </summary>
        public void UpdateAnnotationBounds(Annotation ann)
        {
            if (ann == null) return;
            if (_pictureBox.Image == null) return;

            float screenDpi = _appSettings.GetScreenDPI();
            float pixelsToPoints = 72f / screenDpi;
            float baseFontSize = ann.FontSize > 0 ? ann.FontSize : 12f;

            using (Graphics g = _pictureBox.CreateGraphics())
            {
                float maxWidth = 0;
                float totalHeight = 0;

                if (ann.Fragments != null && ann.Fragments.Count > 0)
                {
                    // Разбиваем фрагменты на строки
                    var lines = new List<List<TextFragment>>();
                    var currentLine = new List<TextFragment>();
                    foreach (var fragment in ann.Fragments)
                    {
                        if (string.IsNullOrEmpty(fragment.Text)) continue;

                        // Splitting on '\n' starts a new line only at a break, so fragments
                        // without breaks share a line. A break followed by a break adds an empty
                        // line, which still adds height at the base size.
                        string[] parts = fragment.Text.Split('\n');
                        for (int i = 0; i < parts.Length; i++)
                        {
                            if (i > 0)
                            {
                                lines.Add(currentLine);
                                currentLine = new List<TextFragment>();
                            }
                            if (!string.IsNullOrEmpty(parts[i]))
                            {
                                currentLine.Add(new TextFragment
                                {
                                    Text = parts[i],
                                    Bold = fragment.Bold,
                                    Italic = fragment.Italic,
                                    Underline = fragment.Underline,
                                    Color = fragment.Color,
                                    FontSize = fragment.FontSize
                                });
                            }
                        }
                    }
                    // A trailing empty line is not added, so "ab\n" counts as one line.
                    if (currentLine.Count > 0)
                        lines.Add(currentLine);

                    foreach (var line in lines)
                    {
                        float lineWidth = 0;
                        // A line's height uses its largest font size, never less than the base
                        // size. It is measured in regular style and multiplied by LineSpacing.
                        float maxFontSize = baseFontSize;
                        foreach (var fragment in line)
                        {
                            float fontSize = fragment.FontSize ?? baseFontSize;
                            if (fontSize > maxFontSize)
                                maxFontSize = fontSize;

                            FontStyle style = FontStyle.Regular;
                            if (fragment.Bold) style |= FontStyle.Bold;
                            if (fragment.Italic) style |= FontStyle.Italic;
                            if (fragment.Underline) style |= FontStyle.Underline;

                            using (Font font = new Font(ann.FontName ?? "Arial", fontSize, style))
                            {
                                lineWidth += g.MeasureString(fragment.Text, font).Width;
                            }
                        }
                        if (lineWidth > maxWidth)
                            maxWidth = lineWidth;

                        using (Font lineFont = new Font(ann.FontName ?? "Arial", maxFontSize))
                        {
                            totalHeight += lineFont.GetHeight(g) * ann.LineSpacing;
                        }
                    }
                }
                else
                {
                    FontStyle style = FontStyle.Regular;
                    if (ann.FontBold) style |= FontStyle.Bold;
                    if (ann.FontItalic) style |= FontStyle.Italic;
                    if (ann.FontUnderline) style |= FontStyle.Underline;

                    string[] textLines = (ann.Text ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                    using (Font font = new Font(ann.FontName ?? "Arial", baseFontSize, style))
                    {
                        foreach (string line in textLines)
                        {
                            SizeF lineSize = g.MeasureString(line, font);
                            if (lineSize.Width > maxWidth)
                                maxWidth = lineSize.Width;
                        }
                        // Without fragments, each line gets the same font height, so height is
                        // font height × line count × LineSpacing, and width is that of the widest
                        // line.
                        totalHeight = font.GetHeight(g) * textLines.Length * ann.LineSpacing;
                    }
                }

                ann.Bounds = new RectangleF(ann.Bounds.X, ann.Bounds.Y, maxWidth * pixelsToPoints, totalHeight * pixelsToPoints);
            }
        }

        /// <summary>
        /// The event fires only on an actual change, so repeated calls with the same value stay
        /// silent.
        /// </summary>
        public void SetModified(bool modified)
        {
            if (_isModified != modified)
            {
                _isModified = modified;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// For IsDikaProject the PDF lives in the temp project folder. document.pdf is preferred,
        /// then the first *.pdf found, and null if there is none.
        /// </summary>
        public string GetPhysicalPdfPath()
        {
            if (IsDikaProject && _tempProjectFolder != null)
            {
                string docPath = Path.Combine(_tempProjectFolder, "document.pdf");
                if (File.Exists(docPath))
                    return docPath;
                // Резерв: ищем любой PDF в папке
                var pdfs = Directory.GetFiles(_tempProjectFolder, "*.pdf");
                return pdfs.Length > 0 ? pdfs[0] : null;
            }
            return _document?.FilePath;
        }

        /// <summary>
        /// Stores text and author for the next PlaceNote call. Text editing is switched off and the
        /// editor hidden, so the placement click is not taken as text input.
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
            if (_textEditor != null) _textEditor.Visible = false;
        }

        public NoteManager GetNoteManager() => _noteManager;
        /// <summary>
        /// Does nothing unless placement mode is on, and it turns the mode off, so each Enter call
        /// places one note. The icon's top-left sits 7 units up and left of the click in page
        /// units. The Text field holds the flag image path and NoteText holds the note itself.
        /// </summary>
        private void PlaceNote(Point clientPoint)
        {
            if (!_waitingForNotePlacement) return;
            PointF pagePos = new PointF(clientPoint.X / _zoom, clientPoint.Y / _zoom);
            string flagPath = Path.Combine(Application.StartupPath, "Resources", "flag.png");
            _editor.AddNote(_currentPage, pagePos, _pendingNoteText, _pendingNoteAuthor, flagPath);
            var ann = new Annotation
            {
                PageNumber = _currentPage,
                Bounds = new RectangleF(pagePos.X - 7, pagePos.Y - 7, NOTE_ICON_SIZE, NOTE_ICON_SIZE),
                Color = Color.Red,
                Type = AnnotationType.Note,
                Text = flagPath,
                NoteText = _pendingNoteText,
                Author = _pendingNoteAuthor,
                CreatedAt = DateTime.Now,
                Id = Guid.NewGuid().ToString()
            };
            _document.Annotations.Add(ann);
            _document.SaveAnnotationsToJson();
            CurrentPageHistory.AddAction(new AddNoteAction(this, _currentPage, pagePos, flagPath, _pendingNoteText, _pendingNoteAuthor, ann));
            SaveHistoryToJson();
            _waitingForNotePlacement = false;
            this.Cursor = Cursors.Default;
            RenderCurrentPage();
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            RebuildSelectableList();
        }
        public PdfRenderer GetRenderer() => _renderer;
    }
}
