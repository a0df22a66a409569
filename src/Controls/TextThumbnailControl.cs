/*
 * Shows one TextElement as a small tile with its first characters and calls back to the owner for
 * everything else. Clicking the tile or its label calls editCallback, and the hidden delete button
 * calls deleteCallback with this control. The two arrow buttons open a menu that passes a type
 * code to the insert-before or insert-after callback. The three buttons appear while the mouse is
 * over the tile and stay visible while it moves onto any of them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class TextThumbnailControl : UserControl
    {
        private TextElement _textElement;
        private Button _btnDelete;
        private Button _btnInsertBefore;
        private Button _btnInsertAfter;
        private Label _textLabel;
        /// <summary>
        /// Receive the position of the chosen item in the insert menu, from 0 for the text item to
        /// 3 for the index item; either may be null, which makes its menu items do nothing.
        /// </summary>
        private Action<int> _insertBeforeCallback;
        private Action<int> _insertAfterCallback;

        public TextElement GetElement() => _textElement;

        public TextThumbnailControl(
            TextElement textElement,
            Action<object, TextElement> editCallback,
            Action<object> deleteCallback,
            Action<int> insertBefore = null,
            Action<int> insertAfter = null)
        {
            _textElement = textElement;
            _insertBeforeCallback = insertBefore;
            _insertAfterCallback = insertAfter;

            // Size is set before the buttons because their positions derive from Width and Height:
            // 75 − 18 = 57 and 48 − 18 = 30 give the right and bottom corners.
            this.Size = new Size(75, 48);
            this.BackColor = Color.FromArgb(200, 220, 255);
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Cursor = Cursors.Hand;

            // Shows the placeholder "Abc" for null or empty content. Longer text is cut to four
            // characters plus "..", so "alpha" shows as "alph.." while "beta" shows unchanged.
            _textLabel = new Label
            {
                Text = string.IsNullOrEmpty(_textElement.Content) ? "Abc" :
                       (_textElement.Content.Length > 4 ? _textElement.Content.Substring(0, 4) + ".." : _textElement.Content),
                Location = new Point(18, 12),
                Size = new Size(38, 18),
                Font = new Font("Arial", 11),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };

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
            // Passes the tile itself, so the owner can remove this control.
            _btnDelete.Click += (s, e) => deleteCallback?.Invoke(this);

            var toolTipDelete = new ToolTip();
            toolTipDelete.SetToolTip(_btnDelete, "Удалить элемент");

            _btnInsertBefore = new Button
            {
                Text = "◀",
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

            var toolTipBefore = new ToolTip();
            toolTipBefore.SetToolTip(_btnInsertBefore, "Вставить элемент слева");

            _btnInsertAfter = new Button
            {
                Text = "▶",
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

            var toolTipAfter = new ToolTip();
            toolTipAfter.SetToolTip(_btnInsertAfter, "Вставить элемент справа");

            this.Controls.Add(_textLabel);
            this.Controls.Add(_btnDelete);
            this.Controls.Add(_btnInsertBefore);
            this.Controls.Add(_btnInsertAfter);

            this.MouseEnter += (s, e) => { _btnDelete.Visible = true; _btnInsertBefore.Visible = true; _btnInsertAfter.Visible = true; };
            // Moving from the tile onto one of its buttons raises the tile's MouseLeave, so the
            // buttons are hidden only when the cursor is over none of them.
            this.MouseLeave += (s, e) => { if (!IsMouseOverAnyButton()) { _btnDelete.Visible = false; _btnInsertBefore.Visible = false; _btnInsertAfter.Visible = false; } };

            // These handlers keep the buttons up while the cursor moves among them and the tile,
            // and hide them once it is outside all of them.
            _btnDelete.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnDelete.MouseLeave += (s, e) => CheckAndHideButtons();
            _btnInsertBefore.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertBefore.MouseLeave += (s, e) => CheckAndHideButtons();
            _btnInsertAfter.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertAfter.MouseLeave += (s, e) => CheckAndHideButtons();

            this.Click += (s, e) => editCallback(this, _textElement);
            _textLabel.Click += (s, e) => editCallback(this, _textElement);
        }

        /// <summary>
        /// Builds a new menu on each call, and insertBefore picks which callback its items call.
        /// The menu opens under the left arrow button, in this control's coordinates.
        /// </summary>
        private void ShowInsertMenu(bool insertBefore)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("abc Текст", null, (s, e) => { if (insertBefore) _insertBeforeCallback?.Invoke(0); else _insertAfterCallback?.Invoke(0); });
            menu.Items.Add("½ Дробь", null, (s, e) => { if (insertBefore) _insertBeforeCallback?.Invoke(1); else _insertAfterCallback?.Invoke(1); });
            menu.Items.Add("Xⁿ Степень", null, (s, e) => { if (insertBefore) _insertBeforeCallback?.Invoke(2); else _insertAfterCallback?.Invoke(2); });
            menu.Items.Add("Xn Индекс", null, (s, e) => { if (insertBefore) _insertBeforeCallback?.Invoke(3); else _insertAfterCallback?.Invoke(3); });
            var point = new Point(_btnInsertBefore.Left, _btnInsertBefore.Bottom);
            menu.Show(this, point);
        }

        /// <summary>
        /// Converts the screen cursor position into each button's client coordinates and tests it
        /// against that button's rectangle.
        /// </summary>
        private bool IsMouseOverAnyButton()
        {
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

        /// <summary>
        /// Hides the buttons only when the cursor is on none of them and also outside the tile's
        /// own client area.
        /// </summary>
        private void CheckAndHideButtons()
        {
            if (!IsMouseOverAnyButton() && !this.ClientRectangle.Contains(this.PointToClient(Cursor.Position)))
            {
                _btnDelete.Visible = false;
                _btnInsertBefore.Visible = false;
                _btnInsertAfter.Visible = false;
            }
        }
    }
}
