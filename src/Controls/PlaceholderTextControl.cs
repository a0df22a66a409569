/*
 * Shows one TextElement as a small inline text box, with a grey hint string standing in for empty
 * text. Content equal to PLACEHOLDER is loaded as an empty box, and clearing the box stores
 * PLACEHOLDER back. The GotFocus and LostFocus handlers swap the hint in and out. The TextChanged
 * handler writes real text into the element, raises onChange and resizes both the box and this
 * control to fit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class PlaceholderTextControl : UserControl
    {
        private TextBox _textBox;
        private TextElement _element;
        /// <summary>
        /// Content equal to this value is loaded as an empty box, and it is what the element
        /// receives when a non-empty box is cleared.
        /// </summary>
        private const string PLACEHOLDER = "?";

        public TextElement GetElement()
        {
            return _element;
        }

        public PlaceholderTextControl(TextElement element, Action onChange, Action<object> onDelete)
        {
            _element = element;
            this.Size = new Size(100, 28);
            this.BackColor = Color.Transparent;
            
            // The loaded text and the hint are both set before any handler is attached, so
            // building the control raises no onChange and leaves the element untouched.
            _textBox = new TextBox
            {
                Text = element.Content == PLACEHOLDER ? "" : element.Content,
                Location = new Point(0, 2),
                Size = new Size(80, 22),
                Font = new Font("Arial", 11),
                BorderStyle = BorderStyle.FixedSingle,
                ForeColor = SystemColors.GrayText
            };
            
            if (string.IsNullOrEmpty(_textBox.Text))
            {
                _textBox.Text = "введите основу...";
            }
            
            _textBox.GotFocus += (s, e) =>
            {
                if (_textBox.Text == "введите основу...")
                {
                    _textBox.Text = "";
                    _textBox.ForeColor = SystemColors.WindowText;
                }
            };
            
            _textBox.LostFocus += (s, e) =>
            {
                if (string.IsNullOrEmpty(_textBox.Text))
                {
                    _textBox.Text = "введите основу...";
                    _textBox.ForeColor = SystemColors.GrayText;
                }
            };
            
            _textBox.TextChanged += (s, e) =>
            {
                // The hint is never written back. Empty text stores the placeholder, unless the
                // element is already empty, so the clear done in GotFocus changes nothing.
                if (_textBox.Text == "")
                {
                    if (!string.IsNullOrEmpty(_element.Content) && _element.Content != PLACEHOLDER)
                    {
                        _element.Content = PLACEHOLDER;
                        onChange?.Invoke();
                    }
                }
                else if (_textBox.Text != "введите основу...")
                {
                    _element.Content = _textBox.Text;
                    onChange?.Invoke();
                    // The box width is the measured text width plus 20 pixels, clamped to 70–180,
                    // and the control is kept 18 pixels wider than the box. For example, a
                    // measured width of 45 gives 65, which is raised to 70, making the control 88
                    // wide.
                    using (Graphics g = _textBox.CreateGraphics())
                    {
                        SizeF textSize = g.MeasureString(_textBox.Text, _textBox.Font);
                        int width = (int)textSize.Width + 20;
                        width = Math.Max(70, Math.Min(180, width));
                        _textBox.Width = width;
                        this.Width = width + 18;
                    }
                }
            };
            
            this.Controls.Add(_textBox);
            AdjustWidth();
        }
        
        private void AdjustWidth()
        {
            using (Graphics g = _textBox.CreateGraphics())
            {
                // The hint is measured without its trailing dots. The lower clamp here is 100
                // rather than 70, so a freshly built control starts at least 100 pixels wide even
                // when its text is shorter.
                string textToMeasure = _textBox.Text == "введите основу..." ? "введите основу" : _textBox.Text;
                SizeF textSize = g.MeasureString(textToMeasure, _textBox.Font);
                int width = (int)textSize.Width + 20;
                width = Math.Max(100, Math.Min(180, width));
                _textBox.Width = width;
                this.Width = width + 18;
            }
        }
    }
}
