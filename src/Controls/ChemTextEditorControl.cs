/*
 * Shows a titled editor with one wide text box bound to a text element: every change in the box is
 * written to Content immediately and reported through onChange, with this control as the sender.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class ChemTextEditorControl : UserControl
    {
        private ChemTextElement _textElement;
        private TextBox _textBox;
        /// <summary>
        /// Optional. When it is null, edits are still written to the element, but nothing is
        /// notified.
        /// </summary>
        private EventHandler _onChange;

        public ChemTextEditorControl(ChemTextElement textElement, EventHandler onChange)
        {
            _textElement = textElement;
            _onChange = onChange;

            this.Size = new Size(700, 240);
            this.BackColor = Color.FromArgb(240, 240, 255);
            this.Padding = new Padding(10);
            // The text panel reaches x 1130, past this control's 700-pixel width, so AutoScroll
            // lets the control scroll horizontally to reach the rest of it.
            this.AutoScroll = true;

            Label lbl = new Label
            {
                Text = "Редактор текста",
                Location = new Point(10, 10),
                Size = new Size(200, 25),
                Font = new Font("Segoe UI", 11, FontStyle.Bold)
            };
            this.Controls.Add(lbl);

            Label textLabel = new Label
            {
                Text = "Текст:",
                Location = new Point(10, 45),
                Size = new Size(80, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(textLabel);

            Panel textBoxPanel = new Panel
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
            _textBox.TextChanged += (s, e) =>
            {
                // Nothing is buffered or checked: each keystroke, including clearing the box to an
                // empty string, replaces Content.
                _textElement.Content = _textBox.Text;
                _onChange?.Invoke(this, EventArgs.Empty);
            };
            textBoxPanel.Controls.Add(_textBox);
            this.Controls.Add(textBoxPanel);
        }
    }
}
