/*
 * Turns PDF annotation dictionaries read through PdfSharp into Annotation models of the text,
 * shape, table and highlight kinds, and pulls embedded bitmaps out of stamp appearance streams as
 * PNG bytes. Each parser reads /Rect, turns its bottom-up PDF y axis into a top-down box with
 * pageHeight - top, takes the ID from /NM or a new GUID, and fills editor properties from custom
 * /Diko_ keys, with defaults for keys that are missing. The text parser links a /DR_BG reference
 * to a stamp ID through _stampByPdfRef, while the shape and highlight parsers drop IDs listed in
 * _document.Metadata.DeletedImportedAnnotations. Image extraction walks the appearance XObject
 * tree, inflates the stream with a size cap, undoes PNG predictor 12, merges a soft mask when one
 * matches, swaps bytes to GDI+ order and encodes a PNG.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PelsaTor.Models;
using PelsaTor.Utilities;
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Pdf.Annotations;
using System.Drawing.Drawing2D;
using PdfSharp.Pdf.Advanced;
using System.IO;
using PdfiumViewer;
using Newtonsoft.Json;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        /// <summary>
        /// Builds a Text annotation from one PDF annotation dictionary. It returns null when
        /// /Contents is empty after StripLinkMarkers or when /Rect has fewer than four entries.
        /// Unlike the shape and highlight parsers, it does not consult DeletedImportedAnnotations
        /// and does not set IsImportedFromPdf. Saved per-line text and formatting fragments are
        /// kept only when they still match /Contents, so edits made to the PDF text by another tool
        /// win over the stored layout data.
        /// </summary>
        private Annotation ParseTextAnnotation(PdfDictionary annotDict, int pageNumber, PdfReference annotRef, double pageHeight)
        {
            // Локальная функция для получения числового значения из PdfItem
            double GetNumber(PdfItem item)
            {
                // PDF numbers may be stored as reals or as integers, so both are accepted. Any
                // other item type reads as 0.
                if (item is PdfReal real) return real.Value;
                if (item is PdfInteger intVal) return intVal.Value;
                return 0.0;
            }

            string contents = annotDict.Elements.GetString("/Contents");
            // The stripped text feeds the emptiness test below, the TextLines and fragment checks,
            // and the Text property, so all of them see the same string.
            contents = StripLinkMarkers(contents);

            // Получаем уникальный ID аннотации из словаря /NM
            string nm = annotDict.Elements.GetString("/NM");
            // An annotation without /NM gets a different GUID each time it is parsed, so its ID is
            // not stable across loads.
            string annotId = !string.IsNullOrEmpty(nm) ? nm : System.Guid.NewGuid().ToString();

            // This test comes after the ID is built but before any geometry is read, so an empty
            // note yields no annotation at all.
            if (string.IsNullOrEmpty(contents)) return null;

            PdfArray rectArray = annotDict.Elements.GetArray("/Rect");
            // /Rect is [left bottom right top] in PDF user space, and all four numbers are needed
            // to build the box.
            if (rectArray == null || rectArray.Elements.Count < 4) return null;

            double left = GetNumber(rectArray.Elements[0]);
            double bottom = GetNumber(rectArray.Elements[1]);
            double right = GetNumber(rectArray.Elements[2]);
            double top = GetNumber(rectArray.Elements[3]);

            // The PDF origin is at the bottom-left and the box needs a top-left origin, so y is
            // measured down from the page top. For example, with page height 842 and /Rect [100
            // 700 300 750], the box has x 100, y 92, width 200 and height 50.
            float x = (float)left;
            float y = (float)(pageHeight - top);
            float width = (float)(right - left);
            float height = (float)(top - bottom);

            // Парсинг DA
            string da = annotDict.Elements.GetString("/DA");
            // These defaults stand when /DA is missing or lacks a Tf or rg operator. The size
            // default comes from EMPTY_VIEW_FONT_SIZE_SMALL.
            string fontName = "Arial";
            double fontSize = EMPTY_VIEW_FONT_SIZE_SMALL;
            Color color = Color.Black;

            if (!string.IsNullOrEmpty(da))
            {
                // /DA is a content-stream snippet in which each operator follows its operands. For
                // "/Helv 12 Tf 1 0 0 rg", Tf sits at index 2, so the size is "12" and the font is
                // "/Helv" with the slash trimmed. rg sits at index 6, so its operands 1, 0 and 0
                // give red. A later operator overwrites an earlier one.
                var daParts = da.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < daParts.Length; i++)
                {
                    if (daParts[i] == "Tf" && i >= 2)
                    {
                        // Parsing uses the invariant culture so "12.5" reads the same on every
                        // system locale. If the size token does not parse, the default size stays
                        // but the font name is still taken.
                        if (double.TryParse(daParts[i - 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double size))
                        {
                            fontSize = size;
                        }
                        if (i >= 2)
                        {
                            fontName = daParts[i - 2].TrimStart('/');
                        }
                    }
                    else if (daParts[i] == "rg" && i >= 3)
                    {
                        double r = 0, g = 0, b = 0;
                        if (double.TryParse(daParts[i - 3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out r) &&
                            double.TryParse(daParts[i - 2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out g) &&
                            double.TryParse(daParts[i - 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b))
                        {
                            // DA colour components run from 0 to 1 and are scaled to 0..255 and
                            // truncated, so 0.5 becomes 127. A component above 1 gives a value
                            // over 255, which Color.FromArgb rejects with an exception.
                            color = Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
                        }
                    }
                }
            }

            // Создание аннотации
            RectangleF bounds = new RectangleF(x, y, width, height);

            // Штамп: восстанавливаем изображение через DR_BG
            string stampTextContent = null;
            // Only an indirect reference is used. A direct dictionary under /DR_BG fails the cast
            // and leaves no background image.
            PdfReference stampBgRef = annotDict.Elements["/DR_BG"] as PdfReference;
            if (stampBgRef != null)
            {
                // The lookup key is the reference's ToString form, so _stampByPdfRef must have
                // been filled with keys built the same way. When a key matches, the stored stamp
                // ID becomes the single entry of BackgroundImageIds.
                string refKey = stampBgRef.ToString();
                if (_stampByPdfRef.TryGetValue(refKey, out string foundStampId))
                    stampTextContent = foundStampId;
            }
            // DР_LinkDest — ссылка для гиперссылочной аннотации
            string linkDest = annotDict.Elements.GetString("/DR_LinkDest");

            // Заполняем TextLines из сохранённого массива или с PDF /Contents
            List<string> textLines = null;
            // Saved lines are kept only when they pass the check below. Each array element is
            // converted with ToString.
            if (annotDict.Elements.ContainsKey("/Diko_TextLines"))
            {
                PdfArray linesArray = annotDict.Elements.GetArray("/Diko_TextLines");
                if (linesArray != null)
                {
                    textLines = linesArray.Elements.Select(e => e.ToString()).ToList();
                }
            }
            // Валидация: если TextLines не совпадает с PDF /Contents, используем PDF /Contents
            bool textLinesValid = false;
            // The saved lines are joined without separators and compared with /Contents after CR
            // and LF are removed. For lines ["ab", "cd"] and contents "ab\r\ncd", both sides give
            // "abcd" and the lines are kept. An empty saved list never counts as valid.
            if (textLines != null && textLines.Count > 0)
            {
                string joinedFromLines = string.Concat(textLines);
                string normalized = (contents ?? "").Replace("\r", "").Replace("\n", "");
                textLinesValid = (joinedFromLines == normalized);
            }
            if (!textLinesValid)
            {
                // Splitting uses StringSplitOptions.None, so blank lines survive: "a\n\nb" gives
                // ["a", "", "b"]. A lone CR is not a separator and stays inside its line.
                textLines = (contents ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
            }

            // Фрагменты форматирования из JSON
            List<TextFragment> fragments = null;
            if (annotDict.Elements.ContainsKey("/Diko_Fragments"))
            {
                string fragmentsJson = annotDict.Elements.GetString("/Diko_Fragments");
                if (!string.IsNullOrEmpty(fragmentsJson))
                {
                    try
                    {
                        // Malformed JSON is swallowed and fragments stays null, so the annotation
                        // falls back to plain text.
                        fragments = Newtonsoft.Json.JsonConvert.DeserializeObject<List<TextFragment>>(fragmentsJson);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Валидация: если fragments не совпадают с PDF /Contents, сбрасываем
            if (fragments != null && fragments.Count > 0)
            {
                // Fragment texts are joined and compared with /Contents after line breaks are
                // removed on both sides. On any mismatch the fragments are dropped, so formatting
                // saved for different text is never applied.
                var fragText = string.Concat(fragments.Select(f => f.Text ?? "")).Replace("\r", "").Replace("\n", "");
                var normalizedPdf = (contents ?? "").Replace("\r", "").Replace("\n", "");
                if (fragText != normalizedPdf)
                {
                    fragments = null;
                }
            }

            // Each optional /Diko_ value is read only when its key exists, so a missing key keeps
            // its default: character spacing 0, line spacing 1.2 and false for every flag.
            float parsedCharSpacing = 0;
            if (annotDict.Elements.ContainsKey("/Diko_CharSpacing"))
                parsedCharSpacing = (float)annotDict.Elements.GetReal("/Diko_CharSpacing");
            float parsedLineSpacing = 1.2f;
            if (annotDict.Elements.ContainsKey("/Diko_LineSpacing"))
                parsedLineSpacing = (float)annotDict.Elements.GetReal("/Diko_LineSpacing");
            bool parsedFontBold = false;
            if (annotDict.Elements.ContainsKey("/Diko_FontBold"))
                parsedFontBold = annotDict.Elements.GetBoolean("/Diko_FontBold");
            bool parsedFontItalic = false;
            if (annotDict.Elements.ContainsKey("/Diko_FontItalic"))
                parsedFontItalic = annotDict.Elements.GetBoolean("/Diko_FontItalic");
            bool parsedFontUnderline = false;
            if (annotDict.Elements.ContainsKey("/Diko_FontUnderline"))
                parsedFontUnderline = annotDict.Elements.GetBoolean("/Diko_FontUnderline");
            bool parsedExportAsGraphics = false;
            if (annotDict.Elements.ContainsKey("/Diko_ExportAsGraphics"))
                parsedExportAsGraphics = annotDict.Elements.GetBoolean("/Diko_ExportAsGraphics");
            bool parsedAutoWrap = false;
            if (annotDict.Elements.ContainsKey("/Diko_AutoWrap"))
                parsedAutoWrap = annotDict.Elements.GetBoolean("/Diko_AutoWrap");
            bool parsedNumberingEnabled = false;
            if (annotDict.Elements.ContainsKey("/Diko_NumberingEnabled"))
                parsedNumberingEnabled = annotDict.Elements.GetBoolean("/Diko_NumberingEnabled");

            // This key is read without a ContainsKey guard. PdfSharp's GetBoolean returns false
            // for a missing key, so the background stays off.
            bool parsedUseBackground = annotDict.Elements.GetBoolean("/Diko_UseBackground");
            Color parsedBackgroundColor = Color.Transparent;
            if (parsedUseBackground)
            {
                PdfArray bgArray = annotDict.Elements.GetArray("/Diko_BackgroundColor");
                // The colour is used only when the flag is set and the array has at least three
                // numbers; otherwise it stays Transparent. Components use the same 0..1 to 0..255
                // scaling as /DA.
                if (bgArray != null && bgArray.Elements.Count >= 3)
                    parsedBackgroundColor = Color.FromArgb(
                        (int)(GetRectNumber(bgArray.Elements[0]) * 255),
                        (int)(GetRectNumber(bgArray.Elements[1]) * 255),
                        (int)(GetRectNumber(bgArray.Elements[2]) * 255));
            }

            bool parsedUseBorder = annotDict.Elements.GetBoolean("/Diko_UseBorder");
            float parsedBorderWidth = 0;
            Color parsedBorderColor = Color.Black;
            bool parsedBorderTop = false, parsedBorderBottom = false;
            bool parsedBorderLeft = false, parsedBorderRight = false;
            // Border data is read only when the flag is set. Otherwise width stays 0, colour stays
            // black and no side is drawn.
            if (parsedUseBorder)
            {
                // PdfSharp's GetReal returns 0 for a missing key, so a border with no stored width
                // has width 0.
                parsedBorderWidth = (float)annotDict.Elements.GetReal("/Diko_BorderWidth");
                PdfArray borderArray = annotDict.Elements.GetArray("/Diko_BorderColor");
                if (borderArray != null && borderArray.Elements.Count >= 3)
                    parsedBorderColor = Color.FromArgb(
                        (int)(GetRectNumber(borderArray.Elements[0]) * 255),
                        (int)(GetRectNumber(borderArray.Elements[1]) * 255),
                        (int)(GetRectNumber(borderArray.Elements[2]) * 255));
                parsedBorderTop = annotDict.Elements.GetBoolean("/Diko_BorderTop");
                parsedBorderBottom = annotDict.Elements.GetBoolean("/Diko_BorderBottom");
                parsedBorderLeft = annotDict.Elements.GetBoolean("/Diko_BorderLeft");
                parsedBorderRight = annotDict.Elements.GetBoolean("/Diko_BorderRight");
            }

            // Парсинг выравнивания текста (кастомный ключ)
            TextAlignment parsedTextAlignment = TextAlignment.Left;
            if (annotDict.Elements.ContainsKey("/Diko_TextAlignment"))
            {
                // Stored codes are 1 for Center and 2 for Right. Every other value, 0 included,
                // leaves Left.
                int alignVal = annotDict.Elements.GetInteger("/Diko_TextAlignment");
                if (alignVal == 1) parsedTextAlignment = TextAlignment.Center;
                else if (alignVal == 2) parsedTextAlignment = TextAlignment.Right;
            }

            // CreatedAt is set to the parse time and is not read from the PDF, so it changes on
            // every load.
            var annotation = new Annotation
            {
                Id = annotId,
                PageNumber = pageNumber,
                Type = AnnotationType.Text,
                Text = contents,
                Bounds = new RectangleF(x, y, width, height),
                Color = color,
                FontName = fontName,
                FontSize = (float)fontSize,
                TextAlignment = parsedTextAlignment,
                LinkDestination = linkDest,
                BackgroundImageIds = stampTextContent == null ? new List<string>() : new List<string> { stampTextContent },
                CreatedAt = DateTime.Now,
                TextLines = textLines,
                CharacterSpacing = parsedCharSpacing,
                LineSpacing = parsedLineSpacing,
                FontBold = parsedFontBold,
                FontItalic = parsedFontItalic,
                FontUnderline = parsedFontUnderline,
                ExportAsGraphics = parsedExportAsGraphics,
                AutoWrap = parsedAutoWrap,
                NumberingEnabled = parsedNumberingEnabled,
                UseBackground = parsedUseBackground,
                BackgroundColor = parsedBackgroundColor,
                UseBorder = parsedUseBorder,
                BorderWidth = parsedBorderWidth,
                BorderColor = parsedBorderColor,
                BorderTop = parsedBorderTop,
                BorderBottom = parsedBorderBottom,
                BorderLeft = parsedBorderLeft,
                BorderRight = parsedBorderRight,
                Fragments = fragments
            };
            return annotation;
        }

        /// <summary>
        /// Builds a Shape annotation from /Rect, /C and /Diko_ keys and marks it IsImportedFromPdf.
        /// It returns null when /Rect is short or when the ID appears in the deleted-imported list.
        /// </summary>
        private Annotation ParseShapeAnnotation(PdfDictionary annotDict, int pageNumber, double pageHeight)
        {
            PdfArray rectArray = annotDict.Elements.GetArray("/Rect");
            if (rectArray == null || rectArray.Elements.Count < 4) return null;

            double left = GetRectNumber(rectArray.Elements[0]);
            double bottom = GetRectNumber(rectArray.Elements[1]);
            double right = GetRectNumber(rectArray.Elements[2]);
            double top = GetRectNumber(rectArray.Elements[3]);

            float x = (float)left;
            // Same top-left conversion as for text: page height 842 and top 750 give y 92.
            float y = (float)(pageHeight - top);
            float width = (float)(right - left);
            float height = (float)(top - bottom);

            RectangleF bounds = new RectangleF(x, y, width, height);

            string nm = annotDict.Elements.GetString("/NM");
            string annotId = !string.IsNullOrEmpty(nm) ? nm : System.Guid.NewGuid().ToString();

            // Only IDs from /NM can match this list, because a freshly generated GUID never equals
            // a stored one.
            if (_document.Metadata.DeletedImportedAnnotations.Contains(annotId))
                return null;

            Color color = Color.Black;
            PdfArray colorArray = annotDict.Elements.GetArray("/C");
            if (colorArray != null && colorArray.Elements.Count >= 3)
            {
                double r = GetRectNumber(colorArray.Elements[0]);
                double g = GetRectNumber(colorArray.Elements[1]);
                double b = GetRectNumber(colorArray.Elements[2]);
                // /C holds RGB components from 0 to 1, so 1, 0.5 and 0 become 255, 127 and 0. An
                // array with fewer than three numbers leaves black.
                color = Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
            }

            ShapeType shapeType = ShapeType.Diamond;
            var shapeTypeName = annotDict.Elements["/Diko_ShapeType"] as PdfName;
            // The shape type may be stored as a name or as a string. PdfName.Value keeps its
            // leading slash, which the TrimStart below removes.
            string shapeTypeStr = shapeTypeName?.Value ?? annotDict.Elements.GetString("/Diko_ShapeType");
            if (!string.IsNullOrEmpty(shapeTypeStr))
            {
                // Enum.TryParse here is case-sensitive and needs the exact member name.
                if (!Enum.TryParse(shapeTypeStr.TrimStart('/'), out shapeType))
                {
                    // A failed Enum.TryParse sets its out value to the enum's default, so Diamond
                    // has to be assigned again.
                    shapeType = ShapeType.Diamond;
                }
            }

            bool isFilled = annotDict.Elements.GetBoolean("/Diko_IsFilled");

            // A missing key reads as 0. The range is not checked here.
            int fillOpacity = annotDict.Elements.GetInteger("/Diko_FillOpacity");

            float lineWidth = (float)annotDict.Elements.GetReal("/Diko_LineWidth");

            float cornerRadius = (float)annotDict.Elements.GetReal("/Diko_CornerRadius");

            TriangleOrientation triangleOrientation = TriangleOrientation.Top;
            var triangleOrientationName = annotDict.Elements["/Diko_TriangleOrientation"] as PdfName;
            string triangleOrientationStr = triangleOrientationName?.Value ?? annotDict.Elements.GetString("/Diko_TriangleOrientation");
            if (!string.IsNullOrEmpty(triangleOrientationStr))
            {
                // Unlike the shape type, a failed parse is not reset, so the orientation becomes
                // the enum's zero value.
                Enum.TryParse(triangleOrientationStr.TrimStart('/'), out triangleOrientation);
            }

            // Optional caption of the shape. A missing key gives whatever PdfSharp's GetString
            // returns for absent entries.
            string text = annotDict.Elements.GetString("/Diko_Text");

            return new Annotation
            {
                Id = annotId,
                PageNumber = pageNumber,
                Bounds = bounds,
                Color = color,
                Type = AnnotationType.Shape,
                ShapeType = shapeType,
                IsFilled = isFilled,
                FillOpacity = fillOpacity,
                LineWidth = lineWidth,
                CornerRadius = cornerRadius,
                TriangleOrientation = triangleOrientation,
                Text = text,
                CreatedAt = DateTime.Now,
                IsImportedFromPdf = true
            };
        }

        /// <summary>
        /// Builds a Table annotation whose content comes entirely from the JSON in
        /// /Diko_TableDataJson. A missing key, empty text, malformed JSON or JSON that yields null
        /// all return null before the geometry is read. The box is taken from /Rect without any
        /// border inset, and deleted-imported IDs are not checked.
        /// </summary>
        private Annotation ParseTableAnnotation(PdfDictionary annotDict, int pageNumber, double pageHeight)
        {
            if (!annotDict.Elements.ContainsKey("/Diko_TableDataJson")) return null;

            string json = annotDict.Elements.GetString("/Diko_TableDataJson");
            if (string.IsNullOrEmpty(json)) return null;

            TableData tableData;
            try
            {
                // Json.NET turns the literal "null" into a null object without throwing, which the
                // next check catches.
                tableData = JsonConvert.DeserializeObject<TableData>(json);
            }
            catch (Exception)
            {
                return null;
            }
            if (tableData == null) return null;

            PdfArray rectArray = annotDict.Elements.GetArray("/Rect");
            if (rectArray == null || rectArray.Elements.Count < 4) return null;

            double left = GetRectNumber(rectArray.Elements[0]);
            double bottom = GetRectNumber(rectArray.Elements[1]);
            double right = GetRectNumber(rectArray.Elements[2]);
            double top = GetRectNumber(rectArray.Elements[3]);

            // Внутренний контейнер = PDF Rect
            float x = (float)left;
            float y = (float)(pageHeight - top);
            float width = (float)(right - left);
            float height = (float)(top - bottom);

            string nm = annotDict.Elements.GetString("/NM");
            string annotId = !string.IsNullOrEmpty(nm) ? nm : System.Guid.NewGuid().ToString();

            return new Annotation
            {
                Id = annotId,
                PageNumber = pageNumber,
                Type = AnnotationType.Table,
                TableData = tableData,
                Bounds = new RectangleF(x, y, width, height),
                CreatedAt = DateTime.Now,
                IsImportedFromPdf = true
            };
        }

        /// <summary>
        /// Builds a Highlight annotation and marks it IsImportedFromPdf. /Rect holds the outer box
        /// including the border stroke, so the inner bounds are found by moving each side inward by
        /// half the border width.
        /// </summary>
        private Annotation ParseHighlightAnnotation(PdfDictionary annotDict, int pageNumber, double pageHeight)
        {
            PdfArray rectArray = annotDict.Elements.GetArray("/Rect");
            if (rectArray == null || rectArray.Elements.Count < 4) return null;

            double left = GetRectNumber(rectArray.Elements[0]);
            double bottom = GetRectNumber(rectArray.Elements[1]);
            double right = GetRectNumber(rectArray.Elements[2]);
            double top = GetRectNumber(rectArray.Elements[3]);

            // PDF Rect = внешний геометр; обратное преобразование к внутренним границам
            double borderWidth = annotDict.Elements.GetReal("/Diko_BorderWidth");
            // The inset uses /Diko_BorderWidth whether or not /Diko_UseBorder is set. Example:
            // /Rect [100 700 300 750], border 4 and page height 842 give a half border of 2, x
            // 102, y 94, width 196 and height 46.
            double halfBorder = borderWidth / 2.0;
            float x = (float)(left + halfBorder);
            float y = (float)(pageHeight - top + halfBorder);
            float width = (float)(right - left - 2 * halfBorder);
            float height = (float)(top - bottom - 2 * halfBorder);
            RectangleF bounds = new RectangleF(x, y, width, height);

            string nm = annotDict.Elements.GetString("/NM");
            string annotId = !string.IsNullOrEmpty(nm) ? nm : System.Guid.NewGuid().ToString();

            // As with shapes, this skip works only for annotations that carry /NM.
            if (_document.Metadata.DeletedImportedAnnotations.Contains(annotId))
                return null;

            Color color = Color.Black;
            PdfArray colorArray = annotDict.Elements.GetArray("/C");
            if (colorArray != null && colorArray.Elements.Count >= 3)
            {
                double r = GetRectNumber(colorArray.Elements[0]);
                double g = GetRectNumber(colorArray.Elements[1]);
                double b = GetRectNumber(colorArray.Elements[2]);
                color = Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
            }

            // The opacity integer is passed through as stored, and a missing key gives 0.
            int highlightOpacity = annotDict.Elements.GetInteger("/Diko_Opacity");

            bool borderUseBorder = annotDict.Elements.GetBoolean("/Diko_UseBorder");
            bool borderTop = false;
            bool borderBottom = false;
            bool borderLeft = false;
            bool borderRight = false;
            float borderWidthVal = 0;
            Color borderColorVal = Color.Black;
            DashStyle borderDashStyle = DashStyle.Solid;

            if (borderUseBorder)
            {
                borderTop = annotDict.Elements.GetBoolean("/Diko_BorderTop");
                borderBottom = annotDict.Elements.GetBoolean("/Diko_BorderBottom");
                borderLeft = annotDict.Elements.GetBoolean("/Diko_BorderLeft");
                borderRight = annotDict.Elements.GetBoolean("/Diko_BorderRight");
                // The width kept on the annotation is the same value already used for the inset.
                // It is left at 0 when the border is off.
                borderWidthVal = (float)borderWidth;

                PdfArray borderColorArray = annotDict.Elements.GetArray("/Diko_BorderColor");
                if (borderColorArray != null && borderColorArray.Elements.Count >= 3)
                {
                    double r = GetRectNumber(borderColorArray.Elements[0]);
                    double g = GetRectNumber(borderColorArray.Elements[1]);
                    double b = GetRectNumber(borderColorArray.Elements[2]);
                    borderColorVal = Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
                }

                string dashStyleName = annotDict.Elements.GetString("/Diko_BorderDashStyle");
                if (!string.IsNullOrEmpty(dashStyleName))
                {
                    // A failed parse sets the value to DashStyle's default, which is Solid, so an
                    // unknown name still draws a solid line.
                    Enum.TryParse(dashStyleName.TrimStart('/'), out borderDashStyle);
                }
            }

            return new Annotation
            {
                Id = annotId,
                PageNumber = pageNumber,
                Bounds = bounds,
                Color = color,
                Type = AnnotationType.Highlight,
                Opacity = highlightOpacity,
                UseBorder = borderUseBorder,
                BorderTop = borderTop,
                BorderBottom = borderBottom,
                BorderLeft = borderLeft,
                BorderRight = borderRight,
                BorderWidth = borderWidthVal,
                BorderColor = borderColorVal,
                BorderDashStyle = borderDashStyle,
                CreatedAt = DateTime.Now,
                IsImportedFromPdf = true
            };
        }

        /// <summary>
        /// A stamp's image lives in its normal appearance stream, /AP then /N. A missing level
        /// returns null, and otherwise the search continues in the XObject tree.
        /// </summary>
        private byte[] ExtractImageFromStamp(PdfDictionary annotDict)
        {
            PdfDictionary apDict = annotDict.Elements.GetDictionary("/AP");
            if (apDict == null) return null;

            PdfItem nEntryItem = apDict.Elements["/N"];
            if (nEntryItem == null) return null;

            return ExtractImageFromXObject(nEntryItem);
        }

        private byte[] ExtractImageFromXObject(PdfItem xobjItem)
        {
            PdfDictionary xobjDict = null;

            // The item may be an indirect reference or an inline dictionary. Any other kind ends
            // the search with null.
            if (xobjItem is PdfReference xobjRef)
            {
                xobjDict = xobjRef.Value as PdfDictionary;
            }
            else if (xobjItem is PdfDictionary xobjDict2)
            {
                xobjDict = xobjDict2;
            }

            if (xobjDict == null) return null;

            string subtype = xobjDict.Elements.GetString("/Subtype");

            // An image XObject is decoded directly. A form XObject is searched through the
            // XObjects in its resources.
            if (subtype == "/Image")
            {
                return ExtractImageData(xobjDict);
            }
            else if (subtype == "/Form")
            {
                PdfDictionary resources = xobjDict.Elements.GetDictionary("/Resources");
                if (resources != null)
                {
                    PdfDictionary xObjects = resources.Elements.GetDictionary("/XObject");
                    if (xObjects != null)
                    {
                        // Child XObjects are tried in dictionary order, and the first one that
                        // yields bytes wins. Nested forms are handled by the recursive call.
                        foreach (PdfItem item in xObjects.Elements.Values)
                        {
                            byte[] imageBytes = ExtractImageFromXObject(item);
                            if (imageBytes != null)
                                return imageBytes;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Decodes one image XObject into PNG bytes, or returns null when the data cannot be
        /// decoded. The raw stream is treated as Flate data: an optional two-byte zlib header is
        /// dropped, the rest is inflated with a cap, and PNG predictor 12 is undone. The result is
        /// then checked for length, merged with a matching /SMask as 32bpp ARGB or converted to
        /// BGR, and copied into a GDI+ bitmap.
        /// </summary>
        private byte[] ExtractImageData(PdfDictionary imgDict)
        {
            int width = imgDict.Elements.GetInteger("/Width");
            int height = imgDict.Elements.GetInteger("/Height");
            int bitDepth = imgDict.Elements.GetInteger("/BitsPerComponent");

            PdfItem colorSpaceItem = imgDict.Elements["/ColorSpace"];
            string colorSpaceName = null;

            if (colorSpaceItem is PdfName csName)
            {
                colorSpaceName = csName.Value;
            }
            else if (colorSpaceItem is PdfArray csArray)
            {
                if (csArray.Elements.Count > 0 && csArray.Elements[0] is PdfName firstCS)
                {
                    colorSpaceName = firstCS.Value;
                }
            }

            // The color space picks the bytes per pixel: gray 1, RGB 3, CMYK 4. A missing or other
            // color space counts as 3. Indexed maps to 1 only at one bit per component, and
            // bitDepth is used for nothing else.
            int componentsPerPixel = 3;
            if (colorSpaceName == "/DeviceGray") componentsPerPixel = 1;
            else if (colorSpaceName == "/DeviceRGB") componentsPerPixel = 3;
            else if (colorSpaceName == "/DeviceCMYK") componentsPerPixel = 4;
            else if (bitDepth == 1 && colorSpaceName == "/Indexed") componentsPerPixel = 1;

            // Math.Max(componentsPerPixel, 4) sizes the check for the largest buffer built later,
            // the four-byte ARGB one. For example, 20000x20000 gives 1.6 billion bytes and passes,
            // while 30000x30000 gives 3.6 billion, exceeds int.MaxValue and returns null.
            if (width <= 0 || height <= 0) return null;
            if ((long)width * height * Math.Max(componentsPerPixel, 4) > int.MaxValue) return null;
            // Example: a 100x50 RGB image expects 15000 bytes.
            int expectedSize = width * height * componentsPerPixel;

            // Извлекаем raw data из потока
            var stream = imgDict.Stream;
            if (stream == null || stream.Value == null) return null;
            byte[] rawData = stream.Value;

            // Проверяем zlib заголовок (0x78 0x9C или 0x78 0xDA)
            byte[] compressedPayload;
            // DeflateStream reads raw deflate data and does not parse a zlib header, so a stream
            // that starts with one has its first two bytes removed. Any other data is inflated as
            // it is.
            if (rawData.Length > 2 && rawData[0] == 0x78 && (rawData[1] == 0x9C || rawData[1] == 0xDA))
            {
                compressedPayload = new byte[rawData.Length - 2];
                Array.Copy(rawData, 2, compressedPayload, 0, compressedPayload.Length);
            }
            else
            {
                compressedPayload = rawData;
            }

            byte[] imageRaw;
            try
            {
                // Inflation stops at expectedSize bytes, so a small stream that expands hugely
                // cannot use up memory. With predictor 12 the stream holds an extra filter byte
                // per row, so the cap is raised by one byte per row.
                PdfDictionary inflateParms = imgDict.Elements.GetDictionary("/DecodeParms");
                int filterBytes = inflateParms != null && inflateParms.Elements.GetInteger("/Predictor") == 12 && inflateParms.Elements.GetInteger("/Columns") > 0 ? height : 0;
                // Example: a 100x50 RGB image with predictor 12 is capped at 15000 + 50 = 15050
                // bytes.
                imageRaw = InflateLimited(compressedPayload, (int)Math.Min(int.MaxValue, (long)expectedSize + filterBytes));
            }
            catch (Exception ex)
            {
                // Corrupt or truncated deflate data throws inside DeflateStream, and the image is
                // skipped.
                return null;
            }

            // PNG Predictor (DecodeParms /Predictor == 12)
            PdfDictionary decodeParms = imgDict.Elements.GetDictionary("/DecodeParms");
            if (decodeParms != null)
            {
                int predictor = decodeParms.Elements.GetInteger("/Predictor");
                int columns = decodeParms.Elements.GetInteger("/Columns");
                if (predictor == 12 && columns > 0)
                {
                    // The row length comes from width times components and the filter bytes are
                    // removed, so a correct stream leaves exactly expectedSize bytes.
                    imageRaw = ApplyPngPredictor(imageRaw, width, height, componentsPerPixel, columns);
                }
            }

            // This catches both a stream that inflated short and the empty array that
            // ApplyPngPredictor returns when the rows do not fit.
            if (imageRaw.Length < expectedSize) return null;

            // Обработка альфа-канала (SMask)
            PdfItem smaskItem = imgDict.Elements["/SMask"];
            byte[] argbRaw = null;
            System.Drawing.Imaging.PixelFormat outputPixelFormat;

            // A soft mask gives per-pixel alpha. Without one, or when it cannot be used, the image
            // is written opaque.
            if (smaskItem != null)
            {
                // SMask указывает на отдельный поток — извлекаем так же, как основное изображение
                PdfDictionary smaskDict = null;
                if (smaskItem is PdfReference smaskRef)
                {
                    smaskDict = smaskRef.Value as PdfDictionary;
                }
                else if (smaskItem is PdfDictionary smaskDict2)
                {
                    smaskDict = smaskDict2;
                }

                if (smaskDict != null)
                {
                    // The mask is used only when it has the image's exact width and height and one
                    // byte per pixel. Anything else falls back to an opaque image.
                    byte[] maskARaw = ExtractMaskData(smaskDict, width, height);
                    if (maskARaw != null && maskARaw.Length == width * height)
                    {
                        // Формируем 32bpp ARGB буфер: BGR + A
                        // .NET/GDI+ GDI+ interprets R8G8B8 MemLayout as ARGB in little-endian:
                        // byte[0]=Blue, byte[1]=Green, byte[2]=Red, byte[3]=Alpha
                        argbRaw = new byte[width * height * 4];
                        for (int i = 0; i < width * height; i++)
                        {
                            // This reads three colour bytes per pixel at a stride of
                            // componentsPerPixel; a one-component pixel uses its single byte
                            // for all three.
                            int srcOff = i * componentsPerPixel;
                            byte r = imageRaw[srcOff + 0];
                            byte g = imageRaw[srcOff + (componentsPerPixel >= 3 ? 1 : 0)];
                            byte b = imageRaw[srcOff + (componentsPerPixel >= 3 ? 2 : 0)];
                            // The mask byte becomes the pixel's alpha directly: 0 is fully
                            // transparent and 255 fully opaque.
                            byte a = maskARaw[i];

                            int dstOff = i * 4;
                            argbRaw[dstOff + 0] = b; // Blue
                            argbRaw[dstOff + 1] = g; // Green
                            argbRaw[dstOff + 2] = r; // Red
                            argbRaw[dstOff + 3] = a; // Alpha
                        }
                        // Setting argbRaw here makes the opaque conversion below be skipped.
                        outputPixelFormat = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
                    }
                    else
                    {
                        // Альфа-буфер пуст — используем opaque без альфы
                        argbRaw = null;
                        outputPixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
                    }
                }
                else
                {
                    // SMask не PdfDictionary — opaque без альфы
                    argbRaw = null;
                    outputPixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
                }
            }
            else
            {
                // Нет SMask — opaque без альфы
                argbRaw = null;
                outputPixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
            }

            // Конвертируем соответствующий формат в BGR/BGRA для .NET
            if (argbRaw == null)
            {
                // GDI+ 24bpp bitmaps store each pixel blue first, so the first and third bytes of
                // every pixel swap in place: [10, 20, 30] becomes [30, 20, 10].
                if (componentsPerPixel == 3)
                {
                    for (int i = 0; i < imageRaw.Length; i += 3)
                    {
                        byte temp = imageRaw[i];
                        byte blue = imageRaw[i + 2];
                        imageRaw[i] = blue;
                        imageRaw[i + 2] = temp;
                    }
                    argbRaw = imageRaw;
                    outputPixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
                }
                else if (componentsPerPixel == 4)
                {
                    // Converts each CMYK pixel to RGB and writes it as B,G,R with an opaque
                    // alpha byte, and the bitmap is then read as 32bpp BGRA.
                    for (int i = 0; i < imageRaw.Length; i += 4)
                    {
                        byte c = imageRaw[i];
                        byte m = imageRaw[i + 1];
                        byte y = imageRaw[i + 2];
                        byte k = imageRaw[i + 3];
                        // Each channel is (255 - ink) * (255 - black) / 255, written in B, G, R
                        // order. Example: C 0, M 255, Y 255, K 0 gives blue 0, green 0 and red
                        // 255, which is pure red.
                        imageRaw[i] = (byte)((255 - y) * (255 - k) / 255);
                        imageRaw[i + 1] = (byte)((255 - m) * (255 - k) / 255);
                        imageRaw[i + 2] = (byte)((255 - c) * (255 - k) / 255);
                        imageRaw[i + 3] = 255;
                    }
                    argbRaw = imageRaw;
                    outputPixelFormat = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
                }
                else if (componentsPerPixel == 1)
                {
                    // Grayscale (DeviceGray, Indexed)
                    byte[] newRaw = new byte[width * height * 3];
                    // Each gray byte is repeated into all three colour bytes, so the 24bpp output
                    // shows the same shade.
                    for (int i = 0; i < width * height; i++)
                    {
                        byte gray = imageRaw[i];
                        int off = i * 3;
                        newRaw[off] = gray;
                        newRaw[off + 1] = gray;
                        newRaw[off + 2] = gray;
                    }
                    argbRaw = newRaw;
                    outputPixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
                }
                else
                {
                    return null;
                }
            }

            // The bitmap is disposed when this block ends, after its PNG bytes have been copied
            // out.
            using (Bitmap bmp = new Bitmap(width, height, outputPixelFormat))
            {
                System.Drawing.Imaging.BitmapData data = bmp.LockBits(
                    new Rectangle(0, 0, width, height),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                    outputPixelFormat);

                try
                {
                    // Копируем построчно с учётом выравнивания строк (Stride)
                    int outBytesPerPixel = outputPixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppArgb ? 4 : 3;
                    // GDI+ pads each bitmap row to a multiple of four bytes, so rows are copied
                    // one at a time at offsets set by Stride. Example: width 5 at 24bpp gives 15
                    // data bytes per row and a Stride of 16.
                    int rowBytes = width * outBytesPerPixel;
                    for (int row = 0; row < height; row++)
                    {
                        // The source rows are packed tightly at rowBytes apart, while the
                        // destination rows are data.Stride apart.
                        System.Runtime.InteropServices.Marshal.Copy(argbRaw, row * rowBytes, IntPtr.Add(data.Scan0, row * data.Stride), rowBytes);
                    }
                }
                finally
                {
                    // UnlockBits runs in finally so the bitmap is released even if a copy throws.
                    bmp.UnlockBits(data);
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    // The result is a complete PNG file in memory, independent of the source PDF's
                    // encoding.
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Decodes a soft-mask stream into one alpha byte per pixel, or returns null. It uses the
        /// same steps as the image decoder: drop an optional zlib header, inflate with a cap, undo
        /// predictor 12. A size mismatch with the image, a missing stream, an inflate error or
        /// short output gives null.
        /// </summary>
        private byte[] ExtractMaskData(PdfDictionary maskDict, int expectedWidth, int expectedHeight)
        {
            int width = maskDict.Elements.GetInteger("/Width");
            int height = maskDict.Elements.GetInteger("/Height");
            // The mask must match the image pixel for pixel, because the caller pairs mask byte i
            // with pixel i.
            if (width != expectedWidth || height != expectedHeight) return null;

            var stream = maskDict.Stream;
            if (stream == null || stream.Value == null) return null;
            byte[] rawData = stream.Value;

            byte[] compressedPayload;
            if (rawData.Length > 2 && rawData[0] == 0x78 && (rawData[1] == 0x9C || rawData[1] == 0xDA))
            {
                compressedPayload = new byte[rawData.Length - 2];
                Array.Copy(rawData, 2, compressedPayload, 0, compressedPayload.Length);
            }
            else
            {
                compressedPayload = rawData;
            }

            byte[] maskRaw;
            try
            {
                // The mask has one byte per pixel, so inflation is capped at width*height bytes,
                // plus one filter byte per row with predictor 12.
                PdfDictionary inflateParms = maskDict.Elements.GetDictionary("/DecodeParms");
                int filterBytes = inflateParms != null && inflateParms.Elements.GetInteger("/Predictor") == 12 && inflateParms.Elements.GetInteger("/Columns") > 0 ? height : 0;
                // Example: a 100x50 mask with predictor 12 is capped at 5050 bytes, and the
                // predictor step then leaves 5000.
                maskRaw = InflateLimited(compressedPayload, (int)Math.Min(int.MaxValue, (long)width * height + filterBytes));
            }
            catch (Exception ex)
            {
                return null;
            }

            PdfDictionary decodeParms = maskDict.Elements.GetDictionary("/DecodeParms");
            if (decodeParms != null)
            {
                int predictor = decodeParms.Elements.GetInteger("/Predictor");
                int columns = decodeParms.Elements.GetInteger("/Columns");
                if (predictor == 12 && columns > 0)
                {
                    // A mask has a single component, so each row holds width bytes after its
                    // filter byte.
                    maskRaw = ApplyPngPredictor(maskRaw, width, height, 1, columns);
                }
            }

            // Without a predictor the cap already limits the output to width*height, so data that
            // passes here has exactly the length the caller's equality test needs.
            if (maskRaw.Length < width * height) return null;

            return maskRaw;
        }

        /// <summary>
        /// Reverses the PNG filters (None, Sub, Up, Average, Paeth). Each row is a filter-type
        /// byte followed by width*bytesPerPixel bytes, and the result holds the rows without the
        /// filter bytes. The columns argument is not used. If the data is too short for all the
        /// rows, an empty array is returned.
        /// </summary>
        private byte[] ApplyPngPredictor(byte[] data, int width, int height, int bytesPerPixel, int columns)
        {
            // PNG Predictor: тип фильтра задаётся первым байтом каждой строки
            int bytesPerRow = width * bytesPerPixel;
            // The long cast stops the row count product from overflowing before it is compared
            // with the buffer length.
            if (width <= 0 || height <= 0) return data;
            // Every row needs its filter byte plus bytesPerRow data bytes. Example: width 2, three
            // bytes per pixel and height 2 need (6 + 1) * 2 = 14 bytes.
            if (((long)bytesPerRow + 1) * height > data.Length) return new byte[0];
            byte[] result = new byte[bytesPerRow * height];
            for (int row = 0; row < height; row++)
            {
                // Source rows are one byte longer than output rows because of the leading filter
                // byte.
                int srcOffset = row * (bytesPerRow + 1);
                int filter = data[srcOffset];
                int curOffset = row * bytesPerRow;
                for (int i = 0; i < bytesPerRow; i++)
                {
                    // Neighbours are read from already decoded output. A neighbour that falls
                    // before the row start or above the first row counts as 0.
                    int left = i >= bytesPerPixel ? result[curOffset + i - bytesPerPixel] : 0;
                    int up = row > 0 ? result[curOffset - bytesPerRow + i] : 0;
                    int upLeft = (row > 0 && i >= bytesPerPixel) ? result[curOffset - bytesPerRow + i - bytesPerPixel] : 0;
                    // A filter value other than 1 to 4, 0 included, keeps the prediction at 0, so
                    // the bytes are copied unchanged. Sub example: bytes [10, 20, 30, 5, 5, 5] at
                    // three bytes per pixel decode to [10, 20, 30, 15, 25, 35].
                    int pred = 0;
                    if (filter == 1) pred = left;
                    else if (filter == 2) pred = up;
                    else if (filter == 3) pred = (left + up) / 2;
                    else if (filter == 4)
                    {
                        // Paeth estimate: left + up - upLeft, and the neighbour closest to it
                        // wins.
                        int p = left + up - upLeft;
                        int pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - upLeft);
                        // Ties go to left first, then up, then upLeft. For left 10, up 20 and
                        // upLeft 10, p is 20, so up wins with distance 0.
                        pred = (pa <= pb && pa <= pc) ? left : (pb <= pc ? up : upLeft);
                    }
                    // The addition wraps modulo 256 through the byte cast. For example, data 200
                    // plus a predicted 100 gives 44.
                    result[curOffset + i] = (byte)(data[srcOffset + 1 + i] + pred);
                }
            }
            // The output has exactly bytesPerRow * height bytes.
            return result;
        }

        /// <summary>
        /// Inflates raw deflate data but stops after maxLength bytes, so a small stream that would
        /// expand hugely cannot fill memory. Each read asks only for the space that is left, so the
        /// result never exceeds maxLength. The result is shorter when the stream ends first, and an
        /// exception is thrown on corrupt data.
        /// </summary>
        private static byte[] InflateLimited(byte[] compressedPayload, int maxLength)
        {
            using (var compressedStream = new MemoryStream(compressedPayload))
            using (var resultStream = new MemoryStream())
            using (var deflate = new System.IO.Compression.DeflateStream(compressedStream, System.IO.Compression.CompressionMode.Decompress))
            {
                // Example: with maxLength 15050, the first Read asks for 15050 bytes, the smaller
                // of the buffer size and the space left.
                byte[] buffer = new byte[81920];
                int read;
                // The loop ends when the cap is reached or when Read returns 0 at the end of the
                // deflate stream.
                while (resultStream.Length < maxLength &&
                       (read = deflate.Read(buffer, 0, (int)Math.Min(buffer.Length, maxLength - resultStream.Length))) > 0)
                {
                    resultStream.Write(buffer, 0, read);
                }
                // ToArray copies only the bytes written, not the stream's larger internal buffer.
                return resultStream.ToArray();
            }
        }
        /// <summary>
        /// Извлекает число из PdfItem (поддерживает PdfReal и PdfInteger).
        /// </summary>
        private double GetRectNumber(PdfItem pdfItem)
        {
            if (pdfItem is PdfReal real) return real.Value;
            if (pdfItem is PdfInteger intVal) return intVal.Value;
            // Any other item type, such as a reference or a name, reads as 0, so a /Rect or colour
            // entry of that kind becomes 0.
            return 0;
        }
    }
}
