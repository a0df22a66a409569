/*
 * Wraps a PdfiumViewer document loaded from a path, optionally with a password, and renders its
 * pages to bitmaps either at a given pixel size or at the page's own size times a zoom factor.
 * After Dispose, the pixel-size render and the size query throw ObjectDisposedException.
 */
using System;
using System.IO;
using System.Drawing;
using PdfiumViewer;
using PdfSharp.Pdf.IO;
using System.Windows.Forms;

namespace PelsaTor.Services
{
    public class PdfRenderer : IDisposable
    {
        private PdfDocument _pdfDocument;
        private bool _disposed = false;

        public PdfRenderer(string filePath, string password = null)
        {
            if (string.IsNullOrEmpty(password))
                _pdfDocument = PdfDocument.Load(filePath);
            else
                _pdfDocument = PdfDocument.Load(filePath, password);
        }

        /// <summary>
        /// Any load failure counts as needing a password, so a missing or damaged file also returns
        /// true.
        /// </summary>
        public static bool RequiresPassword(string filePath)
        {
            try
            {
                using (PdfDocument.Load(filePath))
                    return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        public Bitmap RenderPage(int pageNumber, int width, int height)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(PdfRenderer));

            if (pageNumber < 0 || pageNumber >= _pdfDocument.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageNumber));

            using (var memoryStream = new MemoryStream())
            {
                // The page is rendered at 300 DPI, passed through PNG, and copied into a new
                // Bitmap, so the returned image doesn't depend on the disposed render or stream.
                using (var pdfImage = _pdfDocument.Render(pageNumber, width, height, 300, 300, true))
                {
                    pdfImage.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                    memoryStream.Position = 0;
                    return new Bitmap(Image.FromStream(memoryStream));
                }
            }
        }

        public Bitmap RenderPage(int pageNumber, float zoom = 1.0f)
        {
            SizeF pageSize = _pdfDocument.PageSizes[pageNumber];
            // The page size is multiplied by the zoom and truncated; 612 by 792 at zoom 1.5 gives
            // 918 by 1188.
            int width = (int)(pageSize.Width * zoom);
            int height = (int)(pageSize.Height * zoom);
            return RenderPage(pageNumber, width, height);
        }

        public int PageCount => _pdfDocument?.PageCount ?? 0;

        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (!_disposed)
            {
                _pdfDocument?.Dispose();
                _disposed = true;
            }
        }

        public SizeF GetPageSize(int pageNumber)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(PdfRenderer));

            if (pageNumber < 0 || pageNumber >= _pdfDocument.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageNumber));

            return _pdfDocument.PageSizes[pageNumber];
        }
    }
}
