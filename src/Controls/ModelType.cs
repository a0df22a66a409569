using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaTor.Helpers;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Типы моделей
    /// </summary>
    public enum ModelType
    {
        /// <summary>
        /// Kinds of model a configuration entry may target.
        /// </summary>
        Text,           // Текстовая модель
        ImageGen,       // Модель генерации изображений
        ImageAnalyze    // Модель анализа изображений
    }
}
