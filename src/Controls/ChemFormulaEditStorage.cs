/*
 * Keeps the chemical formulas drawn for one document in a JSON file beside it, converting editor
 * element trees to plain serializable records and back. The constructor derives the file path and
 * loads at once. Each add, update, delete or clear then edits the in-memory list and rewrites the
 * whole file, raising DataChanged after a successful write. Read and write errors become error
 * message boxes instead of exceptions. ChemSerializableFormulaElement mirrors the element tree as
 * one recursive shape whose Type string selects which of its fields carry data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using PelsaTor.Forms;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Root object written to the JSON file. When Load has to create it, DocumentPath is filled
    /// with the storage file's own path rather than the document's.
    /// </summary>
    public class ChemFormulaEditData
    {
        public int Version { get; set; } = 1;
        public string DocumentPath { get; set; }
        public DateTime LastUpdated { get; set; }
        public List<ChemFormulaRecord> Formulas { get; set; } = new List<ChemFormulaRecord>();
    }

    /// <summary>
    /// One saved formula, made of one serialized root element per editor line. Property
    /// initializers also run when Json.NET reads a file, so a record whose JSON lacks Id gets a new
    /// GUID on each load, and one lacking PageNumber gets -1.
    /// </summary>
    public class ChemFormulaRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime LastEditedAt { get; set; } = DateTime.Now;
        public int PageNumber { get; set; } = -1;
        public List<ChemSerializableFormulaElement> FormulaLines { get; set; } = new List<ChemSerializableFormulaElement>();
        public string PreviewText { get; set; }
        public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// One recursive JSON shape for every element kind: text uses Content, superscript and
    /// subscript use Base plus Super or Sub, composite uses Children, and image uses the Image
    /// fields. Fields a kind does not use stay null, empty or zero.
    /// </summary>
    public class ChemSerializableFormulaElement
    {
        [JsonProperty("Type")]
        public string Type { get; set; }

        [JsonProperty("Content")]
        public string Content { get; set; }

        [JsonProperty("Base")]
        public ChemSerializableFormulaElement Base { get; set; }

        [JsonProperty("Super")]
        public ChemSerializableFormulaElement Super { get; set; }

        [JsonProperty("Sub")]
        public ChemSerializableFormulaElement Sub { get; set; }

        [JsonProperty("Children")]
        public List<ChemSerializableFormulaElement> Children { get; set; } = new List<ChemSerializableFormulaElement>();

        [JsonProperty("ImageBase64")]
        public string ImageBase64 { get; set; }

        [JsonProperty("ImageWidth")]
        public int ImageWidth { get; set; }

        [JsonProperty("ImageHeight")]
        public int ImageHeight { get; set; }

        [JsonProperty("ImageOffsetX")]
        public int ImageOffsetX { get; set; }

        [JsonProperty("ImageOffsetY")]
        public int ImageOffsetY { get; set; }

        [JsonProperty("ImageBaseline")]
        public int ImageBaseline { get; set; }

        /// <summary>
        /// Walks the tree depth first, copying Type and then the fields that match the element's
        /// runtime class; a class matched by no case keeps only its Type. A null element yields
        /// null, so a missing Base, Super or Sub stays null in the output.
        /// </summary>
        public static ChemSerializableFormulaElement FromIChemFormulaElement(IChemFormulaElement element)
        {
            if (element == null)
                return null;

            var serializable = new ChemSerializableFormulaElement
            {
                Type = element.Type
            };

            // Fields are chosen here by runtime class, but ToIChemFormulaElement chooses by the
            // Type string, so a round trip holds only when the two agree.
            switch (element)
            {
                case ChemTextElement textElement:
                    serializable.Content = textElement.Content;
                    break;
                case ChemSuperscriptElement superscriptElement:
                    serializable.Base = FromIChemFormulaElement(superscriptElement.Base);
                    serializable.Super = FromIChemFormulaElement(superscriptElement.Super);
                    break;
                case ChemSubscriptElement subscriptElement:
                    serializable.Base = FromIChemFormulaElement(subscriptElement.Base);
                    serializable.Sub = FromIChemFormulaElement(subscriptElement.Sub);
                    break;
                case ChemCompositeElement compositeElement:
                    foreach (var child in compositeElement.Children)
                    {
                        serializable.Children.Add(FromIChemFormulaElement(child));
                    }
                    break;
                case ChemImageElement imageElement:
                    serializable.ImageBase64 = imageElement.ImageBase64;
                    serializable.ImageWidth = imageElement.Width;
                    serializable.ImageHeight = imageElement.Height;
                    serializable.ImageOffsetX = imageElement.OffsetX;
                    serializable.ImageOffsetY = imageElement.OffsetY;
                    serializable.ImageBaseline = imageElement.Baseline;
                    break;
            }

            return serializable;
        }

        /// <summary>
        /// Rebuilds a live element from the Type string, recursing into Base, Super, Sub and
        /// Children. It never returns null: an unknown or null Type becomes an empty text element.
        /// </summary>
        public IChemFormulaElement ToIChemFormulaElement()
        {
            switch (Type)
            {
                case "text":
                    return new ChemTextElement
                    {
                        Content = Content ?? ""
                    };

                case "superscript":
                    var superscript = new ChemSuperscriptElement(false);
                    if (Base != null)
                        superscript.Base = Base.ToIChemFormulaElement();
                    if (Super != null)
                        superscript.Super = Super.ToIChemFormulaElement();

                    // Parent is set on whatever Base and Super the node holds at this point, so
                    // the rebuilt children point back at their new parent.
                    if (superscript.Base != null)
                        superscript.Base.Parent = superscript;
                    if (superscript.Super != null)
                        superscript.Super.Parent = superscript;

                    return superscript;

                case "subscript":
                    var subscript = new ChemSubscriptElement(false);
                    if (Base != null)
                        subscript.Base = Base.ToIChemFormulaElement();
                    if (Sub != null)
                        subscript.Sub = Sub.ToIChemFormulaElement();

                    if (subscript.Base != null)
                        subscript.Base.Parent = subscript;
                    if (subscript.Sub != null)
                        subscript.Sub.Parent = subscript;

                    return subscript;

                case "composite":
                    var composite = new ChemCompositeElement();
                    foreach (var child in Children)
                    {
                        var childElement = child.ToIChemFormulaElement();
                        if (childElement != null)
                        {
                            childElement.Parent = composite;
                            composite.Children.Add(childElement);
                        }
                    }
                    return composite;

                case "image":
                    return new ChemImageElement
                    {
                        ImageBase64 = this.ImageBase64,
                        Width = this.ImageWidth,
                        Height = this.ImageHeight,
                        OffsetX = this.ImageOffsetX,
                        OffsetY = this.ImageOffsetY,
                        Baseline = this.ImageBaseline
                    };

                default:
                    return new ChemTextElement { Content = "" };
            }
        }

        /// <summary>
        /// Builds a flat one-line text for the record's preview. For example, a composite holding a
        /// subscript with base "H" and sub "2", followed by text "O", gives "H_2O". A missing base
        /// shows as "?", and an empty super or sub drops its marker, so base "x" with an empty
        /// Super gives just "x".
        /// </summary>
        public string ToPreviewText()
        {
            switch (Type)
            {
                case "text":
                    return Content ?? "";
                case "superscript":
                    var baseText = Base?.ToPreviewText() ?? "?";
                    var superText = Super?.ToPreviewText() ?? "";
                    return string.IsNullOrEmpty(superText) ? baseText : $"{baseText}^{superText}";
                case "subscript":
                    var baseText2 = Base?.ToPreviewText() ?? "?";
                    var subText = Sub?.ToPreviewText() ?? "";
                    return string.IsNullOrEmpty(subText) ? baseText2 : $"{baseText2}_{subText}";
                case "composite":
                    var result = "";
                    foreach (var child in Children)
                    {
                        result += child.ToPreviewText();
                    }
                    return result;
                case "image":
                    // Images have no text, so they appear as a fixed placeholder word.
                    return "[Изображение]";
                default:
                    return "";
            }
        }
    }

    /// <summary>
    /// Holds one document's formula data in memory. _currentData is never null after the
    /// constructor, because Load and DeleteStorageFile both leave a fresh object.
    /// </summary>
    public class ChemFormulaEditStorage
    {
        private readonly string _storageFilePath;
        private ChemFormulaEditData _currentData;

        /// <summary>
        /// Raised after each successful file write with the full current data. It is not raised
        /// when a save fails or when DeleteStorageFile resets the data.
        /// </summary>
        public event EventHandler<ChemFormulaEditData> DataChanged;

        /// <summary>
        /// An empty path throws as well as null. The storage file sits in the document's folder
        /// with the extension replaced, so "report.pdf" gives "report.chem_formula_edit.json".
        /// </summary>
        public ChemFormulaEditStorage(string documentPath)
        {
            if (string.IsNullOrEmpty(documentPath))
                throw new ArgumentNullException(nameof(documentPath));

            var directory = Path.GetDirectoryName(documentPath);
            var fileName = Path.GetFileNameWithoutExtension(documentPath);
            _storageFilePath = Path.Combine(directory, $"{fileName}.chem_formula_edit.json");

            // Loading here can display an error dialog before the constructor returns.
            Load();
        }

        /// <summary>
        /// A missing, unreadable or corrupt file, or one that reads as null, leaves an empty data
        /// set, so the store always starts with data. A corrupt file is reported and copied aside
        /// before the next save overwrites it.
        /// </summary>
        private void Load()
        {
            if (File.Exists(_storageFilePath))
            {
                try
                {
                    var json = File.ReadAllText(_storageFilePath);
                    var settings = new JsonSerializerSettings
                    {
                        Formatting = Formatting.Indented,
                        TypeNameHandling = TypeNameHandling.None
                    };

                    // TypeNameHandling.None keeps the file from naming .NET types to create. Empty
                    // or "null" JSON deserializes to null and falls through to the fresh-data
                    // branch below.
                    _currentData = JsonConvert.DeserializeObject<ChemFormulaEditData>(json, settings);
                }
                catch (Exception ex)
                {
                    _currentData = null;
                    try
                    {
                        // The backup name adds a timestamp to the second, and overwrite is on, so
                        // two failed loads within one second keep only the later copy. A failed
                        // copy is ignored so that the error message still appears.
                        File.Copy(_storageFilePath, $"{_storageFilePath}.{DateTime.Now:yyyyMMddHHmmss}.bak", true);
                    }
                    catch (Exception)
                    {
                    }
                    CustomMessageBox.Show(
                        $"Ошибка загрузки химических формул: {ex.Message}",
                        "Ошибка",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }

            if (_currentData == null)
            {
                _currentData = new ChemFormulaEditData
                {
                    DocumentPath = _storageFilePath
                };
            }
        }

        /// <summary>
        /// Rewrites the whole file from _currentData each time, stamping LastUpdated first so that
        /// it is saved too. Errors are shown, not thrown, so AddFormula and UpdateFormula still
        /// report success even when nothing reached disk.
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

                var json = JsonConvert.SerializeObject(_currentData, settings);
                File.WriteAllText(_storageFilePath, json);

                DataChanged?.Invoke(this, _currentData);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(
                    $"Ошибка сохранения химической формулы: {ex.Message}",
                    "Ошибка",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns null for a null or empty list, otherwise the new record's id. Panels with no
        /// root element are skipped, so a record can end up with no lines and no preview text and
        /// is still stored.
        /// </summary>
        public string AddFormula(List<MainChemFormulaPanel> formulaLines, string name = null, int pageNumber = -1)
        {
            if (formulaLines == null || formulaLines.Count == 0)
                return null;

            // A null name becomes a default built from the current time; an empty string is kept
            // as given.
            var formulaRecord = new ChemFormulaRecord
            {
                Id = Guid.NewGuid().ToString(),
                CreatedAt = DateTime.Now,
                LastEditedAt = DateTime.Now,
                PageNumber = pageNumber,
                Name = name ?? $"Химическая формула от {DateTime.Now:yyyy-MM-dd HH:mm:ss}"
            };

            foreach (var panel in formulaLines)
            {
                var rootElement = panel.GetRootElement();
                if (rootElement != null)
                {
                    var serializableElement = ChemSerializableFormulaElement.FromIChemFormulaElement(rootElement);
                    if (serializableElement != null)
                    {
                        formulaRecord.FormulaLines.Add(serializableElement);
                    }
                }
            }

            // The preview joins each line's non-empty text with " | " and is capped at 100
            // characters. A 120-character join keeps its first 97 characters plus "...", exactly
            // 100.
            if (formulaRecord.FormulaLines.Count > 0)
            {
                var previewParts = new List<string>();
                foreach (var elem in formulaRecord.FormulaLines)
                {
                    var text = elem.ToPreviewText();
                    if (!string.IsNullOrEmpty(text))
                        previewParts.Add(text);
                }
                formulaRecord.PreviewText = string.Join(" | ", previewParts);

                if (formulaRecord.PreviewText.Length > 100)
                {
                    formulaRecord.PreviewText = formulaRecord.PreviewText.Substring(0, 97) + "...";
                }
            }

            _currentData.Formulas.Add(formulaRecord);
            SaveToFile();

            return formulaRecord.Id;
        }

        /// <summary>
        /// Returns false for an unknown id; formulaLines must not be null. An empty list is
        /// accepted and clears all lines. pageNumber always overwrites the stored page, even at its
        /// -1 default, while a null or empty name keeps the old name.
        /// </summary>
        public bool UpdateFormula(string formulaId, List<MainChemFormulaPanel> formulaLines, string name = null, int pageNumber = -1)
        {
            var formula = _currentData.Formulas.FirstOrDefault(f => f.Id == formulaId);
            if (formula == null)
                return false;

            formula.LastEditedAt = DateTime.Now;
            formula.PageNumber = pageNumber;

            if (!string.IsNullOrEmpty(name))
                formula.Name = name;

            formula.FormulaLines.Clear();
            foreach (var panel in formulaLines)
            {
                var rootElement = panel.GetRootElement();
                if (rootElement != null)
                {
                    var serializableElement = ChemSerializableFormulaElement.FromIChemFormulaElement(rootElement);
                    if (serializableElement != null)
                    {
                        formula.FormulaLines.Add(serializableElement);
                    }
                }
            }

            // When no line yields an element, this block is skipped and PreviewText keeps its
            // earlier value.
            if (formula.FormulaLines.Count > 0)
            {
                var previewParts = new List<string>();
                foreach (var elem in formula.FormulaLines)
                {
                    var text = elem.ToPreviewText();
                    if (!string.IsNullOrEmpty(text))
                        previewParts.Add(text);
                }
                formula.PreviewText = string.Join(" | ", previewParts);

                if (formula.PreviewText.Length > 100)
                {
                    formula.PreviewText = formula.PreviewText.Substring(0, 97) + "...";
                }
            }

            SaveToFile();
            return true;
        }

        public ChemFormulaRecord GetFormula(string formulaId)
        {
            return _currentData.Formulas.FirstOrDefault(f => f.Id == formulaId);
        }

        /// <summary>
        /// Returns a new list, so adding or removing entries in it does not touch storage. The
        /// records are the same objects, however, so edits to them are written by the next save.
        /// </summary>
        public List<ChemFormulaRecord> GetAllFormulas()
        {
            return _currentData.Formulas.ToList();
        }

        /// <summary>
        /// Formulas added without a page share page -1, so a query for -1 returns them.
        /// </summary>
        public List<ChemFormulaRecord> GetFormulasByPage(int pageNumber)
        {
            return _currentData.Formulas.Where(f => f.PageNumber == pageNumber).ToList();
        }

        public bool DeleteFormula(string formulaId)
        {
            var formula = _currentData.Formulas.FirstOrDefault(f => f.Id == formulaId);
            if (formula == null)
                return false;

            _currentData.Formulas.Remove(formula);
            SaveToFile();
            return true;
        }

        /// <summary>
        /// Returns null, not an empty list, when the record is null or has no lines; otherwise one
        /// rebuilt root element per stored line, in order.
        /// </summary>
        public List<IChemFormulaElement> RestoreFormulaLines(ChemFormulaRecord record)
        {
            if (record == null || record.FormulaLines == null || record.FormulaLines.Count == 0)
                return null;

            var result = new List<IChemFormulaElement>();
            foreach (var serializableElement in record.FormulaLines)
            {
                var element = serializableElement.ToIChemFormulaElement();
                if (element != null)
                {
                    result.Add(element);
                }
            }

            return result;
        }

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
        /// Deletes the file, ignoring failures, and resets memory to empty data without saving or
        /// raising DataChanged. A later save recreates the file.
        /// </summary>
        public void DeleteStorageFile()
        {
            if (File.Exists(_storageFilePath))
            {
                try
                {
                    File.Delete(_storageFilePath);
                }
                catch (Exception)
                {
                }
            }
            _currentData = new ChemFormulaEditData();
        }
    }
}
