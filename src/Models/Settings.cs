/*
 * Holds the application's user preferences and reads and writes them as indented JSON in a
 * PelsaTor folder under the roaming application data directory. When the file is missing, Load
 * returns a new instance with the property defaults. Otherwise System.Text.Json builds the
 * instance and sets only the properties present in the file, so properties missing from the file
 * keep their initializers. Save creates the folder when needed and overwrites the whole file.
 * GetScreenDPI turns the stored screen size into a pixel density.
 */
using System;
using System.Drawing;

namespace PelsaTor.Models
{
    using System;
    using System.IO;
    using System.Text.Json;
    public class Settings
    {
        public bool ShowGrid { get; set; }
        public bool GridSpacingIsCm { get; set; }
        public bool GridVisible { get; set; }
        public bool RulersVisible { get; set; }
        public void Save()
        {
            // Save and Load build the same path; changing one without the other makes saved
            // settings unreachable on the next start.
            string path = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PelsaTor",
                "settings.json");

            string dir = System.IO.Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }

        public static Settings Load()
        {
            string path = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PelsaTor",
                "settings.json");

            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                // No options are passed, so property names must match exactly; the default
                // deserializer is case-sensitive.
                return JsonSerializer.Deserialize<Settings>(json);
            }
            return new Settings();
        }
        /// <summary>
        /// Evaluated each time a Settings object is created, so it is the current OS user name
        /// unless the file stores another.
        /// </summary>
        public string DefaultAuthor { get; set; } = Environment.UserName;
        public bool AlwaysUseDefaultAuthor { get; set; } = true;

        public bool ShowAuthorInTooltip { get; set; } = true;
        public bool ShowRichTextEditor { get; set; } = true;
        public bool ShowPenButton { get; set; } = true;
        public bool ShowGridButton { get; set; } = true;
        public float GridSpacing { get; set; } = 10.0f;
        /// <summary>
        /// Stored as an ARGB int, which serializes as a plain number; Color.FromArgb turns it back
        /// into a Color.
        /// </summary>
        public int GridColorArgb { get; set; } = Color.Gray.ToArgb();
        public bool ShowThumbnailsButton { get; set; } = true;
        public bool ShowShapeButton { get; set; } = true;
        public float ScreenDiagonal { get; set; } = 24f;          // дюймы
        public int ScreenWidthPx { get; set; } = 1920;            // пиксели по горизонтали
        public int ScreenHeightPx { get; set; } = 1080; 
        public bool ShowPageLayoutButton { get; set; } = true;
        public bool SnapToGridEnabled { get; set; } = true;
        public bool ShowLineButton { get; set; } = true;
        public bool ShowHighlightButton { get; set; } = true;
        public bool ShowImageButton { get; set; } = true;
        public bool RulerShowCentimeters { get; set; } = true;
        /// <summary>
        /// No initializer, so it is 0 unless set or loaded.
        /// </summary>
        public float A4FrameScale { get; set; }
        public bool ShowHistoryButton { get; set; } = true;
        public bool ShowCommentsButton { get; set; } = true;
        public bool ShowOcrButton { get; set; } = true;
        public bool ShowWatermarkButton { get; set; } = true;
        public bool ShowFullPageOcrButton { get; set; } = true;
        public bool ShowEditorButton { get; set; } = true;
        public bool ShowViewButton { get; set; } = true;
        public bool ShowOcrZoneButton { get; set; } = true;
        public bool ShowMergeButton { get; set; } = true;
        public bool ShowSplitButton { get; set; } = true;
        public bool ShowFormulaButton { get; set; } = true;
        public bool ShowChemFormulaButton { get; set; } = true;
        public bool ShowTableButton { get; set; } = true;

        public bool ShowChatAIButton { get; set; } = true;
        /// <summary>
        /// Example with the defaults: the aspect is 1920/1080 ≈ 1.778, and 24 / √(1 + 3.160) ≈
        /// 11.77 in is the height. Multiplying by 1.778 gives ≈ 20.92 in of width, and 1920 / 20.92
        /// ≈ 91.8 dpi. Any non-positive input returns 96 instead.
        /// </summary>
        public float GetScreenDPI()
        {
            // Защита от деления на ноль или недостоверных данных
            if (ScreenDiagonal <= 0 || ScreenWidthPx <= 0 || ScreenHeightPx <= 0)
                return 96f; // возвращаем стандартное значение

            // Вычисляем соотношение сторон
            double aspectRatio = (double)ScreenWidthPx / ScreenHeightPx;

            // Вычисляем ширину экрана в дюймах по классической формуле:
            // Ширина = Диагональ / sqrt(1 + (ширина/высота)^2) * aspectRatio
            double screenWidthInches = (ScreenDiagonal / Math.Sqrt(1 + aspectRatio * aspectRatio)) * aspectRatio;

            // DPI = ширина в пикселях / ширина в дюймах
            return (float)(ScreenWidthPx / screenWidthInches);
        }
        /// <summary>
        /// DateTime.MinValue lies before any real check time.
        /// </summary>
        public System.DateTime LastUpdateCheck { get; set; } = System.DateTime.MinValue;
        public string SkippedUpdateVersion { get; set; } = "";
    }
}
