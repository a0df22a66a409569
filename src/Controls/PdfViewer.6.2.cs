/*
 * Draws overlays on the rendered PDF page and handles placing math and chemistry formulas on it.
 * Page layout margins and grid cells, rulers and stored formulas are painted with a Graphics
 * supplied by the caller. Page coordinates are in points and are multiplied by _zoom to get screen
 * pixels; screen positions are divided by _zoom to go back. Formula JSON always passes through
 * DeserializeFormulaElements, which checks every $type name before Json.NET builds the element
 * tree; the elements are then wrapped in a composite root and measured or drawn by a preview
 * control. Insertion takes two steps: an Enter...PreviewMode method stores the pending formula and
 * hooks mouse handlers on _pictureBox, then a click inserts the formula and the matching Exit
 * method unhooks them.
 */
using PelsaTor.Controls;
using PelsaTor.Models;
using PelsaTor.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfiumViewer;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using UglyToad.PdfPig.Graphics;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        /// <summary>
        /// Shows a modal dialog when the text editor's content reaches the bottom edge. It offers
        /// three choices: shrink the font, widen the editor, or cancel. Each choice that changes
        /// something also updates the annotation being edited, saves the annotations and re-renders
        /// the page.
        /// </summary>
        private void ShowTextBoundaryWarning()
        {
            // Stays true for the whole time the modal dialog is open and is reset only after
            // ShowDialog returns, whichever way the dialog was closed.
            _isWarningShown = true;
            _isDialogOpen = true;

            // The using block disposes the form and the child controls it owns once the modal loop
            // ends.
            using (Form warningForm = new Form())
            {
                warningForm.Text = "Текст выходит за границы";
                warningForm.Size = new Size(400, 150);
                warningForm.StartPosition = FormStartPosition.CenterParent;
                warningForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                warningForm.MaximizeBox = false;
                warningForm.MinimizeBox = false;
                warningForm.BackColor = Color.FromArgb(60, 60, 60);
                warningForm.ForeColor = Color.White;
                // TopMost keeps the warning above the viewer's window while it waits for a choice.
                warningForm.TopMost = true;

                Label label = new Label
                {
                    Text = "Текст достиг нижнего края. Выберите действие:",
                    Location = new Point(20, 15),
                    Size = new Size(350, 25),
                    ForeColor = Color.White
                };

                Button btnDecrease = new Button
                {
                    Text = "Уменьшить шрифт",
                    Location = new Point(20, 50),
                    Size = new Size(110, 35),
                    BackColor = Color.FromArgb(128, 128, 128),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                btnDecrease.FlatAppearance.BorderSize = 0;
                // Lowers the stored font size by one with a floor of 8, so 9 becomes 8 and 8 stays
                // 8. It then rebuilds the editor font at screen size. If there are no current text
                // settings, the handler only closes the dialog.
                btnDecrease.Click += (s, args) =>
                {
                    if (_currentTextSettings != null)
                    {
                        _currentTextSettings.FontSize = Math.Max(8, _currentTextSettings.FontSize - 1);
                        // The editor font is sized in screen units: stored size × _zoom ×
                        // DisplayScale. For example, size 12 at zoom 1.5 and DisplayScale 1 gives
                        // 18.
                        float fontSize = _currentTextSettings.FontSize * _zoom * DisplayScale;

                        // Keeps the editor's current bold or italic style when the font object is
                        // replaced.
                        FontStyle style = _textEditor.Font.Style;
                        // Falls back to Arial when the settings hold no font name.
                        _textEditor.Font = new Font(_currentTextSettings.FontName ?? "Arial", fontSize, style);

                        if (_editingAnnotation != null)
                        {
                            _editingAnnotation.FontSize = _currentTextSettings.FontSize;
                            // The fragment list is cleared together with the size change, before
                            // the annotation is saved and the page is re-rendered.
                            _editingAnnotation.Fragments = null;
                            _document?.SaveAnnotationsToJson();
                            RenderCurrentPage();
                        }
                    }
                    // The dialog closes after this handler whether or not any settings were
                    // changed.
                    warningForm.Close();
                };

                Button btnWiden = new Button
                {
                    Text = "Увеличить ширину",
                    Location = new Point(140, 50),
                    Size = new Size(110, 35),
                    BackColor = Color.FromArgb(54, 54, 54),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                btnWiden.FlatAppearance.BorderSize = 0;
                btnWiden.Click += (s, args) =>
                {
                    // Widens the editor by a fixed 50 screen pixels on each click.
                    _textEditor.Width += 50;
                    _textEditor.Invalidate();

                    if (_editingAnnotation != null)
                    {
                        // Bounds are stored in page units, so the editor's pixel size is divided
                        // by _zoom. A 250×120 editor at zoom 2 stores 125×60. The X and Y position
                        // are kept unchanged.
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

                // DialogResult.Cancel makes a click on this button close the modal form without a
                // Click handler.
                Button btnCancel = new Button
                {
                    Text = "Отмена",
                    Location = new Point(260, 50),
                    Size = new Size(110, 35),
                    BackColor = Color.FromArgb(212, 12, 12),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    DialogResult = DialogResult.Cancel
                };
                btnCancel.FlatAppearance.BorderSize = 0;

                warningForm.Controls.AddRange(new Control[] { label, btnDecrease, btnWiden, btnCancel });
                // Blocks until one of the buttons or the window's close box ends the dialog.
                warningForm.ShowDialog();
            }

            _isWarningShown = false;
        }


        /// <summary>
        /// Returns the layout stored for _currentPage. It returns null when there is no document,
        /// no metadata, no layout dictionary, or no entry for this page.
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
        /// Draws the dashed content-area frame, lightly tints the four margin strips, and outlines
        /// each grid cell with a dot at its centre. All geometry is computed in page points and
        /// multiplied by _zoom. It returns without drawing when the current page has no enabled
        /// layout or when the page size cannot be found.
        /// </summary>
        private void DrawPageLayout(Graphics g)
        {
            if (_document == null || _document.Metadata == null || _document.Metadata.PageLayoutSettings == null)
                return;

            var layout = GetCurrentPageLayout();
            if (layout == null || !layout.IsEnabled)
                return;

            // Получаем размер страницы в исходных координатах (до масштаба)
            float pageWidth, pageHeight;

            // The page size comes from the metadata first and from the PDF renderer second, but
            // the renderer is used only if the page index is within its page count.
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
                // With no source for the page size, the margins cannot be placed, so nothing is
                // drawn.
                return;
            }

            // Масштабируем координаты под текущий zoom
            float scale = _zoom;

            // Рассчитываем контентную область в исходных координатах
            RectangleF contentBounds = layout.GetContentBounds(pageWidth, pageHeight);

            // Масштабируем для отрисовки
            RectangleF scaledContentBounds = new RectangleF(
                contentBounds.X * scale,
                contentBounds.Y * scale,
                contentBounds.Width * scale,
                contentBounds.Height * scale
            );

            // Отрисовываем контентную область (основное поле)
            using (Pen marginPen = new Pen(layout.MarginColor, 2))
            {
                // The content frame is dashed and 2 pixels wide; the tint below uses the same
                // colour at alpha 30.
                marginPen.DashStyle = DashStyle.Dash;
                g.DrawRectangle(marginPen,
                    scaledContentBounds.X, scaledContentBounds.Y,
                    scaledContentBounds.Width, scaledContentBounds.Height);
            }

            // Затемняем невыделенные области
            using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(30, layout.MarginColor)))
            {
                // Левое поле
                g.FillRectangle(shadowBrush, 0, 0, contentBounds.X * scale, pageHeight * scale);
                // Правое поле
                g.FillRectangle(shadowBrush, (contentBounds.X + contentBounds.Width) * scale, 0,
                               (pageWidth - contentBounds.X - contentBounds.Width) * scale, pageHeight * scale);
                // Верхнее поле
                g.FillRectangle(shadowBrush, contentBounds.X * scale, 0,
                               contentBounds.Width * scale, contentBounds.Y * scale);
                // Нижнее поле
                g.FillRectangle(shadowBrush, contentBounds.X * scale,
                               (contentBounds.Y + contentBounds.Height) * scale,
                               contentBounds.Width * scale, pageHeight * scale - (contentBounds.Y + contentBounds.Height) * scale);
            }

            // Отрисовываем разбивку
            if (layout.DivideVertical || layout.DivideHorizontal)
            {
                // Cells are asked for only when at least one division direction is on. The same
                // list is used twice: once for the outlines and once for the centre dots.
                var cells = layout.GetGridCells(pageWidth, pageHeight);
                using (Pen gridPen = new Pen(layout.DivisionColor, 1))
                {
                    // Grid lines are dotted and 1 pixel wide, so they are easy to tell apart from
                    // the dashed content frame.
                    gridPen.DashStyle = DashStyle.Dot;
                    foreach (var cell in cells)
                    {
                        // Each cell is scaled from page points to screen pixels the same way as
                        // the content bounds.
                        RectangleF scaledCell = new RectangleF(
                            cell.X * scale,
                            cell.Y * scale,
                            cell.Width * scale,
                            cell.Height * scale
                        );
                        g.DrawRectangle(gridPen, scaledCell.X, scaledCell.Y, scaledCell.Width, scaledCell.Height);
                    }
                }

                // Маркеры для клеток
                using (SolidBrush dotBrush = new SolidBrush(layout.DivisionColor))
                {
                    foreach (var cell in cells)
                    {
                        // The dot is a 4-pixel circle centred on the cell. For a cell at X 100
                        // with width 200 at zoom 1.5, dotX is (100 + 100) × 1.5 = 300 and the
                        // ellipse starts at 298.
                        float dotX = (cell.X + cell.Width / 2) * scale;
                        float dotY = (cell.Y + cell.Height / 2) * scale;
                        g.FillEllipse(dotBrush, dotX - 2, dotY - 2, 4, 4);
                    }
                }
            }
        }

        /// <summary>
        /// Re-renders the current page by calling RenderCurrentPage and nothing else.
        /// </summary>
        public void RefreshPageWithLayout()
        {
            RenderCurrentPage();
        }

        /// <summary>
        /// Draws rulers along the top and left edges of _pictureBox in screen pixels. Ticks are
        /// spaced from a step in page points times _zoom, and labels show either centimetres or
        /// screen pixels, depending on the app settings. It draws nothing while rulers are hidden
        /// or no page image is loaded.
        /// </summary>
        private void DrawRulersOnPage(Graphics g)
        {
            if (!_rulersVisible) return;
            if (_pictureBox.Image == null) return;

            // The rulers span the picture box's own size, not the page size.
            int width = _pictureBox.Width;
            int height = _pictureBox.Height;

            // Сначала рисуем белую подложку под линейками
            using (SolidBrush whitePaper = new SolidBrush(Color.FromArgb(20, 255, 255, 255)))
            {
                // A band NOTE_ICON_SIZE thick is laid under each ruler in white at alpha 20 before
                // the ticks are drawn.
                g.FillRectangle(whitePaper, 0, 0, width, NOTE_ICON_SIZE);
                g.FillRectangle(whitePaper, 0, 0, NOTE_ICON_SIZE, height);
            }

            // Рисуем чёрные линейки
            using (Pen rulerPen = new Pen(Color.Black, 4))
            {
                // A 4-pixel black line marks the top and left edges; half of each line lies
                // outside the drawing area.
                g.DrawLine(rulerPen, 0, 0, width, 0);
                g.DrawLine(rulerPen, 0, 0, 0, height);
            }

            // The centimetre setting chooses the units, and the screen DPI is used to convert
            // between points and pixels in pixel mode.
            bool showCm = _appSettings.RulerShowCentimeters;
            float dpi = _appSettings.GetScreenDPI();

            // ФИКСИРОВАННЫЙ размер сантиметра: 28.346457 points = 1 см
            const float POINTS_PER_CM = 28.346457f;

            // step is the gap between small ticks, measured in page points at zoom 1.
            float step;

            // stepPx is the pixel spacing of the large ticks in pixel mode.
            int stepPx = 100;

            // In centimetre mode the small step is exactly one centimetre in points, whatever the
            // DPI.
            if (showCm)
            {
                // Шаг: 1 см = 28.346457 points (1:1, без DPI)
                step = POINTS_PER_CM;
            }
            else
            {
                // В пикселях: адаптируемся к ширине страницы
                float pageWidthInDpi = (_document?.Metadata?.GetPageSize(_currentPage)?.Width ?? 595) / 72 * dpi;

                // Выбираем шаг в ПИКСЕЛЯХ (на экране)
                int[] possibleSteps = { 50, 100, 200, 500, 1000, 2000 };
                // Picks the smallest candidate that gives at most 8 large ticks across the page,
                // and keeps 100 if none does. For a 595-point page at 96 DPI the width is about
                // 793 pixels: 50 gives 15.9 ticks, 100 gives 7.9, so stepPx becomes 100.
                stepPx = 100;

                foreach (int candidate in possibleSteps)
                {
                    float ticks = pageWidthInDpi / candidate;
                    if (ticks <= 8)
                    {
                        stepPx = candidate;
                        break;
                    }
                }

                // Конвертируем ПИКСЕЛИ в POINTS: step в points = stepPx * (72 / dpi)
                step = stepPx * 72 / dpi;

                // Разбиваем на 5 делений (как в сантиметрах)
                step /= 5;
                // Continuing the example, 100 × 72 / 96 = 75 points, divided by 5 gives a small
                // step of 15 points. The floor of 0.1 only matters for extreme DPI values.
                if (step < 0.1f) step = 0.1f;
            }

            // Turns the step into screen pixels. For example, 1 cm at zoom 1 gives about 28.35
            // pixels, and the 15-point step at zoom 2 gives 30.
            float step_time_zoom = step * _zoom;;
            
            // Keeps neighbouring ticks at least 15 pixels apart on screen.
            if (step_time_zoom < 15) step_time_zoom = 15;

            using (Pen tickPen = new Pen(Color.Black, 1))
            using (Font font = new Font("Segoe UI", 9))
            using (SolidBrush textBrush = new SolidBrush(Color.Black))
            {
                // === ГОРИЗОНТАЛЬНАЯ ЛИНЕЙКА (ВЕРХ) ===
                for (float i = 0; i <= width; i += step_time_zoom)
                {
                    // The float position is truncated to a whole pixel for drawing, while
                    // currentPoint keeps the exact value for labels.
                    int screenX = (int)i;
                    if (screenX < 0 || screenX > width) continue;

                    // Конвертируем экранную метку в базовые points
                    float currentPoint = i / _zoom;  // Точка в базовых координатах

                    // A big tick is drawn longer and gets a label.
                    bool isBig;
                    if (showCm)
                    {
                        // Большая метка: каждые 5 см (каждая 5-я засечка)
                        isBig = (Math.Abs(currentPoint / POINTS_PER_CM % 5) < 0.01f);
                    }
                    else
                    {
                        // В пикселях: большая метка через stepPx
                        float currentPx = currentPoint / 72 * dpi;
                        // In pixel mode a tick is big when its pixel value is a multiple of
                        // stepPx. In the example, the fifth tick is at 75 points = 100 pixels, so
                        // it is big.
                        isBig = (Math.Abs(currentPx % stepPx) < 0.01f);
                    }

                    // Big ticks use RULER_TICK_LONG; all other ticks are 5 pixels long.
                    int markLen = isBig ? RULER_TICK_LONG : 5;

                    g.DrawLine(tickPen, screenX, 0, screenX, markLen);

                    // No label is drawn at the origin, where the two rulers meet.
                    if (isBig && screenX > 0 && currentPoint > 0)
                    {
                        int value;
                        string label;

                        if (showCm)
                        {
                            // The label shows the whole number of centimetres, truncated. For
                            // example, 141.73 points becomes 5 см.
                            value = (int)(currentPoint / POINTS_PER_CM);  // Выводим целые см
                            label = $"{value} см";
                        }
                        else
                        {
                            value = (int)(currentPoint / 72 * dpi);       // Выводим целые px
                            label = $"{value} px";
                        }

                        // Измерить размер текста
                        SizeF textSize = g.MeasureString(label, font);
                        // Centres the label under its tick and draws it only if it fits completely
                        // inside the ruler width, so labels near the edges are skipped.
                        float textX = screenX - textSize.Width / 2;

                        // Обрезать, если метка выходит за границы
                        if (textX >= 0 && textX + textSize.Width <= width)
                        {
                            // The text sits 2 pixels below the end of the tick.
                            g.DrawString(label, font, textBrush, textX, markLen + 2);
                        }
                        
                    }
                }

                // === ВЕРТИКАЛЬНАЯ ЛИНЕЙКА (ЛЕВО) ===
                for (float i = 0; i <= height; i += step_time_zoom)
                {
                    // The left ruler repeats the same spacing and tick rules along Y.
                    int screenY = (int)i;
                    if (screenY < 0 || screenY > height) continue;

                    float currentPoint = i / _zoom;

                    bool isBig;
                    if (showCm)
                    {
                        // Большая метка: каждые 5 см (каждая 5-я засечка)
                        isBig = (Math.Abs(currentPoint / POINTS_PER_CM % 5) < 0.01f);
                    }
                    else
                    {
                        // В пикселях: большая метка через stepPx
                        float currentPx = currentPoint / 72 * dpi;
                        isBig = (Math.Abs(currentPx % stepPx) < 0.01f);
                    }

                    int markLen = isBig ? RULER_TICK_LONG : 5;

                    // Vertical ruler ticks grow to the right from the left edge.
                    g.DrawLine(tickPen, 0, screenY, markLen, screenY);

                    // As on the top ruler, only big ticks past the origin get labels.
                    if (isBig && screenY > 0 && currentPoint > 0)
                    {
                        int value;
                        string label;

                        if (showCm)
                        {
                            value = (int)(currentPoint / POINTS_PER_CM);  // Выводим целые см
                            label = $"{value} см";
                        }
                        else
                        {
                            value = (int)(currentPoint / 72 * dpi);       // Выводим целые px
                            label = $"{value} px";
                        }

                        // Измерить размер текста
                        SizeF textSize = g.MeasureString(label, font);
                        // Позиция Y: центрируем под штрихом, не выходя за границы
                        float textY = screenY - textSize.Height / 2;

                        // Обрезать, если метка выходит за границы
                        if (textY >= 0 && textY + textSize.Height <= height)
                        {
                            // The label is drawn to the right of the tick, centred on it
                            // vertically, and is skipped if it would run past the top or bottom
                            // edge.
                            g.DrawString(label, font, textBrush, markLen + 2, textY);
                        }
                    }
                }

                // Перекрестие в левом верхнем углу
                using (Pen cornerPen = new Pen(Color.Black, 1))
                {
                    // Draws a small crosshair at (16,16): two 16-pixel lines crossing, with a
                    // 6-pixel circle around the crossing.
                    int cornerSize = 16;
                    int cornerX = 0 + cornerSize;
                    int cornerY = 0 + cornerSize;

                    g.DrawLine(cornerPen, cornerX - 8, cornerY, cornerX + 8, cornerY);
                    g.DrawLine(cornerPen, cornerX, cornerY - 8, cornerX, cornerY + 8);
                    g.DrawEllipse(cornerPen, cornerX - 3, cornerY - 3, 6, 6);
                }
            }
        }

        /// <summary>
        /// Repaints only when the rulers are shown, since a hidden ruler has nothing to update.
        /// </summary>
        public void RefreshRulers()
        {
            if (_rulersVisible)
            {
                _pictureBox.Invalidate();
            }
        }

        /// <summary>
        /// Flips the visibility and saves it to the app settings when settings exist. The picture
        /// box is repainted either way.
        /// </summary>
        public void ToggleRulers()
        {
            _rulersVisible = !_rulersVisible;
            if (_appSettings != null)
            {
                _appSettings.RulersVisible = _rulersVisible;
                _appSettings.Save();
            }
            _pictureBox.Invalidate(); // Перерисовать страницу
        }

        public bool AreRulersVisible()
        {
            return _rulersVisible;
        }

        /// <summary>
        /// Places a formula at a screen point without the preview step. It stores the formula
        /// through _formulaStorage.Add and re-renders, but does not create an annotation or a
        /// history entry. A click at (300,200) at zoom 2 lands at page point (150,100).
        /// </summary>
        public void InsertFormula(Point position, string formulaJson)
        {
            // Returns without doing anything on empty JSON or when there is no formula storage.
            if (string.IsNullOrEmpty(formulaJson) || _formulaStorage == null)
                return;

            // Конвертируем экранную позицию в координаты страницы
            PointF pagePosition = new PointF(position.X / _zoom, position.Y / _zoom);

            // Преобразуем JSON корневого элемента в дерево
            var deserialized = DeserializeFormulaElements<IFormulaElement>(formulaJson);

            // Оборачиваем в CompositeElement
            CompositeElement root = new CompositeElement();
            root.Children = deserialized;

            // Вычисляем размер формулы
            var previewControl = new FormulaPreviewControl(root, 1.0f);
            // Measures at scale 1.0; the size is then divided by _zoom. A 120×40 measurement at
            // zoom 2 is stored as 60×20.
            SizeF formulaSize = previewControl.MeasureFormula(root);

            // Создаём прямоугольник для формулы в странице
            RectangleF bounds = new RectangleF(
                pagePosition.X,
                pagePosition.Y,
                formulaSize.Width / _zoom,
                formulaSize.Height / _zoom
            );

            // Add chooses the entry's identity itself, because no Id is passed here.
            _formulaStorage.Add(_currentPage, formulaJson, bounds);
            RenderCurrentPage();
        }

        /// <summary>
        /// Parses the JSON into a token tree, checks every $type property anywhere in that tree,
        /// and only then converts the tree to List&lt;T&gt; with TypeNameHandling.Auto, so Json.NET
        /// creates the named concrete types. Null input throws ArgumentNullException, and input
        /// with no token at all returns null. Any $type that is not a string, cannot be resolved,
        /// or fails IsFormulaType throws JsonSerializationException before any object is built.
        /// </summary>
        private static List<T> DeserializeFormulaElements<T>(string formulaJson)
        {
            if (formulaJson == null) throw new ArgumentNullException(nameof(formulaJson));

            JToken token;
            // DateParseHandling.None keeps strings that look like dates as plain strings in the
            // token tree.
            using (var reader = new JsonTextReader(new StringReader(formulaJson)) { DateParseHandling = DateParseHandling.None })
            {
                // Returns null when the reader finds no token, for example on an empty string.
                if (!reader.Read()) return null;
                token = JToken.ReadFrom(reader);
            }

            // Only types from the assembly that defines T, plus core-library types, can be
            // resolved below.
            Assembly formulaAssembly = typeof(T).Assembly;
            // A bare value token has no properties, so there is nothing to check in it.
            if (token is JContainer container)
            {
                // DescendantsAndSelf visits properties at every depth, so type names on nested
                // child elements are checked too.
                foreach (var property in container.DescendantsAndSelf().OfType<JProperty>())
                {
                    if (property.Name != "$type") continue;

                    Type type = null;
                    if (property.Value.Type == JTokenType.String)
                    {
                        // The resolver returns an assembly only when the name in the type string
                        // matches the formula assembly or the core library; any other assembly
                        // gives null. Because throwOnError is false, GetType then returns null
                        // instead of throwing.
                        type = Type.GetType((string)property.Value,
                            name => name.Name == formulaAssembly.GetName().Name ? formulaAssembly
                                  : name.Name == typeof(object).Assembly.GetName().Name ? typeof(object).Assembly
                                  : null,
                            null, false);
                    }

                    // A type that cannot be resolved counts as invalid and is rejected the same
                    // way as a type that is not allowed.
                    if (type == null || !IsFormulaType(type, formulaAssembly))
                        throw new JsonSerializationException("Недопустимый тип элемента формулы: " + property.Value);
                }
            }

            // TypeNameHandling.Auto reads the $type names that were checked above, so abstract
            // element types such as IFormulaElement can be filled with concrete instances.
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            return token.ToObject<List<T>>(JsonSerializer.Create(settings));
        }

        /// <summary>
        /// Decides recursively whether a resolved type may appear in formula JSON. Arrays are
        /// checked by their element type. A generic type from outside the formula assembly passes
        /// only if its definition is a System.Collections.Generic type from List&lt;&gt;'s assembly
        /// and every type argument passes as well. For example, List&lt;int&gt; passes.
        /// </summary>
        private static bool IsFormulaType(Type type, Assembly formulaAssembly)
        {
            if (type.IsArray)
                return IsFormulaType(type.GetElementType(), formulaAssembly);
            if (type.IsGenericType && type.Assembly != formulaAssembly)
            {
                Type definition = type.GetGenericTypeDefinition();
                return definition.Assembly == typeof(List<>).Assembly
                    && definition.Namespace == "System.Collections.Generic"
                    && type.GetGenericArguments().All(t => IsFormulaType(t, formulaAssembly));
            }
            // Types not covered above must come from the formula assembly, be primitive, or be
            // string. System.Int32 passes as a primitive; System.DateTime fails because it is
            // neither.
            return type.Assembly == formulaAssembly || type.IsPrimitive || type == typeof(string);
        }

        /// <summary>
        /// Draws each formula stored for the current page, in the order the storage returns them.
        /// </summary>
        private void DrawFormulas(Graphics g)
        {
            if (_formulaStorage == null) return;

            foreach (var formula in _formulaStorage.GetForPage(_currentPage))
            {
                DrawFormulaFromJson(g, formula.Bounds, formula.FormulaDataJson);
            }
        }

        /// <summary>
        /// Parses the JSON again on every paint, measures the formula at the current _zoom, and
        /// renders it into a transparent bitmap that is then drawn at the scaled position. The
        /// drawn size comes from this measurement, not from the stored bounds' width and height.
        /// </summary>
        private void DrawFormulaFromJson(Graphics g, RectangleF bounds, string formulaJson)
        {
            if (string.IsNullOrEmpty(formulaJson)) return;

            // Any failure skips only this formula, including rejected types, bad JSON and a
            // zero-size bitmap that Bitmap's constructor refuses. DrawFormulas then carries on
            // with the rest.
            try
            {
                var element = DeserializeFormulaElements<IFormulaElement>(formulaJson);
                // Empty or missing element lists draw nothing.
                if (element == null || element.Count == 0) return;

                // Оборачиваем в CompositeElement, если нужно
                CompositeElement root = new CompositeElement();
                root.Children = element;

                // Создаём контрол и рассчитываем размер с учётом массштаба
                var previewControl = new FormulaPreviewControl(root, _zoom);
                SizeF formulaSize = previewControl.MeasureFormula(root);

                // Масштабируем позицию бокса
                int x = (int)(bounds.X * _zoom);
                int y = (int)(bounds.Y * _zoom);

                // Масштабируем размер бокса
                int w = (int)formulaSize.Width;
                int h = (int)formulaSize.Height;

                // Создаём Bitmap для прорисовки формулы
                using (Bitmap formulaBitmap = new Bitmap(w, h))
                using (Graphics formulaGraph = Graphics.FromImage(formulaBitmap))
                {
                    // Clearing to transparent lets the page show through around the glyphs when
                    // the bitmap is drawn.
                    formulaGraph.Clear(Color.Transparent);
                    formulaGraph.SmoothingMode = SmoothingMode.AntiAlias;
                    formulaGraph.TextRenderingHint = TextRenderingHint.AntiAlias;

                    // Отрисовка формулы на ВСЮ ширину ЭТОЙ Bitmap
                    previewControl.DrawFormula(formulaGraph, root, new Rectangle(0, 0, w, h));

                    // Отрисовка картинки красиво в PictureBox
                    g.DrawImage(formulaBitmap, x, y);
                }
            }
            catch (Exception e)
            {
                // Тихий провал - не рисуем формулу
            }
        }

        /// <summary>
        /// Returns the last pointer position stored in _lastClickPosition, which the preview
        /// mouse-move handlers update.
        /// </summary>
        public Point GetLastClickPosition()
        {
            return _lastClickPosition;
        }

        /// <summary>
        /// Enters the preview mode for placing a math formula. It stores the parsed tree, the JSON,
        /// the preview text, an optional Id, and the size at scale 1. It then hooks the move and
        /// click handlers and switches to a crosshair cursor. A non-null formulaId means an
        /// existing formula is being edited. If the JSON yields no elements, nothing changes; a
        /// rejected type throws to the caller.
        /// </summary>
        public void EnterFormulaPreviewMode(string formulaJson, string formulaPreview = null, string formulaId = null)
        {
            // Преобразуем JSON корневого элемента в дерево
            var deserialized = DeserializeFormulaElements<IFormulaElement>(formulaJson);

            // Если получили список элементов, оборачиваем их в CompositeElement
            if (deserialized != null && deserialized.Count > 0)
            {
                _pendingFormulaRoot = new CompositeElement();
                foreach (var elem in deserialized)
                {
                    _pendingFormulaRoot.Children.Add(elem);
                }

                _pendingFormulaJson = formulaJson;
                // An absent preview text is stored as an empty string.
                _pendingFormulaPreview = formulaPreview ?? "";   // Сохраняем текстовое превью

                // Сохраняем ID для режима редактирования
                _pendingFormulaId = formulaId;

                // Вычисляем размер формулы (для центрирования при вставке)
                var previewControl = new FormulaPreviewControl(_pendingFormulaRoot, 1.0f);
                // The size is measured at scale 1, whatever the current zoom.
                _pendingFormulaSize = previewControl.MeasureFormula(_pendingFormulaRoot);

                _formulaPreviewMode = true;
                // These handlers stay attached until ExitFormulaPreviewMode removes them.
                _pictureBox.MouseMove += PictureBox_FormulaPreviewMouseMove;
                _pictureBox.MouseClick += PictureBox_FormulaPreviewMouseClick;
                this.Cursor = Cursors.Cross;
                _pictureBox.Invalidate();
            }
        }

        /// <summary>
        /// Records the pointer position and asks for a repaint, so the control redraws while the
        /// pointer moves.
        /// </summary>
        private void PictureBox_FormulaPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_formulaPreviewMode && _pendingFormulaRoot != null)
            {
                _lastClickPosition = e.Location;
                _pictureBox.Invalidate();
            }
        }

        /// <summary>
        /// Inserts the formula first and exits after. InsertFormulaAtPosition reads
        /// _pendingFormulaId and _pendingFormulaPreview, and the state it uses must still be set
        /// when it runs.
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
        /// Turns off the preview mode, clears the pending JSON, tree and size, unhooks both
        /// handlers, restores the cursor and re-renders.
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
        /// Places the pending formula at a click. It writes three linked records that share one Id:
        /// a document annotation, a _formulaStorage entry, and an AddFormulaAction on the current
        /// page's history. Then it saves, re-renders, selects the new item and marks the viewer as
        /// modified. With no formula storage, it does nothing.
        /// </summary>
        private void InsertFormulaAtPosition(Point position, string formulaJson)
        {
            if (_formulaStorage == null) return;

            // Screen pixels are converted to page points by dividing by _zoom.
            PointF pagePosition = new PointF(position.X / _zoom, position.Y / _zoom);

            var deserialized = DeserializeFormulaElements<IFormulaElement>(formulaJson);

            CompositeElement root = new CompositeElement();
            root.Children = deserialized;

            var previewControl = new FormulaPreviewControl(root, 1.0f);
            SizeF formulaSize = previewControl.MeasureFormula(root);

            RectangleF bounds = new RectangleF(
                pagePosition.X,
                pagePosition.Y,
                formulaSize.Width / _zoom,
                formulaSize.Height / _zoom
            );

            // ★★★ ЕДИНСТВЕННЫЙ ID НА ВСЮ ЖИЗНЬ ФОРМУЛЫ ★★★
            string formulaId = _pendingFormulaId ?? Guid.NewGuid().ToString();

            // The annotation is stamped with the current page and local time and carries the same
            // Id used for storage and history.
            var annot = new Annotation()
            {
                PageNumber = _currentPage,
                Bounds = bounds,
                Type = AnnotationType.Formula,
                FormulaDataJson = formulaJson,
                CreatedAt = DateTime.Now,
                Id = formulaId
            };
            // An edit replaces the annotation that has the same ID; a new formula is appended.
            var oldAnnot = _document.Annotations.FirstOrDefault(a => a.Id == formulaId);
            if (oldAnnot != null) _document.Annotations.Remove(oldAnnot);
            _document.Annotations.Add(annot);
            // Annotations are written out before the history and storage are updated.
            _document.SaveAnnotationsToJson();

            // ★★★ ПРОВЕРЯЕМ: НОВАЯ ИЛИ РЕДАКТИРОВАНИЕ? ★★★
            if (_pendingFormulaId != null)
            {
                // ★★★ РЕДАКТИРОВАНИЕ: Находим старое действие и ОТМЕНЯЕМ его ★★★
                var oldAction = CurrentPageHistory.Actions
                    .OfType<AddFormulaAction>()
                    .FirstOrDefault(a => a.FormulaId == formulaId && !a.IsCanceled);

                // The earlier action is reverted and flagged as canceled, and the lookup above
                // skips canceled actions. A later edit of the same Id therefore finds only the
                // newest action.
                if (oldAction != null)
                {
                    oldAction.Revert();
                    oldAction.IsCanceled = true; // Помечаем как отменённое
                }

                // ★★★ ОБНОВЛЯЕМ существующую запись в Storage ★★★
                if (_formulaStorage.GetFormulaById(formulaId) != null)
                {
                    // Updates the entry when storage still holds this Id, and otherwise adds it
                    // again under the same Id.
                    _formulaStorage.UpdateFormula(formulaId, _currentPage, formulaJson, bounds);
                }
                else
                {
                    _formulaStorage.AddWithId(formulaId, _currentPage, formulaJson, bounds);
                }

                // ★★★ ДОБАВЛЯЕМ НОВОЕ ДЕЙСТВИЕ В ИСТОРИЮ ★★★
                CurrentPageHistory.AddAction(new AddFormulaAction(this, _currentPage, pagePosition, formulaJson, bounds, formulaId, _pendingFormulaPreview));
            }
            else
            {
                // ★★★ НОВАЯ ФОРМУЛА: Добавляем в Storage и историю ★★★
                _formulaStorage.AddWithId(formulaId, _currentPage, formulaJson, bounds);
                // A new formula gets a fresh GUID as its Id, and that Id is used for the storage
                // entry and the history action.
                CurrentPageHistory.AddAction(new AddFormulaAction(this, _currentPage, pagePosition, formulaJson, bounds, formulaId, _pendingFormulaPreview));
            }

            RebuildSelectableList();
            // The history is saved after the new action has been added, so the saved history
            // includes it.
            SaveHistoryToJson();
            RenderCurrentPage();
            // The selectable list is rebuilt again after rendering, right before the new item is
            // looked up by its Id.
            RebuildSelectableList();

            // ★★★ ВЫДЕЛЯЕМ ТОЛЬКО ЧТО ДОБАВЛЕННУЮ ФОРМУЛУ ★★★
            string newId = formulaId;
            var newlyAdded = _selectableItems.FirstOrDefault(i => i.Id == newId);
            if (newlyAdded != null)
            {
                // Switches to selection mode with the inserted formula selected, but only if it
                // appears in the rebuilt list.
                _annotationSelectionMode = true;
                _selectedItem = newlyAdded;
                _pictureBox.Invalidate();
            }
            // Marks the viewer as modified and raises ModifiedStateChanged for listeners.
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Used from history to put a formula back. It adds the formula when its Id is missing from
        /// storage and otherwise overwrites the page, JSON and bounds, so replaying the same action
        /// twice leaves a single entry. With no storage, it does nothing.
        /// </summary>
        public void AddFormulaFromHistory(int pageNumber, PointF position, string formulaJson, RectangleF bounds, string formulaId)
        {
            if (_formulaStorage == null) return;

            // Если формула с таким ID НЕ существует - добавляем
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
        /// Removes the storage entry by Id, rebuilds the selectable list and re-renders. The
        /// document annotation with that Id is not touched here.
        /// </summary>
        public void RemoveFormulaFromHistory(int pageNumber, string formulaId)
        {
            if (_formulaStorage == null) return;

            _formulaStorage.Remove(formulaId);
            RebuildSelectableList();
            RenderCurrentPage();
        }

        /// <summary>
        /// Chemistry version of InsertFormula. Elements must implement IChemFormulaElement and pass
        /// the same $type check, and the result is stored in _chemFormulaStorage without an
        /// annotation or history entry.
        /// </summary>
        public void InsertChemFormula(Point position, string formulaJson)
        {
            // Returns without doing anything on empty JSON or when there is no chemistry storage.
            if (string.IsNullOrEmpty(formulaJson) || _chemFormulaStorage == null)
                return;

            // Конвертируем экранную позицию в координаты страницы
            PointF pagePosition = new PointF(position.X / _zoom, position.Y / _zoom);

            // Преобразуем JSON корневого элемента в дерево
            var deserialized = DeserializeFormulaElements<IChemFormulaElement>(formulaJson);

            // Оборачиваем в ChemCompositeElement
            ChemCompositeElement root = new ChemCompositeElement();
            root.Children = deserialized;

            // Вычисляем размер формулы
            var previewControl = new ChemFormulaPreviewControl(root, 1.0f);
            // Measured at scale 1.0 and divided by _zoom, the same way as math formulas.
            SizeF formulaSize = previewControl.MeasureFormula(root);

            // Создаём прямоугольник для формулы в странице
            RectangleF bounds = new RectangleF(
                pagePosition.X,
                pagePosition.Y,
                formulaSize.Width / _zoom,
                formulaSize.Height / _zoom
            );

            _chemFormulaStorage.Add(_currentPage, formulaJson, bounds);
            RenderCurrentPage();
        }

        /// <summary>
        /// Draws each chemistry formula stored for the current page.
        /// </summary>
        private void DrawChemFormulas(Graphics g)
        {
            if (_chemFormulaStorage == null) return;

            foreach (var formula in _chemFormulaStorage.GetForPage(_currentPage))
            {
                DrawChemFormulaFromJson(g, formula.Bounds, formula.FormulaDataJson);
            }
        }

        /// <summary>
        /// Works like DrawFormulaFromJson but with the chemistry element tree and
        /// ChemFormulaPreviewControl. Any failure skips only this formula.
        /// </summary>
        private void DrawChemFormulaFromJson(Graphics g, RectangleF bounds, string formulaJson)
        {
            if (string.IsNullOrEmpty(formulaJson)) return;

            // Exceptions are swallowed, so a bad entry does not stop the paint pass.
            try
            {
                var element = DeserializeFormulaElements<IChemFormulaElement>(formulaJson);
                if (element == null || element.Count == 0) return;

                // Оборачиваем в ChemCompositeElement, если нужно
                ChemCompositeElement root = new ChemCompositeElement();
                root.Children = element;

                // Создаём контрол и рассчитываем размер с учётом массштаба
                var previewControl = new ChemFormulaPreviewControl(root, _zoom);
                SizeF formulaSize = previewControl.MeasureFormula(root);

                // Масштабируем позицию бокса
                int x = (int)(bounds.X * _zoom);
                int y = (int)(bounds.Y * _zoom);

                // Масштабируем размер бокса
                int w = (int)formulaSize.Width;
                int h = (int)formulaSize.Height;

                // Создаём Bitmap для прорисовки формулы
                using (Bitmap formulaBitmap = new Bitmap(w, h))
                using (Graphics formulaGraph = Graphics.FromImage(formulaBitmap))
                {
                    formulaGraph.Clear(Color.Transparent);
                    formulaGraph.SmoothingMode = SmoothingMode.AntiAlias;
                    formulaGraph.TextRenderingHint = TextRenderingHint.AntiAlias;

                    // Отрисовка формулы на ВСЮ ширину ЭТОЙ Bitmap
                    previewControl.DrawFormula(formulaGraph, root, new Rectangle(0, 0, w, h));

                    // Отрисовка картинки красиво в PictureBox
                    g.DrawImage(formulaBitmap, x, y);
                }
            }
            catch (Exception e)
            {
                // Тихий провал - не рисуем формулу
            }
        }

        /// <summary>
        /// Enters the preview mode for chemistry formulas, keeping pending state in separate
        /// _pendingChem... fields so it does not mix with the math preview. If the JSON yields no
        /// elements, nothing changes.
        /// </summary>
        public void EnterChemFormulaPreviewMode(string formulaJson, string formulaPreview = null, string formulaId = null)
        {
            // Преобразуем JSON корневого элемента в дерево
            var deserialized = DeserializeFormulaElements<IChemFormulaElement>(formulaJson);

            // Если получили список элементов, оборачиваем их в ChemCompositeElement
            if (deserialized != null && deserialized.Count > 0)
            {
                _pendingChemFormulaRoot = new ChemCompositeElement();
                foreach (var elem in deserialized)
                {
                    _pendingChemFormulaRoot.Children.Add(elem);
                }

                _pendingChemFormulaJson = formulaJson;
                _pendingChemFormulaPreview = formulaPreview ?? "";   // Сохраняем текстовое превью

                // Сохраняем ID для режима редактирования
                _pendingChemFormulaId = formulaId;

                // Вычисляем размер формулы (для центрирования при вставке)
                var previewControl = new ChemFormulaPreviewControl(_pendingChemFormulaRoot, 1.0f);
                // The size is measured at scale 1, the same as the math preview.
                _pendingChemFormulaSize = previewControl.MeasureFormula(_pendingChemFormulaRoot);

                _chemFormulaPreviewMode = true;
                // These handlers stay attached until ExitChemFormulaPreviewMode removes them.
                _pictureBox.MouseMove += PictureBox_ChemFormulaPreviewMouseMove;
                _pictureBox.MouseClick += PictureBox_ChemFormulaPreviewMouseClick;
                this.Cursor = Cursors.Cross;
                _pictureBox.Invalidate();
            }
        }

        /// <summary>
        /// Records the pointer position and repaints while the chemistry preview is active.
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
        /// Inserts the chemistry formula before exiting, while the pending state is still set.
        /// </summary>
        private void PictureBox_ChemFormulaPreviewMouseClick(object sender, MouseEventArgs e)
        {
            if (_chemFormulaPreviewMode && !string.IsNullOrEmpty(_pendingChemFormulaJson))
            {
                InsertChemFormulaAtPosition(e.Location, _pendingChemFormulaJson);
                ExitChemFormulaPreviewMode();
            }
        }

        /// <summary>
        /// Clears the chemistry preview state, unhooks its handlers, restores the cursor and
        /// re-renders.
        /// </summary>
        private void ExitChemFormulaPreviewMode()
        {
            _chemFormulaPreviewMode = false;
            _pendingChemFormulaJson = "";
            _pendingChemFormulaRoot = null;
            _pendingChemFormulaSize = SizeF.Empty;
            _pictureBox.MouseMove -= PictureBox_ChemFormulaPreviewMouseMove;
            _pictureBox.MouseClick -= PictureBox_ChemFormulaPreviewMouseClick;
            this.Cursor = Cursors.Default;
            RenderCurrentPage();
        }
    }
}
