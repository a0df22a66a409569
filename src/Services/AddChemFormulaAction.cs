/*
 * Records the placement of a chemical formula on a page as an undoable history step. Apply replays
 * the formula into a PdfViewer and Revert removes it again. Before adding, Apply cancels every
 * other non-canceled AddChemFormulaAction in the same page's history that shares this formula ID,
 * so this one is left as the only active action for that ID on that page. The viewer must be
 * supplied through the full constructor or SetViewer before Apply or Revert is called.
 */
using PelsaTor.Controls;
using System;
using System.Drawing;
using System.Linq;

namespace PelsaTor.Services
{
    public class AddChemFormulaAction : IAction
    {
        private PdfViewer _viewer;

        public int PageNumber { get; set; }
        public PointF Position { get; set; }
        public string ChemFormulaJson { get; set; }
        public RectangleF Bounds { get; set; }
        public string ChemFormulaId { get; set; }
        public string ChemFormulaPreview { get; set; }

        /// <summary>
        /// Leaves _viewer unset, so SetViewer must be called before Apply or Revert.
        /// </summary>
        public AddChemFormulaAction() { }

        public AddChemFormulaAction(PdfViewer viewer, int pageNumber, PointF position,
                                    string chemFormulaJson, RectangleF bounds, string chemFormulaId,
                                    string chemFormulaPreview)
        {
            _viewer = viewer;
            PageNumber = pageNumber;
            Position = position;
            ChemFormulaJson = chemFormulaJson;
            Bounds = bounds;
            ChemFormulaId = chemFormulaId;
            ChemFormulaPreview = chemFormulaPreview;
            Type = ActionType.AddChemFormula;
            Timestamp = DateTime.Now;
            Description = $"Химическая формула: {chemFormulaPreview}";
        }

        public override void Apply()
        {
            // Отменяем все конфликтующие действия (другие AddChemFormulaAction с тем же ID)
            var conflicting = _viewer.GetHistoryForPage(PageNumber).Actions
                .OfType<AddChemFormulaAction>()
                .Where(a => a.ChemFormulaId == ChemFormulaId && a != this && !a.IsCanceled)
                .ToList();

            foreach (var act in conflicting)
            {
                // Each conflicting action is reverted before the new formula is added. Because
                // Revert removes by page and ID, running it afterwards would delete the formula
                // just added with the same ID.
                act.Revert();        // удаляем из viewer
                act.IsCanceled = true;
            }

            // Добавляем или обновляем формулу (используем переданный ID)
            _viewer.AddChemFormulaFromHistory(PageNumber, Position, ChemFormulaJson, Bounds, ChemFormulaId);
        }

        public override void Revert()
        {
            // Removes by page and ID rather than by object, so whichever formula currently carries
            // this ID on the page is removed.
            _viewer.RemoveChemFormulaFromHistory(PageNumber, ChemFormulaId);
        }

        public void SetViewer(PdfViewer viewer)
        {
            _viewer = viewer;
        }
    }
}
