/*
 * Two-way vertical placement choice, top or bottom, with no center.
 */
namespace PelsaTor.Models
{
    public enum VerticalPosition
    {
        Top,
        Bottom
    }
}
