/*
 * Implements image and shape placement, tool-mode switching, the empty-view placeholder,
 * watermarking, new document and page creation, grid settings and an inline RichTextBox editor
 * that turns typed text into text annotations. Each Activate method first calls ResetAllModes,
 * then sets a single mode flag and stores its tool settings in fields; ProcessImageInsertion and
 * SaveTextFromEditor later read those fields to build annotations. Positions come in as
 * picture-box pixels and are divided by _zoom to get page units. A committed image or new text
 * block is added to _document.Annotations, saved to JSON, pushed onto CurrentPageHistory with the
 * history saved, re-rendered and reported through ModifiedStateChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Actions;
using PelsaTor.Models;
using PelsaTor.Services;
using PelsaTor.Forms;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        /// <summary>
        /// Places the pending image, centred on the mouse cursor, onto the current page using the
        /// size and border settings stored by ActivateImageMode. Any exception is shown to the user
        /// and image mode is ended, so one failed click does not leave the cross cursor armed.
        /// </summary>
        private void ProcessImageInsertion()
        {
            try
            {
                // Cursor.Position is in screen coordinates; PointToClient converts it to
                // picture-box pixels so that it matches the zoomed page bitmap.
                Point screenPos = _pictureBox.PointToClient(Cursor.Position);
                // Dividing by the zoom turns bitmap pixels into page units. For example, a cursor
                // at (400, 300) with _zoom 2 gives (200, 150).
                PointF viewPos = new PointF(screenPos.X / _zoom, screenPos.Y / _zoom);
                float displayWidth = _imageWidth;
                float displayHeight = _imageHeight;
                // Subtracts half the image size so the cursor lands at the image centre. With the
                // point (200, 150) and a 100 x 50 image, the top-left corner is (150, 125).
                PointF centeredPos = new PointF(viewPos.X - displayWidth / 2, viewPos.Y - displayHeight / 2);
                // The editor insert runs before the annotation is created, so an exception here
                // leaves both the annotation list and the history unchanged.
                _editor.InsertImage(_currentPage, centeredPos, _imagePath, displayWidth, displayHeight);
                var newImage = new Annotation
                {
                    PageNumber = _currentPage,
                    Bounds = new RectangleF(centeredPos.X, centeredPos.Y, displayWidth, displayHeight),
                    Color = Color.Transparent,
                    Text = PendingImageCaption ?? Path.GetFileName(_imagePath),
                    Type = AnnotationType.Image,
                    CreatedAt = DateTime.Now,
                    UseBorder = _imageUseBorder,
                    BorderColor = _imageBorderColor,
                    BorderWidth = _imageBorderWidth,
                    ImageData = _imageData
                };
                // The annotation keeps the caption, border settings and raw image bytes. It is
                // saved to JSON immediately, so the insertion is persisted even if the PDF is
                // never saved.
                _document.Annotations.Add(newImage);
                _document.SaveAnnotationsToJson();
                _imageMode = false;
                this.Cursor = Cursors.Default;
                // The undo action gets the same newImage instance that was added to the list, so
                // undoing can find and remove that exact entry.
                CurrentPageHistory.AddAction(new AddImageAction(this, _currentPage, centeredPos, _imagePath, displayWidth, displayHeight, newImage));
                RenderCurrentPage();
                SaveHistoryToJson();
                _isModified = true;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                RebuildSelectableList();
                ImageInserted?.Invoke(this, newImage);
            }
            catch (Exception ex)
            {
                // After an error only the mode and the cursor are reset. Whatever the editor did
                // before the exception is not rolled back here.
                CustomMessageBox.Show($"Ошибка вставки изображения: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _imageMode = false;
                this.Cursor = Cursors.Default;
            }
        }

        // ==================== ПУБЛИЧНЫЕ МЕТОДЫ ====================
        public void ActivateLineMode(Color color, float thickness, DashStyle dashStyle)
        {
            // Resetting first clears every other tool flag, so exactly one drawing mode is active
            // at a time.
            ResetAllModes();
            _lineMode = true;
            _lineColor = color;
            _lineThickness = thickness;
            _lineDashStyle = dashStyle;
            // Clearing the start point makes the next click begin a new line instead of joining an
            // earlier, unfinished one.
            _lineStartPoint = null;
            this.Cursor = Cursors.Cross;
        }
        public void ClearViewer()
        {
            try
            {
                // The previous page bitmap is disposed before a new placeholder bitmap replaces
                // it, so repeated clears do not accumulate GDI+ images.
                _pictureBox.Image?.Dispose();
                int viewWidth = _panel.ClientSize.Width;
                int viewHeight = _panel.ClientSize.Height;
                var settings = GetSettings();
                // A missing screen size in the settings (zero or negative) falls back to 1366 x
                // 768.
                int screenW = settings.ScreenWidthPx > 0 ? settings.ScreenWidthPx : 1366;
                int screenH = settings.ScreenHeightPx > 0 ? settings.ScreenHeightPx : 768;
                // If the panel has not been laid out yet (smaller than 300 px), the bitmap is
                // sized from the screen instead. With the default screen size this gives 1066 x
                // 658.
                if (viewWidth < 300) viewWidth = screenW - 300;
                if (viewHeight < 300) viewHeight = screenH - 110;
                var bmp = new Bitmap(viewWidth, viewHeight);
                using (var g = Graphics.FromImage(bmp))
                {
                    // Draws a grey background, a 24 x 24 document icon offset by
                    // EMPTY_VIEW_OFFSET_MAIN from the vertical centre, and a centred "no document
                    // open" message measured with the same font it is drawn with.
                    g.Clear(Color.FromArgb(200, 200, 200));
                    var icon = Properties.Resources.document;
                    g.DrawImage(icon, (viewWidth - icon.Width) / 2, viewHeight / 2 + EMPTY_VIEW_OFFSET_MAIN, 24, 24);
                    using (var font = new Font("Segoe UI", 16, FontStyle.Regular))
                    using (var brush = new SolidBrush(Color.FromArgb(128, 128, 128)))
                    {
                        string message = "Нет открытого документа";
                        SizeF size = g.MeasureString(message, font);
                        g.DrawString(message, font, brush, (viewWidth - size.Width) / 2, viewHeight / 2);
                    }
                    // The frame starts at EMPTY_VIEW_MARGIN, but its size is always the view size
                    // minus 80, independent of that constant.
                    using (var pen = new Pen(Color.FromArgb(128, 128, 128), 2))
                        g.DrawRectangle(pen, EMPTY_VIEW_MARGIN, EMPTY_VIEW_MARGIN, viewWidth - 80, viewHeight - 80);
                }
                // The picture box is resized to the bitmap so the scrolling panel shows the
                // placeholder at its full size.
                _pictureBox.Image = bmp;
                _pictureBox.Size = bmp.Size;
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка очистки: {ex.Message}", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// Arms image mode. The stored sizes are converted from screen pixels to points (72 per
        /// inch) so they match page units; for example, 200 px at 96 DPI becomes 200 * 72 / 96 =
        /// 150 points.
        /// </summary>
        public void ActivateImageMode(string imagePath, float widthPixels, float heightPixels, bool useBorder, Color borderColor, float borderWidthPixels, byte[] imageData = null)
        {
            ResetAllModes();
            _imageMode = true;
            _imagePath = imagePath;
            float currentDpi = _appSettings.GetScreenDPI();
            _imageWidth = widthPixels * 72f / currentDpi;
            _imageHeight = heightPixels * 72f / currentDpi;
            _imageUseBorder = useBorder;
            _imageBorderColor = borderColor;
            // The border width goes through the same pixel-to-point conversion, so borders keep
            // their on-screen thickness at the current DPI.
            _imageBorderWidth = borderWidthPixels * 72f / currentDpi;
            _imageData = imageData;
            this.Cursor = Cursors.Cross;
        }
        public void ApplyWatermarkToAllPagesInternal(string text, Color color, float fontSize, int opacity, float rotation, bool tileMode)
        {
            // Existing watermark annotations are removed first, so calling this again replaces the
            // watermark instead of stacking a second one.
            _document.Annotations.RemoveAll(a => a.Type == AnnotationType.Watermark);
            for (int i = 0; i < _document.TotalPages; i++)
            {
                // One annotation is created per page index from 0 to TotalPages - 1, each with its
                // own GUID. The bounds are left empty because the watermark covers the whole page
                // and is laid out from its font, rotation and tile settings.
                var watermarkAnnotation = new Annotation
                {
                    Id = Guid.NewGuid().ToString(),
                    PageNumber = i,
                    Bounds = new RectangleF(0, 0, 0, 0),
                    Color = color,
                    Text = text,
                    Type = AnnotationType.Watermark,
                    CreatedAt = DateTime.Now,
                    WatermarkFontSize = fontSize,
                    WatermarkOpacity = opacity,
                    WatermarkRotation = rotation,
                    WatermarkTileMode = tileMode
                };
                _document.Annotations.Add(watermarkAnnotation);
                // The editor is called only for pages the renderer reports. Pages past
                // _renderer.PageCount, or every page when there is no editor or renderer, get only
                // the annotation entry.
                if (_editor != null && _renderer != null && i < _renderer.PageCount)
                {
                    _editor.AddWatermark(i, text, color, fontSize, opacity, rotation, tileMode);
                }
            }
            // Only the current page is re-rendered. Other pages show the watermark when they are
            // next rendered.
            RenderCurrentPage();
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
        }
        public void RemoveAllWatermarks()
        {
            // Removes only the watermark annotations from the list and re-renders. Nothing is sent
            // to _editor here.
            _document.Annotations.RemoveAll(a => a.Type == AnnotationType.Watermark);
            RenderCurrentPage();
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Arms shape drawing with the given style. fillOpacity is an alpha value from 0 to 255,
        /// and the default 255 gives an opaque fill when filled is true.
        /// </summary>
        public void ActivateShapeMode(ShapeType shapeType, Color color, float lineWidth,
                               bool filled, float cornerRadius,
                               TriangleOrientation triangleOrientation = TriangleOrientation.Top,
                               int fillOpacity = 255)
        {
            ResetAllModes();
            _shapeMode = true;
            _currentShapeType = shapeType;
            _shapeColor = color;
            _shapeLineWidth = lineWidth;
            _shapeFilled = filled;
            _shapeCornerRadius = cornerRadius;
            _currentTriangleOrientation = triangleOrientation;
            _shapeFillOpacity = fillOpacity;
            this.Cursor = Cursors.Cross;
        }
        /// <summary>
        /// Clears every tool flag and any half-finished interaction (line start point, pen stroke,
        /// selection, text edit), hides the text editor without saving it and restores the default
        /// cursor. Every Activate method calls this first.
        /// </summary>
        public void ResetAllModes()
        {
            _lineMode = false;
            _shapeMode = false;
            _imageMode = false;
            _isSelecting = false;
            _lineStartPoint = null;
            _textEditMode = false;
            _currentTextSettings = null;
            // The editor is hidden, not committed, so any text still in it is dropped by a mode
            // switch.
            if (_textEditor != null) _textEditor.Visible = false;
            this.Cursor = Cursors.Default;
            _penMode = false;
            _isPenDrawing = false;
            // Clear() needs _currentPenStroke to be non-null whenever any mode is reset.
            _currentPenStroke.Clear();
            _highlightMode = false;
            _isMagnifierActive = false;
            _screenshotMode = false;
            _editingAnnotation = null;
        }
        // ==================== НОВЫЙ ДОКУМЕНТ И СТРАНИЦЫ ====================
        public void CreateNewDocument(string filePath, int pageCount = 1, PageSize pageSize = PageSize.A4,
                              PageOrientation orientation = PageOrientation.Portrait,
                              bool loadAfterCreate = true)
        {
            // The current renderer and editor are disposed and the document cache is cleared
            // before PdfCreator writes the new file. A failure anywhere is reported in a message
            // box and is not rethrown.
            try
            {
                _renderer?.Dispose();
                _editor?.Dispose();
                _document?.ClearCache();
                using (var creator = new PdfCreator())
                {
                    // The creator is disposed as soon as the file is written, before LoadDocument
                    // opens that same path.
                    creator.CreateNewDocument(pageSize, orientation, pageCount, filePath);
                }
                // With loadAfterCreate set to false, only the file is written and no document is
                // loaded into the viewer.
                if (loadAfterCreate)
                {
                    LoadDocument(filePath, null);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка создания PDF: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        public void AddNewPage(int afterPageIndex)
        {
            try
            {
                // Without a loaded document this method does nothing and raises no events.
                if (_document == null) return;
                // The new page is always appended with the next index; the page is not placed
                // after afterPageIndex, so the current page index stays where it is.
                _document.TotalPages++;
                int newIndex = _document.TotalPages - 1;
                // Обновляем метаданные
                var activePages = new HashSet<int>(_document.Metadata.ActivePages);
                // The active-page list is copied into a HashSet, so adding an index that is
                // already present cannot create a duplicate. For example, TotalPages 3 becomes 4,
                // newIndex is 3 and the set becomes {0, 1, 2, 3}.
                activePages.Add(newIndex);
                _document.Metadata.ActivePages = activePages;
                // PageOrder is rebuilt from the set in ascending index order, so after adding a
                // page the order lists every active page sorted by index.
                _document.Metadata.PageOrder = activePages.OrderBy(p => p).ToList();
                _document.Metadata.TotalPages = _document.TotalPages;
                // Создаём пустой файл аннотаций для новой страницы
                string annPath = DocumentMetadata.GetPageAnnotationsPath(_document.FilePath, newIndex);
                // An empty JSON array is written as the new page's annotation file before the
                // metadata is saved, so the page has a valid, empty annotation set when it is
                // loaded.
                File.WriteAllText(annPath, "[]");
                _document.Metadata.Save(_document.FilePath);
                // Уведомляем менеджер страниц
                _pageManager?.NotifyPagesUpdated();
                if (_currentPage > newIndex)
                    _currentPage++;
                // Thumbnails and the page display are refreshed after the metadata is saved, so
                // listeners read the updated page count.
                ThumbnailsChanged?.Invoke(this, EventArgs.Empty);
                RenderCurrentPage();
                PageChanged?.Invoke(this, _currentPage);
                _isModified = true;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка: {ex.Message}", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        // ==================== РЕДАКТОР ТЕКСТА ====================
        private void InitializeTextEditor()
        {
            // Creates the editor only once, so the event handlers below are never attached twice.
            if (_textEditor != null) return;
            _textEditor = new RichTextBox
            {
                Multiline = true,
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false,
                Font = new Font("Arial", 12),
                AcceptsTab = false,
                WordWrap = true,
                ScrollBars = RichTextBoxScrollBars.None,
                BackColor = Color.FromArgb(221, 222, 212)
            };
            // The context menu offers bold, italic, underline, colour, font size and hyperlink
            // commands for the selected text, with a red warning label between the formatting and
            // hyperlink items.
            var contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add("Жирный", null, (s, e) => ToggleBold());
            contextMenu.Items.Add("Курсив", null, (s, e) => ToggleItalic());
            contextMenu.Items.Add("Подчёркнутый", null, (s, e) => ToggleUnderline());
            contextMenu.Items.Add("Цвет...", null, (s, e) => ChangeColor());
            contextMenu.Items.Add("Размер шрифта...", null, (s, e) => ChangeFontSize());
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(CreateFormatHintItem());
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("Гиперссылка...", null, (s, e) => InsertHyperlink());
            _textEditor.ContextMenuStrip = contextMenu;
            _textEditor.MouseDown += TextEditor_MouseDown;
            _textEditor.MouseMove += TextEditor_MouseMove;
            _textEditor.MouseUp += TextEditor_MouseUp;
            _textEditor.LostFocus += TextEditor_LostFocus;
            _textEditor.KeyDown += TextEditor_KeyDown;
            // The editor is a child of the picture box, so its Location is in picture-box pixels,
            // the same space as the click points passed to ShowTextEditor.
            _pictureBox.Controls.Add(_textEditor);
            _textEditor.BringToFront();
            _textEditor.TextChanged += TextEditor_TextChanged;
            _textEditorToolTip = new ToolTip();
        }

        /// <summary>
        /// Builds the non-clickable menu label warning that a hyperlink cannot be combined with
        /// font formatting.
        /// </summary>
        private ToolStripLabel CreateFormatHintItem()
        {
            return new ToolStripLabel
            {
                Text = "Внимание! Гиперссылка с настройкой шрифта не совместима.",
                ForeColor = Color.Red,
                Font = new Font("Segoe UI", 9, FontStyle.Italic),
                AutoSize = true,
                Padding = new Padding(4, 2, 4, 2),
                Margin = new Padding(0, 2, 0, 2)
            };
        }

        /// <summary>
        /// A null settings object is ignored, and the current mode stays as it was. Otherwise text
        /// mode starts for a new block, because _editingAnnotation is cleared.
        /// </summary>
        public void ActivateTextMode(TextSettings settings)
        {
            if (settings == null) return;
            ResetAllModes();
            _textEditMode = true;
            _currentTextSettings = settings;
            _editingAnnotation = null;
            this.Cursor = Cursors.IBeam;
            if (_textEditor == null) InitializeTextEditor();
            // Word wrap follows the AutoWrap setting of the new block before the editor is shown.
            if (_textEditor != null) _textEditor.WordWrap = settings.AutoWrap;
        }
        private void ShowTextEditor(Point location)
        {
            // Clicking again while the editor is open commits the previous text first, so each
            // click ends one block before another is started.
            if (_textEditor != null && _textEditor.Visible)
            {
                SaveTextFromEditor();
            }
            if (_textEditor == null) InitializeTextEditor();
            if (_textEditor == null) return;
            // Without text settings there is nothing to style a new block with, so text mode is
            // ended instead of showing the editor.
            if (_currentTextSettings == null)
            {
                _textEditMode = false;
                this.Cursor = Cursors.Default;
                return;
            }

            // Editing an existing annotation loads its formatted fragments and sizes the editor
            // from its bounds times the zoom, with a minimum of 100 x 60 px. These are the same
            // minimums the resize handlers enforce.
            if (_editingAnnotation != null)
            {
                LoadFragmentsIntoRichTextBox(_textEditor, _editingAnnotation);
                // A background colour is shown only if it is fully opaque; any translucent or
                // disabled background is shown as white.
                _textEditor.BackColor = _editingAnnotation.UseBackground && _editingAnnotation.BackgroundColor.A == 255
                    ? _editingAnnotation.BackgroundColor : Color.White;
                int editorWidth = (int)(_editingAnnotation.Bounds.Width * _zoom);
                int editorHeight = (int)(_editingAnnotation.Bounds.Height * _zoom);
                if (editorWidth < 100) editorWidth = 100;
                if (editorHeight < 60) editorHeight = 60;
                _textEditor.Size = new Size(editorWidth, editorHeight);
            }
            else
            {
                _textEditor.Text = "";
                try
                {
                    // The on-screen font is scaled by zoom and display scale. For example, 12 pt
                    // at _zoom 1.5 with DisplayScale 1 gives an 18 pt editor font, while the
                    // annotation keeps the unscaled 12.
                    float fontSize = _currentTextSettings.FontSize * _zoom * DisplayScale;
                    // A zero or negative result, such as from a font size of 0, falls back to 12
                    // so the Font constructor receives a positive size.
                    if (fontSize <= 0) fontSize = 12;
                    string fontName = _currentTextSettings.FontName ?? "Arial";
                    _textEditor.Font = new Font(fontName, fontSize, _currentTextSettings.GetFontStyle());
                    _textEditor.ForeColor = _currentTextSettings.Color;
                    _textEditor.BackColor = _currentTextSettings.UseBackground && _currentTextSettings.BackgroundColor.A == 255
                        ? _currentTextSettings.BackgroundColor : Color.White;
                }
                catch
                {
                    // Any failure while applying the font or colours, for example an unknown font
                    // name, leaves a plain Arial 12 editor instead of aborting the edit.
                    _textEditor.Font = new Font("Arial", 12);
                }
                // New blocks always start at 300 x 100 px and can be resized with the edge
                // handles.
                _textEditor.Size = new Size(300, 100);
            }

            // An existing annotation's AutoWrap takes precedence, then the current settings, and
            // wrapping is on when neither is available.
            bool isAutoWrap = _editingAnnotation?.AutoWrap ?? _currentTextSettings?.AutoWrap ?? true;
            if (_textEditor != null) _textEditor.WordWrap = isAutoWrap;

            _textEditor.Visible = true;
            _textEditor.BringToFront();
            // The editor is made visible before this call, so the measured offset of the first
            // character is the real inner padding of the control.
            Point charPos = _textEditor.GetPositionFromCharIndex(0);
            int textOffsetX = charPos.X;
            int textOffsetY = charPos.Y;
            _textLeftMargin = textOffsetX;
            _textVerticalCorrection = textOffsetY;
            int correctionValue = textOffsetY + 5;
            // The editor is shifted left by the text offset and up by the offset plus 5 px, so the
            // first character appears where the user clicked. For example, a click at (200, 150)
            // with a character offset of (3, 1) places the editor at (197, 144).
            _textEditor.Location = new Point(location.X - textOffsetX, location.Y - correctionValue);
            _textInsertPosition = location;
            _textEditorToolTip.SetToolTip(_textEditor, "");
            _textEditor.Focus();
        }
        private void SaveTextFromEditor()
        {
            if (_textEditor == null) return;
            // Empty or whitespace-only text closes the editor without creating or changing any
            // annotation.
            if (string.IsNullOrWhiteSpace(_textEditor.Text))
            {
                _textEditor.Visible = false; _textEditMode = false;
                _currentTextSettings = null; _editingAnnotation = null; this.Cursor = Cursors.Default; return;
            }
            // Numbering is recalculated before the text is read, so the saved text contains the
            // final line numbers.
            if (_currentTextSettings?.NumberingEnabled == true) RenumberAllLines();
            try
            {
                // Segments enclosed in zero-width-space markers are removed, so the plain Text
                // field holds only the visible words.
                string plainText = StripLinkMarkers(_textEditor.Text);
                if (_editingAnnotation != null)
                {
                    _editingAnnotation.Text = plainText;
                    // Editing keeps the original top-left corner; only the width and height are
                    // taken from the possibly resized editor, converted back to page units.
                    float newWidth = _textEditor.Width / _zoom;
                    float newHeight = _textEditor.Height / _zoom;
                    _editingAnnotation.Bounds = new RectangleF(_editingAnnotation.Bounds.X,
                        _editingAnnotation.Bounds.Y, newWidth, newHeight);

                    // Per-fragment formatting is kept only when it adds something: several runs, a
                    // single run whose bold, italic, underline or colour differs from the
                    // settings, missing settings, or any fragment with a link. For example, one
                    // bold run with Bold off in the settings keeps its fragments.
                    var fragmentsList = ExtractFragmentsFromRichTextBox(_textEditor);
                    bool needFragments = false;
                    if (fragmentsList != null && fragmentsList.Count > 0)
                    {
                        if (fragmentsList.Count > 1)
                            needFragments = true;
                        else if (_currentTextSettings != null)
                        {
                            var f = fragmentsList[0];
                            if (f.Bold != _currentTextSettings.Bold ||
                                f.Italic != _currentTextSettings.Italic ||
                                f.Underline != _currentTextSettings.Underline ||
                                f.Color != _currentTextSettings.Color)
                                needFragments = true;
                        }
                        else
                            needFragments = true;
                    }

                    bool hasFragmentLinks = fragmentsList != null &&
                        fragmentsList.Any(f => !string.IsNullOrEmpty(f.LinkDestination));

                    if (needFragments || hasFragmentLinks)
                    {
                        _editingAnnotation.Fragments = fragmentsList;
                    }
                    else
                    {
                        // With uniform formatting the fragments are dropped, and every block-wide
                        // style property is copied from the settings. Without settings, the
                        // annotation's existing style stays unchanged.
                        _editingAnnotation.Fragments = null;
                        if (_currentTextSettings != null)
                        {
                            _editingAnnotation.FontName = _currentTextSettings.FontName ?? "Arial";
                            _editingAnnotation.FontSize = _currentTextSettings.FontSize;
                            _editingAnnotation.Color = _currentTextSettings.Color;
                            _editingAnnotation.FontBold = _currentTextSettings.Bold;
                            _editingAnnotation.FontItalic = _currentTextSettings.Italic;
                            _editingAnnotation.FontUnderline = _currentTextSettings.Underline;
                            _editingAnnotation.CharacterSpacing = _currentTextSettings.CharacterSpacing;
                            _editingAnnotation.LineSpacing = _currentTextSettings.LineSpacing;
                            _editingAnnotation.TextAlignment = _currentTextSettings.Alignment;
                            _editingAnnotation.UseBackground = _currentTextSettings.UseBackground;
                            _editingAnnotation.BackgroundColor = _currentTextSettings.BackgroundColor;
                            _editingAnnotation.UseBorder = _currentTextSettings.UseBorder;
                            _editingAnnotation.BorderColor = _currentTextSettings.BorderColor;
                            _editingAnnotation.BorderWidth = _currentTextSettings.BorderWidth;
                            _editingAnnotation.BorderLeft = _currentTextSettings.BorderLeft;
                            _editingAnnotation.BorderRight = _currentTextSettings.BorderRight;
                            _editingAnnotation.BorderTop = _currentTextSettings.BorderTop;
                            _editingAnnotation.BorderBottom = _currentTextSettings.BorderBottom;
                            _editingAnnotation.LinkDestination = _currentTextSettings.LinkDestination;
                        }
                    }

                    // Text lines are recalculated after the bounds and style change, so the
                    // rendered wrapping matches the new size.
                    RecalculateTextLines(_editingAnnotation);
                    _document?.SaveAnnotationsToJson();
                }
                else
                {
                    // Guards the divisions below against a zero or negative zoom by resetting the
                    // zoom to 1.
                    if (_zoom <= 0) _zoom = 1.0f;
                    // The inset offsets saved by ShowTextEditor are subtracted before dividing by
                    // the zoom, which recovers the clicked page point. For example, a click at
                    // (200, 150) with offsets (3, 1) and _zoom 2 gives (98.5, 74.5).
                    PointF viewPoint = new PointF((_textInsertPosition.X - _textLeftMargin) / _zoom,
                                                   (_textInsertPosition.Y - _textVerticalCorrection) / _zoom);
                    float width = _textEditor.Width / _zoom;
                    float height = _textEditor.Height / _zoom;

                    var capturedFragments = ExtractFragmentsFromRichTextBox(_textEditor);

                    // This branch requires _currentTextSettings to be non-null. When AutoWrap is
                    // on, the lines are wrapped at the editor's pixel width; otherwise the text is
                    // split only at its own line breaks, CRLF or LF.
                    var textAnnotation = new Annotation
                    {
                        PageNumber = _currentPage,
                        Bounds = new RectangleF(viewPoint.X, viewPoint.Y, width, height),
                        Type = AnnotationType.Text,
                        CreatedAt = DateTime.Now,
                        Text = plainText,
                        TextLines = _currentTextSettings.AutoWrap
                            ? BuildLinesFromText(plainText, _textEditor.Width, _currentTextSettings.FontName,
                                                 _currentTextSettings.FontSize, _currentTextSettings.Bold,
                                                 _currentTextSettings.Italic, _currentTextSettings.Underline)
                            : plainText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList(),
                        FontName = _currentTextSettings.FontName ?? "Arial",
                        FontSize = _currentTextSettings.FontSize,
                        Color = _currentTextSettings.Color,
                        FontBold = _currentTextSettings.Bold,
                        FontItalic = _currentTextSettings.Italic,
                        FontUnderline = _currentTextSettings.Underline,
                        CharacterSpacing = _currentTextSettings.CharacterSpacing,
                        LineSpacing = _currentTextSettings.LineSpacing,
                        TextAlignment = _currentTextSettings.Alignment,
                        UseBackground = _currentTextSettings.UseBackground,
                        BackgroundColor = _currentTextSettings.BackgroundColor,
                        UseBorder = _currentTextSettings.UseBorder,
                        BorderColor = _currentTextSettings.BorderColor,
                        BorderWidth = _currentTextSettings.BorderWidth,
                        BorderLeft = _currentTextSettings.BorderLeft,
                        BorderRight = _currentTextSettings.BorderRight,
                        BorderTop = _currentTextSettings.BorderTop,
                        BorderBottom = _currentTextSettings.BorderBottom,
                        LinkDestination = _currentTextSettings.LinkDestination,
                        Fragments = capturedFragments,
                        AutoWrap = _currentTextSettings.AutoWrap
                    };
                    _document?.Annotations?.Add(textAnnotation);
                    _document?.SaveAnnotationsToJson();
                    // The new annotation becomes the edited one, so it counts as existing from now
                    // on until a caller clears _editingAnnotation.
                    _editingAnnotation = textAnnotation;
                    // The undo action refers to the same annotation instance that was added to the
                    // list.
                    CurrentPageHistory.AddAction(new AddTextAction(this, _currentPage, viewPoint, _currentTextSettings, textAnnotation));
                    SaveHistoryToJson();
                }
                // Both branches end here: the editor is hidden, text mode and the settings are
                // cleared, the page is re-rendered, the document is flagged as modified and the
                // selectable list is rebuilt to include the block.
                _textEditor.Visible = false;
                _textEditMode = false;
                _currentTextSettings = null;
                this.Cursor = Cursors.Default;
                RenderCurrentPage();
                _isModified = true;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                RebuildSelectableList();
            }
            catch (Exception)
            {
                // On any exception the editor is closed and text mode is ended without a message,
                // so the failed text is not saved.
                _textEditor.Visible = false; _textEditMode = false;
                _currentTextSettings = null; this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Removes every segment enclosed by a pair of zero-width spaces (U+200B), markers
        /// included. For example, "a" + marker + "xyz" + marker + "b" becomes "ab". A marker with
        /// no partner is kept as a normal character.
        /// </summary>
        private static string StripLinkMarkers(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            int i = 0;
            const char M = '\u200B';
            while (i < s.Length)
            {
                // The i + 1 check stops a marker in the last position from looking for a partner;
                // it is appended like any other character.
                if (i + 1 < s.Length && s[i] == M)
                {
                    // A partner is searched only after the opening marker, so IndexOf returns
                    // either a later index or -1, and -1 falls through to append the marker
                    // itself.
                    int close = s.IndexOf(M, i + 1);
                    if (close > i)
                    {
                        i = close + 1;
                        continue;
                    }
                }
                sb.Append(s[i]);
                i++;
            }
            return sb.ToString();
        }
        private void TextEditor_LostFocus(object sender, EventArgs e)
        {
            // While a dialog flagged by _isDialogOpen is open, the loss of focus is ignored, so
            // the block is not committed halfway through a formatting command.
            if (_isDialogOpen) return;
            SaveTextFromEditor();
            _textEditMode = false;
            _currentTextSettings = null;
            _editingAnnotation = null;
            this.Cursor = Cursors.Default;
        }
        private void TextEditor_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter commits the block. The key press is suppressed so no line break is added
            // to the text.
            if (e.Control && e.KeyCode == Keys.Return)
            {
                SaveTextFromEditor();
                _textEditor.Visible = false;
                _textEditMode = false;
                _currentTextSettings = null;
                this.Cursor = Cursors.Default;
                e.SuppressKeyPress = true;
                return;
            }
            // Escape discards the typed text: the editor is hidden without saving, and an edited
            // annotation keeps its previous content.
            if (e.KeyCode == Keys.Escape)
            {
                _textEditor.Visible = false;
                _textEditMode = false;
                _currentTextSettings = null;
                _editingAnnotation = null;
                this.Cursor = Cursors.Default;
                e.SuppressKeyPress = true;
                return;
            }
            // Shift+Enter inserts the next numbered line when numbering is on. Otherwise the key
            // is not handled here, and the RichTextBox processes it normally.
            if (e.KeyCode == Keys.Return && e.Shift)
            {
                if (_currentTextSettings?.NumberingEnabled == true)
                {
                    e.SuppressKeyPress = true;
                    InsertNumberedLine();
                    return;
                }
            }
        }

        private void TextEditor_MouseDown(object sender, MouseEventArgs e)
        {
            var editor = (RichTextBox)sender;
            // The bottom-right square of NOTE_ICON_SIZE is checked first, so a press in the corner
            // resizes both sides instead of only one edge.
            if (e.X > editor.Width - NOTE_ICON_SIZE && e.Y > editor.Height - NOTE_ICON_SIZE)
            {
                _isResizing = true;
                _resizeStartPoint = e.Location;
                _originalSize = editor.Size;
                _resizeDirection = ResizeDirection.BottomRight;
                editor.Cursor = Cursors.SizeNWSE;
                return;
            }
            // Pressing within 10 px of the right edge resizes only the width, and within 10 px of
            // the bottom edge only the height. The start point and original size are recorded for
            // the drag deltas.
            if (e.X > editor.Width - 10)
            {
                _isResizing = true;
                _resizeStartPoint = e.Location;
                _originalSize = editor.Size;
                _resizeDirection = ResizeDirection.Right;
                editor.Cursor = Cursors.SizeWE;
                return;
            }
            if (e.Y > editor.Height - 10)
            {
                _isResizing = true;
                _resizeStartPoint = e.Location;
                _originalSize = editor.Size;
                _resizeDirection = ResizeDirection.Bottom;
                editor.Cursor = Cursors.SizeNS;
                return;
            }
        }
        private void TextEditor_MouseMove(object sender, MouseEventArgs e)
        {
            var editor = (RichTextBox)sender;
            if (_isResizing)
            {
                // Mouse coordinates are relative to the editor, whose top-left corner does not
                // move while it is resized, so the difference from the start point is the drag
                // distance.
                int deltaX = e.X - _resizeStartPoint.X;
                int deltaY = e.Y - _resizeStartPoint.Y;
                int newWidth = editor.Width;
                int newHeight = editor.Height;
                switch (_resizeDirection)
                {
                    case ResizeDirection.Right:
                        // The new size is the original size plus the drag, clamped to at least 100
                        // x 60 px. For example, a 300 px wide editor dragged 50 px right becomes
                        // 350, and dragged 250 px left becomes 100.
                        newWidth = Math.Max(100, _originalSize.Width + deltaX);
                        break;
                    case ResizeDirection.Bottom:
                        newHeight = Math.Max(60, _originalSize.Height + deltaY);
                        break;
                    case ResizeDirection.BottomRight:
                        newWidth = Math.Max(100, _originalSize.Width + deltaX);
                        newHeight = Math.Max(60, _originalSize.Height + deltaY);
                        break;
                }
                editor.Size = new Size(newWidth, newHeight);
                editor.Invalidate();
                return;
            }
            // When no resize is in progress, the cursor shows which handle lies under the mouse,
            // using the same zones and priority as the MouseDown handler.
            if (e.X > editor.Width - NOTE_ICON_SIZE && e.Y > editor.Height - NOTE_ICON_SIZE)
            {
                editor.Cursor = Cursors.SizeNWSE;
                return;
            }
            if (e.X > editor.Width - 10)
            {
                editor.Cursor = Cursors.SizeWE;
                return;
            }
            if (e.Y > editor.Height - 10)
            {
                editor.Cursor = Cursors.SizeNS;
                return;
            }
            editor.Cursor = Cursors.IBeam;
        }
        private void TextEditor_MouseUp(object sender, MouseEventArgs e)
        {
            // Releasing any mouse button ends a resize and restores the text cursor.
            _isResizing = false;
            var editor = (RichTextBox)sender;
            editor.Cursor = Cursors.IBeam;
        }
        public void ToggleGrid()
        {
            _gridVisible = !_gridVisible;
            if (_appSettings != null)
            {
                // The new grid visibility is saved in the application settings right away, so it
                // is kept between sessions.
                _appSettings.GridVisible = _gridVisible;
                _appSettings.Save();
            }
            _pictureBox.Invalidate();
        }

        public void SetGridSpacing(float spacing, bool isCm)
        {
            // A zero or negative spacing is ignored, and both the previous spacing and its unit
            // stay unchanged.
            if (spacing > 0)
            {
                _gridSpacing = spacing;
                _gridSpacingIsCm = isCm;
                if (_gridVisible)
                    _pictureBox.Invalidate();
            }
        }

        public void SetGridColor(Color color)
        {
            // The alpha is always forced to 100, whatever the alpha of the chosen colour. For
            // example, opaque red becomes (100, 255, 0, 0), so the grid stays translucent over the
            // page.
            _gridColor = Color.FromArgb(100, color.R, color.G, color.B);
            if (_gridVisible)
                _pictureBox.Invalidate();
        }
    }
}
