/*
 * Describes a table's size, borders, fonts, colors and cell text for serialization with
 * System.Text.Json. TableData keeps the grid as a list of rows of strings, plus table-wide
 * styling. CellStyle holds per-cell settings, keyed by string in CellStyles. InitializeCells
 * builds the empty grid from RowCount and ColumnCount, so those must be set first.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json.Serialization;
using PelsaTor.Helpers;

namespace PelsaTor.Models
{
    public class TableData
    {
        public int RowCount { get; set; } = 2;
        public int ColumnCount { get; set; } = 2;
        public float[] ColumnWidths { get; set; } // ширина каждого столбца в мм (если больше 0)
        public float RowHeight { get; set; } = 20; // высота строки в мм
        /// <summary>
        /// ColorJsonConverter writes the color as a string holding its ARGB integer.
        /// </summary>
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color BorderColor { get; set; } = Color.Black;
        public float BorderWidth { get; set; } = 1f; // толщина границ в мм
        public bool ShowHeader { get; set; } = true; // показывать первую строку с заголовками

        // Ячейки хранятся в двумерном списке
        public List<List<string>> Cells { get; set; } = new List<List<string>>();

        [JsonConverter(typeof(ColorJsonConverter))]
        public Color CellBackgroundColor { get; set; } = Color.White;
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color TextColor { get; set; } = Color.Black;
        public string FontName { get; set; } = "Arial";
        public float FontSize { get; set; } = 10f;
        public bool FontBold { get; set; } = false;
        public bool FontItalic { get; set; } = false;
        public bool FontUnderline { get; set; } = false;
        public TextAlignment TextAlignment { get; set; } = TextAlignment.Left;
        /// <summary>
        /// Filled by InitializeCells with one entry per row, each equal to RowHeight; null on a new
        /// object until that runs or JSON supplies it.
        /// </summary>
        public float[] RowHeights { get; set; }
        public Dictionary<string, CellStyle> CellStyles { get; set; } = new Dictionary<string, CellStyle>();
        // Метод для инициализации ячеек (вызывается при создании новой таблицы)
        public void InitializeCells()
        {
            // Replaces any existing cells and row heights, while ColumnWidths and CellStyles keep
            // their values. A negative RowCount makes the array allocation throw.
            Cells = new List<List<string>>();
            RowHeights = new float[RowCount];
            for (int r = 0; r < RowCount; r++)
            {
                var row = new List<string>();
                for (int c = 0; c < ColumnCount; c++)
                {
                    // Example: RowCount 2 and ColumnCount 3 give two rows of three empty strings
                    // and RowHeights {20, 20}.
                    row.Add("");
                }
                Cells.Add(row);
                RowHeights[r] = RowHeight;
            }
        }
        
    }


    public class CellStyle
    {
        public TextAlignment HorizontalAlignment { get; set; } = TextAlignment.Left;
        public VerticalAlignment VerticalAlignment { get; set; }
        /// <summary>
        /// A null color, size or flag means this cell sets no value for it.
        /// </summary>
        [JsonConverter(typeof(NullableColorJsonConverter))]
        public Color? BackgroundColor { get; set; }
        [JsonConverter(typeof(NullableColorJsonConverter))]
        public Color? TextColor { get; set; }
        public float? FontSize { get; set; }
        public bool? Bold { get; set; }
        public bool? Italic { get; set; }
    
        // Для форматируемых ячеек
        public string Format { get; set; }
        public int? Decimals { get; set; }
    
        // Для ячеек Ответы и дата и фио
        public string Comment { get; set; }
        
        // Формат для даты
        public string DateFormat { get; set; } = "dd.MM.yyyy";

        // Порядок FIO
        public string FIOOrder { get; set; } = "Фамилия Имя Отчество"; 

        // Формат для времени
        public string TimeFormat { get; set; } = "HH:mm";
    }

}
