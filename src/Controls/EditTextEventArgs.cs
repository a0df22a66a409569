/*
 * Wraps an annotation for a text-edit event. The constructor flattens its text and copies its
 * formatting into a new TextSettings. It substitutes "Arial" for a null font name, 12 for a font
 * size that isn't positive, and 1.2 for a line spacing that isn't positive.
 */
using System;
using PelsaTor.Models;

namespace PelsaTor.Controls
{
    public class EditTextEventArgs : EventArgs
    {
        public Annotation Annotation { get; }
        public TextSettings Settings { get; }
        public string FullText { get; }

        public EditTextEventArgs(Annotation ann)
        {
            Annotation = ann;
            // Text takes priority even when it is empty. TextLines are joined with "\n" only when
            // Text is null, and the result is "" only when both are null.
            FullText = ann.Text ?? (ann.TextLines != null ? string.Join("\n", ann.TextLines) : "");
            Settings = new TextSettings
            {
                FontName = ann.FontName ?? "Arial",
                FontSize = ann.FontSize > 0 ? ann.FontSize : 12f,
                Color = ann.Color,
                Bold = ann.FontBold,
                Italic = ann.FontItalic,
                Underline = ann.FontUnderline,
                CharacterSpacing = ann.CharacterSpacing,
                Alignment = ann.TextAlignment,
                LineSpacing = ann.LineSpacing > 0 ? ann.LineSpacing : 1.2f,
                Text = FullText,
                AutoWrap = ann.AutoWrap,
                NumberingEnabled = ann.NumberingEnabled,
                UseBorder = ann.UseBorder,
                BorderColor = ann.BorderColor,
                BorderWidth = ann.BorderWidth,
                BorderLeft = ann.BorderLeft,
                BorderRight = ann.BorderRight,
                BorderTop = ann.BorderTop,
                BorderBottom = ann.BorderBottom,
                BackgroundColor = ann.BackgroundColor,
                UseBackground = ann.UseBackground
            };
        }
    }
}
