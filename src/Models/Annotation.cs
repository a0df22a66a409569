using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json.Serialization;
using PelsaTor.Helpers;
using PdfSharp.Drawing;

namespace PelsaTor.Models
{
    /// <summary>
    /// Класс аннотации на PDF странице
    /// </summary>
    public class Annotation
    {
        /// <summary>
        /// The flags combine, so bold plus underline gives Bold | Underline.
        /// </summary>
        public FontStyle GetFontStyle()
        {
            FontStyle style = FontStyle.Regular;
            if (FontBold) style |= FontStyle.Bold;
            if (FontItalic) style |= FontStyle.Italic;
            if (FontUnderline) style |= FontStyle.Underline;
            return style;
        }

        public override string ToString()
        {
            // Types not listed here fall back to the enum name.
            string typeName = Type switch
            {
                AnnotationType.Highlight => "Выделение",
                AnnotationType.Note => "Заметка",
                AnnotationType.Text => "Текст",
                AnnotationType.Underline => "Подчёркивание",
                AnnotationType.Line => "Линия",
                AnnotationType.Image => "Изображение",
                AnnotationType.Watermark => "Водяной знак",
                AnnotationType.Shape => "Фигура",
                AnnotationType.Formula => "Формула",
                AnnotationType.ChemFormula => "Хим. формула",
                AnnotationType.PenStroke => "Карандаш",
                _ => Type.ToString()
            };
            // Coordinates are rounded to whole numbers in this text.
            return $"{typeName} (X:{Bounds.X:F0}, Y:{Bounds.Y:F0})";
        }
        public int Opacity { get; set; } = 100;
        /// <summary>
        /// These watermark defaults match the defaults in DocumentMetadata: 48, 30, 5 and tile
        /// mode.
        /// </summary>
        public float WatermarkFontSize { get; set; } = 48f;
        public int WatermarkOpacity { get; set; } = 30;
        public float WatermarkRotation { get; set; } = 5f;
        public bool WatermarkTileMode { get; set; } = true;
        public float LineWidth { get; set; } = 2f;
        public float CornerRadius { get; set; } = 10f;
        // Поля для таблиц
        public TableData TableData { get; set; }
        public bool NumberingEnabled { get; set; }

        /// <summary>
        /// Уникальный идентификатор аннотации
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Номер страницы, на которой размещена аннотация
        /// </summary>
        public int PageNumber { get; set; }

        /// <summary>
        /// Прямоугольная область аннотации
        /// </summary>
        public RectangleF Bounds { get; set; }

        /// <summary>
        /// Цвет аннотации (выделения, текста и т.д.)
        /// </summary>
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color Color { get; set; }

        /// <summary>
        /// Цвет фона аннотации
        /// </summary>
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color BackgroundColor { get; set; } = Color.Transparent;

        /// <summary>
        /// Текст аннотации
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Тип аннотации
        /// </summary>
        public AnnotationType Type { get; set; }
        /// <summary>
        /// Initializers run before deserialization, so a file without this field still gets 1.2.
        /// </summary>
        public float LineSpacing { get; set; } = 1.2f;

        /// <summary>
        /// Дата создания аннотации
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Начальная точка для аннотаций, требующих линии или фигуры
        /// </summary>
        public Point StartPoint { get; set; }

        /// <summary>
        /// Конечная точка для аннотаций, требующих линии или фигуры
        /// </summary>
        public Point EndPoint { get; set; }

        /// <summary>
        /// Тип фигуры (круг, квадрат, треугольник и т.д.)
        /// </summary>
        public ShapeType ShapeType { get; set; }

        /// <summary>
        /// Залита ли фигура цветом
        /// </summary>
        public bool IsFilled { get; set; }

        /// <summary>
        /// Ориентация треугольника
        /// </summary>
        public TriangleOrientation TriangleOrientation { get; set; }

        /// <summary>
        /// Сохраненные фрагменты текста с разным форматированием
        /// </summary>
        public List<TextFragment> Fragments { get; set; } = new List<TextFragment>();

        /// <summary>
        /// Название шрифта для текстовых аннотаций
        /// </summary>
        public string FontName { get; set; }

        /// <summary>
        /// Размер шрифта для текстовых аннотаций
        /// </summary>
        public float FontSize { get; set; }

        /// <summary>
        /// Признак жирного шрифта
        /// </summary>
        public bool FontBold { get; set; }

        /// <summary>
        /// Признак курсива
        /// </summary>
        public bool FontItalic { get; set; }

        /// <summary>
        /// Признак подчеркнутого текста
        /// </summary>
        public bool FontUnderline { get; set; }

        /// <summary>
        /// Межбуквенный интервал
        /// </summary>
        public float CharacterSpacing { get; set; }

        /// <summary>
        /// Выравнивание в пределах области аннотации
        /// </summary>
        public TextAlignment TextAlignment { get; set; }

        /// <summary>
        /// Текст заметки
        /// </summary>
        public string NoteText { get; set; }

        /// <summary>
        /// Автоматический перенос текста
        /// </summary>
        public bool AutoWrap { get; set; } = true;

        /// <summary>
        /// Прозрачность фона (0-255)
        /// </summary>
        public int FillOpacity { get; set; } = 255;

        /// <summary>
        /// Ширина границы
        /// </summary>
        public float BorderWidth { get; set; } = 1;

        /// <summary>
        /// Автор комментария
        /// </summary>
        public string Author { get; set; }

        /// <summary>
        /// ID родительского комментария
        /// </summary>
        public string ParentAnnotationId { get; set; }

        /// <summary>
        /// Количество ответов на комментарий
        /// </summary>
        public int ReplyCount { get; set; }

        /// <summary>
        /// Содержит ли комментарий ответы
        /// </summary>
        public bool HasReplies => ReplyCount > 0;

        /// <summary>
        /// Строки текста для многострочных аннотаций
        /// </summary>
        public List<string> TextLines { get; set; }

        /// <summary>
        /// Данные формулы
        /// </summary>
        public string FormulaDataJson { get; set; }

        /// <summary>
        /// Данные химической формулы
        /// </summary>
        public string ChemFormulaDataJson { get; set; }

        /// <summary>
        /// Список фоновых изображений, привязанных к текстовой аннотации
        /// </summary>
        public List<string> BackgroundImageIds { get; set; } = new List<string>();

        /// <summary>
        /// Точки карандашного штриха
        /// </summary>
        public List<PointF> PenPoints { get; set; }

        /// <summary>
        /// Стиль линии
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public System.Drawing.Drawing2D.DashStyle LineDashStyle { get; set; }

        /// <summary>
        /// Использовать ли рамку
        /// </summary>
        public bool UseBorder { get; set; }

        /// <summary>
        /// Стиль границы
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public System.Drawing.Drawing2D.DashStyle BorderDashStyle { get; set; }

        /// <summary>
        /// Цвет границы
        /// </summary>
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color BorderColor { get; set; }
        public bool BorderLeft { get; set; }
        public bool BorderRight { get; set; }
        public bool BorderTop { get; set; }
        public bool BorderBottom { get; set; }

        /// <summary>
        /// Является ли фоном для текста
        /// </summary>
        public bool IsBackground { get; set; }

        /// <summary>
        /// Данные изображения
        /// </summary>
        public byte[] ImageData { get; set; }
        /// <summary>
        /// Стиль линии границы для PDF отчета
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public XDashStyle PdfBorderDashStyle { get; set; }

        /// <summary>
        /// Ссылка для перехода
        /// </summary>
        public string LinkDestination { get; set; }
        /// <summary>
        /// This flag is separate from BackgroundColor, which defaults to Transparent.
        /// </summary>
        public bool UseBackground { get; set; }
        /// <summary>
        /// Признак импортированной аннотации из PDF
        /// </summary>
        public bool IsImportedFromPdf { get; set; }
        public bool ExportAsGraphics { get; set; }
        /// <summary>
        /// Temporary annotations are skipped by SaveAnnotationsToJson and exist only in memory.
        /// </summary>
        public bool IsTemporary { get; set; } = false; // Временные аннотации для предпросмотра
        /// <summary>
        /// Защита аннотации от редактирования и перемещения
        /// </summary>
        public bool IsProtectedFromEditing { get; set; }
    }
}
