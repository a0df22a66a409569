/*
 * Builds a 75×48 tile for one power element, with a base label and a smaller raised exponent label
 * taken from power.Base and power.Super. Clicking the tile or either label passes this control and
 * the element to the edit callback. A delete button and two insert buttons appear on hover and are
 * hidden once the cursor is off the tile and all buttons. An insert button opens a menu whose item
 * position, 0 to 3, goes to the callback for that side.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace PelsaTor.Controls
{
    public class PowerThumbnailControl : UserControl
    {
        /// <summary>
        /// Click handlers read this when they fire; GetElement returns the same reference.
        /// </summary>
        private PowerElement _power;
        private Button _btnDelete;
        private Button _btnInsertBefore;
        private Button _btnInsertAfter;
        /// <summary>
        /// May be null; menu items invoke them with ?. so a missing callback turns the choice into
        /// a no-op.
        /// </summary>
        private Action<int> _insertBeforeCallback;
        private Action<int> _insertAfterCallback;

        public PowerElement GetElement()
        {
            return _power;
        }

        public PowerThumbnailControl(PowerElement power,
            Action<object, PowerElement> editCallback,
            Action<object> deleteCallback,
            Action<int> insertBefore = null,
            Action<int> insertAfter = null)
        {
            _power = power;
            _insertBeforeCallback = insertBefore;
            _insertAfterCallback = insertAfter;

            // Set before the buttons so their positions follow from it: delete at (57, 0),
            // insert-before at (2, 30), insert-after at (57, 30).
            this.Size = new Size(75, 48);
            this.BackColor = Color.FromArgb(255, 220, 255);
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Cursor = Cursors.Hand;

            // The base label sits at (24, 14) with an 11-point font, and the exponent label at
            // (40, 4), up and to the right, with a 9-point font.
            var baseLabel = new Label
            {
                Text = GetDisplayText(power.Base, "X"),
                Location = new Point(24, 14),
                Size = new Size(22, 18),
                Font = new Font("Arial", 11),
                Cursor = Cursors.Hand
            };

            var superLabel = new Label
            {
                Text = GetDisplayText(power.Super, "n"),
                Location = new Point(40, 4),
                Size = new Size(18, 10),
                Font = new Font("Arial", 9),
                Cursor = Cursors.Hand
            };

            // Кнопка удаления
            _btnDelete = new Button
            {
                Text = "×",
                Location = new Point(this.Width - 18, 0),
                Size = new Size(16, 16),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 6, FontStyle.Bold),
                Visible = false,
                Cursor = Cursors.Default
            };
            // Deletion passes only this control; the element is reachable through GetElement.
            _btnDelete.Click += (s, e) => deleteCallback?.Invoke(this);

            ToolTip deleteToolTip = new ToolTip();
            deleteToolTip.SetToolTip(_btnDelete, "Удалить элемент");

            // Кнопка вставки слева
            _btnInsertBefore = new Button
            {
                Text = "+",
                Location = new Point(2, this.Height - 18),
                Size = new Size(16, 16),
                BackColor = Color.FromArgb(70, 130, 200),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 8, FontStyle.Bold),
                Visible = false,
                Cursor = Cursors.Hand
            };
            _btnInsertBefore.Click += (s, e) => ShowInsertMenu(true);

            ToolTip insertBeforeToolTip = new ToolTip();
            insertBeforeToolTip.SetToolTip(_btnInsertBefore, "Вставить элемент слева");

            // Кнопка вставки справа
            _btnInsertAfter = new Button
            {
                Text = "+",
                Location = new Point(this.Width - 18, this.Height - 18),
                Size = new Size(16, 16),
                BackColor = Color.FromArgb(70, 130, 200),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 8, FontStyle.Bold),
                Visible = false,
                Cursor = Cursors.Hand
            };
            _btnInsertAfter.Click += (s, e) => ShowInsertMenu(false);

            ToolTip insertAfterToolTip = new ToolTip();
            insertAfterToolTip.SetToolTip(_btnInsertAfter, "Вставить элемент справа");

            this.Controls.Add(baseLabel);
            this.Controls.Add(superLabel);
            this.Controls.Add(_btnDelete);
            this.Controls.Add(_btnInsertBefore);
            this.Controls.Add(_btnInsertAfter);

            // Entering the tile shows all three buttons as a group.
            this.MouseEnter += (s, e) => {
                _btnDelete.Visible = true;
                _btnInsertBefore.Visible = true;
                _btnInsertAfter.Visible = true;
            };

            this.MouseLeave += (s, e) => {
                // Moving onto a child button raises the tile's MouseLeave, so the group is hidden
                // only when the cursor is over none of the buttons.
                if (!IsMouseOverAnyButton())
                {
                    _btnDelete.Visible = false;
                    _btnInsertBefore.Visible = false;
                    _btnInsertAfter.Visible = false;
                }
            };

            // Leaving a button hides the group only if the cursor has also left the tile's client
            // area.
            _btnDelete.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnDelete.MouseLeave += (s, e) => CheckAndHideButtons();
            _btnInsertBefore.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertBefore.MouseLeave += (s, e) => CheckAndHideButtons();
            _btnInsertAfter.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertAfter.MouseLeave += (s, e) => CheckAndHideButtons();

            this.Click += (s, e) => editCallback(this, _power);
            // Label clicks do not reach the tile's own Click handler, so each label is wired to
            // the edit callback separately.
            baseLabel.Click += (s, e) => editCallback(this, _power);
            superLabel.Click += (s, e) => editCallback(this, _power);
        }

        /// <summary>
        /// Creates a new menu per click. Its items, in the order text, fraction, power, index, pass
        /// their position 0 to 3, and the menu opens just under the clicked button at (2, 46) or
        /// (57, 46) in tile coordinates.
        /// </summary>
        private void ShowInsertMenu(bool insertBefore)
        {
            ContextMenuStrip menu = new ContextMenuStrip
            {
                Items =
        {
            { "abc Текст", null, (s, e) => { if (insertBefore) _insertBeforeCallback?.Invoke(0); else _insertAfterCallback?.Invoke(0); }},
            { "½ Дробь", null, (s, e) => { if (insertBefore) _insertBeforeCallback?.Invoke(1); else _insertAfterCallback?.Invoke(1); }},
            { "Xⁿ Степень", null, (s, e) => { if (insertBefore) _insertBeforeCallback?.Invoke(2); else _insertAfterCallback?.Invoke(2); }},
            { "Xn Индекс", null, (s, e) => { if (insertBefore) _insertBeforeCallback?.Invoke(3); else _insertAfterCallback?.Invoke(3); }}
        }
            };
            var button = insertBefore ? _btnInsertBefore : _btnInsertAfter;
            menu.Show(this, new Point(button.Left, button.Bottom));
        }

        private bool IsMouseOverAnyButton()
        {
            // Converts the screen position into each button's client space; only geometry is
            // tested, not Visible.
            Point mousePos = Cursor.Position;
            return _btnDelete.ClientRectangle.Contains(_btnDelete.PointToClient(mousePos)) ||
                   _btnInsertBefore.ClientRectangle.Contains(_btnInsertBefore.PointToClient(mousePos)) ||
                   _btnInsertAfter.ClientRectangle.Contains(_btnInsertAfter.PointToClient(mousePos));
        }

        private void KeepButtonsVisible()
        {
            _btnDelete.Visible = true;
            _btnInsertBefore.Visible = true;
            _btnInsertAfter.Visible = true;
        }

        private void CheckAndHideButtons()
        {
            // The cursor must be outside every button and outside the tile's client area before
            // the group is hidden.
            if (!IsMouseOverAnyButton() &&
                !this.ClientRectangle.Contains(this.PointToClient(Cursor.Position)))
            {
                _btnDelete.Visible = false;
                _btnInsertBefore.Visible = false;
                _btnInsertAfter.Visible = false;
            }
        }

        /// <summary>
        /// Only a non-empty composite is read, and only its first child. Text is cut to its first
        /// two characters with no ellipsis, so "abc" shows "ab", and any non-text first child shows
        /// "□". An empty composite, null or any other element type, a bare TextElement included,
        /// gives defaultValue: "X" for the base and "n" for the exponent.
        /// </summary>
        private string GetDisplayText(IFormulaElement element, string defaultValue)
        {
            if (element is CompositeElement comp && comp.Children.Count > 0)
            {
                var child = comp.Children[0];
                if (child is TextElement text)
                {
                    if (text.Content.Length > 2)
                        return text.Content.Substring(0, 2);
                    return text.Content;
                }
                return "□";
            }
            return defaultValue;
        }
    }
}
