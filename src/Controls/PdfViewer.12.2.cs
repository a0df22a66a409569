/*
 * Handles text-annotation layout and the inline text editor for the viewer. It measures an
 * annotation's height from its fonts, enters edit mode and rebuilds an annotation's TextLines.
 * Entering edit mode snapshots the annotation's formatting into _currentTextSettings and opens the
 * editor at the zoomed position. TextLines are rebuilt either by wrapping to the bounds width or
 * by splitting on line breaks. For numbered lists, InsertNumberedLine adds a "N. " prefix and then
 * calls RenumberAllLines to rewrite every numbered prefix in sequence; after that the annotation's
 * Text and TextLines are copied back from the editor and the page is re-rendered.
 */
#pragma warning disable CS8632
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PelsaTor.Models;
using Annotation = PelsaTor.Models.Annotation;

namespace PelsaTor.Controls
{
    public partial class PdfViewer : UserControl
    {
        /// <summary>
        /// Pairs a rectangle with the URL string it carries.
        /// </summary>
        private class LinkRect
        {
            public RectangleF Rect { get; set; }
            public string Url { get; set; }
        }

        /// <summary>
        /// Returns 0 for a null annotation or one with no lines. Otherwise the result is line
        /// height × line spacing × line count, using the tallest font among the fragments. Example:
        /// three lines, a measured height of 14 and spacing 1.2 give 14 × 1.2 × 3 = 50.4.
        /// </summary>
        public float ComputeAnnotationHeight(PelsaTor.Models.Annotation ann)
        {
            if (ann == null || ann.TextLines == null || ann.TextLines.Count == 0) return 0;
            float fs = ann.FontSize > 0 ? ann.FontSize : 12f;
            float ls = ann.LineSpacing > 0 ? ann.LineSpacing : 1.2f;

            // Use max font size from fragments for accurate height
            float maxFs = fs;
            // A fragment with no FontSize inherits the annotation's size. Every line is counted at
            // the largest size found, so mixed-size text is never under-measured.
            if (ann.Fragments != null && ann.Fragments.Count > 0)
            {
                foreach (var frag in ann.Fragments)
                {
                    float f = frag.FontSize ?? fs;
                    if (f > maxFs) maxFs = f;
                }
            }

            // Measure in PDF coordinates at actual display scale
            using (var font = new Font(ann.FontName ?? "Arial", maxFs * DisplayScale))
            using (var g = _pictureBox.CreateGraphics())
            {
                // The font is created at maxFs × DisplayScale and measured on the picture box's
                // Graphics, then divided back by DisplayScale to get unscaled units. Example: at
                // DisplayScale 2, a measured height of 28 gives 14.
                float fontHeight = font.GetHeight(g) / DisplayScale;
                return fontHeight * ls * ann.TextLines.Count;
            }
        }

        /// <summary>
        /// A null annotation is ignored. The settings are copied as they are, with no fallbacks, so
        /// a zero FontSize or LineSpacing reaches the editor unchanged.
        /// </summary>
        public void EnterEditMode(Annotation annotation)
        {
            if (annotation == null) return;
            _editingAnnotation = annotation;

            _textEditMode = true;
            _currentTextSettings = new PelsaTor.Models.TextSettings
            {
                FontName = annotation.FontName,
                FontSize = annotation.FontSize,
                Color = annotation.Color,
                Bold = annotation.FontBold,
                Italic = annotation.FontItalic,
                Underline = annotation.FontUnderline,
                CharacterSpacing = annotation.CharacterSpacing,
                Alignment = annotation.TextAlignment,
                LineSpacing = annotation.LineSpacing,
                UseBackground = annotation.UseBackground,
                BackgroundColor = annotation.BackgroundColor,
                UseBorder = annotation.UseBorder,
                BorderColor = annotation.BorderColor,
                BorderWidth = annotation.BorderWidth,
                BorderLeft = annotation.BorderLeft,
                BorderRight = annotation.BorderRight,
                BorderTop = annotation.BorderTop,
                BorderBottom = annotation.BorderBottom,
                LinkDestination = annotation.LinkDestination,
                Text = annotation.Text,
                NumberingEnabled = annotation.NumberingEnabled
            };
            // The editor is placed at the bounds scaled by _zoom, truncated to int. Example: X
            // 100.7 at zoom 1.5 gives 151.
            var pt = new Point((int)(annotation.Bounds.X * _zoom), (int)(annotation.Bounds.Y * _zoom));
            ShowTextEditor(pt);
        }

        /// <summary>
        /// When Text is null or empty, the method returns before touching AutoWrap, so the old
        /// TextLines and wrap flag are kept. Otherwise wrapping uses the annotation's Bounds.Width
        /// as the line limit.
        /// </summary>
        public void UpdateAnnotationTextLines(PelsaTor.Models.Annotation annotation, bool autoWrap)
        {
            if (annotation == null || string.IsNullOrEmpty(annotation.Text)) return;
            annotation.AutoWrap = autoWrap;
            if (autoWrap)
            {
                var maxWidth = annotation.Bounds.Width;
                annotation.TextLines = BuildLinesFromText(annotation.Text, maxWidth,
                    annotation.FontName, annotation.FontSize,
                    annotation.FontBold, annotation.FontItalic, annotation.FontUnderline);
            }
            else
            {
                // Preserve explicit paragraphs and line breaks without wrapping
                annotation.TextLines = annotation.Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList() ?? new List<string>();
            }
        }

        /// <summary>Factory to create typographic StringFormat with trailing-space measurement.</summary>
        private static StringFormat CreateTypographicFormat()
        {
            // The shared GenericTypographic instance is cloned so that adding
            // MeasureTrailingSpaces doesn't change it for other callers. The flag makes trailing
            // spaces count when text is measured.
            var sf = (StringFormat)StringFormat.GenericTypographic.Clone();
            sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            return sf;
        }

        /// <summary>
        /// Runs only when the editor exists and numbering is enabled. The new number is one more
        /// than the current line's number, or else one more than the nearest numbered line above
        /// it, or else 1. Example: the current line "  3. item" yields the prefix "  4. ".
        /// </summary>
        private void InsertNumberedLine()
        {
            if (_textEditor == null) return;
            if (!(_currentTextSettings?.NumberingEnabled ?? false)) return;

            int cursorPos = _textEditor.SelectionStart;
            int currentLine = _textEditor.GetLineFromCharIndex(cursorPos);
            string[] allLines = _textEditor.Lines;

            string currentLineText = currentLine < allLines.Length ? allLines[currentLine] : "";
            string indent = "";
            // Copies the current line's leading spaces and tabs so the new item lines up under it.
            for (int i = 0; i < currentLineText.Length; i++)
            {
                char c = currentLineText[i];
                if (c != ' ' && c != '\t') break;
                indent += c;
            }

            int newNumber = 1;
            // A numbered line means digits, a dot and whitespace after the leading indent is
            // trimmed. "3.x" does not count.
            bool currentIsNumbered = System.Text.RegularExpressions.Regex.IsMatch(currentLineText.TrimStart(), @"^\d+\.\s");
            if (currentIsNumbered)
            {
                var numStr = System.Text.RegularExpressions.Regex.Match(currentLineText.TrimStart(), @"^\d+").Value;
                if (int.TryParse(numStr, out int curNum)) newNumber = curNum + 1;
            }
            else
            {
                for (int i = currentLine - 1; i >= 0; i--)
                {
                    string line = allLines[i].TrimStart();
                    if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\d+\.\s"))
                    {
                        var numStr = System.Text.RegularExpressions.Regex.Match(line, @"^\d+").Value;
                        if (int.TryParse(numStr, out int prevNum)) { newNumber = prevNum + 1; break; }
                    }
                }
            }

            string prefix = indent + $"{newNumber}. ";

            // On a blank line, the whitespace is replaced by the prefix and the caret is placed
            // after it. Otherwise a newline plus the prefix replaces the selection. Example: caret
            // at 10 with prefix "4. " ends up at 10 + 1 + 3 = 14.
            if (string.IsNullOrWhiteSpace(currentLineText))
            {
                int lineStart = _textEditor.GetFirstCharIndexFromLine(currentLine);
                if (lineStart >= 0)
                {
                    int lineLength = currentLineText.Length;
                    _textEditor.Select(lineStart, lineLength);
                    _textEditor.SelectedText = prefix;
                    _textEditor.Select(lineStart + prefix.Length, 0);
                }
            }
            else
            {
                _textEditor.SelectedText = "\n" + prefix;
                int newCursorPos = cursorPos + 1 + prefix.Length;
                _textEditor.Select(newCursorPos, 0);
            }

            // Renumbering afterwards may change the number just inserted to fit the overall
            // sequence.
            RenumberAllLines();

            // Keeps the annotation in step with the editor so the page render shows the new line.
            if (_editingAnnotation != null)
            {
                _editingAnnotation.Text = _textEditor.Text;
                _editingAnnotation.TextLines = _textEditor.Lines.ToList();
                RenderCurrentPage();
            }
        }

        /// <summary>
        /// Numbers every line that begins with "N. " consecutively from 1, across the whole text.
        /// Unnumbered lines are skipped without breaking the count. The pattern is matched on the
        /// untrimmed line, so indented items are left as they are. Example: "5. a", "b", "7. c"
        /// become "1. a", "b", "2. c".
        /// </summary>
        private void RenumberAllLines()
        {
            if (_textEditor == null) return;
            if (!(_currentTextSettings?.NumberingEnabled ?? false)) return;

            int cursorPos = _textEditor.SelectionStart;
            int totalLines = _textEditor.Lines.Length;
            int number = 1;

            for (int i = 0; i < totalLines; i++)
            {
                // The start offset is the sum of the previous lines' lengths plus one break
                // character each. Lines is re-read on every pass because each replacement changes
                // the text.
                int lineStart = _textEditor.Lines.Take(i).Sum(l => l.Length + 1);
                if (lineStart < 0 || _textEditor.Lines[i].Length == 0) continue;

                var match = System.Text.RegularExpressions.Regex.Match(_textEditor.Lines[i], @"^(\d+)\.\s");
                if (!match.Success) continue;

                int prefixStart = lineStart + match.Index;
                int prefixLength = match.Length;

                _textEditor.Select(prefixStart, prefixLength);
                string oldText = _textEditor.SelectedText;
                // The old prefix's font and color are saved and reapplied to the replacement, so
                // the new number keeps the formatting of the one it replaces.
                var oldFont = _textEditor.SelectionFont;
                var oldColor = _textEditor.SelectionColor;

                string newPrefix = $"{number}. ";

                _textEditor.SelectedText = newPrefix;
                _textEditor.Select(prefixStart, newPrefix.Length);
                _textEditor.SelectionFont = oldFont;
                _textEditor.SelectionColor = oldColor;
                _textEditor.Select(prefixStart + newPrefix.Length, 0);

                number++;
            }

            // The saved caret offset is restored without adjusting for prefix-length changes.
            // Example: "9. " becoming "10. " before the caret shifts the text under it by one.
            if (cursorPos <= _textEditor.Text.Length)
                _textEditor.SelectionStart = cursorPos;
            _textEditor.SelectionLength = 0;
        }

        /// <summary>Typographic format — avoids double-space rendering issues.</summary>
        private static readonly StringFormat TypographicFormat = CreateTypographicFormat();

        /// <summary>
        /// Identifies which of the eight edge or corner grips of an annotation is in use, with None
        /// meaning no grip.
        /// </summary>
        private enum AnnotationResizeHandle
        {
            None,
            TopLeft,
            Top,
            TopRight,
            Left,
            Right,
            BottomLeft,
            Bottom,
            BottomRight
        }

        // Win32 struct for per-character formatting (CHARFORMAT2W)
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CHARFORMAT2W
        {
            /// <summary>
            /// The field order and sizes follow the Win32 CHARFORMAT2W layout for sequential
            /// marshalling. szFaceName is a fixed 32-character inline buffer, and cbSize carries
            /// the structure's size.
            /// </summary>
            public int cbSize; public uint dwMask; public uint dwEffects;
            public int yHeight; public int yOffset; public int crTextColor;
            public byte bCharSet; public byte bPitchAndFamily;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szFaceName;
            public ushort wWeight; public short sSpacing; public int crBackColor;
            public int lcid; public int dwReserved; public short sStyle;
            public ushort wKerning; public byte bUnderlineType; public byte bAnimation;
            public byte bRevAuthor; public byte bUnderlineColor;
        }

        /// <summary>
        /// A reduced set of resize directions: the right edge, the bottom edge or the bottom-right
        /// corner, plus None.
        /// </summary>
        private enum ResizeDirection
        {
            None,
            BottomRight,
            Right,
            Bottom
        }

    }
}
