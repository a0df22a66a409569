using System.Drawing;
using System.Text.Json.Serialization;
using PelsaTor.Helpers;

namespace PelsaTor.Models
{
    /// <summary>
    /// Настройки нумерации страниц.
    /// </summary>
    public class PageNumberingSettings
    {
        /// <summary>
        /// Включена ли нумерация страниц.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Формат номера страницы в формате "Страница {0} из {1}" или произвольный формат с использованием переменных.
        /// </summary>
        public string Format { get; set; } = "Страница {0}";

        /// <summary>
        /// Позиция номера страницы по вертикали: сверху, снизу.
        /// </summary>
        public VerticalPosition VerticalPosition { get; set; } = VerticalPosition.Bottom;

        /// <summary>
        /// Выравнивание номера страницы по горизонтали: слева, по центру, справа.
        /// </summary>
        public TextAlignment Alignment { get; set; } = TextAlignment.Center;

        /// <summary>
        /// Размер шрифта.
        /// </summary>
        public float FontSize { get; set; } = 12;

        /// <summary>
        /// Название шрифта.
        /// </summary>
        public string FontName { get; set; } = "Arial";

        /// <summary>
        /// Цвет текста.
        /// </summary>
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color Color { get; set; } = Color.Black;

        /// <summary>
        /// Выводить фон за номером страницы.
        /// </summary>
        public bool UseBackground { get; set; }

        /// <summary>
        /// Цвет фона.
        /// </summary>
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color BackgroundColor { get; set; } = Color.Transparent;

        /// <summary>
        /// Создает копию настроек.
        /// </summary>
        public PageNumberingSettings Clone()
        {
            // Every copied member is a value type or a string, so the copy shares no mutable state
            // with the original.
            return new PageNumberingSettings
            {
                Enabled = this.Enabled,
                Format = this.Format,
                VerticalPosition = this.VerticalPosition,
                Alignment = this.Alignment,
                FontSize = this.FontSize,
                FontName = this.FontName,
                Color = this.Color,
                UseBackground = this.UseBackground,
                BackgroundColor = this.BackgroundColor
            };
        }
    }
    
}
