using System;
using System.Collections.Generic;
using System.Drawing;

namespace PelsaTor.Models
{
    /// <summary>
    /// Данные о распознанном слове
    /// </summary>
    public class OcrWord
    {
        public string Text { get; set; }
        public RectangleF Bounds { get; set; }
        public float Confidence { get; set; }
    }

    /// <summary>
    /// Данные о распознанной странице
    /// </summary>
    public class OcrPageData
    {
        public int PageNumber { get; set; }
        public List<OcrWord> Words { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Данные об OCR-распознавании всего документа
    /// </summary>
    public class OcrDocumentData
    {
        public string DocumentPath { get; set; }
        public List<OcrPageData> Pages { get; set; }
    }

    /// <summary>
    /// Результат поиска по OCR-тексту
    /// </summary>
    public class OcrSearchResult
    {
        public int PageNumber { get; set; }
        public OcrWord Word { get; set; }
        public RectangleF Bounds { get; set; }
        public bool IsAnnotation { get; set; }
    }
}
