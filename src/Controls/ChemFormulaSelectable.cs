/*
 * Adapts a stored ChemFormulaData to ISelectable, passing id, bounds and page through and always
 * reporting the ChemFormula type. Setting Bounds changes only the data object. ApplyBounds also
 * hands the new bounds, with the unchanged id, page and JSON, to the storage's UpdateFormula.
 */
using PelsaTor.Models;
using System.Drawing;

namespace PelsaTor.Controls
{
    public class ChemFormulaSelectable : ISelectable
    {
        private readonly ChemFormulaStorage _storage;
        private readonly ChemFormulaData _data;

        public ChemFormulaSelectable(ChemFormulaStorage storage, ChemFormulaData data)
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
        public AnnotationType TypeHint => AnnotationType.ChemFormula;

        public void ApplyBounds(RectangleF newBounds)
        {
            _data.Bounds = newBounds;
            _storage.UpdateFormula(_data.Id, _data.PageNumber, _data.FormulaDataJson, newBounds);
        }
    }
}
