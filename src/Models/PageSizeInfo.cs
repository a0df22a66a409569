namespace PelsaTor.Models
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// Информация о размере страницы
    /// </summary>
    public class PageSizeInfo
    {
        /// <summary>
        /// Номер страницы
        /// </summary>
        public int PageNumber { get; set; }

        /// <summary>
        /// Ширина страницы
        /// </summary>
        public float Width { get; set; }

        /// <summary>
        /// Высота страницы
        /// </summary>
        public float Height { get; set; }

        /// <summary>
        /// Признак расположения в альбомном режиме
        /// </summary>
        [JsonIgnore]
        public bool IsLandscape => Width > Height;
    }
}
