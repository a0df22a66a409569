/*
 * Plain data classes that FormulaEditStorage serializes with Json.NET as its file's root object
 * and per-formula records. Property defaults also apply when reading, so fields missing from the
 * JSON keep them: a record without Id gets a new GUID, and one without PageNumber gets -1.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using PelsaTor.Forms;

namespace PelsaTor.Controls
{
    public class FormulaEditData
    {
        public int Version { get; set; } = 1;
        public string DocumentPath { get; set; }
        public DateTime LastUpdated { get; set; }
        public List<FormulaRecord> Formulas { get; set; } = new List<FormulaRecord>();
    }

    public class FormulaRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime LastEditedAt { get; set; } = DateTime.Now;
        public int PageNumber { get; set; } = -1;
        public List<SerializableFormulaElement> FormulaLines { get; set; } = new List<SerializableFormulaElement>();
        public string PreviewText { get; set; }
        public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
    }
}
