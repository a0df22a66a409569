/*
 * Draws the page-number overlay, adds text, notes and underlines, and writes the annotated PDF.
 * The editing methods convert control-pixel coordinates into page points by dividing by `_zoom`.
 * They record an Annotation in `_document`, set `_isModified`, raise ModifiedStateChanged and
 * re-render the page. Export, temp-file save and full save all go through WriteAnnotatedPdf.
 * WriteAnnotatedPdf rebuilds a new PdfSharp document page by page, copies original pages where
 * they exist and draws each page's annotations onto them. SaveDocument then also persists the
 * metadata and the annotation JSON and clears the modified flag.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaTor.Forms;
using PelsaTor.Models;
using PelsaTor.Services;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using System.Collections.Generic;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        #region Нумерация страниц
        /// <summary>
        /// Paints the page number onto the current page's display graphics, or draws nothing when
        /// numbering is absent or disabled.
        /// </summary>
        private void DrawPageNumbers(Graphics g)
        {
            if (_document?.Metadata?.PageNumbering == null) return;
            var settings = _document.Metadata.PageNumbering;
            if (!settings.Enabled) return;
            float pageWidth, pageHeight;
            // The page size comes from the metadata first, then from the renderer when the page
            // index is within its page count. Otherwise a fixed 595 by 842 is used.
            var pageSize = _document.Metadata.GetPageSize(_currentPage);
            if (pageSize != null)
            {
                pageWidth = pageSize.Width;
                pageHeight = pageSize.Height;
            }
            else if (_renderer != null && _currentPage < _renderer.PageCount)
            {
                var size = _renderer.GetPageSize(_currentPage);
                pageWidth = size.Width;
                pageHeight = size.Height;
            }
            else
            {
                pageWidth = 595;
                pageHeight = 842;
            }
            // The shown number is the 1-based position of the current page in the active order.
            // With order [0, 2, 3] and current page 2, IndexOf gives 1 and the label is 2. A page
            // missing from that list gets IndexOf -1, so nothing is drawn.
            var activePages = GetActivePagesInOrder();
            int displayedPageNumber = activePages.IndexOf(_currentPage) + 1;
            if (displayedPageNumber <= 0) return;
            // settings.Format is a composite format string whose {0} receives the number.
            string text = string.Format(settings.Format, displayedPageNumber);
            // The font size scales by both zoom and DisplayScale, while the margin and page
            // extents below scale by zoom alone.
            float renderSize = settings.FontSize * _zoom * DisplayScale;
            using (var font = new Font(settings.FontName, renderSize, FontStyle.Regular))
            using (var brush = new SolidBrush(settings.Color))
            {
                SizeF textSize = g.MeasureString(text, font);
                float x, y;
                float margin = 20 * _zoom;
                float pageWidthPx = pageWidth * _zoom;
                float pageHeightPx = pageHeight * _zoom;
                switch (settings.Alignment)
                {
                    case TextAlignment.Left:
                        x = margin;
                        break;
                    case TextAlignment.Right:
                        // Right alignment example: width 595 at zoom 1, text 30 wide and margin 20
                        // gives x = 595 - 30 - 20 = 545.
                        x = pageWidthPx - textSize.Width - margin;
                        break;
                    default:
                        x = (pageWidthPx - textSize.Width) / 2;
                        break;

                }
                if (settings.VerticalPosition == VerticalPosition.Top)
                    y = margin;
                else
                    y = pageHeightPx - textSize.Height - margin;
                // The backdrop extends 2 pixels beyond the measured text on every side and is
                // skipped for a transparent colour.
                if (settings.UseBackground && settings.BackgroundColor != Color.Transparent)
                {
                    using (var bgBrush = new SolidBrush(settings.BackgroundColor))
                    {
                        g.FillRectangle(bgBrush, x - 2, y - 2, textSize.Width + 4, textSize.Height + 4);
                    }
                }
                g.DrawString(text, font, brush, x, y);
            }
        }
        #endregion
        
        #region Вставка текста
        /// <summary>
        /// Requires a selection larger than 5 pixels in both dimensions; otherwise it only shows a
        /// hint.
        /// </summary>
        public void ReplaceSelectedText(string newText, Color backColor, Color textColor, float fontSize, string fontName)
        {
            if (_currentSelection.Width > 5 && _currentSelection.Height > 5)
            {
                // The selection is in zoomed control pixels, and dividing by `_zoom` gives page
                // points.
                RectangleF selectionInPoints = new RectangleF(
                    _currentSelection.X / _zoom,
                    _currentSelection.Y / _zoom,
                    _currentSelection.Width / _zoom,
                    _currentSelection.Height / _zoom
                );
                // Asks the editor to replace the selected area with empty text coloured with
                // backColor, before the new text is drawn on top.
                var replacement = new TextReplacement
                {
                    PageNumber = _currentPage,
                    Position = selectionInPoints,
                    NewText = "",
                    TextColor = backColor,
                    FontSize = fontSize,
                    FontName = fontName
                };
                _editor.ReplaceText(replacement);
                // The new text starts at the selection's top-left corner, with plain styling and
                // left alignment.
                PointF insertPoint = new PointF(
                    _currentSelection.X / _zoom,
                    _currentSelection.Y / _zoom
                );
                var settings = new TextSettings
                {
                    Text = newText,
                    Color = textColor,
                    FontName = fontName,
                    FontSize = fontSize,
                    Bold = false,
                    Italic = false,
                    Underline = false,
                    CharacterSpacing = 0,
                    Alignment = TextAlignment.Left
                };
                _editor.DrawText(_currentPage, insertPoint, settings);
                var annotation = new Annotation
                {
                    PageNumber = _currentPage,
                    Bounds = new RectangleF(insertPoint.X, insertPoint.Y, 200 / _zoom, 50 / _zoom),
                    Color = textColor,
                    Text = newText,
                    Type = AnnotationType.Text,
                    CreatedAt = DateTime.Now,
                    FontName = fontName,
                    FontSize = fontSize,
                    FontBold = false,
                    FontItalic = false,
                    FontUnderline = false,
                    CharacterSpacing = 0,
                    TextAlignment = TextAlignment.Left
                };
                _document.Annotations.Add(annotation);
                _isModified = true;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                // Clearing the selection stops a second call from reusing the same area.
                _currentSelection = Rectangle.Empty;
                RenderCurrentPage();
            }
            else CustomMessageBox.Show("Сначала выделите область мышкой", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Places text at the last clicked point. Point.Empty marks "no click", so a click exactly
        /// at (0, 0) is treated as none.
        /// </summary>
        public void AddText(TextSettings settings)
        {
            if (_lastClickPosition == Point.Empty)
            {
                CustomMessageBox.Show("Сначала кликните мышкой в нужное место", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                PointF realPagePosition = new PointF(
                    _lastClickPosition.X / _zoom,
                    _lastClickPosition.Y / _zoom
                );
                // Draws through the editor first, then records the same text as an annotation so
                // it is kept in `_document` and redrawn on export.
                _editor.DrawText(_currentPage, realPagePosition, settings);
                List<string> lines;
                // With AutoWrap, lines are built for a fixed width of 200 PDF points.
                if (settings.AutoWrap)
                {
                    float maxWidthInPdfPoints = 200f;
                    lines = BuildLinesFromText(settings.Text, maxWidthInPdfPoints, 
                        settings.FontName, settings.FontSize,
                        settings.Bold, settings.Italic, settings.Underline
                    );
                }
                else lines = settings.Text?.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList() ?? new List<string>();
                var annotation = new Annotation
                {
                    PageNumber = _currentPage,
                    Bounds = new RectangleF(realPagePosition.X, realPagePosition.Y, 200/_zoom, 50/_zoom),
                    Color = settings.Color,
                    Text = settings.Text,
                    Type = AnnotationType.Text,
                    CreatedAt = DateTime.Now,
                    FontName = settings.FontName,
                    FontSize = settings.FontSize,
                    FontBold = settings.Bold,
                    FontItalic = settings.Italic,
                    FontUnderline = settings.Underline,
                    CharacterSpacing = settings.CharacterSpacing,
                    TextAlignment = settings.Alignment,
                    LinkDestination = settings.LinkDestination,
                    ExportAsGraphics = settings.ExportAsGraphics,
                    AutoWrap = settings.AutoWrap,
                    TextLines = lines
                };
                _document.Annotations.Add(annotation);
                // Unlike ReplaceSelectedText, this path writes the annotations to JSON right away.
                _document.SaveAnnotationsToJson();
                RenderCurrentPage();
                // Resetting the click position means the next AddText needs a fresh click.
                _lastClickPosition = Point.Empty;
                _isModified = true;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                // Refreshes the list of selectable items so the new annotation can be picked.
                this.RebuildSelectableList();
            }
            catch (Exception ex) { CustomMessageBox.Show("Ошибка вставки текста: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        /// <summary>
        /// Only validates that a document with pages is shown. Entering note mode is left to
        /// whoever handles RequestNoteMode.
        /// </summary>
        public void AddNote()
        {
            if (_pictureBox.Image == null || _document == null || _document.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            RequestNoteMode?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Подчеркивание
        /// <summary>
        /// Selections of 5 pixels or less in either dimension are ignored without a message.
        /// </summary>
        public void UnderlineSelection(Rectangle selection)
        {
            if (selection.Width > 5 && selection.Height > 5)
            {
                RectangleF pdfBounds = new RectangleF(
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
                    Color = System.Drawing.Color.Black,
                    Type = AnnotationType.Underline,
                    CreatedAt = DateTime.Now
                };
                _document.Annotations.Add(annotation);
                // The underline is pushed onto the current page's history as an UnderlineAction
                // holding the annotation, and that history is saved to JSON at once.
                CurrentPageHistory.AddAction(new UnderlineAction(this, _currentPage, pdfBounds, annotation));
                SaveHistoryToJson();
                RenderCurrentPage();
                _isModified = true;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        #endregion

        #region Экспорт и сохранение
        /// <summary>
        /// Writes the annotated document under a GUID-based name in the system temp folder, so
        /// calls never collide. On failure the error is shown and the path is still returned.
        /// </summary>
        public string SaveToTempFile()
        {
            string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".pdf");
            try
            {
                WriteAnnotatedPdf(tempPath, null);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка экспорта: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return tempPath;
        }
        /// <summary>
        /// Checks for a loaded document first because WriteAnnotatedPdf dereferences `_document`
        /// without a check.
        /// </summary>
        public void ExportToPdf(string pdfPath)
        {
            if (_document == null) 
            {
                CustomMessageBox.Show("Документ не загружен.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try
            {
                WriteAnnotatedPdf(pdfPath, null);
                CustomMessageBox.Show("PDF успешно экспортирован.", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка экспорта: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Writes the pages with the given annotations drawn over them, or, with null, the
        /// document's annotations and stored formulas. Shows nothing: a failure reaches the caller.
        /// </summary>
        public void WriteAnnotatedPdf(string pdfPath, List<Annotation> annotations)
        {
            // Output page order follows GetPagesInOrder, so reordered pages are written in their
            // new order under their real indices.
            List<int> pagesInOrder = GetPagesInOrder();
            PdfSharp.Pdf.PdfDocument originalPdf = null;
            bool hasPhysicalFile = File.Exists(_document.FilePath);
            if (hasPhysicalFile)
            {
                // PdfSharp needs Import mode to add a document's pages to another document.
                originalPdf = PdfReader.Open(_document.FilePath, PdfDocumentOpenMode.Import);
            }
            using (var newPdf = new PdfSharp.Pdf.PdfDocument())
            {
                foreach (int realPageIndex in pagesInOrder)
                {
                    PdfSharp.Pdf.PdfPage page;
                    // Indices past the original page count, or every page when no file exists,
                    // become new blank pages. Their size comes from the metadata, with 595 by 842
                    // as the fallback.
                    if (hasPhysicalFile && realPageIndex < originalPdf.PageCount)
                    {
                        page = newPdf.AddPage(originalPdf.Pages[realPageIndex]);
                    }
                    else
                    {
                        page = newPdf.AddPage();
                        var pageSizeInfo = _document.Metadata.GetPageSize(realPageIndex);
                        page.Width = pageSizeInfo?.Width ?? 595;
                        page.Height = pageSizeInfo?.Height ?? 842;
                    }
                    // A non-null list is filtered by page only. With null, the document's
                    // annotations are used minus formula and chemical-formula entries, which come
                    // from their storages below instead.
                    var annotationsForPage = annotations?.Where(a => a.PageNumber == realPageIndex).ToList() ?? _document.Annotations
                        .Where(a => a.PageNumber == realPageIndex && a.Type != AnnotationType.Formula && a.Type != AnnotationType.ChemFormula).ToList();
                    // Stored formulas are wrapped as Formula or ChemFormula annotations carrying
                    // their bounds and JSON, so DrawAnnotationOnPdfPage handles them like any
                    // other annotation.
                    if (annotations == null && _formulaStorage != null) foreach (var f in _formulaStorage.GetForPage(realPageIndex))
                        {annotationsForPage.Add(new Annotation { PageNumber = realPageIndex, Bounds = f.Bounds, Type = AnnotationType.Formula, FormulaDataJson = f.FormulaDataJson });}
                    if (annotations == null && _chemFormulaStorage != null) foreach (var f in _chemFormulaStorage.GetForPage(realPageIndex))
                        {annotationsForPage.Add(new Annotation { PageNumber = realPageIndex, Bounds = f.Bounds, Type = AnnotationType.ChemFormula, ChemFormulaDataJson = f.FormulaDataJson });}
                    foreach (var annotation in annotationsForPage) DrawAnnotationOnPdfPage(page, annotation);
                }
                newPdf.Save(pdfPath);
            }
            // The source document is closed only after the new one has been saved.
            originalPdf?.Close();
        }
        /// <summary>
        /// A null path saves over the document's own file path; an empty result shows an error and
        /// writes nothing.
        /// </summary>
        public void SaveDocument(string filePath = null)
        {
            try
            {
                string actualPath = filePath ?? _document.FilePath;
                if (string.IsNullOrEmpty(actualPath))
                {
                    CustomMessageBox.Show("Не указан путь для сохранения", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // The PDF is written first; the metadata and annotation JSON are saved only if
                // that write did not throw.
                WriteAnnotatedPdf(actualPath, null);
                _document.Metadata.Save(actualPath);
                _document.SaveAnnotationsToJson();
                // The modified flag is cleared only after all three saves succeed.
                _isModified = false;
                ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
                CustomMessageBox.Show("Документ успешно сохранён", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ошибка сохранения: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion
    }
}
