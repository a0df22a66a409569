/*
 * Prints the open document, handles hit-testing and drag-resizing of the selected item's
 * rectangle, builds the list of selectable items, runs the magnifier zoom, and inserts, updates
 * and draws table annotations. Geometry is kept in PDF points, and _zoom converts it to and from
 * the zoomed content coordinates used by mouse points and drawing. Resizing depends on state set
 * before ResizeAnnotation is called: _selectedItem, _currentResizeHandle,
 * _originalAnnotationBounds and _dragAnnotationStartPoint. Table insertion and update both write
 * the annotations to JSON, re-render the page, raise ModifiedStateChanged and rebuild the
 * selectable list. The magnifier saves zoom and scroll in StartMagnifierMode, ZoomToSelection
 * zooms to a dragged rectangle, and ResetMagnifierZoom restores the saved view.
 */
using System.Globalization;
using System.Windows.Forms;
using PelsaTor.Models;
using PelsaTor.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;


namespace PelsaTor.Controls
{
    public partial class PdfViewer
    {
        /// <summary>
        /// Prints by exporting the current document to a temporary PDF with ExportToPdf, loading
        /// that file with PdfiumViewer and sending it to the system default printer, so what gets
        /// printed is whatever ExportToPdf writes rather than the file on disk.
        /// </summary>
        public void Print()
        {
            if (_document == null || TotalPages == 0)
            {
                // A missing document or a document with zero pages stops here, before any
                // temporary file is created.
                PelsaTor.Forms.CustomMessageBox.Show("Нет открытого документа для печати.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Для документов в «Оригинальном размере» печать запрещена.
            if (_document?.Metadata != null && !_document.Metadata.IsPrintable)
            {
                // Metadata marks images placed at original size as not printable, and the message
                // tells the user to crop an A4 area first; a null Metadata does not block
                // printing.
                PelsaTor.Forms.CustomMessageBox.Show(
                    "Документ создан из изображения в режиме «Оригинальный размер».\n\n" +
                    "Печать возможна только для формата A4. Воспользуйтесь панелью «Формат» " +
                    "(Ctrl+ЛКМ по странице), чтобы вырезать область A4 — после этого печать " +
                    "станет доступна.",
                    "Печать недоступна",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Temporary prints go under the user's local application data folder, and
            // CreateDirectory does nothing if the folder already exists.
            var tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "PelsaTor", "TempPrint");
            Directory.CreateDirectory(tempDir);
            // A GUID file name keeps two print jobs from writing to the same temporary file.
            var tempFilePath = Path.Combine(tempDir, Guid.NewGuid().ToString() + ".pdf");
            try
            {
                ExportToPdf(tempFilePath);

                using (var pdfDocument = PdfiumViewer.PdfDocument.Load(tempFilePath))
                {
                    using (var printDocument = pdfDocument.CreatePrintDocument())
                    {
                        // A freshly constructed PrinterSettings reports the system default
                        // printer, so this sends the job to the default printer without showing a
                        // printer dialog.
                        printDocument.PrinterSettings.PrinterName = new System.Drawing.Printing.PrinterSettings().PrinterName;
                        // Replaces the document's print controller with a plain
                        // StandardPrintController before printing starts.
                        printDocument.PrintController = new System.Drawing.Printing.StandardPrintController();
                        printDocument.Print();
                    }
                }

                // On success the temporary file is removed only after the PdfiumViewer document
                // and the print document have been disposed, because their using blocks close
                // before this line.
                File.Delete(tempFilePath);
            }
            catch (Exception ex)
            {
                // Any failure during export, load or print shows the exception message to the user
                // instead of propagating.
                PelsaTor.Forms.CustomMessageBox.Show("Ошибка при печати: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Errors while deleting the temporary file are swallowed so the error dialog
                // already shown is the only report.
                try { File.Delete(tempFilePath); } catch { }
            }
        }

        /// <summary>
        /// Only stores the flag; other code reads _textExportForPrint when deciding how text is
        /// exported.
        /// </summary>
        public void SetTextExportMode(bool forPrint)
        {
            _textExportForPrint = forPrint;
        }

        /// <summary>
        /// Works out which resize grip lies under a point by scaling the PDF-space bounds by _zoom
        /// and comparing the point to eight grips, each an 8-pixel square around a corner or an
        /// edge midpoint. Corners are tested before midpoints, so on a very small box a point near
        /// both gets the corner. Example at zoom 2 with bounds (10, 20, 100, 50): screen box (20,
        /// 40, 200, 100), and the point (218, 143) is 2 and 3 pixels from (220, 140), so
        /// BottomRight is returned. No scroll offset is applied, so the point must already be in
        /// zoomed content coordinates.
        /// </summary>
        private PdfViewer.AnnotationResizeHandle GetAnnotationResizeHandle(RectangleF pdfBounds, Point screenPoint)
        {
            int screenX = (int)(pdfBounds.X * _zoom);
            int screenY = (int)(pdfBounds.Y * _zoom);
            int screenW = (int)(pdfBounds.Width * _zoom);
            int screenH = (int)(pdfBounds.Height * _zoom);
            int margin = 8;
            if (Math.Abs(screenPoint.X - screenX) <= margin && Math.Abs(screenPoint.Y - screenY) <= margin)
                return PdfViewer.AnnotationResizeHandle.TopLeft;
            if (Math.Abs(screenPoint.X - (screenX + screenW)) <= margin && Math.Abs(screenPoint.Y - screenY) <= margin)
                return PdfViewer.AnnotationResizeHandle.TopRight;
            if (Math.Abs(screenPoint.X - screenX) <= margin && Math.Abs(screenPoint.Y - (screenY + screenH)) <= margin)
                return PdfViewer.AnnotationResizeHandle.BottomLeft;
            if (Math.Abs(screenPoint.X - (screenX + screenW)) <= margin && Math.Abs(screenPoint.Y - (screenY + screenH)) <= margin)
                return PdfViewer.AnnotationResizeHandle.BottomRight;

            // Edge grips sit only at the midpoint of each edge, using integer halves of the screen
            // size; any other point on an edge returns None.
            if (Math.Abs(screenPoint.X - (screenX + screenW / 2)) <= margin && Math.Abs(screenPoint.Y - screenY) <= margin)
                return PdfViewer.AnnotationResizeHandle.Top;
            if (Math.Abs(screenPoint.X - (screenX + screenW / 2)) <= margin && Math.Abs(screenPoint.Y - (screenY + screenH)) <= margin)
                return PdfViewer.AnnotationResizeHandle.Bottom;
            if (Math.Abs(screenPoint.X - screenX) <= margin && Math.Abs(screenPoint.Y - (screenY + screenH / 2)) <= margin)
                return PdfViewer.AnnotationResizeHandle.Left;
            if (Math.Abs(screenPoint.X - (screenX + screenW)) <= margin && Math.Abs(screenPoint.Y - (screenY + screenH / 2)) <= margin)
                return PdfViewer.AnnotationResizeHandle.Right;

            return PdfViewer.AnnotationResizeHandle.None;
        }

        /// <summary>
        /// Applies the mouse movement since the drag started to the bounds saved at the start of
        /// the drag, never to the current bounds, so repeated mouse-move calls do not add up. Grips
        /// on the left or top move the origin and shrink the size by the same amount, keeping the
        /// opposite edge fixed; right and bottom grips change only the size. A None handle leaves
        /// the size as it was, apart from the minimum below.
        /// </summary>
        private void ResizeAnnotation(Point currentScreen)
        {
            float newX = _originalAnnotationBounds.X;
            float newY = _originalAnnotationBounds.Y;
            float newW = _originalAnnotationBounds.Width;
            float newH = _originalAnnotationBounds.Height;
            // Screen pixel deltas are divided by _zoom to get PDF points; at zoom 2 a 30-pixel
            // drag moves an edge by 15 points.
            float pdfDeltaX = (currentScreen.X - _dragAnnotationStartPoint.X) / _zoom;
            float pdfDeltaY = (currentScreen.Y - _dragAnnotationStartPoint.Y) / _zoom;
            switch (_currentResizeHandle)
            {
                case PdfViewer.AnnotationResizeHandle.TopLeft:
                    newX += pdfDeltaX;
                    newY += pdfDeltaY;
                    newW -= pdfDeltaX;
                    newH -= pdfDeltaY;
                    break;
                case PdfViewer.AnnotationResizeHandle.Top:
                    newY += pdfDeltaY;
                    newH -= pdfDeltaY;
                    break;
                case PdfViewer.AnnotationResizeHandle.TopRight:
                    newY += pdfDeltaY;
                    newW += pdfDeltaX;
                    newH -= pdfDeltaY;
                    break;
                case PdfViewer.AnnotationResizeHandle.Left:
                    newX += pdfDeltaX;
                    newW -= pdfDeltaX;
                    break;
                case PdfViewer.AnnotationResizeHandle.Right:
                    newW += pdfDeltaX;
                    break;
                case PdfViewer.AnnotationResizeHandle.BottomLeft:
                    newX += pdfDeltaX;
                    newW -= pdfDeltaX;
                    newH += pdfDeltaY;
                    break;
                case PdfViewer.AnnotationResizeHandle.Bottom:
                    newH += pdfDeltaY;
                    break;
                case PdfViewer.AnnotationResizeHandle.BottomRight:
                    newW += pdfDeltaX;
                    newH += pdfDeltaY;
                    break;
            }
            // Width and height are never allowed below 10 points. If the left edge had moved, X is
            // pinned so the right edge stays where it started. Example: original X 50 and width 40
            // (right edge 90), TopLeft dragged by +45 gives X 95 and width -5, which becomes width
            // 10 at X 80.
            if (newW < 10f)
            {
                newW = 10f;
                if (newX != _originalAnnotationBounds.X) newX = _originalAnnotationBounds.Right - 10f;
            }
            // The same clamp applies vertically, pinning the original bottom edge when the top
            // edge was being dragged.
            if (newH < 10f)
            {
                newH = 10f;
                if (newY != _originalAnnotationBounds.Y) newY = _originalAnnotationBounds.Bottom - 10f;
            }
            // The result goes to _selectedItem, the ISelectable, and not to _selectedAnnotation,
            // so whatever that item's Bounds setter does decides what is stored.
            _selectedItem.Bounds = new RectangleF(newX, newY, newW, newH);
        }

        /// <summary>
        /// Diagonal corners share a double-headed diagonal cursor, edge midpoints get vertical or
        /// horizontal cursors, and None or any other value gives the default arrow.
        /// </summary>
        private Cursor GetAnnotationResizeCursor(PdfViewer.AnnotationResizeHandle handle)
        {
            switch (handle)
            {
                case PdfViewer.AnnotationResizeHandle.TopLeft:
                case PdfViewer.AnnotationResizeHandle.BottomRight:
                    return Cursors.SizeNWSE;
                case PdfViewer.AnnotationResizeHandle.TopRight:
                case PdfViewer.AnnotationResizeHandle.BottomLeft:
                    return Cursors.SizeNESW;
                case PdfViewer.AnnotationResizeHandle.Top:
                case PdfViewer.AnnotationResizeHandle.Bottom:
                    return Cursors.SizeNS;
                case PdfViewer.AnnotationResizeHandle.Left:
                case PdfViewer.AnnotationResizeHandle.Right:
                    return Cursors.SizeWE;
                default:
                    return Cursors.Default;
            }
        }

        public void SelectAnnotation(string id)
        {
            // An unknown id leaves _selectedAnnotation null, which clears the selection; the
            // repaint shows the change either way.
            this._selectedAnnotation = this._document.Annotations.FirstOrDefault((Annotation a) => a.Id == id);
            this._pictureBox.Invalidate();
        }

        /// <summary>
        /// Rebuilds the hit-testable list from scratch: plain annotations first, then formulas,
        /// then chemical formulas. Formula and chemical-formula annotations and background
        /// annotations are left out of the first loop, so formulas enter the list only through
        /// their storages.
        /// </summary>
        public void RebuildSelectableList()
        {
            PdfDocumentModel document = this._document;
            if (document == null)
            {
                // With no document the list is emptied and the formula storages are not read.
                this._selectableItems.Clear();
                return;
            }
            this._selectableItems.Clear();
            foreach (Annotation annotation in this._document.Annotations)
            {
                if (annotation.Type != AnnotationType.Formula && annotation.Type != AnnotationType.ChemFormula && !annotation.IsBackground)
                {
                    // Each annotation is wrapped in an AnnotationSelectable that gets a reference
                    // to this viewer.
                    this._selectableItems.Add(new AnnotationSelectable(annotation, this));
                }
            }
            if (this._formulaStorage != null)
            {
                // Formulas come from _formulaStorage when it is set; with no storage none are
                // listed.
                foreach (FormulaData item in this._formulaStorage.GetAllFormulas())
                {
                    this._selectableItems.Add(new FormulaSelectable(_formulaStorage, item));
                }
            }

            if (this._chemFormulaStorage != null)
            {
                foreach (ChemFormulaData item in this._chemFormulaStorage.GetAllFormulas())
                {
                    this._selectableItems.Add(new ChemFormulaSelectable(_chemFormulaStorage, item));
                }
            }
        }

        public void SelectItem(string id)
        {
            // Finds the first item with a matching Id in the order RebuildSelectableList added
            // them, so the list must be current; an unknown id clears the selection.
            this._selectedItem = (this._selectableItems.FirstOrDefault((ISelectable i) => i.Id == id));
            this._pictureBox.Invalidate();
        }

        public void StartMagnifierMode()
        {
            // Zoom and scroll position are saved before ResetAllModes runs, so the saved values
            // are the ones the user had before entering the magnifier.
            this._savedZoomBeforeMagnifier = this._zoom;
            this._savedScrollPosition = this._panel.AutoScrollPosition;
            this.ResetAllModes();
            this._isMagnifierActive = true;
            this.Cursor = Cursors.Cross;
        }

        /// <summary>
        /// Restores the zoom and scroll saved by StartMagnifierMode and leaves the magnifier. It
        /// does nothing while the saved zoom is zero or negative. After a restore the saved zoom
        /// becomes 1, so a second call without a new StartMagnifierMode sets zoom 1 and scroll
        /// origin.
        /// </summary>
        public void ResetMagnifierZoom()
        {
            if (this._savedZoomBeforeMagnifier <= 0f)
            {
                return;
            }
            this.ResetAllModes();
            this.SetZoom(this._savedZoomBeforeMagnifier);
            // AutoScrollPosition reads back as negative offsets but is set with positive ones,
            // hence the sign flip.
            this._panel.AutoScrollPosition = new Point(-this._savedScrollPosition.X, -this._savedScrollPosition.Y);
            this._savedZoomBeforeMagnifier = 1f;
            this._savedScrollPosition = Point.Empty;
            this._isMagnifierActive = false;
            this._isSelecting = false;
            this._currentSelection = Rectangle.Empty;
            this.Cursor = Cursors.Default;
            // Listeners are told only after zoom, scroll, flags and cursor have all been restored.
            MagnifierZoomReset?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Zooms so that a dragged rectangle, given in zoomed content coordinates, fills the
        /// viewport with 5% to spare, then scrolls so the rectangle's centre sits in the middle of
        /// the viewport. Example: a 200 by 100 pixel rectangle at zoom 1 in an 800 by 600 viewport
        /// gives scales 4 and 6, so the new zoom is 4 × 0.95 = 3.8.
        /// </summary>
        private void ZoomToSelection(Rectangle screenRect)
        {
            // Rectangles under 5 pixels on either side are treated as a click and ignored, which
            // also keeps the content size away from zero in the scale division.
            if (screenRect.Width < 5 || screenRect.Height < 5)
            {
                return;
            }
            float contentX = (float)screenRect.X / this._zoom;
            float contentY = (float)screenRect.Y / this._zoom;
            float contentRight = (float)(screenRect.X + screenRect.Width) / this._zoom;
            float contentBottom = (float)(screenRect.Y + screenRect.Height) / this._zoom;
            float contentWidth = contentRight - contentX;
            float contentHeight = contentBottom - contentY;
            Size viewportSize = this._panel.ClientSize;
            // A minimised or zero-sized panel gives no usable viewport, so the zoom is left as it
            // is.
            if (viewportSize.Width <= 0 || viewportSize.Height <= 0)
            {
                return;
            }
            float scaleX = (float)viewportSize.Width / contentWidth;
            float scaleY = (float)viewportSize.Height / contentHeight;
            float newZoom = Math.Min(scaleX, scaleY) * 0.95f;
            // The zoom is kept between THUMBNAIL_ZOOM_FACTOR and 8, with the upper limit applied
            // first.
            newZoom = Math.Min(newZoom, 8f);
            newZoom = Math.Max(newZoom, THUMBNAIL_ZOOM_FACTOR);
            this.SetZoom(newZoom);
            // The rectangle's centre in unzoomed units is multiplied by the new zoom to find where
            // it now lies, and half the viewport is subtracted to put it in the middle.
            int newScrollX = (int)((contentX + contentWidth / 2f) * newZoom);
            int newScrollY = (int)((contentY + contentHeight / 2f) * newZoom);
            int offsetX = newScrollX - viewportSize.Width / 2;
            int offsetY = newScrollY - viewportSize.Height / 2;
            this._panel.AutoScrollPosition = new Point(offsetX, offsetY);
            // Raised after zoom and scroll are both set, so handlers see the final view.
            MagnifierZoomCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Creates a table annotation on the current page at a point given in zoomed screen
        /// coordinates, keeps it within the page and shrinks it if it is larger than the page.
        /// Returns the new annotation, or null when there is no document or no table data. Column
        /// and row sizes may be scaled in place on the caller's TableData.
        /// </summary>
        public Annotation InsertTable(Point position, TableData tableData)
        {
            if (this._document == null || tableData == null)
                return null;

            // Определяем размер страницы в PostScript points
            float pageWidth, pageHeight;
            // The page size comes from document metadata first, then from the renderer if the page
            // index is in range, and otherwise falls back to 595 by 842 points (A4).
            var pageInfo = _document.Metadata.GetPageSize(_currentPage);
            if (pageInfo != null)
            {
                pageWidth = pageInfo.Width;
                pageHeight = pageInfo.Height;
            }
            else
            {
                if (this._renderer != null && this._currentPage < this._renderer.PageCount)
                {
                    SizeF size = this._renderer.GetPageSize(this._currentPage);
                    pageWidth = size.Width;
                    pageHeight = size.Height;
                }
                else
                {
                    pageWidth = 595f;
                    pageHeight = 842f;
                }
            }

            // Размеры таблицы в points
            float tableWidth = tableData.ColumnWidths == null
                ? tableData.ColumnCount * 80f
                : tableData.ColumnWidths.Sum();

            // Without explicit sizes, width is 80 points per column and height is the row count
            // times RowHeight; otherwise the stored arrays are summed.
            float tableHeight = tableData.RowHeights == null
                ? tableData.RowCount * tableData.RowHeight
                : tableData.RowHeights.Sum();

            // A zero or negative size, for example from zero columns, is replaced with 200 by 100
            // points so the annotation keeps a visible area.
            if (tableWidth <= 0) tableWidth = 200f;
            if (tableHeight <= 0) tableHeight = 100f;

            // The click position is divided by _zoom to turn screen pixels into PDF points.
            PointF pdfPos = new PointF(position.X / _zoom, position.Y / _zoom);

            // With a margin of zero, the table is clamped exactly to the page edges.
            float margin = 0f;

            // Корректируем позицию и размер: должно влезать в страницу
            if (pdfPos.X < margin) pdfPos.X = margin;
            if (pdfPos.Y < margin) pdfPos.Y = margin;
            // Overflow to the right or bottom pushes the table back onto the page. If the table is
            // larger than the page, this pushes the origin below zero, and the blocks below detect
            // that.
            if (pdfPos.X + tableWidth > pageWidth - margin)
                pdfPos.X = pageWidth - tableWidth - margin;
            if (pdfPos.Y + tableHeight > pageHeight - margin)
                pdfPos.Y = pageHeight - tableHeight - margin;

            // Если таблица шире страницы с учётом полей – масштабируем её
            if (pdfPos.X < 0)
            {
                // Example: page width 595, table width 700, click at x 100. The clamp gives x =
                // 595 - 700 = -105, so the scale is 595 / 700 = 0.85 and each stored column width
                // is multiplied by 0.85.
                float availableWidth = pageWidth - 2 * margin;
                float scale = availableWidth / tableWidth;
                pdfPos.X = margin;
                // Stored widths are scaled only when there is one per column; otherwise only the
                // annotation width is set to the page width, and drawing then splits Bounds.Width
                // evenly.
                if (tableData.ColumnWidths != null && tableData.ColumnWidths.Length == tableData.ColumnCount)
                {
                    for (int i = 0; i < tableData.ColumnWidths.Length; i++)
                        tableData.ColumnWidths[i] *= scale;
                    tableWidth = tableData.ColumnWidths.Sum();
                }
                else
                    tableWidth = availableWidth;
            }
            if (pdfPos.Y < 0)
            {
                float availableHeight = pageHeight - 2 * margin;
                float scale = availableHeight / tableHeight;
                pdfPos.Y = margin;
                // The same shrink applies vertically. Without a per-row array the shared RowHeight
                // is scaled instead, so the height still matches RowCount × RowHeight.
                if (tableData.RowHeights != null && tableData.RowHeights.Length == tableData.RowCount)
                {
                    for (int i = 0; i < tableData.RowHeights.Length; i++)
                        tableData.RowHeights[i] *= scale;
                    tableHeight = tableData.RowHeights.Sum();
                }
                else
                {
                    tableData.RowHeight *= scale;
                    tableHeight = tableData.RowCount * tableData.RowHeight;
                }
            }

            RectangleF bounds = new RectangleF(pdfPos.X, pdfPos.Y, tableWidth, tableHeight);

            var annotation = new Annotation
            {
                PageNumber = _currentPage,
                Bounds = bounds,
                Type = AnnotationType.Table,
                TableData = tableData,
                CreatedAt = DateTime.Now,
                Id = Guid.NewGuid().ToString()
            };

            // The annotation is saved to JSON before the history entry is recorded, and the
            // history is saved after it.
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();

            // The history action keeps the annotation object and the adjusted position so it can
            // be undone or re-applied.
            CurrentPageHistory.AddAction(new AddTableAction(this, _currentPage, pdfPos, tableData, annotation));
            SaveHistoryToJson();

            RenderCurrentPage();
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            // Rebuilding the selectable list makes the new table immediately selectable through
            // SelectItem.
            RebuildSelectableList();
            return annotation;
        }

        /// <summary>
        /// Replaces the data of a table annotation and resizes its bounds from the new data while
        /// keeping its top-left corner. Unlike InsertTable it does not clamp to the page or record
        /// a history action. An id that matches no table annotation does nothing.
        /// </summary>
        public void UpdateTable(string tableId, TableData newData)
        {
            var ann = _document.Annotations.FirstOrDefault(a => a.Id == tableId && a.Type == AnnotationType.Table);
            if (ann == null) return;

            ann.TableData = newData;

            // Пересчитываем размер таблицы
            float tableWidth = newData.ColumnWidths == null
                ? newData.ColumnCount * 80f
                : newData.ColumnWidths.Sum();
            // The same size rules as InsertTable apply, but without the fallback for zero sizes,
            // so an empty table gets zero-sized bounds.
            float tableHeight = newData.RowHeights == null
                ? newData.RowCount * newData.RowHeight
                : newData.RowHeights.Sum();
            ann.Bounds = new RectangleF(ann.Bounds.X, ann.Bounds.Y, tableWidth, tableHeight);

            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            RebuildSelectableList();
        }

        /// <summary>
        /// Paints a table annotation in zoomed coordinates: every cell's background, text and
        /// border, then a header band over row 0 when ShowHeader is set. No scroll offset is added,
        /// so the Graphics must already be set up for content coordinates.
        /// </summary>
        private void DrawTableAnnotation(Graphics g, Annotation ann)
        {
            if (ann.TableData == null)
                return;

            var tableData = ann.TableData;

            // Масштабируем координаты таблицы
            float screenX = ann.Bounds.X * _zoom;
            float screenY = ann.Bounds.Y * _zoom;

            // Вычисляем ширины и высоты в экранных единицах
            float[] screenColWidths;
            // Stored column widths are used only when there is exactly one per column; otherwise
            // the annotation width is split evenly, for example 300 points over 3 columns is 100
            // each, times the zoom.
            if (tableData.ColumnWidths != null && tableData.ColumnWidths.Length == tableData.ColumnCount)
                screenColWidths = tableData.ColumnWidths.Select(w => w * _zoom).ToArray();
            else
            {
                float totalWidth = ann.Bounds.Width * _zoom;
                screenColWidths = Enumerable.Repeat(totalWidth / tableData.ColumnCount, tableData.ColumnCount).ToArray();
            }
            // A missing or wrongly sized RowHeights array is replaced on the model itself with
            // RowCount copies of RowHeight, so after the first draw the table carries per-row
            // heights.
            if (tableData.RowHeights == null || tableData.RowHeights.Length != tableData.RowCount)
            {
                tableData.RowHeights = new float[tableData.RowCount];
                for (int r = 0; r < tableData.RowCount; r++)
                    tableData.RowHeights[r] = tableData.RowHeight;
            }

            using (Pen borderPen = new Pen(tableData.BorderColor, tableData.BorderWidth * _zoom))
            using (Brush defaultBg = new SolidBrush(tableData.CellBackgroundColor))
            using (Brush defaultText = new SolidBrush(tableData.TextColor))
            {
                // Table-wide bold, italic and underline flags are combined into one style, which
                // each cell can then adjust.
                FontStyle fontStyle = FontStyle.Regular;
                if (tableData.FontBold) fontStyle |= FontStyle.Bold;
                if (tableData.FontItalic) fontStyle |= FontStyle.Italic;
                if (tableData.FontUnderline) fontStyle |= FontStyle.Underline;

                // Шрифт с учётом DisplayScale
                float adjustedFontSize = tableData.FontSize * _zoom * DisplayScale;

                // A null font name falls back to Arial; the size includes both the zoom and
                // DisplayScale.
                Font font = new Font(tableData.FontName ?? "Arial", adjustedFontSize, fontStyle);

                // Рисуем клетки
                float yOffset = screenY;
                for (int r = 0; r < tableData.RowCount; r++)
                {
                    float rowH = tableData.RowHeights[r] * _zoom;
                    float xOffset = screenX;
                    for (int c = 0; c < tableData.ColumnCount; c++)
                    {
                        float colW = screenColWidths[c];
                        float scaledRowH = rowH;

                        // Определяем стиль ячейки
                        string cellKeyStyle = $"{r}_{c}";
                        CellStyle style = null;
                        // Cell styles are looked up by the key "row_column", for example "2_0" for
                        // the third row's first column; a null style dictionary leaves style null.
                        tableData.CellStyles?.TryGetValue(cellKeyStyle, out style);

                        // Фон ячейки
                        Color cellBg = tableData.CellBackgroundColor;
                        if (style != null && style.BackgroundColor.HasValue)
                            cellBg = style.BackgroundColor.Value;
                        using (Brush bgBrush = new SolidBrush(cellBg))
                            g.FillRectangle(bgBrush, xOffset, yOffset, colW, scaledRowH);

                        // Текст ячейки
                        string cellText = (r < tableData.Cells.Count && c < tableData.Cells[r].Count)
                                          ? tableData.Cells[r][c] : "";

                        if (!string.IsNullOrEmpty(cellText))
                        {
                            Color textColor = tableData.TextColor;
                            if (style != null && style.TextColor.HasValue)
                                textColor = style.TextColor.Value;

                            using (Brush textBrush = new SolidBrush(textColor))
                            {
                                // A style's own font size overrides the table size, and either one
                                // is scaled by the zoom and DisplayScale.
                                float cellFontSize = (style?.FontSize ?? tableData.FontSize) * _zoom * DisplayScale;

                                FontStyle cellStyle = fontStyle;
                                if (style != null)
                                {
                                    // Bold and italic are three-state per cell: true adds the
                                    // flag, false removes it, and null keeps the table setting.
                                    // Underline can only come from the table.
                                    if (style.Bold == true) cellStyle |= FontStyle.Bold;
                                    else if (style.Bold == false) cellStyle &= ~FontStyle.Bold;
                                    if (style.Italic == true) cellStyle |= FontStyle.Italic;
                                    else if (style.Italic == false) cellStyle &= ~FontStyle.Italic;
                                }
                                using (Font textFont = new Font(tableData.FontName ?? "Arial", cellFontSize, cellStyle))
                                {
                                    TextAlignment hAlign = style?.HorizontalAlignment ?? tableData.TextAlignment;
                                    VerticalAlignment vAlign = style?.VerticalAlignment ?? tableData.VerticalAlignment;


                                    // The text box is inset by 2 pixels on each side inside the
                                    // cell.
                                    RectangleF textRect = new RectangleF(
                                            xOffset + 2, yOffset + 2,
                                            colW - 4, scaledRowH - 4);

                                    string displayText = cellText;
                                    if (style != null)
                                    {
                                        // Dates are parsed with Russian culture rules and written
                                        // with the style's pattern, or dd.MM.yyyy by default; text
                                        // that does not parse is shown as entered.
                                        if (style.Format == "Дата" && DateTime.TryParse(displayText, new System.Globalization.CultureInfo("ru-RU"), System.Globalization.DateTimeStyles.None, out DateTime dt))
                                        {
                                            displayText = dt.ToString(style.DateFormat ?? "dd.MM.yyyy");
                                        }
                                        else if (style.Format == "Ф.И.О.")
                                        {
                                            // With no order set, the name order defaults to
                                            // surname, given name, patronymic.
                                            string order = style.FIOOrder?.Trim() ?? "Фамилия Имя Отчество";
                                            if (order.StartsWith("Авто"))
                                            {
                                                // The automatic orders rely on FIOHelper to split
                                                // the name. The exact automatic surname-first value
                                                // keeps that order, and any other value starting
                                                // with the automatic prefix moves the surname last;
                                                // Trim removes the gap an empty part leaves.
                                                if (PelsaTor.Helpers.FIOHelper.TryParseFIO(displayText, out string last, out string first, out string middle))
                                                {
                                                    if (order == "Авто (Фамилия Имя Отчество)")
                                                        displayText = $"{last} {first} {middle}".Trim();
                                                    else // Авто (Имя Отчество Фамилия)
                                                        displayText = $"{first} {middle} {last}".Trim();
                                                }
                                            }
                                            else
                                            {
                                                // Fixed orders need at least three space-separated
                                                // words and use only the first three, for example "A
                                                // B C" under the given-name-patronymic-surname order
                                                // becomes "B C A"; shorter text is shown unchanged.
                                                string[] parts = displayText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                                if (parts.Length >= 3)
                                                {
                                                    if (order == "Фамилия Имя Отчество") displayText = $"{parts[0]} {parts[1]} {parts[2]}";
                                                    else if (order == "Имя Отчество Фамилия") displayText = $"{parts[1]} {parts[2]} {parts[0]}";
                                                    else if (order == "Имя Фамилия Отчество") displayText = $"{parts[1]} {parts[0]} {parts[2]}";
                                                }
                                            }
                                        }
                                        else if (style.Format == "Время" && DateTime.TryParse(displayText, new System.Globalization.CultureInfo("ru-RU"), System.Globalization.DateTimeStyles.None, out DateTime tm))
                                        {
                                            // Times are parsed with Russian culture rules but
                                            // formatted with the invariant culture, HH:mm:ss by
                                            // default.
                                            displayText = tm.ToString(style.TimeFormat ?? "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                                        }
                                    }
                                    DrawWrappedTextWithVerticalAlign(g, displayText,
                                        textFont, textBrush, textRect, hAlign, vAlign);
                                }
                            }
                        }

                        // Границы ячейки
                        g.DrawRectangle(borderPen, xOffset, yOffset, colW, scaledRowH);

                        // Column offsets add up along the row and restart at screenX for the next
                        // row, so widths from screenColWidths lay out the grid left to right.
                        xOffset += colW;
                    }
                    yOffset += rowH;
                }

                // Шапка (первая строка)
                if (tableData.ShowHeader && tableData.RowCount > 0)
                {
                    // The header band is painted after the grid, over row 0, with a fixed light
                    // fill and a bold table font. It uses the table text colour and only the
                    // cell's alignment, so row 0's per-cell colours, font settings and display
                    // formats do not appear when ShowHeader is set.
                    float headerY = screenY;
                    float headerRowH = tableData.RowHeights[0] * _zoom;
                    using (Brush headerBg = new SolidBrush(Color.FromArgb(200, 230, 230)))
                    using (Font headerFont = new Font(tableData.FontName ?? "Arial",
                                                      tableData.FontSize * _zoom * DisplayScale,
                                                      FontStyle.Bold))
                    {
                        float xOffset = screenX;
                        for (int c = 0; c < tableData.ColumnCount; c++)
                        {
                            float colW = screenColWidths[c];
                            g.FillRectangle(headerBg, xOffset, headerY, colW, headerRowH);
                            string headerText = (0 < tableData.Cells.Count && c < tableData.Cells[0].Count)
                                                ? tableData.Cells[0][c] : "";
                            if (!string.IsNullOrEmpty(headerText))
                            {
                                string cellKeyHeader = $"0_{c}";
                                CellStyle headerStyle = null;
                                tableData.CellStyles?.TryGetValue(cellKeyHeader, out headerStyle);
                                TextAlignment hAlign = headerStyle?.HorizontalAlignment ?? tableData.TextAlignment;
                                VerticalAlignment vAlign = headerStyle?.VerticalAlignment ?? tableData.VerticalAlignment;

                                using (Brush textBrush = new SolidBrush(tableData.TextColor))
                                {
                                    RectangleF textRect = new RectangleF(
                                        xOffset + 2, headerY + 2,
                                        colW - 4, headerRowH - 4);
                                    DrawWrappedTextWithVerticalAlign(g, headerText,
                                        headerFont, textBrush, textRect, hAlign, vAlign);
                                }
                            }
                            g.DrawRectangle(borderPen, xOffset, headerY, colW, headerRowH);
                            xOffset += colW;
                        }
                    }
                }
                // The shared table font is disposed here, after both the cell loop and the header
                // have finished.
                font.Dispose();
            }
        }

        /// <summary>
        /// Re-adds an annotation from history. It does nothing if an annotation with the same Id is
        /// already present, so applying the same action twice does not duplicate the table.
        /// </summary>
        public void AddTableFromHistory(int pageNumber, PointF position, TableData data, Annotation annotation)
        {
            if (_document.Annotations.Any(a => a.Id == annotation.Id))
                return;
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
        }

        /// <summary>
        /// Word-wraps text into lines that fit the box width, then draws them one per line with the
        /// requested horizontal and vertical alignment.
        /// </summary>
        private void DrawWrappedTextWithVerticalAlign(Graphics g, string text, Font font,
                                          Brush brush, RectangleF rect,
                                          TextAlignment hAlign, VerticalAlignment vAlign)
        {
            if (string.IsNullOrEmpty(text))
                return;

            // 1. Разбиваем текст на строки с переносом по словам
            string[] paragraphs = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            List<string> lines = new List<string>();
            foreach (string paragraph in paragraphs)
            {
                if (string.IsNullOrEmpty(paragraph))
                {
                    lines.Add("");
                    continue;
                }
                // A paragraph made only of spaces has no words and adds no line, unlike an empty
                // paragraph.
                string[] words = paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string currentLine = "";
                foreach (string word in words)
                {
                    // Greedy wrapping: words are added while the measured width fits. A single
                    // word wider than the box gets a line to itself and is not broken.
                    string testLine = currentLine.Length == 0 ? word : currentLine + " " + word;
                    SizeF size = g.MeasureString(testLine, font);
                    if (size.Width <= rect.Width)
                        currentLine = testLine;
                    else
                    {
                        if (currentLine.Length > 0)
                            lines.Add(currentLine);
                        currentLine = word;
                    }
                }
                if (currentLine.Length > 0)
                    lines.Add(currentLine);
            }

            // Text that produced no lines, such as spaces only, draws nothing.
            if (lines.Count == 0)
                return;

            // 2. Вычисляем вертикальное положение
            float lineHeight = font.GetHeight();
            float totalTextHeight = lines.Count * lineHeight;
            float startY = rect.Y;
            if (vAlign == VerticalAlignment.Center)
                startY += (rect.Height - totalTextHeight) / 2f;
            else if (vAlign == VerticalAlignment.Bottom)
                startY = rect.Y + rect.Height - totalTextHeight;

            // 3. Настраиваем выравнивание по горизонтали
            StringFormat sf = new StringFormat();
            // Alignment values not listed keep StringFormat's default of Near.
            switch (hAlign)
            {
                case TextAlignment.Left:
                    sf.Alignment = StringAlignment.Near;
                    break;
                case TextAlignment.Center:
                    sf.Alignment = StringAlignment.Center;
                    break;
                case TextAlignment.Right:
                    sf.Alignment = StringAlignment.Far;
                    break;
            }
            // Each line is centred vertically within its own line-height strip.
            sf.LineAlignment = StringAlignment.Center;

            // 4. Рисуем каждую строку
            foreach (string line in lines)
            {
                RectangleF lineRect = new RectangleF(rect.X, startY, rect.Width, lineHeight);
                g.DrawString(line, font, brush, lineRect, sf);
                startY += lineHeight;
            }
        }
        /// <summary>
        /// Returns the OCR words of one page joined by single spaces, which loses the original line
        /// breaks. OCR data is reloaded from the document's file path on every call. Missing OCR
        /// data, a missing page or a page without words gives an empty string.
        /// </summary>
        public string GetOcrTextForPage(int pageNumber)
        {
            var ocrDoc = _ocrService.LoadOcrData(_document.FilePath);
            var pageData = ocrDoc?.Pages.FirstOrDefault(p => p.PageNumber == pageNumber);
            if (pageData == null || pageData.Words == null) return "";
            // Собираем слова в одну строку
            return string.Join(" ", pageData.Words.Select(w => w.Text));
        }
    }
}
