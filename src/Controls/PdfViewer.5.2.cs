/*
 * Part of the PdfViewer control: it draws the zoom-scaled grid overlay, replays stored annotations
 * onto the page through the editor and the document model, adds, deletes and restores pages
 * through the document metadata, and keeps one undo-history JSON file per page. Most mutating
 * calls follow the same order: change the PdfEditor, then _document.Annotations or
 * _document.Metadata, then save to disk, then RenderCurrentPage and raise the change events.
 * _pageHistory holds one HistoryManager per page index. RebuildPageFromHistory and
 * RemoveActionFromHistory rebuild a page's annotations by replaying its history. The text-editor
 * handler shows how much room is left on the current line of the inline text box.
 */
using PelsaTor.Forms;
using PelsaTor.Helpers;
using PelsaTor.Models;
using PelsaTor.Services;
using Newtonsoft.Json;
using PdfiumViewer;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using UglyToad.PdfPig;
using Point = System.Drawing.Point;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        #region Публичные методы (API)
        /// <summary>
        /// Draws dotted minor lines across the whole picture box and a semi-transparent solid line
        /// on every fifth step. Nothing is drawn when no page image is loaded or the grid is turned
        /// off.
        /// </summary>
        private void DrawGrid(Graphics g)
        {
            if (_pictureBox.Image == null) return;
            if (!_gridVisible) return;
            int w = _pictureBox.Width;
            int h = _pictureBox.Height;
            float screenDpi = _appSettings.GetScreenDPI();
            float pdfDpi = 72f;
            float cmToPoints = 28.346457f;
            float spacingPoints;
            // In centimetres, 1 cm is 28.346457 PDF points. The other branch rescales the setting
            // by 72 / screen DPI. For example, 1 cm at zoom 1.5 gives 28.35 × 1.5 ≈ 42.5 px
            // between minor lines and ≈ 212.6 px between major lines.
            if (_gridSpacingIsCm)
                spacingPoints = _gridSpacing * cmToPoints;
            else
                spacingPoints = _gridSpacing * pdfDpi / screenDpi;
            float spacingPixels = spacingPoints * _zoom;
            // Clamping to 5 px keeps a tiny spacing or a low zoom from producing thousands of
            // lines per paint. A step of 0 would also stop the loops from ever advancing.
            if (spacingPixels < 5) spacingPixels = 5;

            using (Pen gridPen = new Pen(_gridColor, 1))
            {
                gridPen.DashStyle = DashStyle.Dot;
                // Both loops start one step in from the edge, so no line is drawn on the left or
                // top border.
                for (float x = spacingPixels; x < w; x += spacingPixels)
                    g.DrawLine(gridPen, x, 0, x, h);
                for (float y = spacingPixels; y < h; y += spacingPixels)
                    g.DrawLine(gridPen, 0, y, w, y);

                // Major lines reuse the grid colour with alpha 150 and a slightly thicker pen, so
                // they stand out over the minor lines drawn under them.
                using (Pen majorPen = new Pen(Color.FromArgb(150, _gridColor.R, _gridColor.G, _gridColor.B), 1.5f))
                {
                    majorPen.DashStyle = DashStyle.Solid;
                    for (float x = spacingPixels * 5; x < w; x += spacingPixels * 5)
                        g.DrawLine(majorPen, x, 0, x, h);
                    for (float y = spacingPixels * 5; y < h; y += spacingPixels * 5)
                        g.DrawLine(majorPen, 0, y, w, y);
                }
            }
        }
        /// <summary>
        /// Replays a text annotation: it draws into the editor, appends the model, saves the
        /// annotation JSON and redraws. No history action is recorded and the modified flag is not
        /// set here.
        /// </summary>
        public void AddTextFromHistory(int pageNumber, PointF position, TextSettings settings, Annotation annotation)
        {
            _editor.DrawText(pageNumber, position, settings);
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
        }
        /// <summary>
        /// Rebuilds TextSettings from a stored annotation. The annotation's top-left Bounds corner
        /// becomes the text position. A null font falls back to Arial and a size of 0 or less falls
        /// back to 12.
        /// </summary>
        public void AddTextFromHistory(Annotation annotation)
        {
            PointF position = new PointF(annotation.Bounds.X, annotation.Bounds.Y);
            TextSettings settings = new TextSettings
            {
                Text = annotation.Text,
                Color = annotation.Color,
                FontName = annotation.FontName ?? "Arial",
                FontSize = annotation.FontSize > 0 ? annotation.FontSize : 12,
                Bold = annotation.FontBold,
                Italic = annotation.FontItalic,
                Underline = annotation.FontUnderline,
                CharacterSpacing = annotation.CharacterSpacing,
                Alignment = annotation.TextAlignment,
            };
            AddTextFromHistory(annotation.PageNumber, position, settings, annotation);
        }
        /// <summary>
        /// Uses the viewer's current _highlightOpacity rather than a stored value, so the replayed
        /// highlight takes whatever opacity SetHighlightOpacity set last.
        /// </summary>
        public void AddHighlightFromHistory(int pageNumber, RectangleF bounds, Color color, Annotation annotation)
        {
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
            Color color, float lineWidth, bool filled, float cornerRadius,
            TriangleOrientation orientation, Annotation annotation)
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
        /// <summary>
        /// Does nothing unless the annotation was actually in the list. Annotations imported from
        /// the PDF that have an Id are also added to DeletedImportedAnnotations, and the metadata
        /// is saved, so the deletion is kept on disk.
        /// </summary>
        public void RemoveAnnotation(Annotation annotation)
        {
            if (_document.Annotations.Remove(annotation))
            {
                if (annotation.IsImportedFromPdf && !string.IsNullOrEmpty(annotation.Id))
                {
                    _document.Metadata.DeletedImportedAnnotations.Add(annotation.Id);
                    _document.Metadata.Save(_document.FilePath);
                }
                _document.SaveAnnotationsToJson();
                RenderCurrentPage();
                SetModified(true);
            }
        }
        /// <summary>
        /// The visible index is taken before the page is marked deleted, because marking it changes
        /// the visible numbering. The page's annotations are captured first so that the
        /// DeletePageAction can put them back on undo.
        /// </summary>
        public void DeletePage(int pageIndex)
        {
            if (_editor == null) return;
            int historyPageIndex = _document.GetVisiblePageIndex(pageIndex);
            var removedAnnotations = _document.Annotations.Where(a => a.PageNumber == pageIndex).ToList();
            _document.MarkPageAsDeleted(pageIndex);
            _document.Metadata.Save(_document.FilePath);
            _pageManager?.NotifyPagesUpdated();
            // Removes the page's annotations from memory only after the metadata is saved and the
            // page manager is notified. The copy in removedAnnotations is the only one the history
            // action keeps.
            _document.Annotations.RemoveAll(a => a.PageNumber == pageIndex);

            CurrentPageHistory.AddAction(new DeletePageAction(this, pageIndex, historyPageIndex, removedAnnotations));
            SaveHistoryToJson();
            // Clamps the current page to the last visible page. If no visible pages remain,
            // _currentPage becomes -1.
            if (_currentPage >= _document.VisiblePagesCount)
                _currentPage = _document.VisiblePagesCount - 1;
            RenderCurrentPage();
            ThumbnailsChanged?.Invoke(this, EventArgs.Empty);
            PageChanged?.Invoke(this, _currentPage);
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Restores a page that is still marked deleted and reloads its annotations from the
        /// per-page file, if that file exists. Each loaded annotation is re-stamped with the real
        /// page index. For a page that is not deleted, the call does nothing.
        /// </summary>
        public void RestorePageFromHistory(int pageRealIndex)
        {
            if (_document == null) return;
            if (_document.IsPageDeleted(pageRealIndex))
            {
                _document.RestorePage(pageRealIndex);
                string annoPath = DocumentMetadata.GetPageAnnotationsPath(_document.FilePath, pageRealIndex);
                if (File.Exists(annoPath))
                {
                    string json = File.ReadAllText(annoPath);
                    var savedAnnotations = System.Text.Json.JsonSerializer.Deserialize<List<Annotation>>(json);
                    foreach (var ann in savedAnnotations)
                    {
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
        /// <summary>
        /// Adds a blank page after afterPageIndex. The new page takes the next physical index
        /// (TotalPages before the call) and is placed in PageOrder right after afterPageIndex. Any
        /// exception is shown in a message box instead of being thrown.
        /// </summary>
        public void AddNewPage(int afterPageIndex, PageOrientation orientation = PageOrientation.Portrait)
        {
            try
            {
                if (_document == null) return;
                float a4Width, a4Height;
                // The defaults of 595 × 842 points are A4. Landscape swaps them.
                if (orientation == PageOrientation.Portrait)
                {
                    a4Width = 595;
                    a4Height = 842;
                }
                else
                {
                    a4Width = 842;
                    a4Height = 595;
                }
                var size = _document.Metadata.GetPageSize(afterPageIndex);
                // When the reference page has a known size, that size is used instead of A4, with
                // its sides ordered to match the requested orientation. For example, a 612 × 792
                // page becomes 792 × 612 for landscape.
                if (size != null)
                {
                    if (orientation == PageOrientation.Portrait)
                    {
                        a4Width = Math.Min(size.Width, size.Height);
                        a4Height = Math.Max(size.Width, size.Height);
                    }
                    else
                    {
                        a4Width = Math.Max(size.Width, size.Height);
                        a4Height = Math.Min(size.Width, size.Height);
                    }
                }
                _editor.AddNewPage(a4Width, a4Height);
                // The new page always gets the last physical index. With 10 pages, TotalPages
                // becomes 11 and newPageIndex is 10.
                _document.TotalPages++;
                int newPageIndex = _document.TotalPages - 1;
                _document.Metadata.SetPageSize(newPageIndex, a4Width, a4Height);
                // A fresh HashSet is built and assigned back, so the metadata setter runs, rather
                // than the existing set being changed in place.
                var activePages = new HashSet<int>(_document.Metadata.ActivePages);
                activePages.Add(newPageIndex);
                _document.Metadata.ActivePages = activePages;
                var newOrder = _document.Metadata.PageOrder.ToList();
                // If afterPageIndex is not in PageOrder, the new page goes at the end. Otherwise
                // it goes one slot after it. For example, order [0,2,1] with afterPageIndex 2
                // becomes [0,2,10,1].
                int insertPos = newOrder.IndexOf(afterPageIndex);
                if (insertPos == -1)
                    insertPos = newOrder.Count;
                else
                    insertPos++;
                newOrder.Insert(insertPos, newPageIndex);
                _document.Metadata.PageOrder = newOrder;
                _document.Metadata.TotalPages = _document.TotalPages;
                string annotationsPath = DocumentMetadata.GetPageAnnotationsPath(_document.FilePath, newPageIndex);
                // Creates an empty annotation file for the new page, so a later restore or load
                // finds a valid empty JSON array.
                File.WriteAllText(annotationsPath, "[]");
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
                CustomMessageBox.Show("Ошибка: " + ex.Message, "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// Hides a page during history replay by adding it straight to DeletedPages. Unlike
        /// DeletePage, it does not save the metadata, remove annotations, record an action or set
        /// the modified flag.
        /// </summary>
        public void DeletePageFromHistory(int pageIndex)
        {
            if (_editor == null) return;
            _document.Metadata.DeletedPages.Add(pageIndex);
            _pageManager?.NotifyPagesUpdated();
            if (_currentPage >= _document.VisiblePagesCount)
                _currentPage = _document.VisiblePagesCount - 1;
            RenderCurrentPage();
            ThumbnailsChanged?.Invoke(this, EventArgs.Empty);
            PageChanged?.Invoke(this, _currentPage);
        }
        /// <summary>
        /// Marks the page deleted and saves the metadata, but leaves its annotations and the
        /// history untouched. It also clamps the current page the same way DeletePage does.
        /// </summary>
        public void MarkPageAsDeleted(int pageIndex)
        {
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
        /// <summary>
        /// Returns early when the page is already active, so repeating the call does not add the
        /// annotations twice. Annotations from the caller are re-stamped with the real page index
        /// before they are added and saved.
        /// </summary>
        public void RestorePage(int pageRealIndex, List<Annotation> annotations)
        {
            if (_document == null) return;
            if (_document.IsPageActive(pageRealIndex)) return;
            _document.RestorePage(pageRealIndex);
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
        /// Only stores the value. It is read when highlights are replayed through
        /// AddHighlightFromHistory. Nothing is redrawn here.
        /// </summary>
        public void SetHighlightOpacity(int opacity)
        {
            _highlightOpacity = opacity;
        }
        /// <summary>
        /// Stores the border settings and which sides get a border. No redraw or validation happens
        /// here.
        /// </summary>
        public void SetHighlightBorder(bool useBorder, Color borderColor, float borderWidth,
            bool left, bool right, bool top, bool bottom)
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
            // ResetAllModes runs before the flag is set, so the reset cannot clear the highlight
            // flag.
            ResetAllModes();
            _highlightMode = true;
            this.Cursor = Cursors.Cross;
        }

        /// <summary>
        /// Saves every page's history and marks the document modified after each call, whether or
        /// not the history had anything to undo.
        /// </summary>
        public void UndoCurrentPage()
        {
            CurrentPageHistory.Undo();
            SaveHistoryToJson();
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
        }
        public void RedoCurrentPage()
        {
            CurrentPageHistory.Redo();
            SaveHistoryToJson();
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
        }
        private void OnCurrentPageHistoryChanged()
        {
            CurrentPageHistoryChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Builds the history file name next to the PDF from the file name without its extension.
        /// For example, a folder path ending in report.pdf with page 3 gives
        /// report_page_3_history.json in the same folder.
        /// </summary>
        private string GetHistoryPath(string pdfPath, int pageIndex)
        {
            string historyFileName = $"{Path.GetFileNameWithoutExtension(pdfPath)}_page_{pageIndex}_history.json";
            return Path.Combine(Path.GetDirectoryName(pdfPath), historyFileName);
        }
        /// <summary>
        /// Writes one file for each page that has an entry in _pageHistory, with ActionConverter
        /// handling the different IAction types. Files for pages with no entry are left as they are
        /// on disk.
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
                string historyPath = GetHistoryPath(_document.FilePath, kvp.Key);
                string json = System.Text.Json.JsonSerializer.Serialize(kvp.Value.Actions.ToList(), options);
                File.WriteAllText(historyPath, json);
            }
        }
        /// <summary>
        /// Walks every physical page index, including deleted ones, and loads any history file
        /// found. The loaded actions are appended to the page's existing HistoryManager, not
        /// swapped in.
        /// </summary>
        public void LoadHistoryFromJson()
        {
            if (_document == null || string.IsNullOrEmpty(_document.FilePath)) return;
            var options = new System.Text.Json.JsonSerializerOptions { Converters = { new ActionConverter() } };
            for (int physicalPage = 0; physicalPage < _document.TotalPages; physicalPage++)
            {
                string historyPath = GetHistoryPath(_document.FilePath, physicalPage);
                if (File.Exists(historyPath))
                {
                    string json = File.ReadAllText(historyPath);
                    var actions = System.Text.Json.JsonSerializer.Deserialize<List<IAction>>(json, options);
                    var history = GetHistoryForPage(physicalPage);
                    foreach (var action in actions)
                    {
                        // The viewer is attached before the action is added, because deserialized
                        // actions do not carry it and Apply or Revert may need it.
                        SetActionViewer(action, this);
                        history.AddAction(action);
                    }
                    // Rebuilds each loaded page from its history. That renders once per loaded
                    // page, and the render after the loop covers the case where no files existed.
                    RebuildPageFromHistory(physicalPage);
                }
            }
            RenderCurrentPage();
        }
        /// <summary>
        /// Clears the page's annotations, then re-applies each action that is not canceled, in
        /// recorded order. Page, formula and chemical-formula actions are not re-applied here, so
        /// anything they add is not restored by this rebuild.
        /// </summary>
        private void RebuildPageFromHistory(int pageNumber)
        {
            var history = GetHistoryForPage(pageNumber);
            _document.Annotations.RemoveAll(a => a.PageNumber == pageNumber);
            foreach (var action in history.Actions)
            {
                if (action.IsCanceled) continue;
                if (action is AddTextAction textAction)
                {
                    textAction.Apply();
                }
                else if (action is AddHighlightAction highlightAction)
                {
                    highlightAction.Apply();
                }
                else if (action is AddShapeAction shapeAction)
                {
                    shapeAction.Apply();
                }
                else if (action is AddLineAction lineAction)
                {
                    lineAction.Apply();
                }
                else if (action is UnderlineAction underlineAction)
                {
                    underlineAction.Apply();
                }
                else if (action is AddImageAction imageAction)
                {
                    imageAction.Apply();
                }
                else if (action is AddNoteAction noteAction)
                {
                    noteAction.Apply();
                }
                else if (action is AddPenStrokeAction penAction)
                {
                    penAction.Apply();
                }
                else if (action is AddTableAction tableAction)
                {
                    tableAction.Apply();
                }
            }
            RenderCurrentPage();
        }
        /// <summary>
        /// Attaches the viewer to any of the 13 listed action types. An action of any other type is
        /// left without a viewer.
        /// </summary>
        private void SetActionViewer(IAction action, PdfViewer viewer)
        {
            if (action is AddTextAction textAction)
                textAction.SetViewer(viewer);
            else if (action is AddHighlightAction highlightAction)
                highlightAction.SetViewer(viewer);
            else if (action is AddNoteAction noteAction)
                noteAction.SetViewer(viewer);
            else if (action is AddLineAction lineAction)
                lineAction.SetViewer(viewer);
            else if (action is AddShapeAction shapeAction)
                shapeAction.SetViewer(viewer);
            else if (action is AddImageAction imageAction)
                imageAction.SetViewer(viewer);
            else if (action is UnderlineAction underlineAction)
                underlineAction.SetViewer(viewer);
            else if (action is AddPageAction addPageAction)
                addPageAction.SetViewer(viewer);
            else if (action is DeletePageAction deletePageAction)
                deletePageAction.SetViewer(viewer);
            else if (action is AddFormulaAction formulaAction)
                formulaAction.SetViewer(viewer);
            else if (action is AddChemFormulaAction chemAction)
                chemAction.SetViewer(viewer);
            else if (action is AddPenStrokeAction penAction)
                penAction.SetViewer(viewer);
            else if (action is AddTableAction tableAction)
                tableAction.SetViewer(viewer);
        }
        /// <summary>
        /// Out-of-range indexes are ignored. An action that is not canceled is reverted before it
        /// is dropped. The page then gets a new HistoryManager refilled with the remaining actions,
        /// in order.
        /// </summary>
        public void RemoveActionFromHistory(int pageNumber, int actionIndex)
        {
            var history = GetHistoryForPage(pageNumber);
            var actions = history.Actions.ToList();
            if (actionIndex < 0 || actionIndex >= actions.Count) return;
            var actionToRemove = actions[actionIndex];
            if (!actionToRemove.IsCanceled)
                actionToRemove.Revert();
            actions.RemoveAt(actionIndex);
            _pageHistory[pageNumber] = new HistoryManager();
            var newHistory = GetHistoryForPage(pageNumber);
            foreach (var action in actions)
            {
                SetActionViewer(action, this);
                // Re-stamps the page number for the listed types. Pen, table, page and
                // chemical-formula actions keep the number they already had.
                if (action is AddTextAction textAct)
                    textAct.PageNumber = pageNumber;
                else if (action is AddHighlightAction hlAct)
                    hlAct.PageNumber = pageNumber;
                else if (action is AddNoteAction noteAct)
                    noteAct.PageNumber = pageNumber;
                else if (action is AddLineAction lineAct)
                    lineAct.PageNumber = pageNumber;
                else if (action is AddShapeAction shapeAct)
                    shapeAct.PageNumber = pageNumber;
                else if (action is AddImageAction imgAct)
                    imgAct.PageNumber = pageNumber;
                else if (action is UnderlineAction underAct)
                    underAct.PageNumber = pageNumber;
                else if (action is AddFormulaAction formAct)
                    formAct.PageNumber = pageNumber;
                newHistory.AddAction(action);
            }
            // Rebuilding replays the new history, then all histories are saved and listeners are
            // told that the current page history changed.
            RebuildPageFromHistory(pageNumber);
            SaveHistoryToJson();
            OnCurrentPageHistoryChanged();
            RenderCurrentPage();
        }
        public void ClearPageAnnotations(int pageNumber)
        {
            _document.Annotations.RemoveAll(a => a.PageNumber == pageNumber);
        }
        public void SaveAnnotations()
        {
            if (_document != null)
                _document.SaveAnnotationsToJson();
        }
        /// <summary>
        /// Works only on the current page. Most action types are re-applied only when their
        /// PageNumber matches the current page, but pen-stroke and table actions are applied
        /// without that check.
        /// </summary>
        public void RebuildPageFromActiveActions()
        {
            var history = CurrentPageHistory;
            int pageNumber = CurrentPage;
            ClearPageAnnotations(pageNumber);
            foreach (var action in history.Actions)
            {
                if (action.IsCanceled) continue;
                if (action is AddTextAction textAct && textAct.PageNumber == pageNumber)
                    textAct.Apply();
                else if (action is AddHighlightAction hlAct && hlAct.PageNumber == pageNumber)
                    hlAct.Apply();
                else if (action is AddShapeAction shapeAct && shapeAct.PageNumber == pageNumber)
                    shapeAct.Apply();
                else if (action is AddLineAction lineAct && lineAct.PageNumber == pageNumber)
                    lineAct.Apply();
                else if (action is UnderlineAction underAct && underAct.PageNumber == pageNumber)
                    underAct.Apply();
                else if (action is AddImageAction imgAct && imgAct.PageNumber == pageNumber)
                    imgAct.Apply();
                else if (action is AddNoteAction noteAct && noteAct.PageNumber == pageNumber)
                    noteAct.Apply();
                else if (action is AddPenStrokeAction penAct)
                    penAct.Apply();
                else if (action is AddTableAction tableAct)
                    tableAct.Apply();
            }
            SaveAnnotations();
            RenderCurrentPage();
        }
        /// <summary>
        /// Without a page manager, it falls back to the active pages in ascending index order,
        /// ignoring any custom PageOrder.
        /// </summary>
        public List<int> GetPagesInOrder()
        {
            if (_pageManager != null)
                return _pageManager.GetPagesInOrder();
            return _document.Metadata.ActivePages.OrderBy(p => p).ToList();
        }
        public PdfDocumentModel GetDocument() => _document;
        public Settings GetSettings() => _appSettings;
        public float GetZoom() => _zoom;
        public PictureBox GetPictureBox() => _pictureBox;
        public void RefreshPage()
        {
            RenderCurrentPage();
        }
        public HistoryManager GetCurrentPageHistory()
        {
            return CurrentPageHistory;
        }
        public void SaveHistory()
        {
            SaveHistoryToJson();
        }
        public PdfEditor GetEditor() => _editor;

        /// <summary>
        /// Gives live feedback while typing in a word-wrapped editor. If the wrapped text is taller
        /// than the box, a warning is shown. Otherwise the tooltip gives an estimate of the
        /// characters left on the last line, and the background turns pink when fewer than 3
        /// remain.
        /// </summary>
        private void TextEditor_TextChanged(object sender, EventArgs e)
        {
            if (_textEditor == null || !_textEditor.Visible) return;
            if (_isWarningShown) return;
            if (!_textEditor.WordWrap) return;
            string text = _textEditor.Text;
            if (string.IsNullOrEmpty(text))
            {
                _textEditorToolTip.SetToolTip(_textEditor, "");
                return;
            }
            // The 4 px and 5 px margins leave room for the control's inner padding. With a 200 px
            // wide, 100 px high box, the text overflows once its preferred height passes 95 px.
            int clientWidth = Math.Max(1, _textEditor.ClientSize.Width - 4);
            Size preferred = _textEditor.GetPreferredSize(new Size(clientWidth, int.MaxValue));
            int clientHeight = _textEditor.ClientSize.Height;
            if (preferred.Height > clientHeight - 5)
            {
                ShowTextBoundaryWarning();
                return;
            }
            int lastCharIndex = text.Length - 1;
            int lastLine = _textEditor.GetLineFromCharIndex(lastCharIndex);
            // Measures only the last visual line, with marker-wrapped segments stripped out by
            // GetVisibleLineText, because that is where new characters go.
            string lineText = GetVisibleLineText(_textEditor, lastLine);
            if (string.IsNullOrEmpty(lineText))
            {
                _textEditorToolTip.SetToolTip(_textEditor, "");
                return;
            }
            float usableWidth = _textEditor.ClientSize.Width - 6;
            float charSpacing = _currentTextSettings?.CharacterSpacing ?? 0;
            bool hasSpacing = charSpacing > 0;
            using (Graphics g = _pictureBox.CreateGraphics())
            {
                float lineWidth;
                if (hasSpacing)
                {
                    // With character spacing, each glyph is measured on its own and the spacing is
                    // added after each one, then one gap is taken back. For example, three 7 px
                    // glyphs with spacing 2 give 7+2+7+2+7 = 25 px.
                    lineWidth = 0;
                    foreach (char ch in lineText)
                    {
                        SizeF charSize = g.MeasureString(ch.ToString(), _textEditor.Font);
                        lineWidth += charSize.Width + charSpacing;
                    }
                    if (lineText.Length > 0) lineWidth -= charSpacing;
                }
                else
                {
                    lineWidth = g.MeasureString(lineText, _textEditor.Font).Width;
                }
                if (lineWidth >= usableWidth)
                {
                    _textEditorToolTip.SetToolTip(_textEditor, "Строка заполнена, будет перенос");
                    return;
                }
                // The estimate uses the width of "W", a wide glyph, plus the spacing, and
                // truncates. For example, 194 px usable, a 150 px line and a 12 px "W" give (44 /
                // 12) = 3 characters left, so the background is not pink.
                float charWidth = g.MeasureString("W", _textEditor.Font).Width + (hasSpacing ? charSpacing : 0);
                int remainingChars = (int)((usableWidth - lineWidth) / charWidth);
                _textEditorToolTip.SetToolTip(_textEditor, $"Осталось символов в строке: {remainingChars}");
                if (remainingChars < 3)
                {
                    _textEditor.BackColor = Color.LightPink;
                }
                else
                {
                    // When more room is left, the normal background is restored. It is the text
                    // background colour only if a background is enabled and fully opaque,
                    // otherwise white.
                    if (_currentTextSettings != null && _currentTextSettings.UseBackground && _currentTextSettings.BackgroundColor.A == 255)
                    {
                        _textEditor.BackColor = _currentTextSettings.BackgroundColor;
                    }
                    else
                    {
                        _textEditor.BackColor = Color.White;
                    }
                }
            }
        }
        /// <summary>
        /// Returns the text of one editor line, from that line's first character to the character
        /// before the next line starts, or to the end of the text on the last line. An out-of-range
        /// or empty line gives "".
        /// </summary>
        private string GetVisibleLineText(RichTextBox rtb, int lineIndex)
        {
            int lineStart = rtb.GetFirstCharIndexFromLine(lineIndex);
            int lineEnd = (lineIndex + 1 < rtb.Lines.Length)
                ? rtb.GetFirstCharIndexFromLine(lineIndex + 1) - 1
                : rtb.TextLength - 1;
            if (lineStart < 0 || lineEnd < lineStart) return "";
            string fullLine = rtb.Text.Substring(lineStart, lineEnd - lineStart + 1);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < fullLine.Length;)
            {
                if (i + 1 < fullLine.Length && fullLine[i] == '\u200B')
                {
                    int nextMarker = fullLine.IndexOf('\u200B', i + 1);
                    if (nextMarker > i)
                    {
                        i = nextMarker + 1;
                        continue;
                    }
                }
                sb.Append(fullLine[i]);
                i++;
            }
            return sb.ToString();
        }
        #endregion
    }
}
