/*
 * Reads annotations from a PDF file and turns them into Annotation objects in
 * _document.Annotations. There is one importer per group of PDF subtypes: /Text notes, /FreeText
 * boxes, tables, shapes, highlights and image stamps, /Ink strokes and /Line segments. Each
 * importer opens the file read-only and walks the /Annots array of each page. It converts PDF
 * user-space coordinates (origin bottom-left, y up) to a top-left origin by subtracting from
 * page.Height. Ids come from /NM or a new Guid, and ids already present or listed in
 * Metadata.DeletedImportedAnnotations are skipped. The note and free-text importers share
 * _pendingReplies and _refToIdMap to link /IRT replies to their parents in a second pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PelsaTor.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        /// <summary>
        /// Imports /Text sticky notes as fixed-size Note icons, then links replies to parents and
        /// saves to JSON only if something new was added.
        /// </summary>
        private void ImportPdfAnnotations(string pdfPath)
        {
            // Returns before the reply collections are recreated, so a missing file leaves them as
            // they were.
            if (!File.Exists(pdfPath)) return;

            // Fresh collections on each call; ImportTextAnnotationsFromPdf only clears them, so it
            // relies on them having been created here first.
            _pendingReplies = new List<Tuple<string, PdfReference>>();
            _refToIdMap = new Dictionary<PdfReference, string>();

            // Локальная вспомогательная функция
            double GetRectNumber(PdfItem pdfItem)
            {
                // PDF numbers arrive as real or integer objects; anything else, including an
                // indirect reference to a number, reads as 0.
                if (pdfItem is PdfReal r) return r.Value;
                if (pdfItem is PdfInteger i) return i.Value;
                return 0;
            }

            // Counts only annotations actually added, not skipped duplicates or deleted ones, and
            // decides whether to save.
            int imported = 0;
            using (var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.ReadOnly))
            {
                for (int pageIdx = 0; pageIdx < doc.PageCount; pageIdx++)
                {
                    PdfPage page = doc.Pages[pageIdx];
                    var annotsArray = page.Elements.GetArray("/Annots");
                    if (annotsArray == null) continue;

                    foreach (var annotItem in annotsArray.Elements)
                    {
                        // Only indirect entries are handled; an annotation dictionary written
                        // inline in the array is not a PdfReference and is skipped. The reference
                        // is also needed later as the key for reply linking.
                        var annotRef = annotItem as PdfReference;
                        var annotDict = annotRef?.Value as PdfDictionary;
                        if (annotDict == null) continue;

                        string subtype = annotDict.Elements.GetString("/Subtype");
                        // GetString returns the name with its leading slash, so the comparison
                        // includes it; every other subtype is left to the other importers.
                        if (subtype != "/Text") continue;

                        string content = annotDict.Elements.GetString("/Contents");
                        string author = annotDict.Elements.GetString("/T");
                        string nm = annotDict.Elements.GetString("/NM");
                        // Deleted-list and duplicate checks match on this Id, so an annotation is
                        // recognised across imports only when it carries /NM; without it each run
                        // produces a new Guid.
                        string uid = !string.IsNullOrEmpty(nm) ? nm : Guid.NewGuid().ToString();

                        // Notes with no text are dropped even though an id was already made for
                        // them.
                        if (string.IsNullOrEmpty(content)) continue;

                        var rectArray = annotDict.Elements.GetArray("/Rect");
                        // /Rect must hold four numbers: lower-left x, lower-left y, upper-right x,
                        // upper-right y.
                        if (rectArray == null || rectArray.Elements.Count < 4) continue;

                        double x1 = GetRectNumber(rectArray.Elements[0]);
                        double y1 = GetRectNumber(rectArray.Elements[1]);
                        double x2 = GetRectNumber(rectArray.Elements[2]);
                        double y2 = GetRectNumber(rectArray.Elements[3]);

                        // PDF y grows upward from the bottom; subtracting from the page height
                        // gives a top-down y.
                        double points = page.Height;
                        double centerX = (x1 + x2) / 2.0;
                        // Example: /Rect [100 700 120 720] on an 842 pt page gives centerX 110 and
                        // centerY_pt 842 - 710 = 132.
                        double centerY_pt = points - (y1 + y2) / 2.0;

                        // The icon is always 20×20 and centred on the rect's centre, whatever the
                        // rect's own size; with the example above, Bounds is (100, 122, 20, 20).
                        const float ICON_SIZE = 20f;
                        float iconX = (float)(centerX - ICON_SIZE / 2f);
                        float iconY = (float)(centerY_pt - ICON_SIZE / 2f);

                        var ann = new Annotation
                        {
                            PageNumber = pageIdx,
                            Type = AnnotationType.Note,
                            NoteText = content,
                            Author = !string.IsNullOrEmpty(author) ? author : "Внешний",
                            CreatedAt = DateTime.Now,
                            Bounds = new RectangleF(iconX, iconY, ICON_SIZE, ICON_SIZE),
                            Id = uid,
                            IsImportedFromPdf = true
                        };

                        // Checked before the link maps are filled, so a deleted root never becomes
                        // a parent and a deleted reply is never linked.
                        if (_document.Metadata.DeletedImportedAnnotations.Contains(ann.Id)) continue;

                        // /IRT holds a reference to the annotation being replied to; parents may
                        // appear later in the array or on another page, hence the deferred pass.
                        var irtRef = annotDict.Elements["/IRT"] as PdfReference;
                        if (irtRef != null)
                        {
                            // Это ответ - сохраняем для второго прохода
                            _pendingReplies.Add(new Tuple<string, PdfReference>(ann.Id, irtRef));
                        }
                        else
                        {
                            // Корневая аннотация - сохраняем маппинг ссылок
                            _refToIdMap[annotRef] = ann.Id;
                        }

                        // The duplicate check comes after the link bookkeeping, so an annotation
                        // already loaded still takes part in reply resolution.
                        if (_document.Annotations.Any(a => a.Id == ann.Id)) continue;
                        _document.Annotations.Add(ann);
                        imported++;
                    }
                }
            }

            // Links are resolved before saving so ParentAnnotationId values reach the JSON.
            ResolveReplyLinks();

            // When nothing new was added, nothing is saved, even if ResolveReplyLinks changed
            // links on existing annotations.
            if (imported > 0)
                _document.SaveAnnotationsToJson();
        }

        /// <summary>
        /// Second pass for ImportPdfAnnotations: each pending reply whose /IRT reference matches a
        /// recorded root gets that root's id as ParentAnnotationId. Only roots are in the map, so a
        /// reply to another reply, or to a skipped or deleted parent, stays unlinked. The child is
        /// searched in the whole annotation list, so annotations that were already loaded are
        /// updated too.
        /// </summary>
        private void ResolveReplyLinks()
        {
            foreach (var pair in _pendingReplies)
            {
                var childId = pair.Item1;
                var parentRef = pair.Item2;
                if (_refToIdMap.TryGetValue(parentRef, out string parentId))
                {
                    var childAnn = _document.Annotations.FirstOrDefault(a => a.Id == childId);
                    if (childAnn != null)
                        childAnn.ParentAnnotationId = parentId;
                }
            }
            // Both collections are emptied so the next importer starts without stale references.
            _pendingReplies.Clear();
            _refToIdMap.Clear();
        }

        /// <summary>Возвращает размеры страницы в точках PDF (1 pt = 1/72 inch)</summary>
        public (float width, float height) GetPageSizeInPoints(int pageNumber)
        {
            // Используем кешированные размеры из метаданных документа - это надежнее всего
            var sizeInfo = _document?.Metadata?.GetPageSize(pageNumber);
            // Null when _document, its Metadata or the GetPageSize result is null.
            if (sizeInfo != null)
                return (sizeInfo.Width, sizeInfo.Height);

            // Фоллбэк на A4 в точках, если метаданные недоступны
            return (595f, 842f);
        }

        /// <summary>
        /// Imports /FreeText boxes using the same two-pass reply linking as the note importer, but
        /// with the pass written inline. Parsing into an Annotation is done by ParseTextAnnotation.
        /// </summary>
        private void ImportTextAnnotationsFromPdf(string pdfPath)
        {
            if (!File.Exists(pdfPath)) return;

            // Clear needs both collections to exist; in this file they are created in
            // ImportPdfAnnotations, so that method must have run first.
            _pendingReplies.Clear();
            _refToIdMap.Clear();

            int imported = 0;

            using (var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.ReadOnly))
            {
                for (int pageIdx = 0; pageIdx < doc.PageCount; pageIdx++)
                {
                    var page = doc.Pages[pageIdx];
                    int pageNumber = pageIdx;

                    var annotsArray = page.Elements.GetArray("/Annots");
                    if (annotsArray == null) continue;

                    foreach (var annotItem in annotsArray.Elements)
                    {
                        var annotRef = annotItem as PdfReference;
                        var annotDict = annotRef?.Value as PdfDictionary;
                        if (annotDict == null) continue;

                        string subtype = annotDict.Elements.GetString("/Subtype");
                        if (subtype != "/FreeText") continue;

                        // Page height is passed so the parser can flip y; a null result means the
                        // entry could not be used and it is skipped.
                        Annotation ann = ParseTextAnnotation(annotDict, pageNumber, annotRef, page.Height);
                        if (ann == null) continue;

                        ann.IsImportedFromPdf = true;

                        // Проверка на удаленные - до обработки связей /IRT
                        if (_document.Metadata.DeletedImportedAnnotations.Contains(ann.Id))
                            continue;

                        // A reply is recorded for the second pass; a root's reference is mapped to
                        // its id so replies can find it.
                        var irtRef = annotDict.Elements["/IRT"] as PdfReference;
                        if (irtRef != null)
                        {
                            // Это ответ - сохраняем для второго прохода
                            _pendingReplies.Add(Tuple.Create(ann.Id, irtRef));
                        }
                        else
                        {
                            // Корневая аннотация - сохраняем маппинг ссылок
                            _refToIdMap[annotRef] = ann.Id;
                        }

                        // Same order as in the note importer: links are recorded even for
                        // annotations already in the list.
                        if (_document.Annotations.Any(a => a.Id == ann.Id)) continue;
                        _document.Annotations.Add(ann);

                        // Wrapped lines are built only for newly added, auto-wrapping annotations
                        // with text, using the box width as the wrap width.
                        if (ann.AutoWrap && !string.IsNullOrEmpty(ann.Text))
                        {
                            ann.TextLines = BuildLinesFromText(
                                ann.Text,
                                ann.Bounds.Width,
                                ann.FontName,
                                ann.FontSize,
                                ann.FontBold,
                                ann.FontItalic,
                                ann.FontUnderline);
                        }

                        imported++;
                    }
                }
            }

            // Второй проход: разрешаем связи /IRT
            foreach (var pair in _pendingReplies)
            {
                var childId = pair.Item1;
                var parentRef = pair.Item2;
                // Unlike ResolveReplyLinks, the maps are not cleared afterwards here; they keep
                // this import's entries until the next Clear.
                if (_refToIdMap.TryGetValue(parentRef, out string parentId))
                {
                    var childAnn = _document.Annotations.FirstOrDefault(a => a.Id == childId);
                    if (childAnn != null)
                        childAnn.ParentAnnotationId = parentId;
                }
            }

            // Saves only when at least one annotation was added.
            if (imported > 0)
                _document.SaveAnnotationsToJson();
        }

        private void ImportShapeAndStampAnnotations(string pdfPath)
        {
            // Sorts each candidate in a fixed order: table stamp, then shape marker, then
            // highlight marker, then plain stamp imported as an image. /Square, /Circle and
            // /Polygon entries without the custom markers are ignored. After the loop the page is
            // always re-rendered and the viewer marked modified, even when nothing was added.
            using (var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.ReadOnly))
            {
                for (int pageIdx = 0; pageIdx < doc.PageCount; pageIdx++)
                {
                    var page = doc.Pages[pageIdx];
                    var annotsArray = page.Elements.GetArray("/Annots");
                    if (annotsArray == null) continue;

                    foreach (var annotItem in annotsArray.Elements)
                    {
                        var annotRef = annotItem as PdfReference;
                        var annotDict = annotRef?.Value as PdfDictionary;
                        if (annotDict == null) continue;

                        string subtype = annotDict.Elements.GetString("/Subtype");
                        // /Stamp is kept apart because it can be either a stored table or an
                        // external image.
                        bool isShapeCandidate = subtype == "/Square" || subtype == "/Circle" || subtype == "/Polygon";
                        bool isStamp = subtype == "/Stamp";

                        if (!isShapeCandidate && !isStamp) continue;

                        // 1. Сначала проверяем, не является ли это нашей сохраненной ТАБЛИЦЕЙ (подтип /Stamp)
                        if (isStamp && annotDict.Elements.ContainsKey("/Diko_TableDataJson"))
                        {
                            // A stamp carrying table data never falls through to image import; if
                            // parsing fails it is simply skipped.
                            var tableAnn = ParseTableAnnotation(annotDict, pageIdx, page.Height);
                            if (tableAnn != null)
                            {
                                if (_document.Metadata.DeletedImportedAnnotations.Contains(tableAnn.Id)) continue;
                                if (_document.Annotations.Any(a => a.Id == tableAnn.Id)) continue;
                                _document.Annotations.Add(tableAnn);
                            }
                            continue;
                        }

                        // 2. Проверяем, не является ли это нашей сохраненной ФИГУРОЙ
                        if (annotDict.Elements.ContainsKey("/Diko_ShapeType"))
                        {
                            // The shape marker is checked for any candidate subtype, including
                            // /Stamp. A null parse falls through to the highlight and stamp checks
                            // below.
                            var ann = ParseShapeAnnotation(annotDict, pageIdx, page.Height);
                            if (ann != null)
                            {
                                if (_document.Metadata.DeletedImportedAnnotations.Contains(ann.Id)) continue;
                                if (_document.Annotations.Any(a => a.Id == ann.Id)) continue;
                                _document.Annotations.Add(ann);
                                continue;
                            }
                        }

                        // 3. Проверяем, не является ли это нашим МАРКЕРОМ
                        if (subtype == "/Square" && annotDict.Elements.GetString("/Diko_Type") == "/Highlight")
                        {
                            // Highlights are stored as /Square entries tagged with /Diko_Type; a
                            // null parse falls through and, not being a stamp, is dropped.
                            var ann = ParseHighlightAnnotation(annotDict, pageIdx, page.Height);
                            if (ann != null)
                            {
                                if (_document.Metadata.DeletedImportedAnnotations.Contains(ann.Id)) continue;
                                if (_document.Annotations.Any(a => a.Id == ann.Id)) continue;
                                _document.Annotations.Add(ann);
                                continue;
                            }
                        }

                        // 4. Обрабатываем внешние ШТАМПЫ и картинки
                        if (isStamp)
                        {
                            // Only stamps without the custom markers reach here; /Rect is required
                            // to place them.
                            var rectArray = annotDict.Elements.GetArray("/Rect");
                            if (rectArray == null || rectArray.Elements.Count < 4) continue;

                            double llx = GetRectNumber(rectArray.Elements[0]);
                            double lly = GetRectNumber(rectArray.Elements[1]);
                            double urx = GetRectNumber(rectArray.Elements[2]);
                            double ury = GetRectNumber(rectArray.Elements[3]);

                            float x = (float)llx;
                            // Example: /Rect [50 600 150 700] on an 842 pt page gives bounds (50,
                            // 142, 100, 100); the top edge uses ury, not lly.
                            float y = (float)(page.Height - ury);
                            float width = (float)(urx - llx);
                            float height = (float)(ury - lly);

                            var bounds = new RectangleF(x, y, width, height);
                            string nm = annotDict.Elements.GetString("/NM");
                            // Without /NM a fresh Guid is used, so the deleted-list and duplicate
                            // checks below cannot match an earlier import of the same stamp.
                            string id = !string.IsNullOrEmpty(nm) ? nm : Guid.NewGuid().ToString();

                            // A stamp from which no image bytes can be extracted is not imported.
                            byte[] imageData = ExtractImageFromStamp(annotDict);
                            if (imageData == null || imageData.Length == 0) continue;

                            var ann = new Annotation
                            {
                                Id = id,
                                PageNumber = pageIdx,
                                Bounds = bounds,
                                Type = AnnotationType.Image,
                                ImageData = imageData,
                                IsBackground = false,
                                CreatedAt = DateTime.Now,
                                IsImportedFromPdf = true
                            };

                            // Border settings are read from custom keys. Colour components are
                            // scaled from the 0–1 range to 0–255 and truncated; for example, [1
                            // 0.5 0] gives (255, 127, 0).
                            if (annotDict.Elements.GetBoolean("/Diko_UseBorder"))
                            {
                                ann.UseBorder = true;
                                ann.BorderWidth = (float)annotDict.Elements.GetReal("/Diko_BorderWidth");
                                var borderColorArray = annotDict.Elements.GetArray("/Diko_BorderColor");
                                if (borderColorArray != null && borderColorArray.Elements.Count >= 3)
                                {
                                    double r = GetRectNumber(borderColorArray.Elements[0]);
                                    double g = GetRectNumber(borderColorArray.Elements[1]);
                                    double b = GetRectNumber(borderColorArray.Elements[2]);
                                    ann.BorderColor = Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
                                }
                            }

                            // The image is extracted before this check, and a deleted stamp is
                            // also kept out of _stampByPdfRef.
                            if (_document.Metadata.DeletedImportedAnnotations.Contains(ann.Id)) continue;

                            // The reference text maps to the annotation id even when that id is
                            // already in the list, so the mapping is refreshed on every import.
                            string pdfRef = annotRef.ToString();
                            _stampByPdfRef[pdfRef] = id;

                            if (!_document.Annotations.Any(a => a.Id == id))
                                _document.Annotations.Add(ann);
                        }
                    }
                }
            }

            // Runs unconditionally after the scan, unlike the JSON save in the note importers.
            RenderCurrentPage();
            _isModified = true;
            ModifiedStateChanged?.Invoke(this, EventArgs.Empty);
        }

        // ========== ИМПОРТ ИНСТРУМЕНТАЛЬНЫХ ИНСТРУМЕНТОВ ==========

        private void ImportInkAnnotations(string pdfPath)
        {
            // Imports /Ink annotations as PenStroke annotations, converting points to top-down
            // coordinates and padding the bounds around them.
            using (var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.ReadOnly))
            {
                for (int pageIdx = 0; pageIdx < doc.PageCount; pageIdx++)
                {
                    var page = doc.Pages[pageIdx];
                    var annotsArray = page.Elements.GetArray("/Annots");
                    if (annotsArray == null) continue;

                    foreach (var annotItem in annotsArray.Elements)
                    {
                        // Only indirect entries are considered; the reference itself is not kept
                        // because ink has no reply linking.
                        var annotDict = (annotItem as PdfReference)?.Value as PdfDictionary;
                        if (annotDict == null) continue;

                        string subtype = annotDict.Elements.GetString("/Subtype");
                        if (subtype != "/Ink") continue;

                        var inkList = annotDict.Elements.GetArray("/InkList");
                        if (inkList == null || inkList.Elements.Count == 0) continue;

                        // Only the first path of /InkList is read; any further paths in the same
                        // annotation are not imported.
                        var firstStroke = inkList.Elements[0] as PdfArray;
                        if (firstStroke == null || firstStroke.Elements.Count < 2) continue;

                        List<PointF> pts = new List<PointF>();
                        // A path is a flat list x1 y1 x2 y2 …, so the loop steps by two and reads
                        // each pair.
                        for (int i = 0; i < firstStroke.Elements.Count; i += 2)
                        {
                            double x = GetRectNumber(firstStroke.Elements[i]);
                            double y = GetRectNumber(firstStroke.Elements[i + 1]);
                            // y is flipped per point; for example, (100, 700) on an 842 pt page
                            // becomes (100, 142).
                            pts.Add(new PointF((float)x, (float)(page.Height - y)));
                        }

                        var colorArray = annotDict.Elements.GetArray("/C");
                        // Black is the default when /C is missing or has fewer than three
                        // components.
                        Color color = Color.Black;
                        if (colorArray != null && colorArray.Elements.Count >= 3)
                        {
                            double r = GetRectNumber(colorArray.Elements[0]);
                            double g = GetRectNumber(colorArray.Elements[1]);
                            double b = GetRectNumber(colorArray.Elements[2]);
                            color = Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
                        }

                        // The width stays 1 only when there is no /BS dictionary; when /BS exists
                        // its /W value replaces it.
                        double lineWidth = 1.0;
                        var borderStyle = annotDict.Elements.GetDictionary("/BS");
                        if (borderStyle != null)
                        {
                            lineWidth = borderStyle.Elements.GetReal("/W");
                        }

                        string nm = annotDict.Elements.GetString("/NM");
                        string id = !string.IsNullOrEmpty(nm) ? nm : Guid.NewGuid().ToString();
                        // Here the duplicate check precedes the deleted check, and no link
                        // bookkeeping is involved.
                        if (_document.Annotations.Any(a => a.Id == id)) continue;

                        var ann = new Annotation
                        {
                            Id = id,
                            PageNumber = pageIdx,
                            Type = AnnotationType.PenStroke,
                            PenPoints = pts,
                            Color = color,
                            LineWidth = (float)lineWidth,
                            CreatedAt = DateTime.Now,
                            IsImportedFromPdf = true
                        };

                        // Bounds are the points' bounding box grown by 3 on each side; for
                        // example, points (10, 20) and (30, 50) give (7, 17, 26, 36).
                        if (pts.Count > 0)
                        {
                            float minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X);
                            float minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
                            ann.Bounds = new RectangleF(minX - 3, minY - 3, maxX - minX + 6, maxY - minY + 6);
                        }

                        if (_document.Metadata.DeletedImportedAnnotations.Contains(ann.Id)) continue;

                        _document.Annotations.Add(ann);
                    }
                }
            }
        }

        private void ImportLineAnnotations(string pdfPath)
        {
            // Imports /Line annotations, reading endpoints from /L, colour from /C, and width and
            // dash pattern from /BS.
            using (var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.ReadOnly))
            {
                for (int pageIdx = 0; pageIdx < doc.PageCount; pageIdx++)
                {
                    var page = doc.Pages[pageIdx];
                    var annotsArray = page.Elements.GetArray("/Annots");
                    if (annotsArray == null) continue;

                    foreach (var annotItem in annotsArray.Elements)
                    {
                        var annotDict = (annotItem as PdfReference)?.Value as PdfDictionary;
                        if (annotDict == null) continue;

                        string subtype = annotDict.Elements.GetString("/Subtype");
                        if (subtype != "/Line") continue;

                        var lArray = annotDict.Elements.GetArray("/L");
                        // /L holds x1 y1 x2 y2 of the two endpoints in PDF user space.
                        if (lArray == null || lArray.Elements.Count < 4) continue;

                        double x1 = GetRectNumber(lArray.Elements[0]);
                        double y1 = GetRectNumber(lArray.Elements[1]);
                        double x2 = GetRectNumber(lArray.Elements[2]);
                        double y2 = GetRectNumber(lArray.Elements[3]);

                        // Both endpoints are flipped to a top-down y using the page height.
                        PointF startPt = new PointF((float)x1, (float)(page.Height - y1));
                        PointF endPt = new PointF((float)x2, (float)(page.Height - y2));

                        var colorArray = annotDict.Elements.GetArray("/C");
                        Color lineColor = Color.Black;
                        if (colorArray != null && colorArray.Elements.Count >= 3)
                        {
                            double r = GetRectNumber(colorArray.Elements[0]);
                            double g = GetRectNumber(colorArray.Elements[1]);
                            double b = GetRectNumber(colorArray.Elements[2]);
                            lineColor = Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
                        }

                        float lineWidth = 1f;
                        var style = System.Drawing.Drawing2D.DashStyle.Solid;
                        var borderStyle = annotDict.Elements.GetDictionary("/BS");
                        if (borderStyle != null)
                        {
                            lineWidth = (float)borderStyle.Elements.GetReal("/W");
                            string styleType = borderStyle.Elements.GetString("/S");
                            // Only the dashed border style /D is translated; for any other /S
                            // value the style stays Solid.
                            if (styleType == "/D")
                            {
                                var dArray = borderStyle.Elements.GetArray("/D");
                                if (dArray != null && dArray.Elements.Count >= 2)
                                {
                                    double d1 = GetRectNumber(dArray.Elements[0]);
                                    double d2 = GetRectNumber(dArray.Elements[1]);
                                    // The dash array is matched exactly: [1 2] is Dot and [3 2] is
                                    // Dash. [4 2 1 2] is DashDot, and the same prefix with six or
                                    // more entries is DashDotDot. Any other pattern stays Solid.
                                    if (d1 == 1 && d2 == 2) style = System.Drawing.Drawing2D.DashStyle.Dot;
                                    else if (d1 == 3 && d2 == 2) style = System.Drawing.Drawing2D.DashStyle.Dash;
                                    else if (d1 == 4 && d2 == 2 && dArray.Elements.Count >= 4)
                                    {
                                        double d3 = GetRectNumber(dArray.Elements[2]);
                                        double d4 = GetRectNumber(dArray.Elements[3]);
                                        if (d3 == 1 && d4 == 2)
                                        {
                                            // Only the element count is checked past the fourth
                                            // entry, so any six-entry array starting 4 2 1 2 is
                                            // treated as DashDotDot.
                                            if (dArray.Elements.Count >= 6)
                                                style = System.Drawing.Drawing2D.DashStyle.DashDotDot;
                                            else
                                                style = System.Drawing.Drawing2D.DashStyle.DashDot;
                                        }
                                    }
                                }
                            }
                        }

                        string nm = annotDict.Elements.GetString("/NM");
                        string id = !string.IsNullOrEmpty(nm) ? nm : Guid.NewGuid().ToString();
                        if (_document.Annotations.Any(a => a.Id == id)) continue;

                        // StartPoint and EndPoint are cast to int, truncating toward zero (for
                        // example, 10.9 becomes 10). PdfBorderDashStyle mirrors the GDI style into
                        // the PdfSharp enum; its last branch is reached only for DashDotDot, since
                        // style holds one of five values.
                        var ann = new Annotation
                        {
                            Id = id,
                            PageNumber = pageIdx,
                            Type = AnnotationType.Line,
                            StartPoint = new Point((int)startPt.X, (int)startPt.Y),
                            EndPoint = new Point((int)endPt.X, (int)endPt.Y),
                            Color = lineColor,
                            LineWidth = lineWidth,
                            LineDashStyle = style,
                            PdfBorderDashStyle = style == System.Drawing.Drawing2D.DashStyle.Solid ? PdfSharp.Drawing.XDashStyle.Solid :
                                                 style == System.Drawing.Drawing2D.DashStyle.Dot ? PdfSharp.Drawing.XDashStyle.Dot :
                                                 style == System.Drawing.Drawing2D.DashStyle.Dash ? PdfSharp.Drawing.XDashStyle.Dash :
                                                 style == System.Drawing.Drawing2D.DashStyle.DashDot ? PdfSharp.Drawing.XDashStyle.DashDot :
                                                 PdfSharp.Drawing.XDashStyle.DashDotDot,
                            CreatedAt = DateTime.Now,
                            IsImportedFromPdf = true
                        };

                        // Bounds enclose both endpoints plus 5 on each side; for example, (0,
                        // 0)–(100, 50) gives (-5, -5, 110, 60).
                        float minX = Math.Min(startPt.X, endPt.X) - 5;
                        float maxX = Math.Max(startPt.X, endPt.X) + 5;
                        float minY = Math.Min(startPt.Y, endPt.Y) - 5;
                        float maxY = Math.Max(startPt.Y, endPt.Y) + 5;
                        ann.Bounds = new RectangleF(minX, minY, maxX - minX, maxY - minY);

                        // The deleted check comes last, after the annotation is fully built, and
                        // simply skips adding it.
                        if (_document.Metadata.DeletedImportedAnnotations.Contains(ann.Id)) continue;

                        _document.Annotations.Add(ann);
                    }
                }
            }
        }
    }
}
