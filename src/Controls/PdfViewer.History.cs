/*
 * Draws a dotted overlay grid on the page view and replays annotations stored in per-page undo
 * histories. It also handles logical page deletion, restoration and insertion, and hints how much
 * room is left while typing in the text editor. Each "FromHistory" method asks the editor to draw,
 * appends the annotation record, saves all annotations to JSON and re-renders. Page operations
 * mark pages deleted or active in the document metadata instead of removing them, save the
 * metadata, notify the page manager and raise the thumbnail, page and modified events. Per-page
 * histories are written to JSON files beside the PDF and read back with the viewer reattached to
 * each action, then replayed to rebuild that page's annotations.
 */
using PelsaTor.Forms;
using PelsaTor.Helpers;
using PelsaTor.Models;
using PelsaTor.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Annotation = PelsaTor.Models.Annotation;
using Color = System.Drawing.Color;
using Font = System.Drawing.Font;
using Image = System.Drawing.Image;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Settings = PelsaTor.Models.Settings;
using TextRenderingHint = System.Drawing.Text.TextRenderingHint;


namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        // ===================== МЕТОДЫ ДЛЯ СЕТКИ =====================


        private void DrawGrid(Graphics g)
        {
            // No grid is drawn until a page image exists, and then only when the grid is switched
            // on.
            if (_pictureBox.Image == null) return;

            if (!_gridVisible) return;

            int width = _pictureBox.Width;
            int height = _pictureBox.Height;

            // When spacing is not in centimetres it is read as screen pixels and converted to PDF
            // points by 72 / screen DPI: 20 px at 96 DPI gives 15 points. The zoom is applied
            // afterwards.
            float screenDPI = _appSettings.GetScreenDPI();
            float dpi = 72.0f;

            const float CM_TO_POINTS = 28.346456693f;   // 72 / 2.54

            float gridIntervalInPdfPoints;
            if (_gridSpacingIsCm)
            {
                // One centimetre is about 28.35 points, so 0.5 cm gives about 14.17 points, and at
                // zoom 2 that is about 28.35 pixels on screen.
                gridIntervalInPdfPoints = _gridSpacing * CM_TO_POINTS;
            }
            else
            {
                gridIntervalInPdfPoints = (_gridSpacing * dpi) / screenDPI;
            }

            float gridIntervalInPixels = gridIntervalInPdfPoints * _zoom;

            // The 5 pixel floor keeps lines from crowding at low zoom. It also makes sure the
            // loops below advance, since a spacing of zero or less would never reach the edge.
            if (gridIntervalInPixels < 5) gridIntervalInPixels = 5;

            using (var gridPen = new Pen(_gridColor, 1))
            {
                gridPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;

                // Lines start one interval in from the edge, so none is drawn at x = 0 or y = 0.
                // They span the whole picture box, not just the page image.
                for (float x = gridIntervalInPixels; x < width; x += gridIntervalInPixels)
                    g.DrawLine(gridPen, x, 0, x, height);

                for (float y = gridIntervalInPixels; y < height; y += gridIntervalInPixels)
                    g.DrawLine(gridPen, 0, y, width, y);

                // Every fifth line is drawn again, solid and 1.5 px wide, in the grid colour at
                // alpha 150. Because both sets start from the same origin, each bold line lies on
                // top of a dotted one.
                using (var boldPen = new Pen(Color.FromArgb(150, _gridColor.R, _gridColor.G, _gridColor.B), 1.5f))
                {
                    boldPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;

                    float boldInterval = gridIntervalInPixels * 5;

                    for (float x = boldInterval; x < width; x += boldInterval)
                        g.DrawLine(boldPen, x, 0, x, height);

                    for (float y = boldInterval; y < height; y += boldInterval)
                        g.DrawLine(boldPen, 0, y, width, y);
                }
            }
        }


        // ===================== ИСТОРИЯ =====================

        public void AddTextFromHistory(int pageNumber, PointF position, TextSettings settings, Annotation annotation)
        {
            // The editor draws the text first, then the record is appended and the whole
            // annotation list is saved before re-rendering. Nothing checks for duplicates, so
            // calling this twice with the same annotation adds it twice.
            _editor.DrawText(pageNumber, position, settings);
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
        }
        public void AddTextFromHistory(Annotation annotation)
        {
            // Rebuilds the text settings from the stored annotation, placing the text at the
            // top-left corner of its bounds. A missing font name falls back to Arial and a size of
            // zero or less falls back to 12.
            PointF position = new PointF(annotation.Bounds.X, annotation.Bounds.Y);
            TextSettings settings = new TextSettings
            {
                Text = annotation.Text,
                Color = annotation.Color,
                FontName = annotation.FontName ?? "Arial",
                FontSize = annotation.FontSize > 0 ? annotation.FontSize : 12f,
                Bold = annotation.FontBold,
                Italic = annotation.FontItalic,
                Underline = annotation.FontUnderline,
                CharacterSpacing = annotation.CharacterSpacing,
                Alignment = annotation.TextAlignment
            };
            AddTextFromHistory(annotation.PageNumber, position, settings, annotation);
        }

        public void AddHighlightFromHistory(int pageNumber, RectangleF bounds, Color color, Annotation annotation)
        {
            // The opacity comes from the viewer's current _highlightOpacity, not from the
            // annotation, so replay uses whatever opacity is set at the time of the call.
            _editor.AddHighlight(pageNumber, bounds, color, _highlightOpacity);
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
        }

        public void AddNoteFromHistory(int pageNumber, PointF position, string iconPath, string noteText, string author, Annotation annotation)
        {
            _editor.AddNote(pageNumber, position, noteText, author, iconPath);
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
        }

        public void AddLineFromHistory(int pageNumber, PointF start, PointF end, Color color, float width, Annotation annotation)
        {
            _editor.DrawLine(pageNumber, start, end, color, width);
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
        }

        public void AddShapeFromHistory(int pageNumber, RectangleF bounds, ShapeType shapeType,
            Color color, float lineWidth, bool filled, float cornerRadius, TriangleOrientation orientation, Annotation annotation)
        {
            _editor.DrawShape(pageNumber, bounds, shapeType, color, lineWidth, filled, cornerRadius, orientation);
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
        }

        public void AddImageFromHistory(int pageNumber, PointF position, string imagePath, float width, float height, Annotation annotation)
        {
            _editor.InsertImage(pageNumber, position, imagePath, width, height);
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
        }

        public void AddUnderlineFromHistory(int pageNumber, RectangleF bounds, Annotation annotation)
        {
            _editor.UnderlineText(pageNumber, bounds);
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
        }

        // ===================== УДАЛЕНИЕ АННОТАЦИЙ =====================

        public void RemoveAnnotation(Annotation annotation)
        {
            // Nothing happens, and nothing is saved, unless the list actually held this
            // annotation.
            if (_document.Annotations.Remove(annotation))
            {

                // Если это была импортированная аннотация, запоминаем её ID как удалённую
                if (annotation.IsImportedFromPdf && !string.IsNullOrEmpty(annotation.Id))
                {
                    // Imported annotations that have an Id are recorded in the metadata's
                    // deleted-imported list, and the metadata is saved at once. Imported ones
                    // without an Id are not recorded.
                    _document.Metadata.DeletedImportedAnnotations.Add(annotation.Id);
                    _document.Metadata.Save(_document.FilePath);
                }

                _document.SaveAnnotationsToJson();
                RenderCurrentPage();
                SetModified(true);
            }
        }

        // ===================== УПРАВЛЕНИЕ СТРАНИЦАМИ =====================

        public void DeletePage(int pageIndex)
        {
            if (_editor == null) return;

            // The visible index is taken before the page is marked deleted, because afterwards the
            // page has no visible position. DeletePageAction keeps it for undo.
            int visibleIndex = _document.GetVisiblePageIndex(pageIndex);

            // The page's annotations are copied out before RemoveAll below, so the history action
            // can put them back.
            var deletedAnns = _document.Annotations
                .Where(a => a.PageNumber == pageIndex)
                .ToList();

            // The page stays in the PDF file; it is only marked deleted in metadata, and the
            // metadata is saved before the page manager is told.
            _document.MarkPageAsDeleted(pageIndex);
            _document.Metadata.Save(_document.FilePath);
            _pageManager?.NotifyPagesUpdated();

            _document.Annotations.RemoveAll(a => a.PageNumber == pageIndex);

            // The action is recorded in the current page's history, and all histories are then
            // written to disk.
            CurrentPageHistory.AddAction(new DeletePageAction(this, pageIndex, visibleIndex, deletedAnns));

            SaveHistoryToJson();

            // If the current page index now points past the visible pages it moves to the last
            // one. With no visible pages left this gives -1.
            if (_currentPage >= _document.VisiblePagesCount)
                _currentPage = _document.VisiblePagesCount - 1;

            RenderCurrentPage();
            ThumbnailsChanged?.Invoke(this, EventArgs.Empty);
            PageChanged?.Invoke(this, _currentPage);
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RestorePageFromHistory(int pageRealIndex)
        {
            if (_document == null) return;
            // Only a page that is currently deleted is restored. Its annotations are reloaded from
            // that page's own annotation file.
            if (_document.IsPageDeleted(pageRealIndex))
            {
                _document.RestorePage(pageRealIndex);

                string annPath = DocumentMetadata.GetPageAnnotationsPath(_document.FilePath, pageRealIndex);
                if (File.Exists(annPath))
                {
                    string json = File.ReadAllText(annPath);
                    // Default serializer options are used here, so property names must match the
                    // Annotation model exactly.
                    var anns = System.Text.Json.JsonSerializer.Deserialize<List<Annotation>>(json);
                    foreach (var ann in anns)
                    {
                        // PageNumber is overwritten with the real index, whatever the file stored.
                        ann.PageNumber = pageRealIndex;
                        _document.Annotations.Add(ann);
                    }
                }

                _document.Metadata.Save(_document.FilePath);
                _pageManager?.NotifyPagesUpdated();
                RenderCurrentPage();
                ThumbnailsChanged?.Invoke(this, EventArgs.Empty);
                PageChanged?.Invoke(this, _currentPage);
            }
        }

        public void AddNewPage(int afterPageIndex, PageOrientation orientation = PageOrientation.Portrait)
        {
            try
            {
                if (_document == null) return;

                float width, height;

                if (orientation == PageOrientation.Portrait)
                {
                    // Default sizes are A4 in PDF points, 595 × 842, swapped for landscape.
                    width = 595; height = 842; // A4
                }
                else
                {
                    width = 842; height = 595; // A4 альбомная
                }

                // Если существует страница afterPageIndex, копируем её размеры
                var lastSize = _document.Metadata.GetPageSize(afterPageIndex);
                // If metadata holds a size for afterPageIndex, its sides are reused and reordered
                // to fit the requested orientation. For example, an existing 842 × 595 page with
                // Portrait requested gives width 595 and height 842.
                if (lastSize != null)
                {
                    if (orientation == PageOrientation.Portrait)
                    {
                        width = Math.Min(lastSize.Width, lastSize.Height);
                        height = Math.Max(lastSize.Width, lastSize.Height);
                    }
                    else
                    {
                        width = Math.Max(lastSize.Width, lastSize.Height);
                        height = Math.Min(lastSize.Width, lastSize.Height);
                    }
                }

                // 1. Добавляем физическую страницу в PDF
                _editor.AddNewPage(width, height);
                // The physical page is appended at the end of the PDF, so its real index is the
                // new count minus one: with 5 pages it becomes index 5.
                _document.TotalPages++;
                int newPageIndex = _document.TotalPages - 1;
                _document.Metadata.SetPageSize(newPageIndex, width, height);
                // ActivePages is copied into a new set, extended and assigned back, rather than
                // changed in place.
                var active = new HashSet<int>(_document.Metadata.ActivePages);
                active.Add(newPageIndex);
                _document.Metadata.ActivePages = active;

                var order = _document.Metadata.PageOrder.ToList();
                // PageOrder holds display order, and the new index goes right after
                // afterPageIndex. For example, order [0,2,1] with afterPageIndex 2 becomes
                // [0,2,5,1]. If afterPageIndex is not in the order, the page is appended at the
                // end.
                int insertPos = order.IndexOf(afterPageIndex);
                if (insertPos == -1)
                    insertPos = order.Count;
                else
                    insertPos++;

                order.Insert(insertPos, newPageIndex);
                _document.Metadata.PageOrder = order;
                // Metadata's page count is kept equal to the document's count.
                _document.Metadata.TotalPages = _document.TotalPages;

                // 4. Создаём пустой JSON для аннотаций новой страницы
                File.WriteAllText(DocumentMetadata.GetPageAnnotationsPath(_document.FilePath, newPageIndex), "[]");
                // Metadata is saved only after the empty annotation file for the new page has been
                // written.
                _document.Metadata.Save(_document.FilePath);
                _pageManager?.NotifyPagesUpdated();

                // Existing pages keep their indices, so the current page index stays the same.
                ThumbnailsChanged?.Invoke(this, EventArgs.Empty);
                RenderCurrentPage();

                PageChanged?.Invoke(this, _currentPage);

                _isModified = true;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Any exception ends up here and is shown to the user. Steps completed before the
                // failure, such as the physical page or the raised count, are not rolled back.
                CustomMessageBox.Show($"Ошибка: {ex.Message}", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        public void DeletePageFromHistory(int pageIndex)
        {
            // Unlike DeletePage, this adds the index straight to DeletedPages without saving
            // metadata, removing annotations, recording an action or changing the modified flag.
            if (_editor == null) return;

            _document.Metadata.DeletedPages.Add(pageIndex);
            _pageManager?.NotifyPagesUpdated();

            if (_currentPage >= _document.VisiblePagesCount)
                _currentPage = _document.VisiblePagesCount - 1;

            RenderCurrentPage();
            ThumbnailsChanged?.Invoke(this, EventArgs.Empty);
            PageChanged?.Invoke(this, _currentPage);
        }

        public void MarkPageAsDeleted(int pageIndex)
        {
            // Marks the page deleted and saves the metadata, but leaves annotations and history
            // untouched and does not set the modified flag.
            if (_document == null) return;

            _document.MarkPageAsDeleted(pageIndex);
            _document.Metadata.Save(_document.FilePath);
            _pageManager?.NotifyPagesUpdated();

            if (_currentPage >= _document.VisiblePagesCount)
                _currentPage = _document.VisiblePagesCount - 1;

            RenderCurrentPage();
            ThumbnailsChanged?.Invoke(this, EventArgs.Empty);
            PageChanged?.Invoke(this, _currentPage);
        }

        public void RestorePage(int pageRealIndex, List<Annotation> annotations)
        {
            if (_document == null) return;
            // Returns early when the page is already active, so a repeated restore does not add
            // the annotations a second time.
            if (_document.IsPageActive(pageRealIndex)) return;

            _document.RestorePage(pageRealIndex);

            // The given annotation objects themselves get the real page index and go into the
            // document list, and then both the metadata and the annotations are saved.
            foreach (var ann in annotations)
            {
                ann.PageNumber = pageRealIndex;
                _document.Annotations.Add(ann);
            }

            _document.Metadata.Save(_document.FilePath);
            _document.SaveAnnotationsToJson();
            _pageManager?.NotifyPagesUpdated();
            RenderCurrentPage();
            ThumbnailsChanged?.Invoke(this, EventArgs.Empty);
            PageChanged?.Invoke(this, _currentPage);
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stored here and read by AddHighlightFromHistory.
        /// </summary>
        public void SetHighlightOpacity(int opacity) => _highlightOpacity = opacity;

        /// <summary>
        /// Stores the highlight border colour and width, plus a separate on/off flag for each of
        /// the four sides.
        /// </summary>
        public void SetHighlightBorder(bool useBorder, Color borderColor, float borderWidth,bool left, bool right, bool top, bool bottom)
        {
            _highlightUseBorder = useBorder;
            _highlightBorderColor = borderColor;
            _highlightBorderWidth = borderWidth;
            _highlightBorderLeft = left;
            _highlightBorderRight = right;
            _highlightBorderTop = top;
            _highlightBorderBottom = bottom;
        }

        public void ActivateHighlightMode()
        {
            // All other modes are reset first so that only highlight mode is active, and the cross
            // cursor signals area selection.
            ResetAllModes();
            _highlightMode = true;
            this.Cursor = Cursors.Cross;
        }


        // ===================== МЕТОДЫ ИСТОРИИ =====================
        public void UndoCurrentPage() { CurrentPageHistory.Undo(); SaveHistoryToJson(); _isModified = true; ModifiedStateChanged?.Invoke(this, EventArgs.Empty); }
        /// <summary>
        /// Both undo and redo save every page history and mark the document modified, whether or
        /// not an action was actually undone or redone.
        /// </summary>
        public void RedoCurrentPage() { CurrentPageHistory.Redo(); SaveHistoryToJson(); _isModified = true; ModifiedStateChanged?.Invoke(this, EventArgs.Empty); }

        private void OnCurrentPageHistoryChanged()
        {
            CurrentPageHistoryChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds "&lt;pdf name&gt;_page_&lt;index&gt;_history.json" in the PDF's folder; for
        /// example, report.pdf with page 3 gives report_page_3_history.json.
        /// </summary>
        private string GetHistoryPath(string pdfPath, int pageIndex)
        {
            string fileName = $"{Path.GetFileNameWithoutExtension(pdfPath)}_page_{pageIndex}_history.json";
            return Path.Combine(Path.GetDirectoryName(pdfPath), fileName);
        }

        /// <summary>
        /// Writes one file for each page present in _pageHistory, even when its action list is
        /// empty. ActionConverter handles the IAction subtypes. Files of pages missing from the
        /// dictionary are left on disk as they are.
        /// </summary>
        public void SaveHistoryToJson()
        {
            if (_document == null || string.IsNullOrEmpty(_document.FilePath)) return;
            var options = new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new ActionConverter() }
            };
            foreach (var kvp in _pageHistory)
            {
                string path = GetHistoryPath(_document.FilePath, kvp.Key);
                string json = System.Text.Json.JsonSerializer.Serialize(kvp.Value.Actions.ToList(), options);
                File.WriteAllText(path, json);
            }
        }

        public void LoadHistoryFromJson()
        {
            if (_document == null || string.IsNullOrEmpty(_document.FilePath)) return;
            var options = new System.Text.Json.JsonSerializerOptions
            {
                Converters = { new ActionConverter() }
            };
            // Reads a file for each real page index below TotalPages, deleted pages included.
            // Actions are added to whatever history the page already has.
            for (int i = 0; i < _document.TotalPages; i++)
            {
                string path = GetHistoryPath(_document.FilePath, i);
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    var actionsList = System.Text.Json.JsonSerializer.Deserialize<List<IAction>>(json, options);
                    var history = GetHistoryForPage(i);
                    foreach (var action in actionsList)
                    {
                        // Deserialized actions have no viewer yet, and it must be attached before
                        // they can be applied.
                        SetActionViewer(action, this);
                        history.AddAction(action);
                    }
                    // The page's annotations are cleared and replayed from the loaded actions,
                    // each such page is re-rendered, and the current page is rendered once more at
                    // the end.
                    RebuildPageFromHistory(i);
                }
            }
            RenderCurrentPage();
        }

        /// <summary>
        /// Removes every annotation on the page and applies the non-canceled actions in history
        /// order. Only the ten annotation-producing types listed are replayed; page and formula
        /// actions are skipped here.
        /// </summary>
        private void RebuildPageFromHistory(int pageNumber)
        {
            var history = GetHistoryForPage(pageNumber);
            _document.Annotations.RemoveAll(a => a.PageNumber == pageNumber);
            foreach (var action in history.Actions)
            {
                if (!action.IsCanceled)
                {
                    switch (action)
                    {
                        case AddTextAction act: act.Apply(); break;
                        case AddHighlightAction act: act.Apply(); break;
                        case AddShapeAction act: act.Apply(); break;
                        case AddLineAction act: act.Apply(); break;
                        case UnderlineAction act: act.Apply(); break;
                        case AddImageAction act: act.Apply(); break;
                        case AddNoteAction act: act.Apply(); break;
                        case AddPenStrokeAction act: act.Apply(); break;
                        case AddTableAction act: act.Apply(); break;
                        case AddImageAnnotationAction act: act.Apply(); break;
                    }
                }
            }
            RenderCurrentPage();
        }

        /// <summary>
        /// Reattaches the viewer to each known action type. Any other type is left without a
        /// viewer.
        /// </summary>
        private void SetActionViewer(IAction action, PdfViewer viewer)
        {
            switch (action)
            {
                case AddTextAction act: act.SetViewer(viewer); break;
                case AddHighlightAction act: act.SetViewer(viewer); break;
                case AddNoteAction act: act.SetViewer(viewer); break;
                case AddLineAction act: act.SetViewer(viewer); break;
                case AddShapeAction act: act.SetViewer(viewer); break;
                case AddImageAction act: act.SetViewer(viewer); break;
                case UnderlineAction act: act.SetViewer(viewer); break;
                case AddPageAction act: act.SetViewer(viewer); break;
                case DeletePageAction act: act.SetViewer(viewer); break;
                case AddFormulaAction act: act.SetViewer(viewer); break;
                case AddChemFormulaAction act: act.SetViewer(viewer); break;
                case AddPenStrokeAction act: act.SetViewer(viewer); break;
                case AddTableAction act: act.SetViewer(viewer); break;
                case AddImageAnnotationAction act: act.SetViewer(viewer); break;
            }
        }
        public void RemoveActionFromHistory(int pageNumber, int actionIndex)
        {
            var history = GetHistoryForPage(pageNumber);
            var actions = history.Actions.ToList();
            // An out-of-range index is silently ignored.
            if (actionIndex < 0 || actionIndex >= actions.Count) return;

            var action = actions[actionIndex];
            // An action that is still in effect is reverted before it is dropped. A canceled one
            // is already undone and only needs removing.
            if (!action.IsCanceled) action.Revert();
            actions.RemoveAt(actionIndex);

            // The page's history entry is discarded, so the remaining actions are re-added, in
            // their original order, to a history that no longer holds the removed one.
            _pageHistory.Remove(pageNumber);
            var newHistory = GetHistoryForPage(pageNumber);
            foreach (var act in actions)
            {
                SetActionViewer(act, this);
                // PageNumber is reset to this page only for the eight types listed; other types
                // keep whatever page they had.
                switch (act)
                {
                    case AddTextAction ta: ta.PageNumber = pageNumber; break;
                    case AddHighlightAction ha: ha.PageNumber = pageNumber; break;
                    case AddNoteAction na: na.PageNumber = pageNumber; break;
                    case AddLineAction la: la.PageNumber = pageNumber; break;
                    case AddShapeAction sa: sa.PageNumber = pageNumber; break;
                    case AddImageAction ia: ia.PageNumber = pageNumber; break;
                    case UnderlineAction ua: ua.PageNumber = pageNumber; break;
                    case AddFormulaAction fa: fa.PageNumber = pageNumber; break;
                }
                newHistory.AddAction(act);
            }
            // Annotations are rebuilt from the surviving actions, then histories are saved and
            // listeners told the history changed.
            RebuildPageFromHistory(pageNumber);
            SaveHistoryToJson();
            OnCurrentPageHistoryChanged();
            RenderCurrentPage();
            SetModified(true);
        }

        public void ClearPageAnnotations(int pageNumber)
        {
            // Clears only the in-memory list; nothing is saved here.
            _document.Annotations.RemoveAll(a => a.PageNumber == pageNumber);
        }

        public void SaveAnnotations()
        {
            if (_document != null)
                _document.SaveAnnotationsToJson();
        }

        public void RebuildPageFromActiveActions()
        {
            // Uses the current page's history and index.
            var history = CurrentPageHistory;
            int pageIndex = CurrentPage;
            // Actions of the current page's history are replayed after the clear; most are also checked by PageNumber.
            ClearPageAnnotations(pageIndex);
            foreach (var action in history.Actions)
            {
                if (!action.IsCanceled)
                {
                    switch (action)
                    {
                        case AddTextAction act when act.PageNumber == pageIndex: act.Apply(); break;
                        case AddHighlightAction act when act.PageNumber == pageIndex: act.Apply(); break;
                        case AddShapeAction act when act.PageNumber == pageIndex: act.Apply(); break;
                        case AddLineAction act when act.PageNumber == pageIndex: act.Apply(); break;
                        case UnderlineAction act when act.PageNumber == pageIndex: act.Apply(); break;
                        case AddImageAction act when act.PageNumber == pageIndex: act.Apply(); break;
                        case AddNoteAction act when act.PageNumber == pageIndex: act.Apply(); break;
                        case AddImageAnnotationAction act when act.PageNumber == pageIndex: act.Apply(); break;
                        // Pen strokes and tables are applied with no page check, unlike the types
                        // above.
                        case AddPenStrokeAction act: act.Apply(); break;
                        case AddTableAction act: act.Apply(); break;
                    }
                }
            }
            // The rebuilt annotation list is saved before rendering.
            SaveAnnotations();
            RenderCurrentPage();
        }

        public List<int> GetPagesInOrder()
        {
            if (_pageManager != null)
                return _pageManager.GetPagesInOrder();

            // fallback – если по какой-то причине менеджер не создан
            return _document.Metadata.ActivePages.OrderBy(p => p).ToList();
        }

        /// <summary>
        /// These accessors return the viewer's own objects, so changes made through them act
        /// directly on the viewer's state.
        /// </summary>
        public PdfDocumentModel GetDocument() => _document;

        public Settings GetSettings() => _appSettings;

        public float GetZoom() => _zoom;

        public PictureBox GetPictureBox() => _pictureBox;

        public void RefreshPage()
        {
            RenderCurrentPage();
        }

        public HistoryManager GetCurrentPageHistory() => CurrentPageHistory;

        public void SaveHistory() => SaveHistoryToJson();

        public PdfEditor GetEditor() => _editor;

        private void TextEditor_TextChanged(object sender, EventArgs e)
        {
            // The hint runs only while the editor is visible, no boundary warning is showing and
            // word wrap is on.
            if (_textEditor == null || !_textEditor.Visible) return;
            if (_isWarningShown) return;
            if (!_textEditor.WordWrap) return;

            string text = _textEditor.Text;
            if (string.IsNullOrEmpty(text))
            {
                _textEditorToolTip.SetToolTip(_textEditor, "");
                return;
            }

            // Measures the wrapped text height within the client width minus 4 px, never less than
            // 1 px.
            int availableWidth = Math.Max(1, _textEditor.ClientSize.Width - 4);
            Size preferredSize = _textEditor.GetPreferredSize(new Size(availableWidth, int.MaxValue));
            int maxHeight = _textEditor.ClientSize.Height;

            // When the text would come within 5 px of the editor's height, the boundary warning
            // replaces the per-line hint.
            if (preferredSize.Height > maxHeight - 5)
            {
                ShowTextBoundaryWarning();
                return;
            }

            int lastCharIndex = text.Length - 1;
            // The line holding the last character is taken as the line currently being typed.
            int lastLineIndex = _textEditor.GetLineFromCharIndex(lastCharIndex);
            string lastVisibleLine = GetVisibleLineText(_textEditor, lastLineIndex);
            if (string.IsNullOrEmpty(lastVisibleLine))
            {
                _textEditorToolTip.SetToolTip(_textEditor, "");
                return;
            }

            float availableWidthLine = _textEditor.ClientSize.Width - 6; // небольшой запас, чтобы последняя буква не обрезалась
            float extraCharacterSpacing = _currentTextSettings?.CharacterSpacing ?? 0f;
            bool hasCharSpacing = extraCharacterSpacing > 0;

            // Text is measured with the picture box's Graphics and the editor's font.
            using (Graphics g = _pictureBox.CreateGraphics())
            {
                float lastLineWidth;

                // With extra spacing, characters are measured one by one, adding the spacing after
                // each and taking one spacing off at the end. For "ab" with widths 7 and 8 and
                // spacing 2: 7+2+8+2−2 = 17.
                if (hasCharSpacing)
                {
                    lastLineWidth = 0f;
                    foreach (char c in lastVisibleLine)
                    {
                        SizeF charSize = g.MeasureString(c.ToString(), _textEditor.Font);
                        lastLineWidth += charSize.Width + extraCharacterSpacing;
                    }
                    if (lastVisibleLine.Length > 0)
                        lastLineWidth -= extraCharacterSpacing;
                }
                else
                {
                    lastLineWidth = g.MeasureString(lastVisibleLine, _textEditor.Font).Width;
                }

                if (lastLineWidth >= availableWidthLine)
                {
                    _textEditorToolTip.SetToolTip(_textEditor, "Строка заполнена, будет перенос");
                    return;
                }

                // Расчёт среднего символа для более точного предсказания
                float charWidthEstimate = g.MeasureString("W", _textEditor.Font).Width;
                if (hasCharSpacing) charWidthEstimate += extraCharacterSpacing;

                // The remaining count is the free width divided by the width of "W" plus spacing,
                // truncated. For example, 194 px available, 150 px used and W at 11 px gives 4.
                int remainingChars = (int)((availableWidthLine - lastLineWidth) / charWidthEstimate);

                _textEditorToolTip.SetToolTip(_textEditor, $"Осталось символов в строке: {remainingChars}");

                // Fewer than 3 characters left turns the box pink. Otherwise the user's background
                // is restored only if it is fully opaque, and white is used in all other cases.
                if (remainingChars < 3)
                {
                    _textEditor.BackColor = Color.LightPink;
                }
                else
                {
                    if (_currentTextSettings?.UseBackground == true && _currentTextSettings.BackgroundColor.A == 255)
                        _textEditor.BackColor = _currentTextSettings.BackgroundColor;
                    else
                        _textEditor.BackColor = Color.White;
                }
            }
        }

        private string GetVisibleLineText(RichTextBox rtb, int lineIndex)
        {
            int firstChar = rtb.GetFirstCharIndexFromLine(lineIndex);
            // A line ends at the character before the next line starts; the last line runs to the
            // end of the text.
            int lastChar = lineIndex + 1 < rtb.Lines.Length
                ? rtb.GetFirstCharIndexFromLine(lineIndex + 1) - 1
                : rtb.TextLength - 1;

            // An invalid or empty line returns an empty string.
            if (firstChar < 0 || lastChar < firstChar)
                return "";

            string fullText = rtb.Text.Substring(firstChar, lastChar - firstChar + 1);

            var sb = new StringBuilder();
            int i = 0;
            while (i < fullText.Length)
            {
                // Если текущий символ нулевой ширины – это маркер разрыва,
                // то пропускаем весь блок до следующего ZWSP (включительно)
                if (i + 1 < fullText.Length && fullText[i] == '\u200B')
                {
                    int closeIdx = fullText.IndexOf('\u200B', i + 1);
                    if (closeIdx > i)
                    {
                        i = closeIdx + 1; // пропускаем нулевой блок
                        continue;
                    }
                }
                sb.Append(fullText[i]);
                i++;
            }
            return sb.ToString();
        }
    }
}
