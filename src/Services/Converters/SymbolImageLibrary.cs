using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;

namespace PelsaTor.Services.Converters
{
    /// <summary>
    /// Draws a symbol or emoji that the PDF fonts lack into a PNG picture, one font size high.
    /// Returns null when the symbol cannot be drawn.
    /// </summary>
    public static class SymbolImageLibrary
    {
        public static byte[] GetPng(string symbol, double fontSize)
        {
            if (string.IsNullOrEmpty(symbol) || fontSize <= 0)
                return null;
            try
            {
                // Drawn at four times the size so the picture stays sharp when scaled down.
                float size = (float)fontSize * 4f;
                using (var font = new Font(FontFamily.GenericSansSerif, size, GraphicsUnit.Pixel))
                {
                    SizeF measured;
                    using (var probe = new Bitmap(1, 1))
                    using (var pg = Graphics.FromImage(probe))
                        measured = pg.MeasureString(symbol, font, PointF.Empty, StringFormat.GenericTypographic);
                    int w = System.Math.Max(1, (int)System.Math.Ceiling(measured.Width));
                    int h = System.Math.Max(1, (int)System.Math.Ceiling(size * 1.2f));
                    using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.Clear(Color.Transparent);
                            g.TextRenderingHint = TextRenderingHint.AntiAlias;
                            g.DrawString(symbol, font, Brushes.Black, 0, 0, StringFormat.GenericTypographic);
                        }
                        using (var ms = new MemoryStream())
                        {
                            bmp.Save(ms, ImageFormat.Png);
                            return ms.ToArray();
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
