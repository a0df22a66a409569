using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Flat button with a border of its own width and colour, drawn over the edge.
    /// </summary>
    public class CustomButton : Button
    {
        private int _borderSize = 1;
        private Color _borderColor = Color.White;

        public CustomButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9, FontStyle.Bold);
            UseVisualStyleBackColor = false;
        }

        public int BorderSize
        {
            get => _borderSize;
            set { _borderSize = value; Invalidate(); }
        }

        public Color BorderColor
        {
            get => _borderColor;
            set { _borderColor = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_borderSize <= 0) return;

            using (var pen = new Pen(_borderColor, _borderSize))
            {
                // The pen is centred on the line, so the rectangle is inset by half its width.
                float half = _borderSize / 2f;
                e.Graphics.DrawRectangle(pen, half, half, Width - _borderSize, Height - _borderSize);
            }
        }
    }
}
