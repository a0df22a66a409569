/*
 * Extends the PDF viewer with three overlays drawn over the current page (margin and grid guides,
 * pixel or centimetre rulers, and math and chemical formulas), plus the logic that places
 * formulas. Page geometry is kept in page units and multiplied by _zoom for drawing, while mouse
 * positions arrive in screen pixels and are divided by _zoom before they are stored. A formula is
 * placed either at once or through a preview mode: entering it attaches mouse handlers that record
 * the cursor in _lastClickPosition, and a click inserts the formula and detaches them. Each
 * insertion writes three stores that share one id: _formulaStorage, the document's annotations and
 * the page's undo history. All formula JSON passes through DeserializeFormulaElements, which
 * rejects any "$type" outside an allowed set before Json.NET builds the objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PelsaTor.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaTor.Services;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        /// <summary>
        /// Opens a modal dialog while the inline text editor is at the page's bottom edge, offering
        /// a smaller font, a wider editor, or cancel. _isWarningShown is true only while the dialog
        /// is up; _isDialogOpen is set here and not reset.
        /// </summary>
        private void ShowTextBoundaryWarning()
        {
            _isWarningShown = true;
            _isDialogOpen = true;

            using (var warningForm = new Form())
            {
                warningForm.Text = "Текст выходит за границы";
                warningForm.Size = new Size(400, 150);
                warningForm.StartPosition = FormStartPosition.CenterParent;
                warningForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                warningForm.MaximizeBox = false;
                warningForm.MinimizeBox = false;
                warningForm.BackColor = Color.FromArgb(60, 60, 60);
                warningForm.ForeColor = Color.White;
                warningForm.TopMost = true;

                var label = new Label
                {
                    Text = "Текст достиг нижнего края. Выберите действие:",
                    Location = new Point(20, 15),
                    Size = new Size(350, 25),
                    ForeColor = Color.White
                };

                var btnDecrease = new Button
                {
                    Text = "Уменьшить шрифт",
                    Location = new Point(20, 50),
                    Size = new Size(110, 35),
                    BackColor = Color.FromArgb(128, 128, 128),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };

                var btnExpand = new Button
                {
                    Text = "Увеличить ширину",
                    Location = new Point(140, 50),
                    Size = new Size(110, 35),
                    BackColor = Color.FromArgb(54, 54, 54),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };

                // DialogResult.Cancel makes ShowDialog close when this button is clicked, with no
                // handler of its own.
                var btnCancel = new Button
                {
                    Text = "Отмена",
                    Location = new Point(260, 50),
                    Size = new Size(110, 35),
                    BackColor = Color.FromArgb(212, 12, 12),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    DialogResult = DialogResult.Cancel
                };

                btnDecrease.FlatAppearance.BorderSize = 0;
                btnExpand.FlatAppearance.BorderSize = 0;
                btnCancel.FlatAppearance.BorderSize = 0;

                btnDecrease.Click += (s, args) =>
                {
                    if (_currentTextSettings != null)
                    {
                        // Lowers the stored size by one point with a floor of 8. The editor font
                        // is scaled to screen: for example, 12 becomes 11, and at zoom 1.5 with
                        // DisplayScale 1 the editor font becomes 16.5.
                        _currentTextSettings.FontSize = Math.Max(8, _currentTextSettings.FontSize - 1);
                        float newFontSize = _currentTextSettings.FontSize * _zoom * DisplayScale;
                        FontStyle style = _textEditor.Font.Style;
                        _textEditor.Font = new Font(_currentTextSettings.FontName ?? "Arial", newFontSize, style);

                        if (_editingAnnotation != null)
                        {
                            _editingAnnotation.FontSize = _currentTextSettings.FontSize;
                            // Fragments is cleared after the font size changes, and only then is
                            // the annotation saved and the page re-rendered.
                            _editingAnnotation.Fragments = null;
                            _document?.SaveAnnotationsToJson();
                            RenderCurrentPage();
                        }
                    }
                    warningForm.Close();
                };

                btnExpand.Click += (s, args) =>
                {
                    // The editor grows by 50 screen pixels. The annotation's width and height are
                    // converted back to page units: an editor 250 pixels wide at zoom 2 gives a
                    // bounds width of 125.
                    _textEditor.Width += 50;
                    _textEditor.Invalidate();
                    if (_editingAnnotation != null)
                    {
                        _editingAnnotation.Bounds = new RectangleF(
                            _editingAnnotation.Bounds.X,
                            _editingAnnotation.Bounds.Y,
                            _textEditor.Width / _zoom,
                            _textEditor.Height / _zoom
                        );
                        _document?.SaveAnnotationsToJson();
                        RenderCurrentPage();
                    }
                    warningForm.Close();
                };

                warningForm.Controls.AddRange(new Control[] { label, btnDecrease, btnExpand, btnCancel });
                // ShowDialog blocks until a button closes the form; the using block then disposes
                // the form and its child controls.
                warningForm.ShowDialog();
            }

            _isWarningShown = false;
        }
        /// <summary>
        /// Returns the layout stored for _currentPage, or null when the document, its metadata or
        /// that page's entry is absent.
        /// </summary>
        public PageLayoutSettings GetCurrentPageLayout()
        {
            if (_document?.Metadata?.PageLayoutSettings != null &&
                _document.Metadata.PageLayoutSettings.ContainsKey(_currentPage))
            {
                return _document.Metadata.PageLayoutSettings[_currentPage];
            }
            return null;
        }
        /// <summary>
        /// Draws the margin outline, a faint margin tint and optional grid cells for the current
        /// page, in page units times _zoom. It does nothing when the layout is missing or disabled,
        /// or when no page size can be found.
        /// </summary>
        private void DrawPageLayout(Graphics g)
        {
            if (_document?.Metadata?.PageLayoutSettings == null) return;

            var layout = GetCurrentPageLayout();
            if (layout == null || !layout.IsEnabled) return;
            
            float pageWidth, pageHeight;
            
            // The size comes from the document metadata first and from the renderer second; the
            // renderer is used only for an index below its page count.
            var pageSize = _document.Metadata.GetPageSize(_currentPage);
            if (pageSize != null)
            {
                pageWidth = pageSize.Width;
                pageHeight = pageSize.Height;
            }
            else if (_renderer != null && _currentPage < _renderer.PageCount)
            {
                var size = _renderer.GetPageSize(_currentPage);
                pageWidth = size.Width;
                pageHeight = size.Height;
            }
            else
            {
                return;
            }

            float scale = _zoom;
            var contentBounds = layout.GetContentBounds(pageWidth, pageHeight);
            RectangleF scaledContentBounds = new RectangleF(
                contentBounds.X * scale,
                contentBounds.Y * scale,
                contentBounds.Width * scale,
                contentBounds.Height * scale
            );

            using (var pen = new Pen(layout.MarginColor, 2f))
            {
                pen.DashStyle = DashStyle.Dash;
                g.DrawRectangle(pen, scaledContentBounds.X, scaledContentBounds.Y, 
                    scaledContentBounds.Width, scaledContentBounds.Height);
            }

            // The four bands do not overlap. Left and right bands span the full height, while top
            // and bottom span only the content width, so each margin area is tinted once at alpha
            // 30 and no corner is tinted twice.
            using (var brush = new SolidBrush(Color.FromArgb(30, layout.MarginColor)))
            {
                g.FillRectangle(brush, 0, 0, contentBounds.X * scale, pageHeight * scale);
                g.FillRectangle(brush, (contentBounds.X + contentBounds.Width) * scale, 0, 
                    pageWidth * scale - (contentBounds.X + contentBounds.Width) * scale, pageHeight * scale);
                g.FillRectangle(brush, contentBounds.X * scale, 0, 
                    contentBounds.Width * scale, contentBounds.Y * scale);
                g.FillRectangle(brush, contentBounds.X * scale, (contentBounds.Y + contentBounds.Height) * scale, 
                    contentBounds.Width * scale, pageHeight * scale - (contentBounds.Y + contentBounds.Height) * scale);
            }

            if (layout.DivideVertical || layout.DivideHorizontal)
            {
                // Each cell gets a dotted outline and a 4×4 dot at its centre. Both loops use the
                // same cells list returned by GetGridCells.
                var cells = layout.GetGridCells(pageWidth, pageHeight);
                using (var pen = new Pen(layout.DivisionColor, 1f))
                {
                    pen.DashStyle = DashStyle.Dot;
                    foreach (var cell in cells)
                    {
                        RectangleF scaledCell = new RectangleF(
                            cell.X * scale,
                            cell.Y * scale,
                            cell.Width * scale,
                            cell.Height * scale
                        );
                        g.DrawRectangle(pen, scaledCell.X, scaledCell.Y, scaledCell.Width, scaledCell.Height);
                    }
                }

                using (var dotBrush = new SolidBrush(layout.DivisionColor))
                {
                    foreach (var cell in cells)
                    {
                        // Cell centres are computed in page units and then scaled: a cell at X
                        // 100, width 50 at zoom 2 puts the dot centre at 250.
                        float centerX = (cell.X + cell.Width / 2) * scale;
                        float centerY = (cell.Y + cell.Height / 2) * scale;
                        g.FillEllipse(dotBrush, centerX - 2, centerY - 2, 4, 4);
                    }
                }
            }
        }
        /// <summary>
        /// Exists only as a public entry point; the layout is drawn as part of RenderCurrentPage.
        /// </summary>
        public void RefreshPageWithLayout()
        {
            RenderCurrentPage();
        }
        /// <summary>
        /// Draws top and left rulers straight onto the picture box surface in screen pixels,
        /// measured from the box's top-left corner. It returns early when rulers are hidden or no
        /// page image is loaded.
        /// </summary>
        private void DrawRulersOnPage(Graphics g)
        {
            if (!_rulersVisible) return;
            if (_pictureBox.Image == null) return;

            int width = _pictureBox.Width;
            int height = _pictureBox.Height;
            // The screen DPI relates page points (1/72 inch) to the "px" values shown in pixel
            // mode.
            float screenDPI = _appSettings.GetScreenDPI();

            using (var rulerBandBrush = new SolidBrush(Color.FromArgb(20, Color.White)))
            {
                // A 20-pixel translucent band along the top and left edges sits behind the ticks
                // and labels.
                g.FillRectangle(rulerBandBrush, 0, 0, width, 20);
                g.FillRectangle(rulerBandBrush, 0, 0, 20, height);
            }

            using (var rulerEdgePen = new Pen(Color.Black, RULER_MAIN_LINE_WIDTH))
            {
                g.DrawLine(rulerEdgePen, 0, 0, width, 0);
                g.DrawLine(rulerEdgePen, 0, 0, 0, height);
            }

            bool showCM = _appSettings.RulerShowCentimeters;
            const float POINTS_PER_CM = 28.346457f;
            int labelDividerPixels = 100;
            float minorTickStep;

            if (showCM)
            {
                minorTickStep = POINTS_PER_CM;
            }
            else
            {
                // Pixel mode derives its label spacing from the page width, falling back to 595
                // points. With 595 points at 96 DPI the page is 8.26 inches, or about 793 pixels.
                float pageWidthInches = (_document?.Metadata?.GetPageSize(_currentPage)?.Width ?? 595) / 72f;
                float pageInPixels = pageWidthInches * screenDPI;

                int[] divisors = { 50, 100, 200, 500, 1000, 2000 };

                // Picks the first divisor that gives at most 8 labels across the page. For 793
                // pixels, 50 gives 15.9, so 100 is chosen. When every divisor gives more than 8,
                // the initial 100 is kept.
                foreach (int divisor in divisors)
                {
                    if (pageInPixels / divisor <= 8)
                    {
                        labelDividerPixels = divisor;
                        break;
                    }
                }

                // Five minor ticks per label step, expressed in points: 100 px at 96 DPI gives 100
                // × 72 / 96 / 5 = 15 points. The 0.1 floor keeps the step from reaching zero.
                minorTickStep = labelDividerPixels * 72f / screenDPI / 5;
                if (minorTickStep < 0.1f) minorTickStep = 0.1f;
            }

            // The step position adds up rounding, which may land just under a multiple as well as
            // just over it.
            bool OnMultiple(float value, float multiple)
            {
                // Example: 9.996 % 5 leaves 4.996, and 5 − 4.996 = 0.004, which is under 0.01, so
                // 9.996 counts as a multiple of 5.
                float rest = value % multiple;
                return rest < 0.01f || multiple - rest < 0.01f;
            }

            // Examples: 15 points at zoom 1 stays 15 pixels. At zoom 0.4 it is 6, and ceil(2.5) =
            // 3 makes it 18. One centimetre at zoom 0.25 is 7.09, and ×3 gives 21.26.
            float screenStep = minorTickStep * _zoom;
            // Ticks are never closer than 15 screen pixels, whatever the zoom. The step stays a
            // whole multiple of the minor step, so ticks still land on the label multiples.
            if (screenStep < 15f) screenStep *= (float)Math.Ceiling(15f / screenStep);

            using (var rulerPen = new Pen(Color.Black, 1))
            using (var rulerFont = new Font("Segoe UI", RULER_FONT_SIZE))
            using (var rulerBrush = new SolidBrush(Color.Black))
            {

                // The position is accumulated as a float and truncated for drawing; the range
                // check skips any value that truncates outside 0..width.
                for (float pos = 0; pos <= width; pos += screenStep)
                {
                    int currentPos_int = (int)pos;
                    if (currentPos_int < 0 || currentPos_int > width) continue;

                    // Dividing by _zoom gives the page position in points, so label values stay
                    // the same at every zoom level.
                    float absolutePixel = pos / _zoom;
                    bool isLabelTick;

                    if (showCM)
                    {
                        // A tick gets a label only when its page position lies within 0.01 of a
                        // multiple of 5 cm, or of labelDividerPixels in pixel mode.
                        isLabelTick = OnMultiple(absolutePixel / POINTS_PER_CM, 5);
                    }
                    else
                    {
                        // Example at zoom 1 and 96 DPI with a 15-pixel step: pos 75 is 75 points,
                        // or 100 px, a multiple of 100, so it gets a long tick and the label "100
                        // px".
                        isLabelTick = OnMultiple(absolutePixel / 72f * screenDPI, labelDividerPixels);
                    }

                    int tickLength = isLabelTick ? RULER_TICK_LONG : RULER_TICK_SHORT;
                    g.DrawLine(rulerPen, currentPos_int, 0, currentPos_int, tickLength);

                    // The zero tick is never labelled. A label is drawn centred on its tick only
                    // if it fits entirely inside the box width.
                    if (isLabelTick && currentPos_int > 0 && absolutePixel > 0)
                    {
                        string labelText;
                        if (!showCM)
                        {
                            int displayPixels = (int)Math.Round(absolutePixel / 72f * screenDPI);
                            labelText = displayPixels + " px";
                        }
                        else
                        {
                            int displayCM = (int)Math.Round(absolutePixel / POINTS_PER_CM);
                            labelText = displayCM + " см";
                        }

                        var labelSize = g.MeasureString(labelText, rulerFont);
                        float labelX = currentPos_int - labelSize.Width / 2;

                        if (labelX >= 0 && labelX + labelSize.Width <= width)
                        {
                            g.DrawString(labelText, rulerFont, rulerBrush, labelX, tickLength + 2);
                        }
                    }
                }

                // The vertical ruler repeats the same stepping and label test along the height,
                // drawing ticks to the right of the left edge.
                for (float pos = 0; pos <= height; pos += screenStep)
                {
                    int currentPos_int = (int)pos;
                    if (currentPos_int < 0 || currentPos_int > height) continue;

                    float absolutePixel = pos / _zoom;
                    bool isLabelTick;

                    if (showCM)
                    {
                        isLabelTick = OnMultiple(absolutePixel / POINTS_PER_CM, 5);
                    }
                    else
                    {
                        isLabelTick = OnMultiple(absolutePixel / 72f * screenDPI, labelDividerPixels);
                    }

                    int tickLength = isLabelTick ? RULER_TICK_LONG : RULER_TICK_SHORT;

                    g.DrawLine(rulerPen, 0, currentPos_int, tickLength, currentPos_int);

                    if (isLabelTick && currentPos_int > 0 && absolutePixel > 0)
                    {
                        string labelText;
                        if (!showCM)
                        {
                            int displayPixels = (int)Math.Round(absolutePixel / 72f * screenDPI);
                            labelText = displayPixels + " px";
                        }
                        else
                        {
                            int displayCM = (int)Math.Round(absolutePixel / POINTS_PER_CM);
                            labelText = displayCM + " см";
                        }

                        var labelSize = g.MeasureString(labelText, rulerFont);
                        // Vertical labels are centred on the tick in Y and skipped when they would
                        // cross the top or bottom edge.
                        float labelY = currentPos_int - labelSize.Height / 2;

                        if (labelY >= 0 && labelY + labelSize.Height <= height)
                        {
                            g.DrawString(labelText, rulerFont, rulerBrush, tickLength + 2, labelY);
                        }
                    }
                }
            }

            // A fixed crosshair with a small circle is drawn at (16,16), where the two ruler bands
            // meet.
            using (var markerPen = new Pen(Color.Black, 1))
            {
                int markerX = 16;
                int markerY = 16;

                g.DrawLine(markerPen, markerX - 8, markerY, markerX + 8, markerY);
                g.DrawLine(markerPen, markerX, markerY - 8, markerX, markerY + 8);

                g.DrawEllipse(markerPen, markerX - 3, markerY - 3, 6, 6);
            }
        }
        /// <summary>
        /// Only invalidates; the rulers are redrawn during the picture box's paint.
        /// </summary>
        public void RefreshRulers()
        {
            if (_rulersVisible)
            {
                _pictureBox.Invalidate();
            }
        }
        /// <summary>
        /// Flips visibility and saves the new state in the app settings when they exist, so it
        /// persists, then repaints.
        /// </summary>
        public void ToggleRulers()
        {
            _rulersVisible = !_rulersVisible;
            if (_appSettings != null)
            {
                _appSettings.RulersVisible = _rulersVisible;
                _appSettings.Save();
            }
            _pictureBox.Invalidate();
        }
        public bool AreRulersVisible()
        {
            return _rulersVisible;
        }
        /// <summary>
        /// Adds a math formula at a screen point with no annotation or history entry. The point is
        /// divided by _zoom; the size is measured at scale 1 and also divided by _zoom, so 120
        /// pixels wide at zoom 2 is stored as 60.
        /// </summary>
        public  void InsertFormula(Point position, string formulaJson)
        {
            if (string.IsNullOrEmpty(formulaJson) || _formulaStorage == null)
                return;

            PointF pdfPosition = new PointF(position.X / _zoom, position.Y / _zoom);

            var elements = DeserializeFormulaElements<IFormulaElement>(formulaJson);
            var root = new CompositeElement { Children = elements };

            var preview = new FormulaPreviewControl(root, 1.0f);
            var size = preview.MeasureFormula(root);

            RectangleF bounds = new RectangleF(pdfPosition.X, pdfPosition.Y, size.Width / _zoom, size.Height / _zoom);

            _formulaStorage.Add(_currentPage, formulaJson, bounds);
            RenderCurrentPage();
        }
        /// <summary>
        /// Draws every formula stored for the current page at its stored position.
        /// </summary>
        private void DrawFormulas(Graphics g)
        {
            if (_formulaStorage == null)
                return;

            var formulas = _formulaStorage.GetForPage(_currentPage);
            foreach (var formula in formulas)
            {
                DrawFormulaFromJson(g, formula.Bounds, formula.FormulaDataJson);
            }
        }
        /// <summary>
        /// Renders a formula at the current zoom into a transparent bitmap of its measured size,
        /// then copies the bitmap to the stored position times _zoom. Any exception, including a
        /// zero measured size that Bitmap rejects, ends the method with nothing drawn.
        /// </summary>
        private void DrawFormulaFromJson(Graphics g, RectangleF bounds, string formulaJson)
        {
            if (string.IsNullOrEmpty(formulaJson))
                return;

            try
            {
                var elements = DeserializeFormulaElements<IFormulaElement>(formulaJson);
                if (elements == null || elements.Count == 0)
                    return;

                var root = new CompositeElement { Children = elements };
                var preview = new FormulaPreviewControl(root, _zoom);
                var size = preview.MeasureFormula(root);

                int x = (int)(bounds.X * _zoom);
                int y = (int)(bounds.Y * _zoom);
                int width = (int)size.Width;
                int height = (int)size.Height;
                using (var bmp = new Bitmap(width, height))
                {
                    using (var tempGraphics = Graphics.FromImage(bmp))
                    {
                        tempGraphics.Clear(Color.Transparent);
                        tempGraphics.SmoothingMode = SmoothingMode.AntiAlias;
                        tempGraphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                        preview.DrawFormula(tempGraphics, root, new Rectangle(0, 0, width, height));
                    }
                    g.DrawImage(bmp, x, y);
                }
            }
            catch (Exception)
            {

            }
        }
        
        public Point GetLastClickPosition()
        {
            return _lastClickPosition;
        }
        
        /// <summary>
        /// Starts placement mode: the formula is parsed and measured once here, and the mouse
        /// handlers follow the cursor until a click. An empty or null element list leaves the mode
        /// off.
        /// </summary>
        public void EnterFormulaPreviewMode(string formulaJson, string formulaPreview = null, string formulaId = null)
        {
            var elements = DeserializeFormulaElements<IFormulaElement>(formulaJson);
            if (elements == null || elements.Count == 0) return;

            _pendingFormulaRoot = new CompositeElement();
            foreach (var el in elements)
                _pendingFormulaRoot.Children.Add(el);

            _pendingFormulaJson = formulaJson;
            _pendingFormulaPreview = formulaPreview ?? "";
            _pendingFormulaId = formulaId;

            var preview = new FormulaPreviewControl(_pendingFormulaRoot, 1.0f);
            _pendingFormulaSize = preview.MeasureFormula(_pendingFormulaRoot);

            _formulaPreviewMode = true;
            // These handlers stay attached until ExitFormulaPreviewMode removes them.
            _pictureBox.MouseMove += PictureBox_FormulaPreviewMouseMove;
            _pictureBox.MouseClick += PictureBox_FormulaPreviewMouseClick;
            this.Cursor = Cursors.Cross;
            _pictureBox.Invalidate();
        }
        
        /// <summary>
        /// Keeps the cursor position in _lastClickPosition, which InsertFormulaDirectly also reads
        /// as a default target, and repaints so the preview follows the cursor.
        /// </summary>
        private void PictureBox_FormulaPreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Сохраняем позицию курсора
            if (_formulaPreviewMode && _pendingFormulaRoot != null)
            {
                _lastClickPosition = e.Location;
                _pictureBox.Invalidate();
            }
        }

        /// <summary>
        /// One click places the pending formula and leaves preview mode at once.
        /// </summary>
        private void PictureBox_FormulaPreviewMouseClick(object sender, MouseEventArgs e)
        {
            if (_formulaPreviewMode && !string.IsNullOrEmpty(_pendingFormulaJson))
            {
                InsertFormulaAtPosition(e.Location, _pendingFormulaJson);
                ExitFormulaPreviewMode();
            }
        }

        /// <summary>
        /// Clears the pending formula data, detaches both preview handlers and restores the cursor.
        /// _pendingFormulaId and _pendingFormulaPreview are not cleared here.
        /// </summary>
        private void ExitFormulaPreviewMode()
        {
            _formulaPreviewMode = false;
            _pendingFormulaJson = "";
            _pendingFormulaRoot = null;
            _pendingFormulaSize = SizeF.Empty;
            
            _pictureBox.MouseMove -= PictureBox_FormulaPreviewMouseMove;
            _pictureBox.MouseClick -= PictureBox_FormulaPreviewMouseClick;
            this.Cursor = Cursors.Default;
            RenderCurrentPage();
        }

        /// <summary>
        /// Stores a formula under one id in the annotations, the formula storage and the page's
        /// history, then selects it. A non-null _pendingFormulaId means an existing formula is
        /// being replaced.
        /// </summary>
        private void InsertFormulaAtPosition(Point position, string formulaJson)
        {
            if (_formulaStorage == null) return;

            PointF pdfPosition = new PointF(position.X / _zoom, position.Y / _zoom);

            var elements = DeserializeFormulaElements<IFormulaElement>(formulaJson);
            var root = new CompositeElement { Children = elements };

            var preview = new FormulaPreviewControl(root, 1.0f);
            var size = preview.MeasureFormula(root);

            RectangleF bounds = new RectangleF(pdfPosition.X, pdfPosition.Y, size.Width / _zoom, size.Height / _zoom);

            // With no pending id a new GUID is used, so a plain insert never collides with an
            // existing formula.
            string formulaId = _pendingFormulaId ?? Guid.NewGuid().ToString();

            var annotation = new Annotation
            {
                PageNumber = _currentPage,
                Bounds = bounds,
                Type = AnnotationType.Formula,
                FormulaDataJson = formulaJson,
                CreatedAt = DateTime.Now,
                Id = formulaId
            };
            // Removing any annotation with the same id before adding keeps one annotation per
            // formula id.
            var existingAnnotation = _document.Annotations.FirstOrDefault(a => a.Id == formulaId);
            if (existingAnnotation != null)
                _document.Annotations.Remove(existingAnnotation);
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();
            ISelectable selected = null;

            if (_pendingFormulaId != null)
            {
                // The earlier, not-yet-canceled add action for this id is reverted and marked
                // canceled. Storage is written afterwards, checked again by id, so it ends up
                // holding the new JSON and bounds either way.
                var oldAction = CurrentPageHistory.Actions.OfType<AddFormulaAction>()
                    .FirstOrDefault(a => a.FormulaId == formulaId && !a.IsCanceled);
                if (oldAction != null)
                {
                    oldAction.Revert();
                    oldAction.IsCanceled = true;
                }

                if (_formulaStorage.GetFormulaById(formulaId) != null)
                {
                    _formulaStorage.UpdateFormula(formulaId, _currentPage, formulaJson, bounds);
                }
                else
                {
                    _formulaStorage.AddWithId(formulaId, _currentPage, formulaJson, bounds);
                }

                // Both branches then record a fresh add action carrying the new data and preview
                // text.
                CurrentPageHistory.AddAction(new AddFormulaAction(this, _currentPage, pdfPosition, formulaJson, bounds, formulaId, _pendingFormulaPreview));
            }
            else
            {
                _formulaStorage.AddWithId(formulaId, _currentPage, formulaJson, bounds);
                CurrentPageHistory.AddAction(new AddFormulaAction(this, _currentPage, pdfPosition, formulaJson, bounds, formulaId, _pendingFormulaPreview));
            }
            RebuildSelectableList();
            SaveHistoryToJson();
            RenderCurrentPage();
            RebuildSelectableList();
            string newId = formulaId;
            // The selection is looked up by id in the list rebuilt after rendering; when it is
            // found, annotation selection mode is switched on.
            selected = _selectableItems.FirstOrDefault(i => i.Id == newId);
            if (selected != null)
            {
                _annotationSelectionMode = true;
                _selectedItem = selected;
                _pictureBox.Invalidate();
            }
            // Marks the viewer modified and raises ModifiedStateChanged directly.
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Inserts without preview mode. It does nothing when there is no JSON, no storage or no
        /// pages.
        /// </summary>
        public void InsertFormulaDirectly(string formulaJson, string formulaPreview = null, string formulaId = null, Point? screenPosition = null)
        {
            if (string.IsNullOrEmpty(formulaJson) || _formulaStorage == null) return;
            if (_document == null || _document.TotalPages == 0) return;

            // Target priority: the explicit screen point, then the last recorded mouse position,
            // then the page centre. Point.Empty is (0,0), so a recorded position of exactly (0,0)
            // counts as none.
            Point pos;
            if (screenPosition.HasValue)
                pos = screenPosition.Value;
            else if (_lastClickPosition != Point.Empty)
                pos = _lastClickPosition;
            else
            {
                // The page centre is in screen pixels: a 595×842 page at zoom 1 gives (297,421).
                var (pageWidth, pageHeight) = GetPageSizeInPoints(_currentPage);
                pos = new Point((int)(pageWidth * _zoom / 2), (int)(pageHeight * _zoom / 2));
            }

            _pendingFormulaId = formulaId;
            _pendingFormulaPreview = formulaPreview ?? "";

            // The id and preview text are set only for this call; finally clears them even when
            // insertion throws, so they never reach a later insertion.
            try
            {
                InsertFormulaAtPosition(pos, formulaJson);
            }
            finally
            {
                _pendingFormulaId = null;
                _pendingFormulaPreview = null;
            }
        }
        
        /// <summary>
        /// Puts a formula back into storage by id: it is added when absent and overwritten when
        /// present, then the page is re-rendered.
        /// </summary>
        public void AddFormulaFromHistory(int pageNumber, PointF position, string formulaJson, RectangleF bounds, string formulaId)
        {
            if (_formulaStorage == null)
                return;

            if (_formulaStorage.GetFormulaById(formulaId) == null)
            {
                _formulaStorage.AddWithId(formulaId, pageNumber, formulaJson, bounds);
            }
            else
            {
                _formulaStorage.UpdateFormula(formulaId, pageNumber, formulaJson, bounds);
            }

            RenderCurrentPage();
        }
        
        /// <summary>
        /// Deletes by id from storage alone; annotations and history are not touched.
        /// </summary>
        public void RemoveFormulaFromHistory(int pageNumber, string formulaId)
        {
            if (_formulaStorage == null) return;

            _formulaStorage.Remove(formulaId);
            RebuildSelectableList();
            RenderCurrentPage();
        }

        /// <summary>
        /// Deletes a formula from storage and annotations and cancels its add actions, saving and
        /// refreshing only when at least one of these changed something.
        /// </summary>
        public void RemoveFormulaEverywhere(string formulaId)
        {
            if (string.IsNullOrEmpty(formulaId) || _document == null) return;

            bool modified = false;

            if (_formulaStorage != null && _formulaStorage.GetFormulaById(formulaId) != null)
            {
                _formulaStorage.Remove(formulaId);
                modified = true;
            }

            var annotation = _document.Annotations.FirstOrDefault(a => a.Id == formulaId);
            // History is searched on the annotation's page, falling back to the current page when
            // no annotation has this id.
            int pageNumber = annotation?.PageNumber ?? _currentPage;

            if (annotation != null)
            {
                _document.Annotations.Remove(annotation);
                modified = true;
            }

            var history = GetHistoryForPage(pageNumber);
            foreach (var action in history.Actions)
            {
                if (action is AddFormulaAction addAction && addAction.FormulaId == formulaId && !addAction.IsCanceled)
                {
                    addAction.IsCanceled = true;
                    modified = true;
                }
            }

            // With nothing found, nothing is saved, the selection is kept and no re-render
            // happens.
            if (!modified) return;

            _document.SaveAnnotationsToJson();
            SaveHistoryToJson();

            // A selected item with this id is deselected and SelectionCleared is raised, so
            // nothing stays selected for a removed formula.
            if (_selectedItem != null && string.Equals(_selectedItem.Id, formulaId, StringComparison.Ordinal))
            {
                _selectedItem = null;
                _annotationSelectionMode = false;
                _pictureBox.Invalidate();
                SelectionCleared?.Invoke(this, EventArgs.Empty);
            }

            RebuildSelectableList();
            RenderCurrentPage();
            SetModified(true);
        }

        /// <summary>
        /// Chemical counterpart of InsertFormula, using the chemical element types, preview control
        /// and storage.
        /// </summary>
        public void InsertChemFormula(Point position, string formulaJson)
        {
            if (string.IsNullOrEmpty(formulaJson) || _chemFormulaStorage == null)
                return;

            PointF pdfPosition = new PointF(position.X / _zoom, position.Y / _zoom);

            var elements = DeserializeFormulaElements<IChemFormulaElement>(formulaJson);
            var root = new ChemCompositeElement { Children = elements };

            var preview = new ChemFormulaPreviewControl(root, 1.0f);
            var size = preview.MeasureFormula(root);

            RectangleF bounds = new RectangleF(pdfPosition.X, pdfPosition.Y, size.Width / _zoom, size.Height / _zoom);

            _chemFormulaStorage.Add(_currentPage, formulaJson, bounds);
            RenderCurrentPage();
        }
        
        /// <summary>
        /// Draws every chemical formula stored for the current page.
        /// </summary>
        private void DrawChemFormulas(Graphics g)
        {
            if (_chemFormulaStorage == null)
                return;

            var formulas = _chemFormulaStorage.GetForPage(_currentPage);
            foreach (var formula in formulas)
            {
                DrawChemFormulaFromJson(g, formula.Bounds, formula.FormulaDataJson);
            }
        }
        
        /// <summary>
        /// Same bitmap-then-copy drawing as DrawFormulaFromJson, using chemical types; any
        /// exception leaves the formula undrawn.
        /// </summary>
        private void DrawChemFormulaFromJson(Graphics g, RectangleF bounds, string formulaJson)
        {
            if (string.IsNullOrEmpty(formulaJson))
                return;

            try
            {
                var elements = DeserializeFormulaElements<IChemFormulaElement>(formulaJson);
                if (elements == null || elements.Count == 0)
                    return;

                var root = new ChemCompositeElement { Children = elements };
                var preview = new ChemFormulaPreviewControl(root, _zoom);
                var size = preview.MeasureFormula(root);

                int x = (int)(bounds.X * _zoom);
                int y = (int)(bounds.Y * _zoom);
                int width = (int)size.Width;
                int height = (int)size.Height;

                using (var bmp = new Bitmap(width, height))
                {
                    using (var tempGraphics = Graphics.FromImage(bmp))
                    {
                        tempGraphics.Clear(Color.Transparent);
                        tempGraphics.SmoothingMode = SmoothingMode.AntiAlias;
                        tempGraphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                        preview.DrawFormula(tempGraphics, root, new Rectangle(0, 0, width, height));
                    }
                    g.DrawImage(bmp, x, y);
                }
            }
            catch (Exception)
            {

            }
        }
        
        /// <summary>
        /// Chemical counterpart of EnterFormulaPreviewMode, with its own pending fields and
        /// handlers; it does nothing for an empty element list.
        /// </summary>
        public void EnterChemFormulaPreviewMode(string formulaJson, string formulaPreview = null, string formulaId = null)
        {
            var elements = DeserializeFormulaElements<IChemFormulaElement>(formulaJson);
            if (elements != null && elements.Count > 0)
            {
                _pendingChemFormulaRoot = new ChemCompositeElement();
                foreach (var el in elements)
                    _pendingChemFormulaRoot.Children.Add(el);

                _pendingChemFormulaJson = formulaJson;
                _pendingChemFormulaPreview = formulaPreview ?? "";
                _pendingChemFormulaId = formulaId;

                var preview = new ChemFormulaPreviewControl(_pendingChemFormulaRoot, 1.0f);
                _pendingChemFormulaSize = preview.MeasureFormula(_pendingChemFormulaRoot);

                _chemFormulaPreviewMode = true;
                _pictureBox.MouseMove += PictureBox_ChemFormulaPreviewMouseMove;
                _pictureBox.MouseClick += PictureBox_ChemFormulaPreviewMouseClick;
                this.Cursor = Cursors.Cross;
                _pictureBox.Invalidate();
            }
        }
        
        /// <summary>
        /// Records the cursor in the same _lastClickPosition used by math formula preview.
        /// </summary>
        private void PictureBox_ChemFormulaPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_chemFormulaPreviewMode && _pendingChemFormulaRoot != null)
            {
                _lastClickPosition = e.Location;
                _pictureBox.Invalidate();
            }
        }

        /// <summary>
        /// Deserializes a list of T, letting "$type" choose concrete classes
        /// (TypeNameHandling.Auto), but first checks every "$type" in the JSON. The allowed set is
        /// anchored on the assembly that defines T.
        /// </summary>
        private static List<T> DeserializeFormulaElements<T>(string formulaJson)
        {
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto
            };

            // The check runs only for non-blank input; an empty or whitespace string goes straight
            // to JsonConvert.
            if (!string.IsNullOrWhiteSpace(formulaJson))
            {
                Assembly modelAssembly = typeof(T).Assembly;
                // Only objects and arrays are searched. A bare JSON value such as 5 is not a
                // container, so it skips the check.
                var container = JToken.Parse(formulaJson) as JContainer;
                if (container != null)
                {
                    foreach (var property in container.DescendantsAndSelf().OfType<JProperty>())
                    {
                        if (property.Name != "$type")
                            continue;
                        // A "$type" whose value is not a string, or names a type outside the
                        // allowed set, aborts the whole deserialization with an exception.
                        string typeName = property.Value.Type == JTokenType.String ? (string)property.Value : null;
                        if (typeName == null || !IsFormulaModelType(typeName, modelAssembly))
                            throw new JsonSerializationException("Type is not allowed in formula data: " + typeName);
                    }
                }
            }

            return JsonConvert.DeserializeObject<List<T>>(formulaJson, settings);
        }

        /// <summary>
        /// Resolves a type name and applies the allowed-type rule. Names that cannot be resolved
        /// are rejected.
        /// </summary>
        private static bool IsFormulaModelType(string typeName, Assembly modelAssembly)
        {
            Type type = Type.GetType(typeName, false);
            // Fallback for non-generic names: in "A.B, C", when C exactly equals the model
            // assembly's simple name, A.B is looked up in that assembly. An assembly part carrying
            // extra details such as a version does not match.
            if (type == null && typeName.IndexOf('[') < 0)
            {
                int comma = typeName.IndexOf(',');
                if (comma > 0 && string.Equals(typeName.Substring(comma + 1).Trim(), modelAssembly.GetName().Name, StringComparison.Ordinal))
                    type = modelAssembly.GetType(typeName.Substring(0, comma).Trim(), false);
            }
            return type != null && IsFormulaModelType(type, modelAssembly);
        }

        /// <summary>
        /// Allows types defined in the model assembly, primitives, string and decimal. Arrays are
        /// checked by element type; generics must be List&lt;&gt; or a model-assembly generic, with
        /// every type argument allowed. For example int[] passes, while
        /// Dictionary&lt;string,int&gt; fails because Dictionary&lt;,&gt; is neither.
        /// </summary>
        private static bool IsFormulaModelType(Type type, Assembly modelAssembly)
        {
            if (type.IsArray)
                return IsFormulaModelType(type.GetElementType(), modelAssembly);
            if (type.IsGenericType)
                return (type.GetGenericTypeDefinition() == typeof(List<>) || type.Assembly == modelAssembly)
                    && type.GetGenericArguments().All(t => IsFormulaModelType(t, modelAssembly));
            return type.Assembly == modelAssembly || type.IsPrimitive || type == typeof(string) || type == typeof(decimal);
        }
    }
}
