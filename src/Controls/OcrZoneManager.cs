using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelsaTor.Models;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Выбор зоны распознавания на странице и временные подсветки для OcrZonePanel. Zones and
    /// highlights are in page units (pixels of the rendered page divided by zoom), like annotation
    /// bounds.
    /// </summary>
    public class OcrZoneManager
    {
        private readonly PdfViewer _viewer;
        private readonly List<Annotation> _tempHighlights = new List<Annotation>();
        private bool _zoneMode;

        public event EventHandler<RectangleF> OcrZoneSelected;

        public OcrZoneManager(PdfViewer viewer)
        {
            _viewer = viewer;
            // The viewer's own MouseUp handler was attached first, so the rectangle it finished is
            // already in OcrSelectionRect when this one runs.
            _viewer.GetPictureBox().MouseUp += PictureBox_MouseUp;
        }

        /// <summary>
        /// The drag itself is the viewer's OCR selection mode: it blocks the other mouse tools and
        /// draws the frame. The mode stays on after a zone is chosen, so a new drag replaces it.
        /// </summary>
        public void SetOcrZoneMode(bool enabled)
        {
            _zoneMode = enabled;
            if (enabled)
                _viewer.StartOcrSelectionMode();
            else
                _viewer.ExitOcrSelectionMode();
        }

        private void PictureBox_MouseUp(object sender, MouseEventArgs e)
        {
            if (!_zoneMode || e.Button != MouseButtons.Left) return;
            Rectangle rect = _viewer.OcrSelectionRect;
            if (rect.IsEmpty) return;

            float zoom = _viewer.GetZoom();
            var pageRect = new RectangleF(rect.X / zoom, rect.Y / zoom, rect.Width / zoom, rect.Height / zoom);
            // The highlight added for the zone replaces the red frame.
            _viewer.ClearOcrSelectionRect();
            _viewer.GetPictureBox().Invalidate();
            OcrZoneSelected?.Invoke(this, pageRect);
        }

        /// <summary>
        /// A copy of the zone from the rendered current page (annotations are not part of it).
        /// Null when there is no page image or the zone lies outside it.
        /// </summary>
        public Bitmap GetRegionBitmap(RectangleF zone)
        {
            if (!(_viewer.GetPictureBox().Image is Bitmap page)) return null;

            float zoom = _viewer.GetZoom();
            var pixels = Rectangle.Round(new RectangleF(zone.X * zoom, zone.Y * zoom, zone.Width * zoom, zone.Height * zoom));
            pixels.Intersect(new Rectangle(0, 0, page.Width, page.Height));
            if (pixels.Width <= 0 || pixels.Height <= 0) return null;

            return page.Clone(pixels, page.PixelFormat);
        }

        /// <summary>
        /// Recognises the current page the same way the viewer's own command does and stores the
        /// words in the document's OCR file.
        /// </summary>
        public Task ProcessOcrPageAsync()
        {
            return _viewer.RecognizeCurrentPage();
        }

        /// <summary>
        /// Temporary annotations are drawn with the page but never written to the page files and
        /// never recorded in history.
        /// </summary>
        public Annotation AddTempHighlight(RectangleF bounds)
        {
            var document = _viewer.GetDocument();
            if (document == null) return null;

            var highlight = new Annotation
            {
                PageNumber = _viewer.CurrentPage,
                Bounds = bounds,
                Type = AnnotationType.Highlight,
                Color = Color.FromArgb(255, 255, 0),
                Opacity = 90,
                CreatedAt = DateTime.Now,
                IsTemporary = true
            };
            document.Annotations.Add(highlight);
            _tempHighlights.Add(highlight);
            _viewer.GetPictureBox().Invalidate();
            return highlight;
        }

        public void RemoveTempHighlight(Annotation highlight)
        {
            if (highlight == null) return;
            _viewer.GetDocument()?.Annotations.Remove(highlight);
            _tempHighlights.Remove(highlight);
            _viewer.GetPictureBox().Invalidate();
        }

        /// <summary>
        /// Shows where editable text already is on the current page.
        /// </summary>
        public void AddTempHighlightsForTextAnnotations()
        {
            var document = _viewer.GetDocument();
            if (document == null) return;

            var textAnnotations = document.Annotations
                .Where(a => a.PageNumber == _viewer.CurrentPage && a.Type == AnnotationType.Text)
                .ToList();
            foreach (var annotation in textAnnotations)
                AddTempHighlight(annotation.Bounds);
        }

        public void ClearAllTempHighlights()
        {
            var document = _viewer.GetDocument();
            foreach (var highlight in _tempHighlights)
                document?.Annotations.Remove(highlight);
            _tempHighlights.Clear();
            _viewer.GetPictureBox().Invalidate();
        }
    }
}
