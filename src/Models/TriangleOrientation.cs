namespace PelsaTor.Models
{
    /// <summary>
    /// Ориентация треугольника
    /// </summary>
    public enum TriangleOrientation
    {
        /// <summary>
        /// Direction the triangle shape points.
        /// </summary>
        Top,
        Bottom,
        Left,
        Right
    }
}
