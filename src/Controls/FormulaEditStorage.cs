/*
 * Stores one document's ordinary formulas in a JSON file beside it. It follows the same cycle as
 * the chemical formula store (load, edit in memory, rewrite the whole file) but works with
 * SerializableFormulaElement trees. Loading is silent: a failed read only sets _loadFailed. The
 * first later save then copies the unreadable file to a millisecond-stamped backup before
 * overwriting it. Save errors appear as message boxes and are not thrown, and DataChanged fires
 * only after a successful write.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using PelsaTor.Forms;

namespace PelsaTor.Controls
{
    public class FormulaEditStorage
    {
        private readonly string _storageFilePath;
        private FormulaEditData _currentData;
        /// <summary>
        /// True from a failed load until a backup succeeds, so the unreadable file is not
        /// overwritten without a copy.
        /// </summary>
        private bool _loadFailed;

        public event EventHandler<FormulaEditData> DataChanged;

        /// <summary>
        /// Throws for a null or empty path. For example, "report.pdf" maps to
        /// "report.formula_edit.json" in the same folder.
        /// </summary>
        public FormulaEditStorage(string documentPath)
        {
            if (string.IsNullOrEmpty(documentPath))
                throw new ArgumentNullException(nameof(documentPath));

            string directory = Path.GetDirectoryName(documentPath);
            string filename = Path.GetFileNameWithoutExtension(documentPath);
            // Один файл формул на документ, поэтому имя может быть фиксированным
            _storageFilePath = Path.Combine(directory, filename + ".formula_edit.json");

            Load();
        }

        private void Load()
        {
            if (File.Exists(_storageFilePath))
            {
                try
                {
                    string json = File.ReadAllText(_storageFilePath);
                    var settings = new JsonSerializerSettings
                    {
                        Formatting = Formatting.Indented,
                        TypeNameHandling = TypeNameHandling.None
                    };
                    // Empty or "null" JSON yields null here without an exception, so it gets fresh
                    // data but no backup, since _loadFailed stays false.
                    _currentData = JsonConvert.DeserializeObject<FormulaEditData>(json, settings);
                }
                catch (Exception)
                {
                    // Any read or parse failure silently starts with empty data, and the next save
                    // first keeps a copy of the unreadable file.
                    _currentData = null;
                    _loadFailed = true;
                }
            }

            if (_currentData == null)
            {
                _currentData = new FormulaEditData { DocumentPath = _storageFilePath };
            }
        }

        /// <summary>
        /// If the backup copy throws, for example because that name already exists, the catch below
        /// shows the error and the write is skipped. _loadFailed stays set, so the next save tries
        /// again.
        /// </summary>
        private void SaveToFile()
        {
            try
            {
                _currentData.LastUpdated = DateTime.Now;
                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    TypeNameHandling = TypeNameHandling.None
                };
                string json = JsonConvert.SerializeObject(_currentData, settings);
                if (_loadFailed && File.Exists(_storageFilePath))
                {
                    File.Copy(_storageFilePath,
                        _storageFilePath + "." + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".bak");
                    _loadFailed = false;
                }
                System.IO.File.WriteAllText(_storageFilePath, json);
                DataChanged?.Invoke(this, _currentData);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка сохранения формулы: {ex.Message}", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns null for a null or empty list, otherwise the new id, even if the save then
        /// failed. Lines whose panel has no root element are skipped.
        /// </summary>
        public string AddFormula(List<MainFormulaPanel> formulaLines, string name = null, int pageNumber = -1)
        {
            if (formulaLines == null || formulaLines.Count == 0)
                return null;

            var record = new FormulaRecord
            {
                Id = Guid.NewGuid().ToString(),
                CreatedAt = DateTime.Now,
                LastEditedAt = DateTime.Now,
                PageNumber = pageNumber,
                Name = name ?? $"Формула от {DateTime.Now:yyyy-MM-dd HH:mm:ss}"
            };

            // Собираем данные из всех строк формулы
            foreach (var line in formulaLines)
            {
                IFormulaElement rootElement = line.GetRootElement();
                if (rootElement != null)
                {
                    var serializableEl = SerializableFormulaElement.FromIFormulaElement(rootElement);
                    if (serializableEl != null)
                    {
                        record.FormulaLines.Add(serializableEl);
                    }
                }
            }

            // Генерируем превью из всех строк
            if (record.FormulaLines.Count > 0)
            {
                var previewParts = new List<string>();
                foreach (var element in record.FormulaLines)
                {
                    string preview = element.ToPreviewText();
                    if (!string.IsNullOrEmpty(preview))
                        previewParts.Add(preview);
                }
                record.PreviewText = string.Join(" | ", previewParts);
                // Preview cap: a 150-character join becomes its first 97 characters plus "...",
                // 100 characters in all.
                if (record.PreviewText.Length > 100)
                    record.PreviewText = record.PreviewText.Substring(0, 97) + "...";
            }

            _currentData.Formulas.Add(record);
            SaveToFile();
            return record.Id;
        }

        /// <summary>
        /// Returns false for an unknown id; formulaLines must not be null. The page is always
        /// overwritten, and a null or empty name keeps the old one. When no line is usable, the old
        /// preview stays.
        /// </summary>
        public bool UpdateFormula(string formulaId, List<MainFormulaPanel> formulaLines, string name = null, int pageNumber = -1)
        {
            var record = _currentData.Formulas.FirstOrDefault(f => f.Id == formulaId);
            if (record == null)
                return false;

            record.LastEditedAt = DateTime.Now;
            record.PageNumber = pageNumber;
            if (!string.IsNullOrEmpty(name))
                record.Name = name;

            // Очищаем старые строки и заполняем новыми
            record.FormulaLines.Clear();

            foreach (var line in formulaLines)
            {
                IFormulaElement rootElement = line.GetRootElement();
                if (rootElement != null)
                {
                    var serializableEl = SerializableFormulaElement.FromIFormulaElement(rootElement);
                    if (serializableEl != null)
                    {
                        record.FormulaLines.Add(serializableEl);
                    }
                }
            }

            // Обновляем превью текст из всех строк
            if (record.FormulaLines.Count > 0)
            {
                var previewParts = new List<string>();
                foreach (var element in record.FormulaLines)
                {
                    string preview = element.ToPreviewText();
                    if (!string.IsNullOrEmpty(preview))
                        previewParts.Add(preview);
                }
                record.PreviewText = string.Join(" | ", previewParts);
                if (record.PreviewText.Length > 100)
                    record.PreviewText = record.PreviewText.Substring(0, 97) + "...";
            }

            SaveToFile();
            return true;
        }

        public FormulaRecord GetFormula(string formulaId)
        {
            return _currentData.Formulas.FirstOrDefault(f => f.Id == formulaId);
        }

        /// <summary>
        /// Returns a new list of the same record objects, so edits to a returned record reach disk
        /// on the next save.
        /// </summary>
        public List<FormulaRecord> GetAllFormulas()
        {
            return _currentData.Formulas.ToList();
        }

        /// <summary>
        /// Records saved without a page carry -1 and are returned by a query for -1.
        /// </summary>
        public List<FormulaRecord> GetFormulasByPage(int pageNumber)
        {
            return _currentData.Formulas.Where(f => f.PageNumber == pageNumber).ToList();
        }

        public bool DeleteFormula(string formulaId)
        {
            var record = _currentData.Formulas.FirstOrDefault(f => f.Id == formulaId);
            if (record == null)
                return false;

            _currentData.Formulas.Remove(record);
            SaveToFile();
            return true;
        }

        /// <summary>
        /// Returns null for a null record or one with no lines. Elements whose conversion gives
        /// null are dropped, so the result can be shorter than the record.
        /// </summary>
        public List<IFormulaElement> RestoreFormulaLines(FormulaRecord record)
        {
            if (record == null || record.FormulaLines == null || record.FormulaLines.Count == 0)
                return null;

            var result = new List<IFormulaElement>();
            foreach (var serializableEl in record.FormulaLines)
            {
                IFormulaElement element = serializableEl.ToIFormulaElement();
                if (element != null)
                    result.Add(element);
            }
            return result;
        }

        /// <summary>
        /// Returns false when Formulas is null, which a file can cause by storing null for it.
        /// </summary>
        public bool HasFormulas()
        {
            return _currentData.Formulas != null && _currentData.Formulas.Count > 0;
        }

        public void ClearAllFormulas()
        {
            _currentData.Formulas.Clear();
            SaveToFile();
        }

        /// <summary>
        /// Deletion errors are ignored. Memory is reset to empty data without a save or
        /// DataChanged, and _loadFailed is left as it was.
        /// </summary>
        public void DeleteStorageFile()
        {
            if (File.Exists(_storageFilePath))
            {
                try
                {
                    File.Delete(_storageFilePath);
                }
                catch (Exception) { }
            }
            _currentData = new FormulaEditData();
        }
    }
}
