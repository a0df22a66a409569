/*
 * Shows one superscript element as a 75×48 pink tile, with the base text in the middle and a
 * smaller exponent drawn above it to the right. Both label texts come from GetDisplayText once, in
 * the constructor. Clicking the tile or a label sends the tile and its element to editCallback.
 * Hovering shows a delete button and two "+" buttons, and the "+" menu turns the user's choice
 * into a kind code for the before or after callback. The mouse handlers and the two helper methods
 * all change the same three buttons' Visible flags.
 */
namespace PelsaTor.Controls
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public class ChemSuperscriptThumbnailControl : UserControl
    {
        /// <summary>
        /// The element shown by this tile; GetElement hands back the same reference, and each click
        /// passes it to editCallback.
        /// </summary>
        private ChemSuperscriptElement _superscript;
        private Button _btnDelete;
        private Button _btnInsertBefore;
        private Button _btnInsertAfter;
        private Action<int> _insertBeforeCallback;
        /// <summary>
        /// Both insert callbacks are optional. They get 0, 1 or 2 for text, subscript or
        /// superscript, and when one is null its menu items do nothing.
        /// </summary>
        private Action<int> _insertAfterCallback;

        public ChemSuperscriptElement GetElement() => _superscript;

        public ChemSuperscriptThumbnailControl(
            ChemSuperscriptElement superscript,
            Action<object, ChemSuperscriptElement> editCallback,
            Action<object> deleteCallback,
            Action<int> insertBefore = null,
            Action<int> insertAfter = null)
        {
            _superscript = superscript;
            _insertBeforeCallback = insertBefore;
            _insertAfterCallback = insertAfter;

            // This must come before the buttons are created, since their Location values use Width
            // and Height at that moment. With 75×48, the right-side buttons sit at x 75 - 18 = 57
            // and the lower ones at y 48 - 18 = 30.
            Size = new Size(75, 48);
            BackColor = Color.FromArgb(255, 220, 220);
            BorderStyle = BorderStyle.FixedSingle;
            Cursor = Cursors.Hand;

            // Основной элемент (центр)
            var baseLabel = new Label
            {
                Text = GetDisplayText(superscript.Base, "X"),
                Location = new Point(24, 14),
                Size = new Size(22, 18),
                Font = new Font("Arial", 11),
                Cursor = Cursors.Hand
            };

            // Верхний индекс (сверху и справа)
            var supLabel = new Label
            {
                Text = GetDisplayText(superscript.Super, "n"),
                Location = new Point(40, 4),
                Size = new Size(18, 10),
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
            // The ?. call lets deleteCallback be null. The tile, not the element, is what gets
            // passed.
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
            Controls.Add(supLabel);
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
            // Moving the pointer from the tile onto a child button can raise this MouseLeave, so
            // the buttons are hidden only if the pointer is over none of them.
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
            // Leaving a button defers to CheckAndHideButtons, which keeps the buttons shown while
            // the pointer is still anywhere on the tile.
            _btnDelete.MouseLeave += (s, e) => CheckAndHideButtons();

            _btnInsertBefore.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertBefore.MouseLeave += (s, e) => CheckAndHideButtons();

            _btnInsertAfter.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertAfter.MouseLeave += (s, e) => CheckAndHideButtons();

            // Клик для редактирования
            this.Click += (s, e) => editCallback(this, _superscript);
            baseLabel.Click += (s, e) => editCallback(this, _superscript);
            supLabel.Click += (s, e) => editCallback(this, _superscript);
        }

        // Меню выбора типа вставляемого элемента
        private void ShowInsertMenu(bool insertBefore)
        {
            // A fresh menu is created on each press. The captured insertBefore flag sends the
            // chosen code to the left or right callback.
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
            // Converts the screen pointer position into each button's client coordinates and
            // reports whether it falls inside any of the three.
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
            // Hides the buttons only when the pointer is outside every button and outside the
            // tile's client rectangle.
            if (!IsMouseOverAnyButton() && !this.ClientRectangle.Contains(this.PointToClient(Cursor.Position)))
            {
                _btnDelete.Visible = false;
                _btnInsertBefore.Visible = false;
                _btnInsertAfter.Visible = false;
            }
        }

        /// <summary>
        /// Only a non-empty composite is inspected: its first child's text is cut to two
        /// characters, so "18" stays "18" and "2+x" becomes "2+". A bare text element, null or an
        /// empty composite all return defaultValue, "X" or "n".
        /// </summary>
        private string GetDisplayText(IChemFormulaElement element, string defaultValue)
        {
            if (element is ChemCompositeElement composite && composite.Children.Count > 0)
            {
                if (composite.Children[0] is ChemTextElement textElement)
                {
                    return textElement.Content.Length <= 2 ? textElement.Content : textElement.Content.Substring(0, 2);
                }
                // The first child is not plain text, so a box is shown instead.
                return "□";
            }
            return defaultValue;
        }
    }
}
