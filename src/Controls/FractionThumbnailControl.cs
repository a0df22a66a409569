/*
 * Builds a 75×48 tile for one fraction in a formula strip. It shows either three labels
 * (numerator, bar, denominator) or, when a fraction is nested under the numerator or denominator,
 * a rendered preview. Clicking the tile or any of its display parts passes this control and the
 * fraction to the edit callback, while three hover buttons handle deletion and insertion. The
 * buttons appear on MouseEnter and are hidden once IsMouseOverAnyButton and CheckAndHideButtons
 * find the cursor outside the tile and every button. An insert button opens a four-item menu whose
 * chosen position, 0 to 3, goes to the insert callback for that side.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace PelsaTor.Controls
{
    public class FractionThumbnailControl : UserControl
    {
        /// <summary>
        /// The element this tile represents; click handlers read it when they fire, and GetElement
        /// returns this same reference.
        /// </summary>
        private FractionElement _fraction;
        private Button _btnDelete;
        private Button _btnInsertBefore;
        private Button _btnInsertAfter;
        private Control _previewControl;
        /// <summary>
        /// Decided once in the constructor and selects the preview layout or the label layout;
        /// nothing here rebuilds the layout later.
        /// </summary>
        private bool _hasNestedFractions;
        /// <summary>
        /// Either insert callback may be null; the menu items invoke them with ?. so choosing an
        /// item then does nothing.
        /// </summary>
        private Action<int> _insertBeforeCallback;
        private Action<int> _insertAfterCallback;
        private int _currentIndex = 0;

        public FractionElement GetElement()
        {
            return _fraction;
        }

        public FractionThumbnailControl(FractionElement fraction,
            Action<object, FractionElement> editCallback,
            Action<object> deleteCallback,
            Action<int> insertBefore = null,
            Action<int> insertAfter = null,
            int currentIndex = 0)
        {
            _fraction = fraction;
            _insertBeforeCallback = insertBefore;
            _insertAfterCallback = insertAfter;
            _currentIndex = currentIndex;

            // The size must be set before the buttons are created, because their locations come
            // from Width and Height: with 75×48 the delete button sits at (57, 0), insert-before
            // at (2, 30) and insert-after at (57, 30).
            this.Size = new Size(75, 48);
            this.BackColor = Color.FromArgb(220, 255, 220);
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Cursor = Cursors.Hand;

            _hasNestedFractions = HasNestedFractions(fraction);

            // A nested fraction cannot be shown as short text, so it gets a FormulaPreviewControl
            // filling most of the tile; otherwise three labels stack numerator, bar and
            // denominator.
            if (_hasNestedFractions)
            {
                // The preview draws from what CreatePreviewElement returns rather than from
                // _fraction itself.
                var previewElement = CreatePreviewElement(fraction);
                _previewControl = new FormulaPreviewControl(previewElement, 1.0f)
                {
                    Size = new Size(55, 38),
                    Location = new Point(5, 5),
                    BackColor = Color.Transparent,
                    Enabled = true,
                    Cursor = Cursors.Hand
                };
                this.Controls.Add(_previewControl);
            }
            else
            {
                // Label texts are computed once here by GetDisplayText, with "1" and "2" as
                // placeholders when a part has nothing displayable.
                var numeratorLabel = new Label
                {
                    Text = GetDisplayText(fraction.Numerator, "1"),
                    Location = new Point(22, 2),
                    Size = new Size(30, 14),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Arial", 10),
                    Cursor = Cursors.Hand
                };

                var lineLabel = new Label
                {
                    Text = "──",
                    Location = new Point(19, 15),
                    Size = new Size(38, 6),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Arial", 6),
                    Cursor = Cursors.Hand
                };

                var denominatorLabel = new Label
                {
                    Text = GetDisplayText(fraction.Denominator, "2"),
                    Location = new Point(22, 20),
                    Size = new Size(30, 14),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Arial", 10),
                    Cursor = Cursors.Hand
                };

                this.Controls.Add(numeratorLabel);
                this.Controls.Add(lineLabel);
                this.Controls.Add(denominatorLabel);

                // A click on a child label does not raise the tile's own Click, so each label
                // needs its own edit handler.
                numeratorLabel.Click += (s, e) => editCallback(this, _fraction);
                lineLabel.Click += (s, e) => editCallback(this, _fraction);
                denominatorLabel.Click += (s, e) => editCallback(this, _fraction);
            }

            // Кнопка удаления
            _btnDelete = new Button
            {
                Text = "×",
                Location = new Point(this.Width - 18, 0),
                Size = new Size(16, 16),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 10, FontStyle.Bold),
                Visible = false,
                Cursor = Cursors.Default
            };
            // Deletion passes only this control; the element is reachable through GetElement.
            _btnDelete.Click += (s, e) => deleteCallback?.Invoke(this);

            ToolTip deleteToolTip = new ToolTip();
            deleteToolTip.SetToolTip(_btnDelete, "Удалить элемент");
            this.Controls.Add(_btnDelete);


            // Кнопка вставки слева
            _btnInsertBefore = new Button
            {
                Text = "+",
                Location = new Point(2, this.Height - 18),
                Size = new Size(16, 16),
                BackColor = Color.FromArgb(70, 130, 200),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 10, FontStyle.Bold),
                Visible = false,
                Cursor = Cursors.Hand
            };
            // true places the menu under the left button and routes its choice to
            // _insertBeforeCallback.
            _btnInsertBefore.Click += (s, e) => ShowInsertMenu(true);

            ToolTip insertBeforeToolTip = new ToolTip();
            insertBeforeToolTip.SetToolTip(_btnInsertBefore, "Вставить элемент слева");
            this.Controls.Add(_btnInsertBefore);

            // Кнопка вставки справа
            _btnInsertAfter = new Button
            {
                Text = "+",
                Location = new Point(this.Width - 18, this.Height - 18),
                Size = new Size(16, 16),
                BackColor = Color.FromArgb(70, 130, 200),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 10, FontStyle.Bold),
                Visible = false,
                Cursor = Cursors.Hand
            };
            _btnInsertAfter.Click += (s, e) => ShowInsertMenu(false);

            ToolTip insertAfterToolTip = new ToolTip();
            insertAfterToolTip.SetToolTip(_btnInsertAfter, "Вставить элемент справа");
            this.Controls.Add(_btnInsertAfter);

            // Обработчики событий
            this.MouseEnter += (s, e) => {
                // Entering the tile shows the three buttons together; in this class they are
                // always shown and hidden as a group.
                _btnDelete.Visible = true;
                _btnInsertBefore.Visible = true;
                _btnInsertAfter.Visible = true;
            };

            this.MouseLeave += (s, e) => {
                // Moving the cursor from the tile onto one of its buttons raises the tile's
                // MouseLeave, so the group is hidden here only if the cursor is over none of the
                // buttons.
                if (!IsMouseOverAnyButton())
                {
                    _btnDelete.Visible = false;
                    _btnInsertBefore.Visible = false;
                    _btnInsertAfter.Visible = false;
                }
            };

            // While the cursor is on a button the group stays visible; leaving a button hides it
            // only when the cursor has also left the tile, as checked in CheckAndHideButtons.
            _btnDelete.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnDelete.MouseLeave += (s, e) => CheckAndHideButtons();
            _btnInsertBefore.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertBefore.MouseLeave += (s, e) => CheckAndHideButtons();
            _btnInsertAfter.MouseEnter += (s, e) => KeepButtonsVisible();
            _btnInsertAfter.MouseLeave += (s, e) => CheckAndHideButtons();

            // Редактирование
            this.Click += (s, e) => editCallback(this, _fraction);

            if (_previewControl != null)
            {
                _previewControl.Click += (s, e) => editCallback(this, _fraction);
                // The preview covers most of the tile, so it gets the same hover handlers as the
                // buttons to keep them visible while the cursor is over it.
                _previewControl.MouseEnter += (s, e) => KeepButtonsVisible();
                _previewControl.MouseLeave += (s, e) => CheckAndHideButtons();
            }

            // This loop runs after the explicit handlers, so the labels and the preview, which
            // already have a Click handler, are skipped. Buttons are excluded so a click on them
            // does not also open editing.
            foreach (Control control in this.Controls)
            {
                if (control != _btnDelete && control != _btnInsertBefore &&
                    control != _btnInsertAfter && control != _previewControl &&
                    !(control is Label))
                {
                    control.Cursor = Cursors.Hand;
                    control.Click += (s, e) => editCallback(this, _fraction);
                }
            }
        }

        /// <summary>
        /// Builds a new menu on each click. Its items, in the order text, fraction, power, index,
        /// pass their position 0 to 3 to the callback for the chosen side, so reordering the items
        /// changes the numbers the callbacks receive.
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
            // The point is in tile coordinates just under the clicked button: (2, 46) for
            // insert-before and (57, 46) for insert-after.
            menu.Show(this, new Point(button.Left, button.Bottom));
        }

        private bool IsMouseOverAnyButton()
        {
            // Cursor.Position is in screen coordinates; each button converts it into its own
            // client space before the hit test. Only geometry is tested, not Visible.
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
            // area; a cursor still over the tile keeps the buttons shown.
            if (!IsMouseOverAnyButton() &&
                !this.ClientRectangle.Contains(this.PointToClient(Cursor.Position)))
            {
                _btnDelete.Visible = false;
                _btnInsertBefore.Visible = false;
                _btnInsertAfter.Visible = false;
            }
        }

        /// <summary>
        /// True if a fraction appears anywhere under the numerator or the denominator, as found by
        /// HasFractionInElement.
        /// </summary>
        private bool HasNestedFractions(FractionElement fraction)
        {
            if (HasFractionInElement(fraction.Numerator)) return true;
            if (HasFractionInElement(fraction.Denominator)) return true;
            return false;
        }

        /// <summary>
        /// Recurses only through CompositeElement children. A FractionElement at any depth of
        /// composites gives true, and any other element type, or null, gives false without being
        /// looked into.
        /// </summary>
        private bool HasFractionInElement(IFormulaElement element)
        {
            if (element is FractionElement) return true;
            if (element is CompositeElement comp)
            {
                foreach (var child in comp.Children)
                {
                    if (HasFractionInElement(child)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Wraps a new FractionElement in a CompositeElement for the preview, filling it with the
        /// Clone results of the numerator and denominator.
        /// </summary>
        private IFormulaElement CreatePreviewElement(FractionElement fraction)
        {
            var comp = new CompositeElement();
            var simpleFrac = new FractionElement();
            simpleFrac.Numerator = fraction.Numerator.Clone();
            simpleFrac.Denominator = fraction.Denominator.Clone();
            // Parent is set on the clones so they point at the preview fraction rather than at the
            // fraction being edited.
            simpleFrac.Numerator.Parent = simpleFrac;
            simpleFrac.Denominator.Parent = simpleFrac;
            comp.Children.Add(simpleFrac);
            return comp;
        }

        /// <summary>
        /// Only the first child of a non-empty composite is read. Text longer than three characters
        /// is cut to three plus "..", so "sin(x)" shows "sin.." while "abc" stays whole. A fraction
        /// shows "½", any other first child "□", and an empty composite, null or any other element
        /// type falls through to defaultValue.
        /// </summary>
        private string GetDisplayText(IFormulaElement element, string defaultValue)
        {
            if (element is CompositeElement comp && comp.Children.Count > 0)
            {
                var child = comp.Children[0];
                if (child is TextElement text)
                {
                    if (text.Content.Length > 3)
                        return text.Content.Substring(0, 3) + "..";
                    return text.Content;
                }
                else if (child is FractionElement)
                {
                    return "½";
                }
                return "□";
            }
            else if (element is TextElement directText)
            {
                if (directText.Content.Length > 3)
                    return directText.Content.Substring(0, 3) + "..";
                return directText.Content;
            }
            else if (element is FractionElement)
            {
                return "½";
            }
            return defaultValue;
        }
    }
}
