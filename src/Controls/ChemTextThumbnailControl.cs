/*
 * Shows one plain-text element as a 75×48 light-blue tile, with its content centred and shortened
 * to fit. The label text is fixed when the control is built and is kept in _textLabel. Clicking
 * the tile or the label reports the tile and element to editCallback. Hovering reveals a delete
 * button and two "+" buttons; the "+" menu maps the choice to a kind code for the callback on that
 * side. The hover handlers and helper methods together keep the buttons visible while the pointer
 * is on the tile or any button.
 */
namespace PelsaTor.Controls
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public class ChemTextThumbnailControl : UserControl
    {
        /// <summary>
        /// The element behind this tile; GetElement returns it unchanged, and the edit handlers
        /// pass it along.
        /// </summary>
        private ChemTextElement _textElement;
        private Button _btnDelete;
        private Button _btnInsertBefore;
        private Button _btnInsertAfter;
        private Label _textLabel;
        private Action<int> _insertBeforeCallback;
        /// <summary>
        /// Optional targets for the insert menu, called with 0 for text, 1 for subscript or 2 for
        /// superscript. A null callback makes its side's menu items do nothing.
        /// </summary>
        private Action<int> _insertAfterCallback;

        public ChemTextElement GetElement() => _textElement;

        public ChemTextThumbnailControl(
            ChemTextElement textElement,
            Action<object, ChemTextElement> editCallback,
            Action<object> deleteCallback,
            Action<int> insertBefore = null,
            Action<int> insertAfter = null)
        {
            _textElement = textElement;
            _insertBeforeCallback = insertBefore;
            _insertAfterCallback = insertAfter;

            // Set before the buttons, whose locations are computed from this size: the right
            // buttons land at x 57 (75 - 18) and the lower ones at y 30 (48 - 18).
            Size = new Size(75, 48);
            BackColor = Color.FromArgb(200, 220, 255);
            BorderStyle = BorderStyle.FixedSingle;
            Cursor = Cursors.Hand;

            // Текст (центрированный)
            _textLabel = new Label
            {
                Text = string.IsNullOrEmpty(_textElement.Content) ? "Abc" :
                       _textElement.Content.Length > 4 ? _textElement.Content.Substring(0, 4) + ".." :
                       _textElement.Content,
                Location = new Point(18, 12),
                Size = new Size(38, 18),
                Font = new Font("Arial", 11),
                TextAlign = ContentAlignment.MiddleCenter,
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
            // deleteCallback is optional because of ?.; the tile itself is passed, not the text
            // element.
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

            Controls.Add(_textLabel);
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
            // Moving onto a child button can raise the tile's MouseLeave, so the buttons are
            // hidden only when the pointer is over none of them.
            this.MouseLeave += (s, e) =>
            {
                if (!IsMouseOverAnyButton())
                {
                    _btnDelete.Visible = false;
                    _btnInsertBefore.Visible = false;
                    _btnInsertAfter.Visible = false;
                }
            };

            // Обработчики для кнопок - чтобы кнопки оставались видимыми при наведении на них
            _btnDelete.MouseEnter += (s, e) => KeepButtonsVisible();
            // Leaving a button hides them only if the pointer has also left the tile, as checked
            // in CheckAndHideButtons.
            _btnDelete.MouseLeave += (s, e) => CheckAndHideButtons();

            _btnInsertBefore.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertBefore.MouseLeave += (s, e) => CheckAndHideButtons();

            _btnInsertAfter.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertAfter.MouseLeave += (s, e) => CheckAndHideButtons();

            // Клик для редактирования
            this.Click += (s, e) => editCallback(this, _textElement);
            _textLabel.Click += (s, e) => editCallback(this, _textElement);
        }

        // Меню выбора типа вставляемого элемента
        private void ShowInsertMenu(bool insertBefore)
        {
            // Built anew on every press. Each item's lambda uses the captured insertBefore to
            // choose which callback gets the kind code.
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
            // Cursor.Position is in screen coordinates, so it is mapped into each button's client
            // space before the rectangle test. Any single hit returns true.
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
            // All three buttons are hidden together, and only when the pointer is outside every
            // button and outside the tile's client area.
            if (!IsMouseOverAnyButton() && !this.ClientRectangle.Contains(this.PointToClient(Cursor.Position)))
            {
                _btnDelete.Visible = false;
                _btnInsertBefore.Visible = false;
                _btnInsertAfter.Visible = false;
            }
        }
    }
}
