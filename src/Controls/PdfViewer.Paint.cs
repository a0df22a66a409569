/*
 * Handles the viewer's pointer-to-page coordinate mapping, turns finished line, shape and
 * highlight gestures into stored annotations, and paints everything shown over the rendered page
 * image. Each Process method scales the screen-pixel gesture down by _zoom into page units, draws
 * the result through _editor, appends an Annotation to _document, persists it, records an undoable
 * history action, then re-renders and raises ModifiedStateChanged. PictureBox_Paint runs on every
 * invalidation and layers its output in a fixed order, so later items appear on top of earlier
 * ones. All stored geometry is in page units and is multiplied by _zoom only at draw time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using PelsaTor.Models;
using PelsaTor.Services;
using Newtonsoft.Json;
using PdfSharp.Drawing;
using PelsaTor.Properties;
using Font = System.Drawing.Font;
using SortOrder = System.Windows.Forms.SortOrder;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        // Helper method to convert mouse coordinates to PDF points (accounting for scroll)
        private PointF GetPdfPointFromMouse(Point mouseLocation)
        {
            // Get the mouse position relative to the picture box considering scroll
            int mouseX = mouseLocation.X - _pictureBox.Location.X + _panel.AutoScrollPosition.X;
            int mouseY = mouseLocation.Y - _pictureBox.Location.Y + _panel.AutoScrollPosition.Y;

            // Convert to PDF coordinates
            float pdfX = mouseX / _zoom;
            float pdfY = mouseY / _zoom;

            return new PointF(pdfX, pdfY);
        }

        private void NavigateToAnnotation(string targetId)
        {
            // A missing id leaves the view and the selection unchanged.
            var target = _document.Annotations.FirstOrDefault(a => a.Id == targetId);
            if (target == null) return;

            // The page is switched before the selection is set, so the later repaint shows the
            // target's own page.
            if (target.PageNumber != _currentPage)
                GoToPage(target.PageNumber);

            // Selection mode is turned on here so PictureBox_Paint draws the frame and handles for
            // this item.
            _selectedItem = new AnnotationSelectable(target, this);
            _annotationSelectionMode = true;

            _pictureBox.Invalidate();
            // Listeners get a one-item list holding the same selectable object that is drawn as
            // selected.
            AnnotationSelectionRequested?.Invoke(this, new List<ISelectable> { _selectedItem });
        }
        private void ProcessLineAnnotation(Point endPoint)
        {
            // _lineStartPoint must have a value, because .Value throws otherwise. Both ends are in
            // picture box pixels and are divided by _zoom into page units.
            PointF start = new PointF(_lineStartPoint.Value.X / _zoom, _lineStartPoint.Value.Y / _zoom);
            PointF end = new PointF(endPoint.X / _zoom, endPoint.Y / _zoom);

            // The line is drawn through the editor before the annotation record is created; both
            // receive the same page-unit points.
            _editor.DrawLine(_currentPage, start, end, _lineColor, _lineThickness);

            // Bounds is the normalized box around the two ends: start (100,50) and end (40,80)
            // give X 40, Y 50, width 60 and height 30. StartPoint and EndPoint keep the direction
            // but truncate to whole units.
            var annotation = new Annotation
            {
                PageNumber = _currentPage,
                Bounds = new RectangleF(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y),
                                        Math.Abs(start.X - end.X), Math.Abs(start.Y - end.Y)),
                StartPoint = new Point((int)start.X, (int)start.Y),
                EndPoint = new Point((int)end.X, (int)end.Y),
                Color = _lineColor,
                Type = AnnotationType.Line,
                CreatedAt = DateTime.Now,
                LineWidth = _lineThickness,
                LineDashStyle = _lineDashStyle,
                PdfBorderDashStyle = ConvertToXDashStyle(_lineDashStyle)
            };

            _document.Annotations.Add(annotation);
            // The annotation list is persisted right away, before the history entry is recorded.
            _document.SaveAnnotationsToJson();

            // Clearing the start point ends the rubber-band preview in DrawCurrentSelection and
            // readies the next line.
            _lineStartPoint = null;
            this.Cursor = Cursors.Default;
            _currentSelection = Rectangle.Empty;

            // ... история ...
            CurrentPageHistory.AddAction(new AddLineAction(this, _currentPage, start, end, _lineColor, _lineThickness, annotation));

            // The history is saved after AddAction so the stored history includes this line.
            SaveHistoryToJson();
            RenderCurrentPage();
            _isModified = true;

            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            // The selectable list is rebuilt last, after the new annotation is already in
            // _document.Annotations.
            RebuildSelectableList();
        }
        /// <summary>
        /// Maps a System.Drawing dash style to its PdfSharp counterpart. Solid, Custom and any
        /// other value fall through to XDashStyle.Solid.
        /// </summary>
        private PdfSharp.Drawing.XDashStyle ConvertToXDashStyle(DashStyle dashStyle)
        {
            switch (dashStyle)
            {
                case DashStyle.Dash:
                    return PdfSharp.Drawing.XDashStyle.Dash;
                case DashStyle.Dot:
                    return PdfSharp.Drawing.XDashStyle.Dot;
                case DashStyle.DashDot:
                    return PdfSharp.Drawing.XDashStyle.DashDot;
                case DashStyle.DashDotDot:
                    return PdfSharp.Drawing.XDashStyle.DashDotDot;
                default:
                    return PdfSharp.Drawing.XDashStyle.Solid;
            }
        }

        /// <summary>
        /// Expects _currentSelection to hold the dragged rectangle in picture box pixels. It is
        /// scaled by 1/_zoom on all four values, so at zoom 2 a 200×100 selection becomes 100×50
        /// page units.
        /// </summary>
        private void ProcessShapeAnnotation()
        {
            RectangleF selectedRect = new RectangleF(
                _currentSelection.X / _zoom,
                _currentSelection.Y / _zoom,
                _currentSelection.Width / _zoom,
                _currentSelection.Height / _zoom);

            // The editor receives every current shape setting. Fill opacity goes only to the
            // annotation, not to this call.
            _editor.DrawShape(_currentPage, selectedRect, _currentShapeType,
                             _shapeColor, _shapeLineWidth, _shapeFilled, _shapeCornerRadius,
                              _currentTriangleOrientation);

            // The annotation's Bounds is the same page-unit rectangle passed to the editor, so
            // stored and drawn geometry match.
            Annotation annotation = new Annotation
            {
                PageNumber = _currentPage,
                Bounds = selectedRect,
                Color = _shapeColor,
                Type = AnnotationType.Shape,
                CreatedAt = DateTime.Now,
                ShapeType = _currentShapeType,
                IsFilled = _shapeFilled,
                LineWidth = _shapeLineWidth,
                CornerRadius = _shapeCornerRadius,
                TriangleOrientation = _currentTriangleOrientation,
                FillOpacity = _shapeFillOpacity
            };

            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();

            // Resetting the selection state stops DrawCurrentSelection from painting the drag
            // rectangle on the next repaint.
            _isSelecting = false;
            _currentSelection = Rectangle.Empty;

            // ... история ...
            CurrentPageHistory.AddAction(new AddShapeAction(this, _currentPage, selectedRect,
                _currentShapeType, _shapeColor, _shapeLineWidth, _shapeFilled,
                _shapeCornerRadius, _currentTriangleOrientation, annotation));

            SaveHistoryToJson();
            RenderCurrentPage();
            _isModified = true;

            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            RebuildSelectableList();
        }
        /// <summary>
        /// Follows the same scale, store, history and render order as ProcessShapeAnnotation, but
        /// records a highlight and its border settings.
        /// </summary>
        private void ProcessHighlightAnnotation()
        {
            // Converts the drag rectangle from picture box pixels to page units by dividing each
            // value by _zoom.
            RectangleF selectedRect = new RectangleF(
                _currentSelection.X / _zoom,
                _currentSelection.Y / _zoom,
                _currentSelection.Width / _zoom,
                _currentSelection.Height / _zoom);

            Annotation annotation = new Annotation
            {
                PageNumber = _currentPage,
                Bounds = selectedRect,
                Color = _currentHighlightColor,
                Opacity = (int)(_highlightOpacity * 2.55),
                Type = AnnotationType.Highlight,
                CreatedAt = DateTime.Now,
                UseBorder = _highlightUseBorder,
                BorderColor = _highlightBorderColor,
                BorderWidth = _highlightBorderWidth,
                BorderDashStyle = _highlightBorderStyle,
                BorderLeft = _highlightBorderLeft,
                BorderRight = _highlightBorderRight,
                BorderTop = _highlightBorderTop,
                BorderBottom = _highlightBorderBottom
            };

            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();

            // The editor call comes after the annotation is saved to JSON. Here the highlight is
            // drawn in _highlightColor with _highlightOpacity.
            _editor.AddHighlight(_currentPage, selectedRect, _highlightColor, _highlightOpacity);

            // ... история ...
            CurrentPageHistory.AddAction(new AddHighlightAction(this, _currentPage, selectedRect,
                _highlightColor, annotation));

            // History is saved before the selection is cleared. Neither value is used by the save,
            // so this order does not affect what is stored.
            SaveHistoryToJson();
            _isSelecting = false;
            _currentSelection = Rectangle.Empty;

            RenderCurrentPage();
            _isModified = true;

            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            RebuildSelectableList();
        }

        /// <summary>
        /// Draws overlays in a fixed order: selection, annotations, page numbers, optional grid and
        /// rulers first, then previews, the live pen stroke, selection frame and hint, magnifier
        /// box, OCR marks, screenshot box, protected outlines, and the A4 frame last.
        /// </summary>
        private void PictureBox_Paint(object sender, PaintEventArgs e)
        {
            DrawCurrentSelection(e.Graphics);
            DrawAnnotations(e.Graphics);
            DrawPageNumbers(e.Graphics);
            if (_gridVisible)
                DrawGrid(e.Graphics);
            DrawRulersOnPage(e.Graphics);

            // ---> НОВОЕ: отрисовка предпросмотра формулы
            if (_formulaPreviewMode && _pendingFormulaRoot != null && _lastClickPosition != Point.Empty)
            {
                // A new preview control is built on every repaint and is used only for its
                // DrawFormula routine, at scale 1.
                var previewControl = new FormulaPreviewControl(_pendingFormulaRoot, 1f);
                int x = _lastClickPosition.X;
                int y = _lastClickPosition.Y;
                // The pending size is truncated to whole pixels. new Bitmap throws
                // ArgumentException when either value is zero, so the size must be at least 1×1.
                int w = (int)_pendingFormulaSize.Width;
                int h = (int)_pendingFormulaSize.Height;

                // [ОПТИМИЗАЦИЯ 7.1] using блок
                using (var tempBmp = new Bitmap(w, h))
                using (var tempG = Graphics.FromImage(tempBmp))
                {
                    // The bitmap starts transparent so only the formula strokes show over the
                    // page.
                    tempG.Clear(Color.Transparent);
                    tempG.SmoothingMode = SmoothingMode.AntiAlias;
                    tempG.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                    previewControl.DrawFormula(tempG, _pendingFormulaRoot, new Rectangle(0, 0, w, h));

                    using (var imgAttrs = new ImageAttributes())
                    {
                        // The 0.5 in the alpha row and column halves every pixel's alpha and
                        // leaves RGB unchanged, so the preview shows at half opacity.
                        float[][] matrixItems = {
                    new float[] {1, 0, 0, 0, 0},
                        new float[] {0, 1, 0, 0, 0},
                        new float[] {0, 0, 1, 0, 0},
                        new float[] {0, 0, 0, 0.5f, 0},
                        new float[] {0, 0, 0, 0, 1}
                };
                        imgAttrs.SetColorMatrix(new ColorMatrix(matrixItems));

                        // The image is drawn 1:1 at the click point in picture box pixels, without
                        // applying _zoom.
                        e.Graphics.DrawImage(tempBmp, new Rectangle(x, y, w, h), 0, 0, w, h, GraphicsUnit.Pixel, imgAttrs);
                    }
                }
            }

            // ---> НОВОЕ: отрисовка предпросмотра ХИМ формулы
            if (_chemFormulaPreviewMode && _pendingChemFormulaRoot != null && _lastClickPosition != Point.Empty)
            {
                var previewControl = new ChemFormulaPreviewControl(_pendingChemFormulaRoot, 1f);
                int x = _lastClickPosition.X;
                int y = _lastClickPosition.Y;
                int w = (int)_pendingChemFormulaSize.Width;
                int h = (int)_pendingChemFormulaSize.Height;

                // The temporary bitmap and its Graphics are disposed on every paint, so nothing
                // from the preview outlives this call.
                using (var tempBmp = new Bitmap(w, h))
                using (var tempG = Graphics.FromImage(tempBmp))
                {
                    tempG.Clear(Color.Transparent);
                    tempG.SmoothingMode = SmoothingMode.AntiAlias;
                    tempG.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                    previewControl.DrawFormula(tempG, _pendingChemFormulaRoot, new Rectangle(0, 0, w, h));

                    using (var imgAttrs = new ImageAttributes())
                    {
                        // The alpha factor of 0.5 matches the formula preview, so both previews
                        // look equally faint.
                        float[][] matrixItems = {
                    new float[] {1, 0, 0, 0, 0},
                    new float[] {0, 1, 0, 0, 0},
                    new float[] {0, 0, 1, 0, 0},
                    new float[] {0, 0, 0, 0.5f, 0},
                    new float[] {0, 0, 0, 0, 1}
            };
                        imgAttrs.SetColorMatrix(new ColorMatrix(matrixItems));

                        e.Graphics.DrawImage(tempBmp, new Rectangle(x, y, w, h), 0, 0, w, h, GraphicsUnit.Pixel, imgAttrs);
                    }
                }
            }
            // [ОТРИСОВКА ЛИНИИ КАРАНДАША]
            if (_penMode && _isPenDrawing && _currentPenStroke.Count > 1)
            {
                // The raw points are interpolated with a Catmull-Rom spline using the arguments 8
                // and 0.5f, and the result is drawn as connected segments.
                List<PointF> smoothPoints = CatmullRomSpline(_currentPenStroke, 8, 0.5f);
                using (Pen pen = new Pen(_penColor, _penThickness))
                {
                    // Round caps and joins hide the seams where consecutive short segments meet.
                    pen.StartCap = pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;

                    // Antialiasing is set on the shared paint Graphics here, so it also applies to
                    // everything drawn after this block.
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                    for (int i = 0; i < smoothPoints.Count - 1; i++)
                    {
                        PointF p1 = smoothPoints[i];
                        PointF p2 = smoothPoints[i + 1];
                        // Each segment end is multiplied by _zoom to move from page units to
                        // screen pixels. The pen width is _penThickness and is not scaled.
                        e.Graphics.DrawLine(pen,
                            p1.X * _zoom, p1.Y * _zoom,
                            p2.X * _zoom, p2.Y * _zoom);
                    }
                }
            }
            // ---> ИЗМЕНЕНИЕ 2: ОТРИСОВКА ВЫДЕЛЕННОЙ АННОТАЦИИ
            if (_annotationSelectionMode && _selectedItem != null)
            {
                // Bounds are in page units, so each value is scaled by _zoom before drawing.
                RectangleF bounds = _selectedItem.Bounds;
                int x = (int)(bounds.X * _zoom);
                int y = (int)(bounds.Y * _zoom);
                int w = (int)(bounds.Width * _zoom);
                int h = (int)(bounds.Height * _zoom);

                // Заливаем серым, только если это формула
                if (_selectedItem is FormulaSelectable || _selectedItem is ChemFormulaSelectable)
                {
                    // A light gray fill (alpha 40) is added behind formula selections only; other
                    // selected items get just the frame and handles.
                    using (SolidBrush grayBrush = new SolidBrush(Color.FromArgb(40, Color.Gray)))
                    {
                        e.Graphics.FillRectangle(grayBrush, x, y, w, h);
                    }
                }
                // Handles are drawn for every selected item type, formula or not.
                DrawAnnotationSelectionHandles(e.Graphics, bounds);
            }
            // A separate pass after the frame, so the hint text is drawn on top of the handles.
            if (_annotationSelectionMode && _selectedItem != null)
            {
                // Рисуем подсказку только для формул
                if (_selectedItem is FormulaSelectable || _selectedItem is ChemFormulaSelectable)
                {
                    RectangleF bounds = _selectedItem.Bounds;
                    int x = (int)(bounds.X * _zoom);
                    int y = (int)(bounds.Y * _zoom);
                    int w = (int)(bounds.Width * _zoom);
                    int h = (int)(bounds.Height * _zoom);

                    // Fixed hint shown above formula selections, telling the user to hold Ctrl and
                    // stretch the frame until the whole formula fits.
                    string hintText = "↔ Нажав Ctrl растяните рамку\nдо полного отображения формулы в ней";
                    using (Font hintFont = new Font("Segoe UI", 9f, FontStyle.Bold))
                    using (Brush textBrush = new SolidBrush(Color.Blue))
                    {
                        // The text is measured first so it can be centered horizontally on the
                        // frame.
                        SizeF textSize = e.Graphics.MeasureString(hintText, hintFont);

                        // Позиция: по центру сверху от рамки
                        float textX = x + (w - textSize.Width) / 2f;
                        // The text sits 5 px above the frame. If that would go above the top edge
                        // it moves 5 px below the frame: with y 10 and a text height of 32, textY
                        // becomes -27, so it is placed at y + h + 5.
                        float textY = y - textSize.Height - 5;

                        // Если выше страницы — под рамку
                        if (textY < 0)
                            textY = y + h + 5;

                        e.Graphics.DrawString(hintText, hintFont, textBrush, textX, textY);
                    }
                }
            }
            // ---> ОТРИСОВКА ЛУПЫ
            if (_isMagnifierActive && _isSelecting && _currentSelection.Width > 0)
            {
                using (Pen pen = new Pen(Color.Red, 2) { DashStyle = DashStyle.Dash })
                using (Brush fillBrush = new SolidBrush(Color.FromArgb(50, Color.Red)))
                {
                    e.Graphics.FillRectangle(fillBrush, _currentSelection);
                    e.Graphics.DrawRectangle(pen, _currentSelection);
                }
            }

            // The flag appears only on the page it was set for. Its position is scaled by _zoom,
            // but the icon is always drawn at 16×16 px.
            if (this._ocrFlagBounds.HasValue && _ocrFlagPage == _currentPage)
            {
                int x = (int)(this._ocrFlagBounds.Value.X * _zoom);
                int y = (int)(this._ocrFlagBounds.Value.Y * _zoom);
                using (var bmp = Resources.icon_flag)
                {
                    e.Graphics.DrawImage(bmp, x, y, 16, 16);
                }
            }

            // The OCR and screenshot rectangles are drawn as given, with no _zoom scaling, because
            // they are already in picture box pixels.
            if (_ocrSelectionMode && !_ocrSelectionRect.IsEmpty)
            {
                using (Pen pen = new Pen(Color.Blue, 2) { DashStyle = DashStyle.Dash })
                {
                    e.Graphics.DrawRectangle(pen, _ocrSelectionRect);
                }
            }

            if (_screenshotMode && !_screenshotRect.IsEmpty)
            {
                using (Pen pen = new Pen(Color.Blue, 2) { DashStyle = DashStyle.Dash })
                {
                    e.Graphics.DrawRectangle(pen, _screenshotRect);
                }
            }
            // Every protected annotation on the current page gets a dotted, semi-transparent dark
            // red outline on top of its normal drawing.
            if (_document != null)
            {
                // Рисуем внешний периметр для защищённых аннотаций
                foreach (var ann in _document.Annotations
                    .Where(a => a.PageNumber == _currentPage && a.IsProtectedFromEditing))
                {
                    Rectangle r = new Rectangle(
                        (int)(ann.Bounds.X * _zoom),
                        (int)(ann.Bounds.Y * _zoom),
                        (int)(ann.Bounds.Width * _zoom),
                        (int)(ann.Bounds.Height * _zoom));
                    using (var pen = new Pen(Color.FromArgb(120, 200, 30, 30), 1.5f) { DashStyle = DashStyle.Dot })
                        e.Graphics.DrawRectangle(pen, r);
                }
            }
            // The frame is drawn only when a page image is loaded. _a4FrameInPdf is in page units
            // and is scaled like the annotations.
            if (_a4FrameVisible && !_a4FrameInPdf.IsEmpty && _pictureBox.Image != null)
            {
                Rectangle r = new Rectangle(
                    (int)(_a4FrameInPdf.X * _zoom),
                    (int)(_a4FrameInPdf.Y * _zoom),
                    (int)(_a4FrameInPdf.Width * _zoom),
                    (int)(_a4FrameInPdf.Height * _zoom));

                // A solid 2 px blue border marks the frame itself.
                using (var pen = new Pen(Color.Blue, 2.0f) { DashStyle = DashStyle.Solid })
                    e.Graphics.DrawRectangle(pen, r);

                // Тонкая обводка-мягкий фон поверх страницы за пределами A4
                using (var pen2 = new Pen(Color.FromArgb(80, Color.Blue), 1.0f)
                { DashStyle = DashStyle.Dash })
                    e.Graphics.DrawRectangle(pen2, r.X - 2, r.Y - 2, r.Width + 4, r.Height + 4);
            }
        }


        /// <summary>
        /// Converts page-unit bounds to screen pixels, then draws a dashed frame and eight square
        /// handles.
        /// </summary>
        private void DrawAnnotationSelectionHandles(Graphics g, RectangleF pdfBounds)
        {
            int x = (int)(pdfBounds.X * _zoom);
            int y = (int)(pdfBounds.Y * _zoom);
            int w = (int)(pdfBounds.Width * _zoom);
            // Each value is truncated separately after scaling, so frame edges can shift by up to
            // a pixel compared with the exact scaled rectangle.
            int h = (int)(pdfBounds.Height * _zoom);

            // Рамка
            Rectangle screenRect = new Rectangle(x, y, w, h);
            using (Pen pen = new Pen(Color.Blue, 1))
            {
                pen.DashStyle = DashStyle.Dash;
                g.DrawRectangle(pen, screenRect);
            }

            // Маркеры (углы и середины сторон)
            Point[] points = new Point[]
            {
new Point(x, y), new Point(x + w, y),
new Point(x, y + h), new Point(x + w, y + h),
new Point(x + w / 2, y), new Point(x + w / 2, y + h),
new Point(x, y + h / 2), new Point(x + w, y + h / 2)
            };

            // Each handle is an ANNOTATION_HANDLE_SIZE square centered on its point, filled white
            // and then outlined in blue so it stays visible on any background.
            foreach (var p in points)
            {
                g.FillRectangle(Brushes.White, p.X - ANNOTATION_HANDLE_SIZE / 2, p.Y - ANNOTATION_HANDLE_SIZE / 2, ANNOTATION_HANDLE_SIZE, ANNOTATION_HANDLE_SIZE);
                g.DrawRectangle(Pens.Blue, p.X - ANNOTATION_HANDLE_SIZE / 2, p.Y - ANNOTATION_HANDLE_SIZE / 2, ANNOTATION_HANDLE_SIZE, ANNOTATION_HANDLE_SIZE);
            }
        }
        /// <summary>
        /// Draws the in-progress interactions: the drag rectangle while selecting and the
        /// rubber-band line while placing a line.
        /// </summary>
        private void DrawCurrentSelection(Graphics g)
        {
            // A drag with zero width draws nothing, so a simple click shows no selection box.
            if (_isSelecting && _currentSelection.Width > 0)
            {
                using (Pen pen = new Pen(Color.Blue, 2) { DashStyle = DashStyle.Dash })
                using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(50, Color.Blue)))
                {
                    g.FillRectangle(fillBrush, _currentSelection);
                    g.DrawRectangle(pen, _currentSelection);
                }

            }

            // The rubber band runs from _lineStartPoint to the cursor's current position, read
            // here instead of from a mouse event, so it follows the pointer on every repaint.
            if (_lineMode && _lineStartPoint.HasValue)
            {
                // The screen cursor position is converted into picture box client coordinates, the
                // same space as _lineStartPoint.
                Point currentMousePos = _pictureBox.PointToClient(Cursor.Position);
                using (Pen pen = new Pen(_lineColor, 2) { DashStyle = DashStyle.Dash })
                {
                    g.DrawLine(pen, _lineStartPoint.Value, currentMousePos);
                }
            }
        }

        /// <summary>
        /// Draws the current page's annotations one by one, then formulas, chemical formulas and
        /// page layout on top of them.
        /// </summary>
        private void DrawAnnotations(Graphics g)
        {
            // _linkRects is emptied at the start of each pass, so it only ever holds entries from
            // the current paint.
            _linkRects.Clear();
            // With no document loaded, nothing is drawn, not even formulas or layout.
            if (_document == null) return;

            foreach (var ann in _document.Annotations)
            {
                if (ann.PageNumber != _currentPage) continue;

                try
                {
                    // В режиме миниатюр пропускаем комментарии
                    if (_zoom == THUMBNAIL_ZOOM_FACTOR &&
                        ann.Type == AnnotationType.Note) continue;

                    // Each annotation has its own try/catch, so an error in one is written to
                    // debug output and the rest of the page still draws.
                    DrawAnnotation(g, ann);
                }
                catch (Exception ex)
                {
                    // логируем и продолжаем, а не пропускаем всё молча
                    System.Diagnostics.Debug.WriteLine(
                        $"DrawAnnotation error for '{ann.Id}': {ex.Message}");
                }
            }

            // Formulas and chemical formulas are drawn here, after the loop, so they appear above
            // the other annotations.
            DrawFormulas(g);
            DrawChemFormulas(g);
            DrawPageLayout(g);
        }

        /// <summary>
        /// Dispatches on annotation type. Types with no case, including Formula and ChemFormula,
        /// draw nothing here.
        /// </summary>
        private void DrawAnnotation(Graphics g, Annotation ann)
        {
            switch (ann.Type)
            {
                case AnnotationType.Highlight:
                    DrawHighlightAnnotation(g, ann);
                    break;
                case AnnotationType.Note:
                    DrawNoteAnnotation(g, ann);
                    break;
                case AnnotationType.Text:
                    DrawTextAnnotation(g, ann);
                    break;
                case AnnotationType.Underline:
                    DrawUnderlineAnnotation(g, ann);
                    break;
                case AnnotationType.Line:
                    DrawLineAnnotation(g, ann);
                    break;
                case AnnotationType.Image:
                    DrawImageAnnotation(g, ann);
                    break;
                case AnnotationType.Watermark:
                    DrawWatermarkAnnotation(g, ann);
                    break;
                case AnnotationType.Shape:
                    DrawShapeAnnotation(g, ann);
                    break;
                case AnnotationType.PenStroke:
                    DrawPenStroke(g, ann);
                    break;
                case AnnotationType.Table:
                    DrawTableAnnotation(g, ann);
                    break;
                    // AnnotationType.Formula и AnnotationType.ChemFormula 
                    // обрабатываются отдельно через DrawFormulas / DrawChemFormulas
            }
        }
        /// <summary>
        /// Fills the scaled bounds with the stored color at ann.Opacity alpha, then draws any
        /// selected border sides.
        /// </summary>
        private void DrawHighlightAnnotation(Graphics g, Annotation ann)
        {
            Rectangle r = new Rectangle(
                (int)(ann.Bounds.X * _zoom), (int)(ann.Bounds.Y * _zoom),
                (int)(ann.Bounds.Width * _zoom), (int)(ann.Bounds.Height * _zoom));

            using (SolidBrush brush = new SolidBrush(Color.FromArgb(ann.Opacity, ann.Color)))
                g.FillRectangle(brush, r);

            // Рисуем границу в экранном масштабе (не PDF!)
            if (ann.UseBorder)
            {
                // The border width is scaled with _zoom: a BorderWidth of 2 at zoom 1.5 gives a 3
                // px pen.
                float scaledWidth = ann.BorderWidth * _zoom;
                using (Pen pen = new Pen(ann.BorderColor, scaledWidth))
                {
                    // Each side is drawn on its own, so any combination of the four flags works,
                    // for example top and bottom only.
                    if (ann.BorderTop) g.DrawLine(pen, r.Left, r.Top, r.Right, r.Top);
                    if (ann.BorderBottom) g.DrawLine(pen, r.Left, r.Bottom, r.Right, r.Bottom);
                    if (ann.BorderLeft) g.DrawLine(pen, r.Left, r.Top, r.Left, r.Bottom);
                    if (ann.BorderRight) g.DrawLine(pen, r.Right, r.Top, r.Right, r.Bottom);
                }
            }
        }

        /// <summary>
        /// Draws the note icon at the scaled position, plus a reply-count badge when the note has
        /// replies.
        /// </summary>
        private void DrawNoteAnnotation(Graphics g, Annotation ann)
        {
            // Для ответов иконку не рисуем
            if (!string.IsNullOrEmpty(ann.ParentAnnotationId))
            {
                return;
            }

            // Рисуем иконку для основного комментария
            float x = ann.Bounds.X * _zoom;
            float y = ann.Bounds.Y * _zoom;

            // The icon size scales with _zoom, unlike the fixed 16 px flag icon used in
            // PictureBox_Paint.
            float size = NOTE_ICON_SIZE * _zoom;
            Image noteImg = GetNoteIconImage();
            // If the icon resource could not be loaded, the icon is skipped but the badge is still
            // drawn.
            if (noteImg != null)
            {
                g.DrawImage(noteImg, x, y, size, size);
            }

            // Если есть ответы, рисуем крошечный бейдж с числом
            if (ann.ReplyCount > 0)
            {
                string badgeText = ann.ReplyCount.ToString();
                using (Font badgeFont = new Font("Arial", 8, FontStyle.Bold))
                using (SolidBrush textBrush = new SolidBrush(Color.White))
                using (SolidBrush badgeBrush = new SolidBrush(Color.Red))
                {
                    SizeF textSize = g.MeasureString(badgeText, badgeFont);
                    // The badge sits 12 px in from the icon's right edge and 5 px above its top,
                    // offsets that do not change with zoom.
                    float badgeX = x + size - 12;
                    float badgeY = y - 5;
                    // The badge is a circle whose diameter is the larger text dimension plus 4, so
                    // "12" fits inside a round badge.
                    float r = Math.Max(textSize.Width, textSize.Height) + 4;

                    g.FillEllipse(badgeBrush, badgeX, badgeY, r, r);
                    // The text is centered in the circle by splitting the leftover space equally
                    // on each side.
                    g.DrawString(badgeText, badgeFont, textBrush, badgeX + (r - textSize.Width) / 2, badgeY + (r - textSize.Height) / 2);
                }
            }
        }

        // ⚡⚡⚡ Кэшированная иконка заметки
        private Image GetNoteIconImage()
        {
            // The flag is set before the load attempt, so a failed load is not retried and the
            // method keeps returning null.
            if (!_noteIconLoaded)
            {
                _noteIconLoaded = true;
                // A load failure is swallowed and leaves _cachedNoteIcon unchanged; callers must
                // handle a null result.
                try { _cachedNoteIcon = Properties.Resources.note_icon; }
                catch (Exception) { }
            }
            // Every call after the first returns the same cached instance without touching the
            // resources again.
            return _cachedNoteIcon;
        }
    }
}
