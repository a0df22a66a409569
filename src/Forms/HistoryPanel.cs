/*
 * Shows the current page's action history in a scrollable list and lets the user undo, redo,
 * cancel, reactivate or delete entries. Items are painted by hand on a double-buffered panel, and
 * a separate custom scrollbar holds the pixel scroll offset that painting and hit-testing both
 * use. LoadHistory is the single refresh point: it copies the viewer's current page actions into a
 * local list, resets the selection and scroll, then updates the scrollbar, buttons and label.
 * Every button handler changes the viewer's history and then calls LoadHistory, so the selected
 * index always refers to the list taken at the last load.
 */
using PelsaTor.Controls;
using PelsaTor.Properties;
using PelsaTor.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;



namespace PelsaTor.Forms
{
    /// <summary>
    /// Docked control whose list indexes line up one-to-one with the viewer's current page history
    /// at the time of the last LoadHistory call.
    /// </summary>
    public class HistoryPanel : UserControl
    {
        private Panel _itemsPanel;
        private Button _btnUndo;
        private Button _btnRedo;
        private Button _btnToggleCancel;
        private Button _btnDelete;
        private Label _lblPageInfo;
        private PdfViewer _pdfViewer;
        /// <summary>
        /// Snapshot of the history actions; painting, clicking and the button handlers index into
        /// this list rather than into the live history.
        /// </summary>
        private List<IAction> _actions = new List<IAction>();
        /// <summary>
        /// -1 means nothing is selected; any value outside 0..Count-1 is treated as no selection by
        /// UpdateButtonStates.
        /// </summary>
        private int _selectedIndex = -1;
        private Button _btnReactivate;
        private ImageList _imageList;
        private CustomVScrollBar _customVScroll;
        /// <summary>
        /// Set while UpdateScrollbar writes to the scrollbar, so the ValueChanged handler does not
        /// copy a half-updated Value back into _scrollOffset.
        /// </summary>
        private bool _isUpdatingScroll;
        /// <summary>
        /// Pixel offset of the list's top edge, kept between 0 and the scrollbar Maximum.
        /// </summary>
        private int _scrollOffset;

        /// <summary>
        /// Row height in pixels, shared by painting, click hit-testing, scroll steps and the total
        /// content height.
        /// </summary>
        private const int ITEM_HEIGHT = 28;
        private const int VERTICAL_SCROLL_OFFSET = 10; // Отступ скроллбара
        /// <summary>
        /// Equals the group box's y position (90), so adding it to the items panel's group-relative
        /// Top gives the panel's top in this control's coordinates.
        /// </summary>
        const int VERTICAL_SCROLL_OFFSET_TOP = 90;
        const int VERTICAL_SCROLL_OFFSET_BOTTOM = 0;

        /// <summary>
        /// Call order matters: the controls must exist before SetupCustomScrollbars reads
        /// _itemsPanel.Height, and LoadHistory needs the label, list and scrollbar to be in place.
        /// </summary>
        public HistoryPanel(PdfViewer viewer)
        {
            _pdfViewer = viewer;
            InitializeComponent(); // Метод с инициализацией элементов
            InitializeIconList();

            // ✅ Настройка кастомных полос прокрутки
            SetupCustomScrollbars();

            LoadHistory();

            // The viewer raises this for every page's history, also ones created or replaced later.
            _pdfViewer.CurrentPageHistoryChanged += (s, e) => LoadHistory();
            // Page is zero-based, so the label shows page + 1; LoadHistory then sets the same text
            // from CurrentPage.
            _pdfViewer.PageChanged += (s, page) =>
            {
                _lblPageInfo.Text = $"Страница {page + 1}";
                LoadHistory();
            };
        }

        /// <summary>
        /// Lays controls out top to bottom with a running y: title at 55, group box at 90, page
        /// label at 550, icon buttons at 575, delete button at 622, which gives a minimum height of
        /// 672.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(60, 60, 60);
            Padding = new Padding(VERTICAL_SCROLL_OFFSET); // ✅ Отступ для скроллбара
            AutoScroll = false; // ✅ Отключаем автоскролл — будем рисовать сами
            BorderStyle = BorderStyle.None;

            int y = 55;

            var lblTitle = new Label
            {
                Text = "ИСТОРИЯ ИЗМЕНЕНИЙ",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(VERTICAL_SCROLL_OFFSET, y),
                Size = new Size(280, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(lblTitle);
            y += 35;

            var grpHistory = new GroupBox
            {
                Text = "Список действий",
                ForeColor = Color.White,
                Location = new Point(VERTICAL_SCROLL_OFFSET, y),
                Size = new Size(280, 450),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _itemsPanel = new DoubleBufferedPanel
            {
                Location = new Point(5, 20),
                Size = new Size(260, 420),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
            };
            _itemsPanel.Paint += ItemsPanel_Paint;
            _itemsPanel.MouseClick += ItemsPanel_MouseClick;
            _itemsPanel.MouseWheel += ItemsPanel_MouseWheel;
            grpHistory.Controls.Add(_itemsPanel);
            Controls.Add(grpHistory);
            y += 460;

            // Информация о странице
            _lblPageInfo = new Label
            {
                Text = "Действия на странице 1",
                Location = new Point(VERTICAL_SCROLL_OFFSET, y),
                Size = new Size(270, 20),
                Font = new Font("Segoe UI", 12, FontStyle.Italic),
                ForeColor = Color.White
            };
            Controls.Add(_lblPageInfo);
            y += 25;

            // === ИКОНОЧНЫЕ КНОПКИ ===
            int iconSize = 40;
            int iconSpacing = VERTICAL_SCROLL_OFFSET;
            int startX = VERTICAL_SCROLL_OFFSET;
            int startY = y;

            _btnUndo = CreateIconButton(Resources.UndoIcon, new Point(startX, startY), new Size(iconSize, iconSize), Color.FromArgb(60, 60, 60));
            _btnUndo.Click += BtnUndo_Click;
            Controls.Add(_btnUndo);

            _btnRedo = CreateIconButton(Resources.RedoIcon, new Point(startX + iconSize + iconSpacing, startY), new Size(iconSize, iconSize), Color.FromArgb(60, 60, 60));
            _btnRedo.Click += BtnRedo_Click;
            Controls.Add(_btnRedo);

            _btnToggleCancel = CreateIconButton(Resources.CancelSelectionIcon, new Point(startX + 2 * (iconSize + iconSpacing), startY), new Size(iconSize, iconSize), Color.FromArgb(60, 60, 60));
            _btnToggleCancel.Click += BtnToggleCancel_Click;
            Controls.Add(_btnToggleCancel);

            _btnReactivate = CreateIconButton(Resources.RestoreIcon, new Point(startX + 3 * (iconSize + iconSpacing), startY), new Size(iconSize, iconSize), Color.FromArgb(60, 60, 60));
            _btnReactivate.Click += BtnReactivate_Click;
            Controls.Add(_btnReactivate);

            y += iconSize + 7;

            _btnDelete = new CustomButton
            {
                Text = "Удалить выбранное",
                Size = new Size(280, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                BorderSize = 1,
                BorderColor = Color.White,
                Location = new Point(12, y)
            };

            _btnDelete.Click += (s, e) => BtnDelete_Click(s, e);

            Controls.Add(_btnDelete);

            MinimumSize = new Size(300, y + 50);

            ResumeLayout(false);
        }
        /// <summary>
        /// The nested FlatAppearance initializer sets properties on the button's existing
        /// FlatAppearance object rather than assigning a new one.
        /// </summary>
        private IconButton CreateIconButton(Image image, Point location, Size size, Color backColor)
        {
            return new IconButton
            {
                Location = location,
                Size = size,
                BackColor = backColor,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.White },
                NormalImage = image // Базовое изображение
            };
        }
        /// <summary>
        /// The scrollbar belongs to this control rather than to the group box, which is why
        /// UpdateScrollbar has to convert the panel's position into this control's coordinates.
        /// </summary>
        private void SetupCustomScrollbars()
        {
            // Кастомная вертикальная полоса
            _customVScroll = new CustomVScrollBar
            {
                Width = 12,
                TrackColor = Color.FromArgb(240, 240, 240),
                ThumbColor = Color.FromArgb(160, 160, 160),
                ThumbHoverColor = Color.FromArgb(120, 120, 120),
                BorderColor = Color.FromArgb(180, 180, 180),
                SmallChange = ITEM_HEIGHT, // ✅ один элемент
                LargeChange = _itemsPanel.Height
            };

            // Added after the group box and then brought to the front, so it draws above the group
            // box area it overlaps (x 275 to 287, inside the box's 10 to 290).
            Controls.Add(_customVScroll);
            _customVScroll.BringToFront();

            // ✅ Подписка на изменение — через КОМПОНЕНТ, НЕ через панель!
            _customVScroll.ValueChanged += (s, e) =>
            {
                // Ignores changes made by UpdateScrollbar itself; only user drags and clicks on
                // the scrollbar move the list.
                if (_isUpdatingScroll) return;
                _scrollOffset = _customVScroll.Value;
                _itemsPanel.Invalidate(); // ✅ Перерисовываем ТОЛЬКО панель
            };

            // ✅ Обновляем скроллбар при изменении размера панели
            _itemsPanel.Resize += (s, e) => UpdateScrollbar();
            // Both the panel and the whole control trigger a recalculation, because the maximum
            // depends on the panel's height and the position on the layout.
            this.Resize += (s, e) => UpdateScrollbar();

            // Инициализация
            UpdateScrollbar();
        }

        /// <summary>
        /// Recalculates range, visibility and placement from the action count. Example: 20 actions
        /// give 560 px of content against a 420 px panel, so maxScroll is 140; with 15 or fewer
        /// actions maxScroll is 0 and the bar is hidden.
        /// </summary>
        private void UpdateScrollbar()
        {
            // Resize events can fire before both controls are created, so the method exits quietly
            // until they exist.
            if (_itemsPanel == null || _customVScroll == null) return;

            int totalHeight = _actions.Count * ITEM_HEIGHT;
            int visibleHeight = _itemsPanel.Height;
            int maxScroll = Math.Max(0, totalHeight - visibleHeight);

            _isUpdatingScroll = true;

            // ✅ Всегда обновляем максимум и размеры
            _customVScroll.Maximum = maxScroll;
            _customVScroll.LargeChange = visibleHeight;
            _customVScroll.SmallChange = ITEM_HEIGHT; // ✅ Колесо мыши: 1 элемент
            _customVScroll.Visible = maxScroll > 0;

            // ✅ Позиционируем скроллбар справа от панели
            int scrollBarX = _itemsPanel.Right + VERTICAL_SCROLL_OFFSET;
            // Items panel Right is 265 and Top is 20 relative to the group box; 265 + 10 = 275 and
            // 20 + 90 = 110 match the panel's right edge and top inside this control.
            int scrollBarY = _itemsPanel.Top + VERTICAL_SCROLL_OFFSET_TOP;
            int scrollBarHeight = _itemsPanel.Height + VERTICAL_SCROLL_OFFSET_BOTTOM;
            _customVScroll.Location = new Point(scrollBarX, scrollBarY);
            _customVScroll.Height = scrollBarHeight;

            // ✅ Восстанавливаем скролл после загрузки новой истории
            if (_scrollOffset > maxScroll) _scrollOffset = maxScroll;
            // The offset is clamped before it is written back, so a shorter history never leaves
            // the list scrolled past its end.
            _customVScroll.Value = _scrollOffset;

            _isUpdatingScroll = false;
        }

        // ✅ Обработка колёсика мыши
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Проверяем, находится ли курсор над панелью
            Point localPoint = _itemsPanel.PointToClient(Cursor.Position);
            // Cursor.Position is in screen coordinates, so it is converted to items panel client
            // coordinates and the list scrolls only while the pointer is over the list.
            if (_customVScroll.Visible)
            {
                if (_itemsPanel.ClientRectangle.Contains(localPoint))
                {
                    // Обычная прокрутка: 1 клик = 1 элемента
                    int wheelStep = e.Delta > 0 ? -ITEM_HEIGHT : ITEM_HEIGHT;
                    // Only the sign of Delta is used, so each wheel event moves exactly one row
                    // (28 px). Example: offset 140 with a maximum of 140 scrolling down gives 168,
                    // which is clamped back to 140.
                    int newScroll = _scrollOffset + wheelStep;

                    // Ограничиваем границами
                    newScroll = Math.Max(0, Math.Min(newScroll, _customVScroll.Maximum));

                    // ✅ Обновляем смещение и скроллбар (скроллбар вызовет перерисовку)
                    _scrollOffset = newScroll;
                    _customVScroll.Value = newScroll;
                    _itemsPanel.Invalidate();
                }
                // Если курсор не над панелью — колесо обрабатывается как обычно
            }
            base.OnMouseWheel(e);
        }
        /// <summary>
        /// Handles wheel events delivered directly to the items panel, using the same one-row step
        /// and clamping as OnMouseWheel.
        /// </summary>
        private void ItemsPanel_MouseWheel(object sender, MouseEventArgs e)
        {
            // ✅ Обработка колёсика мыши — весь код здесь
            if (_customVScroll.Visible)
            {
                int wheelStep = e.Delta > 0 ? -ITEM_HEIGHT : ITEM_HEIGHT;
                int newScroll = _scrollOffset + wheelStep;

                if (newScroll < 0) newScroll = 0;
                if (newScroll > _customVScroll.Maximum) newScroll = _customVScroll.Maximum;

                _scrollOffset = newScroll;
                // _isUpdatingScroll is false here, so ValueChanged may fire, but it only copies
                // back the same value.
                _customVScroll.Value = newScroll; // Сбрасывает до гарантированного Value
                _itemsPanel.Invalidate();
            }
        }

        private void ItemsPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;

            // Paints only the rows that intersect the view. Example: offset 140 gives firstVisible
            // 5; 420 / 28 = 15 visible rows, plus 1 for a partly shown row, gives 21, capped at
            // Count - 1.
            int firstVisible = Math.Max(0, _scrollOffset / ITEM_HEIGHT);
            // With an empty list, lastVisible is -1, so the loop does not run and only the panel
            // background shows.
            int lastVisible = Math.Min(_actions.Count - 1, firstVisible + _itemsPanel.Height / ITEM_HEIGHT + 1);

            for (int i = firstVisible; i <= lastVisible; i++)
            {
                IAction action = _actions[i];
                // Row y is its content position minus the offset, so the first visible row can
                // start above 0 when the offset is not a multiple of 28.
                int y = i * ITEM_HEIGHT - _scrollOffset;

                Rectangle itemRect = new Rectangle(0, y, _itemsPanel.Width, ITEM_HEIGHT);

                Color backColor, textColor;
                // Canceled takes priority over selection, so a selected canceled row stays grey
                // and shows no highlight.
                if (action.IsCanceled)
                {
                    backColor = Color.LightGray;
                    textColor = Color.DimGray;
                }
                else if (i == _selectedIndex)
                {
                    backColor = SystemColors.Highlight;
                    textColor = SystemColors.HighlightText;
                }
                else
                {
                    backColor = Color.White;
                    textColor = SystemColors.ControlText;
                }
                using (SolidBrush backBrush = new SolidBrush(backColor))
                    g.FillRectangle(backBrush, itemRect);
                
                var iconKey = GetIconKey(action.Type);
                Image toolIcon = _imageList.Images[iconKey];
                // An icon is drawn only when the key lookup returns an image.
                if (toolIcon != null) g.DrawImage(toolIcon, 4, y + 6, 16, 16);

                string stateIcon = action.IsCanceled ? "✕" : "✓";
                Color iconColor = action.IsCanceled ? Color.Red : Color.Green;
                using (Font font = new Font("Segoe UI", 9, FontStyle.Bold))
                using (SolidBrush iconBrush = new SolidBrush(iconColor))
                    g.DrawString(stateIcon, font, iconBrush, 24, y + 4);

                int textX = 42;
                // ✅ Рассчитываем ширину строго до правого края панели с учетом отступа
                int textWidth = _itemsPanel.Width - textX - VERTICAL_SCROLL_OFFSET/2; // 5px отступ справа
                int textHeight = this.Font.Height; // ✅ Используем реальную высоту шрифта панели

                Rectangle textRect = new Rectangle(textX, y + 4, textWidth, textHeight);

                using (SolidBrush textBrush = new SolidBrush(textColor))
                using (StringFormat sf = new StringFormat
                {
                    Trimming = StringTrimming.EllipsisCharacter,
                    FormatFlags = StringFormatFlags.NoWrap
                })
                {
                    g.DrawString(action.Description, this.Font, textBrush, textRect, sf);
                }
            }
        }

        /// <summary>
        /// Maps the click back to content coordinates. Example: Y 50 with offset 140 gives 190 / 28
        /// = row 6. Clicks below the last row leave the current selection as it is.
        /// </summary>
        private void ItemsPanel_MouseClick(object sender, MouseEventArgs e)
        {
            // ✅ Учитываем прокрутку при выборе элемента
            int index = (e.Y + _scrollOffset) / ITEM_HEIGHT;
            if (index >= 0 && index < _actions.Count)
            {
                _selectedIndex = index;
                _itemsPanel.Invalidate(); // Перерисуем, чтобы отобразить выбранный элемент
                UpdateButtonStates();
            }
        }

        public void RefreshHistory()
        {
            LoadHistory();
        }

        /// <summary>
        /// ToList takes a copy, so later changes to the viewer's history do not show until the next
        /// load. Every reload clears the selection and scrolls back to the top.
        /// </summary>
        private void LoadHistory()
        {
            _actions = _pdfViewer.CurrentPageHistory.Actions.ToList();
            _selectedIndex = -1;
            _scrollOffset = 0;
            UpdateScrollbar();
            _itemsPanel.Invalidate();
            _lblPageInfo.Text = $"Страница {_pdfViewer.CurrentPage + 1}";
            UpdateButtonStates();
        }

        /// <summary>
        /// The null checks let this run however far construction has got. Cancel and reactivate are
        /// mutually exclusive through IsCanceled, and delete needs only a valid selection.
        /// </summary>
        private void UpdateButtonStates()
        {
            bool hasSelection = _selectedIndex >= 0 && _selectedIndex < _actions.Count;
            IAction selectedAction = hasSelection ? _actions[_selectedIndex] : null;

            if (_btnUndo != null) _btnUndo.Enabled = _pdfViewer?.CurrentPageHistory?.CanUndo == true;
            if (_btnRedo != null) _btnRedo.Enabled = _pdfViewer?.CurrentPageHistory?.CanRedo == true;

            if (_btnToggleCancel != null)
            {
                _btnToggleCancel.Enabled = hasSelection && selectedAction != null && !selectedAction.IsCanceled;
            }

            if (_btnReactivate != null)
            {
                _btnReactivate.Enabled = hasSelection && selectedAction != null && selectedAction.IsCanceled;
            }

            if (_btnDelete != null)
            {
                _btnDelete.Enabled = hasSelection;
            }
        }

        // Обработчики кнопок
        private void BtnUndo_Click(object sender, EventArgs e)
        {
            // Undo and redo change the history first, then re-render the page, then reload so the
            // list and buttons match the new state.
            _pdfViewer.CurrentPageHistory.Undo();
            _pdfViewer.RenderCurrentPage();
            LoadHistory();
        }

        private void BtnRedo_Click(object sender, EventArgs e)
        {
            _pdfViewer.CurrentPageHistory.Redo();
            _pdfViewer.RenderCurrentPage();
            LoadHistory();
        }

        /// <summary>
        /// _selectedIndex is valid here because LoadHistory and the list share the same order, and
        /// the index is passed straight to ToggleActionCanceled.
        /// </summary>
        private void BtnToggleCancel_Click(object sender, EventArgs e)
        {
            if (_selectedIndex < 0) return;
            IAction selectedAction = _actions[_selectedIndex];

            // ✅ СПЕЦИАЛЬНАЯ ОБРАБОТКА ФОРМУЛ: каскадная отмена
            if (selectedAction is AddFormulaAction formulaAction && !formulaAction.IsCanceled)
            {
                // Отменяем ВСЕ действия AddFormulaAction с тем же FormulaId
                var sameFormulaActions = _pdfViewer.GetHistoryForPage(formulaAction.PageNumber)
                    .Actions.OfType<AddFormulaAction>()
                    .Where(a => a.FormulaId == formulaAction.FormulaId && a != formulaAction && !a.IsCanceled)
                    .ToList();

                foreach (var action in sameFormulaActions)
                {
                    action.Revert();
                    action.IsCanceled = true;
                }
            }

            _pdfViewer.CurrentPageHistory.ToggleActionCanceled(_selectedIndex);
            // The page is rebuilt from the actions still active, and the reload then takes a fresh
            // snapshot that shows the new canceled flags.
            _pdfViewer.RebuildPageFromActiveActions();
            LoadHistory();
        }
        private void BtnReactivate_Click(object sender, EventArgs e)
        {
            if (_selectedIndex < 0) return;
            IAction selectedAction = _actions[_selectedIndex];

            // ✅ СПЕЦИАЛЬНАЯ ОБРАБОТКА ФОРМУЛ
            if (selectedAction is AddFormulaAction formulaAction && formulaAction.IsCanceled)
            {
                // Отменяем остальные активные действия AddFormulaAction с тем же FormulaId
                var sameFormulaActions = _pdfViewer.GetHistoryForPage(formulaAction.PageNumber)
                    .Actions.OfType<AddFormulaAction>()
                    .Where(a => a.FormulaId == formulaAction.FormulaId && a != formulaAction && !a.IsCanceled)
                    .ToList();

                foreach (var action in sameFormulaActions)
                {
                    action.Revert();       // Возвращаем позицию/поворот/стиль к исходным значениям
                    action.IsCanceled = true; // Повторно отменяем, чтобы не создавать дубликаты
                }
            }

            // The viewer's current page history is indexed with the list position, which only
            // holds while the snapshot matches that history.
            _pdfViewer.CurrentPageHistory.ReactivateAction(_selectedIndex);
            _pdfViewer.RebuildPageFromActiveActions();
            LoadHistory();
        }
        /// <summary>
        /// Deletion needs a Yes in the confirmation dialog; removal goes through the viewer by page
        /// and index, and the list is then reloaded.
        /// </summary>
        private void BtnDelete_Click(object sender, EventArgs e)
        {
            if (_selectedIndex < 0) return;
            IAction action = _actions[_selectedIndex];

            DialogResult result = CustomMessageBox.Show(
                $"Удалить действие: {action.Description}?\nЭто действие нельзя будет восстановить.",
                "Подтверждение удаления",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result == DialogResult.Yes)
            {
                _pdfViewer.RemoveActionFromHistory(_pdfViewer.CurrentPage, _selectedIndex);
                LoadHistory();
            }
        }

        /// <summary>
        /// Keys registered here must match the strings returned by GetIconKey; the painter looks
        /// images up by these keys.
        /// </summary>
        private void InitializeIconList()
        {
            _imageList = new ImageList
            {
                ImageSize = new Size(16, 16),
                ColorDepth = ColorDepth.Depth32Bit
            };
            _imageList.Images.Add("default", Resources.icon_default);
            _imageList.Images.Add("text", Resources.icon_text);
            _imageList.Images.Add("highlight", Resources.icon_highlight);
            _imageList.Images.Add("note", Resources.icon_note);
            _imageList.Images.Add("line", Resources.icon_line);
            _imageList.Images.Add("shape", Resources.icon_shape);
            _imageList.Images.Add("image", Resources.icon_image);
            _imageList.Images.Add("formula", Resources.icon_formula);
            _imageList.Images.Add("table", Resources.icon_table);
        }
        /// <summary>
        /// Action types that have no icon of their own fall back to the "default" image.
        /// </summary>
        private string GetIconKey(ActionType type)
        {
            switch (type)
            {
                case ActionType.AddText: return "text";
                case ActionType.AddHighlight: return "highlight";
                case ActionType.AddNote: return "note";
                case ActionType.AddLine: return "line";
                case ActionType.AddShape: return "shape";
                case ActionType.AddImage: return "image";
                case ActionType.AddFormula: return "formula";
                case ActionType.AddTable: return "table";
                default: return "default";
            }
        }
        /// <summary>
        /// DoubleBuffered is protected on Control, so a subclass is needed to turn it on for the
        /// items panel that is redrawn on every scroll step.
        /// </summary>
        private class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel()
            {
                DoubleBuffered = true; // ✅ Это убирает все мерцания
            }
        }
    }
}
