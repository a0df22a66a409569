using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Newtonsoft.Json;

namespace PelsaTor.Controls
{
    /// <summary>
    /// A user-drawn symbol kept by CustomSymbolStorage. The picture is stored as Base64 PNG, so
    /// the caller may dispose the bitmap given to SetImage.
    /// </summary>
    public class CustomSymbol
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public string Name { get; set; }
        public string InsertText { get; set; }
        public string ImageBase64 { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        [JsonIgnore]
        private Image _cachedImage;

        public void SetImage(Bitmap image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                ImageBase64 = Convert.ToBase64String(ms.ToArray());
            }
            Width = image.Width;
            Height = image.Height;
            _cachedImage = null;
        }

        /// <summary>
        /// Decodes ImageBase64 once and returns the same Image afterwards; null when there is no
        /// data or it does not decode.
        /// </summary>
        public Image GetImage()
        {
            if (_cachedImage != null)
                return _cachedImage;
            if (string.IsNullOrEmpty(ImageBase64))
                return null;
            try
            {
                // Image.FromStream needs its stream for the image's lifetime, so the bytes are
                // copied into a Bitmap that owns its own pixels.
                using (var ms = new MemoryStream(Convert.FromBase64String(ImageBase64)))
                using (var decoded = Image.FromStream(ms))
                {
                    _cachedImage = new Bitmap(decoded);
                }
                return _cachedImage;
            }
            catch
            {
                return null;
            }
        }
    }
}
