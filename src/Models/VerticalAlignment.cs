/*
 * Vertical alignment choices: top, center or bottom.
 */
namespace PelsaTor.Models
{
    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom
    }
}
