/*
 * Lists annotation kinds, from highlights and notes to formulas, pen strokes and tables.
 */
namespace PelsaTor.Models
{
    public enum AnnotationType
    {
        Highlight,
        Note,
        Text,
        Underline,
        Line,
        Image,
        Watermark,
        Shape,
        Formula,
        ChemFormula,
        PenStroke,
        Table
    }
}
