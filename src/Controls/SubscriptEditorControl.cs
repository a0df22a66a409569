/*
 * Edits a SubscriptElement through two text boxes, one for the base and one for the index, plus a
 * row of symbol buttons that insert characters into the index box at the caret. Every edit
 * rebuilds part of the model from the box text. A base edit swaps in a new TextElement as Base,
 * and an index edit clears Sub's children and adds at most one TextElement. LoadElements fills
 * both boxes from the element with _isUpdating set, so loading does not echo back into the model.
 * Because GetTextFromElement flattens nested content to plain text, any structure inside Base or
 * Sub collapses into a single TextElement on the first edit of that box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class SubscriptEditorControl : UserControl
    {
        private SubscriptElement _subscript;
        private TextBox _baseTextBox;
        private TextBox _subTextBox;
        private EventHandler _onChange;
        private EventHandler<EditRequestEventArgs> _onEditRequested;
        /// <summary>
        /// Set only while LoadElements fills the boxes. Both Update methods return early while it
        /// is true, so the TextChanged events raised by loading neither rebuild the element nor
        /// raise _onChange.
        /// </summary>
        private bool _isUpdating = false;

        public SubscriptEditorControl(SubscriptElement subscript, EventHandler onChange, EventHandler<EditRequestEventArgs> onEditRequested)
        {
            _subscript = subscript;
            _onChange = onChange;
            _onEditRequested = onEditRequested;
            
            this.Size = new Size(700, 240);
            this.BackColor = Color.FromArgb(240, 240, 255);
            this.Padding = new Padding(10);
            this.AutoScroll = true;

            Label titleLabel = new Label
            {
                Text = "Редактор нижнего индекса",
                Location = new Point(10, 10),
                Size = new Size(200, 25),
                Font = new Font("Segoe UI", 11, FontStyle.Bold)
            };
            this.Controls.Add(titleLabel);

            Label baseLabel = new Label
            {
                Text = "Основа:",
                Location = new Point(10, 50),
                Size = new Size(80, 25),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(baseLabel);

            _baseTextBox = new TextBox
            {
                Location = new Point(100, 48),
                Size = new Size(400, 25),
                Font = new Font("Arial", 12),
                BorderStyle = BorderStyle.FixedSingle
            };
            _baseTextBox.TextChanged += (s, e) =>
            {
                UpdateBaseElement();
            };
            this.Controls.Add(_baseTextBox);

            Label subLabel = new Label
            {
                Text = "Индекс:",
                Location = new Point(10, 95),
                Size = new Size(80, 25),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(subLabel);

            _subTextBox = new TextBox
            {
                Location = new Point(100, 93),
                Size = new Size(400, 25),
                Font = new Font("Arial", 12),
                BorderStyle = BorderStyle.FixedSingle
            };
            _subTextBox.TextChanged += (s, e) =>
            {
                UpdateSubElement();
            };
            this.Controls.Add(_subTextBox);

            // Nine symbol buttons, each 45 pixels wide and spaced every 50 pixels inside this
            // panel. Each one inserts its own caption into the index box.
            Panel symbolsPanel = new Panel
            {
                Location = new Point(100, 130),
                Size = new Size(500, 40),
                BackColor = Color.Transparent
            };

            Button underscoreBtn = new Button
            {
                Text = "_",
                Location = new Point(0, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            underscoreBtn.Click += (s, e) => InsertSymbolIntoSub("_");

            Button openBraceBtn = new Button
            {
                Text = "{",
                Location = new Point(50, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            openBraceBtn.Click += (s, e) => InsertSymbolIntoSub("{");

            Button closeBraceBtn = new Button
            {
                Text = "}",
                Location = new Point(100, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            closeBraceBtn.Click += (s, e) => InsertSymbolIntoSub("}");

            Button openParenBtn = new Button
            {
                Text = "(",
                Location = new Point(150, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            openParenBtn.Click += (s, e) => InsertSymbolIntoSub("(");

            Button closeParenBtn = new Button
            {
                Text = ")",
                Location = new Point(200, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            closeParenBtn.Click += (s, e) => InsertSymbolIntoSub(")");

            Button plusBtn = new Button
            {
                Text = "+",
                Location = new Point(250, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            plusBtn.Click += (s, e) => InsertSymbolIntoSub("+");

            Button minusBtn = new Button
            {
                Text = "-",
                Location = new Point(300, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            minusBtn.Click += (s, e) => InsertSymbolIntoSub("-");

            Button equalBtn = new Button
            {
                Text = "=",
                Location = new Point(350, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            equalBtn.Click += (s, e) => InsertSymbolIntoSub("=");

            Button commaBtn = new Button
            {
                Text = ",",
                Location = new Point(400, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            commaBtn.Click += (s, e) => InsertSymbolIntoSub(",");

            symbolsPanel.Controls.AddRange(new Control[] {
                underscoreBtn, openBraceBtn, closeBraceBtn, openParenBtn, closeParenBtn,
                plusBtn, minusBtn, equalBtn, commaBtn
            });
            this.Controls.Add(symbolsPanel);

            LoadElements();
        }

        /// <summary>
        /// The symbol goes in at SelectionStart, so any selected text is kept rather than replaced.
        /// The caret position is captured first so it can be restored just after the inserted
        /// symbol. For example, with text "ab" and the caret at 1, inserting "{" gives "a{b" with
        /// the caret at 2. Focus returns to the index box so typing can continue.
        /// </summary>
        private void InsertSymbolIntoSub(string symbol)
        {
            int pos = _subTextBox.SelectionStart;
            _subTextBox.Text = _subTextBox.Text.Insert(pos, symbol);
            _subTextBox.SelectionStart = pos + symbol.Length;
            _subTextBox.SelectionLength = 0;
            _subTextBox.Focus();
            UpdateSubElement();
        }

        /// <summary>
        /// Base is replaced by a new TextElement on every keystroke rather than updated in place.
        /// Its Parent is set to the subscript so the new element is linked into the tree. An empty
        /// box still produces a TextElement, with empty Content.
        /// </summary>
        private void UpdateBaseElement()
        {
            if (_isUpdating) return;
            
            string text = _baseTextBox.Text;
            var textElem = new TextElement { Content = text };
            textElem.Parent = _subscript;
            _subscript.Base = textElem;
            _onChange?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sub itself is kept and only its children are rebuilt. An empty box leaves Sub with no
        /// children, while any text becomes exactly one TextElement child parented to Sub. Sub must
        /// not be null here.
        /// </summary>
        private void UpdateSubElement()
        {
            if (_isUpdating) return;
            
            string text = _subTextBox.Text;
            
            _subscript.Sub.Children.Clear();
            
            if (!string.IsNullOrEmpty(text))
            {
                var textElem = new TextElement { Content = text };
                textElem.Parent = _subscript.Sub;
                _subscript.Sub.Children.Add(textElem);
            }
            
            _onChange?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Both boxes are filled inside the guard. Setting Text raises TextChanged synchronously,
        /// so resetting the flag afterwards re-enables normal editing only once loading is
        /// finished.
        /// </summary>
        private void LoadElements()
        {
            _isUpdating = true;
            
            string baseText = GetTextFromElement(_subscript.Base);
            _baseTextBox.Text = baseText;
            
            string subText = GetTextFromElement(_subscript.Sub);
            _subTextBox.Text = subText;
            
            _isUpdating = false;
        }

        /// <summary>
        /// A TextElement gives its Content, and a CompositeElement gives its children's text joined
        /// depth-first. Null, an empty composite or any other element type gives "". For example, a
        /// Sub holding children "i" and "+1" yields "i+1".
        /// </summary>
        private string GetTextFromElement(IFormulaElement element)
        {
            if (element is TextElement text)
                return text.Content;
            if (element is CompositeElement comp && comp.Children.Count > 0)
            {
                string result = "";
                foreach (var child in comp.Children)
                    result += GetTextFromElement(child);
                return result;
            }
            return "";
        }
    }
}
