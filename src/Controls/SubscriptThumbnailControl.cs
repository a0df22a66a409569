/*
 * Builds a 75×48 tile for one subscript element, with a base label and a smaller lowered label
 * taken from subscript.Base and subscript.Sub. Clicking the tile or either label passes this
 * control and the element to the edit callback. A delete button and two insert buttons are shown
 * on hover and hidden once the cursor has left the tile and every button. An insert button opens a
 * menu whose item position, 0 to 3, goes to the insert callback for that side.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace PelsaTor.Controls
{
    public class SubscriptThumbnailControl : UserControl
    {
        /// <summary>
        /// Click handlers read this when they fire; GetElement returns the same reference.
        /// </summary>
        private SubscriptElement _subscript;
        private Button _btnDelete;
        private Button _btnInsertBefore;
        private Button _btnInsertAfter;
        /// <summary>
        /// May be null; menu items call them through ?. so choosing an item without a callback does
        /// nothing.
        /// </summary>
        private Action<int> _insertBeforeCallback;
        private Action<int> _insertAfterCallback;

        public SubscriptElement GetElement()
        {
            return _subscript;
        }

        public SubscriptThumbnailControl(SubscriptElement subscript,
            Action<object, SubscriptElement> editCallback,
            Action<object> deleteCallback,
            Action<int> insertBefore = null,
            Action<int> insertAfter = null)
        {
            _subscript = subscript;
            _insertBeforeCallback = insertBefore;
            _insertAfterCallback = insertAfter;

            // Set before the buttons are built, because their positions are derived from it:
            // delete at (57, 0), insert-before at (2, 30), insert-after at (57, 30).
            this.Size = new Size(75, 48);
            this.BackColor = Color.FromArgb(220, 220, 255);
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Cursor = Cursors.Hand;

            // The base label sits at (24, 10) with an 11-point font; the subscript label below it,
            // at (32, 22), uses a 9-point font.
            var baseLabel = new Label
            {
                Text = GetDisplayText(subscript.Base, "X"),
                Location = new Point(24, 10),
                Size = new Size(30, 18),
                Font = new Font("Arial", 11),
                Cursor = Cursors.Hand
            };

            var subLabel = new Label
            {
                Text = GetDisplayText(subscript.Sub, "n"),
                Location = new Point(32, 22),
                Size = new Size(18, 13),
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
            // Deletion passes only this control; the element itself is reachable through
            // GetElement.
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
            this.Controls.Add(subLabel);
            this.Controls.Add(_btnDelete);
            this.Controls.Add(_btnInsertBefore);
            this.Controls.Add(_btnInsertAfter);

            // Entering the tile shows all three buttons at once.
            this.MouseEnter += (s, e) => {
                _btnDelete.Visible = true;
                _btnInsertBefore.Visible = true;
                _btnInsertAfter.Visible = true;
            };

            this.MouseLeave += (s, e) => {
                // Entering a child button fires the tile's MouseLeave, so the group stays visible
                // when the cursor is over any button.
                if (!IsMouseOverAnyButton())
                {
                    _btnDelete.Visible = false;
                    _btnInsertBefore.Visible = false;
                    _btnInsertAfter.Visible = false;
                }
            };

            // Each button keeps the group visible while hovered; leaving one hides the group only
            // if the cursor is also outside the tile.
            _btnDelete.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnDelete.MouseLeave += (s, e) => CheckAndHideButtons();
            _btnInsertBefore.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertBefore.MouseLeave += (s, e) => CheckAndHideButtons();
            _btnInsertAfter.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertAfter.MouseLeave += (s, e) => CheckAndHideButtons();

            this.Click += (s, e) => editCallback(this, _subscript);
            // Clicks on a child label do not raise the tile's Click, so both labels get their own
            // edit handler.
            baseLabel.Click += (s, e) => editCallback(this, _subscript);
            subLabel.Click += (s, e) => editCallback(this, _subscript);
        }

        /// <summary>
        /// Builds a new menu per click. Its items, in the order text, fraction, power, index, pass
        /// their position 0 to 3, and it opens below the clicked button at (2, 46) or (57, 46) in
        /// tile coordinates.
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
            // Screen coordinates are converted into each button's client space; the hit test
            // ignores Visible.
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
            // Hides only when the cursor is outside every button and outside the tile's client
            // area.
            if (!IsMouseOverAnyButton() &&
                !this.ClientRectangle.Contains(this.PointToClient(Cursor.Position)))
            {
                _btnDelete.Visible = false;
                _btnInsertBefore.Visible = false;
                _btnInsertAfter.Visible = false;
            }
        }

        /// <summary>
        /// A non-empty composite is read through its first child only, and text there or a bare
        /// TextElement is cut to two characters with no ellipsis, so "abc" shows "ab". A non-text
        /// first child shows "□". An empty composite, null or any other element gives defaultValue:
        /// "X" for the base, "n" for the subscript.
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
            else if (element is TextElement directText)
            {
                if (directText.Content.Length > 2)
                    return directText.Content.Substring(0, 2);
                return directText.Content;
            }
            return defaultValue;
        }
    }
}
