using PelsaTor.Controls;
using System;
using System.Drawing;
using System.Linq;

namespace PelsaTor.Services
{
    /// <summary>
    /// History entry that places a math formula on a page. FormulaId ties this entry to the element
    /// in the viewer, so several entries can refer to the same formula.
    /// </summary>
    public class AddFormulaAction : IAction
    {
        private PdfViewer _viewer;

        public int PageNumber { get; set; }
        public PointF Position { get; set; }
        public string FormulaJson { get; set; }
        public RectangleF Bounds { get; set; }
        public string FormulaId { get; set; } // Уникальный ID для сопоставления

        // Для десериализации и замены viewer'а
        public AddFormulaAction() { }

        public AddFormulaAction(PdfViewer viewer, int pageNumber, PointF position,
                                string formulaJson, RectangleF bounds, string formulaId, string formulaPreview)
        {
            _viewer = viewer;
            PageNumber = pageNumber;
            Position = position;
            FormulaJson = formulaJson;
            Bounds = bounds;
            FormulaId = formulaId; // должен быть тот же ID, что и у созданного элемента
            Type = ActionType.AddFormula;
            Timestamp = DateTime.Now;
            Description = $"Формула: {formulaPreview}";
        }

        /// <summary>
        /// Requires a viewer from the constructor or SetViewer; a parameterless instance has none
        /// until SetViewer is called.
        /// </summary>
        public override void Apply()
        {
            // 1. Отменить все ДРУГИЕ действия с таким же FormulaId (которые сейчас активны)
            var conflicting = _viewer.GetHistoryForPage(PageNumber).Actions
                .OfType<AddFormulaAction>()
                .Where(a => a.FormulaId == FormulaId && a != this && !a.IsCanceled)
                .ToList();

            // Only one entry per FormulaId may be active on the page. Older active entries for the
            // same id are reverted and marked canceled before this one is applied, so the formula
            // ends up with exactly this entry's position, bounds and content.
            foreach (var act in conflicting)
            {
                act.Revert();           // удаляет элемент из viewer
                act.IsCanceled = true;
            }

            // 2. Добавить формулу (если её уже нет, создастся новая с тем же ID)
            _viewer.AddFormulaFromHistory(PageNumber, Position, FormulaJson, Bounds, FormulaId);
        }

        public override void Revert()
        {
            // Removes by id, so this removes whichever element currently has the id, not only the
            // one this entry added.
            _viewer.RemoveFormulaFromHistory(PageNumber, FormulaId);
        }

        public void SetViewer(PdfViewer viewer)
        {
            _viewer = viewer;
        }
    }
}
