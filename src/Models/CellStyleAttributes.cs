/*
 * Bit flags naming cell style parts; values combine with bitwise OR, and All sets all five bits.
 */
using System.Drawing;

namespace PelsaTor.Models
{
    [System.Flags]
    public enum CellStyleAttributes
    {
        None = 0,
        Alignment = 1 << 0,
        BackgroundColor = 1 << 1,
        TextColor = 1 << 2,
        Font = 1 << 3,
        Format = 1 << 4,
        All = Alignment | BackgroundColor | TextColor | Font | Format
    }
}
