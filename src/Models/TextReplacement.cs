namespace PelsaTor.Models
{
    using System.Drawing;

    /// <summary>
    /// Класс для хранения информации о замене текста
    /// </summary>
    public class TextReplacement
    {
        /// <summary>
        /// Номер страницы
        /// </summary>
        public int PageNumber { get; set; }

        /// <summary>
        /// Позиция текста
        /// </summary>
        public RectangleF Position { get; set; }

        /// <summary>
        /// Старый текст
        /// </summary>
        public string OldText { get; set; }

        /// <summary>
        /// Новый текст
        /// </summary>
        public string NewText { get; set; }

        /// <summary>
        /// Цвет текста
        /// </summary>
        public Color TextColor { get; set; }

        /// <summary>
        /// Размер шрифта
        /// </summary>
        public float FontSize { get; set; }

        /// <summary>
        /// Название шрифта
        /// </summary>
        public string FontName { get; set; }
    }
}
