/*
 * Binds a single text box to a TextElement: each TextChanged copies the whole box text into
 * Content and raises onChange with this control as sender. The text box is filled in its
 * initializer, before the handler is attached, so loading the element raises no change.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class TextEditorControl : UserControl
    {
        private TextElement _textElement;
        private TextBox _textBox;
        private EventHandler _onChange;

        public TextEditorControl(TextElement textElement, EventHandler onChange)
        {
            _textElement = textElement;
            _onChange = onChange;
            
            this.Size = new Size(700, 240);
            this.BackColor = Color.FromArgb(240, 240, 255);
            this.Padding = new Padding(10);
            this.AutoScroll = true;

            Label titleLabel = new Label
            {
                Text = "Редактор текста",
                Location = new Point(10, 10),
                Size = new Size(200, 25),
                Font = new Font("Segoe UI", 11, FontStyle.Bold)
            };
            this.Controls.Add(titleLabel);

            Label label = new Label
            {
                Text = "Текст:",
                Location = new Point(10, 45),
                Size = new Size(80, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(label);

            // This container and its text box are wider than the 700-pixel control. The control's
            // AutoScroll lets the user scroll to reach the rest of the box.
            Panel textContainer = new Panel
            {
                Location = new Point(100, 45),
                Size = new Size(1030, 35),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(220, 240, 255),
                AutoScroll = true
            };

            _textBox = new TextBox
            {
                Location = new Point(5, 5),
                Size = new Size(1020, 28),
                Text = _textElement.Content,
                Font = new Font("Arial", 11),
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(220, 240, 255)
            };

            // The element is updated in place on every keystroke, so holders of this TextElement
            // see each change immediately.
            _textBox.TextChanged += (s, e) =>
            {
                _textElement.Content = _textBox.Text;
                _onChange?.Invoke(this, EventArgs.Empty);
            };

            textContainer.Controls.Add(_textBox);
            this.Controls.Add(textContainer);
        }
    }
}
