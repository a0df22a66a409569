namespace PelsaTor.Models
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Text.Json;
    using PelsaTor.Helpers;

    /// <summary>
    /// Модель данных PDF документа
    /// </summary>
    public class PdfDocumentModel
    {
        /// <summary>
        /// Путь к PDF файлу
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Количество страниц в документе
        /// </summary>
        public int TotalPages { get; set; }

        /// <summary>
        /// Список аннотаций на страницах
        /// </summary>
        public List<Annotation> Annotations { get; set; }

        /// <summary>
        /// Список правил замены текста
        /// </summary>
        public List<TextReplacement> Replacements { get; set; }

        /// <summary>
        /// Stays null until LoadMetadata runs with a non-empty FilePath.
        /// </summary>
        private FormulaStorage _formulaStorage;

        /// <summary>
        /// Хранилище формул документа.
        /// Доступно только после LoadMetadata().
        /// </summary>
        public FormulaStorage FormulaStorage => _formulaStorage;

        /// <summary>
        /// Метаданные документа
        /// </summary>
        public DocumentMetadata Metadata { get; set; }

        /// <summary>
        /// Кэш отрендеренных страниц
        /// </summary>
        public Dictionary<int, Bitmap> RenderedPages { get; set; }
        /// <summary>
        /// Создает новый экземпляр модели документа
        /// </summary>
        public PdfDocumentModel()
        {
            Annotations = new List<Annotation>();
            Replacements = new List<TextReplacement>();
            RenderedPages = new Dictionary<int, Bitmap>();
        }

        /// <summary>
        /// Загружает метаданные документа
        /// </summary>
        public void LoadMetadata()
        {
            // With an empty FilePath nothing is loaded, and Metadata and the formula storage keep
            // their previous values.
            if (!string.IsNullOrEmpty(FilePath))
            {
                Metadata = DocumentMetadata.Load(FilePath);
                // This must run after Metadata is assigned, because it reads Metadata.ActivePages.
                LoadAnnotationsFromJson();

                // Initialize formula storage for this document
                _formulaStorage = new FormulaStorage(FilePath);
            }
        }

        /// <summary>
        /// Загружает аннотации из JSON-файлов всех активных страниц
        /// </summary>
        public void LoadAnnotationsFromJson()
        {
            // The list is cleared first so that a reload replaces annotations instead of
            // duplicating them.
            Annotations.Clear();
            // Only active pages are read. Files of deleted pages stay on disk, and RestorePage
            // adds their annotations back.
            foreach (var pageIndex in Metadata.ActivePages)
            {
                string annotationsPath = DocumentMetadata.GetPageAnnotationsPath(FilePath, pageIndex);
                if (File.Exists(annotationsPath))
                {
                    var json = File.ReadAllText(annotationsPath);
                    // These options carry the Color and PointF converters and must match the ones
                    // used when saving.
                    var annotations = JsonSerializer.Deserialize<List<Annotation>>(json, GetAnnotationJsonOptions());
                    Annotations.AddRange(annotations);
                }
            }
        }

        /// <summary>
        /// Сохраняет аннотации в JSON файлы для каждой страницы
        /// </summary>
        public void SaveAnnotationsToJson()
        {
            try
            {
                if (Annotations == null)
                {
                    Annotations = new List<Annotation>();
                }

                var pageAnnotations = new Dictionary<int, List<Annotation>>();

                // Раскладываем аннотации по страницам, исключая временные
                foreach (var annotation in Annotations)
                {
                    // Temporary preview annotations and null entries are never written.
                    if (annotation != null && !annotation.IsTemporary)
                    {
                        if (!pageAnnotations.ContainsKey(annotation.PageNumber))
                        {
                            pageAnnotations[annotation.PageNumber] = new List<Annotation>();
                        }
                        pageAnnotations[annotation.PageNumber].Add(annotation);
                    }
                }

                // Сохраняем для каждой страницы отдельный файл
                for (int i = 0; i < TotalPages; i++)
                {
                    // A file is written for every index from 0 to TotalPages-1, even when it holds
                    // an empty list. A page whose annotations were all removed is therefore
                    // overwritten. Annotations whose PageNumber lies outside that range are not
                    // written.
                    string fileName = DocumentMetadata.GetPageAnnotationsPath(FilePath, i);
                    string json = JsonSerializer.Serialize(
                        pageAnnotations.ContainsKey(i) ? pageAnnotations[i] : new List<Annotation>(),
                        GetAnnotationJsonOptions());
                    File.WriteAllText(fileName, json);
                }

                // Обновляем метаданные
                Metadata.TotalPages = TotalPages;
                // Metadata is written after the page files, with TotalPages copied over first.
                Metadata.Save(FilePath);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Проверяет, активна ли страница
        /// </summary>
        /// <param name="pageIndex">Индекс страницы</param>
        /// <returns>True, если страница активна</returns>
        public bool IsPageActive(int pageIndex)
        {
            return Metadata.ActivePages.Contains(pageIndex);
        }

        /// <summary>
        /// Проверяет, удалена ли страница
        /// </summary>
        /// <param name="pageIndex">Индекс страницы</param>
        /// <returns>True, если страница удалена</returns>
        public bool IsPageDeleted(int pageIndex)
        {
            return Metadata.DeletedPages.Contains(pageIndex);
        }

        /// <summary>
        /// Количество видимых страниц
        /// </summary>
        public int VisiblePagesCount => Metadata.ActivePages.Count;

        /// <summary>
        /// Помечает страницу как удаленную
        /// </summary>
        /// <param name="pageIndex">Индекс страницы</param>
        public void MarkPageAsDeleted(int pageIndex)
        {
            // Only an active page moves to the deleted set, so a second call for the same page
            // does nothing.
            if (Metadata.ActivePages.Contains(pageIndex))
            {
                Metadata.ActivePages.Remove(pageIndex);
                Metadata.DeletedPages.Add(pageIndex);
            }
        }

        /// <summary>
        /// Восстанавливает удаленную страницу
        /// </summary>
        /// <param name="pageIndex">Индекс страницы</param>
        public void RestorePage(int pageIndex)
        {
            if (Metadata.DeletedPages.Contains(pageIndex))
            {
                Metadata.DeletedPages.Remove(pageIndex);
                Metadata.ActivePages.Add(pageIndex);

                // Добавляем аннотации страницы из файла обратно
                string annotationsPath = DocumentMetadata.GetPageAnnotationsPath(FilePath, pageIndex);
                if (File.Exists(annotationsPath))
                {
                    var json = File.ReadAllText(annotationsPath);
                    var annotations = JsonSerializer.Deserialize<List<Annotation>>(json, GetAnnotationJsonOptions());
                    Annotations.AddRange(annotations);
                }
            }
        }

        /// <summary>
        /// Добавляет новую страницу
        /// </summary>
        /// <param name="pageIndex">Индекс страницы</param>
        public void AddNewPage(int pageIndex)
        {
            // Any existing annotation file for this index is overwritten with an empty array.
            Metadata.ActivePages.Add(pageIndex);
            
            // Создаем пустой файл аннотаций для новой страницы
            string annotationsPath = DocumentMetadata.GetPageAnnotationsPath(FilePath, pageIndex);
            File.WriteAllText(annotationsPath, "[]");
        }
        public void ClearCache()
        {
            // Bitmaps are disposed before the entries are dropped. Null entries are skipped.
            foreach (var bitmap in RenderedPages.Values)
            {
                bitmap?.Dispose();
            }
            RenderedPages.Clear();
        }

        /// <summary>
        /// Получает видимый индекс страницы (без учета удаленных)
        /// </summary>
        /// <param name="realPageIndex">Реальный индекс страницы</param>
        /// <returns>Видимый индекс страницы</returns>
        public int GetVisiblePageIndex(int realPageIndex)
        {
            int visibleIndex = 0;
            // Counts the pages below the given index that are not deleted. With page 1 deleted,
            // real index 3 maps to visible index 2.
            for (int i = 0; i < realPageIndex; i++)
            {
                if (!IsPageDeleted(i))
                {
                    visibleIndex++;
                }
            }
            return visibleIndex;
        }

        /// <summary>
        /// Получает реальный индекс страницы по видимому
        /// </summary>
        /// <param name="visiblePageIndex">Видимый индекс страницы</param>
        /// <returns>Реальный индекс страницы</returns>
        public int GetRealPageIndex(int visiblePageIndex)
        {
            int realIndex = 0;
            int visibleIndex = -1;

            // With page 1 deleted, visible index 1 maps to real index 2. A visible index past the
            // last page returns 0.
            for (int i = 0; i < TotalPages; i++)
            {
                if (!IsPageDeleted(i))
                {
                    visibleIndex++;
                    if (visibleIndex == visiblePageIndex)
                    {
                        realIndex = i;
                        break;
                    }
                }
            }

            return realIndex;
        }
        private static JsonSerializerOptions GetAnnotationJsonOptions()
        {
            // Fresh options are built on every call, so changing them here affects both saving and
            // loading.
            return new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters =
                {
                    new Helpers.ColorJsonConverter(),    // Для Color
                    new Helpers.PointFJsonConverter()    // Для PointF
                }
            };
        }
    }
}
