/*
 * Edits a two-part formula element through two text boxes, one for the base and one for the index,
 * and writes each keystroke back into the element. The base text replaces the base with a fresh
 * ChemTextElement, while the index text replaces the children of the index element, which itself
 * stays in place. On construction, LoadElements flattens both parts to plain text under the
 * _isUpdating guard, so filling the boxes does not rewrite the element. Both parts are reached
 * only through the virtual BaseElement and IndexElement properties, and onChange is raised after
 * each edit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class ChemSubscriptEditorControl : UserControl
    {
        private readonly IChemFormulaElement _element;
        private TextBox _baseTextBox;
        private TextBox _subTextBox;
        private EventHandler _onChange;
        private EventHandler<ChemEditRequestEventArgs> _onEditRequested;
        /// <summary>
        /// True only while LoadElements fills the boxes; the TextChanged handlers return early
        /// during that time.
        /// </summary>
        private bool _isUpdating = false;

        /// <summary>
        /// Public entry for subscripts: the title, the "_" index-symbol button and the subscript
        /// element are fixed here.
        /// </summary>
        public ChemSubscriptEditorControl(ChemSubscriptElement subscript, EventHandler onChange, EventHandler<ChemEditRequestEventArgs> onEditRequested)
            : this(subscript, "Редактор нижнего индекса", "_", onChange, onEditRequested) { }

        /// <summary>
        /// Shared with ChemSuperscriptEditorControl, which passes its own title and index symbol
        /// and overrides BaseElement and IndexElement.
        /// </summary>
        protected ChemSubscriptEditorControl(IChemFormulaElement element, string titleText, string indexSymbol, EventHandler onChange, EventHandler<ChemEditRequestEventArgs> onEditRequested)
        {
            _element = element;
            _onChange = onChange;
            _onEditRequested = onEditRequested;

            this.Size = new Size(700, 240);
            this.BackColor = Color.FromArgb(240, 240, 255);
            this.Padding = new Padding(10);
            this.AutoScroll = true;

            var title = new Label
            {
                Text = titleText,
                Location = new Point(10, 10),
                Size = new Size(200, 25),
                Font = new Font("Segoe UI", 11, FontStyle.Bold)
            };
            this.Controls.Add(title);

            var baseLabel = new Label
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
            _baseTextBox.TextChanged += (s, e) => UpdateBaseElement();
            this.Controls.Add(_baseTextBox);

            var subLabel = new Label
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
            _subTextBox.TextChanged += (s, e) => UpdateSubElement();
            this.Controls.Add(_subTextBox);

            var buttonPanel = new Panel
            {
                Location = new Point(100, 130),
                Size = new Size(500, 40),
                BackColor = Color.Transparent
            };

            var btnSub = new Button
            {
                Text = indexSymbol,
                Location = new Point(0, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            // The first button inserts this control's own index symbol, so a derived editor gets a
            // different first button from the same layout.
            btnSub.Click += (s, e) => InsertSymbolIntoSub(indexSymbol);

            var btnOpenBrace = new Button
            {
                Text = "{",
                Location = new Point(50, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            btnOpenBrace.Click += (s, e) => InsertSymbolIntoSub("{");

            var btnCloseBrace = new Button
            {
                Text = "}",
                Location = new Point(100, 5),
                Size = new Size(45, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            btnCloseBrace.Click += (s, e) => InsertSymbolIntoSub("}");

            buttonPanel.Controls.AddRange(new Control[] { btnSub, btnOpenBrace, btnCloseBrace });
            this.Controls.Add(buttonPanel);

            // LoadElements reads BaseElement and IndexElement, which are virtual. C# dispatches
            // these to the derived override even from the base constructor, which lets a derived
            // editor load its own parts here.
            LoadElements();
        }

        protected IChemFormulaElement EditedElement => _element;

        /// <summary>
        /// The base implementation casts to ChemSubscriptElement, so a derived editor that hands in
        /// another element type must override both this and IndexElement.
        /// </summary>
        protected virtual IChemFormulaElement BaseElement
        {
            get => ((ChemSubscriptElement)_element).Base;
            set => ((ChemSubscriptElement)_element).Base = value;
        }

        protected virtual IChemFormulaElement IndexElement => ((ChemSubscriptElement)_element).Sub;

        /// <summary>
        /// Inserts at the caret and then places the caret after the inserted text: with "H2" and
        /// the caret at 1, inserting "{" gives "H{2" with the caret at 2. Any selected text is
        /// kept, not replaced.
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
        /// Builds a new ChemTextElement from the whole box text, even when it is empty, and assigns
        /// it as the base, so any structure previously under the base is dropped.
        /// </summary>
        private void UpdateBaseElement()
        {
            if (_isUpdating) return;

            string baseText = _baseTextBox.Text;
            var baseElement = new ChemTextElement { Content = baseText };
            baseElement.Parent = _element;
            BaseElement = baseElement;
            _onChange?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unlike the base, the index element object is kept and only its children are replaced. An
        /// empty box leaves it with no children rather than an empty text child.
        /// </summary>
        private void UpdateSubElement()
        {
            if (_isUpdating) return;
            string subText = _subTextBox.Text;
            IndexElement.Children.Clear();
            if (!string.IsNullOrEmpty(subText))
            {
                var textElement = new ChemTextElement { Content = subText };
                textElement.Parent = IndexElement;
                IndexElement.Children.Add(textElement);
            }
            _onChange?.Invoke(this, EventArgs.Empty);
        }

        private void LoadElements()
        {
            // The guard has to be set before the Text assignments. Each assignment raises
            // TextChanged, which would otherwise replace the element's parts with flattened text
            // and fire onChange during construction.
            _isUpdating = true;
            string baseText = GetTextFromElement(BaseElement);
            _baseTextBox.Text = baseText;
            string subText = GetTextFromElement(IndexElement);
            _subTextBox.Text = subText;
            _isUpdating = false;
        }

        /// <summary>
        /// Flattens an element to its text by concatenating text leaves depth-first: a composite
        /// whose children are texts "C" and "O" yields "CO". A null element, an empty composite and
        /// any other element kind all yield an empty string.
        /// </summary>
        private string GetTextFromElement(IChemFormulaElement element)
        {
            if (element is ChemTextElement text)
                return text.Content;
            if (element is ChemCompositeElement composite && composite.Children.Count > 0)
            {
                string result = "";
                foreach (var child in composite.Children)
                    result += GetTextFromElement(child);
                return result;
            }
            return "";
        }
    }
}
