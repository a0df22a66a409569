/*
 * Commits a finished rectangle selection as a highlight and paints the overlay of the PDF viewer's
 * picture box: selections, annotations, formula and pen previews, selection handles, and OCR and
 * screenshot frames. Stored annotation geometry is kept in page units and multiplied by _zoom at
 * paint time. The live rectangles (_currentSelection, _ocrSelectionRect, _screenshotRect,
 * _lineStartPoint) are already in picture box pixels and are drawn as they are.
 * ProcessHighlightAnnotation writes the new highlight to _document, the editor and the per-page
 * history, then clears the selection and re-renders so the Paint handler draws it from
 * _document.Annotations. PictureBox_Paint draws its layers in a fixed order, so later layers cover
 * earlier ones, and DrawAnnotations hands each annotation of _currentPage to a drawer chosen by
 * its type.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using PelsaTor.Models;
using PelsaTor.Properties;
using PelsaTor.Services;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Интерактивный элемент управления для отображения и аннотирования PDF-документов.
    /// Обеспечивает рендеринг страниц, масштабирование, выделение областей, рисование аннотаций,
    /// управление вводом, рендеринг колонтитулов и интеграцию с историей отмен/повторов.
    /// </summary>
    public partial class PdfViewer : UserControl
    {
        #region Highlight Annotation Processing

        /// <summary>
        /// Обрабатывает добавление аннотации выделения после завершения выделения области.
        /// </summary>
        private void ProcessHighlightAnnotation()
        {
            // The selection is held in picture box pixels, and dividing each component by _zoom
            // turns it into page units that stay valid at any zoom; for example, at zoom 2 a
            // selection at X 300 with width 80 becomes X 150 with width 40.
            RectangleF pdfRect = new RectangleF(
                _currentSelection.X / _zoom,
                _currentSelection.Y / _zoom,
                _currentSelection.Width / _zoom,
                _currentSelection.Height / _zoom);

            // Opacity maps a 0–100 value onto the 0–255 alpha range by multiplying by 2.55 and
            // truncating, so 50 gives 127. The border settings are value copies of the current
            // highlight options, so later option changes do not alter this annotation.
            var annotation = new Annotation
            {
                PageNumber = _currentPage,
                Bounds = pdfRect,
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

            // The annotation is added to the document before the JSON save, so the saved
            // annotation file already contains it.
            _document.Annotations.Add(annotation);
            _document.SaveAnnotationsToJson();

            // The editor is given the same page-unit rectangle together with _highlightColor and
            // the unconverted _highlightOpacity value.
            _editor.AddHighlight(_currentPage, pdfRect, _highlightColor, _highlightOpacity);

            // Добавление действия в историю
            CurrentPageHistory.AddAction(new AddHighlightAction(this, _currentPage, pdfRect, _highlightColor, annotation));
            // The action keeps a reference to the annotation object just added to
            // _document.Annotations, and the history is saved to JSON right after the action is
            // recorded.
            SaveHistoryToJson();

            // Clearing _isSelecting and the rectangle before RenderCurrentPage means the next
            // paint skips both the dashed selection in DrawCurrentSelection and the magnifier
            // frame, since both test _isSelecting.
            _isSelecting = false;
            _currentSelection = Rectangle.Empty;

            RenderCurrentPage();
            // The modified flag is set before ModifiedStateChanged is raised, so the flag is
            // already true when handlers run.
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            // The selectable list is rebuilt last, after the highlight is in
            // _document.Annotations, so the rebuild sees the new highlight.
            RebuildSelectableList();
        }

        #endregion

        #region Event Handlers & Drawing

        /// <summary>
        /// Обработчик события Paint для _pictureBox. Рисует текущее выделение, аннотации, формулы, сетку, линейки, лупу и скриншоты.
        /// </summary>
        /// <param name="sender">Объект, вызвавший событие (PictureBox).</param>
        /// <param name="e">Аргументы события Paint, содержит Graphics для кисти.</param>
        private void PictureBox_Paint(object sender, PaintEventArgs e)
        {
            // Отрисовка текущего выделения (в процессе выделения прямоугольника)
            DrawCurrentSelection(e.Graphics);

            // Отрисовка всех аннотаций на текущей странице
            DrawAnnotations(e.Graphics);

            // Отрисовка номеров страниц, если они включены
            DrawPageNumbers(e.Graphics);

            // Отрисовка сетки, если она включена
            if (_gridVisible)
            {
                // Layers are painted in this order: live selection and line preview, annotations
                // with formulas and page layout, page numbers, the grid, rulers, and then the
                // previews and frames below. Each later layer covers the earlier ones, so the grid
                // lies over annotations.
                DrawGrid(e.Graphics);
            }

            // Отрисовка линейки (если включены)
            DrawRulersOnPage(e.Graphics);

            // === РАЗДЕЛ: Предпросмотр формулы (при клике без выделения) ===
            if (_formulaPreviewMode && _pendingFormulaRoot != null && _lastClickPosition != Point.Empty)
            {
                // The formula is drawn into an off-screen bitmap of _pendingFormulaSize at scale
                // 1.0 and placed at the last click point. Both dimensions are truncated to int and
                // must be at least 1, since Bitmap rejects a zero width or height. Because the
                // condition requires _lastClickPosition to differ from Point.Empty, a click
                // recorded exactly at (0, 0) shows no preview.
                var previewControl = new FormulaPreviewControl(_pendingFormulaRoot, 1.0f);
                int x = _lastClickPosition.X;
                int y = _lastClickPosition.Y;
                int width = (int)_pendingFormulaSize.Width;
                int height = (int)_pendingFormulaSize.Height;
                using (Bitmap bmp = new Bitmap(width, height))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // Clearing to transparent keeps the area around the formula glyphs
                        // see-through when the bitmap is blended over the page.
                        g.Clear(Color.Transparent);
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.TextRenderingHint = TextRenderingHint.AntiAlias;
                        previewControl.DrawFormula(g, _pendingFormulaRoot, new Rectangle(0, 0, width, height));

                        // Применяем полупрозрачность
                        using (ImageAttributes wmAttributes = new ImageAttributes())
                        {
                            // The colour matrix passes red, green and blue through unchanged and
                            // multiplies alpha by 0.5, so an opaque formula pixel is drawn at half
                            // opacity and a transparent one stays transparent.
                            float[][] colorMatrixElements = {
                                new float[]{1, 0, 0, 0, 0},
                                new float[]{0, 1, 0, 0, 0},
                                new float[]{0, 0, 1, 0, 0},
                                new float[]{0, 0, 0, 0.5f, 0},
                                new float[]{0, 0, 0, 0, 1}
                            };
                            wmAttributes.SetColorMatrix(new ColorMatrix(colorMatrixElements));
                            // The source rectangle equals the bitmap size and the destination has
                            // the same width and height, so the image is placed at the click point
                            // without scaling.
                            e.Graphics.DrawImage(bmp, new Rectangle(x, y, width, height),
                                0, 0, width, height, GraphicsUnit.Pixel, wmAttributes);
                        }
                    }
                }
            }

            // === РАЗДЕЛ: Предпросмотр химической формулы (при клике без выделения) ===
            if (_chemFormulaPreviewMode && _pendingChemFormulaRoot != null && _lastClickPosition != Point.Empty)
            {
                // Same procedure as the formula preview above, applied to the pending chemical
                // formula with its own size; its bitmap dimensions likewise must be at least 1
                // after truncation.
                var previewControl = new ChemFormulaPreviewControl(_pendingChemFormulaRoot, 1.0f);
                int x = _lastClickPosition.X;
                int y = _lastClickPosition.Y;
                int width = (int)_pendingChemFormulaSize.Width;
                int height = (int)_pendingChemFormulaSize.Height;
                using (Bitmap bmp = new Bitmap(width, height))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.Transparent);
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.TextRenderingHint = TextRenderingHint.AntiAlias;
                        previewControl.DrawFormula(g, _pendingChemFormulaRoot, new Rectangle(0, 0, width, height));

                        // Применяем полупрозрачность
                        using (ImageAttributes wmAttributes = new ImageAttributes())
                        {
                            float[][] colorMatrixElements = {
                                new float[]{1, 0, 0, 0, 0},
                                new float[]{0, 1, 0, 0, 0},
                                new float[]{0, 0, 1, 0, 0},
                                new float[]{0, 0, 0, 0.5f, 0},
                                new float[]{0, 0, 0, 0, 1}
                            };
                            wmAttributes.SetColorMatrix(new ColorMatrix(colorMatrixElements));
                            e.Graphics.DrawImage(bmp, new Rectangle(x, y, width, height),
                                0, 0, width, height, GraphicsUnit.Pixel, wmAttributes);
                        }
                    }
                }
            }

            // === РАЗДЕЛ: Предпросмотр ручки (пока пользователь ведёт линию) ===
            if (_penMode && _isPenDrawing && _currentPenStroke.Count > 1)
            {
                // At least two recorded points are needed so there is a segment to draw. The
                // stroke points are in page units, and each smoothed point is multiplied by _zoom
                // before drawing.
                var smoothedPoints = CatmullRomSpline(_currentPenStroke, 8, 0.5f);
                using (Pen previewPen = new Pen(_penColor, _penThickness))
                {
                    // Round caps and joins let the many short consecutive segments meet without
                    // visible gaps or notches at the joints.
                    previewPen.StartCap = LineCap.Round;
                    previewPen.EndCap = LineCap.Round;
                    previewPen.LineJoin = LineJoin.Round;
                    // Setting anti-aliasing on e.Graphics affects everything drawn after this
                    // point in the same handler, not only the pen preview.
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                    for (int i = 0; i < smoothedPoints.Count - 1; i++)
                    {
                        var pdfP1 = smoothedPoints[i];
                        var pdfP2 = smoothedPoints[i + 1];
                        var p1 = new PointF(pdfP1.X * _zoom, pdfP1.Y * _zoom);
                        var p2 = new PointF(pdfP2.X * _zoom, pdfP2.Y * _zoom);
                        e.Graphics.DrawLine(previewPen, p1, p2);
                    }
                }
            }

            // === РАЗДЕЛ: Подсветка выделенного элемента (курсор-указатель) ===
            if (_annotationSelectionMode && _selectedItem != null)
            {
                // The selected item's bounds are in page units and are scaled to pixels here. The
                // grey fill is limited to formula items, while every selected item gets the frame
                // and handles.
                var bounds = _selectedItem.Bounds;
                int x = (int)(bounds.X * _zoom);
                int y = (int)(bounds.Y * _zoom);
                int w = (int)(bounds.Width * _zoom);
                int h = (int)(bounds.Height * _zoom);

                // Серый фон для формул
                if (_selectedItem is FormulaSelectable || _selectedItem is ChemFormulaSelectable)
                {
                    // EMPTY_VIEW_MARGIN is passed as the alpha component, which Color.FromArgb
                    // requires to lie within 0–255.
                    using (Brush fillBrush = new SolidBrush(Color.FromArgb(EMPTY_VIEW_MARGIN, 128, 128, 128)))
                    {
                        e.Graphics.FillRectangle(fillBrush, x, y, w, h);
                    }
                }

                // Рамка и маркеры
                DrawAnnotationSelectionHandles(e.Graphics, bounds);
            }

            // === РАЗДЕЛ: Подсказка синим цветом для формул (при выборе) ===
            if (_annotationSelectionMode && _selectedItem != null)
            {
                if (_selectedItem is FormulaSelectable || _selectedItem is ChemFormulaSelectable)
                {
                    var bounds = _selectedItem.Bounds;
                    int x = (int)(bounds.X * _zoom);
                    int y = (int)(bounds.Y * _zoom);
                    int w = (int)(bounds.Width * _zoom);
                    int h = (int)(bounds.Height * _zoom);

                    // The hint is drawn only for formula items, centred horizontally on the frame
                    // and placed 5 pixels above it.
                    string message = "↔ Растяните рамку до полного отображения формулы";
                    using (Font font = new Font("Segoe UI", 9, FontStyle.Bold))
                    using (Brush brush = new SolidBrush(Color.Blue))
                    {
                        SizeF size = e.Graphics.MeasureString(message, font);
                        float textX = x + (w - size.Width) / 2;
                        float textY = y - size.Height - 5;
                        // When the text would start above the top of the picture box, it moves to
                        // 5 pixels below the frame instead. For example, a frame at y 10 with
                        // 16-pixel-tall text gives −11, so the hint goes to y + h + 5.
                        if (textY < 0) textY = y + h + 5;
                        e.Graphics.DrawString(message, font, brush, textX, textY);
                    }
                }
            }

            // === РАЗДЕЛ: Лупа (увеличение участка экрана) ===
            if (_isMagnifierActive && _isSelecting && _currentSelection.Width > 0)
            {
                // The magnifier frame is shown only while a rectangle with positive width is being
                // dragged. It is drawn as a translucent red fill (alpha 50) under a dashed red
                // outline, using _currentSelection directly because it is already in pixels.
                Pen p = new Pen(Color.Red, 2) { DashStyle = DashStyle.Dash };
                using (p)
                using (Brush b = new SolidBrush(Color.FromArgb(50, Color.Red)))
                {
                    e.Graphics.FillRectangle(b, _currentSelection);
                    e.Graphics.DrawRectangle(p, _currentSelection);
                }
            }

            // === РАЗДЕЛ: OCR флаг и выделение ===
            if (_ocrFlagBounds.HasValue && _ocrFlagPage == _currentPage)
            {
                // Only the flag position is scaled by _zoom; the icon is always drawn at 16×16
                // pixels, and only while _ocrFlagPage equals the current page.
                int x = (int)(_ocrFlagBounds.Value.X * _zoom);
                int y = (int)(_ocrFlagBounds.Value.Y * _zoom);
                using (Image flagImage = Resources.icon_flag)
                {
                    e.Graphics.DrawImage(flagImage, x, y, 16, 16);
                }
            }

            // The OCR and screenshot frames are drawn from pixel rectangles without zoom scaling,
            // and an empty rectangle draws nothing.
            if (_ocrSelectionMode && !_ocrSelectionRect.IsEmpty)
            {
                Pen p = new Pen(Color.Blue, 2) { DashStyle = DashStyle.Dash };
                using (p)
                {
                    e.Graphics.DrawRectangle(p, _ocrSelectionRect);
                }
            }

            // === РАЗДЕЛ: Скриншот ===
            if (_screenshotMode && !_screenshotRect.IsEmpty)
            {
                Pen p = new Pen(Color.Blue, 2) { DashStyle = DashStyle.Dash };
                using (p)
                {
                    e.Graphics.DrawRectangle(p, _screenshotRect);
                }
            }

            // === РАЗДЕЛ: Защищённые аннотации (пунктирная рамка) ===
            if (_document != null)
            {
                // Protected annotations of the current page get an extra dotted frame in
                // semi-transparent red (alpha 120). It is drawn on top of their normal rendering,
                // which DrawAnnotations produced earlier in this handler.
                var protectedAnnotations = _document.Annotations.Where(a => a.PageNumber == _currentPage && a.IsProtectedFromEditing);
                foreach (var ann in protectedAnnotations)
                {
                    var rect = new Rectangle(
                        (int)(ann.Bounds.X * _zoom),
                        (int)(ann.Bounds.Y * _zoom),
                        (int)(ann.Bounds.Width * _zoom),
                        (int)(ann.Bounds.Height * _zoom));
                    using (Pen pen = new Pen(Color.FromArgb(120, 200, 30, 30), 1.5f))
                    {
                        pen.DashStyle = DashStyle.Dot;
                        e.Graphics.DrawRectangle(pen, rect);
                    }
                }
            }
        }

        /// <summary>
        /// Рисует маркеры выделения (восемь точек по углам и сторонам) для активной аннотации.
        /// </summary>
        /// <param name="g">Объект Graphics для отрисовки.</param>
        /// <param name="pdfBounds">Границы аннотации в координатах PDF (точках).</param>
        private void DrawAnnotationSelectionHandles(Graphics g, RectangleF pdfBounds)
        {
            // Масштабируем границы аннотации (из координат PDF в экранные пиксели)
            int x = (int)(pdfBounds.X * _zoom);
            // The bounds are converted from page units to pixels with truncation, then drawn as a
            // dashed blue outline with eight 8×8 handles centred on the four corners and the four
            // edge midpoints. Because w / 2 and h / 2 are integer divisions, an odd width of 5
            // puts the midpoint handle at x + 2.
            int y = (int)(pdfBounds.Y * _zoom);
            int w = (int)(pdfBounds.Width * _zoom);
            int h = (int)(pdfBounds.Height * _zoom);

            Rectangle screenRect = new Rectangle(x, y, w, h);

            using (Pen pen = new Pen(Color.Blue, 1))
            {
                pen.DashStyle = DashStyle.Dash;
                g.DrawRectangle(pen, screenRect);
            }

            // Маркеры выделения: 8 точек по углам и сторонам
            foreach (var p in new[]
                     {
                         new Point(x, y), new Point(x + w, y),
                         new Point(x, y + h), new Point(x + w, y + h),
                         new Point(x + w / 2, y), new Point(x + w / 2, y + h),
                         new Point(x, y + h / 2), new Point(x + w, y + h / 2)
                     })
            {
                g.FillRectangle(Brushes.White, p.X - 4, p.Y - 4, 8, 8);
                g.DrawRectangle(Pens.Blue, p.X - 4, p.Y - 4, 8, 8);
            }
        }

        /// <summary>
        /// Рисует текущее выделение (прямоугольник) для области, используемой при выделении текста или создании аннотаций/скриншотов.
        /// </summary>
        /// <param name="g">Объект Graphics для отрисовки.</param>
        private void DrawCurrentSelection(Graphics g)
        {
            // --- Выделение в процессе ---
            if (_isSelecting && _currentSelection.Width > 0)
            {
                // The live selection is drawn only when its width is positive, so a zero-width or
                // unstarted drag shows nothing. The fill uses alpha 50 so the page stays visible
                // beneath it.
                Pen pen = new Pen(Color.Blue, 2) { DashStyle = DashStyle.Dash };
                using (pen)
                using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(50, Color.Blue)))
                {
                    g.FillRectangle(fillBrush, _currentSelection);
                    g.DrawRectangle(pen, _currentSelection);
                }
            }

            // --- Режим рисования линии (пока еще не нажат второй клик) ---
            if (_lineMode && _lineStartPoint.HasValue)
            {
                // The line preview runs from the stored start point to the cursor position read at
                // paint time, converted from screen to picture box coordinates. It therefore
                // follows the mouse only as often as the picture box is repainted.
                Point mousePos = _pictureBox.PointToClient(Cursor.Position);
                Pen pen = new Pen(_lineColor, 2) { DashStyle = DashStyle.Dash };
                using (pen)
                {
                    g.DrawLine(pen, _lineStartPoint.Value, mousePos);
                }
            }
        }

        /// <summary>
        /// Рисует все аннотации текущей страницы, а также формулы и разметку страницы.
        /// </summary>
        /// <param name="g">Объект Graphics для отрисовки.</param>
        private void DrawAnnotations(Graphics g)
        {
            // Очищаем список ссылок (будет пересоздан при рендеринге)
            _linkRects.Clear();

            // _linkRects is emptied before the null check, so when there is no document the list
            // stays empty rather than keeping rectangles from an earlier paint.
            if (_document == null) return;

            // Отрисовываем аннотации текущей страницы
            foreach (var ann in _document.Annotations)
            {
                // Only annotations of _currentPage are drawn, although the list may hold
                // annotations of any page.
                if (ann.PageNumber == _currentPage)
                {
                    // Each annotation is drawn in its own try block, so an exception from one
                    // drawer is swallowed and the loop moves on to the remaining annotations.
                    try
                    {
                        // Если мы в масштабе миниатюры, пропускаем заметки
                        if (_zoom == THUMBNAIL_ZOOM_FACTOR && ann.Type == AnnotationType.Note)
                            continue;

                        // Reached unless a note met the exact float comparison with
                        // THUMBNAIL_ZOOM_FACTOR, so notes are hidden only at that precise zoom
                        // value.
                        DrawAnnotation(g, ann);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Отрисовка формул (векторных)
            DrawFormulas(g);

            // Отрисовка химических формул
            DrawChemFormulas(g);

            // Отрисовка разметки страницы
            DrawPageLayout(g);
        }

        /// <summary>
        /// Рисует одну аннотацию в зависимости от её типа.
        /// </summary>
        /// <param name="g">Объект Graphics для отрисовки.</param>
        /// <param name="ann">Аннотация для отрисовки.</param>
        private void DrawAnnotation(Graphics g, Annotation ann)
        {
            // Dispatches on the annotation type. Formula and ChemFormula do nothing here because
            // DrawAnnotations calls DrawFormulas and DrawChemFormulas after its loop, and a type
            // with no case is not drawn at all.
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
                case AnnotationType.Formula:
                case AnnotationType.ChemFormula:
                    // Формулы отрисовываются в отдельном методе DrawFormulas
                    break;
            }
        }

        #region Individual Annotation Drawing

        /// <summary>
        /// Рисует аннотацию выделения текста (маркер).
        /// </summary>
        /// <param name="g">Объект Graphics для отрисовки.</param>
        /// <param name="ann">Аннотация выделения.</param>
        private void DrawHighlightAnnotation(Graphics g, Annotation ann)
        {
            // Bounds are scaled to pixels and truncated to integers. The fill uses ann.Opacity as
            // alpha, which must be within 0–255 for Color.FromArgb.
            Rectangle rect = new Rectangle(
                (int)(ann.Bounds.X * _zoom),
                (int)(ann.Bounds.Y * _zoom),
                (int)(ann.Bounds.Width * _zoom),
                (int)(ann.Bounds.Height * _zoom));

            // Рисуем фон
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(ann.Opacity, ann.Color)))
            {
                g.FillRectangle(brush, rect);
            }

            // Рисуем рамку, если включена
            if (ann.UseBorder)
            {
                // The border width is in page units and is scaled by _zoom like the bounds, so a
                // width of 1.5 at zoom 2 gives a 3-pixel pen.
                float borderWidth = ann.BorderWidth * _zoom;
                using (Pen borderPen = new Pen(ann.BorderColor, borderWidth))
                {
                    // Each side is drawn as a separate line only when its flag is set, so any
                    // subset of the four edges can appear. A pen line is centred on the edge, so
                    // half its width falls outside the fill.
                    if (ann.BorderTop) g.DrawLine(borderPen, rect.Left, rect.Top, rect.Right, rect.Top);
                    if (ann.BorderBottom) g.DrawLine(borderPen, rect.Left, rect.Bottom, rect.Right, rect.Bottom);
                    if (ann.BorderLeft) g.DrawLine(borderPen, rect.Left, rect.Top, rect.Left, rect.Bottom);
                    if (ann.BorderRight) g.DrawLine(borderPen, rect.Right, rect.Top, rect.Right, rect.Bottom);
                }
            }
        }

        /// <summary>
        /// Рисует аннотацию заметки (иконка с бейджем числа ответов).
        /// </summary>
        /// <param name="g">Объект Graphics для отрисовки.</param>
        /// <param name="ann">Аннотация заметки.</param>
        private void DrawNoteAnnotation(Graphics g, Annotation ann)
        {
            // Если это ответ в комментариях, не рисуем на макете
            if (!string.IsNullOrEmpty(ann.ParentAnnotationId)) return;

            // Replies (annotations with a parent id) return before anything is drawn. The icon is
            // a square of 20 page units, scaled with _zoom.
            float x = ann.Bounds.X * _zoom;
            float y = ann.Bounds.Y * _zoom;
            float size = 20 * _zoom;

            var iconImage = GetNoteIconImage();
            // When no icon is available, only the image is skipped; the reply badge is still
            // drawn.
            if (iconImage != null)
            {
                g.DrawImage(iconImage, x, y, size, size);
            }

            // Если есть ответы, рисуем бейдж
            if (ann.ReplyCount > 0)
            {
                string badgeText = ann.ReplyCount.ToString();
                using (Font badgeFont = new Font("Arial", 8, FontStyle.Bold))
                using (Brush textBrush = new SolidBrush(Color.White))
                using (Brush badgeBrush = new SolidBrush(Color.Red))
                {
                    SizeF textSize = g.MeasureString(badgeText, badgeFont);
                    // The badge sits over the icon's top-right corner, 12 pixels left of its right
                    // edge and 5 pixels above its top. These are fixed pixel offsets that do not
                    // follow _zoom.
                    float badgeX = x + size - 12;
                    float badgeY = y - 5;
                    // The diameter is the larger of text width and height plus 4, which keeps the
                    // badge a circle that contains the count; a text measured at 9×13 gives a
                    // 17-pixel circle. The text is then centred inside it.
                    float badgeW = Math.Max(textSize.Width, textSize.Height) + 4;
                    g.FillEllipse(badgeBrush, badgeX, badgeY, badgeW, badgeW);
                    g.DrawString(badgeText, badgeFont, textBrush, badgeX + (badgeW - textSize.Width) / 2, badgeY + (badgeW - textSize.Height) / 2);
                }
            }
        }

        /// <summary>
        /// Получает иконку заметки с кэшированием.
        /// </summary>
        /// <returns>Изображение иконки заметки или null.</returns>
        private Image GetNoteIconImage()
        {
            // The flag is set before the load attempt, so a failed load is not retried and
            // _cachedNoteIcon keeps its previous value. Callers must therefore handle a null
            // result.
            if (!_noteIconLoaded)
            {
                _noteIconLoaded = true;
                try
                {
                    // Загрузка иконки из ресурсов
                    _cachedNoteIcon = Resources.note_icon;
                }
                catch (Exception)
                {
                    // Игнорируем ошибки загрузки иконки
                }
            }
            return _cachedNoteIcon;
        }

        /// <summary>
        /// Рисует аннотацию текста (словесной аннотации).
        /// </summary>
        /// <param name="g">Объект Graphics для отрисовки.</param>
        /// <param name="ann">Аннотация текста.</param>
        private void DrawTextAnnotation(Graphics g, Annotation ann)
        {
            // Добавляем значок якоря для ссылок, чтобы пользователь видел место перехода
            if (!ann.IsImportedFromPdf && !string.IsNullOrEmpty(ann.LinkDestination))
            {
                // For a link that was not imported from the PDF, an anchor glyph is drawn to the
                // left of the box. Its X is the box's left edge minus 12 and 5 zoomed units, and
                // its Y centres a 12-unit glyph on the box height.
                using (Font linkFont = new Font("Segoe UI Symbol", 12 * _zoom, FontStyle.Regular))
                using (SolidBrush linkBrush = new SolidBrush(Color.FromArgb(100, 100, 255)))
                {
                    // Рисуем иконку закладки слева от текста
                    float iconX = ann.Bounds.X * _zoom - (12 * _zoom) - (5 * _zoom);
                    float iconY = ann.Bounds.Y * _zoom + (ann.Bounds.Height * _zoom - (12 * _zoom)) / 2;
                    g.DrawString("⚓", linkFont, linkBrush, iconX, iconY);
                }
            }

            // Если есть заливка фона, рисуем её первой
            if (ann.UseBackground && ann.BackgroundColor != Color.Transparent)
            {
                // Comparing with Color.Transparent matches only that named colour, so the alpha
                // test also excludes other fully transparent colours, such as one built with
                // FromArgb(0, ...).
                if (ann.BackgroundColor.A > 0)
                {
                    Rectangle bgRect = new Rectangle((int)(ann.Bounds.X * _zoom), (int)(ann.Bounds.Y * _zoom), (int)(ann.Bounds.Width * _zoom), (int)(ann.Bounds.Height * _zoom));
                    using (SolidBrush bgBrush = new SolidBrush(ann.BackgroundColor))
                    {
                        g.FillRectangle(bgBrush, bgRect);
                    }
                }
            }

            // Отрисовка рамки
            if (ann.UseBorder && ann.BorderWidth > 0)
            {
                // Unlike the highlight border, this one uses float coordinates and requires a
                // positive BorderWidth. Each flagged side is drawn as its own line with a pen
                // scaled by _zoom.
                RectangleF bgRect = new RectangleF(
                   ann.Bounds.X * _zoom,
                   ann.Bounds.Y * _zoom,
                   ann.Bounds.Width * _zoom,
                   ann.Bounds.Height * _zoom
                   );
                
                float scaledBorderWidth = ann.BorderWidth * _zoom;
                using (Pen borderPen = new Pen(ann.BorderColor, scaledBorderWidth))
                {
                    if (ann.BorderTop) g.DrawLine(borderPen, bgRect.Left, bgRect.Top, bgRect.Right, bgRect.Top);
                    if (ann.BorderBottom) g.DrawLine(borderPen, bgRect.Left, bgRect.Bottom, bgRect.Right, bgRect.Bottom);
                    if (ann.BorderLeft) g.DrawLine(borderPen, bgRect.Left, bgRect.Top, bgRect.Left, bgRect.Bottom);
                    if (ann.BorderRight) g.DrawLine(borderPen, bgRect.Right, bgRect.Top, bgRect.Right, bgRect.Bottom);
                }
            }

            // Background and border are drawn before this block, so they remain even when there is
            // no text, or when text drawing throws and the exception is swallowed.
            try
            {
                // Если есть фрагменты с разным форматированием - рисуем их с учетом стилей
                if (ann.Fragments != null && ann.Fragments.Count > 0)
                {
                    // Fragments take priority over Text and TextLines, and their drawing is left
                    // entirely to DrawTextWithFragments.
                    DrawTextWithFragments(g, ann);
                    return;
                }
                else if (string.IsNullOrEmpty(ann.Text) && (ann.TextLines == null || ann.TextLines.Count == 0))
                {
                    return;
                }

                // --- БЛОК: Отрисовка текста с учетом межстрочного интервала и интервала символов ---
                FontStyle style = FontStyle.Regular;
                // The bold, italic and underline flags are combined into one FontStyle bit set.
                if (ann.FontBold) style |= FontStyle.Bold;
                if (ann.FontItalic) style |= FontStyle.Italic;
                if (ann.FontUnderline) style |= FontStyle.Underline;

                // An empty font name falls back to Arial, and a size of zero or less falls back to
                // 12.
                string fontName = string.IsNullOrEmpty(ann.FontName) ? "Arial" : ann.FontName;
                float emSize = ann.FontSize > 0 ? ann.FontSize : 12.0f;
                // The font size is scaled by both _zoom and DisplayScale, so 12 at zoom 1.5 with
                // DisplayScale 1 gives 18.
                float scaledFontSize = (emSize * _zoom) * DisplayScale;

                using (Font font = new Font(fontName, scaledFontSize, style))
                using (SolidBrush brush = new SolidBrush(ann.Color))
                {
                    // The line step is the unscaled size times LineSpacing times _zoom, without
                    // DisplayScale; for example, 12 × 1.5 × 2 gives 36 pixels per line.
                    float scaledLineHeight = (emSize * ann.LineSpacing) * _zoom;
                    float charSpacing = ann.CharacterSpacing * _zoom;
                    float boxWidth = ann.Bounds.Width * _zoom;

                    // Локальная функция внутри метода
                    void DrawLineWithSpacing(string text, float baseX, float y)
                    {
                        if (string.IsNullOrEmpty(text)) return;
                        float lineWidth = 0;
                        // Without character spacing, the whole line is measured at once. Otherwise
                        // each character is measured alone, the spacing is added after each, and
                        // one spacing is removed for the last; widths 10 and 12 with spacing 2
                        // give 10 + 2 + 12 + 2 − 2 = 24.
                        if (charSpacing == 0) lineWidth = g.MeasureString(text, font).Width;
                        else
                        {
                            foreach (char ch in text)
                            {
                                var s = g.MeasureString(ch.ToString(), font);
                                lineWidth += s.Width + charSpacing;
                            }
                            if (text.Length > 0) lineWidth -= charSpacing;
                        }

                        // Alignment is computed from the box's left edge and width. Center adds
                        // half the unused width and Right adds all of it, so a line wider than the
                        // box starts left of the box; any other alignment keeps the left edge.
                        float startX = ann.Bounds.X * _zoom;
                        float xOffset = startX;
                        if (ann.TextAlignment == TextAlignment.Center) xOffset = startX + (boxWidth - lineWidth) / 2f;
                        else if (ann.TextAlignment == TextAlignment.Right) xOffset = startX + boxWidth - lineWidth;

                        if (charSpacing == 0) g.DrawString(text, font, brush, xOffset, y);
                        else
                        {
                            // With spacing, each character is drawn at a running X that advances
                            // by its own measured width plus the spacing, matching the width
                            // computed above.
                            float currentX = xOffset;
                            foreach (char ch in text)
                            {
                                string charStr = ch.ToString();
                                var size = g.MeasureString(charStr, font);
                                g.DrawString(charStr, font, brush, currentX, y);
                                currentX += size.Width + charSpacing;
                            }
                        }
                    }

                    // TextLines takes precedence over Text when present. Each line starts at the
                    // box's left edge and advances one line step from the box top, and empty lines
                    // still advance, so blank lines keep their height.
                    if (ann.TextLines != null && ann.TextLines.Count > 0)
                    {
                        float currentY = ann.Bounds.Y * _zoom;
                        foreach (var line in ann.TextLines)
                        {
                            if (!string.IsNullOrEmpty(line)) DrawLineWithSpacing(line, ann.Bounds.X * _zoom, currentY);
                            currentY += scaledLineHeight;
                        }
                    }
                    else if (!string.IsNullOrEmpty(ann.Text)) DrawLineWithSpacing(ann.Text, ann.Bounds.X * _zoom, ann.Bounds.Y * _zoom);
                }
            }
            catch (Exception)
            {
                // Игнорируем ошибки отрисовки текста
            }
        }
        #endregion

        #endregion
    }
}
