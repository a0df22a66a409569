/*
 * Holds two text styling models. TextFragment is one run of text with its own color, emphasis,
 * optional link and optional font size. TextSettings describes a whole text box, including font,
 * spacing, alignment, border sides, wrapping width and export choices. GetFontStyle turns the
 * three emphasis flags into a System.Drawing FontStyle.
 */
using PelsaTor.Helpers;
using System.Drawing;
using System.Text.Json.Serialization;

namespace PelsaTor.Models
{
    public class TextFragment
    {
        public string Text { get; set; } = "";
        /// <summary>
        /// The attribute serializes this color as its ARGB integer in a string.
        /// </summary>
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color Color { get; set; } = Color.Black;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public string LinkDestination { get; set; }
        /// <summary>
        /// Null leaves the size unset on this run.
        /// </summary>
        public float? FontSize { get; set; }
    }

    public class TextSettings
    {
        public string Text { get; set; }
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color Color { get; set; } = Color.Black;
        public string FontName { get; set; } = "Arial";
        public float FontSize { get; set; } = 12f;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public Color BackgroundColor { get; set; } = Color.White;
        public float CharacterSpacing { get; set; }
        public float LineSpacing { get; set; } = 1.2f; // 120% от высоты строки
        public TextAlignment Alignment { get; set; }
        public bool UseBorder { get; set; }
        public Color BorderColor { get; set; } = Color.Black;
        public float BorderWidth { get; set; } = 1f;
        public bool BorderLeft { get; set; } = true;
        public bool BorderRight { get; set; } = true;
        public bool BorderTop { get; set; } = true;
        public bool BorderBottom { get; set; } = true;
        public float BoxWidth { get; set; } = 200f; // ширина для автоперетекания (в мм)
        public bool AutoWrap { get; set; } = true; // перетекать
        public string LinkDestination { get; set; }
        public bool UseBackground { get; set; } = false;
        public bool ExportAsGraphics { get; set; } = false; // вместо текста
        public bool NumberingEnabled { get; set; } = false;

        /// <summary>
        /// Starts from Regular and ORs in each set flag; Bold and Underline together give
        /// FontStyle.Bold | FontStyle.Underline, and no flags leave Regular.
        /// </summary>
        public FontStyle GetFontStyle()
        {
            FontStyle style = FontStyle.Regular;
            if (Bold) style |= FontStyle.Bold;
            if (Italic) style |= FontStyle.Italic;
            if (Underline) style |= FontStyle.Underline;
            return style;
        }
    }
}
