using System.Drawing;
using System.Linq;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Draws a chemical formula with the layout of FormulaPreviewControl: the chemical tree is
    /// copied into the matching maths elements (text, subscript, superscript as a power, image,
    /// composite) and measured and drawn by the maths preview.
    /// </summary>
    public class ChemFormulaPreviewControl : FormulaPreviewControl
    {
        public ChemFormulaPreviewControl(IChemFormulaElement rootElement, float scale = 1.0f)
            : base(ToFormulaElement(rootElement), scale)
        {
        }

        public SizeF MeasureFormula(IChemFormulaElement element)
        {
            return MeasureFormula(ToFormulaElement(element));
        }

        public void DrawFormula(Graphics g, IChemFormulaElement element, Rectangle bounds)
        {
            DrawFormula(g, ToFormulaElement(element), bounds);
        }

        private static IFormulaElement ToFormulaElement(IChemFormulaElement element)
        {
            switch (element)
            {
                case ChemTextElement text:
                    return new TextElement { Content = text.Content };
                case ChemSubscriptElement sub:
                    var subscript = new SubscriptElement(false)
                    {
                        // The "?" placeholder base is hidden, as in ToText.
                        Base = sub.HasPlaceholder() ? new CompositeElement() : ToFormulaElement(sub.Base),
                        Sub = ToIndex(sub.Sub)
                    };
                    subscript.Base.Parent = subscript;
                    subscript.Sub.Parent = subscript;
                    return subscript;
                case ChemSuperscriptElement sup:
                    var power = new PowerElement(false)
                    {
                        Base = sup.HasPlaceholder() ? new CompositeElement() : ToFormulaElement(sup.Base),
                        Super = ToIndex(sup.Super)
                    };
                    power.Base.Parent = power;
                    power.Super.Parent = power;
                    return power;
                case ChemImageElement image:
                    return new ImageElement
                    {
                        ImageBase64 = image.ImageBase64,
                        Width = image.Width,
                        Height = image.Height,
                        Baseline = image.Baseline,
                        OffsetX = image.OffsetX,
                        OffsetY = image.OffsetY
                    };
                case ChemCompositeElement composite:
                    var result = new CompositeElement();
                    foreach (var child in composite.Children.Select(ToFormulaElement))
                    {
                        child.Parent = result;
                        result.Children.Add(child);
                    }
                    return result;
                default:
                    return new CompositeElement();
            }
        }

        /// <summary>
        /// The maths preview draws an index only from a composite's children, so a bare index
        /// element is wrapped in one.
        /// </summary>
        private static CompositeElement ToIndex(IChemFormulaElement index)
        {
            var converted = ToFormulaElement(index);
            if (converted is CompositeElement composite)
                return composite;
            var wrapper = new CompositeElement();
            converted.Parent = wrapper;
            wrapper.Children.Add(converted);
            return wrapper;
        }
    }
}
