/*
 * Adapts a FormulaData entry to ISelectable, passing id, bounds and page through with a fixed
 * Formula type. Setting Bounds alters only the data object. ApplyBounds also sends the new bounds,
 * with the unchanged id, page and JSON, to FormulaStorage.UpdateFormula.
 */
using PelsaTor.Models;
using System.Drawing;

namespace PelsaTor.Controls
{
    public class FormulaSelectable : ISelectable
    {
        private readonly FormulaStorage _storage;
        private readonly FormulaData _data;

        public FormulaSelectable(FormulaStorage storage, FormulaData data)
        {
            _storage = storage;
            _data = data;
        }

        public string Id => _data.Id;
        public RectangleF Bounds
        {
            get => _data.Bounds;
            set => _data.Bounds = value;
        }
        public int PageNumber => _data.PageNumber;
        public AnnotationType TypeHint => AnnotationType.Formula;

        public void ApplyBounds(RectangleF newBounds)
        {
            _data.Bounds = newBounds;
            _storage.UpdateFormula(_data.Id, _data.PageNumber, _data.FormulaDataJson, newBounds);
        }
    }
}
