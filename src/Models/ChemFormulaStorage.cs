/*
 * Keeps the chemical formulas placed on a PDF's pages in a JSON file beside that PDF, and holds
 * the whole list in memory. The constructor derives the file path and loads the file at once.
 * After that, every method that changes the list writes the full list back through Save before
 * returning. Load and Save report errors in a message box instead of throwing, and a failed load
 * arms a one-time backup of the unreadable file on the next write. ChemFormulaData is the record
 * kept for each formula.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PelsaTor.Models
{
    public class ChemFormulaStorage
    {
        private readonly string _filePath;
        private List<ChemFormulaData> _formulas;
        private bool _loadFailed;

        public ChemFormulaStorage(string pdfPath)
        {
            string dir = Path.GetDirectoryName(pdfPath);
            string name = Path.GetFileNameWithoutExtension(pdfPath);
            // For "docs\report.pdf" the store is "docs\report.chem_formulas.json".
            _filePath = Path.Combine(dir, name + ".chem_formulas.json");
            _formulas = new List<ChemFormulaData>();
            Load();
        }

        private void Load()
        {
            if (File.Exists(_filePath))
            {
                try
                {
                    var settings = new Newtonsoft.Json.JsonSerializerSettings
                    {
                        TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None
                    };
                    string json = File.ReadAllText(_filePath);
                    // A file holding JSON null gives a null result, which is replaced by an empty
                    // list so later calls never see null.
                    _formulas = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ChemFormulaData>>(json, settings)
                                ?? new List<ChemFormulaData>();
                }
                catch (Exception ex)
                {
                    // On a read or parse error the list stays empty, and the next Save first keeps
                    // a copy of the unreadable file.
                    _loadFailed = true;
                    PelsaTor.Forms.CustomMessageBox.Show($"Ошибка загрузки химических формул: {ex.Message}", "Информация", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
            }
        }

        public void Add(int pageNumber, string formulaJson, RectangleF bounds)
        {
            var data = new ChemFormulaData
            {
                Id = Guid.NewGuid().ToString(),
                PageNumber = pageNumber,
                FormulaDataJson = formulaJson,
                Bounds = bounds,
                CreatedAt = DateTime.Now
            };
            _formulas.Add(data);
            Save();
        }

        public void Save()
        {
            try
            {
                var settings = new Newtonsoft.Json.JsonSerializerSettings
                {
                    Formatting = Newtonsoft.Json.Formatting.Indented,
                    TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto
                };
                // Serializing happens before any file is touched, so a serialization failure
                // leaves both the data file and its backup as they were.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(_formulas, settings);
                if (_loadFailed)
                {
                    if (File.Exists(_filePath))
                        File.Copy(_filePath, _filePath + ".bak", true);
                    _loadFailed = false;
                }
                File.WriteAllText(_filePath, json);
            }
            catch (Exception ex)
            {
                // Errors are shown, not rethrown, so callers such as Add or Remove cannot tell
                // that the file was not written; the in-memory change stays.
                PelsaTor.Forms.CustomMessageBox.Show($"Save: ОШИБКА при сохранении химической формулы: {ex.Message}", "Информация", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        public List<ChemFormulaData> GetForPage(int pageNumber)
        {
            // The returned list is new, but its items are the stored objects themselves; changing
            // one alters memory without saving until some later Save.
            return _formulas.Where(f => f.PageNumber == pageNumber).ToList();
        }

        public void Remove(string id)
        {
            _formulas.RemoveAll(f => f.Id == id);
            Save();
        }

        public void ClearPage(int pageNumber)
        {
            _formulas.RemoveAll(f => f.PageNumber == pageNumber);
            Save();
        }
        public void AddWithId(string id, int pageNumber, string formulaJson, RectangleF bounds)
        {
            // A known id is ignored without saving, so repeating the same add leaves one entry.
            if (_formulas.Any(f => f.Id == id)) return;
            _formulas.Add(new ChemFormulaData
            {
                Id = id,
                PageNumber = pageNumber,
                FormulaDataJson = formulaJson,
                Bounds = bounds,
                CreatedAt = DateTime.Now
            });
            Save();
        }
        public void UpdateFormula(string id, int pageNumber, string formulaJson, RectangleF bounds)
        {
            var existing = _formulas.FirstOrDefault(f => f.Id == id);
            // An unknown id is a no-op; CreatedAt and the other fields keep their values.
            if (existing != null)
            {
                existing.PageNumber = pageNumber;
                existing.FormulaDataJson = formulaJson;
                existing.Bounds = bounds;
                Save();
            }

        }
        public ChemFormulaData GetFormulaById(string id)
        {
            return _formulas.FirstOrDefault(f => f.Id == id);
        }
        public List<ChemFormulaData> GetAllFormulas()
        {
            return _formulas.ToList();
        }
        public bool HasFormulas()
        {
            return _formulas != null && _formulas.Count > 0;
        }
        public void ClearAllFormulas()
        {
            _formulas.Clear();
            Save();
        }
        public void DeleteStorageFile()
        {
            if (File.Exists(_filePath))
            {
                // Errors from the delete are swallowed; memory is reset either way, so a later
                // Save writes an empty list to the same path.
                try { File.Delete(_filePath); }
                catch (Exception) { }
            }
            _formulas = new List<ChemFormulaData>(); // очищаем память
            _loadFailed = false;
        }
    }

    /// <summary>
    /// None of ChemFormulaStorage's methods set Name, LastEditedAt or PreviewText; they keep
    /// whatever the JSON or a caller supplies.
    /// </summary>
    public class ChemFormulaData
    {
        public string Id { get; set; }
        public int PageNumber { get; set; }
        public string FormulaDataJson { get; set; }
        public RectangleF Bounds { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Name { get; set; }            // имя формулы (можно редактировать)
        public DateTime LastEditedAt { get; set; } = DateTime.Now;
        public string PreviewText { get; set; }     // краткое текстовое описание 
    }
}
