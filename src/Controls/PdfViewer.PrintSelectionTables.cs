/*
 * Gathers several PdfViewer jobs that share the control's zoom factor and the current document:
 * printing an annotated copy through the Windows shell, hit-testing and dragging the eight resize
 * handles of a selected item, rebuilding the list of selectable annotations and formulas, and a
 * magnifier that zooms to a dragged rectangle and later restores the earlier zoom and scroll. It
 * also inserts, updates and draws table annotations. Positions are stored in page units and
 * multiplied by _zoom for the screen, so every mouse delta is divided by _zoom before it touches
 * stored bounds. Table edits save annotations to JSON, re-render the page and then rebuild the
 * selectable list, so a new or resized table can be picked at once.
 */
using PelsaTor.Forms;
using PelsaTor.Helpers;
using PelsaTor.Models;
using PelsaTor.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Элемент управления для отображения страниц PDF.
    /// </summary>
    public partial class PdfViewer : UserControl
    {
        #region Печать
        /// <summary>
        /// Печатает текущий открытый PDF‑документ.
        /// </summary>
        public void Print()
        {
            // Printing is refused when no document is loaded or it has zero pages; the message box
            // is shown and nothing is written to disk.
            if (_document == null || TotalPages == 0)
            {
                CustomMessageBox.Show("Нет открытого документа для печати.", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Временная папка для PDF
            string tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelsaTor", "TempPrint");
            // CreateDirectory does nothing if the folder already exists, so repeated prints reuse
            // it, and the GUID file name keeps two print jobs from writing to the same file.
            System.IO.Directory.CreateDirectory(tempDir);
            string tempPdf = Path.Combine(tempDir, Guid.NewGuid().ToString() + ".pdf");

            try
            {
                // Используем тот же метод, что и экспорт (все страницы с аннотациями)
                WriteAnnotatedPdf(tempPdf, null);

                // Открываем PDF на печать через системную ассоциацию
                var psi = new ProcessStartInfo
                {
                    FileName = tempPdf,
                    UseShellExecute = true,
                    Verb = "print"
                };
                // With UseShellExecute and the "print" verb, Windows hands the file to whatever
                // application is registered to print PDFs; Process.Start returns without waiting
                // for the job, which is why the file is not deleted right away.
                Process.Start(psi);

                // Удаляем временный файл через 10 секунд (после запуска печати)
                System.Threading.Tasks.Task.Delay(10000).ContinueWith(_ =>
                {
                    // This runs on a thread-pool continuation; if the delete fails, for example
                    // because the printing application still holds the file open, the error is
                    // swallowed and the file stays in the temp folder.
                    try { File.Delete(tempPdf); } catch { }
                });
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка при печати: {ex.Message}", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Removes the file when writing or launching fails; the delete is itself guarded
                // because the file may never have been created.
                try { File.Delete(tempPdf); } catch { }
            }
        }
        #endregion
        /// <summary>
        /// Only stores the flag in _textExportForPrint; nothing else happens during this call.
        /// </summary>
        public void SetTextExportMode(bool forPrint)
        {
            _textExportForPrint = forPrint;
        }
        #region Изменение размера выделения аннотации
        /// <summary>
        /// Hit-tests the point against the eight handles of a rectangle kept in page units. Bounds
        /// are scaled by _zoom with no offset added, so screenPoint must be in the same unscrolled
        /// picture coordinates. Example: X=50 and Width=100 at zoom 2 give x=100 and w=200, so a
        /// click at X 106 with Y near y matches TopLeft because |106-100| &lt;= 8.
        /// </summary>
        private AnnotationResizeHandle GetAnnotationResizeHandle(RectangleF pdfBounds, Point screenPoint)
        {
            // Преобразуем PDF-координаты обратно в экранные (только для проверки)
            int x = (int)(pdfBounds.X * _zoom);
            int y = (int)(pdfBounds.Y * _zoom);
            int w = (int)(pdfBounds.Width * _zoom);
            int h = (int)(pdfBounds.Height * _zoom);

            // The tolerance is in screen pixels, so a handle is equally easy to grab at any zoom.
            const int tol = 8;

            // Центры маркеров
            if (Math.Abs(screenPoint.X - x) <= tol && Math.Abs(screenPoint.Y - y) <= tol)
                return AnnotationResizeHandle.TopLeft;
            // Corners are tested before edge midpoints, so on a rectangle about 16 pixels wide or
            // less, where the zones overlap, a corner wins.
            if (Math.Abs(screenPoint.X - (x + w)) <= tol && Math.Abs(screenPoint.Y - y) <= tol)
                return AnnotationResizeHandle.TopRight;
            if (Math.Abs(screenPoint.X - x) <= tol && Math.Abs(screenPoint.Y - (y + h)) <= tol)
                return AnnotationResizeHandle.BottomLeft;
            if (Math.Abs(screenPoint.X - (x + w)) <= tol && Math.Abs(screenPoint.Y - (y + h)) <= tol)
                return AnnotationResizeHandle.BottomRight;

            // Midpoints use integer halves, so an odd width puts the centre half a pixel to the
            // left.
            if (Math.Abs(screenPoint.X - (x + w / 2)) <= tol && Math.Abs(screenPoint.Y - y) <= tol)
                return AnnotationResizeHandle.Top;
            if (Math.Abs(screenPoint.X - (x + w / 2)) <= tol && Math.Abs(screenPoint.Y - (y + h)) <= tol)
                return AnnotationResizeHandle.Bottom;
            if (Math.Abs(screenPoint.X - x) <= tol && Math.Abs(screenPoint.Y - (y + h / 2)) <= tol)
                return AnnotationResizeHandle.Left;
            if (Math.Abs(screenPoint.X - (x + w)) <= tol && Math.Abs(screenPoint.Y - (y + h / 2)) <= tol)
                return AnnotationResizeHandle.Right;

            // None tells the caller that the point lies outside every handle zone.
            return AnnotationResizeHandle.None;
        }
        /// <summary>
        /// Recomputes the bounds from the state saved at drag start (_originalAnnotationBounds and
        /// _dragAnnotationStartPoint) rather than adding to the current bounds, so repeated mouse
        /// moves do not build up rounding error; _selectedItem must be set before this is called.
        /// </summary>
        private void ResizeAnnotation(Point currentScreen)
        {
            float left = _originalAnnotationBounds.X;
            float top = _originalAnnotationBounds.Y;
            float width = _originalAnnotationBounds.Width;
            float height = _originalAnnotationBounds.Height;

            // Screen pixels divided by zoom give page units: moving the mouse 20 pixels right at
            // zoom 2 gives deltaX 10.
            float deltaX = (currentScreen.X - _dragAnnotationStartPoint.X) / _zoom;
            float deltaY = (currentScreen.Y - _dragAnnotationStartPoint.Y) / _zoom;

            // Handles on the left or top move the origin and shrink the size by the same amount,
            // so the opposite edge stays where it was; for example, Left with deltaX 10 turns left
            // 50 and width 100 into left 60 and width 90. None leaves the original bounds
            // unchanged.
            switch (_currentResizeHandle)
            {
                case AnnotationResizeHandle.TopLeft:
                    left += deltaX;
                    top += deltaY;
                    width -= deltaX;
                    height -= deltaY;
                    break;
                case AnnotationResizeHandle.Top:
                    top += deltaY;
                    height -= deltaY;
                    break;
                case AnnotationResizeHandle.TopRight:
                    top += deltaY;
                    width += deltaX;
                    height -= deltaY;
                    break;
                case AnnotationResizeHandle.Left:
                    left += deltaX;
                    width -= deltaX;
                    break;
                case AnnotationResizeHandle.Right:
                    width += deltaX;
                    break;
                case AnnotationResizeHandle.BottomLeft:
                    left += deltaX;
                    width -= deltaX;
                    height += deltaY;
                    break;
                case AnnotationResizeHandle.Bottom:
                    height += deltaY;
                    break;
                case AnnotationResizeHandle.BottomRight:
                    width += deltaX;
                    height += deltaY;
                    break;
            }

            // Ограничиваем минимальный размер 10 пикселей (в PDF-единицах)
            if (width < 10)
            {
                width = 10;
                // When a left-side handle would make the box narrower than the minimum, the left
                // edge is pinned to the original right edge minus 10, so the box stops against its
                // fixed right side instead of sliding.
                if (_currentResizeHandle == AnnotationResizeHandle.TopLeft || _currentResizeHandle == AnnotationResizeHandle.Left || _currentResizeHandle == AnnotationResizeHandle.BottomLeft)
                    left = _originalAnnotationBounds.Right - 10;
            }
            if (height < 10)
            {
                height = 10;
                // The same rule applies vertically: top-side handles keep the original bottom edge
                // fixed when the height floor is hit.
                if (_currentResizeHandle == AnnotationResizeHandle.TopLeft || _currentResizeHandle == AnnotationResizeHandle.Top || _currentResizeHandle == AnnotationResizeHandle.TopRight)
                    top = _originalAnnotationBounds.Bottom - 10;
            }

            // _selectedItem comes from _selectableItems, so this assignment applies to whatever
            // kind of item was picked there, annotation or formula.
            _selectedItem.Bounds = new RectangleF(left, top, width, height);
        }
        /// <summary>
        /// Diagonal cursors pair opposite corners: TopLeft and BottomRight share one, TopRight and
        /// BottomLeft share the other, and None falls back to the default arrow.
        /// </summary>
        private Cursor GetAnnotationResizeCursor(AnnotationResizeHandle handle)
        {
            switch (handle)
            {
                case AnnotationResizeHandle.TopLeft:
                case AnnotationResizeHandle.BottomRight:
                    return Cursors.SizeNWSE;
                case AnnotationResizeHandle.TopRight:
                case AnnotationResizeHandle.BottomLeft:
                    return Cursors.SizeNESW;
                case AnnotationResizeHandle.Top:
                case AnnotationResizeHandle.Bottom:
                    return Cursors.SizeNS;
                case AnnotationResizeHandle.Left:
                case AnnotationResizeHandle.Right:
                    return Cursors.SizeWE;
                default:
                    return Cursors.Default;
            }
        }
        #endregion
        /// <summary>
        /// Looks up the id among the document's annotations; an unknown id sets the selection to
        /// null. An open document is required because _document is dereferenced without a check,
        /// and the repaint updates the highlight.
        /// </summary>
        public void SelectAnnotation(string id)
        {
            _selectedAnnotation = _document.Annotations.FirstOrDefault(a => a.Id == id);
            _pictureBox.Invalidate();
        }
        /// <summary>
        /// Rebuilds _selectableItems from scratch: plain annotations first, then formulas, then
        /// chemical formulas. Formula, ChemFormula and background annotations are left out of the
        /// first pass; formulas are added from their own storages instead, and only when those
        /// storages are set.
        /// </summary>
        public void RebuildSelectableList()
        {
            if (_document == null)
            {
                _selectableItems.Clear();
                return;
            }

            _selectableItems.Clear();

            // Добавляем аннотации (только обычные, без формул и химформул)
            foreach (var ann in _document.Annotations)
            {
                if (ann.Type == AnnotationType.Formula || ann.Type == AnnotationType.ChemFormula || ann.IsBackground)
                    continue;
                _selectableItems.Add(new AnnotationSelectable(ann, this));
            }

            // Добавляем формулы
            if (_formulaStorage != null)
            {
                foreach (var f in _formulaStorage.GetAllFormulas())
                    _selectableItems.Add(new FormulaSelectable(_formulaStorage, f));
            }

            // Добавляем химформулы
            if (_chemFormulaStorage != null)
            {
                foreach (var c in _chemFormulaStorage.GetAllFormulas())
                    _selectableItems.Add(new ChemFormulaSelectable(_chemFormulaStorage, c));
            }
        }
        public void SelectItem(string id)
        {
            // Returns the first match, so with duplicate ids the order set in
            // RebuildSelectableList decides which item wins; an unknown id leaves nothing
            // selected.
            _selectedItem = _selectableItems.FirstOrDefault(i => i.Id == id);
            _pictureBox.Invalidate();
        }
        #region Вариант замены режима Лупы
        public void StartMagnifierMode()
        {
            // Zoom and scroll are saved before the tools are reset so ResetMagnifierZoom can
            // return to this view; in WinForms, AutoScrollPosition reads back as negative offsets.
            _savedZoomBeforeMagnifier = _zoom;
            _savedScrollPosition = _panel.AutoScrollPosition;

            // Сбрасываем все инструменты
            ResetAllModes();

            _isMagnifierActive = true;
            this.Cursor = Cursors.Cross;
        }
        public void ResetMagnifierZoom()
        {
            // A saved zoom of zero or less means there is nothing to restore, and the call does
            // nothing.
            if (_savedZoomBeforeMagnifier <= 0f)
                return;

            // Сбрасываем все инструменты перед изменением масштаба
            ResetAllModes();

            // Zoom is restored before scrolling so the scroll range already matches the restored
            // page size; the saved position is negated because the AutoScrollPosition setter
            // expects positive offsets while the getter returned negative ones.
            SetZoom(_savedZoomBeforeMagnifier);
            _panel.AutoScrollPosition = new Point(-_savedScrollPosition.X, -_savedScrollPosition.Y);

            _savedZoomBeforeMagnifier = 1f;
            _savedScrollPosition = Point.Empty;

            _isMagnifierActive = false;
            _isSelecting = false;
            _currentSelection = Rectangle.Empty;
            this.Cursor = Cursors.Default;

            // Raised after the mode flags are cleared, so handlers see the viewer already out of
            // magnifier mode.
            MagnifierZoomReset?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Zooms so the dragged rectangle fills the panel, and ignores rectangles smaller than
        /// MIN_SELECTION_SIZE in either direction. Example: a 200x100 selection at zoom 2 is 100x50
        /// page units; in an 800x600 panel scaleX is 8 and scaleY is 12, and the smaller value
        /// times 0.95 gives 7.6, which stays under the cap of 8.
        /// </summary>
        void ZoomToSelection(Rectangle screenRect)
        {
            if (screenRect.Width < MIN_SELECTION_SIZE || screenRect.Height < MIN_SELECTION_SIZE)
                return;

            // Мировые координаты выделения
            float worldX1 = screenRect.X / _zoom;
            float worldY1 = screenRect.Y / _zoom;
            float worldX2 = (screenRect.X + screenRect.Width) / _zoom;
            float worldY2 = (screenRect.Y + screenRect.Height) / _zoom;

            float selWidth = worldX2 - worldX1;
            float selHeight = worldY2 - worldY1;

            // Размер видимой области панели (клиентская область без полос прокрутки)
            Size visibleSize = _panel.ClientSize;
            // A collapsed panel would give a zero scale, so nothing changes.
            if (visibleSize.Width <= 0 || visibleSize.Height <= 0)
                return;

            // Рассчитываем масштаб, чтобы выделение помещалось в видимую область
            float scaleX = visibleSize.Width / selWidth;
            float scaleY = visibleSize.Height / selHeight;
            // The smaller of the two scales keeps both dimensions visible; the other dimension is
            // left with spare room.
            float newZoom = Math.Min(scaleX, scaleY) * 0.95f;   // небольшой отступ 5%

            // Ограничиваем снизу масштабом миниатюр (0.3f), чтобы не уменьшать слишком сильно
            newZoom = Math.Min(newZoom, 8f);      // запас для маленьких выделений (опционально)
            // The 8x cap is applied first and the THUMBNAIL_ZOOM_FACTOR floor last, so the floor
            // wins if the two conflict.
            newZoom = Math.Max(newZoom, THUMBNAIL_ZOOM_FACTOR);  // минимальный масштаб

            // SetZoom runs before scrolling so the scroll area already has its new size when the
            // position is set.
            SetZoom(newZoom);

            // Центрируем на середине выделения
            int centerXWorld = (int)((worldX1 + selWidth / 2) * newZoom);
            int centerYWorld = (int)((worldY1 + selHeight / 2) * newZoom);

            // Scrolls so the centre of the selection sits in the middle of the panel: with worldX1
            // 200 and a width of 100 at zoom 7.6, the centre at 1900 minus half of 800 gives a
            // scroll of 1500.
            int scrollX = centerXWorld - visibleSize.Width / 2;
            int scrollY = centerYWorld - visibleSize.Height / 2;

            _panel.AutoScrollPosition = new Point(scrollX, scrollY);

            MagnifierZoomCompleted?.Invoke(this, EventArgs.Empty);
        }
        #endregion
        #region Методы для работы с таблицами
        // Вставка новой таблицы (вызывается из FileTabPage)
        public Annotation InsertTable(Point position, TableData tableData)
        {
            // Returns null when there is no document or no data, and in that case nothing is added
            // or recorded.
            if (_document == null || tableData == null)
                return null;

            // Получаем размер страницы в PDF‑единицах
            float pageWidth, pageHeight;
            // The page size comes from document metadata first, then from the renderer if the page
            // index is in range, and otherwise from the fixed size below.
            var pageSizeInfo = _document.Metadata.GetPageSize(_currentPage);
            if (pageSizeInfo != null)
            {
                pageWidth = pageSizeInfo.Width;
                pageHeight = pageSizeInfo.Height;
            }
            else if (_renderer != null && _currentPage < _renderer.PageCount)
            {
                var pdfSize = _renderer.GetPageSize(_currentPage);
                pageWidth = pdfSize.Width;
                pageHeight = pdfSize.Height;
            }
            else
            {
                pageWidth = 595;   // A4 portrait fallback
                pageHeight = 842;
            }

            // Размеры таблицы из данных
            float tableWidth = tableData.ColumnWidths?.Sum() ?? (tableData.ColumnCount * 80f);
            // As with the width, RowCount times RowHeight is used only when RowHeights is null; an
            // array that is present always wins, even if its length differs from RowCount.
            float tableHeight = tableData.RowHeights?.Sum() ?? (tableData.RowCount * tableData.RowHeight);
            // Non-positive totals, for example from empty arrays, fall back to 200 by 100 page
            // units.
            if (tableWidth <= 0) tableWidth = 200;
            if (tableHeight <= 0) tableHeight = 100;

            // Переводим точку клика (в экранных координатах) в мировые координаты
            PointF worldPos = new PointF(position.X / _zoom, position.Y / _zoom);

            // --- Ограничение: левый верхний угол с отступом 0 от кликнутой точки и от краёв страницы ---
            float margin = 0;

            // Если клик слишком близко к левому/верхнему краю страницы, сдвигаем внутрь
            if (worldPos.X < margin)
                worldPos.X = margin;
            // With a margin of 0, these clamps only pull a negative position back to the page
            // origin.
            if (worldPos.Y < margin)
                worldPos.Y = margin;

            // Проверка правого и нижнего края (с учётом отступа margin)
            if (worldPos.X + tableWidth > pageWidth - margin)
                worldPos.X = pageWidth - tableWidth - margin;
            // The right and bottom checks shift the table back so its far edge meets the page
            // edge; for a table larger than the page this makes X or Y negative, which the next
            // blocks take as the sign to shrink it.
            if (worldPos.Y + tableHeight > pageHeight - margin)
                worldPos.Y = pageHeight - tableHeight - margin;

            // Если таблица больше страницы, после сдвигов она выходит за край – масштабируем её
            if (worldPos.X < 0)
            {
                // Если даже с учётом отступа 0 не помещается – масштабируем всю таблицу
                float scaleFactor = (pageWidth - 2 * margin) / tableWidth;
                // Example: with a page width of 595, a table width of 700 and a click at X 100,
                // the shift set X to -105, so every column is scaled by 595/700 = 0.85 and the
                // table starts at 0 with a width of 595.
                worldPos.X = margin;
                // Columns are scaled in place on the caller's TableData only when there is one
                // width per column; otherwise only the bounds width is set to the page width, and
                // drawing then splits that width evenly among the columns.
                if (tableData.ColumnWidths != null && tableData.ColumnWidths.Length == tableData.ColumnCount)
                {
                    for (int i = 0; i < tableData.ColumnWidths.Length; i++)
                        tableData.ColumnWidths[i] *= scaleFactor;
                    tableWidth = tableData.ColumnWidths.Sum();
                }
                else
                {
                    tableWidth = pageWidth - 2 * margin;
                }
            }
            if (worldPos.Y < 0)
            {
                float scaleFactor = (pageHeight - 2 * margin) / tableHeight;
                worldPos.Y = margin;
                // Rows follow the same rule, except that without a matching RowHeights array the
                // single RowHeight is scaled, so the height stays RowCount times RowHeight.
                if (tableData.RowHeights != null && tableData.RowHeights.Length == tableData.RowCount)
                {
                    for (int i = 0; i < tableData.RowHeights.Length; i++)
                        tableData.RowHeights[i] *= scaleFactor;
                    tableHeight = tableData.RowHeights.Sum();
                }
                else
                {
                    tableData.RowHeight *= scaleFactor;
                    tableHeight = tableData.RowCount * tableData.RowHeight;
                }
            }

            // Создаём аннотацию
            var annBounds = new RectangleF(worldPos.X, worldPos.Y, tableWidth, tableHeight);
            // CreatedAt uses local time, and Id is a new GUID, which is the key SelectItem,
            // UpdateTable and AddTableFromHistory look up.
            var ann = new Annotation
            {
                PageNumber = _currentPage,
                Bounds = annBounds,
                Type = AnnotationType.Table,
                TableData = tableData,
                CreatedAt = DateTime.Now,
                Id = Guid.NewGuid().ToString()
            };

            // The annotation is saved to JSON before the history entry is written.
            _document.Annotations.Add(ann);
            _document.SaveAnnotationsToJson();

            // В истории сохраняем позицию левого верхнего угла (worldPos – уже конечная)
            CurrentPageHistory.AddAction(new AddTableAction(this, _currentPage, worldPos, tableData, ann));
            // The history action receives the same Annotation instance and the TableData as
            // clamped and scaled above, not as originally passed in.
            SaveHistoryToJson();

            // Re-renders, marks the document modified and rebuilds the selectable list, so the new
            // table can be selected right away.
            RenderCurrentPage();
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            RebuildSelectableList();

            return ann;
        }

        // Обновление существующей таблицы
        public void UpdateTable(string tableId, TableData newData)
        {
            // Only annotations of type Table match; an unknown id or the id of a non-table
            // annotation returns silently.
            var ann = _document.Annotations.FirstOrDefault(a => a.Id == tableId && a.Type == AnnotationType.Table);
            if (ann == null) return;
            // The new data replaces the old object by reference.
            ann.TableData = newData;

            // Используем сумму ширин/высот
            float tableWidth = newData.ColumnWidths?.Sum() ?? (newData.ColumnCount * 80f);
            float tableHeight = newData.RowHeights?.Sum() ?? (newData.RowCount * newData.RowHeight);
            // The top-left corner stays where it was and only the size is recomputed. This uses
            // the same null fallbacks as InsertTable but without the 200 by 100 minimum or
            // clamping to the page, and no history action is recorded here.
            ann.Bounds = new RectangleF(ann.Bounds.X, ann.Bounds.Y, tableWidth, tableHeight);

            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            RebuildSelectableList();
        }


        // Отрисовка таблицы поверх страницы
        private void DrawTableAnnotation(Graphics g, Annotation ann)
        {
            if (ann.TableData == null) return;
            TableData table = ann.TableData;
            // Every cell is drawn in screen pixels, which are page units times the current zoom.
            float currentZoom = _zoom;

            float x = ann.Bounds.X * currentZoom;
            float y = ann.Bounds.Y * currentZoom;

            float[] colWidths;
            // Explicit column widths are used only when there is one per column; otherwise
            // Bounds.Width is split evenly, so a bounds width of 300 with 3 columns at zoom 2
            // gives 200 pixels per column.
            if (table.ColumnWidths != null && table.ColumnWidths.Length == table.ColumnCount)
                colWidths = table.ColumnWidths.Select(w => w * currentZoom).ToArray();
            else
                colWidths = Enumerable.Repeat(ann.Bounds.Width * currentZoom / table.ColumnCount, table.ColumnCount).ToArray();

            // Unlike columns, a missing or mismatched RowHeights array is replaced on the table
            // itself with RowCount copies of RowHeight, so drawing also changes the stored data
            // and later size sums see these values.
            if (table.RowHeights == null || table.RowHeights.Length != table.RowCount)
            {
                table.RowHeights = new float[table.RowCount];
                for (int r = 0; r < table.RowCount; r++)
                    table.RowHeights[r] = table.RowHeight;
            }

            // The border width scales with zoom so lines keep their proportion to the cells.
            using (Pen borderPen = new Pen(table.BorderColor, table.BorderWidth * currentZoom))
            using (Brush cellBackgroundBrush = new SolidBrush(table.CellBackgroundColor))
            using (Brush textBrush = new SolidBrush(table.TextColor))
            {
                FontStyle style = FontStyle.Regular;
                if (table.FontBold) style |= FontStyle.Bold;
                if (table.FontItalic) style |= FontStyle.Italic;
                if (table.FontUnderline) style |= FontStyle.Underline;
                // The font size is scaled by both zoom and DisplayScale, and the base style
                // carries table-wide bold, italic and underline.
                float fontSize = table.FontSize * currentZoom * DisplayScale;
                Font font = new Font(table.FontName ?? "Arial", fontSize, style);

                float currentY = y;
                for (int row = 0; row < table.RowCount; row++)
                {
                    float rowHeight = table.RowHeights[row] * currentZoom;
                    float currentX = x;
                    for (int col = 0; col < table.ColumnCount; col++)
                    {
                        float cellWidth = colWidths[col];
                        float cellHeight = rowHeight;

                        // Фон клетки (из CellStyles или общий)
                        string key = $"{row}_{col}";
                        CellStyle style2 = null;
                        // Per-cell styles are keyed "row_col", for example "2_3" for row 2, column
                        // 3; with no CellStyles dictionary or no entry for the key, style2 stays
                        // null and table defaults apply.
                        table.CellStyles?.TryGetValue(key, out style2);

                        // A cell style's background overrides the table background only when it
                        // has a value.
                        Color bgColor = table.CellBackgroundColor;
                        if (style2 != null && style2.BackgroundColor.HasValue)
                            bgColor = style2.BackgroundColor.Value;
                        using (Brush bgBrush = new SolidBrush(bgColor))
                            g.FillRectangle(bgBrush, currentX, currentY, cellWidth, cellHeight);

                        // Текст
                        string cellText = (row < table.Cells.Count && col < table.Cells[row].Count) ? table.Cells[row][col] : "";
                        // Rows or columns missing from Cells render as empty text, so the cell
                        // still gets its fill and border but no text.
                        if (!string.IsNullOrEmpty(cellText))
                        {
                            Color textColor = table.TextColor;
                            if (style2 != null && style2.TextColor.HasValue)
                                textColor = style2.TextColor.Value;
                            using (Brush textBrush2 = new SolidBrush(textColor))
                            {
                                // The cell's own font size, if set, replaces the table's before
                                // scaling.
                                float cellFontSize = (style2?.FontSize ?? table.FontSize) * currentZoom * DisplayScale;
                                FontStyle cellStyle = style;
                                // Bold and italic have three states: true adds the flag, false
                                // removes a table-wide one, and null inherits it; underline comes
                                // only from the table.
                                if (style2?.Bold == true) cellStyle |= FontStyle.Bold; else if (style2?.Bold == false) cellStyle &= ~FontStyle.Bold;
                                if (style2?.Italic == true) cellStyle |= FontStyle.Italic; else if (style2?.Italic == false) cellStyle &= ~FontStyle.Italic;
                                using (Font cellFont = new Font(table.FontName ?? "Arial", cellFontSize, cellStyle))
                                {
                                    TextAlignment hAlign = style2?.HorizontalAlignment ?? table.TextAlignment;
                                    // Vertical alignment is Center when the cell has no style or
                                    // the style leaves it unset.
                                    VerticalAlignment vAlign = style2?.VerticalAlignment ?? VerticalAlignment.Center;

                                    // Text is inset 2 pixels on every side so it does not touch
                                    // the border.
                                    RectangleF textRect = new RectangleF(currentX + 2, currentY + 2, cellWidth - 4, cellHeight - 4);
                                    string displayText = cellText;
                                    if (style2 != null)
                                    {
                                        if (style2.Format == "Дата")
                                        {
                                            // Dates are parsed with Russian culture and rewritten
                                            // with DateFormat, default dd.MM.yyyy; text that fails
                                            // to parse is shown unchanged.
                                            if (DateTime.TryParse(displayText, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out DateTime dt))
                                                displayText = dt.ToString(style2.DateFormat ?? "dd.MM.yyyy");
                                        }
                                        else if (style2.Format == "Ф.И.О.")
                                        {
                                            // A null FIOOrder falls back to the default order
                                            // string; any value starting with "Авто" goes through
                                            // FIOHelper.TryParseFIO, and if that fails the text
                                            // stays as entered.
                                            string fioFormat = style2.FIOOrder?.Trim() ?? "Фамилия Имя Отчество";
                                            if (fioFormat.StartsWith("Авто"))
                                            {
                                                string last, first, patronymic;
                                                if (FIOHelper.TryParseFIO(displayText, out last, out first, out patronymic))
                                                {
                                                    if (fioFormat == "Авто (Фамилия Имя Отчество)")
                                                        displayText = $"{last} {first} {patronymic}".Trim();
                                                    else // "Авто (Имя Отчество Фамилия)"
                                                        displayText = $"{first} {patronymic} {last}".Trim();
                                                }
                                            }
                                            else
                                            {
                                                // The fixed orders split on spaces and need at least
                                                // three parts, and only the first three are kept, so
                                                // "A B C D" in the default order shows as "A B C".
                                                // Any other order string leaves the text unchanged.
                                                var fioParts = displayText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                                if (fioParts.Length >= 3)
                                                {
                                                    if (fioFormat == "Фамилия Имя Отчество")
                                                        displayText = $"{fioParts[0]} {fioParts[1]} {fioParts[2]}";
                                                    else if (fioFormat == "Имя Отчество Фамилия")
                                                        displayText = $"{fioParts[1]} {fioParts[2]} {fioParts[0]}";
                                                    else if (fioFormat == "Имя Фамилия Отчество")
                                                        displayText = $"{fioParts[1]} {fioParts[0]} {fioParts[2]}";
                                                }
                                            }
                                        }
                                        else if (style2.Format == "Время")
                                        {
                                            // Times are parsed with Russian culture but written
                                            // with the invariant culture and TimeFormat, default
                                            // HH:mm:ss; text that fails to parse is kept.
                                            if (DateTime.TryParse(displayText, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out DateTime tm))
                                                displayText = tm.ToString(style2.TimeFormat ?? "HH:mm:ss", CultureInfo.InvariantCulture);
                                        }
                                    }
                                    // Wrapping and alignment are handled by
                                    // DrawWrappedTextWithVerticalAlign inside the inset rectangle.
                                    DrawWrappedTextWithVerticalAlign(g, displayText, cellFont, textBrush2, textRect, hAlign, vAlign);
                                }
                            }
                        }

                        // Рамка ячейки
                        g.DrawRectangle(borderPen, currentX, currentY, cellWidth, cellHeight);
                        // The border is drawn after the fill and text so it stays on top; X then
                        // moves on by the column width.
                        currentX += cellWidth;
                    }
                    currentY += rowHeight;
                }

                // Жирная шапка
                if (table.ShowHeader && table.RowCount > 0)
                {
                    // Row 0 was already drawn in the loop, and this pass paints over it with a
                    // fixed light background, the bold table font and the table text colour,
                    // hiding row 0's per-cell background, colour, size and format settings; only
                    // its alignment is still read from its style. RowHeights[0] exists because the
                    // array was normalized to RowCount entries above.
                    float headerY = y;
                    float headerHeight = table.RowHeights[0] * currentZoom;
                    using (Brush headerBgBrush = new SolidBrush(Color.FromArgb(200, 230, 230)))
                    using (Font headerFont = new Font(table.FontName ?? "Arial", table.FontSize * currentZoom * DisplayScale, FontStyle.Bold))
                    {
                        float currentX = x;
                        for (int col = 0; col < table.ColumnCount; col++)
                        {
                            float cellWidth = colWidths[col];
                            g.FillRectangle(headerBgBrush, currentX, headerY, cellWidth, headerHeight);
                            string headerText = (0 < table.Cells.Count && col < table.Cells[0].Count) ? table.Cells[0][col] : "";
                            if (!string.IsNullOrEmpty(headerText))
                            {
                                string key = $"0_{col}";
                                CellStyle style2 = null;
                                table.CellStyles?.TryGetValue(key, out style2);
                                TextAlignment hAlign = style2?.HorizontalAlignment ?? table.TextAlignment;
                                VerticalAlignment vAlign = style2?.VerticalAlignment ?? VerticalAlignment.Center;
                                using (Brush textBrush3 = new SolidBrush(table.TextColor))
                                {
                                    RectangleF textRect = new RectangleF(currentX + 2, headerY + 2, cellWidth - 4, headerHeight - 4);
                                    DrawWrappedTextWithVerticalAlign(g, headerText, headerFont, textBrush3, textRect, hAlign, vAlign);
                                }
                            }
                            g.DrawRectangle(borderPen, currentX, headerY, cellWidth, headerHeight);
                            currentX += cellWidth;
                        }
                    }
                }
                // The base font is disposed by hand because it was created outside a using block.
                font.Dispose();
            }
        }
        /// <summary>
        /// Re-adds the given Annotation instance unless one with the same Id is already present, so
        /// repeated replays do not duplicate the table, and then saves and re-renders.
        /// </summary>
        public void AddTableFromHistory(int pageNumber, PointF position, TableData data, Annotation annotation)
        {
            if (_document.Annotations.Any(a => a.Id == annotation.Id)) return;
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();
            RenderCurrentPage();
        }

        // Вспомогательный метод для вертикального выравнивания текста в ячейке
        private void DrawWrappedTextWithVerticalAlign(Graphics g, string text, Font font, Brush brush,
            RectangleF rect, TextAlignment hAlign, VerticalAlignment vAlign)
        {
            // Greedy word wrap: explicit CRLF or LF breaks start new lines, blank lines are kept
            // as empty lines, and words are joined while the measured width still fits the
            // rectangle.
            if (string.IsNullOrEmpty(text)) return;
            string[] lines = text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            List<string> actualLines = new List<string>();
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line)) { actualLines.Add(""); continue; }
                // Words are split on single spaces with empty entries removed, so runs of spaces
                // collapse to one and a line of only spaces produces no output line.
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string currentLine = "";
                foreach (string word in words)
                {
                    string testLine = currentLine.Length == 0 ? word : currentLine + " " + word;
                    if (g.MeasureString(testLine, font).Width <= rect.Width)
                        currentLine = testLine;
                    else
                    {
                        // A word wider than the rectangle still gets a line to itself; it is not
                        // broken, so it can spill out of the cell.
                        if (currentLine.Length > 0) actualLines.Add(currentLine);
                        currentLine = word;
                    }
                }
                if (currentLine.Length > 0) actualLines.Add(currentLine);
            }
            if (actualLines.Count == 0) return;
            float lineSpacing = font.GetHeight();
            float totalHeight = actualLines.Count * lineSpacing;
            float startY = rect.Y;
            // Top is the default. Center and Bottom shift by the unused height, which goes
            // negative when the text is taller than the cell and pushes lines above the rectangle.
            // Example: 3 lines of 14 pixels in a 60-pixel rectangle, centred, start 9 pixels down.
            if (vAlign == VerticalAlignment.Center)
                startY += (rect.Height - totalHeight) / 2;
            else if (vAlign == VerticalAlignment.Bottom)
                startY = rect.Y + rect.Height - totalHeight;
            StringFormat format = new StringFormat();
            switch (hAlign)
            {
                case TextAlignment.Left: format.Alignment = StringAlignment.Near; break;
                case TextAlignment.Center: format.Alignment = StringAlignment.Center; break;
                case TextAlignment.Right: format.Alignment = StringAlignment.Far; break;
            }
            // Each line gets its own rectangle one line tall and is centred vertically in it; any
            // hAlign value other than the three listed keeps the default Near alignment.
            format.LineAlignment = StringAlignment.Center;
            foreach (string line in actualLines)
            {
                RectangleF lineRect = new RectangleF(rect.X, startY, rect.Width, lineSpacing);
                g.DrawString(line, font, brush, lineRect, format);
                startY += lineSpacing;
            }
        }

        /// <summary>
        /// Loads the OCR data for the document's file on every call and returns the page's words
        /// joined by single spaces. A null OCR result, a missing page or a missing word list gives
        /// an empty string, and pageNumber is compared with each page's PageNumber as stored.
        /// </summary>
        public string GetOcrTextForPage(int pageNumber)
        {
            var ocrDoc = _ocrService.LoadOcrData(_document.FilePath);
            var page = ocrDoc?.Pages.FirstOrDefault(p => p.PageNumber == pageNumber);
            if (page == null || page.Words == null)
                return "";
            return string.Join(" ", page.Words.Select(w => w.Text));
        }
        #endregion
    }
}
