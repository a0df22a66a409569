/*
 * Persists the formulas placed on a PDF's pages as an indented JSON list in the PDF's folder, in a
 * file named after the PDF with the suffix ".formulas.json". The list lives in memory from
 * construction on. Each add, update, removal or clear changes it and immediately rewrites the
 * whole file via Save. Failures in Load or Save appear as a message box and are not thrown. After
 * a failed load, the first Save copies the old file to a .bak before overwriting it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
using TypeNameHandling = Newtonsoft.Json.TypeNameHandling;

namespace PelsaTor.Models
{
    public class FormulaStorage
    {
        private readonly string _filePath;
        private List<FormulaData> _formulas;
        private bool _loadFailed;
        /// <summary>
        /// Returns a shallow copy: the caller may reorder or trim the list, but the FormulaData
        /// objects are shared with the store.
        /// </summary>
        public List<FormulaData> GetAllFormulas()
        {
            return _formulas.ToList();
        }
        public FormulaStorage(string pdfPath)
        {
            string dir = Path.GetDirectoryName(pdfPath);
            string name = Path.GetFileNameWithoutExtension(pdfPath);
            _filePath = Path.Combine(dir, name + ".formulas.json");
            _formulas = new List<FormulaData>();
            // Because loading runs in the constructor, a message box can appear while the store is
            // being created.
            Load();
        }

        private void Load()
        {
            if (File.Exists(_filePath))
            {
                try
                {
                    var settings = new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.None
                    };
                    string json = File.ReadAllText(_filePath);
                    // A JSON null document yields null, which is replaced so _formulas is never
                    // null afterwards.
                    _formulas = Newtonsoft.Json.JsonConvert.DeserializeObject<List<FormulaData>>(json, settings)
                                ?? new List<FormulaData>();
                }
                catch (Exception ex)
                {
                    // After a failed load the list is empty, and the next Save first keeps a copy
                    // of the unreadable file.
                    _loadFailed = true;
                    PelsaTor.Forms.CustomMessageBox.Show($"Ошибка загрузки формул: {ex.Message}", "Информация", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
            }
        }

        public void Add(int pageNumber, string formulaJson, RectangleF bounds)
        {
            var data = new FormulaData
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
                    Formatting = Formatting.Indented,
                    TypeNameHandling = TypeNameHandling.Auto
                };
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(_formulas, settings);
                // The flag makes the unreadable original get copied only once; later saves
                // overwrite the file without a new backup.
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
                PelsaTor.Forms.CustomMessageBox.Show($"Save: ОШИБКА: {ex.Message}", "Информация", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        public List<FormulaData> GetForPage(int pageNumber)
        {
            return _formulas.Where(f => f.PageNumber == pageNumber).ToList();
        }

        public void Remove(string id)
        {
            // Removes every entry with this id, and saves even if none matched.
            _formulas.RemoveAll(f => f.Id == id);
            Save();
        }

        public void ClearPage(int pageNumber)
        {
            // Entries on other pages are untouched.
            _formulas.RemoveAll(f => f.PageNumber == pageNumber);
            Save();
        }
        public void AddWithId(string id, int pageNumber, string formulaJson, RectangleF bounds)
        {
            // Returns early on a duplicate id, without saving, so this path adds at most one entry
            // per id; Add itself uses a fresh Guid.
            if (_formulas.Any(f => f.Id == id)) return;
            _formulas.Add(new FormulaData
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
            // Unknown ids change nothing and trigger no save.
            if (existing != null)
            {
                existing.PageNumber = pageNumber;
                existing.FormulaDataJson = formulaJson;
                existing.Bounds = bounds;
                Save();
            }
        }
        public FormulaData GetFormulaById(string id)
        {
            return _formulas.FirstOrDefault(f => f.Id == id);
        }
        public void ClearAllFormulas()
        {
            _formulas.Clear();
            Save();
        }
    }
    /// <summary>
    /// One placed formula; FormulaDataJson is kept as an opaque string, so its inner format is not
    /// checked here.
    /// </summary>
    public class FormulaData
    {
        public string Id { get; set; }          // уникальный id
        public int PageNumber { get; set; }     // страница
        public string FormulaDataJson { get; set; } // JSON формулы 
        public RectangleF Bounds { get; set; }  // местоположение
        public DateTime CreatedAt { get; set; } // когда создана
    }
}
