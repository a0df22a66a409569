/*
 * A flat button with no text whose NormalImage setter also sets the inherited Image, which is
 * centred. Reading NormalImage returns the last value assigned to it, even if Image was later
 * changed directly.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Flat picture-only button; NormalImage is the picture it shows.
    /// </summary>
    public class IconButton : Button
    {
        private Image _normalImage;

        public IconButton()
        {
            FlatStyle = FlatStyle.Flat;
            ImageAlign = ContentAlignment.MiddleCenter;
            Text = "";
            UseVisualStyleBackColor = false;
        }

        public Image NormalImage
        {
            get => _normalImage;
            set
            {
                _normalImage = value;
                Image = value;
            }
        }
    }
}
