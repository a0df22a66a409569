using PelsaTor.Controls;
using PelsaTor.Helpers;
using PelsaTor.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json.Serialization;

namespace PelsaTor.Services
{
    /// <summary>
    /// Common part of the history entries that add one annotation to a page. Undo removes the
    /// stored Annotation instance, so Apply must keep adding that same object.
    /// </summary>
    public abstract class AnnotationAction : IAction
    {
        public int PageNumber { get; set; }
        public Annotation Annotation { get; set; }

        /// <summary>
        /// A field, so System.Text.Json does not write it; after a history file is read it stays
        /// null until SetViewer.
        /// </summary>
        protected PdfViewer _viewer;

        /// <summary>
        /// Used when the history is read back: the properties come from the file and _viewer from
        /// SetViewer.
        /// </summary>
        protected AnnotationAction() { }

        protected AnnotationAction(PdfViewer viewer, int pageNumber, Annotation annotation,
                                   ActionType type, string description)
        {
            _viewer = viewer;
            PageNumber = pageNumber;
            Annotation = annotation;
            Type = type;
            Timestamp = DateTime.Now;
            Description = description;
        }

        public override void Revert()
        {
            // Revert passes the stored instance, so every Apply hands the viewer that same object
            // rather than a new one.
            _viewer.RemoveAnnotation(Annotation);
        }

        /// <summary>
        /// Actions read back from a history file have no viewer; call this before Apply or Revert,
        /// which use _viewer without a null check.
        /// </summary>
        public void SetViewer(PdfViewer viewer)
        {
            _viewer = viewer;
        }

        /// <summary>
        /// Puts the annotation back as it is, for kinds the viewer has no *FromHistory method for.
        /// </summary>
        protected void AddAnnotationAgain()
        {
            var doc = _viewer.GetDocument();
            // The check keeps a repeated Apply from listing the annotation twice.
            if (!doc.Annotations.Contains(Annotation))
                doc.Annotations.Add(Annotation);
            // The change is written to the page files and then drawn; without the save it would
            // not survive a reload.
            _viewer.SaveAnnotations();
            _viewer.RenderCurrentPage();
        }
    }

    public class AddTextAction : AnnotationAction
    {
        public PointF Position { get; set; }
        public TextSettings Settings { get; set; }

        public AddTextAction() { } // для десериализации

        public AddTextAction(PdfViewer viewer, int pageNumber, PointF position,
                             TextSettings settings, Annotation annotation)
            : base(viewer, pageNumber, annotation, ActionType.AddText, "Добавление текста")
        {
            Position = position;
            Settings = settings;
        }

        public override void Apply()
        {
            _viewer.AddTextFromHistory(Annotation);
        }
    }

    public class AddHighlightAction : AnnotationAction
    {
        public RectangleF Bounds { get; set; }
        /// <summary>
        /// System.Text.Json has no converter of its own that can read a Color back.
        /// </summary>
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color Color { get; set; }

        public AddHighlightAction() { }

        public AddHighlightAction(PdfViewer viewer, int pageNumber, RectangleF bounds,
                                  Color color, Annotation annotation)
            : base(viewer, pageNumber, annotation, ActionType.AddHighlight, "Выделение")
        {
            Bounds = bounds;
            Color = color;
        }

        public override void Apply()
        {
            _viewer.AddHighlightFromHistory(PageNumber, Bounds, Color, Annotation);
        }
    }

    public class AddLineAction : AnnotationAction
    {
        public PointF Start { get; set; }
        public PointF End { get; set; }
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color Color { get; set; }
        public float Width { get; set; }

        public AddLineAction() { }

        public AddLineAction(PdfViewer viewer, int pageNumber, PointF start, PointF end,
                             Color color, float width, Annotation annotation)
            : base(viewer, pageNumber, annotation, ActionType.AddLine, "Линия")
        {
            Start = start;
            End = end;
            Color = color;
            Width = width;
        }

        public override void Apply()
        {
            _viewer.AddLineFromHistory(PageNumber, Start, End, Color, Width, Annotation);
        }
    }

    public class AddShapeAction : AnnotationAction
    {
        public RectangleF Bounds { get; set; }
        public ShapeType ShapeType { get; set; }
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color Color { get; set; }
        public float LineWidth { get; set; }
        public bool Filled { get; set; }
        public float CornerRadius { get; set; }
        public TriangleOrientation Orientation { get; set; }

        public AddShapeAction() { }

        public AddShapeAction(PdfViewer viewer, int pageNumber, RectangleF bounds, ShapeType shapeType,
                              Color color, float lineWidth, bool filled, float cornerRadius,
                              TriangleOrientation orientation, Annotation annotation)
            : base(viewer, pageNumber, annotation, ActionType.AddShape, "Фигура")
        {
            Bounds = bounds;
            ShapeType = shapeType;
            Color = color;
            LineWidth = lineWidth;
            Filled = filled;
            CornerRadius = cornerRadius;
            Orientation = orientation;
        }

        public override void Apply()
        {
            _viewer.AddShapeFromHistory(PageNumber, Bounds, ShapeType, Color, LineWidth, Filled,
                                        CornerRadius, Orientation, Annotation);
        }
    }

    public class AddImageAction : AnnotationAction
    {
        public PointF Position { get; set; }
        public string ImagePath { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }

        public AddImageAction() { }

        public AddImageAction(PdfViewer viewer, int pageNumber, PointF position, string imagePath,
                              float width, float height, Annotation annotation)
            : base(viewer, pageNumber, annotation, ActionType.AddImage, "Вставка изображения")
        {
            Position = position;
            ImagePath = imagePath;
            Width = width;
            Height = height;
        }

        public override void Apply()
        {
            // AddImageAnnotationAction is saved with the same Type and comes back from the
            // history file as this class, without a path: its picture is in Annotation.ImageData.
            if (string.IsNullOrEmpty(ImagePath))
                AddAnnotationAgain();
            else
                _viewer.AddImageFromHistory(PageNumber, Position, ImagePath, Width, Height, Annotation);
        }
    }

    /// <summary>
    /// An image pasted as data (Annotation.ImageData), with no file behind it.
    /// </summary>
    public class AddImageAnnotationAction : AnnotationAction
    {
        public AddImageAnnotationAction() { }

        public AddImageAnnotationAction(PdfViewer viewer, int pageNumber, Annotation annotation)
            : base(viewer, pageNumber, annotation, ActionType.AddImage, "Вставка изображения")
        {
        }

        public override void Apply()
        {
            AddAnnotationAgain();
        }
    }

    public class AddNoteAction : AnnotationAction
    {
        public PointF Position { get; set; }
        public string IconPath { get; set; }
        public string NoteText { get; set; }
        public string Author { get; set; }

        public AddNoteAction() { }

        public AddNoteAction(PdfViewer viewer, int pageNumber, PointF position, string iconPath,
                             string noteText, string author, Annotation annotation)
            : base(viewer, pageNumber, annotation, ActionType.AddNote, "Заметка")
        {
            Position = position;
            IconPath = iconPath;
            NoteText = noteText;
            Author = author;
        }

        public override void Apply()
        {
            _viewer.AddNoteFromHistory(PageNumber, Position, IconPath, NoteText, Author, Annotation);
        }
    }

    public class UnderlineAction : AnnotationAction
    {
        public RectangleF Bounds { get; set; }

        public UnderlineAction() { }

        public UnderlineAction(PdfViewer viewer, int pageNumber, RectangleF bounds, Annotation annotation)
            : base(viewer, pageNumber, annotation, ActionType.UnderlineText, "Подчёркивание")
        {
            Bounds = bounds;
        }

        public override void Apply()
        {
            _viewer.AddUnderlineFromHistory(PageNumber, Bounds, Annotation);
        }
    }

    /// <summary>
    /// Page indexes are real indexes in the PDF; VisibleIndex is where the page was shown when it
    /// was deleted.
    /// </summary>
    public class DeletePageAction : IAction
    {
        public int PageIndex { get; set; }
        /// <summary>
        /// Used only for the description; PageIndex is what Apply and Revert pass to the viewer.
        /// </summary>
        public int VisibleIndex { get; set; }
        /// <summary>
        /// Revert restores the page with this list, since Apply clears the page's annotations in
        /// the viewer.
        /// </summary>
        public List<Annotation> Annotations { get; set; } // аннотации удалённой страницы

        private PdfViewer _viewer;

        public DeletePageAction() { }

        public DeletePageAction(PdfViewer viewer, int pageIndex, int visibleIndex, List<Annotation> annotations)
        {
            _viewer = viewer;
            PageIndex = pageIndex;
            VisibleIndex = visibleIndex;
            Annotations = annotations;
            Type = ActionType.DeletePage;
            Timestamp = DateTime.Now;
            // One-based for the user: VisibleIndex 0 gives "Удаление страницы 1".
            Description = $"Удаление страницы {visibleIndex + 1}";
        }

        public override void Apply()
        {
            // Clearing here is what leaves the deleted page's file empty when Revert saves, so the
            // restore does not load these annotations twice.
            _viewer.ClearPageAnnotations(PageIndex);
            _viewer.MarkPageAsDeleted(PageIndex);
        }

        public override void Revert()
        {
            // The page files are written first, so the deleted page's file is empty and the model's
            // restore does not load its annotations a second time next to the stored ones.
            _viewer.SaveAnnotations();
            _viewer.RestorePage(PageIndex, Annotations);
        }

        public void SetViewer(PdfViewer viewer)
        {
            _viewer = viewer;
        }
    }

    /// <summary>
    /// PageIndex is the real index of the page that was added (pages are always appended to the
    /// PDF). Undo hides it as deleted; redo brings the same page back.
    /// </summary>
    public class AddPageAction : IAction
    {
        public int PageIndex { get; set; }

        private PdfViewer _viewer;

        /// <summary>
        /// Only a parameterless constructor: the viewer comes through SetViewer, and Type,
        /// Timestamp and Description are set by whoever builds it.
        /// </summary>
        public AddPageAction() { }

        public override void Apply()
        {
            // Redo brings the page back with no annotations; anything drawn on it is not part of
            // this entry.
            _viewer.RestorePage(PageIndex, new List<Annotation>());
        }

        public override void Revert()
        {
            // The page stays in the PDF and is only marked deleted, so PageIndex remains valid for
            // redo.
            _viewer.MarkPageAsDeleted(PageIndex);
        }

        public void SetViewer(PdfViewer viewer)
        {
            _viewer = viewer;
        }
    }
}
