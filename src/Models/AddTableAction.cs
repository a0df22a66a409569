/*
 * Records adding a table annotation so that it can be applied and reverted against a viewer's
 * document. The viewer field is excluded from serialization. After loading, the action needs
 * SetViewer before Apply or Revert do anything. Both methods re-render the current page after
 * changing the document's annotation list.
 */
using PelsaTor.Controls;
using System;
using System.Drawing;

namespace PelsaTor.Models
{
    /// <summary>
    /// Действие добавления таблицы
    /// </summary>
    public class AddTableAction : Services.IAction
    {
        public int PageNumber { get; set; }
        public PointF Position { get; set; }
        public TableData TableData { get; set; }
        public Annotation Annotation { get; set; }

        /// <summary>
        /// This field is left out by serializers that honour the attribute, so a deserialized
        /// action has a null viewer.
        /// </summary>
        [NonSerialized]
        private PdfViewer _viewer;

        public AddTableAction()
        {
        }

        public AddTableAction(PdfViewer viewer, int page, PointF pos, TableData data, Annotation ann)
        {
            _viewer = viewer;
            PageNumber = page;
            Position = pos;
            TableData = data;
            Annotation = ann;
            Timestamp = DateTime.Now;
            // For 3 rows and 4 columns the description reads "Таблица (3×4)".
            Description = $"Таблица ({data.RowCount}×{data.ColumnCount})";
            Type = Services.ActionType.AddTable;
        }

        public override void Apply()
        {
            if (_viewer == null) return;
            PdfDocumentModel doc = _viewer.GetDocument();
            // The Contains check stops a repeated Apply from adding the same annotation object
            // twice.
            if (!doc.Annotations.Contains(Annotation))
            {
                doc.Annotations.Add(Annotation);
            }
            _viewer.RenderCurrentPage();
        }

        public override void Revert()
        {
            if (_viewer == null) return;
            _viewer.GetDocument().Annotations.Remove(Annotation);
            _viewer.RenderCurrentPage();
        }

        public void SetViewer(PdfViewer viewer)
        {
            _viewer = viewer;
        }

        public override string ToString() => Description;
    }
}
