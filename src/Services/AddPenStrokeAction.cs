/*
 * Records a pen stroke as an undoable step. Apply hands the stored points, color, thickness and
 * annotation to the viewer, and Revert removes that same Annotation object from it.
 */
using PelsaTor.Controls;
using PelsaTor.Models;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace PelsaTor.Services
{
    public class AddPenStrokeAction : IAction
    {
        public int PageNumber { get; set; }
        public List<PointF> Points { get; set; }
        public Color Color { get; set; }
        public float Thickness { get; set; }
        public Annotation Annotation { get; set; } // аннотация, созданная перьевым рисованием

        private PdfViewer _viewer;

        /// <summary>
        /// Leaves _viewer unset, so SetViewer must be called before Apply or Revert.
        /// </summary>
        public AddPenStrokeAction() { } // для десериализации

        public AddPenStrokeAction(PdfViewer viewer, int pageNumber, List<PointF> points,
                                  Color color, float thickness, Annotation annotation)
        {
            _viewer = viewer;
            PageNumber = pageNumber;
            Points = points;
            Color = color;
            Thickness = thickness;
            Annotation = annotation;
            Type = ActionType.AddPenStroke;
            Timestamp = DateTime.Now;
            Description = "Рисование карандашом";
        }

        public override void Apply()
        {
            // Добавляем аннотацию в страницу и перерисовываем
            _viewer.AddPenStrokeFromHistory(PageNumber, Points, Color, Thickness, Annotation);
        }

        public override void Revert()
        {
            // Удаляем аннотацию из страницы
            _viewer.RemoveAnnotation(Annotation);
        }

        public void SetViewer(PdfViewer viewer)
        {
            _viewer = viewer;
        }
    }
}
