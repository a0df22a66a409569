/*
 * Implements the viewer's project saving and its page, zoom and mouse handling. The .dika save
 * methods write the history, the formula stores, the metadata and the annotations as files, zip
 * every file in a project folder in memory, encrypt the zip and write it to disk. GoToPage,
 * NextPage and PrevPage move only between active pages, in page-manager order when a manager
 * exists. They render through RenderCurrentPage, which also caches the bitmap per page. The mouse
 * handlers share mode flags, a selection start point and _isSelecting. MouseDown picks one branch,
 * MouseMove updates that branch's state, and MouseUp commits it as an annotation, a zoom or a
 * frame move.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Text.Json;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;       // ← для XSolidBrush
using System.Runtime.InteropServices; // ← для глобального хука
using UglyToad.PdfPig;              // ← PdfPig
using System.Drawing.Imaging;
using PelsaTor.Forms;
using PelsaTor.Models;
using PelsaTor.Services;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {

        /// <summary>
        /// Saves into the .dika file the viewer is working on. It returns false for a non-project
        /// document or when any step throws, and _isModified then stays set. It returns true only
        /// after the encrypted archive is written.
        /// </summary>
        public bool SaveCurrentToDika()
        {
            if (!IsDikaProject) return false;
            try
            {
                // The data files are written before the folder is zipped, so the archive holds the
                // current history, formulas, metadata and annotations and not the ones from the
                // last save.
                SaveHistoryToJson();
                _formulaStorage?.Save();
                _chemFormulaStorage?.Save();
                // Сохраняем все данные в JSON в папку проекта
                _document.Metadata.Save(_document.FilePath);
                _document.SaveAnnotationsToJson();
                // Создаём .dika архив (из папки)
                using (var ms = new MemoryStream())
                {
                    byte[] encryptedBytes;
                    // The archive is created with leaveOpen true and disposed before ToArray, so
                    // its closing records are in the stream while the MemoryStream stays readable.
                    using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        // Directory.GetFiles lists only the folder's top level, so files in
                        // subfolders are not archived, and each entry is named by the file name
                        // alone.
                        foreach (string file in Directory.GetFiles(_tempProjectFolder))
                        {
                            archive.CreateEntryFromFile(file, Path.GetFileName(file));
                        }
                    }
                    ms.Position = 0;
                    // The whole zip is encrypted as one byte array, and the result replaces the
                    // .dika file in a single WriteAllBytes call.
                    encryptedBytes = Encrypt(ms.ToArray(), "DIKA_ARCHIVE_PASSWORD");
                    File.WriteAllBytes(_currentDikaPath, encryptedBytes);
                }

                // The flag is cleared only after the write succeeds, and listeners are told so
                // they can update any unsaved-changes display.
                _isModified = false;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception)
            {
                // Any failure is reported to the caller only as false, with no message, and the
                // earlier JSON files may already have been rewritten.
                return false;
            }
        }

        /// <summary>
        /// Builds a new .dika at dikaPath in a temporary folder and then opens it with
        /// LoadFromDika. If the build fails, an error box is shown and the viewer stays on its
        /// current document.
        /// </summary>
        public void SaveAsNewDika(string dikaPath)
        {
            if (_document == null) return;

            // Создаём временную папку
            string tempBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                            "PelsaTor", "TempProjects");
            Directory.CreateDirectory(tempBase);
            // A new GUID gives each export its own folder under
            // LocalApplicationData\PelsaTor\TempProjects, so two exports do not mix their files.
            string projectId = Guid.NewGuid().ToString();
            string tempFolder = Path.Combine(tempBase, projectId);
            Directory.CreateDirectory(tempFolder);

            try
            {
                string tempPdfPath = Path.Combine(tempFolder, "document.pdf");

                // Создаём PDF для нового проекта
                if (!IsDikaProject && !string.IsNullOrEmpty(_document.FilePath) && File.Exists(_document.FilePath))
                {
                    // This branch runs for a plain PDF that exists on disk. A .dika project, an
                    // unsaved document or a missing file goes to the else branch and gets a blank
                    // page.
                    try
                    {
                        // The source is opened in Import mode with the pending password, or an
                        // empty one, and each page is copied into a new PdfSharp document, which
                        // is saved as document.pdf.
                        using (var srcDoc = PdfReader.Open(_document.FilePath, _pendingPdfPassword ?? "", PdfDocumentOpenMode.Import))
                        using (var destDoc = new PdfSharp.Pdf.PdfDocument())
                        {
                            for (int i = 0; i < srcDoc.PageCount; i++)
                                destDoc.AddPage(srcDoc.Pages[i]);
                            destDoc.Save(tempPdfPath);
                        }
                    }
                    catch
                    {
                        // If PdfSharp cannot open or copy the file, the original bytes are copied
                        // unchanged, so the project still holds the PDF.
                        File.Copy(_document.FilePath, tempPdfPath, true);
                    }
                }
                else
                {
                    // The fallback PDF has one page of 595 by 842 points, which is the A4 size.
                    using (var destDoc = new PdfSharp.Pdf.PdfDocument())
                    {
                        var page = destDoc.AddPage();
                        page.Width = XUnit.FromPoint(595);
                        page.Height = XUnit.FromPoint(842);
                        destDoc.Save(tempPdfPath);
                    }
                }

                // Сохраняем данные
                string originalFilePath = _document.FilePath;
                // The document's path is pointed at the temporary PDF while the data is saved, so
                // the saves that go by that path write into the temporary folder. The real path is
                // restored right after.
                _document.FilePath = tempPdfPath;
                _document.SaveAnnotationsToJson();
                SaveHistoryToJson();
                _formulaStorage?.Save();
                _chemFormulaStorage?.Save();
                _document.Metadata.Save(tempPdfPath);
                // If one of the saves above throws, the catch returns before this line, and
                // FilePath keeps the temporary path.
                _document.FilePath = originalFilePath;

                // Создаём архив
                using (var ms = new MemoryStream())
                {
                    byte[] encryptedBytes;
                    // The zip, encrypt and write steps match SaveCurrentToDika, but here they read
                    // from the temporary folder and write to the chosen path.
                    using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        foreach (string file in Directory.GetFiles(tempFolder))
                            archive.CreateEntryFromFile(file, Path.GetFileName(file));
                    }
                    ms.Position = 0;
                    encryptedBytes = Encrypt(ms.ToArray(), "DIKA_ARCHIVE_PASSWORD");
                    File.WriteAllBytes(dikaPath, encryptedBytes);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ошибка при создании .dika: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally
            {
                // The temporary folder is deleted on success and on failure. An error while
                // deleting is ignored, so cleanup never replaces the real result.
                try { Directory.Delete(tempFolder, true); } catch { }
            }

            // This is reached only when the archive was written, because the catch returns first,
            // and it switches the viewer to the new project.
            LoadFromDika(dikaPath);
        }
        /// <summary>
        /// Draws a thumbnail of one page: a dark background, a white page centred at
        /// THUMBNAIL_ZOOM_FACTOR, the rendered page image, and the page's annotations on top.
        /// </summary>
        public Image GetThumbnailForPage(int pageNumber)
        {
            // _zoom and _currentPage are saved here because DrawAnnotations reads them. Both are
            // set for the thumbnail page and restored at the end.
            float oldZoom = _zoom;
            int originalPage = _currentPage;
            Bitmap bmp = new Bitmap(THUMBNAIL_WIDTH, THUMBNAIL_HEIGHT);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(50, 50, 50));
                // Получаем реальные размеры страницы
                float pageWidth = 595f;
                float pageHeight = 842f;
                // Page size comes from metadata first, then from the renderer, then from the
                // default 595 by 842 when neither has the page.
                var pageSize = _document?.Metadata?.GetPageSize(pageNumber);
                if (pageSize != null)
                {
                    pageWidth = pageSize.Width;
                    pageHeight = pageSize.Height;
                }
                else if (_renderer != null && pageNumber < _renderer.PageCount)
                {
                    SizeF actual = _renderer.GetPageSize(pageNumber);
                    pageWidth = actual.Width;
                    pageHeight = actual.Height;
                }
                float scaledW = pageWidth * THUMBNAIL_ZOOM_FACTOR;
                float scaledH = pageHeight * THUMBNAIL_ZOOM_FACTOR;
                // The page is centred in the thumbnail box. For example, a scaled width of 100 in
                // a 120-wide box gives left = 10. A page wider than the box gives a negative
                // offset and is clipped on both sides.
                float left = (THUMBNAIL_WIDTH - scaledW) / 2f;
                float top = (THUMBNAIL_HEIGHT - scaledH) / 2f;
                g.FillRectangle(Brushes.White, left, top, scaledW, scaledH);
                if (_renderer != null && pageNumber < _renderer.PageCount)
                {
                    // The renderer is given the thumbnail zoom, so the bitmap it returns is
                    // already about the size of the white rectangle it is drawn into.
                    _zoom = THUMBNAIL_ZOOM_FACTOR;
                    using (Bitmap pageBmp = _renderer.RenderPage(pageNumber, _zoom))
                    {
                        g.DrawImage(pageBmp, left, top, scaledW, scaledH);
                    }
                }
                // DrawAnnotations draws for _currentPage at _zoom, so both are switched to the
                // thumbnail page and scale. The translate moves page coordinates to the page's
                // corner inside the thumbnail.
                _currentPage = pageNumber;
                _zoom = THUMBNAIL_ZOOM_FACTOR;
                var state = g.Save();
                g.TranslateTransform(left, top); // аннотации рисуются в координатах страницы
                DrawAnnotations(g);
                g.Restore(state);
                // The viewer's real zoom and page are restored, so making a thumbnail does not
                // change what the main view shows.
                _zoom = oldZoom;
                _currentPage = originalPage;
            }
            return bmp;
        }
        /// <summary>
        /// Returns the page to show when a requested page is inactive. It uses the page manager's
        /// first page, then the lowest active index, and 0 when no page is active.
        /// </summary>
        private int GetFirstActivePage()
        {
            if (_pageManager != null)
            {
                var ordered = _pageManager.GetPagesInOrder();
                if (ordered.Count > 0) return ordered[0];
            }
            // fallback
            for (int i = 0; i < _document.TotalPages; i++)
                if (_document.IsPageActive(i)) return i;
            return 0;
        }
        public string GetCurrentDocumentPath()
        {
            return _document?.FilePath;
        }
        /// <summary>
        /// Returns the .dika path for a project with a known archive path. Otherwise it returns the
        /// document's file path, or null when there is no document.
        /// </summary>
        public string GetProjectFilePath()
        {
            if (IsDikaProject && !string.IsNullOrEmpty(_currentDikaPath))
                return _currentDikaPath;
            return _document?.FilePath;
        }
        public string GetProjectBaseName()
        {
            if (IsDikaProject && !string.IsNullOrEmpty(_currentDikaPath))
                return Path.GetFileNameWithoutExtension(_currentDikaPath);
            // Path.GetFileNameWithoutExtension returns null for a null path, so a viewer with no
            // document falls back to the name "Документ".
            return Path.GetFileNameWithoutExtension(_document?.FilePath) ?? "Документ";
        }
        /// <summary>
        /// Records a new archive path, for example after the project file is renamed or moved. Null
        /// or empty input is ignored.
        /// </summary>
        public void UpdateDikaPath(string newPath)
        {
            if (!string.IsNullOrEmpty(newPath))
            {
                _currentDikaPath = newPath;
                // Listeners are notified through ModifiedStateChanged even though _isModified is
                // not changed here.
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Shows a page by its index in the document. It does nothing with no document, no pages or
        /// an index outside 0..TotalPages-1.
        /// </summary>
        public void GoToPage(int pageNumber)
        {
            if (_document == null || _document.TotalPages == 0) return;
            if (pageNumber < 0 || pageNumber >= _document.TotalPages) return;
            // An inactive page is replaced by the first active one. For example, asking for hidden
            // page 3 when page 0 leads shows page 0.
            if (!_document.IsPageActive(pageNumber))
                pageNumber = GetFirstActivePage();
            // Navigating to the page already shown does not re-render it or raise PageChanged,
            // ThumbnailsChanged or any other event.
            if (pageNumber != _currentPage)
            {
                _currentPage = pageNumber;
                // The A4 frame is stored in page coordinates, so it is hidden and cleared on a
                // page change instead of being carried over to the new page.
                _a4FrameVisible = false;
                _a4FrameInPdf = RectangleF.Empty;
                RenderCurrentPage();
                PageChanged?.Invoke(this, _currentPage);
                ThumbnailsChanged?.Invoke(this, EventArgs.Empty);

            }
        }
        public void NotifyThumbnailsChanged()
        {
            ThumbnailsChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Renders _currentPage at _zoom into the picture box. With no document or no pages it
        /// clears the viewer, and a rendering error shows a message and clears it too.
        /// </summary>
        public void RenderCurrentPage()
        {
            // Link rectangles belong to the page that was shown, so they are cleared before any
            // new page is drawn.
            _linkRects.Clear();
            if (_document == null || _document.TotalPages == 0)
            {
                ClearViewer();
                return;
            }

            try
            {

                Bitmap newPage;
                // A page index at or past the renderer's page count, such as a page added to the
                // project but not in the PDF, gets a placeholder bitmap instead.
                if (_renderer != null && _currentPage < _renderer.PageCount)
                {
                    newPage = _renderer.RenderPage(_currentPage, _zoom);
                }
                else
                {
                    // Пустая страница
                    newPage = CreateEmptyPageBitmap();
                }
                // The old displayed image is disposed before it is replaced, so repeated renders
                // do not keep old bitmaps alive.
                _pictureBox.Image?.Dispose();
                _pictureBox.Image = newPage;
                _pictureBox.Size = newPage.Size;
                if (_document != null)
                {
                    // The new bitmap is displayed and also stored in RenderedPages for this page,
                    // and the bitmap cached there before is disposed first.
                    if (_document.RenderedPages.ContainsKey(_currentPage))
                        _document.RenderedPages[_currentPage]?.Dispose();
                    _document.RenderedPages[_currentPage] = newPage;
                }

                _pictureBox.Image = newPage; // ← фиксируем итоговое состояние
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ошибка рендеринга: " + ex.Message, "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ClearViewer();
            }
        }
        /// <summary>
        /// Builds the placeholder for a page the renderer cannot draw: a white page with a grey
        /// border and a centred "Новая страница" caption.
        /// </summary>
        private Bitmap CreateEmptyPageBitmap()
        {
            // Получаем размеры страницы
            float pageWidth, pageHeight;
            // The size comes from this page's metadata, then from the renderer's first page, then
            // from the A4 default of 595 by 842 points.
            var pageSize = _document?.Metadata?.GetPageSize(_currentPage);
            if (pageSize != null)
            {
                pageWidth = pageSize.Width;
                pageHeight = pageSize.Height;
            }
            else if (_renderer != null && _renderer.PageCount > 0)
            {
                SizeF actualSize = _renderer.GetPageSize(0);
                pageWidth = actualSize.Width;
                pageHeight = actualSize.Height;
            }
            else
            {
                pageWidth = 595f;
                pageHeight = 842f;
            }

            // Sizes are truncated to whole pixels. For example, at zoom 1.5 the A4 default becomes
            // 892 by 1263.
            int width = (int)(pageWidth * _zoom);
            int height = (int)(pageHeight * _zoom);
            var bmp = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                // Рисуем рамку
                using (var pen = new Pen(Color.LightGray, 2))
                    g.DrawRectangle(pen, 0, 0, width - 1, height - 1);
                // Рисуем текст "Новая страница"
                using (var font = new Font("Arial", 20, FontStyle.Italic))
                using (var brush = new SolidBrush(Color.FromArgb(200, 200, 200)))
                {
                    string text = "Новая страница";
                    var size = g.MeasureString(text, font);
                    g.DrawString(text, font, brush, (width - size.Width) / 2, (height - size.Height) / 2);
                }
            }
            return bmp;
        }
        /// <summary>
        /// Returns the active pages in viewing order. It uses the page manager when present, then
        /// the metadata PageOrder filtered to active pages, and as a last resort every index from 0
        /// to TotalPages-1.
        /// </summary>
        private List<int> GetActivePagesInOrder()
        {
            if (_pageManager != null)
                return _pageManager.GetPagesInOrder();

            // fallback
            if (_document != null && _document.Metadata?.PageOrder != null)
                return _document.Metadata.PageOrder.Where(p => _document.IsPageActive(p)).ToList();
            // This last fallback does not check IsPageActive, so every index is listed.
            return Enumerable.Range(0, TotalPages).ToList();
        }
        /// <summary>
        /// Steps by position in the ordered list, not by index plus one, so a reordered document is
        /// walked in its displayed order.
        /// </summary>
        public void NextPage()
        {
            var ordered = GetActivePagesInOrder();
            if (ordered.Count == 0) return;
            // If the current page is not in the list, IndexOf returns -1 and the step goes to the
            // first ordered page. On the last page nothing happens.
            int currentIndex = ordered.IndexOf(_currentPage);
            if (currentIndex < ordered.Count - 1)
                GoToPage(ordered[currentIndex + 1]);
        }

        /// <summary>
        /// Mirror of NextPage. If the current page is missing from the list, -1 fails the test and
        /// nothing happens, and on the first page nothing happens either.
        /// </summary>
        public void PrevPage()
        {
            var ordered = GetActivePagesInOrder();
            if (ordered.Count == 0) return;
            int currentIndex = ordered.IndexOf(_currentPage);
            if (currentIndex > 0)
                GoToPage(ordered[currentIndex - 1]);
        }
        /// <summary>
        /// Changes the zoom and keeps a visible A4 frame at the same spot on screen. Zoom values of
        /// zero or less, or within 0.0001 of the current zoom, are ignored.
        /// </summary>
        public void SetZoom(float zoom)
        {
            if (zoom <= 0) return;
            float oldZoom = _zoom;
            if (Math.Abs(oldZoom - zoom) < 0.0001f) return;

            // Запоминаем экранный квадрат (в координатах pictureBox) ДО изменения масштаба
            Rectangle oldScreenFrame = Rectangle.Empty;
            // The frame is stored in page units, so its on-screen rectangle is taken at the old
            // zoom before _zoom changes.
            if (_a4FrameVisible && !_a4FrameInPdf.IsEmpty)
            {
                oldScreenFrame = new Rectangle(
                    (int)(_a4FrameInPdf.X * oldZoom),
                    (int)(_a4FrameInPdf.Y * oldZoom),
                    (int)(_a4FrameInPdf.Width * oldZoom),
                    (int)(_a4FrameInPdf.Height * oldZoom)
                );
            }

            // The page is rendered again at the new zoom before the frame is recomputed, because
            // RenderCurrentPage also resizes the picture box.
            _zoom = zoom;
            RenderCurrentPage();  // обновляет изображение и размер _pictureBox

            // Пересчитываем квадрат по его старому экранному положению
            if (!oldScreenFrame.IsEmpty)
            {
                // Получаем размеры A4 в пикселях при новом зуме (концептуально)
                float w = GetA4FrameWidthPx(_a4FrameLandscape) / _zoom;
                float h = GetA4FrameHeightPx(_a4FrameLandscape) / _zoom;
                // The old screen position is divided by the new zoom, so the frame stays where it
                // was on screen. For example, X = 100 at zoom 1 is 100 px, and at zoom 2 it
                // becomes X = 50. The size is rebuilt from the A4 pixel size, not scaled.
                _a4FrameInPdf = new RectangleF(
                    oldScreenFrame.X / _zoom,
                    oldScreenFrame.Y / _zoom,
                    w,
                    h
                );
                _pictureBox.Invalidate();
            }

            // The grid is drawn in page space, so it only needs a repaint to follow the new zoom.
            if (_gridVisible) _pictureBox.Invalidate();

            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }
        public void SetHighlightColor(Color color) => _currentHighlightColor = color;
        /// <summary>
        /// Starts the gesture for the active mode. The branches are tested in a fixed order and
        /// each one returns, so the earlier ones win. For example, a plain click on a link
        /// annotation navigates even inside the A4 frame.
        /// </summary>
        private void PictureBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (_a4FrameVisible && !_a4FrameInPdf.IsEmpty)
                this.Focus(); // восстанавливаем фокус на PdfViewer для WndProc

            
            // OCR selection and screenshot capture come first and take any left click, whatever
            // modifiers or other modes are set.
            if (_ocrSelectionMode && e.Button == MouseButtons.Left)
            {
                _ocrSelectionStart = e.Location;
                _ocrSelectionRect = new Rectangle(e.Location, new Size(0, 0));
                _isSelecting = true;
                return;
            }

            if (_screenshotMode && e.Button == MouseButtons.Left)
            {
                _isSelecting = true;
                _selectionStart = e.Location;
                _screenshotRect = new Rectangle(e.Location, new Size(0, 0));
                return;
            }

            // 1. Переход по гиперссылке на страницу проекта
            if (e.Button == MouseButtons.Left &&
                ModifierKeys == Keys.None &&
                !_lineMode && !_penMode && !_shapeMode && !_imageMode && !_textEditMode && !_waitingForNotePlacement)
            {
                // Проверяем, попали ли на аннотацию типа Text с LinkDestination
                PointF pdfPos = GetPdfPointFromMouse(e.Location);
                // The mouse point is converted to page coordinates, and the first text annotation
                // on this page that has a link and contains the point is used.
                var navAnnotation = _document?.Annotations.FirstOrDefault(a =>
                    a.PageNumber == _currentPage &&
                    a.Type == AnnotationType.Text &&
                    !string.IsNullOrEmpty(a.LinkDestination) &&
                    a.Bounds.Contains(pdfPos));
                if (navAnnotation != null)
                {
                    NavigateToAnnotation(navAnnotation.LinkDestination);
                    return; // не обрабатываем дальше (не выделяем)
                }
            }

            // --- Shift+ЛКМ ---
            if (e.Button == MouseButtons.Left && (ModifierKeys & Keys.Shift) == Keys.Shift
                && !_lineMode && !_penMode && !_shapeMode && !_imageMode && !_textEditMode
                && !_waitingForNotePlacement && !_isMagnifierActive && !_ocrSelectionMode && !_screenshotMode)
            {
                // A Shift+left click is only passed on as an event, with no drawing mode active,
                // and nothing else happens here.
                ShiftLmbOnImage?.Invoke(this, EventArgs.Empty);
                return;
            }

            // --- Резайн / Перемещение выделенной аннотации (Ctrl+ЛКМ) ---
            if (ModifierKeys == Keys.Control && e.Button == MouseButtons.Left)
            {
                // ========== РЕЖИМ ВЫДЕЛЕНИЯ ==========
                if (!_annotationSelectionMode)
                {
                    // Ctrl+left click switches to selection mode. The other modes are reset only
                    // on entry, so later Ctrl clicks keep the selection mode.
                    ResetAllModes();
                    _annotationSelectionMode = true;
                }
                // Screen pixels are divided by zoom to get page units. For example, e.X = 300 at
                // zoom 1.5 gives X = 200.
                PointF pdfPoint = new PointF((float)e.X / _zoom, (float)e.Y / _zoom);
                // Items under the point are sorted by area and the smallest wins, so a small note
                // lying on a large shape can still be picked.
                var candidates = _selectableItems
                    .Where(item => item.PageNumber == _currentPage && item.Bounds.Contains(pdfPoint))
                    .OrderBy(item => item.Bounds.Width * item.Bounds.Height)
                    .ToList();
                if (candidates.Count > 0)
                {
                    _selectedItem = candidates[0];
                    _originalAnnotationBounds = _selectedItem.Bounds;
                    _dragAnnotationStartPoint = e.Location;

                    // Проверяем, попали ли в ручку ресайза
                    _currentResizeHandle = GetAnnotationResizeHandle(_selectedItem.Bounds, e.Location);
                    // A press on a resize handle starts a resize. A press elsewhere on the item
                    // starts a move, and the cursor shows which one.
                    if (_currentResizeHandle != AnnotationResizeHandle.None)
                    {
                        _isResizingAnnotation = true;
                        _isDraggingAnnotation = false;
                        // Меняем курсор в соответствии с ручкой
                        this.Cursor = GetAnnotationResizeCursor(_currentResizeHandle);
                    }
                    else
                    {
                        _isDraggingAnnotation = true;
                        _isResizingAnnotation = false;
                        this.Cursor = Cursors.SizeAll;
                    }
                    // All items under the point are passed to listeners, not only the chosen one.
                    AnnotationSelectionRequested?.Invoke(this, candidates);
                }
                else
                {
                    // A Ctrl click on empty space is passed on as an event and also clears the
                    // selection and any drag state.
                    CtrlLmbOnImage?.Invoke(this, EventArgs.Empty);
                    _selectedItem = null;
                    _isDraggingAnnotation = false;
                    _isResizingAnnotation = false;
                    _pictureBox.Invalidate();
                    SelectionCleared?.Invoke(this, EventArgs.Empty);
                }
                return;
            }

            // --- Перетаскивание содержимого A4 (ЛКМ) ---
            if (e.Button == MouseButtons.Left && _a4FrameVisible && !_a4FrameInPdf.IsEmpty
                && ModifierKeys == Keys.None
                && !_lineMode && !_penMode && !_shapeMode && !_imageMode && !_textEditMode
                && !_waitingForNotePlacement && !_isMagnifierActive && !_ocrSelectionMode
                && !_screenshotMode && !_annotationSelectionMode)
            {
                // The frame is changed from page units to picture-box pixels for the hit test,
                // with each value truncated to a whole pixel.
                Rectangle screenFrame = new Rectangle(
                    (int)(_a4FrameInPdf.X * _zoom),
                    (int)(_a4FrameInPdf.Y * _zoom),
                    (int)(_a4FrameInPdf.Width * _zoom),
                    (int)(_a4FrameInPdf.Height * _zoom)
                );
                if (screenFrame.Contains(e.Location))
                {
                    // Начинаем перетаскивание A4-рамки
                    _isDraggingA4Content = true;
                    // The drag start is taken in screen coordinates because the picture box itself
                    // moves during the drag, which would shift its local coordinates.
                    _dragA4StartScreenPoint = _pictureBox.PointToScreen(e.Location);
                    _dragA4StartFrame = _a4FrameInPdf;
                    _dragA4StartPictureLocation = _pictureBox.Location;
                    
                    this.Cursor = Cursors.SizeAll; // курсор перетаскивания
                    return;
                }
            }

            // --- Лупа ---
            if (_isMagnifierActive && e.Button == MouseButtons.Left)
            {
                // The magnifier only records the drag start here, and MouseUp zooms to the
                // rectangle.
                _isSelecting = true;
                _selectionStart = e.Location;
                _currentSelection = Rectangle.Empty;
                return;
            }

            // --- Линия ---
            if (_lineMode)
            {
                // A line is stored in screen pixels at the press and finished on release by
                // ProcessLineAnnotation.
                _lineStartPoint = e.Location;
                return;
            }

            // --- Карандаш ---
            if (_penMode)
            {
                // The pen records its points in page units from the first one on, so a stroke
                // stays correct after a zoom change.
                _isPenDrawing = true;
                _currentPenStroke.Clear();
                PointF pdfPoint = new PointF(e.X / _zoom, e.Y / _zoom);
                _currentPenStroke.Add(pdfPoint);
                return;
            }

            // --- Фигура ---
            if (_shapeMode)
            {
                _isSelecting = true;
                _selectionStart = e.Location;
                _currentSelection = new Rectangle(e.Location, new Size(0, 0));
                return;
            }

            // --- Текстовое выделение (без модификаторов) ---
            if (_highlightMode && !_lineMode && !_penMode && !_shapeMode && !_imageMode)
            {
                // Highlight selection is tested last, so it runs only when no drawing mode took
                // the press.
                _isSelecting = true;
                _selectionStart = e.Location;
                _currentSelection = new Rectangle(e.Location, new Size(0, 0));
                return;
            }
        }

        /// <summary>
        /// Updates the gesture started in MouseDown. Each branch returns after its update, except
        /// the A4 cursor hover check, which lets later branches run.
        /// </summary>
        private void PictureBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDraggingA4Content)
            {
                // Смещение мыши в экранных координатах с момента нажатия
                Point curScreen = _pictureBox.PointToScreen(e.Location);
                // The offsets are measured against the screen point from the press, not the
                // previous move, so they give the total drag since MouseDown.
                int dx = curScreen.X - _dragA4StartScreenPoint.X;
                int dy = curScreen.Y - _dragA4StartScreenPoint.Y;

                // Ничего не делаем, если лёгкая дрожь (меняется меньше 1 px)
                if (dx == 0 && dy == 0 && _lastDragDx == 0 && _lastDragDy == 0)
                    return;

                // A zero offset is skipped only when the last one was zero too, so a move back to
                // the start point is still applied.
                _lastDragDx = dx;
                _lastDragDy = dy;

                // 1. Фон прокручивается программно — изображение остаётся «зафиксированным»
                _panel.AutoScrollPosition = new Point(
                    -(_dragA4StartPictureLocation.X + dx),
                    -(_dragA4StartPictureLocation.Y + dy)
                );

                // 2. A4-рамка смещается в обратную сторону мыша — она всегда на мыше
                int actualPicOffsetX = _pictureBox.Location.X - _dragA4StartPictureLocation.X;
                // The panel may clamp the requested scroll at its limits, so the frame shift comes
                // from the picture box's real position. For example, a 30 px move at zoom 2 moves
                // the frame back by 15 page units.
                int actualPicOffsetY = _pictureBox.Location.Y - _dragA4StartPictureLocation.Y;
                float newFrameX = _dragA4StartFrame.X - (float)actualPicOffsetX / _zoom;
                float newFrameY = _dragA4StartFrame.Y - (float)actualPicOffsetY / _zoom;

                // Ограничение по размерам страницы
                PageSizeInfo pageSize = _document?.Metadata?.GetPageSize(_currentPage);
                if (pageSize != null)
                {
                    // The frame is clamped inside the page when the metadata knows its size.
                    // Without that size it can move past the page edges.
                    newFrameX = Math.Max(0, Math.Min(pageSize.Width - _dragA4StartFrame.Width, newFrameX));
                    newFrameY = Math.Max(0, Math.Min(pageSize.Height - _dragA4StartFrame.Height, newFrameY));
                }

                _a4FrameInPdf = new RectangleF(newFrameX, newFrameY,
                                               _dragA4StartFrame.Width, _dragA4StartFrame.Height);
                _pictureBox.Invalidate();
                return;
            }

            // The cursor changes only when no modifier or drawing gesture is active. SizeAll is
            // reset to Default only if this code had set it, so other cursors stay as they are.
            if (_a4FrameVisible && !_a4FrameInPdf.IsEmpty && ModifierKeys == Keys.None
                && !_isSelecting && !_isPenDrawing && !_annotationSelectionMode && !_lineMode && !_penMode && !_shapeMode)
            {
                Rectangle screenFrame = new Rectangle(
                    (int)(_a4FrameInPdf.X * _zoom),
                    (int)(_a4FrameInPdf.Y * _zoom),
                    (int)(_a4FrameInPdf.Width * _zoom),
                    (int)(_a4FrameInPdf.Height * _zoom)
                );
                if (screenFrame.Contains(e.Location))
                    this.Cursor = Cursors.SizeAll;
                else if (this.Cursor == Cursors.SizeAll)
                    this.Cursor = Cursors.Default;
            }

            // The OCR, screenshot and magnifier branches all build a normalised rectangle from the
            // start point and the cursor, so dragging up or left still gives a positive width and
            // height.
            if (_ocrSelectionMode && _isSelecting)
            {
                int left = Math.Min(_ocrSelectionStart.X, e.X);
                int top = Math.Min(_ocrSelectionStart.Y, e.Y);
                int width = Math.Abs(_ocrSelectionStart.X - e.X);
                int height = Math.Abs(_ocrSelectionStart.Y - e.Y);
                _ocrSelectionRect = new Rectangle(left, top, width, height);
                _pictureBox.Invalidate();
                return;
            }

            if (_screenshotMode && _isSelecting)
            {
                _screenshotRect = new Rectangle(Math.Min(_selectionStart.X, e.X), Math.Min(_selectionStart.Y, e.Y),
                                                Math.Abs(_selectionStart.X - e.X), Math.Abs(_selectionStart.Y - e.Y));
                _pictureBox.Invalidate();
                return;
            }

            if (_isMagnifierActive && _isSelecting)
            {
                _currentSelection = new Rectangle(Math.Min(_selectionStart.X, e.X), Math.Min(_selectionStart.Y, e.Y),
                                                  Math.Abs(_selectionStart.X - e.X), Math.Abs(_selectionStart.Y - e.Y));
                _pictureBox.Invalidate();
                return;
            }

            // In selection mode, moving without a drag or resize only updates the cursor over the
            // resize handles.
            if (_annotationSelectionMode && _selectedItem != null)
            {
                if (_isDraggingAnnotation)
                {
                    // The offset is taken from the press point and added to the bounds saved at
                    // the press, so rounding does not add up over many moves.
                    float dxPdf = (e.X - _dragAnnotationStartPoint.X) / _zoom;
                    float dyPdf = (e.Y - _dragAnnotationStartPoint.Y) / _zoom;
                    _selectedItem.Bounds = new RectangleF(
                        _originalAnnotationBounds.X + dxPdf,
                        _originalAnnotationBounds.Y + dyPdf,
                        _originalAnnotationBounds.Width,
                        _originalAnnotationBounds.Height);
                    _pictureBox.Invalidate();
                    AnnotationPositionChanged?.Invoke(this, EventArgs.Empty);
                    return;
                }
                else if (_isResizingAnnotation)
                {
                    ResizeAnnotation(e.Location);
                    _pictureBox.Invalidate();
                    AnnotationPositionChanged?.Invoke(this, EventArgs.Empty);
                    return;
                }
                else
                {
                    var handle = GetAnnotationResizeHandle(_selectedItem.Bounds, e.Location);
                    this.Cursor = (handle != AnnotationResizeHandle.None ? GetAnnotationResizeCursor(handle) : Cursors.Default);
                    return;
                }
            }

            if (_lineMode && _lineStartPoint.HasValue)
            {
                _pictureBox.Invalidate();
                return;
            }

            // Each move adds one page-unit point. Smoothing waits until MouseUp.
            if (_penMode && _isPenDrawing)
            {
                PointF pdfPoint = new PointF((float)e.X / _zoom, (float)e.Y / _zoom);
                _currentPenStroke.Add(pdfPoint);
                _pictureBox.Invalidate();
                return;
            }

            // Highlight selection uses the shared _isSelecting flag. The magnifier, OCR and
            // screenshot branches above return first, so this applies to the other selections.
            if (_isSelecting)
            {
                _currentSelection = new Rectangle(
                    Math.Min(_selectionStart.X, e.X), Math.Min(_selectionStart.Y, e.Y),
                    Math.Abs(_selectionStart.X - e.X), Math.Abs(_selectionStart.Y - e.Y)
                );
                _pictureBox.Invalidate();
                return;
            }
        }

        /// <summary>
        /// Commits the gesture started in MouseDown. After an annotation drag or resize it does not
        /// return, so the later resets and mode branches also run.
        /// </summary>
        private void PictureBox_MouseUp(object sender, MouseEventArgs e)
        {
            // --- Завершение перетаскивания A4-рамки ---
            if (_isDraggingA4Content)
            {
                _isDraggingA4Content = false;
                // The stored deltas are cleared so the next drag's still check starts from zero.
                _lastDragDx = 0; // ← ✅ Обязательно обнуляем накопленные дельты
                _lastDragDy = 0; // ← ✅
                _pictureBox.Invalidate();
                return;
            }

            // --- Завершение лупы ---
            if (_isMagnifierActive && _isSelecting)
            {
                _isSelecting = false;
                // Only a selection wider and taller than 5 pixels zooms, so a plain click does not
                // zoom.
                if (_currentSelection.Width > 5 && _currentSelection.Height > 5)
                    ZoomToSelection(_currentSelection);
                _currentSelection = Rectangle.Empty;
                _pictureBox.Invalidate();
                return;
            }

            // --- Завершение перемещения/ресайза выделенной аннотации ---
            if (_annotationSelectionMode && _selectedItem != null)
            {
                if (_isDraggingAnnotation || _isResizingAnnotation)
                {
                    RectangleF oldBounds = _originalAnnotationBounds;
                    // The new bounds are written back through ApplyBounds. Pen strokes and lines
                    // also store their own points, so those points are moved by the same offset.
                    _selectedItem.ApplyBounds(_selectedItem.Bounds);

                    var anno = _selectedItem as AnnotationSelectable;
                    if (anno != null)
                    {
                        var a = anno.GetAnnotation();
                        if (a != null)
                        {
                            // The offset is in page units. For example, bounds moved from X = 40
                            // to X = 55 shift every point by 15.
                            float dxPdf = _selectedItem.Bounds.X - oldBounds.X;
                            float dyPdf = _selectedItem.Bounds.Y - oldBounds.Y;

                            if (anno.TypeHint == AnnotationType.PenStroke && a.PenPoints != null)
                            {
                                for (int i = 0; i < a.PenPoints.Count; i++)
                                {
                                    var pt = a.PenPoints[i];
                                    a.PenPoints[i] = new PointF(pt.X + dxPdf, pt.Y + dyPdf);
                                }
                                _document.SaveAnnotationsToJson();
                            }
                            else if (anno.TypeHint == AnnotationType.Line)
                            {
                                // Line endpoints are Point values, so the shifted coordinates are
                                // truncated to integers.
                                a.StartPoint = new Point((int)(a.StartPoint.X + dxPdf), (int)(a.StartPoint.Y + dyPdf));
                                a.EndPoint = new Point((int)(a.EndPoint.X + dxPdf), (int)(a.EndPoint.Y + dyPdf));
                                _document.SaveAnnotationsToJson();
                            }
                        }
                    }
                    // The page is rendered again and the document marked modified after any drag
                    // or resize, even for item types whose points were not changed here.
                    RenderCurrentPage();
                    _isModified = true;
                    ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                }
            }

            // A small OCR rectangle of 5 pixels or less on a side is discarded. A larger one is
            // kept and drawn.
            if (_ocrSelectionMode && _isSelecting)
            {
                _isSelecting = false;
                if (_ocrSelectionRect.Width > 5 && _ocrSelectionRect.Height > 5)
                {
                    _pictureBox.Invalidate();
                }
                else
                {
                    _ocrSelectionRect = Rectangle.Empty;
                }

                this.Cursor = Cursors.Default;
                return;
            }

            if (_screenshotMode && _isSelecting)
            {
                _isSelecting = false;
                _pictureBox.Invalidate(); // отрисовать скриншотную рамку
                return;
            }

            // These resets run for every release that gets this far, and they end any annotation
            // drag or resize.
            _isDraggingAnnotation = false;
            _isResizingAnnotation = false;
            _currentResizeHandle = AnnotationResizeHandle.None;
            this.Cursor = Cursors.Default;

            if (_lineMode && _lineStartPoint.HasValue)
            {
                ProcessLineAnnotation(e.Location);
            }
            else
            {
                // A stroke needs at least two points, so a single click in pen mode makes no
                // annotation.
                if (_penMode && _isPenDrawing && _currentPenStroke.Count > 1)
                {
                    // The raw points are smoothed with a Catmull-Rom spline using 8 segments and
                    // tension 0.5, and the annotation stores the smoothed points.
                    var curve = CatmullRomSpline(_currentPenStroke, segments: 8, tension: 0.5f);

                    var ann = new Annotation
                    {
                        PageNumber = _currentPage,
                        Type = AnnotationType.PenStroke,
                        Color = _penColor,
                        LineWidth = _penThickness,
                        CreatedAt = DateTime.Now,
                        PenPoints = curve
                    };

                    // Вычисляем границы по сглаженной кривой
                    if (curve.Count > 0)
                    {
                        float minX = curve.Min(p => p.X), maxX = curve.Max(p => p.X);
                        float minY = curve.Min(p => p.Y), maxY = curve.Max(p => p.Y);
                        // The bounds are the smoothed curve's extent grown by half the pen width
                        // on each side. For example, X from 10 to 50 with pen width 4 gives X = 8
                        // and width 44.
                        float halfPen = _penThickness / 2f;
                        ann.Bounds = new RectangleF(
                            minX - halfPen,
                            minY - halfPen,
                            (maxX - minX) + 2 * halfPen,
                            (maxY - minY) + 2 * halfPen
                        );
                    }
                    // The annotation is added and saved first, and then the matching history
                    // action is saved, so undo can refer to the stored annotation.
                    _document.Annotations.Add(ann);
                    _document.SaveAnnotationsToJson();
                    CurrentPageHistory.AddAction(new AddPenStrokeAction(this, _currentPage, curve, _penColor, _penThickness, ann));
                    SaveHistoryToJson();
                    _isPenDrawing = false;
                    _currentPenStroke.Clear();

                    RenderCurrentPage();

                    _isModified = true;
                    ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // Shapes need a box more than 5 pixels on each side. Otherwise a text selection of
                // the same size becomes a highlight.
                if (_shapeMode && _currentSelection.Width > 5 && _currentSelection.Height > 5)
                {
                    ProcessShapeAnnotation();
                }
                else if (_isSelecting && _currentSelection.Width > 5 && _currentSelection.Height > 5)
                {
                    ProcessHighlightAnnotation();
                }
                else
                {
                    _isSelecting = false;
                }
            }


            // Every path that gets this far ends the selection and repaints, so no drag rectangle
            // is left on screen.
            _isSelecting = false;
            _pictureBox.Invalidate();
        }
    }
}
