/*
 * Draws a tree of formula elements (text, fractions, powers, subscripts, images and the composites
 * that group them) on a white surface, at a zoom factor set in the constructor. Each element is
 * first measured by MeasureElementRecursive, which returns an ElementMetrics with a width, a
 * height and an ascent and descent around a baseline, and the draw methods then place each element
 * by that baseline. Drawing a node measures its children again at every level, so one paint runs
 * the measuring code many times. The Paint handler lays out the root's composite children as lines
 * from the top left, while MeasureFormula and DrawFormula give outside callers the same layout on
 * their own Graphics.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace PelsaTor.Controls
{
    public class FormulaPreviewControl : UserControl
    {
        /// <summary>
        /// Root whose children are treated as separate lines; only the constructor sets it.
        /// </summary>
        private IFormulaElement _rootElement;
        private const int FRACTION_LINE_THICKNESS = 2;
        private const int FRACTION_PADDING = 6;
        /// <summary>
        /// This value also serves as the line spacing in DrawFormula and as the bottom padding in
        /// MeasureFormula.
        /// </summary>
        private const int FRACTION_HORIZONTAL_PADDING = 15; // Это добавляет 15 пикселей к ширине дроби
        /// <summary>
        /// Superscripts and subscripts are drawn at this size times _zoom, but they are measured at
        /// BASE_FONT_SIZE, so the space kept beside the base is as wide as full-size text.
        /// </summary>
        private const float INDEX_FONT_SIZE = 6f; // ← НАСТРАИВАЕМЫЙ РАЗМЕР ШРИФТА ИНДЕКСОВ (6 пикселей)
        private const float BASE_FONT_SIZE = 10f; // Базовый размер шрифта
        /// <summary>
        /// Text outside a fraction is drawn this many pixels below the top that its metrics give.
        /// </summary>
        private const int TEXT_VERTICAL_SHIFT = 4; // 1 мм = 4 pixels
        /// <summary>
        /// Multiplies the font sizes, the index offsets and the image sizes; at 1.5, plain text is
        /// drawn in 15-point Arial.
        /// </summary>
        private float _zoom = 1.0f;

        public FormulaPreviewControl(IFormulaElement rootElement, float zoom = 1.0f)
        {
            _rootElement = rootElement;
            _zoom = zoom;
            this.Size = new Size(800, 400); // Начальный размер
            this.Paint += FormulaPreviewControl_Paint;
            this.Resize += (s, e) => Invalidate(); // Перерисовываем при изменении размера
            this.DoubleBuffered = true;
        }

        private void FormulaPreviewControl_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.Clear(Color.White);
            // A null root, or a root with no lines, leaves only the white background.
            if (_rootElement == null || _rootElement.Children.Count == 0)
                return;
            // Lines start 20 pixels in from the top-left corner.
            int x = 20;
            int y = 20;
            // Отображаем каждую линию отдельно
            foreach (var element in _rootElement.Children)
            {
                // Only composite children that have content become lines; any other child of the
                // root, or an empty composite, is skipped without moving y.
                if (element is CompositeElement compositeLine && compositeLine.Children.Count > 0)
                {
                    // Метрики первого элемента линии определяют baseline
                    var firstElementMetrics = MeasureElementRecursive(g, compositeLine.Children[0]);
                    // The line's baseline sits one ascent of its first element below the top, so a
                    // later element with a larger ascent, such as a fraction, can reach above y.
                    int baselineY = y + firstElementMetrics.Ascent;
                    // Отображаем элементы линии горизонтально
                    DrawHorizontalElements(g, compositeLine.Children, x, baselineY);
                    // Находим максимальную высоту линии для перехода на следующую строку
                    int lineHeight = 0;
                    foreach (var elem in compositeLine.Children)
                    {
                        var elemMetrics = MeasureElementRecursive(g, elem);
                        int elemTop = baselineY - elemMetrics.Ascent;
                        int elemBottom = baselineY + elemMetrics.Descent;
                        // Each element's height is taken as ascent plus descent; text 16 pixels
                        // high gives 11 + 4 = 15, because both parts are truncated separately.
                        lineHeight = Math.Max(lineHeight, elemBottom - elemTop);
                    }
                    // Переходим на следующую строку
                    y += lineHeight + 20;
                }
            }
        }

        /// <summary>
        /// Lays a sequence out left to right on one baseline with 1-pixel gaps, going down into
        /// composites, and holds back ImageElements found at this level until everything else at
        /// this level is drawn.
        /// </summary>
        private void DrawHorizontalElements(Graphics g, List<IFormulaElement> elements, int startX, int baselineY)
        {
            int currentX = startX;

            // Сначала собираем все изображения для отрисовки на переднем плане
            var images = new List<(ImageElement imgElement, int x, int y)>();

            foreach (var element in elements)
            {
                if (element is ImageElement imgElement)
                {
                    // Images here are placed by their own Baseline field, not by the centred
                    // ascent that MeasureElementRecursive gives them, and they advance by their
                    // unscaled Width.
                    int y = baselineY - imgElement.Baseline;
                    images.Add((imgElement, currentX, y)); // ВАЖНО: x БЕЗ + imgElement.OffsetX
                    currentX += imgElement.Width + 1;
                }
                else if (element is CompositeElement compositeElement)
                {
                    // The nested call keeps its own image list, so images inside a composite are
                    // drawn when that composite finishes, before any later siblings at this level.
                    DrawHorizontalElements(g, compositeElement.Children, currentX, baselineY);
                    var innerElementMetrics = MeasureElementRecursive(g, compositeElement);
                    // The composite's measured width includes its own 5-pixel gaps, while this
                    // level advances by 1 pixel.
                    currentX += innerElementMetrics.Width + 1;
                }
                else
                {
                    var elementMetrics = MeasureElementRecursive(g, element);
                    // Any other element goes through the general drawing path with freshly
                    // measured metrics.
                    DrawElementRecursive(g, element, currentX, baselineY, elementMetrics);
                    currentX += elementMetrics.Width + 1;
                }
            }

            // Отрисовываем изображения ПОВЕРХ всех символов
            foreach (var (imgElement, x, y) in images)
            {
                var image = imgElement.GetImage();
                if (image != null)
                {
                    // Применяем OffsetX и OffsetY при отрисовке
                    int drawX = x + imgElement.OffsetX;
                    // The offsets are added only here, so the advance worked out above ignores
                    // them; drawing uses the stored Width and Height, with no zoom and no
                    // 120-pixel cap.
                    int drawY = y + imgElement.OffsetY;

                    g.DrawImage(image, drawX, drawY, imgElement.Width, imgElement.Height);
                }
            }
        }

        /// <summary>
        /// Public overload that measures with the control's own Graphics and disposes it after the
        /// call.
        /// </summary>
        public ElementMetrics MeasureElementRecursive(IFormulaElement element)
        {
            using (var g = this.CreateGraphics())
            {
                return MeasureElementRecursive(g, element);
            }
        }

        /// <summary>
        /// Returns an element's box relative to its baseline: Ascent above it, Descent below it,
        /// Width across. Each branch builds the box from its children's boxes, and element types
        /// without a branch get a fixed 20 by 20 box.
        /// </summary>
        private ElementMetrics MeasureElementRecursive(Graphics g, IFormulaElement element)
        {
            if (element is TextElement textElement)
            {
                float fontSize = BASE_FONT_SIZE * _zoom; // Применяем _zoom
                using (Font font = new Font("Arial", fontSize))
                {
                    // The font is built anew on each call from BASE_FONT_SIZE * _zoom; ascent and
                    // descent are fixed 70/30 shares of the measured height, so a height of 16
                    // gives an ascent of 11 and a descent of 4.
                    SizeF textSize = g.MeasureString(textElement.Content, font);
                    return new ElementMetrics
                    {
                        Width = (int)textSize.Width,
                        Height = (int)textSize.Height,
                        Ascent = (int)(textSize.Height * 0.7f),
                        Descent = (int)(textSize.Height * 0.3f)
                    };
                }
            }
            else if (element is FractionElement fraction)
            {
                var numMetrics = MeasureElementRecursive(g, fraction.Numerator);
                var denMetrics = MeasureElementRecursive(g, fraction.Denominator);
                int maxWidth = Math.Max(numMetrics.Width, denMetrics.Width);
                int lineThickness = FRACTION_LINE_THICKNESS;
                // Stacks numerator, padding, line, padding and denominator: with both parts 16
                // high this is 16 + 6 + 2 + 6 + 16 = 46.
                int totalHeight = numMetrics.Height + FRACTION_PADDING + lineThickness + FRACTION_PADDING + denMetrics.Height;
                return new ElementMetrics
                {
                    Width = maxWidth + FRACTION_HORIZONTAL_PADDING,
                    Height = totalHeight,
                    Ascent = numMetrics.Height + FRACTION_PADDING + lineThickness / 2,
                    Descent = denMetrics.Height + FRACTION_PADDING + lineThickness / 2,
                    FractionLineY = numMetrics.Height + FRACTION_PADDING + lineThickness / 2
                };
            }
            else if (element is PowerElement power)
            {
                var baseMetrics = MeasureElementRecursive(g, power.Base);
                // An empty exponent is not measured, so the power takes the size of its base.
                var superMetrics = power.Super.Children.Count > 0 ? MeasureElementRecursive(g, power.Super) : null;
                int totalWidth = baseMetrics.Width;
                int totalHeight = baseMetrics.Height;
                int superOffset = 0;
                if (superMetrics != null)
                {
                    totalWidth += superMetrics.Width;
                    // ПОЗИЦИОНИРОВАНИЕ ИНДЕКСОВ: НЕ ПОДНИМАЕМ
                    int superVerticalOverlap = (int)(BASE_FONT_SIZE * _zoom * 0.1f); // Маленькое перекрытие
                    // Negative when the exponent is taller than the base's ascent: base ascent 11,
                    // exponent height 16 and an overlap of 1 at zoom 1 give 11 - 16 - 1 = -6,
                    // which puts the exponent's top 6 pixels above the base's top.
                    superOffset = (baseMetrics.Ascent - superMetrics.Height) - superVerticalOverlap;
                    // Height becomes base ascent plus the size of the offset plus exponent height,
                    // 11 + 6 + 16 = 33 in that example, unless the base alone is taller.
                    totalHeight = Math.Max(totalHeight, baseMetrics.Ascent + Math.Abs(superOffset) + superMetrics.Height);
                }
                return new ElementMetrics
                {
                    Width = totalWidth,
                    Height = totalHeight,
                    Ascent = Math.Max(baseMetrics.Ascent, baseMetrics.Ascent - superOffset),
                    Descent = baseMetrics.Descent,
                    SuperOffset = superOffset
                };
            }
            else if (element is SubscriptElement subscript)
            {
                var baseMetrics = MeasureElementRecursive(g, subscript.Base);
                var subMetrics = subscript.Sub.Children.Count > 0 ? MeasureElementRecursive(g, subscript.Sub) : null;
                int totalWidth = baseMetrics.Width;
                int totalHeight = baseMetrics.Height;
                int subOffset = 0;
                if (subMetrics != null)
                {
                    totalWidth += subMetrics.Width;
                    int subVerticalOffset;
                    // A subscript inside a fraction drops less: 3 pixels at zoom 1 instead of 10.
                    if (IsInsideFraction(subscript))
                    {
                        subVerticalOffset = (int)(BASE_FONT_SIZE * _zoom * 0.3f);
                    }
                    else
                    {
                        subVerticalOffset = (int)(BASE_FONT_SIZE * _zoom * 1.0f);
                    }
                    // The offset counts down from the bottom of the base; outside a fraction, a
                    // base descent of 4 gives 4 + 10 = 14.
                    subOffset = baseMetrics.Descent + subVerticalOffset;
                    // Height is the two heights added together, and Descent takes whatever the
                    // ascent leaves: 16 + 16 - 11 = 21.
                    totalHeight = baseMetrics.Height + subMetrics.Height;
                }
                return new ElementMetrics
                {
                    Width = totalWidth,
                    Height = totalHeight,
                    Ascent = baseMetrics.Ascent,
                    Descent = totalHeight - baseMetrics.Ascent,
                    SubOffset = subOffset
                };
            }
            else if (element is CompositeElement composite)
            {
                int totalWidth = 0;
                int totalHeight = 0;
                int maxAscent = 0;
                int maxDescent = 0;
                foreach (var child in composite.Children)
                {
                    var childMetrics = MeasureElementRecursive(g, child);
                    // Children are 5 pixels apart and the trailing gap is removed below, so widths
                    // 10 and 20 give 15 + 25 - 5 = 35; an empty composite is 0 wide, with zero
                    // ascent and zero descent.
                    totalWidth += childMetrics.Width + 5;
                    maxAscent = Math.Max(maxAscent, childMetrics.Ascent);
                    maxDescent = Math.Max(maxDescent, childMetrics.Descent);
                }
                totalHeight = maxAscent + maxDescent;
                return new ElementMetrics
                {
                    Width = totalWidth > 0 ? totalWidth - 5 : 0,
                    Height = totalHeight,
                    Ascent = maxAscent,
                    Descent = maxDescent
                };
            }
            else if (element is ImageElement imgElement)
            {
                // НЕ масштабируем offsetX, offsetY, baseline - это относительные значения!
                float zoom = _zoom;
                // Image size follows the zoom but is capped at 120 pixels wide with the aspect
                // kept: 200 by 100 at zoom 1 becomes 120 by 60, a factor of 0.6.
                int scaledWidth = (int)(imgElement.Width * zoom);
                int scaledHeight = (int)(imgElement.Height * zoom);

                // Ограничиваем максимальную ширину изображений
                const int MAX_IMAGE_WIDTH_FOR_ZOOM = 120;
                if (scaledWidth > MAX_IMAGE_WIDTH_FOR_ZOOM)
                {
                    float scaleFactor = (float)MAX_IMAGE_WIDTH_FOR_ZOOM / scaledWidth;
                    scaledWidth = MAX_IMAGE_WIDTH_FOR_ZOOM;
                    scaledHeight = (int)(scaledHeight * scaleFactor);
                }

                return new ElementMetrics
                {
                    Width = scaledWidth,
                    Height = scaledHeight,
                    Ascent = scaledHeight / 2, // Центрируем по вертикали
                    Descent = scaledHeight / 2
                };
            }
            else
            {
                // Fallback for element types that have no branch above.
                return new ElementMetrics { Width = 20, Height = 20, Ascent = 10, Descent = 10 };
            }
        }

        /// <summary>
        /// Draws an element with its left edge at x and its baseline at baselineY, using metrics
        /// the caller measured for that same element; fractions, powers and subscripts go to their
        /// own methods.
        /// </summary>
        public void DrawElementRecursive(Graphics g, IFormulaElement element, int x, int baselineY, ElementMetrics metrics)
        {
            if (element is TextElement textElement)
            {
                // Рисуем текст с применением вертикального смещения 1 мм
                float fontSize = BASE_FONT_SIZE * _zoom; // Основной шрифт
                using (Font font = new Font("Arial", fontSize))
                {
                    // Вычисляем позицию с учетом желаемого смещения
                    int textPositionY = baselineY - metrics.Ascent;

                    // Добавляем фиксированное смещение 1 мм только если не внутри дроби
                    // Внутри дроби элементы получают свои собственные метрики без дополнительного смещения
                    if (!IsInsideFraction(element))
                    {
                        textPositionY += TEXT_VERTICAL_SHIFT;
                    }

                    g.DrawString(textElement.Content, font, Brushes.Black, x, textPositionY);
                }
            }
            else if (element is FractionElement fraction)
            {
                DrawFractionRecursive(g, fraction, x, baselineY, metrics);
            }
            else if (element is PowerElement power)
            {
                DrawPowerRecursive(g, power, x, baselineY, metrics);
            }
            else if (element is SubscriptElement subscript)
            {
                DrawSubscriptRecursive(g, subscript, x, baselineY, metrics);
            }
            else if (element is CompositeElement composite)
            {
                // Composite children get fresh metrics and 5-pixel gaps, matching the way the
                // composite was measured.
                int currentX = x;
                foreach (var child in composite.Children)
                {
                    var childMetrics = MeasureElementRecursive(g, child);
                    DrawElementRecursive(g, child, currentX, baselineY, childMetrics);
                    currentX += childMetrics.Width + 5;
                }
            }
            else if (element is ImageElement imgElement)
            {
                // Применяем масштабирование с учетом MAX_IMAGE_WIDTH_FOR_ZOOM
                var image = imgElement.GetImage();
                if (image != null)
                {
                    float zoom = _zoom;
                    int scaledWidth = (int)(imgElement.Width * zoom);
                    int scaledHeight = (int)(imgElement.Height * zoom);

                    // Проверяем ограничение максимальной ширины
                    const int MAX_IMAGE_WIDTH_FOR_ZOOM = 120;
                    if (scaledWidth > MAX_IMAGE_WIDTH_FOR_ZOOM)
                    {
                        float scaleFactor = (float)MAX_IMAGE_WIDTH_FOR_ZOOM / scaledWidth;
                        scaledWidth = MAX_IMAGE_WIDTH_FOR_ZOOM;
                        scaledHeight = (int)(scaledHeight * scaleFactor);
                    }

                    int drawX = x + (int)(imgElement.OffsetX * zoom);
                    // Unlike measuring, drawing scales OffsetX and OffsetY by the zoom, and it
                    // centres the image on the baseline by half its scaled height.
                    int drawY = baselineY - (scaledHeight / 2) + (int)(imgElement.OffsetY * zoom);

                    // This setting stays on the Graphics after return; the Restore in
                    // DrawFractionRecursive resets it for images inside fractions.
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(image, drawX, drawY, scaledWidth, scaledHeight);
                }
            }
        }

        /// <summary>
        /// Walks the Parent links up to the root and returns true at the first FractionElement
        /// ancestor; an element with no parent counts as outside.
        /// </summary>
        private bool IsInsideFraction(IFormulaElement element)
        {
            // Проверяем, находится ли элемент внутри дроби
            var parent = element.Parent;
            while (parent != null)
            {
                if (parent is FractionElement)
                    return true;
                parent = parent.Parent;
            }
            return false;
        }

        private void DrawFractionRecursive(Graphics g, FractionElement fraction, int x, int baselineY, ElementMetrics metrics)
        {
            var numMetrics = MeasureElementRecursive(g, fraction.Numerator);
            var denMetrics = MeasureElementRecursive(g, fraction.Denominator);
            int fractionWidth = metrics.Width;
            int fractionX = x;
            // Because FractionLineY equals Ascent in a fraction's metrics, lineY comes out equal
            // to baselineY.
            int lineY = baselineY - metrics.Ascent + metrics.FractionLineY;
            // Numerator and denominator are each centred across the fraction's width, which
            // includes the 15-pixel horizontal padding.
            int numX = fractionX + (fractionWidth - numMetrics.Width) / 2;
            int numTop = lineY - FRACTION_PADDING - numMetrics.Height;
            int denX = fractionX + (fractionWidth - denMetrics.Width) / 2;
            int denTop = lineY + FRACTION_PADDING;
            // Saves the Graphics state so that settings changed by nested drawing, such as the
            // interpolation mode, are undone at the end.
            var state = g.Save();
            // Важно: рассчитываем позицию baseline для числителя (нижняя граница текста)
            // и передаем её в DrawElementRecursive, который внутри вычислит верхнюю позицию
            int numBaselineY = numTop + numMetrics.Ascent; // baselineY для числителя
            // The numerator's top is 6 pixels above the line less its height; the baseline passed
            // down is that top plus the numerator's ascent, so DrawElementRecursive puts its top
            // back in that spot.
            DrawElementRecursive(g, fraction.Numerator, numX, numBaselineY, numMetrics);
            using (Pen linePen = new Pen(Color.Black, FRACTION_LINE_THICKNESS))
            {
                // The line is inset 10 pixels at each end, so with the padding of 15 it is 5
                // pixels shorter than the wider of the two parts.
                g.DrawLine(linePen, fractionX + 10, lineY, fractionX + fractionWidth - 10, lineY);
            }
            int denBaselineY = denTop + denMetrics.Ascent; // baselineY для знаменателя
            DrawElementRecursive(g, fraction.Denominator, denX, denBaselineY, denMetrics);
            g.Restore(state);
        }

        private void DrawPowerRecursive(Graphics g, PowerElement power, int x, int baselineY, ElementMetrics metrics)
        {
            var baseMetrics = MeasureElementRecursive(g, power.Base);
            DrawElementRecursive(g, power.Base, x, baselineY, baseMetrics);
            if (power.Super.Children.Count > 0)
            {
                var superMetrics = MeasureElementRecursive(g, power.Super);
                int superX = x + baseMetrics.Width;
                // Расчет baselineY для индекса от верхней границы базы
                int superBaselineY = baselineY - baseMetrics.Ascent + metrics.SuperOffset + superMetrics.Ascent;
                DrawElementWithIndexFont(g, power.Super, superX, superBaselineY, superMetrics);
            }
        }

        private void DrawSubscriptRecursive(Graphics g, SubscriptElement subscript, int x, int baselineY, ElementMetrics metrics)
        {
            var baseMetrics = MeasureElementRecursive(g, subscript.Base);
            DrawElementRecursive(g, subscript.Base, x, baselineY, baseMetrics);
            if (subscript.Sub.Children.Count > 0)
            {
                var subMetrics = MeasureElementRecursive(g, subscript.Sub);
                int subX = x + baseMetrics.Width;
                // Расчет baselineY для индекса от нижней границы базы
                int subBaselineY = baselineY + baseMetrics.Descent - subMetrics.Height + metrics.SubOffset + subMetrics.Ascent;
                DrawElementWithIndexFont(g, subscript.Sub, subX, subBaselineY, subMetrics);
            }
        }

        /// <summary>
        /// Draws an exponent or a subscript with its text at INDEX_FONT_SIZE, while positions still
        /// come from metrics measured at the base size.
        /// </summary>
        private void DrawElementWithIndexFont(Graphics g, IFormulaElement element, int x, int baselineY, ElementMetrics metrics)
        {
            if (element is TextElement textElement)
            {
                // Используем шрифт для индексов ТОЛЬКО для текстовых элементов
                using (Font font = new Font("Arial", INDEX_FONT_SIZE * _zoom)) // Применяем _zoom
                {
                    // No TEXT_VERTICAL_SHIFT is added here, unlike ordinary text.
                    int textPositionY = baselineY - metrics.Ascent;
                    g.DrawString(textElement.Content, font, Brushes.Black, x, textPositionY);
                }
            }
            else if (element is CompositeElement composite)
            {
                // Для композитных элементов рекурсивно обрабатываем их дочерние элементы
                int currentX = x;
                foreach (var child in composite.Children)
                {
                    var childMetrics = MeasureElementRecursive(g, child);
                    // Рекурсивно вызываем DrawElementWithIndexFont для каждого дочернего элемента,
                    // чтобы текстовые части использовали шрифт индексов
                    DrawElementWithIndexFont(g, child, currentX, baselineY, childMetrics);
                    currentX += childMetrics.Width + 5;
                }
            }
            else
            {
                // Для сложных элементов (дроби, изображения) используем обычный метод DrawElementRecursive
                DrawElementRecursive(g, element, x, baselineY, metrics);
            }
        }

        /// <summary>
        /// Вычисляет размер всей формулы с учетом всех элементов
        /// </summary>
        /// <param name="element">Корневой элемент формулы для расчета размера</param>
        /// <returns>Фактический расчетный размер формулы</returns>
        public SizeF MeasureFormula(IFormulaElement element)
        {
            // A Graphics for the screen lets this method measure without going through the
            // control's own surface.
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                // Для корневого элемента с множеством дочерних элементов (строк)
                if (element is CompositeElement composite && composite.Children.Count > 1)
                {
                    int totalWidth = 0;
                    int totalHeight = 0;

                    // Каждая строка - отдельный дочерний элемент
                    foreach (var child in composite.Children)
                    {
                        var metrics = MeasureElementRecursive(g, child);

                        // Ширина формулы = максимум ширин строк
                        totalWidth = Math.Max(totalWidth, metrics.Width);

                        // Высота формулы = сумма высот всех строк + отступы
                        totalHeight += metrics.Height + 20;
                    }

                    return new SizeF(totalWidth, totalHeight);
                }

                // Для одиночных элементов (дроби, буквы в строках и т.д.)
                var singleMetrics = MeasureElementRecursive(g, element);

                // Добавляем небольшие отступы для лучшего восприятия
                int padding = FRACTION_HORIZONTAL_PADDING;

                // A single element gets 15 extra pixels of height and no extra width.
                return new SizeF(
                    singleMetrics.Width,
                    singleMetrics.Height + padding
                );
            }
        }

        /// <summary>
        /// Отрисовать формулу с заданными параметрами
        /// </summary>
        public void DrawFormula(Graphics g, IFormulaElement element, Rectangle bounds)
        {
            // Если элемент - это CompositeElement с несколькими строками, вычисляем общее пространство
            if (element is CompositeElement composite && composite.Children.Count > 1)
            {
                // Вычисляем общую высоту всех строк
                int totalHeight = 0;
                // Lines are centred vertically in bounds and start at bounds.X; a single element
                // instead starts 5 pixels below the top of bounds.
                foreach (var child in composite.Children)
                {
                    var metrics = MeasureElementRecursive(g, child);
                    totalHeight += metrics.Height + FRACTION_HORIZONTAL_PADDING; // Включаем отступы
                }

                // Вычисляем позицию для вертикального центрирования в пределах bounds
                int y = bounds.Y + (bounds.Height - totalHeight) / 2;

                // Отображаем строки с рассчитанными отступами
                foreach (var child in composite.Children)
                {
                    var metrics = MeasureElementRecursive(g, child);
                    // Each line's baseline sits one ascent of that line below the running top, and
                    // lines are not centred horizontally.
                    int lineBaselineY = y + metrics.Ascent;

                    // Отображаем строку
                    DrawElementRecursive(g, child, bounds.X, lineBaselineY, metrics);

                    // Переходим к следующей строке с учетом высоты текущей строки и дополнительного пространства
                    y += metrics.Height + (FRACTION_HORIZONTAL_PADDING + 10);
                }
            }
            else
            {
                // Если формула состоит из одного элемента
                var metrics = MeasureElementRecursive(g, element);

                // Рассчитываем вертикальное положение с верхним отступом
                int padding = 5;
                // A single element is not centred; it keeps a fixed 5-pixel top margin.
                int y = bounds.Y + padding;

                // Рисуем элемент
                int baselineY = y + metrics.Ascent;
                DrawElementRecursive(g, element, bounds.X, baselineY, metrics);
            }
        }

        /// <summary>
        /// An element's box in pixels, measured around its baseline.
        /// </summary>
        public class ElementMetrics
        {
            public int Width { get; set; }
            public int Height { get; set; }
            /// <summary>
            /// Pixels above the baseline; Descent is the pixels below it.
            /// </summary>
            public int Ascent { get; set; }
            public int Descent { get; set; }
            public int NumeratorAscent { get; set; }
            public int NumeratorDescent { get; set; }
            public int DenominatorAscent { get; set; }
            public int DenominatorDescent { get; set; }
            /// <summary>
            /// Distance from a fraction's top to the middle of its line.
            /// </summary>
            public int FractionLineY { get; set; }
            /// <summary>
            /// Offset from the base's top to the exponent's top; a negative value puts the exponent
            /// higher.
            /// </summary>
            public int SuperOffset { get; set; }
            /// <summary>
            /// Distance from the base's bottom down to where the subscript's bottom is placed.
            /// </summary>
            public int SubOffset { get; set; }
        }
    }
}
