/*
 * Edits the Content of a text element through a small text box that shows a gray hint while empty.
 * An empty box stores the placeholder "?" in the element, and an element holding "?" opens with an
 * empty box and the hint, so the hint text never reaches Content. Each real edit writes Content,
 * calls onChange and resizes the box to fit the text within fixed limits.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class ChemPlaceholderTextControl : UserControl
    {
        private TextBox _textBox;
        private ChemTextElement _element;
        /// <summary>
        /// The Content value that means no text has been entered yet. It is shown as an empty box
        /// with the hint, not as a literal question mark.
        /// </summary>
        private const string PLACEHOLDER = "?";
        
        public ChemTextElement GetElement() { return _element; }

        public ChemPlaceholderTextControl(ChemTextElement element, Action onChange, Action<object> onDelete)
        {
            _element = element;
            this.Size = new Size(100, 28);
            this.BackColor = Color.Transparent;
            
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
                // Only the hint is cleared on focus. Real text is left alone, so focusing a box
                // that already holds content changes nothing.
                if (_textBox.Text == "введите основу...")
                {
                    _textBox.Text = "";
                    _textBox.ForeColor = SystemColors.WindowText;
                }
            };
            _textBox.LostFocus += (s, e) =>
            {
                // When focus leaves an empty box, the hint returns in gray. The TextChanged this
                // causes fails both checks below, so Content is not touched.
                if (string.IsNullOrEmpty(_textBox.Text))
                {
                    _textBox.Text = "введите основу...";
                    _textBox.ForeColor = SystemColors.GrayText;
                }
            };
            _textBox.TextChanged += (s, e) =>
            {
                // The hint text is never written to the element, and an empty box stores the
                // placeholder. Because of this, showing or clearing the hint does not overwrite Content.
                if (_textBox.Text == "" && !string.IsNullOrEmpty(_element.Content) && _element.Content != PLACEHOLDER)
                {
                    // The checks on Content make clearing the box store the placeholder once, so
                    // later empty states do not call onChange again.
                    _element.Content = PLACEHOLDER;
                    onChange?.Invoke();
                }
                if (_textBox.Text != "введите основу..." && _textBox.Text != "")
                {
                    _element.Content = _textBox.Text;
                    onChange?.Invoke();
                    using (Graphics g = _textBox.CreateGraphics())
                    {
                        SizeF textSize = g.MeasureString(_textBox.Text, _textBox.Font);
                        // Example: text measuring 43.6 px gives 63, which is raised to 70. Text
                        // measuring 200 px gives 220, which is capped at 180, so the control
                        // becomes 198 wide, 18 px wider than the box.
                        int newWidth = (int)textSize.Width + 20;
                        newWidth = Math.Max(70, Math.Min(180, newWidth));
                        _textBox.Width = newWidth;
                        this.Width = newWidth + 18;
                    }
                }
            };
            this.Controls.Add(_textBox);
            AdjustWidth();
        }

        /// <summary>
        /// Sets the width when the control is created. Its lower bound is 100 rather than the 70
        /// used while typing, and the hint is measured without its trailing dots.
        /// </summary>
        private void AdjustWidth()
        {
            using (Graphics g = _textBox.CreateGraphics())
            {
                string measureText = _textBox.Text == "введите основу..." ? "введите основу" : _textBox.Text;
                SizeF textSize = g.MeasureString(measureText, _textBox.Font);
                int newWidth = (int)textSize.Width + 20;
                newWidth = Math.Max(100, Math.Min(180, newWidth));
                _textBox.Width = newWidth;
                this.Width = newWidth + 18;
            }
        }
    }
}
