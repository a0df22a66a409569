/*
 * Wraps a PdfiumViewer document for rendering pages to Bitmaps. The document is loaded once in the
 * constructor, with a password if one is given, and is released by Dispose. RequiresPassword is a
 * separate static check that does not use an instance.
 */
using PdfiumViewer;
using System;
using System.Drawing;
using System.IO;

namespace PelsaTor.Services
{
    public class PdfRenderer : IDisposable
    {
        private PdfDocument _pdfDocument;
        private bool _disposed = false;

        public PdfRenderer(string filePath, string password = null)
        {
            // A null or empty password loads the file without one.
            if (string.IsNullOrEmpty(password))
                _pdfDocument = PdfDocument.Load(filePath);
            else
                _pdfDocument = PdfDocument.Load(filePath, password);
        }

        /// <summary>
        /// Opens the file without a password and reports true when that load throws, whatever the
        /// exception is. The trial document is disposed at once.
        /// </summary>
        public static bool RequiresPassword(string filePath)
        {
            try
            {
                using (var doc = PdfDocument.Load(filePath))
                {
                    return false;
                }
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

            // PdfiumViewer.Render возвращает Image, нужно конвертировать в Bitmap
            using (MemoryStream stream = new MemoryStream())
            {
                // Renders at 300 DPI horizontally and vertically into the requested pixel size.
                // The image is written as PNG and read back, so the returned Bitmap is separate
                // from the rendered image, which is disposed here.
                using (var image = _pdfDocument.Render(pageNumber, width, height, 300, 300, true))
                {
                    image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    // The stream is rewound so that Image.FromStream reads the PNG from its first
                    // byte.
                    stream.Position = 0; // Important!
                    return new Bitmap(Image.FromStream(stream));
                }
            }
        }

        // Перегрузка метода для удобного использования с дефолтными DPI
        public Bitmap RenderPage(int pageNumber, float zoom = 1.0f)
        {
            // Example: zoom 1.5 turns a 595×842 page size into 892×1263 pixels, because the int
            // casts drop the fractions.
            var pageSize = _pdfDocument.PageSizes[pageNumber];
            int width = (int)(pageSize.Width * zoom);
            int height = (int)(pageSize.Height * zoom);

            return RenderPage(pageNumber, width, height);
        }

        /// <summary>
        /// Reports 0 when there is no document.
        /// </summary>
        public int PageCount => _pdfDocument?.PageCount ?? 0;

        public void Dispose()
        {
            // The flag makes calls after the first do nothing.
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

            // Returns the same page size value that the zoom overload scales.
            return _pdfDocument.PageSizes[pageNumber];
        }
    }
}
