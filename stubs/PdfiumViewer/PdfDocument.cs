// Stand-in for the PdfiumViewer library (not served by NuGet here): the PdfDocument members that
// PelsaTor calls, written over PDFium's C API (libpdfium.so from the bblanchon.PDFium.Linux package).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfiumViewer
{
    /// <summary>
    /// Opens a PDF file through PDFium's C functions, reads each page size once while loading (a
    /// page whose size PDFium cannot read is listed as 0 x 0), and renders single pages into GDI+
    /// bitmaps. All native calls, including the one-time library start-up on the first load, run
    /// under one static lock shared by every instance. Render loads the page, fills a PDFium bitmap
    /// with opaque white, draws the page with its annotations, and copies it row by row into the
    /// returned Bitmap. It frees the native page and bitmap even when a step throws. Dispose closes
    /// the native document once; a later Render throws ObjectDisposedException, while PageCount and
    /// PageSizes keep their loaded values.
    /// </summary>
    public class PdfDocument : IDisposable
    {
        // PDFium is not thread safe: every call into it goes through this lock.
        private static readonly object Sync = new object();
        private static bool _initialized;

        private IntPtr _doc;
        private readonly List<SizeF> _pageSizes = new List<SizeF>();

        public static PdfDocument Load(string path)
        {
            return Load(path, null);
        }

        public static PdfDocument Load(string path, string password)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            return new PdfDocument(path, password);
        }

        private PdfDocument(string path, string password)
        {
            lock (Sync)
            {
                if (!_initialized)
                {
                    NativeMethods.FPDF_InitLibrary();
                    _initialized = true;
                }

                _doc = NativeMethods.FPDF_LoadDocument(Utf8(path), password == null ? null : Utf8(password));
                if (_doc == IntPtr.Zero)
                    throw new IOException(ErrorMessage(NativeMethods.FPDF_GetLastError(), path));

                int count = NativeMethods.FPDF_GetPageCount(_doc);
                for (int i = 0; i < count; i++)
                {
                    double w, h;
                    if (NativeMethods.FPDF_GetPageSizeByIndex(_doc, i, out w, out h) == 0)
                        w = h = 0;
                    _pageSizes.Add(new SizeF((float)w, (float)h));
                }
            }
        }

        public int PageCount => _pageSizes.Count;

        /// <summary>Page sizes in points (1/72 inch).</summary>
        public IList<SizeF> PageSizes => _pageSizes.AsReadOnly();

        /// <summary>
        /// Renders the whole page scaled to width x height pixels on a white background.
        /// dpiX and dpiY are accepted for compatibility; the pixel size alone decides the scale.
        /// </summary>
        public Image Render(int page, int width, int height, float dpiX, float dpiY, bool forPrinting)
        {
            if (page < 0 || page >= PageCount)
                throw new ArgumentOutOfRangeException(nameof(page));
            if (width <= 0 || height <= 0)
                throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height));

            var result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            lock (Sync)
            {
                if (_doc == IntPtr.Zero)
                {
                    result.Dispose();
                    throw new ObjectDisposedException(nameof(PdfDocument));
                }

                IntPtr pdfPage = NativeMethods.FPDF_LoadPage(_doc, page);
                if (pdfPage == IntPtr.Zero)
                {
                    result.Dispose();
                    throw new IOException("PDFium could not load page " + page + ".");
                }

                IntPtr bitmap = NativeMethods.FPDFBitmap_Create(width, height, 1);
                try
                {
                    if (bitmap == IntPtr.Zero)
                        throw new OutOfMemoryException("PDFium could not create a " + width + "x" + height + " bitmap.");

                    NativeMethods.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                    int flags = NativeMethods.FPDF_ANNOT | (forPrinting ? NativeMethods.FPDF_PRINTING : 0);
                    NativeMethods.FPDF_RenderPageBitmap(bitmap, pdfPage, 0, 0, width, height, 0, flags);

                    // PDFium's buffer is BGRA, the same byte order as Format32bppArgb.
                    IntPtr src = NativeMethods.FPDFBitmap_GetBuffer(bitmap);
                    int srcStride = NativeMethods.FPDFBitmap_GetStride(bitmap);
                    var data = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        var row = new byte[width * 4];
                        for (int y = 0; y < height; y++)
                        {
                            Marshal.Copy(IntPtr.Add(src, y * srcStride), row, 0, row.Length);
                            Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
                        }
                    }
                    finally
                    {
                        result.UnlockBits(data);
                    }
                }
                catch
                {
                    result.Dispose();
                    throw;
                }
                finally
                {
                    if (bitmap != IntPtr.Zero)
                        NativeMethods.FPDFBitmap_Destroy(bitmap);
                    NativeMethods.FPDF_ClosePage(pdfPage);
                }
            }
            return result;
        }

        public void Dispose()
        {
            lock (Sync)
            {
                if (_doc != IntPtr.Zero)
                {
                    NativeMethods.FPDF_CloseDocument(_doc);
                    _doc = IntPtr.Zero;
                }
            }
        }

        // PDFium takes file paths and passwords as null-terminated UTF-8.
        private static byte[] Utf8(string s)
        {
            return Encoding.UTF8.GetBytes(s + "\0");
        }

        private static string ErrorMessage(uint code, string path)
        {
            switch (code)
            {
                case 2: return "PDF file not found or could not be opened: " + path;
                case 3: return "File is not a PDF or is damaged: " + path;
                case 4: return "PDF password required or incorrect: " + path;
                case 5: return "Unsupported PDF security scheme: " + path;
                case 6: return "PDF page not found or content error: " + path;
                default: return "PDFium could not load the document (error " + code + "): " + path;
            }
        }

        private static class NativeMethods
        {
            private const string Lib = "pdfium";
            public const int FPDF_ANNOT = 0x01;
            public const int FPDF_PRINTING = 0x800;

            [DllImport(Lib)] public static extern void FPDF_InitLibrary();
            [DllImport(Lib)] public static extern IntPtr FPDF_LoadDocument(byte[] filePath, byte[] password);
            // Declared unsigned long in C; the value is read from the return register, so uint is enough.
            [DllImport(Lib)] public static extern uint FPDF_GetLastError();
            [DllImport(Lib)] public static extern int FPDF_GetPageCount(IntPtr document);
            [DllImport(Lib)] public static extern int FPDF_GetPageSizeByIndex(IntPtr document, int pageIndex, out double width, out double height);
            [DllImport(Lib)] public static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);
            [DllImport(Lib)] public static extern void FPDF_ClosePage(IntPtr page);
            [DllImport(Lib)] public static extern void FPDF_CloseDocument(IntPtr document);
            [DllImport(Lib)] public static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
            [DllImport(Lib)] public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
            [DllImport(Lib)] public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
            [DllImport(Lib)] public static extern int FPDFBitmap_GetStride(IntPtr bitmap);
            [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
            [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        }
    }
}
