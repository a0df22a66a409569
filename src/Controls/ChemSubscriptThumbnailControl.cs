/*
 * Shows one subscript element as a 75×48 clickable tile, with the base text drawn above a smaller,
 * right-shifted index taken from GetDisplayText. The label texts are worked out once in the
 * constructor, and no method here updates them later. A click on the tile or on either label
 * passes the tile and its element to editCallback. While the pointer is over the tile, three
 * buttons appear: delete calls deleteCallback, and the two "+" buttons open a menu whose choice
 * goes to the before or after callback as a kind code. The mouse-enter and mouse-leave handlers
 * share the buttons' visibility through KeepButtonsVisible and CheckAndHideButtons.
 */
namespace PelsaTor.Controls
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public class ChemSubscriptThumbnailControl : UserControl
    {
        /// <summary>
        /// The element this tile stands for; GetElement returns this same reference, and every
        /// click handler passes it to editCallback.
        /// </summary>
        private ChemSubscriptElement _subscript;
        private Button _btnDelete;
        private Button _btnInsertBefore;
        private Button _btnInsertAfter;
        /// <summary>
        /// Optional callbacks that receive the kind code picked in ShowInsertMenu: 0 for text, 1
        /// for subscript, 2 for superscript. When one is null, choosing a menu item on that side
        /// does nothing.
        /// </summary>
        private Action<int> _insertBeforeCallback;
        private Action<int> _insertAfterCallback;

        public ChemSubscriptElement GetElement() => _subscript;

        public ChemSubscriptThumbnailControl(
            ChemSubscriptElement subscript,
            Action<object, ChemSubscriptElement> editCallback,
            Action<object> deleteCallback,
            Action<int> insertBefore = null,
            Action<int> insertAfter = null)
        {
            _subscript = subscript;
            _insertBeforeCallback = insertBefore;
            _insertAfterCallback = insertAfter;

            // Size has to be set before the buttons are built, because their locations are read
            // from Width and Height at that point. Here 75 - 18 = 57 puts the delete button and
            // the right "+" at x 57, and 48 - 18 = 30 puts both "+" buttons at y 30. If Size were
            // set later, the buttons would be placed against whatever size the control had then.
            Size = new Size(75, 48);
            BackColor = Color.FromArgb(220, 220, 255);
            BorderStyle = BorderStyle.FixedSingle;
            Cursor = Cursors.Hand;

            // Основной элемент (по центру, приближен к нижнему индексу)
            var baseLabel = new Label
            {
                Text = GetDisplayText(subscript.Base, "X"),
                Location = new Point(24, 10),
                Size = new Size(30, 18),
                Font = new Font("Arial", 11),
                Cursor = Cursors.Hand
            };

            // Нижний индекс (под основным, смещён вправо)
            var subLabel = new Label
            {
                Text = GetDisplayText(subscript.Sub, "n"),
                Location = new Point(32, 22),
                Size = new Size(18, 13),
                Font = new Font("Arial", 9),
                Cursor = Cursors.Hand
            };

            // Кнопка удаления (правый верх)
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
            // deleteCallback may be null because of the ?. call. It receives the tile itself, not
            // the element.
            _btnDelete.Click += (s, e) => deleteCallback?.Invoke(this);
            var toolTipDelete = new ToolTip();
            toolTipDelete.SetToolTip(_btnDelete, "Удалить элемент");

            // Кнопка вставки слева (левый низ)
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
            // Both "+" buttons share ShowInsertMenu, and the flag decides which callback the
            // chosen item reaches.
            _btnInsertBefore.Click += (s, e) => ShowInsertMenu(true);
            var toolTipInsertBefore = new ToolTip();
            toolTipInsertBefore.SetToolTip(_btnInsertBefore, "Вставить элемент слева");

            // Кнопка вставки справа (правый низ)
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
            var toolTipInsertAfter = new ToolTip();
            toolTipInsertAfter.SetToolTip(_btnInsertAfter, "Вставить элемент справа");

            Controls.Add(baseLabel);
            Controls.Add(subLabel);
            Controls.Add(_btnDelete);
            Controls.Add(_btnInsertBefore);
            Controls.Add(_btnInsertAfter);

            // Обработчики мыши для контрола
            this.MouseEnter += (s, e) =>
            {
                _btnDelete.Visible = true;
                _btnInsertBefore.Visible = true;
                _btnInsertAfter.Visible = true;
            };
            // MouseLeave on the tile can fire when the pointer moves onto one of its child
            // buttons, so the buttons stay visible while the pointer is over any of them.
            this.MouseLeave += (s, e) =>
            {
                if (!IsMouseOverAnyButton())
                {
                    _btnDelete.Visible = false;
                    _btnInsertBefore.Visible = false;
                    _btnInsertAfter.Visible = false;
                }
            };

            // Обработчики для кнопок
            _btnDelete.MouseEnter += (s, e) => KeepButtonsVisible();
            // A button's MouseLeave does not hide anything by itself: CheckAndHideButtons first
            // checks both the buttons and the tile.
            _btnDelete.MouseLeave += (s, e) => CheckAndHideButtons();

            _btnInsertBefore.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertBefore.MouseLeave += (s, e) => CheckAndHideButtons();

            _btnInsertAfter.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertAfter.MouseLeave += (s, e) => CheckAndHideButtons();

            // Клик для редактирования
            this.Click += (s, e) => editCallback(this, _subscript);
            baseLabel.Click += (s, e) => editCallback(this, _subscript);
            subLabel.Click += (s, e) => editCallback(this, _subscript);
        }

        // Меню выбора типа вставляемого элемента
        private void ShowInsertMenu(bool insertBefore)
        {
            // A new menu is built on every press. Each item's lambda captures insertBefore to pick
            // the left or right callback.
            var contextMenu = new ContextMenuStrip();

            contextMenu.Items.Add("abc Текст", null, (s, e) =>
            {
                if (insertBefore)
                    _insertBeforeCallback?.Invoke(0);
                else
                    _insertAfterCallback?.Invoke(0);
            });

            contextMenu.Items.Add("Xn Нижний индекс", null, (s, e) =>
            {
                if (insertBefore)
                    _insertBeforeCallback?.Invoke(1);
                else
                    _insertAfterCallback?.Invoke(1);
            });

            contextMenu.Items.Add("Xⁿ Верхний индекс", null, (s, e) =>
            {
                if (insertBefore)
                    _insertBeforeCallback?.Invoke(2);
                else
                    _insertAfterCallback?.Invoke(2);
            });

            contextMenu.Show(this, new Point(_btnInsertBefore.Left, _btnInsertBefore.Bottom));
        }

        // Проверка, находится ли мышь над любой кнопкой
        private bool IsMouseOverAnyButton()
        {
            Point mousePos = Cursor.Position;
            // Cursor.Position is in screen coordinates, so it is converted into each button's own
            // client coordinates before testing that button's rectangle. The result is true if the
            // pointer lies inside any of the three buttons.
            return _btnDelete.ClientRectangle.Contains(_btnDelete.PointToClient(mousePos)) ||
                   _btnInsertBefore.ClientRectangle.Contains(_btnInsertBefore.PointToClient(mousePos)) ||
                   _btnInsertAfter.ClientRectangle.Contains(_btnInsertAfter.PointToClient(mousePos));
        }

        // Метод для поддержания видимости кнопок
        private void KeepButtonsVisible()
        {
            _btnDelete.Visible = true;
            _btnInsertBefore.Visible = true;
            _btnInsertAfter.Visible = true;
        }

        // Метод для проверки и скрытия кнопок
        private void CheckAndHideButtons()
        {
            // All three buttons are hidden only when the pointer is neither over a button nor
            // inside the tile's client area. Moving from a button back onto the tile therefore
            // keeps them visible.
            if (!IsMouseOverAnyButton() && !this.ClientRectangle.Contains(this.PointToClient(Cursor.Position)))
            {
                _btnDelete.Visible = false;
                _btnInsertBefore.Visible = false;
                _btnInsertAfter.Visible = false;
            }
        }

        /// <summary>
        /// Cuts an element to at most two characters for the small labels. For example, a composite
        /// whose first child is text "CH3" gives "CH", and a text element "OH" gives "OH". A
        /// composite with no children is not taken by the first branch and falls to the checks
        /// below.
        /// </summary>
        private string GetDisplayText(IChemFormulaElement element, string defaultValue)
        {
            if (element is ChemCompositeElement composite && composite.Children.Count > 0)
            {
                if (composite.Children[0] is ChemTextElement textElement)
                {
                    return textElement.Content.Length <= 2 ? textElement.Content : textElement.Content.Substring(0, 2);
                }
                // The composite has children, but its first one is not plain text, so a box stands
                // in for it.
                return "□";
            }
            else if (element is ChemTextElement te)
            {
                // A bare text element is cut the same way. Empty content returns an empty string,
                // not defaultValue.
                return te.Content.Length <= 2 ? te.Content : te.Content.Substring(0, 2);
            }
            // Reached for null and for any other element type, which shows "X" for the base or "n"
            // for the index.
            return defaultValue;
        }
    }
}
