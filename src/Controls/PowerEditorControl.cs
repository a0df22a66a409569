/*
 * Edits a PowerElement through two text boxes, one for the base and one for the superscript. Every
 * TextChanged rebuilds the matching part of the model from the box text and raises _onChange. The
 * symbol buttons insert text at the caret of the superscript box and then run the same update.
 * LoadElements fills the boxes once at the end of the constructor, with _isUpdating set so that
 * filling them writes nothing back to the model.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class PowerEditorControl : UserControl
    {
        private PowerElement _power;
        private TextBox _baseTextBox;
        private TextBox _superTextBox;
        private EventHandler _onChange;
        private EventHandler<EditRequestEventArgs> _onEditRequested;
        /// <summary>
        /// True only inside LoadElements; both Update methods return at once while it is set,
        /// because assigning Text there fires TextChanged.
        /// </summary>
        private bool _isUpdating = false;

        public PowerEditorControl(PowerElement power, EventHandler onChange,
            EventHandler<EditRequestEventArgs> onEditRequested)
        {
            _power = power;
            _onChange = onChange;
            _onEditRequested = onEditRequested;

            this.Size = new Size(700, 240);
            this.BackColor = Color.FromArgb(255, 240, 255);
            this.Padding = new Padding(10);
            this.AutoScroll = true;

            var lblTitle = new Label
            {
                Text = "Редактор степени",
                Location = new Point(10, 10),
                Size = new Size(200, 25),
                Font = new Font("Segoe UI", 11, FontStyle.Bold)
            };
            this.Controls.Add(lblTitle);

            var lblBase = new Label
            {
                Text = "Основа:",
                Location = new Point(10, 50),
                Size = new Size(80, 25),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(lblBase);

            _baseTextBox = new TextBox
            {
                Location = new Point(100, 48),
                Size = new Size(400, 25),
                Font = new Font("Arial", 12),
                BorderStyle = BorderStyle.FixedSingle
            };
            // Each keystroke replaces the whole base; see UpdateBaseElement.
            _baseTextBox.TextChanged += (s, e) => UpdateBaseElement();
            this.Controls.Add(_baseTextBox);

            var lblSuper = new Label
            {
                Text = "Степень:",
                Location = new Point(10, 95),
                Size = new Size(80, 25),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(lblSuper);

            _superTextBox = new TextBox
            {
                Location = new Point(100, 93),
                Size = new Size(400, 25),
                Font = new Font("Arial", 12),
                BorderStyle = BorderStyle.FixedSingle
            };
            _superTextBox.TextChanged += (s, e) => UpdateSuperElement();
            this.Controls.Add(_superTextBox);

            var symbolsPanel = new Panel
            {
                Location = new Point(100, 130),
                Size = new Size(500, 40),
                BackColor = Color.Transparent
            };

            var btnLParen = new Button
            {
                Text = "(",
                Location = new Point(0, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            // All symbol buttons insert at the caret of the superscript box, never into the base
            // box.
            btnLParen.Click += (s, e) => InsertSymbolIntoSuper("(");

            var btnRParen = new Button
            {
                Text = ")",
                Location = new Point(50, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            btnRParen.Click += (s, e) => InsertSymbolIntoSuper(")");

            var btnLBrace = new Button
            {
                Text = "{",
                Location = new Point(100, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            btnLBrace.Click += (s, e) => InsertSymbolIntoSuper("{");

            var btnRBrace = new Button
            {
                Text = "}",
                Location = new Point(150, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            btnRBrace.Click += (s, e) => InsertSymbolIntoSuper("}");

            var btnCaret = new Button
            {
                Text = "^",
                Location = new Point(200, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(200, 100, 0),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            btnCaret.Click += (s, e) => InsertSymbolIntoSuper("^");

            var btnTimes = new Button
            {
                Text = "×",
                Location = new Point(250, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 14, FontStyle.Bold)
            };
            btnTimes.Click += (s, e) => InsertSymbolIntoSuper("×");

            var btnPowerPower = new Button
            {
                Text = "^{}",
                Location = new Point(300, 5),
                Size = new Size(60, 30),
                BackColor = Color.FromArgb(200, 100, 0),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            // Inserts a "^{}" group and leaves the caret between the braces.
            btnPowerPower.Click += (s, e) => InsertPowerPower();

            symbolsPanel.Controls.AddRange(new Control[]
            {
                btnLParen, btnRParen, btnLBrace, btnRBrace, btnCaret, btnTimes, btnPowerPower
            });
            this.Controls.Add(symbolsPanel);

            // Runs after both boxes and their handlers exist, so it works under _isUpdating to
            // avoid rewriting the model with the text it loads.
            LoadElements();
        }

        /// <summary>
        /// Inserts at SelectionStart and moves the caret past the symbol: with "ab" and the caret
        /// at 2, clicking "(" gives "ab(" with the caret at 3. Selected text is kept, not replaced,
        /// because only the start position is used.
        /// </summary>
        private void InsertSymbolIntoSuper(string symbol)
        {
            int pos = _superTextBox.SelectionStart;
            _superTextBox.Text = _superTextBox.Text.Insert(pos, symbol);
            _superTextBox.SelectionStart = pos + symbol.Length;
            _superTextBox.SelectionLength = 0;
            _superTextBox.Focus();
            UpdateSuperElement();
        }

        /// <summary>
        /// Places the caret two characters after the insertion point, inside the braces: "x" with
        /// the caret at 1 becomes "x^{}" with the caret at 3, ready for the nested exponent.
        /// </summary>
        private void InsertPowerPower()
        {
            int pos = _superTextBox.SelectionStart;
            _superTextBox.Text = _superTextBox.Text.Insert(pos, "^{}");
            _superTextBox.SelectionStart = pos + 2;
            _superTextBox.SelectionLength = 0;
            _superTextBox.Focus();
            UpdateSuperElement();
        }

        /// <summary>
        /// Unless loading, installs a brand-new TextElement parented to _power as Base, so whatever
        /// Base held before is replaced by plain text, even an empty string.
        /// </summary>
        private void UpdateBaseElement()
        {
            if (_isUpdating) return;
            var baseText = _baseTextBox.Text;
            var newElement = new TextElement();
            newElement.Content = baseText;
            newElement.Parent = _power;
            _power.Base = newElement;
            _onChange?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clears Super's children and, for non-empty text, adds back one TextElement holding the
        /// whole string; an empty box leaves Super with no children. Any structure in the
        /// superscript therefore survives only as characters such as "^{}" inside that text.
        /// </summary>
        private void UpdateSuperElement()
        {
            if (_isUpdating) return;

            var superText = _superTextBox.Text;

            _power.Super.Children.Clear();
            if (!string.IsNullOrEmpty(superText))
            {
                var textElement = new TextElement();
                textElement.Content = superText;
                textElement.Parent = _power.Super;
                _power.Super.Children.Add(textElement);
            }

            _onChange?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Flattens Base and Super into strings through GetTextFromElement and shows them; with the
        /// flag set, the resulting TextChanged events change nothing.
        /// </summary>
        private void LoadElements()
        {
            _isUpdating = true;

            var baseText = GetTextFromElement(_power.Base);
            _baseTextBox.Text = baseText;

            var superText = GetTextFromElement(_power.Super);
            _superTextBox.Text = superText;

            _isUpdating = false;
        }

        /// <summary>
        /// Recursively concatenates text: a TextElement yields its Content, and a CompositeElement
        /// yields its children's text in order (children "a" and "b" give "ab"). Any other element,
        /// or a composite with no children, yields an empty string.
        /// </summary>
        private string GetTextFromElement(IFormulaElement element)
        {
            if (element is TextElement text)
                return text.Content;

            if (element is CompositeElement composite && composite.Children.Count > 0)
            {
                string result = "";
                foreach (var child in composite.Children)
                {
                    result += GetTextFromElement(child);
                }
                return result;
            }

            return "";
        }
    }
}
