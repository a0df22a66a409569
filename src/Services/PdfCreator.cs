/*
 * Builds blank PDF files of a chosen paper size and orientation with PDFsharp and writes them to
 * disk. CreateNewDocument checks its input, swaps the held document for a fresh one, adds pages
 * sized in points, stamps a gray centered page number when there are two or more pages, then
 * saves. CreateTempDocument runs the same path with a temporary file name, and Dispose releases
 * the held document.
 */
using System;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PelsaTor.Services
{
    public class PdfCreator : IDisposable
    {
        /// <summary>
        /// Replaced on every CreateNewDocument call, so only the most recently built document stays
        /// open until Dispose.
        /// </summary>
        private PdfDocument _pdfDocument;
        private bool _disposed;

        public PdfCreator()
        {
            _pdfDocument = new PdfDocument();
        }

        public void CreateNewDocument(PageSize pageSize, PageOrientation orientation, int pageCount, string outputPath)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(PdfCreator));
            }

            if (pageCount <= 0)
            {
                throw new ArgumentException("Количество страниц должно быть больше 0", nameof(pageCount));
            }

            if (string.IsNullOrEmpty(outputPath))
            {
                throw new ArgumentException("Путь сохранения не может быть пустым", nameof(outputPath));
            }

            // Releases the previous document, including the one made by the constructor, before a
            // new one takes its place.
            _pdfDocument?.Dispose();
            _pdfDocument = new PdfDocument();

            // Создаем страницы
            for (int i = 0; i < pageCount; i++)
            {
                PdfPage page = _pdfDocument.AddPage();

                // Устанавливаем размер страницы
                switch (pageSize)
                {
                    // Sizes are in points; landscape swaps width and height, so A4 landscape is
                    // 842 wide and 595 high. A size not listed keeps whatever size AddPage gave
                    // the page.
                    case PageSize.A4:
                        page.Width = orientation == PageOrientation.Portrait ? 595 : 842;
                        page.Height = orientation == PageOrientation.Portrait ? 842 : 595;
                        break;
                    case PageSize.A5:
                        page.Width = orientation == PageOrientation.Portrait ? 420 : 595;
                        page.Height = orientation == PageOrientation.Portrait ? 595 : 420;
                        break;
                    case PageSize.Letter:
                        page.Width = orientation == PageOrientation.Portrait ? 612 : 792;
                        page.Height = orientation == PageOrientation.Portrait ? 792 : 612;
                        break;
                    case PageSize.Legal:
                        page.Width = orientation == PageOrientation.Portrait ? 612 : 1008;
                        page.Height = orientation == PageOrientation.Portrait ? 1008 : 612;
                        break;
                }

                // Добавляем номер страницы
                if (pageCount > 1)
                {
                    using (XGraphics gfx = XGraphics.FromPdfPage(page))
                    {
                        XFont font = new XFont("Arial", 10, XFontStyleEx.Regular);
                        XBrush brush = XBrushes.Gray;

                        string pageNumber = $"- {i + 1} -";
                        XSize size = gfx.MeasureString(pageNumber, font);

                        // The x value centers the measured text, e.g. A4 portrait with text 20
                        // wide gives (595 - 20) / 2 = 287.5.
                        gfx.DrawString(
                            pageNumber,
                            font,
                            brush,
                            (page.Width - size.Width) / 2,
                            page.Height - 30);
                    }
                }
            }

            // Сохраняем документ
            _pdfDocument.Save(outputPath);
        }

        public string CreateTempDocument(PageSize pageSize, PageOrientation orientation, int pageCount)
        {
            // Appending ".pdf" gives a new path beside the file GetTempFileName created, and the
            // PDF is saved there.
            string tempFile = Path.GetTempFileName() + ".pdf";
            CreateNewDocument(pageSize, orientation, pageCount, tempFile);
            return tempFile;
        }

        public void Dispose()
        {
            // The flag makes repeated calls harmless; afterwards CreateNewDocument throws
            // ObjectDisposedException.
            if (!_disposed)
            {
                _pdfDocument?.Dispose();
                _disposed = true;
            }
        }
    }
}
