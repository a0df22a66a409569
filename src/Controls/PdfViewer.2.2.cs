/*
 * Part of the PdfViewer control: underlines a selected area and writes the open document out as
 * PDF. UnderlineSelection turns a screen rectangle into page coordinates using _zoom, applies it
 * through _editor, records an Annotation, pushes an undo action on the current page's history,
 * persists that history, re-renders and raises ModifiedStateChanged. ExportToPdf and SaveDocument
 * build a new PDF in the order given by GetPagesInOrder. They import pages from the file at
 * _document.FilePath when it exists, and draw both stored annotations and formula-storage entries
 * onto each page. Only SaveDocument also writes metadata and annotation JSON and clears
 * _isModified.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PelsaTor.Models;
using PelsaTor.Services;
using PdfiumViewer;
using SysDbBrush = System.Drawing.Brush;
using SysDbPen = System.Drawing.Pen;
using PelsaTor.Forms;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        public void UnderlineSelection(Rectangle selection)
        {
            // Width and height must both exceed 5 pixels, so a click or a thin drag such as 5×100
            // does nothing.
            if (selection.Width > 5 && selection.Height > 5)
            {
                // Divides by _zoom to get page coordinates. For example, with _zoom 2.0, a
                // selection of (100, 50, 40, 20) becomes (50, 25, 20, 10), so the stored bounds do
                // not depend on the zoom level.
                var pdfBounds = new RectangleF(
                    selection.X / _zoom,
                    selection.Y / _zoom,
                    selection.Width / _zoom,
                    selection.Height / _zoom
                );

                _editor.UnderlineText(_currentPage, pdfBounds);

                var annotation = new Annotation
                {
                    PageNumber = _currentPage,
                    Bounds = pdfBounds,
                    Color = Color.Black,
                    Type = AnnotationType.Underline,
                    CreatedAt = DateTime.Now
                };
                // The same pdfBounds and annotation object go into the undo action, so undoing can
                // find and remove exactly this entry.
                _document.Annotations.Add(annotation);

                CurrentPageHistory.AddAction(
                    new UnderlineAction(this, _currentPage, pdfBounds, annotation));
                // History is written to JSON right after each action, before the page is
                // re-rendered.
                SaveHistoryToJson();

                RenderCurrentPage();
                _isModified = true;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }


        public string SaveToTempFile()
        {
            // A fresh GUID name keeps repeated calls from overwriting each other's files.
            // ExportToPdf catches its own exceptions and shows a message box, so this path is
            // returned whether or not the file was actually written.
            string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".pdf");
            // ExportToPdf writes only the PDF copy and leaves metadata, annotations and the
            // modified flag untouched.
            ExportToPdf(tempPath);
            return tempPath;
        }

        public void ExportToPdf(string pdfPath)
        {
            if (_document == null)
            {
                CustomMessageBox.Show("Документ не загружен.", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                // These are real page indices in display order, so the output follows the viewer's
                // page order rather than the source file's order.
                var pagesInOrder = GetPagesInOrder();
                PdfSharp.Pdf.PdfDocument originalDoc = null;
                // When the source file is missing, every page is created blank and only
                // annotations appear on it.
                bool hasOriginalFile = File.Exists(_document.FilePath);

                if (hasOriginalFile)
                {
                    originalDoc = PdfSharp.Pdf.IO.PdfReader.Open(_document.FilePath,
                        PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                }

                using (var pdfDoc = new PdfSharp.Pdf.PdfDocument())
                {
                    foreach (var realPageIndex in pagesInOrder)
                    {
                        PdfSharp.Pdf.PdfPage pdfPage;
                        // Indices past the end of the source file, such as added pages, get a
                        // blank page instead. Its size comes from metadata, falling back to
                        // 595×842 when none is recorded.
                        if (hasOriginalFile && realPageIndex < originalDoc.PageCount)
                        {
                            pdfPage = pdfDoc.AddPage(originalDoc.Pages[realPageIndex]);
                        }
                        else
                        {
                            pdfPage = pdfDoc.AddPage();
                            var pageSize = _document.Metadata.GetPageSize(realPageIndex);
                            pdfPage.Width = pageSize?.Width ?? 595;
                            pdfPage.Height = pageSize?.Height ?? 842;
                        }

                        // Formula and chemical-formula entries are left out here because they are
                        // re-added from the two storages below; this keeps them from being drawn
                        // twice. If a storage is null, that kind is not drawn at all.
                        var pageAnnotations = _document.Annotations
                            .Where(a => a.PageNumber == realPageIndex && a.Type != AnnotationType.Formula && a.Type != AnnotationType.ChemFormula)
                            .ToList();

                        if (_formulaStorage != null)
                        {
                            var formulas = _formulaStorage.GetForPage(realPageIndex);
                            foreach (var formula in formulas)
                            {
                                pageAnnotations.Add(new Annotation
                                {
                                    PageNumber = realPageIndex,
                                    Bounds = formula.Bounds,
                                    Type = AnnotationType.Formula,
                                    FormulaDataJson = formula.FormulaDataJson
                                });
                            }
                        }

                        if (_chemFormulaStorage != null)
                        {
                            var chemFormulas = _chemFormulaStorage.GetForPage(realPageIndex);
                            foreach (var chem in chemFormulas)
                            {
                                pageAnnotations.Add(new Annotation
                                {
                                    PageNumber = realPageIndex,
                                    Bounds = chem.Bounds,
                                    Type = AnnotationType.ChemFormula,
                                    ChemFormulaDataJson = chem.FormulaDataJson
                                });
                            }
                        }

                        // The page is drawn in order: ordinary annotations first, then formulas,
                        // then chemical formulas, so later ones paint over earlier ones where they
                        // overlap.
                        foreach (var annotation in pageAnnotations)
                        {
                            DrawAnnotationOnPdfPage(pdfPage, annotation);
                        }
                    }

                    pdfDoc.Save(pdfPath);
                }

                // The source document is closed only after the new file is saved, because the
                // imported pages are read from it until then.
                originalDoc?.Close();
                CustomMessageBox.Show("PDF успешно экспортирован.", "Успех",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка экспорта: {ex.Message}", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void SaveDocument(string filePath = null)
        {
            try
            {
                // The ?? operator replaces only null. An explicitly passed empty string falls
                // through to the IsNullOrEmpty check and produces the error message.
                string pathToSave = filePath ?? _document.FilePath;
                if (string.IsNullOrEmpty(pathToSave))
                {
                    CustomMessageBox.Show("Не указан путь для сохранения", "Ошибка",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var pagesInOrder = GetPagesInOrder();
                PdfSharp.Pdf.PdfDocument originalDoc = null;
                // Source pages always come from the current _document.FilePath, even when
                // pathToSave is a different target, so saving to a new name still copies the
                // original pages.
                bool hasOriginalFile = File.Exists(_document.FilePath);

                if (hasOriginalFile)
                {
                    originalDoc = PdfSharp.Pdf.IO.PdfReader.Open(_document.FilePath,
                        PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                }

                using (var pdfDoc = new PdfSharp.Pdf.PdfDocument())
                {
                    foreach (var realPageIndex in pagesInOrder)
                    {
                        PdfSharp.Pdf.PdfPage pdfPage;
                        // The page-building logic matches ExportToPdf, so any change to page
                        // selection or drawing has to be made in both methods to keep saved and
                        // exported files identical.
                        if (hasOriginalFile && realPageIndex < originalDoc.PageCount)
                        {
                            pdfPage = pdfDoc.AddPage(originalDoc.Pages[realPageIndex]);
                        }
                        else
                        {
                            pdfPage = pdfDoc.AddPage();
                            var pageSize = _document.Metadata.GetPageSize(realPageIndex);
                            pdfPage.Width = pageSize?.Width ?? 595;
                            pdfPage.Height = pageSize?.Height ?? 842;
                        }

                        var pageAnnotations = _document.Annotations
                            .Where(a => a.PageNumber == realPageIndex && a.Type != AnnotationType.Formula && a.Type != AnnotationType.ChemFormula)
                            .ToList();

                        if (_formulaStorage != null)
                        {
                            var formulas = _formulaStorage.GetForPage(realPageIndex);
                            foreach (var formula in formulas)
                            {
                                pageAnnotations.Add(new Annotation
                                {
                                    PageNumber = realPageIndex,
                                    Bounds = formula.Bounds,
                                    Type = AnnotationType.Formula,
                                    FormulaDataJson = formula.FormulaDataJson
                                });
                            }
                        }

                        if (_chemFormulaStorage != null)
                        {
                            var chemFormulas = _chemFormulaStorage.GetForPage(realPageIndex);
                            foreach (var chem in chemFormulas)
                            {
                                pageAnnotations.Add(new Annotation
                                {
                                    PageNumber = realPageIndex,
                                    Bounds = chem.Bounds,
                                    Type = AnnotationType.ChemFormula,
                                    ChemFormulaDataJson = chem.FormulaDataJson
                                });
                            }
                        }

                        foreach (var annotation in pageAnnotations)
                        {
                            DrawAnnotationOnPdfPage(pdfPage, annotation);
                        }
                    }

                    pdfDoc.Save(pathToSave);
                }

                originalDoc?.Close();
                // Metadata and annotation JSON are written only after the PDF save succeeds. An
                // exception at any step jumps to the catch before _isModified is cleared, leaving
                // the document marked as modified.
                _document.Metadata.Save(pathToSave);
                _document.SaveAnnotationsToJson();
                _isModified = false;
                // The event fires after the flag is cleared, so handlers see _isModified as false.
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                CustomMessageBox.Show("Документ успешно сохранён", "Успех",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка сохранения: {ex.Message}", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

    }
}
