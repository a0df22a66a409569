/*
 * Converts formula element trees to and from SerializableFormulaElement, a JSON-attributed
 * transfer object, and builds a plain-text preview from that object. FromIFormulaElement walks the
 * live tree recursively and copies only the fields that belong to the matching concrete element
 * type. ToIFormulaElement switches on the stored Type string to rebuild the elements. It relinks
 * each child to its parent, because Parent is not part of the transfer object. ToPreviewText reads
 * the transfer object alone and never rebuilds elements.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace PelsaTor.Controls
{
    public interface IFormulaElement
    {
        string Type { get; }
        List<IFormulaElement> Children { get; set; }
        [JsonIgnore]
        IFormulaElement Parent { get; set; }
        string ToText();
        IFormulaElement Clone();
    }

    // Сериализуемое представление элемента формулы (включая графические данные ImageElement)
    public class SerializableFormulaElement
    {
        [JsonProperty("Type")] public string Type { get; set; }

        [JsonProperty("Content")]
        public string Content { get; set; } // Для текста

        [JsonProperty("Numerator")] public SerializableFormulaElement Numerator { get; set; }
        [JsonProperty("Denominator")] public SerializableFormulaElement Denominator { get; set; }
        [JsonProperty("Base")] public SerializableFormulaElement Base { get; set; }
        [JsonProperty("Super")] public SerializableFormulaElement Super { get; set; }
        [JsonProperty("Sub")] public SerializableFormulaElement Sub { get; set; }

        /// <summary>
        /// Starts as an empty list, so FromIFormulaElement can add to it directly and a transfer
        /// object built in code iterates as empty instead of null.
        /// </summary>
        [JsonProperty("Children")] public List<SerializableFormulaElement> Children { get; set; } = new List<SerializableFormulaElement>();

        // Поля специфические для ImageElement
        [JsonProperty("ImageBase64")] public string ImageBase64 { get; set; }
        /// <summary>
        /// For non-image elements these stay at the int default of 0.
        /// </summary>
        [JsonProperty("ImageWidth")] public int ImageWidth { get; set; }
        [JsonProperty("ImageHeight")] public int ImageHeight { get; set; }
        [JsonProperty("ImageOffsetX")] public int ImageOffsetX { get; set; }
        [JsonProperty("ImageOffsetY")] public int ImageOffsetY { get; set; }

        /// <summary>
        /// Преобразует IFormulaElement в сериализуемый формат
        /// </summary>
        public static SerializableFormulaElement FromIFormulaElement(IFormulaElement element)
        {
            // A null child slot, such as a missing denominator, stays null in the transfer object.
            if (element == null)
                return null;

            var result = new SerializableFormulaElement
            {
                Type = element.Type
            };

            // Распаковываем в зависимости от конкретного типа
            if (element is TextElement textEl)
            {
                result.Content = textEl.Content;
            }
            else if (element is FractionElement fracEl)
            {
                // Each sub-element becomes its own nested transfer object, so the whole fraction
                // subtree is copied depth-first.
                result.Numerator = FromIFormulaElement(fracEl.Numerator);
                result.Denominator = FromIFormulaElement(fracEl.Denominator);
            }
            else if (element is PowerElement powEl)
            {
                result.Base = FromIFormulaElement(powEl.Base);
                result.Super = FromIFormulaElement(powEl.Super);
            }
            else if (element is SubscriptElement subEl)
            {
                // Subscript shares the Base field with power; only Type tells the two apart when
                // reading back.
                result.Base = FromIFormulaElement(subEl.Base);
                result.Sub = FromIFormulaElement(subEl.Sub);
            }
            else if (element is CompositeElement compEl)
            {
                // Children are added in their existing order, and ToIFormulaElement and
                // ToPreviewText rely on that order.
                foreach (var child in compEl.Children)
                {
                    result.Children.Add(FromIFormulaElement(child));
                }
            }
            else if (element is ImageElement imgEl)
            {
                result.ImageBase64 = imgEl.ImageBase64;
                result.ImageWidth = imgEl.Width;
                result.ImageHeight = imgEl.Height;
                result.ImageOffsetX = imgEl.OffsetX;
                result.ImageOffsetY = imgEl.OffsetY;
            }

            // An element that matches none of the branches keeps only its Type.
            return result;
        }

        /// <summary>
        /// Преобразует сериализуемый формат обратно в IFormulaElement
        /// </summary>
        public IFormulaElement ToIFormulaElement()
        {
            // A null or unrecognized Type falls through to the default branch.
            switch (Type)
            {
                case "text":
                    // Null content becomes an empty string, so text elements never carry null.
                    return new TextElement { Content = Content ?? "" };

                case "fraction":
                    var frac = new FractionElement();
                    if (Numerator != null)
                        frac.Numerator = Numerator.ToIFormulaElement();
                    if (Denominator != null)
                        frac.Denominator = Denominator.ToIFormulaElement();
                    // Parent links are set after the optional assignments. If a slot was null in
                    // the transfer object, whatever the new FractionElement already holds gets the
                    // link.
                    frac.Numerator.Parent = frac;
                    frac.Denominator.Parent = frac;
                    return frac;

                case "power":
                    var pow = new PowerElement(false);
                    if (Base != null)
                        pow.Base = Base.ToIFormulaElement();
                    if (Super != null)
                        pow.Super = Super.ToIFormulaElement();
                    pow.Base.Parent = pow;
                    pow.Super.Parent = pow;
                    return pow;

                case "subscript":
                    var sub = new SubscriptElement(false);
                    if (Base != null)
                        sub.Base = Base.ToIFormulaElement();
                    if (Sub != null)
                        sub.Sub = Sub.ToIFormulaElement();
                    sub.Base.Parent = sub;
                    sub.Sub.Parent = sub;
                    return sub;

                case "composite":
                    var comp = new CompositeElement();
                    // Children are rebuilt in stored order, and each one is linked to the
                    // composite before it is added.
                    foreach (var child in Children)
                    {
                        var childEl = child.ToIFormulaElement();
                        childEl.Parent = comp;
                        comp.Children.Add(childEl);
                    }
                    return comp;

                case "image":
                    // No Parent is set here; the composite branch links image children, and a
                    // top-level image keeps none.
                    return new ImageElement
                    {
                        ImageBase64 = ImageBase64,
                        Width = ImageWidth,
                        Height = ImageHeight,
                        OffsetX = ImageOffsetX,
                        OffsetY = ImageOffsetY
                    };

                default:
                    // Unknown types turn into empty text instead of throwing, so loading one bad
                    // node does not abort the rest.
                    return new TextElement { Content = "" };
            }
        }

        /// <summary>
        /// Возвращает текстовое представление формулы для предпросмотра
        /// </summary>
        public string ToPreviewText()
        {
            // Example: a fraction whose numerator is text "1" and whose denominator is a composite
            // of text "x" and power(base "y", super "2") previews as "1/xy^2". A missing numerator
            // shows as "?".
            switch (Type)
            {
                case "text":
                    return Content ?? "";
                case "fraction":
                    string num = Numerator?.ToPreviewText() ?? "?";
                    string den = Denominator?.ToPreviewText() ?? "?";
                    return $"{num}/{den}";
                case "power":
                    string baseText = Base?.ToPreviewText() ?? "?";
                    // An empty or missing superscript drops the caret: base "x" with an empty
                    // super previews as just "x".
                    string superText = Super?.ToPreviewText() ?? "";
                    if (!string.IsNullOrEmpty(superText))
                        return $"{baseText}^{superText}";
                    return baseText;
                case "subscript":
                    string baseText2 = Base?.ToPreviewText() ?? "?";
                    string subText = Sub?.ToPreviewText() ?? "";
                    if (!string.IsNullOrEmpty(subText))
                        return $"{baseText2}_{subText}";
                    return baseText2;
                case "composite":
                    string result = "";
                    foreach (var child in Children)
                    {
                        result += child.ToPreviewText();
                    }
                    return result;
                default:
                    // Image elements and unknown types contribute nothing to the preview.
                    return "";
            }
        }
    }
}
