namespace PelsaTor.Models
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using PelsaTor.Helpers;

    /// <summary>
    /// Метаданные документа
    /// </summary>
    public class DocumentMetadata
    {
        /// <summary>
        /// Путь к PDF файлу
        /// </summary>
        public string DocumentPath { get; set; }
        public bool IsImageDerived { get; set; }
        public string SourceImagePath { get; set; }

        /// <summary>
        /// Общее количество страниц
        /// </summary>
        public int TotalPages { get; set; }

        /// <summary>
        /// Видимость водяного знака
        /// </summary>
        public bool IsWatermarkVisible { get; set; }

        /// <summary>
        /// Набор активных страниц
        /// </summary>
        public HashSet<int> ActivePages { get; set; } = new HashSet<int>();

        /// <summary>
        /// Набор удаленных страниц
        /// </summary>
        public HashSet<int> DeletedPages { get; set; } = new HashSet<int>();

        /// <summary>
        /// Порядок страниц
        /// </summary>
        public List<int> PageOrder { get; set; } = new List<int>();

        /// <summary>
        /// Словарь файлов аннотаций для каждой страницы
        /// </summary>
        public Dictionary<int, string> PageAnnotationFiles { get; set; } = new Dictionary<int, string>();

        /// <summary>
        /// Текст водяного знака
        /// </summary>
        public string WatermarkText { get; set; } = "Водяной знак";

        /// <summary>
        /// Цвет водяного знака
        /// </summary>
        [JsonConverter(typeof(ColorJsonConverter))]
        public System.Drawing.Color WatermarkColor { get; set; } = System.Drawing.Color.FromArgb(128, 128, 128);

        /// <summary>
        /// Размер шрифта водяного знака
        /// </summary>
        public float WatermarkFontSize { get; set; } = 48;

        /// <summary>
        /// Прозрачность водяного знака
        /// </summary>
        public int WatermarkOpacity { get; set; } = 30;

        /// <summary>
        /// Угол поворота водяного знака
        /// </summary>
        public float WatermarkRotation { get; set; } = 5;

        /// <summary>
        /// Режим мозаики водяного знака
        /// </summary>
        public bool WatermarkTileMode { get; set; } = true;

        /// <summary>
        /// Размеры страниц
        /// </summary>
        public List<PageSizeInfo> PageSizes { get; set; } = new List<PageSizeInfo>();

        /// <summary>
        /// Набор постоянно удаленных страниц
        /// </summary>
        public HashSet<int> PermanentlyDeletedPages { get; set; } = new HashSet<int> { };

        /// <summary>
        /// Набор удаленных аннотаций из импортированного PDF
        /// </summary>
        public HashSet<string> DeletedImportedAnnotations { get; set; } = new HashSet<string>();

        /// <summary>
        /// Настройки нумерации страниц
        /// </summary>
        public PageNumberingSettings PageNumbering { get; set; } = new PageNumberingSettings();

        /// <summary>
        /// Настройки компоновки страниц (отступы, сетка) - ключ: номер страницы.
        /// </summary>
        public Dictionary<int, PageLayoutSettings> PageLayoutSettings { get; set; } = new Dictionary<int, PageLayoutSettings>();

        /// <summary>
        /// Получает путь к метафайлу
        /// </summary>
        /// <param name="pdfPath">Путь к PDF файлу</param>
        /// <returns>Путь к метафайлу</returns>
        public static string GetMetadataPath(string pdfPath)
        {
            // ChangeExtension replaces only the last extension, so report.pdf gets
            // report.meta.json in the same folder.
            return Path.ChangeExtension(pdfPath, ".meta.json");
        }

        /// <summary>
        /// Получает путь к файлу аннотаций страницы
        /// </summary>
        /// <param name="pdfPath">Путь к PDF файлу</param>
        /// <param name="pageIndex">Индекс страницы</param>
        /// <returns>Путь к файлу аннотаций страницы</returns>
        public static string GetPageAnnotationsPath(string pdfPath, int pageIndex)
        {
            // For docs\report.pdf and page 2 this gives docs\report_page_2.json.
            string folder = Path.GetDirectoryName(pdfPath);
            string baseName = Path.GetFileNameWithoutExtension(pdfPath);
            string fileName = $"{baseName}_page_{pageIndex}.json";
            return Path.Combine(folder, fileName);
        }

        /// <summary>
        /// Сохраняет метаданные
        /// </summary>
        /// <param name="pdfPath">Путь к PDF файлу</param>
        public void Save(string pdfPath)
        {
            // DocumentPath is set here, and LoadPageLayout and SavePageLayout build their paths
            // from it.
            DocumentPath = pdfPath;
            var options = new JsonSerializerOptions { WriteIndented = true };
            // Only the Color converter is registered, which is enough because this type holds no
            // PointF values.
            options.Converters.Add(new Helpers.ColorJsonConverter());
            string json = JsonSerializer.Serialize(this, options);
            File.WriteAllText(GetMetadataPath(pdfPath), json);
        }

        /// <summary>
        /// Загружает метаданные
        /// </summary>
        /// <param name="pdfPath">Путь к PDF файлу</param>
        /// <returns>Загруженные метаданные</returns>
        public static DocumentMetadata Load(string pdfPath)
        {
            string metadataPath = GetMetadataPath(pdfPath);

            if (File.Exists(metadataPath))
            {
                string json = File.ReadAllText(metadataPath);
                var options = new JsonSerializerOptions();
                options.Converters.Add(new Helpers.ColorJsonConverter());
                // Collections missing from the file keep their initializers. A file containing
                // just null makes this return null. The stored DocumentPath names the folder the
                // file was saved from, so it is pointed at this one, as Save does.
                var metadata = JsonSerializer.Deserialize<DocumentMetadata>(json, options);
                if (metadata != null)
                    metadata.DocumentPath = pdfPath;
                return metadata;
            }
            else
            {
                // Создаем новые метаданные
                return new DocumentMetadata
                {
                    DocumentPath = pdfPath,
                    TotalPages = 0,
                    ActivePages = new HashSet<int>(),
                    DeletedPages = new HashSet<int>(),
                    PageOrder = new List<int>(),
                    PageSizes = new List<PageSizeInfo>()
                };
            }
        }

        /// <summary>
        /// Инициализирует порядок страниц
        /// </summary>
        public void InitializePageOrder()
        {
            if (PageOrder == null)
                PageOrder = new List<int>();

            // The order is built only when it is empty. It takes the active pages in ascending
            // order, so deleted pages are left out.
            if (PageOrder.Count == 0 && ActivePages.Count > 0)
            {
                PageOrder = ActivePages.OrderBy(p => p).ToList();
            }
        }

        /// <summary>
        /// Получает информацию о размере страницы
        /// </summary>
        /// <param name="pageNumber">Номер страницы</param>
        /// <returns>Информация о размере страницы</returns>
        public PageSizeInfo GetPageSize(int pageNumber)
        {
            // Returns null when no entry exists for the page or the list itself is null.
            return PageSizes?.FirstOrDefault(ps => ps.PageNumber == pageNumber);
        }

        /// <summary>
        /// Устанавливает размер страницы
        /// </summary>
        /// <param name="pageNumber">Номер страницы</param>
        /// <param name="width">Ширина страницы</param>
        /// <param name="height">Высота страницы</param>
        public void SetPageSize(int pageNumber, float width, float height)
        {
            if (PageSizes == null)
                PageSizes = new List<PageSizeInfo>();

            // Keeps one entry per page number by updating an existing entry in place.
            var existing = PageSizes.FirstOrDefault(ps => ps.PageNumber == pageNumber);
            if (existing != null)
            {
                existing.Width = width;
                existing.Height = height;
            }
            else
            {
                PageSizes.Add(new PageSizeInfo
                {
                    PageNumber = pageNumber,
                    Width = width,
                    Height = height
                });
            }
        }
        /// <summary>
        /// Получает путь к JSON-файлу настроек компоновки страницы.
        /// </summary>
        public static string GetPageLayoutPath(string pdfPath, int pageIndex)
        {
            string folder = Path.GetDirectoryName(pdfPath);
            string baseName = Path.GetFileNameWithoutExtension(pdfPath);
            string fileName = $"{baseName}_page_{pageIndex}_layout.json";
            return Path.Combine(folder, fileName);
        }

        /// <summary>
        /// Загружает настройки компоновки страницы.
        /// </summary>
        public PageLayoutSettings LoadPageLayout(int pageNumber)
        {
            // The path comes from DocumentPath, so it must be set by Save, Load or creation before
            // this runs.
            string layoutPath = GetPageLayoutPath(DocumentPath, pageNumber);
            if (File.Exists(layoutPath))
            {
                try
                {
                    var json = File.ReadAllText(layoutPath);
                    // No Color converter is needed, since PageLayoutSettings stores its colors as
                    // strings.
                    var settings = JsonSerializer.Deserialize<PageLayoutSettings>(json);
                    if (settings != null)
                    {
                        // The loaded settings are cached, so later GetPageLayout calls do not read
                        // the file again.
                        PageLayoutSettings[pageNumber] = settings;
                        return settings;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Возвращаем настройки по умолчанию
            var defaultSettings = new PageLayoutSettings { PageNumber = pageNumber };
            // Defaults are cached too, so a missing or unreadable file is not retried on later
            // calls.
            PageLayoutSettings[pageNumber] = defaultSettings;
            return defaultSettings;
        }

        /// <summary>
        /// Сохраняет настройки компоновки страницы.
        /// </summary>
        public void SavePageLayout(int pageNumber)
        {
            // Only pages already present in the cache are written.
            if (!PageLayoutSettings.ContainsKey(pageNumber))
                return;

            string layoutPath = GetPageLayoutPath(DocumentPath, pageNumber);
            var settings = PageLayoutSettings[pageNumber];

            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(settings, options);
                File.WriteAllText(layoutPath, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Сохраняет все настройки компоновки страниц.
        /// </summary>
        public void SaveAllPageLayouts()
        {
            // The keys are copied first so the loop does not iterate the dictionary directly.
            foreach (var pageNumber in PageLayoutSettings.Keys.ToList())
            {
                SavePageLayout(pageNumber);
            }
        }

        /// <summary>
        /// Возвращает настройки компоновки для страницы (или создает default).
        /// </summary>
        public PageLayoutSettings GetPageLayout(int pageNumber)
        {
            if (PageLayoutSettings == null)
                PageLayoutSettings = new Dictionary<int, PageLayoutSettings>();

            if (!PageLayoutSettings.ContainsKey(pageNumber))
            {
                return LoadPageLayout(pageNumber);
            }
            return PageLayoutSettings[pageNumber];
        }

        /// <summary>
        /// Устанавливает и сохраняет настройки компоновки страницы.
        /// </summary>
        public void SetPageLayout(int pageNumber, PageLayoutSettings settings)
        {
            if (PageLayoutSettings == null)
                PageLayoutSettings = new Dictionary<int, PageLayoutSettings>();

            // PageNumber is overwritten to match the key, whatever value the caller set.
            settings.PageNumber = pageNumber;
            PageLayoutSettings[pageNumber] = settings;
            SavePageLayout(pageNumber);
        }
        /// <summary>
        /// Создает метаданные для комбинированного документа
        /// </summary>
        public static DocumentMetadata CreateForMergedDocument(string outputPath, int totalPages, List<PageSizeInfo> pageSizes)
        {
            // All pages from 0 to totalPages-1 start active, in natural order, with none deleted.
            return new DocumentMetadata
            {
                DocumentPath = outputPath,
                TotalPages = totalPages,
                ActivePages = Enumerable.Range(0, totalPages).ToHashSet(),
                DeletedPages = new HashSet<int>(),
                PageOrder = Enumerable.Range(0, totalPages).ToList(),
                PageSizes = pageSizes ?? new List<PageSizeInfo>()
            };
        }
    }
}
