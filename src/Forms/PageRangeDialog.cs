/*
 * Shows a borderless dialog that lists every page of a PDF as a checkbox and returns the checked
 * ones. The constructor reads the page count first, then builds the controls, then fills the list,
 * because both the file label and the list depend on that count. The list sits in a manually
 * scrolled area: UpdateContentSize sizes the list to its items, UpdateScrollBar turns that height
 * into a scroll range, and the scroll bar moves the content panel's Top. A typed range such as
 * 1-3,5 replaces the current checks.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PdfSharp.Pdf.IO;

namespace PelsaTor.Forms
{
    public class PageRangeDialog : Form
    {
        private string _filePath;
        private int _totalPages;
        private CheckedListBox _clbPages;
        private TextBox _txtRange;
        private Button _btnApplyRange;
        private Button _btnSelectAll;
        private Button _btnClearAll;
        private Button _btnOk;
        private Button _btnCancel;
        private Label _lblFileName;

        private Panel _titleBar;
        private Panel _bottomPanel;
        private ClipPanel _scrollablePanel;
        private Panel _contentPanel;
        private CustomVScrollBar _vScrollBar;

        private const int CONTENT_TOP_MARGIN = 40;
        private const int CONTENT_BOTTOM_MARGIN = 35;
        private const int LEFT_INDENT = 20;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Only the OK handler sets this, and it stays null after a cancel. It holds zero-based
        /// list indices, so page 1 is stored as 0.
        /// </summary>
        public List<int> SelectedPages { get; private set; }

        private class ClipPanel : Panel
        {
            public ClipPanel()
            {
                DoubleBuffered = true;
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams cp = base.CreateParams;
                    cp.Style |= 0x2000000; // WS_CLIPCHILDREN
                    return cp;
                }
            }
        }

        public PageRangeDialog(string filePath)
        {
            _filePath = filePath;
            _totalPages = GetPageCount(filePath);
            InitializeComponent();
            LoadPages();
        }

        /// <summary>
        /// Any failure to open the file returns 0. That leaves the list empty and makes every typed
        /// range fail validation.
        /// </summary>
        private int GetPageCount(string path)
        {
            try
            {
                using (var doc = PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly))
                {
                    return doc.PageCount;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The Resize and Shown handlers fit the content panel and list to the viewport width, then
        /// recompute the content height and the scroll range.
        /// </summary>
        private void InitializeComponent()
        {
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.FromArgb(60, 60, 60);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(480, 400);
            Size = new Size(560, 520);

            // === ЗАГОЛОВОК ===
            _titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            Label titleLabel = new Label
            {
                Text = "Выбор страниц",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(10, 8),
                AutoSize = true
            };

            Button btnClose = new Button
            {
                Text = "✖",
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(212, 12, 12),
                Size = new Size(30, 25),
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            _titleBar.Controls.Add(titleLabel);
            _titleBar.Controls.Add(btnClose);

            _titleBar.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
            };
            Controls.Add(_titleBar);

            // === НИЖНЯЯ ПАНЕЛЬ С КНОПКАМИ ===
            _bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 55,
                BackColor = Color.FromArgb(60, 60, 60),
                Padding = new Padding(5)
            };

            _btnOk = new Button
            {
                Text = "OK",
                Size = new Size(120, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 },
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            _btnOk.Click += BtnOk_Click;

            _btnCancel = new Button
            {
                Text = "Отмена",
                Size = new Size(120, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 },
                Font = new Font("Segoe UI", 9)
            };
            _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            _bottomPanel.Controls.Add(_btnOk);
            _bottomPanel.Controls.Add(_btnCancel);

            Action positionButtons = () =>
            {
                int right = _bottomPanel.Width - 10;
                _btnCancel.Location = new Point(right - _btnCancel.Width, 8);
                _btnOk.Location = new Point(right - _btnCancel.Width - 5 - _btnOk.Width, 8);
            };
            _bottomPanel.Resize += (sender, e) => positionButtons();
            positionButtons();

            Controls.Add(_bottomPanel);

            // === СКРОЛЛИРУЕМАЯ ЗОНА ===
            _scrollablePanel = new ClipPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(225, 225, 225),
                AutoScroll = false
            };
            Controls.Add(_scrollablePanel);

            // Контент
            _contentPanel = new Panel
            {
                BackColor = Color.FromArgb(225, 225, 225),
                Location = new Point(10, CONTENT_TOP_MARGIN),
                AutoSize = false,
                Width = 200
            };
            _scrollablePanel.Controls.Add(_contentPanel);

            int y = 0;
            _lblFileName = new Label
            {
                Text = $"Файл: {Path.GetFileName(_filePath)}  ({_totalPages} стр.)",
                ForeColor = Color.Black,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(LEFT_INDENT, y),
                AutoSize = true
            };
            _contentPanel.Controls.Add(_lblFileName);
            y += 30;

            var lblRange = new Label
            {
                Text = "Диапазон (например, 1-3,5,8-10):",
                ForeColor = Color.Black,
                Font = new Font("Segoe UI", 9),
                Location = new Point(LEFT_INDENT, y),
                AutoSize = true
            };
            _contentPanel.Controls.Add(lblRange);
            y += 26;

            _txtRange = new TextBox
            {
                Location = new Point(LEFT_INDENT, y),
                Width = 220,
                BackColor = Color.White,
                ForeColor = Color.Black,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9)
            };
            _contentPanel.Controls.Add(_txtRange);

            _btnApplyRange = new Button
            {
                Text = "Применить",
                Location = new Point(250, y - 1),
                Width = 80,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 },
                Font = new Font("Segoe UI", 9)
            };
            _btnApplyRange.Click += BtnApplyRange_Click;
            _contentPanel.Controls.Add(_btnApplyRange);

            y += 40;

            _btnSelectAll = new Button
            {
                Text = "Выбрать все",
                Location = new Point(LEFT_INDENT, y),
                Width = 100,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 },
                Font = new Font("Segoe UI", 9)
            };
            _btnSelectAll.Click += (s, e) => SetAllChecked(true);
            _contentPanel.Controls.Add(_btnSelectAll);

            _btnClearAll = new Button
            {
                Text = "Снять все",
                Location = new Point(130, y),
                Width = 100,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 },
                Font = new Font("Segoe UI", 9)
            };
            _btnClearAll.Click += (s, e) => SetAllChecked(false);
            _contentPanel.Controls.Add(_btnClearAll);

            y += 45;

            _clbPages = new CheckedListBox
            {
                Location = new Point(LEFT_INDENT, y),
                CheckOnClick = true,
                Font = new Font("Segoe UI", 9),
                BackColor = Color.FromArgb(225, 225, 225),
                ForeColor = Color.Black,
                BorderStyle = BorderStyle.None,
                IntegralHeight = false,
                Width = 200,
                Height = 100
            };
            _contentPanel.Controls.Add(_clbPages);

            _vScrollBar = new CustomVScrollBar
            {
                Width = 12,
                TrackColor = Color.FromArgb(240, 240, 240),
                ThumbColor = Color.FromArgb(160, 160, 160),
                ThumbHoverColor = Color.FromArgb(120, 120, 120),
                BorderColor = Color.FromArgb(180, 180, 180),
                SmallChange = 20,
                LargeChange = _scrollablePanel.Height
            };
            _vScrollBar.ValueChanged += (s, e) =>
            {
                _contentPanel.Top = CONTENT_TOP_MARGIN - _vScrollBar.Value;
            };
            _scrollablePanel.Controls.Add(_vScrollBar);

            this.Resize += (s, e) =>
            {
                btnClose.Location = new Point(ClientSize.Width - 35, 5);
                _contentPanel.Width = _scrollablePanel.ClientSize.Width - LEFT_INDENT;
                _clbPages.Width = _contentPanel.Width - LEFT_INDENT - 10;

                UpdateContentSize();
                UpdateScrollBar();
            };

            // Mouse wheel over the scroll zone, the content and the list drives the scroll bar
            _scrollablePanel.MouseWheel += scrollablePanel_MouseWheel;
            _contentPanel.MouseWheel += scrollablePanel_MouseWheel;
            _clbPages.MouseWheel += scrollablePanel_MouseWheel;

            Shown += (s, e) =>
            {
                btnClose.Location = new Point(ClientSize.Width - 35, 5);
                _contentPanel.Width = _scrollablePanel.ClientSize.Width - LEFT_INDENT;
                _clbPages.Width = _contentPanel.Width - LEFT_INDENT - 10;
                UpdateContentSize();
                UpdateScrollBar();
            };
        }

        private void LoadPages()
        {
            _clbPages.Items.Clear();
            for (int i = 1; i <= _totalPages; i++)
            {
                _clbPages.Items.Add($"Страница {i}", false);
            }
            UpdateContentSize();
        }

        private void UpdateContentSize()
        {
            // Returns early until InitializeComponent has created these controls.
            if (_clbPages == null || _contentPanel == null) return;
            int count = _clbPages.Items.Count;
            int itemHeight = _clbPages.ItemHeight;
            // The list height is the item count times the item height, plus 10. For example, 20
            // pages at height 17 give 350; with the list top at 141, the content panel becomes 141
            // + 350 + 35 = 526.
            int listHeight = count == 0 ? 0 : (count * itemHeight) + 10;
            _clbPages.Height = listHeight;
            _contentPanel.Height = _clbPages.Bottom + CONTENT_BOTTOM_MARGIN;
            UpdateScrollBar();
        }

        private void UpdateScrollBar()
        {
            if (_scrollablePanel == null || _vScrollBar == null || _contentPanel == null) return;
            int availableHeight = _scrollablePanel.ClientSize.Height;
            // The top margin is added back because the content starts 40 pixels down. With content
            // 526 and a viewport of 430, the range is 526 + 40 - 430 + 10 = 146; a range of 0
            // hides the bar.
            int contentHeight = _contentPanel.Height + CONTENT_TOP_MARGIN;
            int maxScroll = Math.Max(0, contentHeight - availableHeight + 10);
            _vScrollBar.Maximum = maxScroll;
            _vScrollBar.LargeChange = availableHeight;
            _vScrollBar.SmallChange = 20;
            _vScrollBar.Visible = maxScroll > 0;
            // Keeps the position valid when the window grows and the range shrinks.
            if (_vScrollBar.Value > maxScroll)
                _vScrollBar.Value = maxScroll;

            // Puts the bar just right of the content panel, or pulls it back inside the viewport
            // if it would overflow.
            int vScrollX = _contentPanel.Right + 5;
            if (vScrollX + _vScrollBar.Width > _scrollablePanel.ClientSize.Width)
                vScrollX = _scrollablePanel.ClientSize.Width - _vScrollBar.Width - 5;
            _vScrollBar.Location = new Point(vScrollX, 2);
            _vScrollBar.Height = availableHeight - 4;
            _vScrollBar.BringToFront();
        }

        private void scrollablePanel_MouseWheel(object sender, MouseEventArgs e)
        {
            if (_vScrollBar.Visible && _vScrollBar.Maximum > 0)
            {
                // Only the wheel direction counts: each event moves 20 pixels whatever its Delta,
                // clamped to 0..Maximum.
                int step = (e.Delta > 0) ? -_vScrollBar.SmallChange : _vScrollBar.SmallChange;
                int newValue = _vScrollBar.Value + step;
                newValue = Math.Max(0, Math.Min(newValue, _vScrollBar.Maximum));
                _vScrollBar.Value = newValue;
            }
        }

        private void SetAllChecked(bool check)
        {
            for (int i = 0; i < _clbPages.Items.Count; i++)
                _clbPages.SetItemChecked(i, check);
        }

        private void BtnApplyRange_Click(object sender, EventArgs e)
        {
            string rangeStr = _txtRange.Text.Trim();
            // Blank input is ignored without a message.
            if (string.IsNullOrEmpty(rangeStr)) return;

            var parsed = ParseRange(rangeStr, _totalPages);
            if (parsed == null || parsed.Count == 0)
            {
                CustomMessageBox.Show("Неверный формат диапазона.\nПример: 1-3,5,8-10",
                    "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Clearing first makes the range replace the selection; page p maps to list index p -
            // 1.
            SetAllChecked(false);
            foreach (int p in parsed)
                _clbPages.SetItemChecked(p - 1, true);
        }

        private List<int> ParseRange(string range, int totalPages)
        {
            var result = new List<int>();
            // Any invalid part makes the method return null for the whole input. For example,
            // "1-3,5,3" with 10 pages gives 1, 2, 3, 5, 3, which Distinct and OrderBy turn into 1,
            // 2, 3, 5. Parts such as "5-" or "-2" have an empty bound that fails TryParse, and 4-2
            // is refused.
            string[] parts = range.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string trimmed = part.Trim();
                if (trimmed.Contains('-'))
                {
                    var bounds = trimmed.Split('-');
                    if (bounds.Length != 2) return null;
                    if (!int.TryParse(bounds[0], out int start) || !int.TryParse(bounds[1], out int end)) return null;
                    if (start < 1 || end > totalPages || start > end) return null;
                    for (int i = start; i <= end; i++)
                        result.Add(i);
                }
                else
                {
                    if (!int.TryParse(trimmed, out int page)) return null;
                    if (page < 1 || page > totalPages) return null;
                    result.Add(page);
                }
            }
            return result.Distinct().OrderBy(p => p).ToList();
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            SelectedPages = new List<int>();
            for (int i = 0; i < _clbPages.Items.Count; i++)
            {
                if (_clbPages.GetItemChecked(i))
                    SelectedPages.Add(i);
            }

            // An empty selection keeps the dialog open.
            if (SelectedPages.Count == 0)
            {
                CustomMessageBox.Show("Выберите хотя бы одну страницу.",
                    "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
