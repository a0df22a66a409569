/*
 * Holds one page's margin and grid settings and computes geometry from them. Setters clamp margins
 * to 0–1000 and division counts to 2–10. Colors are persisted as decimal ARGB strings, while the
 * Color properties are excluded from JSON. GetContentBounds subtracts the margins from the page,
 * GetGridCells splits that area into cells, and IsPointInContent and SnapToGrid build on both.
 * While IsEnabled is false, the content area is the whole page, the grid is empty and snapping
 * returns the point unchanged.
 */
namespace PelsaTor.Models
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Text.Json.Serialization;
    using PelsaTor.Helpers;

    /// <summary>
    /// Настройки компоновки страницы: отступы и разбиение области на сетку.
    /// </summary>
    public class PageLayoutSettings
    {
        // Основные свойства
        public int PageNumber { get; set; }

        /// <summary>
        /// Backing fields start at 0, which is already inside the clamp range; every assignment
        /// through the properties passes through ValidateMargin.
        /// </summary>
        private float _leftMargin = 0f;
        private float _rightMargin = 0f;
        private float _topMargin = 0f;
        private float _bottomMargin = 0f;

        /// <summary>
        /// Only this string is serialized; MarginColor parses it back with int.Parse, so a
        /// non-numeric value stored here makes the getter throw FormatException.
        /// </summary>
        public string MarginColorArgb { get; set; } = Color.FromArgb(100, 0, 120, 215).ToArgb().ToString();

        public string DivisionColorArgb { get; set; } = Color.FromArgb(100, 0, 200, 0).ToArgb().ToString();

        public float LeftMargin
        {
            get => _leftMargin;
            set => _leftMargin = ValidateMargin(value);
        }

        public float RightMargin
        {
            get => _rightMargin;
            set => _rightMargin = ValidateMargin(value);
        }

        public float TopMargin
        {
            get => _topMargin;
            set => _topMargin = ValidateMargin(value);
        }

        public float BottomMargin
        {
            get => _bottomMargin;
            set => _bottomMargin = ValidateMargin(value);
        }

        /// <summary>
        /// When a flag is false, its axis gets a single cell and the matching division count is
        /// ignored.
        /// </summary>
        public bool DivideVertical { get; set; } = false;
        public bool DivideHorizontal { get; set; } = false;

        private int _verticalDivisions = 2;
        public int VerticalDivisions
        {
            get => _verticalDivisions;
            // Clamping example: assigning 1 stores 2, and assigning 15 stores 10, so a divided
            // axis always has 2 to 10 cells.
            set => _verticalDivisions = Math.Max(2, Math.Min(10, value));
        }

        private int _horizontalDivisions = 2;
        public int HorizontalDivisions
        {
            get => _horizontalDivisions;
            set => _horizontalDivisions = Math.Max(2, Math.Min(10, value));
        }

        public bool IsEnabled { get; set; } = false;

        // Вычисляемые свойства для Color
        [JsonIgnore]
        public Color MarginColor
        {
            get => Color.FromArgb(int.Parse(MarginColorArgb));
            set => MarginColorArgb = value.ToArgb().ToString();
        }

        [JsonIgnore]
        public Color DivisionColor
        {
            get => Color.FromArgb(int.Parse(DivisionColorArgb));
            set => DivisionColorArgb = value.ToArgb().ToString();
        }

        /// <summary>
        /// Clamping is independent of page size, for example -5 becomes 0 and 1200 becomes 1000, so
        /// opposite margins can still overlap on a small page; Validate is what checks that.
        /// </summary>
        private float ValidateMargin(float value)
        {
            return Math.Max(0, Math.Min(1000, value));
        }

        /// <summary>
        /// Проверяет корректность настроек полей и возвращает сообщение об ошибке, если есть.
        /// </summary>
        public bool Validate(float pageWidth, float pageHeight, out string errorMessage)
        {
            errorMessage = string.Empty;

            // The comparison is >=, so margins that exactly fill the page are rejected; for a 600
            // wide page, 300 plus 300 fails. This check runs even when IsEnabled is false.
            if ((LeftMargin + RightMargin) >= pageWidth)
            {
                errorMessage = $"Сумма левого ({LeftMargin}) и правого ({RightMargin}) отступов превышает ширину страницы ({pageWidth})";
                return false;
            }

            if ((TopMargin + BottomMargin) >= pageHeight)
            {
                errorMessage = $"Сумма верхнего ({TopMargin}) и нижнего ({BottomMargin}) отступов превышает высоту страницы ({pageHeight})";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Получает прямоугольник области содержимого с учетом отступов.
        /// </summary>
        public RectangleF GetContentBounds(float pageWidth, float pageHeight)
        {
            if (!IsEnabled)
                return new RectangleF(0, 0, pageWidth, pageHeight);

            // Example: a 600x800 page with margins 50 left, 30 right, 20 top and 40 bottom gives
            // the rectangle (50, 20, 520, 740). Oversized margins clamp width or height to 0
            // rather than going negative.
            float x = LeftMargin;
            float y = TopMargin;
            float width = pageWidth - LeftMargin - RightMargin;
            float height = pageHeight - TopMargin - BottomMargin;
            if (width < 0) width = 0;
            if (height < 0) height = 0;

            return new RectangleF(x, y, width, height);
        }

        /// <summary>
        /// Получает список прямоугольников ячеек сетки, делящей область содержимого.
        /// </summary>
        public List<RectangleF> GetGridCells(float pageWidth, float pageHeight)
        {
            var cells = new List<RectangleF>();
            if (!IsEnabled) return cells;

            RectangleF content = GetContentBounds(pageWidth, pageHeight);
            // A zero-size content area yields no cells, which also keeps SnapToGrid from dividing
            // an empty area.
            if (content.Width <= 0 || content.Height <= 0) return cells;

            int cols = DivideVertical ? VerticalDivisions : 1;
            int rows = DivideHorizontal ? HorizontalDivisions : 1;

            float cellWidth = content.Width / cols;
            float cellHeight = content.Height / rows;

            // Cells are added row by row, left to right; for example, 520 wide content with 3
            // columns gives cells about 173.33 wide starting at x = 50, 223.33 and 396.67.
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    float x = content.X + col * cellWidth;
                    float y = content.Y + row * cellHeight;
                    var cell = new RectangleF(x, y, cellWidth, cellHeight);
                    cells.Add(cell);
                }
            }
            return cells;
        }

        /// <summary>
        /// Проверяет, находится ли точка в области содержимого.
        /// </summary>
        public bool IsPointInContent(PointF point, float pageWidth, float pageHeight)
        {
            if (!IsEnabled) return true;
            var content = GetContentBounds(pageWidth, pageHeight);
            return content.Contains(point);
        }

        /// <summary>
        /// Возвращает центр ячейки сетки, ближайшей к точке.
        /// </summary>
        public PointF SnapToGrid(PointF point, float pageWidth, float pageHeight)
        {
            // Snapping needs at least one divided axis; otherwise the input point is returned as
            // is.
            if (!IsEnabled || (!DivideVertical && !DivideHorizontal))
                return point;

            var cells = GetGridCells(pageWidth, pageHeight);
            // An empty cell list, from zero-size content, also leaves the point unchanged.
            if (cells.Count == 0) return point;

            // Находим ближайшую ячейку
            var nearest = cells.OrderBy(c =>
                   Math.Pow(c.X + c.Width / 2 - point.X, 2)
                 + Math.Pow(c.Y + c.Height / 2 - point.Y, 2)).First();

            // The nearest cell is chosen by squared distance between centers, and because OrderBy
            // is stable, ties go to the earlier cell in row-major order. The method returns that
            // cell's center, not the original point.
            return new PointF(nearest.X + nearest.Width / 2, nearest.Y + nearest.Height / 2);
        }

        /// <summary>
        /// Создает копию настроек.
        /// </summary>
        public PageLayoutSettings Clone()
        {
            // Values pass through the clamping setters again, which leaves already valid values
            // unchanged; the color strings are copied as they stand.
            return new PageLayoutSettings
            {
                PageNumber = this.PageNumber,
                LeftMargin = this.LeftMargin,
                RightMargin = this.RightMargin,
                TopMargin = this.TopMargin,
                BottomMargin = this.BottomMargin,
                DivideVertical = this.DivideVertical,
                DivideHorizontal = this.DivideHorizontal,
                VerticalDivisions = this.VerticalDivisions,
                HorizontalDivisions = this.HorizontalDivisions,
                IsEnabled = this.IsEnabled,
                MarginColorArgb = this.MarginColorArgb,
                DivisionColorArgb = this.DivisionColorArgb
            };
        }

        /// <summary>
        /// Сбрасывает настройки в значения по умолчанию.
        /// </summary>
        public void Reset()
        {
            // PageNumber and both color strings are not touched, so a reset page keeps its number
            // and its colors.
            LeftMargin = 0;
            RightMargin = 0;
            TopMargin = 0;
            BottomMargin = 0;
            DivideVertical = false;
            DivideHorizontal = false;
            VerticalDivisions = 2;
            HorizontalDivisions = 2;
            IsEnabled = false;
        }
    }
}
