/*
 * Converts PDF annotation dictionaries read through PdfSharp into the viewer's Annotation models,
 * and pulls raster images out of stamp appearance streams. The text, shape, table and highlight
 * parsers each read /Rect and flip its y axis against the page height so Bounds run top-down. Each
 * takes /NM as the id or makes a new GUID, and reads custom /Diko_* keys with fallbacks for absent
 * or inconsistent values. Image extraction runs from ExtractImageFromStamp through
 * ExtractImageFromXObject, which walks form XObjects to the first decodable image, to
 * ExtractImageData. That method decodes JPEG or deflated samples, undoes PNG predictors with
 * ApplyPngPredictor, merges a soft mask from ExtractMaskData, and re-encodes the pixels as PNG
 * bytes, returning null where it cannot. The parsers read shared state: the shape and highlight
 * parsers read _document.Metadata.DeletedImportedAnnotations, and the text parser reads
 * _stampByPdfRef.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using Newtonsoft.Json;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PelsaTor.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        /// <summary>
        /// Builds a Text annotation from a PDF annotation dictionary, or returns null when
        /// /Contents is empty or /Rect is unusable. Standard keys give text, bounds, font and
        /// colour. Custom /Diko_* keys restore lines, styled fragments, spacing, flags, background
        /// and borders, and each falls back to a default when it is absent or does not agree with
        /// /Contents.
        /// </summary>
        private Annotation ParseTextAnnotation(PdfDictionary annotDict, int pageNumber, PdfSharp.Pdf.Advanced.PdfReference annotRef, double pageHeight)
        {
            // Reads a PDF number stored as either a real or an integer. Any other item, including
            // an indirect reference, reads as 0, so a malformed /Rect entry gives a zero
            // coordinate rather than an exception.
            Func<PdfItem, double> GetNumber = (item) =>
            {
                if (item is PdfReal r) return r.Value;
                if (item is PdfInteger i) return i.Value;
                return 0;
            };

        string contents = annotDict.Elements.GetString("/Contents");
	        contents = StripLinkMarkers(contents);
        // An existing /NM keeps the annotation's identity across loads. Without one, a fresh GUID
        // is made, so the same annotation gets a different id on each parse.
        string id = annotDict.Elements.GetString("/NM");
        string annotationId = !string.IsNullOrEmpty(id) ? id : Guid.NewGuid().ToString();

        
            
            // Пропускаем пустые аннотации
            if (string.IsNullOrEmpty(contents)) return null;

            // /Rect needs at least four entries, ordered left, bottom, right, top in PDF user
            // space; otherwise the annotation is skipped.
            PdfArray rectArray = annotDict.Elements.GetArray("/Rect");
            if (rectArray == null || rectArray.Elements.Count < 4) return null;

            double left = GetNumber(rectArray.Elements[0]);
            double bottom = GetNumber(rectArray.Elements[1]);
            double right = GetNumber(rectArray.Elements[2]);
            double top = GetNumber(rectArray.Elements[3]);

            // PDF: y от низа, в приложении сверху вниз
            float y = (float)(pageHeight - top);
            // Example with pageHeight 792 and /Rect [50 600 250 700]: y = 792 - 700 = 92, x = 50,
            // width = 200 and height = 100.
            float x = (float)left;
            float width = (float)(right - left);
            float height = (float)(top - bottom);
            
            // Извлечение параметров шрифта из /DA
            string fontName = "Arial";
            // These defaults apply when /DA is missing or has no Tf or rg operator: Arial, size 12
            // and black.
            double fontSize = 12;
            Color color = Color.Black;
            
            string da = annotDict.Elements.GetString("/DA");
            if (!string.IsNullOrEmpty(da))
            {
                // Формат: /Helv 12 Tf 0 0 0 rg
                var parts = da.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Operands come before their operator, so each operator looks back at the tokens
                // before it. For "/Helv 12 Tf 0 0.5 1 rg" this gives font Helv, size 12 and colour
                // (0, 127, 255), because (int)(0.5 * 255) truncates to 127. A later occurrence of
                // an operator overrides an earlier one.
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i] == "Tf" && i >= 2)
                    {
                        // If the size does not parse, the previous size is kept, but the token two
                        // places back is still taken as the font name.
                        if (double.TryParse(parts[i - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double size))
                            fontSize = size;
                        if (i >= 2)
                            fontName = parts[i - 2].TrimStart('/');
                    }
                    else if (parts[i] == "rg" && i >= 3)
                    {
                        if (double.TryParse(parts[i - 3], NumberStyles.Float, CultureInfo.InvariantCulture, out double r) &&
                            double.TryParse(parts[i - 2], NumberStyles.Float, CultureInfo.InvariantCulture, out double g) &&
                            double.TryParse(parts[i - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double b))
                        {
                            // rg components are expected in 0..1. Scaling by 255 and truncating
                            // maps 1 to 255, and Color.FromArgb throws for any result outside
                            // 0..255.
                            color = Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
                        }
                    }
                }
            }

            // Извлечение фоновой печати из ссылочного потока /DR_BG
            string backgroundImageId = null;
            // /DR_BG is honoured only as an indirect reference. Its string form is the key into
            // _stampByPdfRef, so that map has to be filled for the current document before text
            // annotations are parsed, or no background image id is set.
            var drBgRef = annotDict.Elements["/DR_BG"] as PdfReference;
            if (drBgRef != null)
            {
                string refKey = drBgRef.ToString();
                if (_stampByPdfRef.TryGetValue(refKey, out string stampId))
                {
                    backgroundImageId = stampId;
                }
            }
            
            // Извлечение метаданных ссылки
            string linkDestination = annotDict.Elements.GetString("/DR_LinkDest");
            
            // Восстанавливаем пользовательские многострочные данные из /Diko_TextLines
            List<string> customTextLines = null;
            // Stored lines are kept only if joining them equals /Contents with all CR and LF
            // removed. For example, lines ["Hello", "World"] match contents "Hello\nWorld",
            // because both reduce to "HelloWorld". Each element is cast to PdfString, and a null
            // value becomes an empty line.
            if (annotDict.Elements.ContainsKey("/Diko_TextLines"))
            {
                var customArray = annotDict.Elements.GetArray("/Diko_TextLines");
                if (customArray != null)
                {
                    customTextLines = customArray.Elements.Select(e => ((PdfString)e).Value ?? "").ToList();
                }
            }

            bool customDataMatches = false;
            if (customTextLines != null && customTextLines.Count > 0)
            {
                string customJoined = string.Concat(customTextLines);
                string normalizedContents = (contents ?? "").Replace("\r", "").Replace("\n", "");
                customDataMatches = (customJoined == normalizedContents);
            }

            // On a mismatch, or when no lines are stored, lines are rebuilt by splitting /Contents
            // on CRLF or LF. "a\r\nb\nc" gives ["a", "b", "c"], and empty entries between
            // consecutive breaks are kept.
            if (!customDataMatches)
            {
                customTextLines = (contents ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
            }

            // Восстанавливаем стилизованные фрагменты из /Diko_Fragments
            List<TextFragment> fragments = null;
            if (annotDict.Elements.ContainsKey("/Diko_Fragments"))
            {
                string fragmentsJson = annotDict.Elements.GetString("/Diko_Fragments");
                if (!string.IsNullOrEmpty(fragmentsJson))
                {
                    // Malformed fragment JSON is swallowed and leaves fragments null, so the
                    // annotation is still returned, just without fragments.
                    try
                    {
                        fragments = JsonConvert.DeserializeObject<List<TextFragment>>(fragmentsJson);
                    }
                    catch (Exception) { }
                }
            }

            // Проверяем совпадение длины и текста фрагментов с данными на листе
            if (fragments != null && fragments.Count > 0)
            {
                // Fragments are dropped unless their concatenated text equals /Contents, with CR
                // and LF removed from both. This way styled runs are never attached to different
                // text.
                string fJoined = string.Concat(fragments.Select(f => f.Text ?? "")).Replace("\r", "").Replace("\n", "");
                string normContents = (contents ?? "").Replace("\r", "").Replace("\n", "");
                if (fJoined != normContents)
                {
                    fragments = null;
                }
            }

            // Восстанавливаем параметры продвинутой типографики
            float cs = 0f;
            // Each typography value keeps its default unless its key is present; character spacing
            // defaults to 0.
            if (annotDict.Elements.ContainsKey("/Diko_CharSpacing"))
                cs = (float)annotDict.Elements.GetReal("/Diko_CharSpacing");

            // The line spacing defaults to 1.2 when /Diko_LineSpacing is absent.
            float ls = 1.2f;
            if (annotDict.Elements.ContainsKey("/Diko_LineSpacing"))
                ls = (float)annotDict.Elements.GetReal("/Diko_LineSpacing");

            // The style and behaviour flags below all default to false and are overwritten only
            // when their key exists.
            bool fBold = false;
            if (annotDict.Elements.ContainsKey("/Diko_FontBold"))
                fBold = annotDict.Elements.GetBoolean("/Diko_FontBold");

            bool fItalic = false;
            if (annotDict.Elements.ContainsKey("/Diko_FontItalic"))
                fItalic = annotDict.Elements.GetBoolean("/Diko_FontItalic");

            bool fUnderline = false;
            if (annotDict.Elements.ContainsKey("/Diko_FontUnderline"))
                fUnderline = annotDict.Elements.GetBoolean("/Diko_FontUnderline");

            bool expGraphics = false;
            if (annotDict.Elements.ContainsKey("/Diko_ExportAsGraphics"))
                expGraphics = annotDict.Elements.GetBoolean("/Diko_ExportAsGraphics");

            bool aWrap = false;
            if (annotDict.Elements.ContainsKey("/Diko_AutoWrap"))
                aWrap = annotDict.Elements.GetBoolean("/Diko_AutoWrap");

            bool nEnabled = false;
            if (annotDict.Elements.ContainsKey("/Diko_NumberingEnabled"))
                nEnabled = annotDict.Elements.GetBoolean("/Diko_NumberingEnabled");

            // Фон и рамки
            bool useBg = annotDict.Elements.GetBoolean("/Diko_UseBackground");
            Color bgColor = Color.Transparent;
            // The background colour is read only when /Diko_UseBackground is set, scaling RGB
            // components from 0..1 to 0..255. It stays transparent when the flag is off or the
            // array has fewer than three entries.
            if (useBg)
            {
                var bgArr = annotDict.Elements.GetArray("/Diko_BackgroundColor");
                if (bgArr != null && bgArr.Elements.Count >= 3)
                {
                    bgColor = Color.FromArgb(
                        (int)(GetRectNumber(bgArr.Elements[0]) * 255),
                        (int)(GetRectNumber(bgArr.Elements[1]) * 255),
                        (int)(GetRectNumber(bgArr.Elements[2]) * 255));
                }
            }

            bool useBorder = annotDict.Elements.GetBoolean("/Diko_UseBorder");
            float borderWidth = 0f;
            Color borderColor = Color.Black;
            bool bTop = false, bBot = false, bLeft = false, bRight = false;

            // Border width, colour and the four side flags are read only when /Diko_UseBorder is
            // set. When it is not, the width is 0 and every side is off, whatever the dictionary
            // holds.
            if (useBorder)
            {
                borderWidth = (float)annotDict.Elements.GetReal("/Diko_BorderWidth");
                var bcArr = annotDict.Elements.GetArray("/Diko_BorderColor");
                if (bcArr != null && bcArr.Elements.Count >= 3)
                {
                    borderColor = Color.FromArgb(
                        (int)(GetRectNumber(bcArr.Elements[0]) * 255),
                        (int)(GetRectNumber(bcArr.Elements[1]) * 255),
                        (int)(GetRectNumber(bcArr.Elements[2]) * 255));
                }
                bTop = annotDict.Elements.GetBoolean("/Diko_BorderTop");
                bBot = annotDict.Elements.GetBoolean("/Diko_BorderBottom");
                bLeft = annotDict.Elements.GetBoolean("/Diko_BorderLeft");
                bRight = annotDict.Elements.GetBoolean("/Diko_BorderRight");
            }

            // Выравнивание текста
            TextAlignment alignment = TextAlignment.Left;
            // Alignment is stored as an integer: 1 means Center, 2 means Right, and any other
            // value means Left.
            if (annotDict.Elements.ContainsKey("/Diko_TextAlignment"))
            {
                int align = annotDict.Elements.GetInteger("/Diko_TextAlignment");
                if (align == 1) alignment = TextAlignment.Center;
                else if (align == 2) alignment = TextAlignment.Right;
            }

            // CreatedAt is the time of parsing, not a value from the PDF. TextLines is non-null
            // here because it was either validated or rebuilt from /Contents, while Fragments may
            // be null.
            return new Annotation
            {
                Id = annotationId,
                PageNumber = pageNumber,
                Type = AnnotationType.Text,
                Text = contents,
                Bounds = new RectangleF(x, y, width, height),
                Color = color,
                FontName = fontName,
                FontSize = (float)fontSize,
                TextAlignment = alignment,
                BackgroundImageIds = backgroundImageId != null ? new List<string> { backgroundImageId } : new List<string>(),
                CreatedAt = DateTime.Now,
                LinkDestination = linkDestination,
                TextLines = customTextLines,
                CharacterSpacing = cs,
                LineSpacing = ls,
                FontBold = fBold,
                FontItalic = fItalic,
                FontUnderline = fUnderline,
                ExportAsGraphics = expGraphics,
                AutoWrap = aWrap,
                NumberingEnabled = nEnabled,
                UseBackground = useBg,
                BackgroundColor = bgColor,
                UseBorder = useBorder,
                BorderWidth = borderWidth,
                BorderColor = borderColor,
                BorderTop = bTop,
                BorderBottom = bBot,
                BorderLeft = bLeft,
                BorderRight = bRight,
                Fragments = fragments
            };
        }

        /// <summary>
        /// Builds a Shape annotation from /Rect, /C and /Diko_* keys. It returns null for a missing
        /// or short /Rect, or when the id is in the document's deleted-imported list, so an
        /// annotation recorded as deleted is not recreated.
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
            // This is the same y flip as in the text parser: a top of 700 on a page 792 high puts
            // Bounds.Y at 92.
            float y = (float)(pageHeight - top);
            float width = (float)(right - left);
            float height = (float)(top - bottom);
            RectangleF bounds = new RectangleF(x, y, width, height);

            // ID
            string nm = annotDict.Elements.GetString("/NM");
            string annotationId = !string.IsNullOrEmpty(nm) ? nm : Guid.NewGuid().ToString();

            // The check runs after the id is resolved, so it can only match annotations that carry
            // an /NM; a GUID made just above is never in the list.
            if (_document.Metadata.DeletedImportedAnnotations.Contains(annotationId))
                return null;

            // Цвет
            Color color = Color.Black;
            PdfArray cArray = annotDict.Elements.GetArray("/C");
            if (cArray != null && cArray.Elements.Count >= 3)
            {
                double r = GetRectNumber(cArray.Elements[0]);
                double g = GetRectNumber(cArray.Elements[1]);
                double b = GetRectNumber(cArray.Elements[2]);
                // Stroke colour components in 0..1 are scaled to 0..255 and truncated. The colour
                // stays black when /C is missing or has fewer than three entries.
                color = Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
            }

            // Тип фигуры
            ShapeType shapeType = ShapeType.Diamond;
            // The shape type may be stored as a PDF name or as a string. Name values carry a
            // leading slash, which is trimmed before the case-sensitive Enum.TryParse. A missing
            // or unknown value gives Diamond.
            var shapeTypeObj = annotDict.Elements["/Diko_ShapeType"];
            string shapeTypeStr = (shapeTypeObj is PdfName pn) ? pn.Value : annotDict.Elements.GetString("/Diko_ShapeType");
            if (!string.IsNullOrEmpty(shapeTypeStr))
            {
                if (!Enum.TryParse(shapeTypeStr.TrimStart('/'), out shapeType))
                {
                    shapeType = ShapeType.Diamond;
                }
            }

            // Параметры
            bool isFilled = annotDict.Elements.GetBoolean("/Diko_IsFilled");
            // Fill opacity, line width and corner radius are read without presence checks, so the
            // values for absent keys are whatever PdfSharp's accessors return.
            int fillOpacity = annotDict.Elements.GetInteger("/Diko_FillOpacity");
            float lineWidth = (float)annotDict.Elements.GetReal("/Diko_LineWidth");
            float cornerRadius = (float)annotDict.Elements.GetReal("/Diko_CornerRadius");

            TriangleOrientation triOrientation = TriangleOrientation.Top;
            var triangleOrientationObj = annotDict.Elements["/Diko_TriangleOrientation"];
            string triangleOrientationStr = (triangleOrientationObj is PdfName tn) ? tn.Value : annotDict.Elements.GetString("/Diko_TriangleOrientation");
            if (!string.IsNullOrEmpty(triangleOrientationStr))
            {
                // Unlike the shape type, a failed parse is not reset here. Enum.TryParse sets the
                // out value to the enum's zero value, while a missing key keeps Top.
                Enum.TryParse(triangleOrientationStr.TrimStart('/'), out triOrientation);
            }

            string text = annotDict.Elements.GetString("/Diko_Text");

            // Сборка
            var shapeAnnot = new Annotation
            {
                Id = annotationId,
                PageNumber = pageNumber,
                Bounds = bounds,
                Color = color,
                Type = AnnotationType.Shape,
                ShapeType = shapeType,
                IsFilled = isFilled,
                FillOpacity = fillOpacity,
                LineWidth = lineWidth,
                CornerRadius = cornerRadius,
                TriangleOrientation = triOrientation,
                Text = text,
                CreatedAt = DateTime.Now,
                IsImportedFromPdf = true
            };

            return shapeAnnot;
        }

        /// <summary>
        /// Rebuilds a Table annotation entirely from the JSON in /Diko_TableDataJson. It needs, in
        /// order: the key, non-empty JSON, a successful non-null deserialisation and a usable
        /// /Rect. Any failure along the way returns null.
        /// </summary>
        private Annotation ParseTableAnnotation(PdfDictionary annotDict, int pageNumber, double pageHeight)
        {
            if (!annotDict.Elements.ContainsKey("/Diko_TableDataJson"))
                return null;

            string tableDataJson = annotDict.Elements.GetString("/Diko_TableDataJson");
            if (string.IsNullOrEmpty(tableDataJson))
                return null;

            PelsaTor.Models.TableData tableData;
            try
            {
                tableData = Newtonsoft.Json.JsonConvert.DeserializeObject<PelsaTor.Models.TableData>(tableDataJson);
            }
            catch (Exception)
            {
                return null;
            }

            if (tableData == null)
                return null;

            PdfArray rectArray = annotDict.Elements.GetArray("/Rect");
            if (rectArray == null || rectArray.Elements.Count < 4)
                return null;

            double left = GetRectNumber(rectArray.Elements[0]);
            double bottom = GetRectNumber(rectArray.Elements[1]);
            double right = GetRectNumber(rectArray.Elements[2]);
            double top = GetRectNumber(rectArray.Elements[3]);

            float x = (float)left;
            // The y axis is flipped against the page height, exactly as in the other parsers.
            float y = (float)(pageHeight - top);
            float width = (float)(right - left);
            float height = (float)(top - bottom);

            string nm = annotDict.Elements.GetString("/NM");
            // The id is resolved only after every validation has passed, so a rejected table never
            // consumes a GUID.
            string annotationId = !string.IsNullOrEmpty(nm) ? nm : Guid.NewGuid().ToString();

            return new Annotation
            {
                Id = annotationId,
                PageNumber = pageNumber,
                Type = AnnotationType.Table,
                TableData = tableData,
                Bounds = new RectangleF(x, y, width, height),
                CreatedAt = DateTime.Now,
                IsImportedFromPdf = true
            };
        }

        /// <summary>
        /// Builds a Highlight annotation. The stored /Rect is treated as including half the border
        /// width on every side, so that half-width is taken off each edge to recover the inner
        /// bounds.
        /// </summary>
        private Annotation ParseHighlightAnnotation(PdfDictionary annotDict, int pageNumber, double pageHeight)
        {
            PdfArray rectArray = annotDict.Elements.GetArray("/Rect");
            if (rectArray == null || rectArray.Elements.Count < 4) return null;

            double rXmin = GetRectNumber(rectArray.Elements[0]);
            double rYmin = GetRectNumber(rectArray.Elements[1]);
            double rXmax = GetRectNumber(rectArray.Elements[2]);
            double rYmax = GetRectNumber(rectArray.Elements[3]);

            // Восстанавливаем исходные рамки (вычитаем паддинги рамки)
            double padding = annotDict.Elements.GetReal("/Diko_BorderWidth");
            // Example with /Rect [100 200 300 260], border width 4 and page height 800: halfBorder
            // = 2, x = 102, y = 800 - 260 + 2 = 542, width = 196 and height = 56. The subtraction
            // happens even when /Diko_UseBorder is false.
            double halfBorder = padding / 2.0;

            float x = (float)(rXmin + halfBorder);
            float y = (float)(pageHeight - rYmax + halfBorder);
            float width = (float)(rXmax - rXmin - 2 * halfBorder);
            float height = (float)(rYmax - rYmin - 2 * halfBorder);
            
            RectangleF bounds = new RectangleF(x, y, width, height);

            var nm = annotDict.Elements.GetString("/NM");
            string annotationId = !string.IsNullOrEmpty(nm) ? nm : Guid.NewGuid().ToString();
            
            // The deleted-imported check matches only ids that came from /NM, because a newly made
            // GUID cannot be in the list.
            if (_document.Metadata.DeletedImportedAnnotations.Contains(annotationId))
                return null;
            
            Color color = Color.Black;
            PdfArray cArray = annotDict.Elements.GetArray("/C");
            if (cArray != null && cArray.Elements.Count >= 3)
            {
                double r = GetRectNumber(cArray.Elements[0]);
                double g = GetRectNumber(cArray.Elements[1]);
                double b = GetRectNumber(cArray.Elements[2]);
                color = Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
            }
            
            // Opacity is read as a plain integer with no range check.
            int opacity = annotDict.Elements.GetInteger("/Diko_Opacity");
            
            // Граница
            bool useBorder = annotDict.Elements.GetBoolean("/Diko_UseBorder");
            bool bTop = false, bBot = false, bLeft = false, bRight = false;
            float borderWidth = 0f;
            Color borderColor = Color.Black;
            DashStyle dashStyle = DashStyle.Solid;

            if (useBorder)
            {
                bTop = annotDict.Elements.GetBoolean("/Diko_BorderTop");
                bBot = annotDict.Elements.GetBoolean("/Diko_BorderBottom");
                bLeft = annotDict.Elements.GetBoolean("/Diko_BorderLeft");
                bRight = annotDict.Elements.GetBoolean("/Diko_BorderRight");
                // The border width reuses the value subtracted from the rect above, so the bounds
                // and the drawn border stay consistent.
                borderWidth = (float)padding;
                
                PdfArray bcArray = annotDict.Elements.GetArray("/Diko_BorderColor");
                if (bcArray != null && bcArray.Elements.Count >= 3)
                {
                    double r = GetRectNumber(bcArray.Elements[0]);
                    double g = GetRectNumber(bcArray.Elements[1]);
                    double b = GetRectNumber(bcArray.Elements[2]);
                    borderColor = Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
                }
                
                string dsStr = annotDict.Elements.GetString("/Diko_BorderDashStyle");
                if (!string.IsNullOrEmpty(dsStr))
                {
                    // Dash style names are parsed case-sensitively after a leading slash is
                    // trimmed. A failed parse leaves DashStyle's zero value, which is Solid.
                    Enum.TryParse(dsStr.TrimStart('/'), out dashStyle);
                }
            }

            return new Annotation
            {
                Id = annotationId,
                PageNumber = pageNumber,
                Bounds = bounds,
                Color = color,
                Type = AnnotationType.Highlight,
                Opacity = opacity,
                UseBorder = useBorder,
                BorderTop = bTop, BorderBottom = bBot, BorderLeft = bLeft, BorderRight = bRight,
                BorderWidth = borderWidth,
                BorderColor = borderColor,
                BorderDashStyle = dashStyle,
                CreatedAt = DateTime.Now,
                IsImportedFromPdf = true
            };
        }
            
        /// <summary>
        /// Returns the first raster image found in the stamp's normal appearance (/AP /N) as PNG
        /// bytes. Returns null when the appearance dictionary or its /N entry is missing.
        /// </summary>
        private byte[] ExtractImageFromStamp(PdfDictionary annotDict)
        {
            var apDict = annotDict.Elements.GetDictionary("/AP");
            if (apDict == null) return null;

            var nItem = apDict.Elements["/N"];
            if (nItem == null) return null;

            return ExtractImageFromXObject(nItem);
        }



        /// <summary>
        /// Resolves an XObject given directly or by reference. Image XObjects are decoded. Form
        /// XObjects are searched depth-first through /Resources /XObject, and the first child that
        /// yields bytes wins, so if one child fails to decode its siblings are still tried.
        /// </summary>
        private byte[] ExtractImageFromXObject(PdfItem xobjItem)
        {
            PdfDictionary xobjDict = null;
            if (xobjItem is PdfReference r)
                xobjDict = r.Value as PdfDictionary;
            else if (xobjItem is PdfDictionary d)
                xobjDict = d;

            if (xobjDict == null) return null;

            string subType = xobjDict.Elements.GetString("/Subtype");
            if (subType == "/Image")
            {
                return ExtractImageData(xobjDict);
            }
            else if (subType == "/Form")
            {
                var res = xobjDict.Elements.GetDictionary("/Resources");
                if (res != null)
                {
                    var xobjs = res.Elements.GetDictionary("/XObject");
                    if (xobjs != null)
                    {
                        foreach (var childItem in xobjs.Elements.Values)
                        {
                            var img = ExtractImageFromXObject(childItem);
                            if (img != null) return img;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Decodes a PDF image XObject into PNG bytes, or returns null when it cannot. JPEG streams
        /// are re-encoded directly. Other streams are inflated, passed through the predictor,
        /// length-checked, converted to BGR or BGRA with an optional soft mask, and copied row by
        /// row into a GDI+ bitmap.
        /// </summary>
        private byte[] ExtractImageData(PdfDictionary imgDict)
        {
            int width = imgDict.Elements.GetInteger("/Width");
            int height = imgDict.Elements.GetInteger("/Height");
            int bpc = imgDict.Elements.GetInteger("/BitsPerComponent");
            // The width * height * 4 product is computed in long, so an oversized image is
            // rejected before any 32-bit buffer size can overflow. This bound also covers every
            // later width * height * channels product.
            if (width <= 0 || height <= 0 || (long)width * height * 4 > int.MaxValue)
            {
                return null;
            }
            var csItem = imgDict.Elements["/ColorSpace"];
            
            string csName = null;
            // The colour space may be a name, or an array whose first element names the family,
            // such as /ICCBased or /Indexed.
            if (csItem is PdfName pn)
            {
                csName = pn.Value;
            }
            else if (csItem is PdfArray arr && arr.Elements.Count > 0)
            {
                if (arr.Elements[0] is PdfName pnm) csName = pnm.Value;
            }

            // The channel count drives every later step. Unlisted spaces, including ICC-based
            // ones, are assumed to have three channels. /Indexed counts as one only when bits per
            // component is 1. BitsPerComponent is used for nothing else, so each sample is read as
            // one byte.
            int channels = 3;
            if (csName == "/DeviceGray") channels = 1;
            else if (csName == "/DeviceRGB") channels = 3;
            else if (csName == "/DeviceCMYK") channels = 4;
            else if (bpc == 1 && csName == "/Indexed") channels = 1;

            var stream = imgDict.Stream;
            if (stream == null || stream.Value == null) return null;

            byte[] pdfData = stream.Value;

            var filterItem = imgDict.Elements["/Filter"];
            string filterName = null;
            // Only the first filter in a filter array is considered.
            if (filterItem is PdfName fn)
            {
                filterName = fn.Value;
            }
            else if (filterItem is PdfArray fa && fa.Elements.Count > 0)
            {
                if (fa.Elements[0] is PdfName fan) filterName = fan.Value;
            }

            // JPEG data is a complete image in itself, so it is only re-encoded as PNG.
            if (filterName == "/DCTDecode")
            {
                // Any failure decoding the JPEG or re-encoding it as PNG yields null.
                try
                {
                    using (var jpgStream = new MemoryStream(pdfData))
                    using (var jpgBmp = new Bitmap(jpgStream))
                    using (var pngStream = new MemoryStream())
                    {
                        jpgBmp.Save(pngStream, ImageFormat.Png);
                        return pngStream.ToArray();
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }

            byte[] compressedData;
            // A two-byte zlib header is removed when present, because DeflateStream reads raw
            // deflate data only.
            if (pdfData.Length > 2 && pdfData[0] == 0x78 && (pdfData[1] == 0x9C || pdfData[1] == 0xDA))
            {
                compressedData = new byte[pdfData.Length - 2];
                Array.Copy(pdfData, 2, compressedData, 0, compressedData.Length);
            }
            else
            {
                compressedData = pdfData;
            }

            // When no filter is named, the stream bytes are used directly as samples. Any named
            // filter other than /DCTDecode is inflated with DeflateStream, and a failure to
            // inflate returns null.
            byte[] rawData = pdfData;
            if (filterName != null)
            {
                try
                {
                    using (var inStream = new MemoryStream(compressedData))
                    using (var outStream = new MemoryStream())
                    using (var dfStream = new DeflateStream(inStream, CompressionMode.Decompress))
                    {
                        dfStream.CopyTo(outStream);
                        rawData = outStream.ToArray();
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }

            var decodeParms = imgDict.Elements.GetDictionary("/DecodeParms");
            if (decodeParms != null)
            {
                int predictor = decodeParms.Elements.GetInteger("/Predictor");
                int columns = decodeParms.Elements.GetInteger("/Columns");
                // The predictor pass runs only when /Predictor equals 12
                // and /Columns is positive.
                if (predictor == 12 && columns > 0)
                {
                    // Each row is undone using its own filter byte. columns is the pixel count per
                    // row and is multiplied by the channel count inside ApplyPngPredictor.
                    rawData = ApplyPngPredictor(rawData, width, height, channels, columns);
                }
            }

            int pixelCount = width * height;
            int expectedRawLength = pixelCount * channels;
            // Short data is rejected so the pixel loops below never read past the buffer. For
            // example, a 10x10 RGB image needs at least 300 bytes; extra bytes beyond that are
            // ignored.
            if (rawData.Length < expectedRawLength)
            {
                return null;
            }

            byte[] pixelData;
            PixelFormat gdiFormat;

            // A soft mask, given inline or by reference, is applied only when ExtractMaskData
            // returns exactly one byte per pixel. Otherwise the image is built opaque, without the
            // mask.
            var sMaskItem = imgDict.Elements["/SMask"];
            if (sMaskItem != null)
            {
                PdfDictionary maskDict = null;
                if (sMaskItem is PdfReference refSMask)
                    maskDict = refSMask.Value as PdfDictionary;
                else if (sMaskItem is PdfDictionary dictSMask)
                    maskDict = dictSMask;

                byte[] alphaData = (maskDict != null) ? ExtractMaskData(maskDict, width, height) : null;
                if (alphaData != null && alphaData.Length == width * height)
                {
                    pixelData = new byte[pixelCount * 4];
                    // Each source pixel becomes BGRA, the byte order GDI+ uses for
                    // Format32bppArgb. Gray repeats its single sample in all three colour slots.
                    // CMYK uses R = (255 - C)(255 - K) / 255, and likewise for G and B, so C=0,
                    // M=255, Y=255, K=0 gives pure red.
                    for (int i = 0; i < pixelCount; i++)
                    {
                        int offset = i * channels;
                        byte v0 = rawData[offset];
                        byte v1 = channels > 1 ? rawData[offset + 1] : v0;
                        byte v2 = channels > 1 ? rawData[offset + 2] : v0;
                        if (channels == 4)
                        {
                            int k = rawData[offset + 3];
                            v0 = (byte)((255 - v0) * (255 - k) / 255);
                            v1 = (byte)((255 - v1) * (255 - k) / 255);
                            v2 = (byte)((255 - v2) * (255 - k) / 255);
                        }
                        byte alpha = alphaData[i];

                        int outOffset = i * 4;
                        pixelData[outOffset + 0] = v2;
                        pixelData[outOffset + 1] = v1;
                        pixelData[outOffset + 2] = v0;
                        pixelData[outOffset + 3] = alpha;
                    }
                    gdiFormat = PixelFormat.Format32bppArgb;
                }
                else
                {
                    pixelData = null;
                    gdiFormat = PixelFormat.Format24bppRgb;
                }
            }
            else
            {
                pixelData = null;
                gdiFormat = PixelFormat.Format24bppRgb;
            }

            if (pixelData == null)
            {
                // Without a mask, RGB samples are swapped in place to the BGR order of
                // Format24bppRgb, so the bytes 255 0 0 (red) become 0 0 255.
                if (channels == 3)
                {
                    for (int i = 0; i + 2 < rawData.Length; i += 3)
                    {
                        byte r = rawData[i];
                        byte b = rawData[i + 2];
                        rawData[i] = b;
                        rawData[i + 2] = r;
                    }
                    pixelData = rawData;
                    gdiFormat = PixelFormat.Format24bppRgb;
                }
                else if (channels == 4)
                {
                    // CMYK is converted in place to BGRA with full alpha. Four input bytes map to
                    // four output bytes, so the buffer keeps its size.
                    for (int i = 0; i + 3 < rawData.Length; i += 4)
                    {
                        byte c = rawData[i];
                        byte m = rawData[i + 1];
                        byte y = rawData[i + 2];
                        byte k = rawData[i + 3];

                        rawData[i] = (byte)((255 - y) * (255 - k) / 255);
                        rawData[i + 1] = (byte)((255 - m) * (255 - k) / 255);
                        rawData[i + 2] = (byte)((255 - c) * (255 - k) / 255);
                        rawData[i + 3] = 255;
                    }
                    pixelData = rawData;
                    gdiFormat = PixelFormat.Format32bppArgb;
                }
                else if (channels == 1)
                {
                    // Gray is expanded to three equal bytes per pixel, because the bitmap is
                    // created as 24-bit RGB.
                    byte[] rgbData = new byte[width * height * 3];
                    for (int i = 0; i < pixelCount; i++)
                    {
                        byte gray = rawData[i];
                        int offset = i * 3;
                        rgbData[offset] = gray;
                        rgbData[offset + 1] = gray;
                        rgbData[offset + 2] = gray;
                    }
                    pixelData = rgbData;
                    gdiFormat = PixelFormat.Format24bppRgb;
                }
                else
                {
                    return null;
                }
            }

            // GDI+ pads each bitmap row up to a four-byte Stride, so the tightly packed buffer is
            // copied one row at a time. A 5-pixel-wide 24-bit image has 15 bytes per row in
            // pixelData but a Stride of 16.
            using (Bitmap bmp = new Bitmap(width, height, gdiFormat))
            {
                BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, gdiFormat);
                try
                {
                    int rowBytes = width * (gdiFormat == PixelFormat.Format32bppArgb ? 4 : 3);
                    for (int row = 0; row < height; row++)
                    {
                        Marshal.Copy(pixelData, row * rowBytes, bmpData.Scan0 + row * bmpData.Stride, rowBytes);
                    }
                }
                finally
                {
                    // UnlockBits sits in finally so the locked bits are released even if a copy
                    // throws.
                    bmp.UnlockBits(bmpData);
                }

                using (MemoryStream msOut = new MemoryStream())
                {
                    bmp.Save(msOut, ImageFormat.Png);
                    return msOut.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads a soft-mask image as one byte per pixel. Its width and height must match the
        /// parent image exactly, and its stream is always treated as deflate data. Returns null on
        /// any mismatch or decode failure.
        /// </summary>
        private byte[] ExtractMaskData(PdfDictionary maskDict, int expectedWidth, int expectedHeight)
        {
            int width = maskDict.Elements.GetInteger("/Width");
            int height = maskDict.Elements.GetInteger("/Height");

            if (width != expectedWidth || height != expectedHeight)
            {
                return null;
            }

            if (width <= 0 || height <= 0 || (long)width * height > int.MaxValue)
            {
                return null;
            }

            var stream = maskDict.Stream;
            if (stream == null || stream.Value == null) return null;

            byte[] pdfData = stream.Value;
            byte[] compressedData;
            if (pdfData.Length > 2 && pdfData[0] == 0x78 && (pdfData[1] == 0x9C || pdfData[1] == 0xDA))
            {
                compressedData = new byte[pdfData.Length - 2];
                Array.Copy(pdfData, 2, compressedData, 0, compressedData.Length);
            }
            else
            {
                compressedData = pdfData;
            }

            byte[] rawData;
            try
            {
                using (var inStream = new MemoryStream(compressedData))
                using (var outStream = new MemoryStream())
                using (var dfStream = new DeflateStream(inStream, CompressionMode.Decompress))
                {
                    dfStream.CopyTo(outStream);
                    rawData = outStream.ToArray();
                }
            }
            catch (Exception)
            {
                return null;
            }

            var decodeParms = maskDict.Elements.GetDictionary("/DecodeParms");
            if (decodeParms != null)
            {
                int predictor = decodeParms.Elements.GetInteger("/Predictor");
                int columns = decodeParms.Elements.GetInteger("/Columns");
                if (predictor == 12 && columns > 0)
                {
                    // The mask has a single channel, so the predictor runs with one byte per
                    // pixel.
                    rawData = ApplyPngPredictor(rawData, width, height, 1, columns);
                }
            }

            // A buffer longer than width * height is returned as is; the caller then drops it
            // because it does not hold exactly one byte per pixel.
            if (rawData.Length < width * height)
            {
                return null;
            }

            return rawData;
        }

        /// <summary>
        /// Reverses PNG row filters. Each input row is one filter byte followed by columns *
        /// bytesPerPixel bytes, and the output drops the filter bytes. width enters only the guard;
        /// the row length comes from columns.
        /// </summary>
        private byte[] ApplyPngPredictor(byte[] data, int width, int height, int bytesPerPixel, int columns)
        {
            // If there is less data than (columns * bytesPerPixel + 1) * height, the data is
            // returned untouched rather than read past its end.
            if (width <= 0 || height <= 0 || bytesPerPixel <= 0 ||
                ((long)columns * bytesPerPixel + 1) * height > data.Length)
            {
                return data;
            }

            int bytesPerRow = columns * bytesPerPixel;
            byte[] result = new byte[bytesPerRow * height];

            for (int row = 0; row < height; row++)
            {
                // Each stored row starts with one filter-type byte, which is not copied to the
                // result.
                int inRowOffset = row * (bytesPerRow + 1);
                int curRowOffset = row * bytesPerRow;
                // prevRowOffset is negative on row 0, but it is read only when row > 0.
                int prevRowOffset = curRowOffset - bytesPerRow;
                byte filterType = data[inRowOffset];

                for (int i = 0; i < bytesPerRow; i++)
                {
                    int raw = data[inRowOffset + 1 + i];
                    int left = i >= bytesPerPixel ? result[curRowOffset + i - bytesPerPixel] : 0;
                    int up = row > 0 ? result[prevRowOffset + i] : 0;
                    int upLeft = (row > 0 && i >= bytesPerPixel) ? result[prevRowOffset + i - bytesPerPixel] : 0;
                    int value;
                    switch (filterType)
                    {
                        // Sub adds the reconstructed byte one pixel to the left. With 3 bytes per
                        // pixel, raw 10 20 30 5 5 5 becomes 10 20 30 15 25 35. Sums wrap modulo
                        // 256 through the byte cast, so 200 + 100 stores 44.
                        case 1: value = raw + left; break;
                        case 2: value = raw + up; break;
                        // Average uses integer division: with left 7 and up 4, (7 + 4) / 2 = 5 is
                        // added.
                        case 3: value = raw + (left + up) / 2; break;
                        // Paeth adds whichever of left, up and up-left is closest to left + up -
                        // upLeft, preferring left, then up, on ties. With left 10, up 20 and
                        // upLeft 15, the estimate is 15 and the distances are 5, 5 and 0, so
                        // upLeft is added.
                        case 4:
                            int p = left + up - upLeft;
                            int pa = Math.Abs(p - left);
                            int pb = Math.Abs(p - up);
                            int pc = Math.Abs(p - upLeft);
                            value = raw + ((pa <= pb && pa <= pc) ? left : (pb <= pc ? up : upLeft));
                            break;
                        // Filter 0 and any unknown filter value copy the byte unchanged.
                        default: value = raw; break;
                    }
                    result[curRowOffset + i] = (byte)value;
                }
            }

            return result;
        }

        /// <summary>
        /// Shared number reader for /Rect and colour arrays, using the same rule as the local
        /// GetNumber in the text parser: a real or an integer gives its value, and anything else
        /// gives 0.
        /// </summary>
        private double GetRectNumber(PdfItem pdfItem)
        {
            if (pdfItem is PdfReal r) return r.Value;
            if (pdfItem is PdfInteger i) return i.Value;
            return 0;
        }
    }
}
