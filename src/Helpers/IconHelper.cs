using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace PelsaTor.Helpers
{
    /// <summary>
    /// Toolbar icons loaded from the Resources folder beside the executable.
    /// </summary>
    public static class IconHelper
    {
        /// <summary>
        /// Returns the icon scaled to width x height, or null when the file is not there (the
        /// toolbar then shows the button's text instead).
        /// </summary>
        public static Image LoadIcon(string fileName, int width, int height)
        {
            string path = Path.Combine(Application.StartupPath, "Resources", fileName);
            if (!File.Exists(path))
                return null;

            // Drawn into a new bitmap so the file is not kept locked.
            using (var source = Image.FromFile(path))
            {
                var icon = new Bitmap(width, height);
                using (var g = Graphics.FromImage(icon))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(source, 0, 0, width, height);
                }
                return icon;
            }
        }

        /// <summary>
        /// Grey copy of the image with its opacity multiplied by amount (0..1).
        /// </summary>
        public static Image ToDisabled(Image image, float amount)
        {
            if (image == null)
                return null;

            var matrix = new ColorMatrix(new[]
            {
                new[] { 0.299f, 0.299f, 0.299f, 0f, 0f },
                new[] { 0.587f, 0.587f, 0.587f, 0f, 0f },
                new[] { 0.114f, 0.114f, 0.114f, 0f, 0f },
                new[] { 0f, 0f, 0f, amount, 0f },
                new[] { 0f, 0f, 0f, 0f, 1f }
            });

            var result = new Bitmap(image.Width, image.Height);
            using (var g = Graphics.FromImage(result))
            using (var attributes = new ImageAttributes())
            {
                attributes.SetColorMatrix(matrix);
                g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height),
                    0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
            }
            return result;
        }
    }
}
