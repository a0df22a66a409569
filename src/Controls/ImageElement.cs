/*
 * Holds an image as a Base64 string of its PNG bytes, together with its pixel size, so the element
 * can be kept as text and rebuilt into an Image when needed. It has no children, and its text form
 * is a fixed placeholder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace PelsaTor.Controls
{
    public class ImageElement : IFormulaElement
    {
        public string Type => "image";
        public string ImageBase64 { get; set; }
        public int Width { get; set; } = 40;
        public int Height { get; set; } = 40;
        public int Baseline { get; set; } = 20;
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }
        public IFormulaElement Parent { get; set; }
        public List<IFormulaElement> Children { get; set; } = new List<IFormulaElement>();

        public ImageElement() { }
        public ImageElement(Image image)
        {
            SetImage(image);
        }

        public void SetImage(Image image)
        {
            // A null image, or any failure while encoding, leaves the earlier data and size
            // unchanged. Size is only updated after encoding succeeds.
            if (image == null) return;
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    image.Save(ms, ImageFormat.Png);
                    ImageBase64 = Convert.ToBase64String(ms.ToArray());
                }
                Width = image.Width;
                Height = image.Height;
            }
            catch (Exception)
            {
            }
        }

        public Image GetImage()
        {
            // Returns null for empty or undecodable data. Each successful call builds a new Image,
            // which the caller owns.
            if (string.IsNullOrEmpty(ImageBase64)) return null;
            try
            {
                byte[] imageBytes = Convert.FromBase64String(ImageBase64);
                // The stream must stay open for the lifetime of the image, so it is not disposed here.
                MemoryStream ms = new MemoryStream(imageBytes);
                return Image.FromStream(ms);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public IFormulaElement Clone()
        {
            // Copies the data, size and offsets. The clone gets a null Parent and its own empty
            // Children list.
            return new ImageElement
            {
                ImageBase64 = this.ImageBase64,
                Width = this.Width,
                Height = this.Height,
                OffsetX = this.OffsetX,
                OffsetY = this.OffsetY
            };
        }

        public string ToText()
        {
            return "[Изображение]";
        }
    }
}
