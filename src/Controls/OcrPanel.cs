/*
 * Side panel that asks the viewer to recognize text on one page or the whole document, searches
 * the recognized words and shows the matches in a list it paints itself. Search results are kept
 * in _currentResults. Painting, hit-testing, wheel scrolling and the custom scrollbar all work out
 * row positions from _scrollOffset and the fixed row height. Picking a row marks the word through
 * SetOcrFlag and moves to its page with GoToPage. Status text always passes through ShowStatus,
 * which moves the call onto the UI thread when needed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PelsaTor.Models;
using PelsaTor.Properties;

namespace PelsaTor.Controls
{
    public class OcrPanel : Panel
    {
        private PdfViewer _pdfViewer;
        private Button _btnRecognize;
        private Button _btnRecognizeAll;
        private TextBox _txtSearch;
        private Button _btnSearch;
        private Panel _itemsPanel;      // область списка
        private CustomVScrollBar _customVScroll;  // пользовательская прокрутка
        private Label _lblStatus;
        private Button _btnGo;
        private Button _btnClearFlag;
        private GroupBox _grpResults;
        private GroupBox _grpStatus;

        private List<OcrSearchResult> _currentResults;
        private int _scrollOffset = 0;            // текущее смещение прокрутки (пиксели)
        /// <summary>
        /// Row height in pixels. Painting, click hit-testing, the wheel step and the scrollbar
        /// SmallChange all use it, so changing it changes all of them together.
        /// </summary>
        private const int ITEM_HEIGHT = 40;
        private const int VERTICAL_SCROLL_OFFSET = 0;
        /// <summary>
        /// The scrollbar sits in this panel's Controls, but _itemsPanel.Top is measured inside the
        /// group box, so this fixed amount is added to move the bar down beside the list.
        /// </summary>
        private const int VERTICAL_SCROLL_OFFSET_TOP = 140; // отступ вверху
        /// <summary>
        /// A value of -1 means no row is selected; each search and each refresh sets it back to -1.
        /// </summary>
        private int _selectedIndex = -1;

        public OcrPanel(PdfViewer viewer)
        {
            _pdfViewer = viewer;
            // This must run before SetupCustomScrollbars, because that method reads
            // _itemsPanel.Height for LargeChange.
            InitializeComponent();
            SetupCustomScrollbars();

            // Sizes are recomputed once the window handle exists, when the real control dimensions
            // are known.
            this.HandleCreated += (s, e) =>
            {
                UpdateScrollbar();
            };

            // SetViewer detaches this subscription when the viewer is replaced.
            _pdfViewer.OcrCompleted += PdfViewer_OcrCompleted;
        }

        private void PdfViewer_OcrCompleted(object sender, string msg)
        {
            ShowStatus(msg);
        }

        /// <summary>
        /// Lays the controls out from top to bottom, moving a running y coordinate down the panel.
        /// Both recognition handlers disable their buttons while the await runs and enable them
        /// again in finally, so a thrown error does not leave them locked. The whole-document
        /// handler also locks the single-page button and reports progress for each page through
        /// ShowStatus. The result list is a double-buffered panel anchored on all sides inside the
        /// group box.
        /// </summary>
        private void InitializeComponent()
        {
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Padding = new Padding(10);
            this.AutoScroll = false;

            int y = 10;

            Label lblTitle = new Label
            {
                Text = "ПОИСК ПО СЛОВАМ",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(280, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblTitle);
            y += 30;

            _btnRecognize = new Button
            {
                Text = "Только Страница",
                Location = new Point(10, y),
                Size = new Size(135, 30),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                BackColor = Color.FromArgb(128, 128, 128)
            };
            _btnRecognize.Click += async (s, e) =>
            {
                ShowStatus("Идет распознавание текущей страницы...");
                _btnRecognize.Enabled = false;
                try
                {
                    await _pdfViewer.RecognizeCurrentPage();
                    ShowStatus("Распознавание завершено.");
                }
                catch (Exception ex)
                {
                    ShowStatus("Ошибка: " + ex.Message);
                }
                finally
                {
                    _btnRecognize.Enabled = true;
                }
            };
            this.Controls.Add(_btnRecognize);

            _btnRecognizeAll = new Button
            {
                Text = "Весь Документ",
                Location = new Point(155, y),
                Size = new Size(135, 30),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                BackColor = Color.FromArgb(212, 12, 12)
            };
            _btnRecognizeAll.Click += async (s, e) =>
            {
                ShowStatus("Распознавание всех страниц...");
                _btnRecognizeAll.Enabled = false;
                _btnRecognize.Enabled = false;
                try
                {
                    await _pdfViewer.RecognizeAllPagesAsync((current, total) =>
                    {
                        ShowStatus($"Распознано {current} из {total} страниц");
                    });
                    ShowStatus("Распознавание завершено.");
                }
                catch (Exception ex)
                {
                    ShowStatus("Ошибка: " + ex.Message);
                }
                finally
                {
                    _btnRecognizeAll.Enabled = true;
                    _btnRecognize.Enabled = true;
                }
            };
            this.Controls.Add(_btnRecognizeAll);
            y += ITEM_HEIGHT;

            AddLabel("Поиск по распознанному тексту:", 8, FontStyle.Regular, ref y);
            y += 25;

            _txtSearch = new TextBox { Location = new Point(10, y + 3), Size = new Size(230, 27), BackColor = Color.White };
            this.Controls.Add(_txtSearch);

            _btnSearch = CreateIconButton(PelsaTor.Properties.Resources.RedoIcon, new Point(250, y - 15), new Size(ITEM_HEIGHT, ITEM_HEIGHT), Color.FromArgb(60, 60, 60));
            _btnSearch.Click += BtnSearch_Click;
            this.Controls.Add(_btnSearch);
            y += 30;

            _grpResults = new GroupBox
            {
                Text = "Список совпадений",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 400),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(_grpResults);

            // Создаем панель для списка (с двойной буферизацией)
            _itemsPanel = new DoubleBufferedPanel
            {
                Location = new Point(5, 20),  // Отступ от рамки GroupBox
                Size = new Size(_grpResults.Width - 10,  _grpResults.Height - 25),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            _itemsPanel.Paint += ItemsPanel_Paint;
            _itemsPanel.MouseClick += ItemsPanel_MouseClick;
            _itemsPanel.MouseWheel += ItemsPanel_MouseWheel;
            _grpResults.Controls.Add(_itemsPanel);
            y += 410;

            int buttonSize = ITEM_HEIGHT;
            int gapBetween = 10;
            int leftMargin = 10;
            int rightPos = leftMargin + buttonSize + gapBetween;

            _btnGo = CreateIconButton(PelsaTor.Properties.Resources.SelectIcon, new Point(leftMargin, y), new Size(buttonSize, buttonSize), Color.FromArgb(60, 60, 60));
            _btnGo.Enabled = false;
            _btnGo.Click += BtnGo_Click;
            this.Controls.Add(_btnGo);

            _btnClearFlag = CreateIconButton(PelsaTor.Properties.Resources.ClearIcon, new Point(rightPos, y), new Size(buttonSize, buttonSize), Color.FromArgb(60, 60, 60));
            _btnClearFlag.Click += (s, e) => { _pdfViewer.ClearOcrFlag(); };
            this.Controls.Add(_btnClearFlag);
            y += 50;

            _grpStatus = new GroupBox
            {
                Text = "Статус",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 60),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(_grpStatus);

            _lblStatus = new Label
            {
                Text = "Готов",
                ForeColor = Color.Black,
                BackColor = Color.White,
                Location = new Point(5, 18),
                Size = new Size(_grpStatus.Width - 10, 25),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 12)
            };
            _grpStatus.Controls.Add(_lblStatus);
        }

        /// <summary>
        /// Places the label at the current y without moving it; the caller adds its own spacing
        /// afterwards.
        /// </summary>
        private void AddLabel(string text, float fontSize, FontStyle style, ref int y)
        {
            Label label = new Label
            {
                Text = text,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", fontSize, style),
                Location = new Point(10, y),
                Size = new Size(200, 25),
                TextAlign = ContentAlignment.MiddleLeft
            };
            this.Controls.Add(label);
        }

        /// <summary>
        /// The nested FlatAppearance initializer sets properties on the button's existing
        /// appearance object instead of assigning a new one.
        /// </summary>
        private IconButton CreateIconButton(Image image, Point location, Size size, Color backColor)
        {
            return new IconButton
            {
                Location = location,
                Size = size,
                BackColor = backColor,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.White },
                NormalImage = image
            };
        }

        /// <summary>
        /// Adds a flat button at the given y; y is taken by ref but is not moved here.
        /// </summary>
        private Button CreateButton(string text, ref int y, int width = 280)
        {
            Button btn = new Button
            {
                Text = text,
                Location = new Point(10, y),
                Size = new Size(width, 30),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(btn);
            return btn;
        }

        // ---------- Пользовательская прокрутка ----------
        private void SetupCustomScrollbars()
        {
            // The scrollbar is added to this panel, not to the group box, and BringToFront keeps
            // it above the controls it overlaps.
            _customVScroll = new CustomVScrollBar
            {
                Width = 12,
                TrackColor = Color.FromArgb(240, 240, 240),
                ThumbColor = Color.FromArgb(160, 160, 160),
                ThumbHoverColor = Color.FromArgb(120, 120, 120),
                BorderColor = Color.FromArgb(180, 180, 180),
                SmallChange = ITEM_HEIGHT,
                LargeChange = _itemsPanel.Height
            };
            this.Controls.Add(_customVScroll);
            _customVScroll.BringToFront();

            // When the bar is dragged, its value becomes the pixel offset and the list repaints.
            _customVScroll.ValueChanged += (s, e) =>
            {
                _scrollOffset = _customVScroll.Value;
                _itemsPanel.Invalidate();
            };

            _itemsPanel.Resize += (s, e) => UpdateScrollbar();
            this.Resize += (s, e) => UpdateScrollbar();

            UpdateScrollbar();
        }

        /// <summary>
        /// Maximum is the content height minus the viewport height. For example, 25 matches in a
        /// 375-pixel list gives 1000 - 375 = 625. With 9 matches the content is 360 pixels, so
        /// Maximum is 0 and the bar is hidden.
        /// </summary>
        private void UpdateScrollbar()
        {

            // Resize and HandleCreated can fire before both controls exist, so the method does
            // nothing until then.
            if (_itemsPanel == null || _customVScroll == null)
            {
                return;
            }

            int totalContentHeight = (_currentResults?.Count ?? 0) * ITEM_HEIGHT;
            int viewportHeight = _itemsPanel.Height;
            int maxVal = Math.Max(0, totalContentHeight - viewportHeight);

            _customVScroll.Maximum = maxVal;
            _customVScroll.LargeChange = viewportHeight;
            _customVScroll.SmallChange = ITEM_HEIGHT;
            _customVScroll.Visible = maxVal > 0;

            int scrollBarX = _itemsPanel.Right;
            int scrollBarY = _itemsPanel.Top + VERTICAL_SCROLL_OFFSET_TOP;
            _customVScroll.Location = new Point(scrollBarX, scrollBarY);
            _customVScroll.Height = _itemsPanel.Height;

            // Clamping keeps the offset valid after the list gets shorter or the viewport gets
            // taller.
            if (_scrollOffset > maxVal)
            {
                _scrollOffset = maxVal;
            }
            _customVScroll.Value = _scrollOffset;

            _itemsPanel.Invalidate();
        }

        private void ItemsPanel_MouseWheel(object sender, MouseEventArgs e)
        {
            // The wheel does nothing while the bar is hidden, meaning all rows already fit.
            if (_customVScroll.Visible)
            {
                // Both directions move one row per wheel notch regardless of Delta size.
                int step = e.Delta > 0 ? -ITEM_HEIGHT : ITEM_HEIGHT; // прокрутка вверх/вниз
                int newOffset = _scrollOffset + step;
                // Keeps the offset between 0 and Maximum. For example, 600 plus one step down
                // gives 640, which is cut to 625.
                newOffset = Math.Max(0, Math.Min(newOffset, _customVScroll.Maximum));
                _scrollOffset = newOffset;
                _customVScroll.Value = newOffset;
                _itemsPanel.Invalidate();
            }
        }

        // Отрисовка списка (только видимые элементы)
        private void ItemsPanel_Paint(object sender, PaintEventArgs e)
        {
            if (_currentResults == null || _currentResults.Count == 0)
            {
                using (SolidBrush brush = new SolidBrush(Color.Gray))
                    e.Graphics.DrawString("Ничего не найдено", this.Font, brush, 10, 10);
                return;
            }

            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            // Видимые индексы
            int firstVisible = Math.Max(0, _scrollOffset / ITEM_HEIGHT);
            // Adds one row beyond the viewport's whole rows to cover a partly visible row. For
            // example, an offset of 90 gives first row 2, drawn at y = -10, and a 375-pixel
            // viewport gives 2 + 9 + 1 = 12, capped at Count - 1.
            int lastVisible = Math.Min(_currentResults.Count - 1, firstVisible + (_itemsPanel.Height / ITEM_HEIGHT) + 1);

            Image annotationIcon = Resources.annotation_icon;

            for (int i = firstVisible; i <= lastVisible; i++)
            {
                var item = _currentResults[i];
                int y = i * ITEM_HEIGHT - _scrollOffset;
                Rectangle rowRect = new Rectangle(0, y, _itemsPanel.Width, ITEM_HEIGHT);

                Color backColor;
                // Priority order: a selected row is blue, then annotation rows are green, then the
                // remaining rows alternate stripes by index.
                if (i == _selectedIndex)
                    backColor = Color.LightBlue;
                else if (item.IsAnnotation)
                    backColor = Color.FromArgb(230, 255, 230);  // зелёный для аннотаций
                else
                    backColor = (i % 2 == 0) ? Color.White : Color.FromArgb(240, 240, 240);

                using (SolidBrush bgBrush = new SolidBrush(backColor))
                    g.FillRectangle(bgBrush, rowRect);

                string prefix = item.IsAnnotation ? "  " : ""; // для аннотаций два пробела для выравнивания
                // PageNumber is zero-based, so 1 is added for display; confidence is shown with no
                // decimals.
                string text = $"{prefix}Стр.{item.PageNumber + 1}: \"{item.Word.Text}\" (≈ {item.Word.Confidence:F0}%)";

                // Позиция текста с учётом иконки
                int textLeft = 5;
                // When the icon is drawn, the text moves right by the icon's 16 pixels plus a
                // 4-pixel gap.
                if (item.IsAnnotation && annotationIcon != null)
                {
                    int iconSize = 16;
                    int iconY = y + (ITEM_HEIGHT - iconSize) / 2;
                    e.Graphics.DrawImage(annotationIcon, new Rectangle(5, iconY, iconSize, iconSize));
                    textLeft = 5 + iconSize + 4;
                }

                using (SolidBrush textBrush = new SolidBrush(Color.Black))
                {
                    // A new font is created for each row and disposed right after drawing.
                    using (Font font = new Font("Segoe UI", 9))
                    {
                        Rectangle textRect = new Rectangle(textLeft, y + 5, _itemsPanel.Width - textLeft - 5, 30);
                        e.Graphics.DrawString(text, font, textBrush, textRect);
                    }
                }
            }
        }

        private void ItemsPanel_MouseClick(object sender, MouseEventArgs e)
        {
            if (_currentResults == null) return;
            // Turns the click position back into a row index. For example, Y 15 with offset 90
            // gives 105 / 40 = 2.
            int index = (e.Y + _scrollOffset) / ITEM_HEIGHT;
            if (index >= 0 && index < _currentResults.Count)
            {
                _selectedIndex = index;
                _itemsPanel.Invalidate();
                _btnGo.Enabled = true;

                // A left click marks the word and goes to its page at once. A right click only
                // selects the row and offers the same actions in a menu.
                if (e.Button == MouseButtons.Left)
                {
                    var item = _currentResults[index];
                    _pdfViewer.SetOcrFlag(item.PageNumber, item.Bounds);
                    _pdfViewer.GoToPage(item.PageNumber);
                }
                else if (e.Button == MouseButtons.Right)
                {
                    var result = _currentResults[index];
                    // A new menu is built on every right click, and its handlers capture this
                    // row's result.
                    ContextMenuStrip menu = new ContextMenuStrip();
                    ToolStripMenuItem menuPlace = new ToolStripMenuItem("Установить метку");
                    menuPlace.Click += (s, ev) => _pdfViewer.SetOcrFlag(result.PageNumber, result.Bounds);
                    ToolStripMenuItem menuClose = new ToolStripMenuItem("Снять выделение");
                    menuClose.Click += (s, ev) => _pdfViewer.ClearOcrFlag();
                    menu.Items.Add(menuPlace);
                    menu.Items.Add(menuClose);
                    menu.Show(_itemsPanel, e.Location);
                }
            }
        }

        private void BtnSearch_Click(object sender, EventArgs e)
        {
            string keyword = _txtSearch.Text.Trim();
            // A search box that is empty or holds only spaces starts no search.
            if (string.IsNullOrEmpty(keyword))
            {
                ShowStatus("Введите слово для поиска.");
                return;
            }
            ShowStatus("Поиск...");
            var results = _pdfViewer.SearchInOcr(keyword);
            _currentResults = results;
            // A new search drops the old selection and scrolls back to the top. Go stays disabled
            // in both branches until a row is clicked.
            _selectedIndex = -1;
            _scrollOffset = 0;
            if (results == null || results.Count == 0)
            {
                ShowStatus("Ничего не найдено.");
                _btnGo.Enabled = false;
            }
            else
            {
                ShowStatus($"Найдено {results.Count} результатов.");
                _btnGo.Enabled = false;
            }
            UpdateScrollbar();
            _itemsPanel.Invalidate();
        }

        private void BtnGo_Click(object sender, EventArgs e)
        {
            // The bounds check guards against a selection that no longer fits after
            // _currentResults has changed.
            if (_selectedIndex >= 0 && _currentResults != null && _selectedIndex < _currentResults.Count)
            {
                var item = _currentResults[_selectedIndex];
                _pdfViewer.SetOcrFlag(item.PageNumber, item.Bounds);
                _pdfViewer.GoToPage(item.PageNumber);
            }
        }

        private void ShowStatus(string message)
        {
            // Events and progress callbacks may arrive from other threads. Invoke runs this same
            // method on the UI thread and blocks until it finishes.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(ShowStatus), message);
                return;
            }
            _lblStatus.Text = message;
        }

        // Панель с двойной буферизацией (без мерцания)
        private class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel()
            {
                this.DoubleBuffered = true;
            }
        }

        /// <summary>
        /// Empties the search box, the results, the selection and the scroll position, using the
        /// same thread marshalling as ShowStatus.
        /// </summary>
        public void RefreshPanel()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(RefreshPanel));
                return;
            }
            _txtSearch.Clear();
            _currentResults = null;
            _selectedIndex = -1;
            _scrollOffset = 0;
            _btnGo.Enabled = false;
            ShowStatus("Готов");
            UpdateScrollbar();
            _itemsPanel.Invalidate();
        }

        /// <summary>
        /// The old viewer's handler is removed so its OcrCompleted events stop reaching this panel.
        /// A null viewer gets no subscription.
        /// </summary>
        public void SetViewer(PdfViewer viewer)
        {
            // отключаем старый обработчик
            if (_pdfViewer != null)
                _pdfViewer.OcrCompleted -= PdfViewer_OcrCompleted;
            _pdfViewer = viewer;
            // подключаем новый
            if (_pdfViewer != null)
                _pdfViewer.OcrCompleted += PdfViewer_OcrCompleted;
            // обновляем состояние
            RefreshPanel();
        }
    }
}
