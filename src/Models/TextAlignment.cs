/*
 * Horizontal text alignment choices: left, center or right.
 */
namespace PelsaTor.Models
{
    public enum TextAlignment
    {
        Left,
        Center,
        Right
    }
}
