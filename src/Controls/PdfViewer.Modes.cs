/*
 * Switches the viewer between tool modes (line, shape, image, text) and carries out the edits
 * those modes produce. These edits are placing an image at the cursor, committing typed text as a
 * text annotation, applying or removing watermarks, creating a document, appending a page and
 * drawing the empty-view placeholder. Each Activate method first calls ResetAllModes, so earlier
 * tool flags are cleared before the new one is set, then stores its parameters in fields and sets
 * the cursor. Most edits change _document.Annotations or its metadata, persist that, record an
 * undo action where one exists, re-render, set _isModified and raise ModifiedStateChanged. The
 * text editor is one RichTextBox, created once and hosted inside _pictureBox, shown at a click and
 * committed by SaveTextFromEditor.
 */
using PelsaTor.Forms;
using PelsaTor.Models;
using PelsaTor.Properties;
using PelsaTor.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Actions;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Writer;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        /// <summary>
        /// Places the pending image centred on the mouse cursor. The cursor is converted to
        /// picture-box pixels and divided by _zoom to get page units. For example, at zoom 2 a
        /// cursor at (400, 300) with a 100×50 image gives a top-left of (150, 125). The image is
        /// written through _editor and also recorded as an Image annotation with the same bounds.
        /// </summary>
        private void ProcessImageInsertion()
        {
            try
            {
                // Uses the cursor position at the moment of the call, not a position passed in
                // from a mouse event.
                Point mousePos = _pictureBox.PointToClient(Cursor.Position);
                PointF pdfPos = new PointF(mousePos.X / _zoom, mousePos.Y / _zoom);

                // These sizes are already in PDF points, converted from pixels by
                // ActivateImageMode.
                float widthPdf = _imageWidth;
                float heightPdf = _imageHeight;

                PointF imageLocation = new PointF(
                    pdfPos.X - widthPdf / 2,
                    pdfPos.Y - heightPdf / 2
                );

                _editor.InsertImage(_currentPage, imageLocation, _imagePath, widthPdf, heightPdf);

                // The caption falls back to the file name when PendingImageCaption is null.
                // ImageData carries whatever bytes ActivateImageMode received, possibly null.
                Annotation imageAnnotation = new Annotation
                {
                    PageNumber = _currentPage,
                    Bounds = new RectangleF(imageLocation.X, imageLocation.Y, widthPdf, heightPdf),
                    Color = Color.Transparent,
                    Text = PendingImageCaption ?? Path.GetFileName(_imagePath),
                    Type = AnnotationType.Image,
                    CreatedAt = DateTime.Now,
                    UseBorder = _imageUseBorder,
                    BorderColor = _imageBorderColor,
                    BorderWidth = _imageBorderWidth,
                    ImageData = _imageData
                };

                // The annotation is added and saved before the undo action is built, so the action
                // references the same object that is in the list.
                _document.Annotations.Add(imageAnnotation);
                _document.SaveAnnotationsToJson();

                // Image mode ends after one insertion, so another image needs a new
                // ActivateImageMode call.
                _imageMode = false;
                this.Cursor = Cursors.Default;

                CurrentPageHistory.AddAction(new AddImageAction(
                    this, _currentPage, imageLocation, _imagePath, widthPdf, heightPdf, imageAnnotation));

                RenderCurrentPage();
                SaveHistoryToJson();
                _isModified = true;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);

                // The selectable list is rebuilt so the new image can be picked, and only then is
                // ImageInserted raised with the annotation.
                RebuildSelectableList();
                ImageInserted?.Invoke(this, imageAnnotation);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ошибка вставки изображения: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // On any failure image mode is still cleared, so the viewer does not stay armed
                // with a cross cursor.
                _imageMode = false;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Enters line drawing with the given colour, thickness and dash style, discarding any line
        /// start point left from before.
        /// </summary>
        public void ActivateLineMode(Color color, float thickness, DashStyle dashStyle)
        {
            ResetAllModes();
            _lineMode = true;
            _lineColor = color;
            _lineThickness = thickness;
            _lineDashStyle = dashStyle;
            _lineStartPoint = null;
            this.Cursor = Cursors.Cross;
        }

        /// <summary>
        /// Replaces the page image with a generated placeholder bitmap: a grey fill, an icon, a
        /// centred caption and a frame inset by EMPTY_VIEW_MARGIN. The previous image is disposed
        /// first because the picture box receives a new bitmap.
        /// </summary>
        public void ClearViewer()
        {
            try
            {
                _pictureBox.Image?.Dispose();

                int width = _panel.ClientSize.Width;
                int height = _panel.ClientSize.Height;

                var settings = GetSettings();

                // When the panel is under 300 pixels in a direction, that direction is derived
                // from the configured screen size, or 1366×768 when unset. For example, with no
                // setting a 0×0 panel yields a 1066×658 bitmap.
                int screenWidth = settings.ScreenWidthPx > 0 ? settings.ScreenWidthPx : 1366;  // резервный размер, если настройка не установлена
                int screenHeight = settings.ScreenHeightPx > 0 ? settings.ScreenHeightPx : 768;

                if (width < 300) { width = screenWidth - 300; }
                if (height < 300) { height = screenHeight - 110; }  

                var bmp = new Bitmap(width, height);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.FromArgb(200, 200, 200));

                    Image icon = Resources.document;
                    // The icon is always drawn at 24×24, but its x position is centred using its
                    // native width.
                    g.DrawImage(icon, (width - icon.Width) / 2, height / 2 + (EMPTY_VIEW_OFFSET_MAIN), 24, 24);

                    using (Font font = new Font("Segoe UI", EMPTY_VIEW_FONT_SIZE_LARGE, FontStyle.Regular))
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(128, 128, 128)))
                    {
                        string text = "Нет открытого документа";
                        // The caption is centred horizontally by its measured width, and its top
                        // sits at mid-height. The icon is offset from that line by
                        // EMPTY_VIEW_OFFSET_MAIN.
                        var size = g.MeasureString(text, font);
                        g.DrawString(text, font, brush, (width - size.Width) / 2, height / 2);
                    }

                    using (Pen pen = new Pen(Color.FromArgb(128, 128, 128), 2))
                    {
                        g.DrawRectangle(pen, EMPTY_VIEW_MARGIN, EMPTY_VIEW_MARGIN, width - EMPTY_VIEW_MARGIN * 2, height - EMPTY_VIEW_MARGIN * 2);
                    }
                }

                _pictureBox.Image = bmp;
                // The picture box takes the bitmap's size.
                _pictureBox.Size = bmp.Size;
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ошибка очистки: " + ex.Message, "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Stores the settings for the next image insertion, converting pixel sizes to PDF points
        /// at 72 per inch using the screen DPI. For example, a 192-pixel-wide image at 96 DPI
        /// becomes 144 points, and a 2-pixel border becomes 1.5 points.
        /// </summary>
        public void ActivateImageMode(string imagePath, float widthPixels, float heightPixels,
                                      bool useBorder, Color borderColor, float borderWidthPixels,
                                      byte[] imageData = null)
        {
            ResetAllModes();
            _imageMode = true;
            _imagePath = imagePath;

            float dpi = _appSettings.GetScreenDPI();
            _imageWidth = widthPixels * 72f / dpi;
            _imageHeight = heightPixels * 72f / dpi;
            _imageUseBorder = useBorder;
            _imageBorderColor = borderColor;
            _imageBorderWidth = borderWidthPixels * 72f / dpi;
            _imageData = imageData;
            this.Cursor = Cursors.Cross;
        }

        /// <summary>
        /// Replaces all watermark annotations with one new watermark per page index from 0 to
        /// TotalPages−1, each with empty bounds and its own Id. The watermark is also drawn into
        /// the PDF through _editor, but only when both _editor and _renderer exist and the index is
        /// below the renderer's PageCount. Annotation entries are created for every index
        /// regardless.
        /// </summary>
        public void ApplyWatermarkToAllPagesInternal(string text, Color color, float fontSize,
                                             int opacity, float rotation, bool tileMode)
        {
            // Removal comes first, so repeated calls leave one watermark annotation per page
            // instead of stacking them.
            _document.Annotations.RemoveAll(a => a.Type == AnnotationType.Watermark);

            for (int i = 0; i < _document.TotalPages; i++)
            {
                Annotation watermarkAnnotation = new Annotation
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

                if (_editor != null && _renderer != null && i < _renderer.PageCount)
                {
                    _editor.AddWatermark(i, text, color, fontSize, opacity, rotation, tileMode);
                }
            }
            RenderCurrentPage();
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Drops every watermark annotation from the list, then re-renders and marks the document
        /// modified.
        /// </summary>
        public void RemoveAllWatermarks()
        {
            _document.Annotations.RemoveAll(a => a.Type == AnnotationType.Watermark);
            RenderCurrentPage();
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stores the shape parameters used when a shape is drawn. Callers that omit the optional
        /// arguments get Top orientation and a fill opacity of 255.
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
        /// Clears every tool flag and any drawing in progress, hides the text editor, forgets the
        /// text settings and the annotation being edited, and restores the default cursor. Each
        /// Activate method in this file calls it first.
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
            if (_textEditor != null) _textEditor.Visible = false;
            this.Cursor = Cursors.Default;
            _penMode = false;
            _isPenDrawing = false;
            // The pen stroke list is cleared in place rather than replaced, so it must already
            // exist.
            _currentPenStroke.Clear();
            _highlightMode = false;
            _isMagnifierActive = false;
            _screenshotMode = false;
            _editingAnnotation = null;
        }

        /// <summary>
        /// Releases the current renderer and editor and clears the document cache, then writes a
        /// new file with PdfCreator and optionally loads it. If creation throws, the old renderer
        /// and editor stay disposed and an error box is shown.
        /// </summary>
        public void CreateNewDocument(string filePath, int pageCount = 1,
                              PageSize pageSize = PageSize.A4,
                              PageOrientation orientation = PageOrientation.Portrait,
                              bool loadAfterCreate = true)
        {
            try
            {
                _renderer?.Dispose();
                _editor?.Dispose();
                _document?.ClearCache();

                PdfCreator creator = new PdfCreator();
                try
                {
                    creator.CreateNewDocument(pageSize, orientation, pageCount, filePath);
                }
                finally
                {
                    // Disposal sits in a finally block, so the creator is released even when
                    // creation throws, and before LoadDocument opens the path.
                    creator.Dispose();
                }
                if (loadAfterCreate)
                {
                    LoadDocument(filePath, null);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ошибка создания PDF: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void AddNewPage(int afterPageIndex)
        {
            try
            {
                if (_document == null) return;

                // The new page is always appended as the last index. afterPageIndex does not
                // change where it goes.
                _document.TotalPages++;
                // For example, with 3 pages the count becomes 4 and the new page gets index 3.
                int newPageIndex = _document.TotalPages - 1;

                // The active set is copied, extended and assigned back as a new set.
                var newActive = new HashSet<int>(_document.Metadata.ActivePages);
                newActive.Add(newPageIndex);
                _document.Metadata.ActivePages = newActive;
                // The existing PageOrder is kept and the new page goes at its end.
                var newOrder = _document.Metadata.PageOrder?.Where(p => newActive.Contains(p)).ToList()
                    ?? newActive.OrderBy(p => p).ToList();
                // Inactive pages are filtered out of the order. When PageOrder is null, the order
                // is rebuilt from the active set in ascending order. The Contains check keeps the
                // new index from appearing twice, so an order of [2, 0, 1] becomes [2, 0, 1, 3].
                if (!newOrder.Contains(newPageIndex)) newOrder.Add(newPageIndex);
                _document.Metadata.PageOrder = newOrder;
                _document.Metadata.TotalPages = _document.TotalPages;

                string newAnnPath = DocumentMetadata.GetPageAnnotationsPath(_document.FilePath, newPageIndex);
                // The new page's annotation file starts as an empty JSON array, so it holds a
                // valid, empty list.
                File.WriteAllText(newAnnPath, "[]");

                // Metadata is saved after the annotation file exists, under the document's own
                // path.
                _document.Metadata.Save(_document.FilePath);

                _pageManager?.NotifyPagesUpdated();

                // Existing pages keep their indices, so the current page index stays the same.

                ThumbnailsChanged?.Invoke(this, EventArgs.Empty);
                // PageChanged is raised with the unchanged _currentPage so listeners refresh even
                // though the index did not move.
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
        /// Builds the in-place text editor once, and later calls return immediately so handlers are
        /// never attached twice. The editor starts hidden until ShowTextEditor positions it. It is
        /// a child of _pictureBox, so its Location is in picture-box pixels.
        /// </summary>
        private void InitializeTextEditor()
        {
            if (_textEditor != null)
            {
                // Редактор уже создан – ничего не делаем
                return;
            }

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

            // The context menu routes formatting commands to the toggle and dialog methods, with a
            // warning label placed between separators.
            ContextMenuStrip cm = new ContextMenuStrip();
            cm.Items.Add("Жирный", null, (s, e) => ToggleBold());
            cm.Items.Add("Курсив", null, (s, e) => ToggleItalic());
            cm.Items.Add("Подчёркнутый", null, (s, e) => ToggleUnderline());
            cm.Items.Add("Цвет...", null, (s, e) => ChangeColor());
            cm.Items.Add("Размер шрифта...", null, (s, e) => ChangeFontSize());
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add(CreateFormatHintItem());
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("Гиперссылка...", null, (s, e) => InsertHyperlink());

            _textEditor.ContextMenuStrip = cm;

            _textEditor.MouseDown += TextEditor_MouseDown;
            _textEditor.MouseMove += TextEditor_MouseMove;
            _textEditor.MouseUp += TextEditor_MouseUp;
            _textEditor.LostFocus += TextEditor_LostFocus;
            _textEditor.KeyDown += TextEditor_KeyDown;

            _pictureBox.Controls.Add(_textEditor);
            _textEditor.BringToFront();
            _textEditor.TextChanged += TextEditor_TextChanged;
            _textEditorToolTip = new System.Windows.Forms.ToolTip();
        }

        /// <summary>
        /// Returns a new red italic warning label for the editor's context menu; it is a
        /// ToolStripLabel, so it displays text rather than acting as a command.
        /// </summary>
        private ToolStripLabel CreateFormatHintItem()
        {
            return new ToolStripLabel("Внимание! Гиперссылка с настройкой шрифта не совместима.")
            {
                ForeColor = Color.Red,
                Font = new Font("Segoe UI", 9, FontStyle.Italic),
                AutoSize = true,
                Padding = new Padding(4, 2, 4, 2),
                Margin = new Padding(0, 2, 0, 2)
            };
        }

        /// <summary>
        /// Null settings leave the current mode untouched, because the check comes before
        /// ResetAllModes. Otherwise text mode starts with no annotation being edited. The editor is
        /// created early so its word wrap can follow settings.AutoWrap.
        /// </summary>
        public void ActivateTextMode(TextSettings settings)
        {
            if (settings == null) return;
            ResetAllModes();
            _textEditMode = true;
            _currentTextSettings = settings;
            _editingAnnotation = null;
            this.Cursor = Cursors.IBeam;

            if (_textEditor == null)
                InitializeTextEditor();
            if (_textEditor != null)
                _textEditor.WordWrap = settings.AutoWrap;
        }

        /// <summary>
        /// Opens the editor at a picture-box point, either for _editingAnnotation or for a new
        /// text. A visible editor is committed first, so clicking elsewhere saves the previous text
        /// before starting the next. Without text settings the method leaves text mode instead of
        /// showing the editor.
        /// </summary>
        private void ShowTextEditor(Point location)
        {
            if (_textEditor != null && _textEditor.Visible)
            {
                SaveTextFromEditor();
            }

            if (_textEditor == null)
                InitializeTextEditor();
            if (_textEditor == null) return;

            if (_currentTextSettings == null)
            {
                _textEditMode = false;
                this.Cursor = Cursors.Default;
                return;
            }

            // An existing annotation loads its formatted fragments, and the box is sized from its
            // bounds at the current zoom with a minimum of 100×60 pixels. For example, 40×20
            // bounds at zoom 1.5 give 60×30, which is raised to 100×60.
            if (_editingAnnotation != null)
            {
                LoadFragmentsIntoRichTextBox(_textEditor, _editingAnnotation);
                // Only a fully opaque background colour is shown in the editor. Any transparency
                // falls back to white.
                _textEditor.BackColor = _editingAnnotation.UseBackground && _editingAnnotation.BackgroundColor.A == 255
                    ? _editingAnnotation.BackgroundColor
                    : Color.White;
                int width = (int)(_editingAnnotation.Bounds.Width * _zoom);
                int height = (int)(_editingAnnotation.Bounds.Height * _zoom);
                if (width < 100) width = 100;
                if (height < 60) height = 60;
                _textEditor.Size = new Size(width, height);
            }
            else
            {
                _textEditor.Text = "";
                try
                {
                    // The editor font is scaled by zoom and DisplayScale; for example 12 at zoom
                    // 1.5 with DisplayScale 1 gives 18. A non-positive result falls back to 12,
                    // and any exception while applying the settings sets Arial 12.
                    float editorDisplayFontSize = _currentTextSettings.FontSize * _zoom * DisplayScale;
                    if (editorDisplayFontSize <= 0) editorDisplayFontSize = 12f;
                    string fontName = _currentTextSettings.FontName ?? "Arial";
                    _textEditor.Font = new Font(fontName, editorDisplayFontSize, _currentTextSettings.GetFontStyle());
                    _textEditor.ForeColor = _currentTextSettings.Color;
                    _textEditor.BackColor = _currentTextSettings.UseBackground && _currentTextSettings.BackgroundColor.A == 255
                        ? _currentTextSettings.BackgroundColor
                        : Color.White;
                }
                catch
                {
                    _textEditor.Font = new Font("Arial", 12);
                }
                // New text always starts in a 300×100-pixel box.
                _textEditor.Size = new Size(300, 100);
            }

            // Word wrap comes from the annotation being edited, then from the settings, then
            // defaults to true.
            bool autoWrap = (_editingAnnotation?.AutoWrap ?? _currentTextSettings?.AutoWrap ?? true);
            if (_textEditor != null) _textEditor.WordWrap = autoWrap;
            _textEditor.Visible = true;

            _textEditor.BringToFront();
            // The editor is shifted so its first character lands on the clicked point. The
            // position of character 0 gives the control's inner margins, and those are subtracted
            // from the click, with 5 more pixels upward. For example, a click at (200, 100) with
            // margins (1, 2) puts the editor at (199, 93).
            Point charPos = _textEditor.GetPositionFromCharIndex(0);
            int marginX = charPos.X;
            int marginY = charPos.Y;
            // Both margins are stored so SaveTextFromEditor can convert the click back to page
            // coordinates.
            _textLeftMargin = marginX;
            _textVerticalCorrection = marginY;
            int additionalShift = 5;
            int shift = marginY + additionalShift;
            _textEditor.Location = new Point(location.X - marginX, location.Y - shift);
            _textInsertPosition = location;
            _textEditorToolTip.SetToolTip(_textEditor, "");
            _textEditor.Focus();
        }

        /// <summary>
        /// Commits the editor contents. Blank or whitespace-only text just closes the editor and
        /// ends text mode without creating anything. Otherwise an existing annotation is updated in
        /// place, or a new text annotation is created with an undo action. The editor is then
        /// hidden, text mode ends, the page re-renders and the document is marked modified. Any
        /// exception only closes the editor and ends text mode.
        /// </summary>
        private void SaveTextFromEditor()
        {
            if (_textEditor == null) return;
            if (string.IsNullOrWhiteSpace(_textEditor.Text))
            {
                _textEditor.Visible = false;
                _textEditMode = false;
                _currentTextSettings = null;
                _editingAnnotation = null;
                this.Cursor = Cursors.Default;
                return;
            }

            // When numbering is enabled, line numbers are refreshed before the text is read.
            if (_currentTextSettings?.NumberingEnabled == true)
                RenumberAllLines();
            try
            {
                // Spans between zero-width-space markers are removed from the stored plain text.
                // Fragments are read from the editor separately.
                string plainText = StripLinkMarkers(_textEditor.Text);

                if (_editingAnnotation != null)
                {
                    _editingAnnotation.Text = plainText;
                    // The edited annotation keeps its position but takes the editor's current
                    // size, converted back to page units by dividing by zoom.
                    float width = _textEditor.Width / _zoom;
                    float height = _textEditor.Height / _zoom;
                    _editingAnnotation.Bounds = new RectangleF(
                        _editingAnnotation.Bounds.X, _editingAnnotation.Bounds.Y,
                        width, height);

                    var fragments = ExtractFragmentsFromRichTextBox(_textEditor);

                    // Fragments are kept when there are several of them. A single fragment is kept
                    // when its bold, italic, underline or colour differs from the settings, or
                    // when there are no settings to compare against. Fragments are also kept when
                    // any fragment carries a link.
                    bool shouldKeepFragments = false;
                    if (fragments != null && fragments.Count > 0)
                    {
                        if (fragments.Count > 1) shouldKeepFragments = true;
                        else if (_currentTextSettings != null)
                        {
                            var f = fragments[0];
                            if (f.Bold != _currentTextSettings.Bold ||
                                f.Italic != _currentTextSettings.Italic ||
                                f.Underline != _currentTextSettings.Underline ||
                                f.Color != _currentTextSettings.Color)
                                shouldKeepFragments = true;
                        }
                        else shouldKeepFragments = true;
                    }

                    bool hasLinks = fragments != null && fragments.Any(f => !string.IsNullOrEmpty(f.LinkDestination));

                    if (shouldKeepFragments || hasLinks)
                    {
                        _editingAnnotation.Fragments = fragments;
                    }
                    else
                    {
                        // Otherwise the annotation falls back to uniform formatting. Every style
                        // field is copied from the settings, or, when the settings are null, only
                        // Fragments is cleared.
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
                    // Line layout is recomputed after text, bounds and style change, then all
                    // annotations are saved.
                    RecalculateTextLines(_editingAnnotation);
                    _document?.SaveAnnotationsToJson();
                }
                else
                {
                    // A non-positive zoom is reset to 1 on the field itself before any division.
                    if (_zoom <= 0) _zoom = 1.0f;
                    // For example, a click at (200, 100) with left margin 1, vertical correction 2
                    // and zoom 2 gives a page position of (99.5, 49).
                    PointF posInPdf = new PointF(
                        (_textInsertPosition.X - _textLeftMargin) / _zoom,
                        (_textInsertPosition.Y - _textVerticalCorrection) / _zoom
                    );

                    float width = _textEditor.Width / _zoom;
                    float height = _textEditor.Height / _zoom;
                    var fragments = ExtractFragmentsFromRichTextBox(_textEditor);

                    List<string> lines;
                    // With auto wrap, lines are broken to fit the editor's pixel width using the
                    // settings' font. Without it, only explicit line breaks split the text, and
                    // CRLF is listed before LF so a CRLF does not leave a stray CR.
                    if (_currentTextSettings.AutoWrap)
                    {
                        lines = BuildLinesFromText(plainText,
                            _textEditor.Width,
                            _currentTextSettings.FontName,
                            _currentTextSettings.FontSize,
                            _currentTextSettings.Bold,
                            _currentTextSettings.Italic,
                            _currentTextSettings.Underline);
                    }
                    else
                    {
                        lines = plainText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
                    }

                    Annotation textAnn = new Annotation
                    {
                        PageNumber = _currentPage,
                        Bounds = new RectangleF(posInPdf.X, posInPdf.Y, width, height),
                        Type = AnnotationType.Text,
                        CreatedAt = DateTime.Now,
                        Text = plainText,
                        TextLines = lines,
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
                        Fragments = fragments,
                        AutoWrap = _currentTextSettings.AutoWrap
                    };

                    _document?.Annotations?.Add(textAnn);
                    _document?.SaveAnnotationsToJson();
                    // The new annotation becomes _editingAnnotation and stays set after this
                    // method returns unless a caller clears it, as TextEditor_LostFocus does.
                    _editingAnnotation = textAnn;

                    // The undo action keeps the settings object and the annotation so it can act
                    // on the exact instance that was added.
                    CurrentPageHistory.AddAction(new AddTextAction(this, _currentPage, posInPdf, _currentTextSettings, textAnn));
                    SaveHistoryToJson();
                }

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
                _textEditor.Visible = false;
                _textEditMode = false;
                _currentTextSettings = null;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Removes every span that starts and ends with a zero-width space, markers included, and
        /// keeps all other characters. For example, a marker, "abc", a marker and then "x" becomes
        /// "x". An unmatched marker, including one that is the last character, is kept as text.
        /// Null and empty input are returned unchanged.
        /// </summary>
        private static string StripLinkMarkers(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                if (i + 1 < s.Length && s[i] == '\u200B')
                {
                    int end = s.IndexOf('\u200B', i + 1);
                    if (end > i)
                    {
                        i = end + 1;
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
            // While _isDialogOpen is set, losing focus does nothing and the editor stays open.
            if (_isDialogOpen) return;
            SaveTextFromEditor();
            // After committing, the edit target is cleared as well, which SaveTextFromEditor
            // leaves set on success.
            _textEditMode = false;
            _currentTextSettings = null;
            _editingAnnotation = null;
            this.Cursor = Cursors.Default;
        }

        private void TextEditor_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter commits the text, and SuppressKeyPress keeps the newline out of the box.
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
            // Escape hides the editor and clears text mode without calling SaveTextFromEditor.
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
            // Shift+Enter inserts a numbered line only when numbering is on. Otherwise the key
            // passes through to the text box unchanged.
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

        /// <summary>
        /// Starts a resize when the press lands in an edge zone. The zones are a 20-pixel corner
        /// square at the bottom right, else a 10-pixel strip on the right or along the bottom. The
        /// corner is tested first because it overlaps both strips. Presses elsewhere are left to
        /// the text box.
        /// </summary>
        private void TextEditor_MouseDown(object sender, MouseEventArgs e)
        {
            RichTextBox tb = (RichTextBox)sender;
            if (e.X > tb.Width - 20 && e.Y > tb.Height - 20)
            {
                _isResizing = true;
                _resizeStartPoint = e.Location;
                _originalSize = tb.Size;
                _resizeDirection = ResizeDirection.BottomRight;
                tb.Cursor = Cursors.SizeNWSE;
            }
            else if (e.X > tb.Width - 10)
            {
                _isResizing = true;
                _resizeStartPoint = e.Location;
                _originalSize = tb.Size;
                _resizeDirection = ResizeDirection.Right;
                tb.Cursor = Cursors.SizeWE;
            }
            else if (e.Y > tb.Height - 10)
            {
                _isResizing = true;
                _resizeStartPoint = e.Location;
                _originalSize = tb.Size;
                _resizeDirection = ResizeDirection.Bottom;
                tb.Cursor = Cursors.SizeNS;
            }
        }

        private void TextEditor_MouseMove(object sender, MouseEventArgs e)
        {
            RichTextBox tb = (RichTextBox)sender;
            if (_isResizing)
            {
                // The offset is measured from the press point and added to the size recorded at
                // mouse-down, not to the current size, so repeated moves do not accumulate.
                int dx = e.X - _resizeStartPoint.X;
                int dy = e.Y - _resizeStartPoint.Y;
                int newW = tb.Width;
                int newH = tb.Height;

                switch (_resizeDirection)
                {
                    case ResizeDirection.Right:
                        // Each resizable axis is clamped to at least 100 wide or 60 high; for
                        // example, dragging the right edge 250 pixels left from 300 wide gives
                        // 100.
                        newW = Math.Max(100, _originalSize.Width + dx);
                        break;
                    case ResizeDirection.Bottom:
                        newH = Math.Max(60, _originalSize.Height + dy);
                        break;
                    case ResizeDirection.BottomRight:
                        newW = Math.Max(100, _originalSize.Width + dx);
                        newH = Math.Max(60, _originalSize.Height + dy);
                        break;
                }
                tb.Size = new Size(newW, newH);
                tb.Invalidate();
            }
            else if (e.X > tb.Width - 20 && e.Y > tb.Height - 20)
            {
                tb.Cursor = Cursors.SizeNWSE;
            }
            else if (e.X > tb.Width - 10)
            {
                tb.Cursor = Cursors.SizeWE;
            }
            else if (e.Y > tb.Height - 10)
            {
                tb.Cursor = Cursors.SizeNS;
            }
            else
            {
                tb.Cursor = Cursors.IBeam;
            }
        }

        private void TextEditor_MouseUp(object sender, MouseEventArgs e)
        {
            // Any resize ends on release, and the text cursor returns.
            _isResizing = false;
            ((RichTextBox)sender).Cursor = Cursors.IBeam;
        }

        /// <summary>
        /// Flips grid visibility, saves it to the app settings when they exist, and repaints the
        /// picture box.
        /// </summary>
        public void ToggleGrid()
        {
            _gridVisible = !_gridVisible;
            if (_appSettings != null)
            {
                _appSettings.GridVisible = _gridVisible;
                _appSettings.Save();
            }
            _pictureBox.Invalidate();
        }

        public void SetGridSpacing(float spacing, bool isCm)
        {
            // Non-positive spacing is ignored. The unit flag is stored together with the value,
            // and a repaint happens only while the grid is visible.
            if (spacing > 0)
            {
                _gridSpacing = spacing;
                _gridSpacingIsCm = isCm;
                if (_gridVisible) _pictureBox.Invalidate();
            }
        }

        public void SetGridColor(Color color)
        {
            // The caller's alpha is replaced by 100, so the stored grid colour always has that
            // alpha.
            _gridColor = Color.FromArgb(100, color.R, color.G, color.B);
            if (_gridVisible) _pictureBox.Invalidate();
        }
    }
}
