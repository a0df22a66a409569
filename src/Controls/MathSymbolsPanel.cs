/*
 * Builds a scrolling grid of 40-pixel buttons: the fixed symbols first, then the custom symbols
 * from CustomSymbolStorage, then a blue add button. A click passes either a string or a custom
 * symbol object to the one callback, so the receiver has to tell them apart by type. The add
 * button opens CustomSymbolDialog and adds the result to the storage. FillGrid then rebuilds the
 * whole grid, so the new symbol appears with the others.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Symbol palette of the formula editors. A standard symbol is passed to onSymbol as a string,
    /// a saved custom symbol as its CustomSymbol; the "+" button draws a new one.
    /// </summary>
    public class MathSymbolsPanel : UserControl
    {
        private static readonly string[] Symbols =
        {
            "α", "β", "γ", "δ", "ε", "ζ", "η", "θ", "ι", "κ", "λ", "μ",
            "ν", "ξ", "π", "ρ", "σ", "τ", "υ", "φ", "χ", "ψ", "ω",
            "Γ", "Δ", "Θ", "Λ", "Ξ", "Π", "Σ", "Φ", "Ψ", "Ω",
            "+", "−", "±", "∓", "×", "÷", "·", "=", "≠", "≈", "≡",
            "<", ">", "≤", "≥", "∝", "√", "∛", "∞", "∑", "∏", "∫", "∮",
            "∂", "∇", "∆", "°", "′", "″", "%", "‰",
            "→", "←", "↔", "⇌", "⇒", "⇔", "↑", "↓",
            "∈", "∉", "⊂", "⊆", "∪", "∩", "∅", "∀", "∃", "∠", "⊥", "∥"
        };

        /// <summary>
        /// Can be null; every click invokes it with ?., so a click then does nothing.
        /// </summary>
        private readonly Action<object> _onSymbol;
        private readonly CustomSymbolStorage _storage = new CustomSymbolStorage();
        private readonly FlowLayoutPanel _grid;
        /// <summary>
        /// A ToolTip is a component, not a child control, so disposing the panel's Controls does
        /// not release it; Dispose does that explicitly.
        /// </summary>
        private readonly ToolTip _toolTip = new ToolTip();

        public MathSymbolsPanel(Action<object> onSymbol)
        {
            _onSymbol = onSymbol;
            BackColor = Color.FromArgb(225, 225, 225);

            // Dock Fill with AutoScroll shows a scroll bar once the buttons wrap past the panel's
            // height.
            _grid = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(5)
            };
            Controls.Add(_grid);

            FillGrid();
        }

        private void FillGrid()
        {
            // FillGrid runs again after each new symbol. Disposing a child removes it from its
            // parent's Controls, so this loop empties the grid before it is refilled.
            _grid.SuspendLayout();
            while (_grid.Controls.Count > 0)
                _grid.Controls[0].Dispose();

            foreach (string symbol in Symbols)
            {
                var button = CreateButton();
                button.Text = symbol;
                // The foreach variable is a fresh copy on each pass, so every button's lambda
                // keeps its own symbol.
                button.Click += (s, e) => _onSymbol?.Invoke(symbol);
                _grid.Controls.Add(button);
            }

            // Newest custom symbols first, as the storage returns them.
            foreach (var customSymbol in _storage.GetAllSymbols())
            {
                var button = CreateButton();
                button.BackgroundImage = customSymbol.GetImage();
                button.BackgroundImageLayout = ImageLayout.Zoom;
                // Custom symbols have no text on the button, so the tooltip is their only label.
                _toolTip.SetToolTip(button, customSymbol.Name);
                button.Click += (s, e) => _onSymbol?.Invoke(customSymbol);
                _grid.Controls.Add(button);
            }

            // Added after all symbols, so the add button always stays last in the grid.
            var btnAdd = CreateButton();
            btnAdd.Text = "+";
            btnAdd.BackColor = Color.FromArgb(0, 122, 204);
            btnAdd.ForeColor = Color.White;
            _toolTip.SetToolTip(btnAdd, "Создать пользовательский символ");
            btnAdd.Click += (s, e) => AddCustomSymbol();
            _grid.Controls.Add(btnAdd);
            _grid.ResumeLayout();
        }

        private Button CreateButton()
        {
            // Each button gets its own Font and the shared border colour set below.
            var button = new Button
            {
                Size = new Size(40, 40),
                Margin = new Padding(2),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.Black,
                Font = new Font("Segoe UI", 12),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(180, 180, 180);
            return button;
        }

        private void AddCustomSymbol()
        {
            using (var dialog = new CustomSymbolDialog())
            {
                // A cancelled dialog, or one that produced no symbol, leaves both the storage and
                // the grid untouched.
                if (dialog.ShowDialog(this) == DialogResult.OK && dialog.CreatedSymbol != null)
                {
                    // The other editor's palette may have saved symbols since this one loaded;
                    // reloading first keeps Save from overwriting them.
                    _storage.Load();
                    _storage.AddSymbol(dialog.CreatedSymbol);
                    FillGrid();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _toolTip.Dispose();
            base.Dispose(disposing);
        }
    }
}
