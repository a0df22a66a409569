/*
 * Modal dialog that asks for a number for each variable name. It shows one label and one text box
 * per name, stacked 30 pixels apart, with an optional hint above them. Pressing Решить, or Enter
 * through AcceptButton, parses every box and fills Values. If any entry fails to parse, a warning
 * is shown and DialogResult is reset to None, so the form stays open. Callers should read Values
 * only after ShowDialog returns OK.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using PelsaTor.Forms;

namespace PelsaTor.Controls
{
    public class VariableInputDialog : Form
    {
        /// <summary>
        /// Filled only by the OK handler and keyed by variable name. After a failed attempt it can
        /// hold the entries parsed before the bad one, and a later successful click overwrites
        /// them.
        /// </summary>
        public Dictionary<string, double> Values { get; } = new Dictionary<string, double>();
        /// <summary>
        /// Keyed by variable name, so a name that appears twice in the list keeps only its last box
        /// for parsing, even though both boxes are shown.
        /// </summary>
        private readonly Dictionary<string, TextBox> _boxes = new Dictionary<string, TextBox>();

        public VariableInputDialog(List<string> variables, string hint = null)
        {
            Text = "Значения переменных";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(60, 60, 60);
            ForeColor = Color.White;

            // Running top of the next row. Each section adds its height, and the final value
            // positions the buttons and sets the form height.
            int y = 15;
            int formWidth = 420;

            // Подсказка
            if (!string.IsNullOrEmpty(hint))
            {
                Controls.Add(new Label
                {
                    Text = hint,
                    Location = new Point(15, y),
                    Size = new Size(formWidth - 30, 40),
                    ForeColor = Color.LightGray,
                    Font = new Font("Consolas", 10)
                });
                y += 55;
            }

            // Поля ввода
            if (variables == null || variables.Count == 0)
            {
                Controls.Add(new Label
                {
                    Text = "Переменных для ввода нет.",
                    Location = new Point(15, y),
                    Size = new Size(formWidth - 30, 25),
                    ForeColor = Color.LightGray
                });
                y += 35;
            }
            else
            {
                foreach (var variable in variables)
                {
                    Controls.Add(new Label
                    {
                        Text = variable + " =",
                        Location = new Point(15, y + 3),
                        Size = new Size(60, 22),
                        ForeColor = Color.White
                    });

                    var txtBox = new TextBox
                    {
                        Location = new Point(80, y),
                        Size = new Size(formWidth - 100, 22),
                        Text = "0"
                    };

                    _boxes[variable] = txtBox;
                    Controls.Add(txtBox);
                    y += 30;
                }
            }

            // Кнопки
            var btnOk = new Button
            {
                Text = "Решить",
                DialogResult = DialogResult.OK,
                Location = new Point(formWidth / 2 - 150, y + 10),
                Size = new Size(140, 35),
                BackColor = Color.FromArgb(0, 150, 100),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };

            btnOk.Click += (s, e) =>
            {
                foreach (var kvp in _boxes)
                {
                    // Commas become dots and parsing uses the invariant culture, so "1,5" and
                    // "1.5" both give 1.5. NumberStyles.Float also accepts a sign, an exponent and
                    // surrounding spaces, but not thousands separators.
                    if (!double.TryParse(kvp.Value.Text.Replace(',', '.'),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                    {
                        CustomMessageBox.Show("Некорректное значение для «" + kvp.Key + "»", "Ошибка",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // Cancels the OK result that the button would otherwise close the dialog
                        // with, so the user can correct the value.
                        DialogResult = DialogResult.None;
                        return;
                    }
                    Values[kvp.Key] = val;
                }
            };

            var btnCancel = new Button
            {
                Text = "Отмена",
                DialogResult = DialogResult.Cancel,
                Location = new Point(formWidth / 2 + 10, y + 10),
                Size = new Size(120, 35),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };

            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            // The extra 60 pixels leave room for the buttons, which sit at y+10 and are 35 high.
            ClientSize = new Size(formWidth, y + 60);
        }
    }
}
