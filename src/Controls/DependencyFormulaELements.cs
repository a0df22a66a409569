/*
 * Defines the node types of a chemical formula tree: a composite holding an ordered list of
 * children, plain text, superscript and subscript nodes that pair a Base with an index node, and
 * an image node that stores its picture as Base64 PNG. Each node deep-copies itself through Clone
 * and flattens itself to a string through ToText, and composites recurse into their children for
 * both. Parent links point back up the tree. Whoever builds or clones a node sets them, and they
 * are kept out of JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class ChemCompositeElement : IChemFormulaElement
    {
        public string Type => "Composite";

        public List<IChemFormulaElement> Children { get; set; } = new List<IChemFormulaElement>();

        /// <summary>
        /// Kept out of JSON so that serializing a child does not follow the link back up to its
        /// parent and loop.
        /// </summary>
        [JsonIgnore]
        public IChemFormulaElement Parent { get; set; }

        public IChemFormulaElement Clone()
        {
            var composite = new ChemCompositeElement();
            // Each child is cloned recursively and re-parented to the new composite; the copy's
            // own Parent stays null for the caller to set.
            foreach (var child in Children)
            {
                var clone = child.Clone();
                clone.Parent = composite;
                composite.Children.Add(clone);
            }
            return composite;
        }

        public string ToText()
        {
            // Children's text is joined with single spaces: children "H" and "2" give "H 2", and
            // an empty composite gives an empty string.
            return string.Join(" ", Children.Select(c => c.ToText()));
        }
    }

    public class ChemTextElement : IChemFormulaElement
    {
        public string Type => "text";

        public string Content { get; set; } = "";

        [JsonIgnore]
        public IChemFormulaElement Parent { get; set; }

        public List<IChemFormulaElement> Children { get; set; } = new List<IChemFormulaElement>();

        public IChemFormulaElement Clone()
        {
            // Only Content is copied; Parent is left null, and the superscript and subscript Clone
            // methods set it after cloning their slots.
            return new ChemTextElement { Content = Content };
        }

        public string ToText()
        {
            return Content;
        }
    }
    public class ChemSuperscriptElement : IChemFormulaElement
    {
        public string Type => "superscript";

        [JsonProperty("Base")]
        public IChemFormulaElement Base { get; set; }

        [JsonProperty("Super")]
        public IChemFormulaElement Super { get; set; }

        public List<IChemFormulaElement> Children { get; set; } = new List<IChemFormulaElement>();

        [JsonIgnore]
        public IChemFormulaElement Parent { get; set; }

        /// <summary>
        /// The parameterless form always starts with the "?" placeholder as Base and an empty
        /// composite as Super, both already pointing at this node as Parent.
        /// </summary>
        public ChemSuperscriptElement()
        {
            // Создаем placeholder "?" по умолчанию
            Base = new ChemTextElement { Parent = this, Content = "?" };
            Super = new ChemCompositeElement { Parent = this };
        }

        // Конструктор с выбором placeholder
        public ChemSuperscriptElement(bool withPlaceholder)
        {
            Super = new ChemCompositeElement { Parent = this };

            if (withPlaceholder)
            {
                // Создаем элемент с placeholder "?"
                Base = new ChemTextElement { Parent = this, Content = "?" };
            }
            else
            {
                // Without a placeholder the Base is an empty composite, so ToText shows only the
                // index until something is added to it.
                Base = new ChemCompositeElement { Parent = this };
            }
        }

        // Проверка placeholder
        public bool HasPlaceholder()
        {
            // Any text Base whose content is exactly "?" counts as a placeholder, including one
            // typed by the user.
            return Base is ChemTextElement text && text.Content == "?";
        }

        public IChemFormulaElement Clone()
        {
            // Created without a placeholder, and then both slots are overwritten by clones, so
            // none of the constructor's default children survive.
            var clone = new ChemSuperscriptElement(false);
            clone.Base = Base.Clone();
            clone.Super = Super.Clone();

            // Обновляем родителей клонированных элементов
            clone.Base.Parent = clone;
            clone.Super.Parent = clone;

            return clone;
        }
        public string ToText()
        {
            string baseText = Base.ToText();
            string superText = Super.ToText();

            // Если Base - это placeholder, не показываем его
            if (HasPlaceholder() && baseText == "?")
            {
                baseText = "";
            }

            // Results: Base "H" with Super "2" gives "H^2"; a placeholder Base with Super "2"
            // gives "^2"; Base "H" with an empty Super gives "H"; both empty give an empty string.
            if (string.IsNullOrEmpty(baseText))
            {
                return string.IsNullOrEmpty(superText) ? "" : $"^{superText}";
            }

            return string.IsNullOrEmpty(superText) ? baseText : $"{baseText}^{superText}";
        }
    }
    public class ChemSubscriptElement : IChemFormulaElement
    {
        public string Type => "subscript";

        [JsonProperty("Base")]
        public IChemFormulaElement Base { get; set; }

        [JsonProperty("Sub")]
        public IChemFormulaElement Sub { get; set; }

        public List<IChemFormulaElement> Children { get; set; } = new List<IChemFormulaElement>();

        [JsonIgnore]
        public IChemFormulaElement Parent { get; set; }

        public ChemSubscriptElement()
        {
            // Создаем placeholder "?" по умолчанию
            Sub = new ChemCompositeElement { Parent = this };
            Base = new ChemTextElement { Parent = this, Content = "?" };
        }

        // Конструктор с выбором placeholder
        public ChemSubscriptElement(bool withPlaceholder)
        {
            Sub = new ChemCompositeElement { Parent = this };

            if (withPlaceholder)
            {
                // Создаем элемент с placeholder "?"
                Base = new ChemTextElement { Parent = this, Content = "?" };
            }
            else
            {
                Base = new ChemCompositeElement { Parent = this };
            }
        }

        // Проверка placeholder
        public bool HasPlaceholder()
        {
            return Base is ChemTextElement text && text.Content == "?";
        }

        public IChemFormulaElement Clone()
        {
            // Same approach as the superscript Clone: the default slots are replaced by clones and
            // re-parented below.
            var clone = new ChemSubscriptElement(false);
            clone.Base = Base.Clone();
            clone.Sub = Sub.Clone();

            // Обновляем родителей клонированных элементов
            clone.Base.Parent = clone;
            clone.Sub.Parent = clone;

            return clone;
        }

        public string ToText()
        {
            string baseText = Base.ToText();
            string subText = Sub.ToText();

            // Если Base - это placeholder, не показываем его
            if (HasPlaceholder() && baseText == "?")
            {
                baseText = "";
            }

            if (string.IsNullOrEmpty(baseText))
            {
                // Without a base the index is wrapped in brackets rather than prefixed: a
                // placeholder Base with Sub "2" gives "[2]", while Base "H" with Sub "2" gives
                // "H_2".
                return string.IsNullOrEmpty(subText) ? "" : $"[{subText}]";
            }

            return string.IsNullOrEmpty(subText) ? baseText : $"{baseText}_{subText}";
        }

    }
    public class ChemImageElement : IChemFormulaElement
    {
        public string Type => "image";

        /// <summary>
        /// Decoded picture kept between GetImage calls; it is not serialized, so a deserialized
        /// element starts with it null and rebuilds it from ImageBase64.
        /// </summary>
        [JsonIgnore]
        private Image _cachedImage;

        /// <summary>
        /// PNG bytes encoded as Base64. This is the persistent form of the picture and the only
        /// image data Clone carries over.
        /// </summary>
        public string ImageBase64
        {
            get; set;
        }

        /// <summary>
        /// Defaults describe a 50×50 box with the baseline at its vertical middle; SetImage(null)
        /// restores them.
        /// </summary>
        public int Width { get; set; } = 50;
        public int Height { get; set; } = 50;
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }
        public int Baseline { get; set; } = 25;

        /// <summary>
        /// Excluded from JSON for images, unlike the other node types.
        /// </summary>
        [JsonIgnore]
        public List<IChemFormulaElement> Children { get; set; } = new List<IChemFormulaElement>();

        [JsonIgnore]
        public IChemFormulaElement Parent { get; set; }

        public ChemImageElement() { }

        public ChemImageElement(Image image)
        {
            SetImage(image);
        }

        public void SetImage(Image image)
        {
            if (image == null)
            {
                ImageBase64 = null;
                _cachedImage = null;
                Width = 50;
                Height = 50;
                Baseline = 25;
                return;
            }

            Width = image.Width;
            Height = image.Height;
            // Integer division, so a 45-pixel-high image gets Baseline 22.
            Baseline = Height / 2;

            using (var ms = new MemoryStream())
            {
                // Re-encoded as PNG whatever format the source came from.
                image.Save(ms, ImageFormat.Png);
                ImageBase64 = Convert.ToBase64String(ms.ToArray());
            }

            // The passed instance itself is cached, not a copy of it.
            _cachedImage = image;
        }
        public Image GetImage()
        {
            if (_cachedImage != null)
                return _cachedImage;

            if (string.IsNullOrEmpty(ImageBase64))
                return null;

            try
            {
                using (var ms = new MemoryStream(Convert.FromBase64String(ImageBase64)))
                using (var decoded = Image.FromStream(ms))
                {
                    // Copied into a new Bitmap because GDI+ needs the source stream open for as
                    // long as an image made by Image.FromStream lives, and this stream is disposed
                    // at the end of the block.
                    _cachedImage = new Bitmap(decoded);
                    return _cachedImage;
                }
            }
            catch
            {
                // Malformed Base64 or undecodable image data yields null instead of an exception.
                return null;
            }
        }
        public IChemFormulaElement Clone()
        {
            // The cached image is not shared; the clone decodes its own from ImageBase64 on its
            // first GetImage call.
            return new ChemImageElement
            {
                ImageBase64 = this.ImageBase64,
                Width = this.Width,
                Height = this.Height,
                OffsetX = this.OffsetX,
                OffsetY = this.OffsetY,
                Baseline = this.Baseline
            };
        }

        public string ToText()
        {
            return "[Image]";
        }
    }
}
