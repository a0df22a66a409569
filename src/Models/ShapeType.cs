namespace PelsaTor.Models
{
    /// <summary>
    /// Типы геометрических фигур для выделения формул и текста
    /// </summary>
    public enum ShapeType
    {
        /// <summary>
        /// Ромб
        /// </summary>
        Diamond,
        
        /// <summary>
        /// Эллипс
        /// </summary>
        Ellipse,
        
        /// <summary>
        /// Прямоугольник со скруглёнными углами
        /// </summary>
        RoundedRectangle,
        
        /// <summary>
        /// Треугольник
        /// </summary>
        Triangle
    }
}
