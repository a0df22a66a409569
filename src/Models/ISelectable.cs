using System.Drawing;

namespace PelsaTor.Models
{
    /// <summary>
    /// Интерфейс для выделяемых объектов (изображения, формулы, фигуры)
    /// </summary>
    public interface ISelectable
    {
        /// <summary>
        /// Уникальный идентификатор объекта
        /// </summary>
        string Id { get; }
        
        /// <summary>
        /// Границы объекта на странице
        /// </summary>
        RectangleF Bounds { get; set; }
        
        /// <summary>
        /// Номер страницы, на которой находится объект
        /// </summary>
        int PageNumber { get; }
        
        /// <summary>
        /// Тип аннотации объекта
        /// </summary>
        AnnotationType TypeHint { get; }
        
        /// <summary>
        /// Применить новые границы к объекту
        /// </summary>
        void ApplyBounds(RectangleF newBounds);
    }
}
