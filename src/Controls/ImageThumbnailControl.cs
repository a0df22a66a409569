/*
 * Shows an ImageElement's picture as a small clickable card with three small buttons that appear
 * on hover. Clicking the card or its picture calls editCallback with the card and its element. The
 * delete button calls deleteCallback with the card itself. The two insert buttons open a four-item
 * menu whose item position goes to the before or after callback. WinForms raises MouseLeave on the
 * parent when the cursor moves onto a child control. So the card, picture and buttons all share
 * the show/hide handlers, and the buttons are hidden only when the cursor is outside every button
 * and outside the card.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PelsaTor.Models;

namespace PelsaTor.Controls
{
    public class ImageThumbnailControl : UserControl
    {
        /// <summary>
        /// The element whose image is shown; it is handed back unchanged to editCallback on every
        /// click.
        /// </summary>
        private ImageElement _imageElement;
        private Button _btnDelete;
        private Button _btnInsertBefore;  // Кнопка слева
        private Button _btnInsertAfter;   // Кнопка справа
        private PictureBox _imageBox;
        /// <summary>
        /// Either insert callback may be null; the menu items then do nothing for that direction.
        /// </summary>
        private Action<int> _insertBeforeCallback;  // Колбэк для вставки слева
        private Action<int> _insertAfterCallback;   // Колбэк для вставки справа

        public ImageThumbnailControl(ImageElement imageElement, Action<object, ImageElement> editCallback, Action<object> deleteCallback, Action<int> insertBefore = null, Action<int> insertAfter = null)
        {
            _imageElement = imageElement;
            _insertBeforeCallback = insertBefore;
            _insertAfterCallback = insertAfter;

            // Button positions below are computed from Width and Height, so the size must be set
            // first. For example, 75-18 puts the delete button at x=57, and 48-18 puts both insert
            // buttons at y=30.
            this.Size = new Size(75, 48);
            this.BackColor = Color.FromArgb(165, 236, 162);
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Cursor = Cursors.Hand;  // Вся карточка имеет курсор-руку

            // Изображение
            _imageBox = new PictureBox
            {
                Image = _imageElement.GetImage(),
                Location = new Point(5, 5),
                Size = new Size(50, 38),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                Cursor = Cursors.Hand  // Добавлен курсор-рука для изображения
            };

            // Кнопка удаления (маленькая, в правом верхнем углу)
            _btnDelete = new Button
            {
                Text = "✖",
                Location = new Point(this.Width - 18, 0),
                Size = new Size(16, 16),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 8F, FontStyle.Bold),
                Visible = false,
                Cursor = Cursors.Default
            };
            // The card itself is passed rather than the element, so the owner receives the control
            // it has to remove.
            _btnDelete.Click += (s, e) => deleteCallback?.Invoke(this);
            // Добавляем всплывающую подсказку для кнопки удаления
            ToolTip toolTip = new ToolTip();
            toolTip.SetToolTip(_btnDelete, "Удалить элемент");

            // Кнопка вставки слева
            _btnInsertBefore = new Button
            {
                Text = "◀",
                Location = new Point(2, this.Height - 18),
                Size = new Size(16, 16),
                BackColor = Color.FromArgb(70, 130, 200),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 8F, FontStyle.Bold),
                Visible = false,
                Cursor = Cursors.Hand  // Курсор-рука для кнопки вставки
            };
            // true selects the before callback and false the after callback in ShowInsertMenu.
            _btnInsertBefore.Click += (s, e) => ShowInsertMenu(true);
            // Добавляем всплывающую подсказку для кнопки вставки слева
            ToolTip toolTipInsertBefore = new ToolTip();
            toolTipInsertBefore.SetToolTip(_btnInsertBefore, "Вставить элемент слева");

            // Кнопка вставки справа
            _btnInsertAfter = new Button
            {
                Text = "▶",
                Location = new Point(this.Width - 18, this.Height - 18),
                Size = new Size(16, 16),
                BackColor = Color.FromArgb(70, 130, 200),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 8F, FontStyle.Bold),
                Visible = false,
                Cursor = Cursors.Hand
            };
            _btnInsertAfter.Click += (s, e) => ShowInsertMenu(false);
            // Добавляем всплывающую подсказку для кнопки вставки справа
            ToolTip toolTipInsertAfter = new ToolTip();
            toolTipInsertAfter.SetToolTip(_btnInsertAfter, "Вставить элемент справа");

            // Добавляем элементы
            this.Controls.Add(_imageBox);
            this.Controls.Add(_btnDelete);
            this.Controls.Add(_btnInsertBefore);
            this.Controls.Add(_btnInsertAfter);

            // Обработчики событий для показа/скрытия кнопок
            this.MouseEnter += (s, e) => {
                _btnDelete.Visible = true;
                _btnInsertBefore.Visible = true;
                _btnInsertAfter.Visible = true;
            };
            this.MouseLeave += (s, e) => {
                // Moving from the card onto a button also raises this event, so the buttons stay
                // if the cursor is now over one of them. Moving onto the picture hides them here,
                // but the picture's MouseEnter shows them again straight away.
                if (!IsMouseOverAnyButton())
                {
                    _btnDelete.Visible = false;
                    _btnInsertBefore.Visible = false;
                    _btnInsertAfter.Visible = false;
                }
            };

            // Обработчики для кнопок - чтобы они не мигали при наведении
            _btnDelete.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnDelete.MouseLeave += (s, e) => CheckAndHideButtons();
            _btnInsertBefore.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertBefore.MouseLeave += (s, e) => CheckAndHideButtons();
            _btnInsertAfter.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertAfter.MouseLeave += (s, e) => CheckAndHideButtons();
            // The picture covers most of the card, so it needs the same pair of handlers or the
            // buttons would vanish whenever the cursor rests on the image.
            _imageBox.MouseEnter += (s, e) => KeepButtonsVisible();
            _imageBox.MouseLeave += (s, e) => CheckAndHideButtons();

            // Обработчик клика для редактирования (по всей карточке) - без сообщения
            this.Click += (s, e) => editCallback.Invoke(this, _imageElement);
            _imageBox.Click += (s, e) => editCallback.Invoke(this, _imageElement);
        }

        /// <summary>
        /// Builds a new menu on every click. The chosen item's position is passed on: 0 for text, 1
        /// for fraction, 2 for power, 3 for index. The insertBefore flag only picks which callback
        /// receives it.
        /// </summary>
        private void ShowInsertMenu(bool insertBefore)
        {
            var menu = new ContextMenuStrip
            {
                Items =
                {
                    { "abc Текст", null, (s, e) =>
                        {
                            if (insertBefore)
                                _insertBeforeCallback?.Invoke(0);
                            else
                                _insertAfterCallback?.Invoke(0);
                        } },
                    { "½ Дробь", null, (s, e) =>
                        {
                            if (insertBefore)
                                _insertBeforeCallback?.Invoke(1);
                            else
                                _insertAfterCallback?.Invoke(1);
                        } },
                    { "Xⁿ Степень", null, (s, e) =>
                        {
                            if (insertBefore)
                                _insertBeforeCallback?.Invoke(2);
                            else
                                _insertAfterCallback?.Invoke(2);
                        } },
                    { "Xn Индекс", null, (s, e) =>
                        {
                            if (insertBefore)
                                _insertBeforeCallback?.Invoke(3);
                            else
                                _insertAfterCallback?.Invoke(3);
                        } }
                }
            };
            // The menu is anchored below the left insert button for both directions.
            menu.Show(this, new Point(_btnInsertBefore.Left, _btnInsertBefore.Bottom));
        }

        /// <summary>
        /// Reads the live screen cursor position instead of event coordinates, because it runs from
        /// MouseLeave handlers. The position is converted into each button's client coordinates and
        /// tested against that button's rectangle.
        /// </summary>
        private bool IsMouseOverAnyButton()
        {
            Point mousePos = Cursor.Position;
            Point btnDeleteClient = _btnDelete.PointToClient(mousePos);
            Point btnInsertBeforeClient = _btnInsertBefore.PointToClient(mousePos);
            Point btnInsertAfterClient = _btnInsertAfter.PointToClient(mousePos);
            return _btnDelete.ClientRectangle.Contains(btnDeleteClient) ||
                   _btnInsertBefore.ClientRectangle.Contains(btnInsertBeforeClient) ||
                   _btnInsertAfter.ClientRectangle.Contains(btnInsertAfterClient);
        }

        private void KeepButtonsVisible()
        {
            _btnDelete.Visible = true;
            _btnInsertBefore.Visible = true;
            _btnInsertAfter.Visible = true;
        }

        /// <summary>
        /// The buttons are hidden only when the cursor is over no button and also outside the
        /// card's client area. For example, moving from the delete button onto the card's green
        /// border keeps them visible, while leaving the card entirely hides them.
        /// </summary>
        private void CheckAndHideButtons()
        {
            if (!IsMouseOverAnyButton())
            {
                // Проверяем, не находится ли курсор в пределах родительского элемента
                Point mousePos = this.PointToClient(Cursor.Position);
                if (!this.ClientRectangle.Contains(mousePos))
                {
                    _btnDelete.Visible = false;
                    _btnInsertBefore.Visible = false;
                    _btnInsertAfter.Visible = false;
                }
            }
        }
    }
}
