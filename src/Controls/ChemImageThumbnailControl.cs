/*
 * Shows one image element as a small green tile with a zoomed preview and connects it to callbacks
 * from the owner. Clicking the tile or the preview calls the edit callback with the tile and its
 * element. The × button calls the delete callback with the tile. The < and > buttons open a menu
 * whose items call the insert-before or insert-after callback with a code. The three buttons stay
 * hidden until the pointer enters the tile, and the enter and leave handlers on the tile and on
 * each button decide whether to hide them by checking where the cursor actually is.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class ChemImageThumbnailControl : UserControl
    {
        /// <summary>
        /// The element shown by this tile. The same instance goes to the edit callback and is
        /// returned by GetElement, so changes the owner makes to it are the tile's element.
        /// </summary>
        private ChemImageElement _imageElement;
        private Button _btnDelete;
        private Button _btnInsertBefore;
        private Button _btnInsertAfter;
        private PictureBox _previewBox;
        /// <summary>
        /// Both insert callbacks are optional: when one is null, choosing a menu item after the
        /// matching arrow does nothing.
        /// </summary>
        private Action<int> _insertBeforeCallback;
        private Action<int> _insertAfterCallback;

        public ChemImageElement GetElement() { return _imageElement; }

        public ChemImageThumbnailControl(ChemImageElement imageElement, Action<object, ChemImageElement> editCallback, Action<object> deleteCallback, Action<int> insertBefore = null, Action<int> insertAfter = null)
        {
            _imageElement = imageElement;
            _insertBeforeCallback = insertBefore;
            _insertAfterCallback = insertAfter;

            // Size is set before the buttons are built because their positions are computed from
            // Width and Height. With 75×48, the delete button lands at x 57, and the two arrow
            // buttons sit at y 30, x 2 and x 57.
            this.Size = new Size(75, 48);
            this.BackColor = Color.FromArgb(174, 239, 174);
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Cursor = Cursors.Hand;

            _previewBox = new PictureBox
            {
                Location = new Point(5, 5),
                Size = new Size(40, 38),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                Cursor = Cursors.Hand
            };

            // A null image leaves the preview empty, on a light gray background instead of white.
            Image img = _imageElement.GetImage();
            if (img != null)
            {
                _previewBox.Image = img;
            }
            else
            {
                _previewBox.BackColor = Color.LightGray;
                _previewBox.Image = null;
            }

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
            // The delete callback receives the tile rather than the element, so the owner can
            // remove this control from its container and still reach the element through
            // GetElement.
            _btnDelete.Click += (s, e) => deleteCallback?.Invoke(this);
            var delToolTip = new ToolTip();
            delToolTip.SetToolTip(_btnDelete, "Удалить элемент");

            _btnInsertBefore = new Button
            {
                Text = "<",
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
            var insertBeforeToolTip = new ToolTip();
            insertBeforeToolTip.SetToolTip(_btnInsertBefore, "Вставить элемент слева");

            _btnInsertAfter = new Button
            {
                Text = ">",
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
            var insertAfterToolTip = new ToolTip();
            insertAfterToolTip.SetToolTip(_btnInsertAfter, "Вставить элемент справа");

            this.Controls.Add(_previewBox);
            this.Controls.Add(_btnDelete);
            this.Controls.Add(_btnInsertBefore);
            this.Controls.Add(_btnInsertAfter);

            // Entering the tile shows all three buttons at once. They are created hidden, so they
            // cannot be clicked before a hover.
            this.MouseEnter += (s, e) =>
            {
                _btnDelete.Visible = true;
                _btnInsertBefore.Visible = true;
                _btnInsertAfter.Visible = true;
            };
            // Moving the pointer from the tile onto one of its buttons raises MouseLeave on the
            // tile. The cursor is therefore checked against the buttons first; without that check
            // the buttons would disappear as the user reached for them.
            this.MouseLeave += (s, e) =>
            {
                if (!IsMouseOverAnyButton())
                {
                    _btnDelete.Visible = false;
                    _btnInsertBefore.Visible = false;
                    _btnInsertAfter.Visible = false;
                }
            };

            // Each button keeps the set visible while hovered. On leaving, a button hides the set
            // only when the cursor is over neither a button nor the tile itself.
            _btnDelete.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnDelete.MouseLeave += (s, e) => CheckAndHideButtons();
            _btnInsertBefore.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertBefore.MouseLeave += (s, e) => CheckAndHideButtons();
            _btnInsertAfter.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertAfter.MouseLeave += (s, e) => CheckAndHideButtons();

            // editCallback is required, since it is invoked without a null check. Clicks on the
            // buttons do not raise these handlers, so only the tile body and the preview open the
            // editor.
            this.Click += (s, e) => editCallback.Invoke(this, _imageElement);
            _previewBox.Click += (s, e) => editCallback.Invoke(this, _imageElement);
        }

        /// <summary>
        /// Builds a new three-item menu on every arrow click. insertBefore picks which callback
        /// receives the item's code: 0 for the text item, 1 for subscript, 2 for superscript. For
        /// example, pressing &gt; and choosing the superscript item calls the insert-after callback
        /// with 2.
        /// </summary>
        private void ShowInsertMenu(bool insertBefore)
        {
            var menu = new ContextMenuStrip
            {
                Items =
                {
                    new ToolStripMenuItem("abc Текст", null, (s, e) =>
                    {
                        if (insertBefore)
                            _insertBeforeCallback?.Invoke(0);
                        else
                            _insertAfterCallback?.Invoke(0);
                    }),
                    new ToolStripMenuItem("Xn Нижний индекс", null, (s, e) =>
                    {
                        if (insertBefore)
                            _insertBeforeCallback?.Invoke(1);
                        else
                            _insertAfterCallback?.Invoke(1);
                    }),
                    new ToolStripMenuItem("Xⁿ Верхний индекс", null, (s, e) =>
                    {
                        if (insertBefore)
                            _insertBeforeCallback?.Invoke(2);
                        else
                            _insertAfterCallback?.Invoke(2);
                    })
                }
            };
            menu.Show(this, new Point(_btnInsertBefore.Left, _btnInsertBefore.Bottom));
        }

        /// <summary>
        /// Reads the cursor in screen coordinates and converts it into each button's own client
        /// coordinates, so the result does not depend on which control raised the event.
        /// </summary>
        private bool IsMouseOverAnyButton()
        {
            Point cursorPos = Cursor.Position;
            return _btnDelete.ClientRectangle.Contains(_btnDelete.PointToClient(cursorPos)) ||
                   _btnInsertBefore.ClientRectangle.Contains(_btnInsertBefore.PointToClient(cursorPos)) ||
                   _btnInsertAfter.ClientRectangle.Contains(_btnInsertAfter.PointToClient(cursorPos));
        }

        private void KeepButtonsVisible()
        {
            _btnDelete.Visible = true;
            _btnInsertBefore.Visible = true;
            _btnInsertAfter.Visible = true;
        }

        private void CheckAndHideButtons()
        {
            // Hides only when the cursor is outside all three buttons and also outside the tile's
            // client area, which covers moving from a button back onto the tile.
            if (!IsMouseOverAnyButton() && !this.ClientRectangle.Contains(this.PointToClient(Cursor.Position)))
            {
                _btnDelete.Visible = false;
                _btnInsertBefore.Visible = false;
                _btnInsertAfter.Visible = false;
            }
        }
    }
}
