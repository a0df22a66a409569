/*
 * Adapts an Annotation to ISelectable by passing its id, bounds, page and type straight through to
 * the wrapped object. Setting Bounds changes only the annotation. ApplyBounds also has the viewer
 * save annotations, redraw the current page and mark the document modified.
 */
using System.Drawing;
using PelsaTor.Models;

namespace PelsaTor.Controls
{
    public class AnnotationSelectable : ISelectable
    {
        private readonly Annotation _annotation;
        private readonly PdfViewer _viewer;
        public AnnotationSelectable(Annotation annotation, PdfViewer viewer)
        {
            _annotation = annotation;
            _viewer = viewer;
        }

        public string Id => _annotation.Id;

        public RectangleF Bounds
        {
            get => _annotation.Bounds;
            set => _annotation.Bounds = value;
        }

        public int PageNumber => _annotation.PageNumber;

        public AnnotationType TypeHint => _annotation.Type;

        public Annotation GetAnnotation()
        {
            return _annotation;
        }

        public void ApplyBounds(RectangleF newBounds)
        {
            _annotation.Bounds = newBounds;
            _viewer.SaveAnnotations();
            _viewer.RenderCurrentPage();
            _viewer.SetModified(true);
        }
    }
}
