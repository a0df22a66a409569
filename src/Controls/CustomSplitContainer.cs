/*
 * Paints the SplitContainer's splitter bar itself, as a dark strip with a row or column of light
 * 2-pixel dots along its length. The constructor turns on user painting so that OnPaint runs, and
 * OnPaint draws over the splitter rectangle after the base painting.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class CustomSplitContainer : SplitContainer
    {
        public CustomSplitContainer()
        {
            // Включаем пользовательскую отрисовку
            SetStyle(ControlStyles.UserPaint | 
                     ControlStyles.ResizeRedraw | 
                     ControlStyles.AllPaintingInWmPaint, true);
            
            // UpdateStyles applies the style bits just set, so the control starts painting with
            // them.
            UpdateStyles();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            
            // A splitter with no width has nothing to paint.
            if (SplitterWidth <= 0) return;
            
            Rectangle splitterRect = SplitterRectangle;
            
            // Фон разделителя (темный)
            using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(47, 53, 59)))
            {
                e.Graphics.FillRectangle(bgBrush, splitterRect);
            }
            
            // Точки (светлые)
            int dotSize = 2;
            int dotSpacing = 4;
            // Dots run along the splitter's long side, one per 4 pixels: a vertical splitter 100
            // pixels tall gets 25 dots, each centred in its own 4-pixel cell.
            int numDots = Orientation == Orientation.Vertical
                ? splitterRect.Height / dotSpacing
                : splitterRect.Width / dotSpacing;
            
            using (SolidBrush dotBrush = new SolidBrush(Color.FromArgb(243, 242, 242)))
            {
                for (int i = 0; i < numDots; i++)
                {
                    int y = splitterRect.Top + i * dotSpacing + dotSpacing / 2;
                    if (Orientation == Orientation.Vertical)
                    {
                        int x = splitterRect.Left + splitterRect.Width / 2 - dotSize / 2;
                        e.Graphics.FillRectangle(dotBrush, x, y, dotSize, dotSize);
                    }
                    else
                    {
                        // In the horizontal case the dots step along x, while y stays at the
                        // middle of the bar.
                        int x = splitterRect.Left + i * dotSpacing + dotSpacing / 2;
                        int y2 = splitterRect.Top + splitterRect.Height / 2 - dotSize / 2;
                        e.Graphics.FillRectangle(dotBrush, x, y2, dotSize, dotSize);
                    }
                }
            }
        }
    }
}
