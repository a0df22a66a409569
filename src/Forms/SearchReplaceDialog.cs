/*
 * Collects search text and options, hands the search to the table editor's PerformSearch, and
 * lists the returned cell descriptions. The returned cells are kept in _foundCells in the same
 * order as the list items, so a list index picks its cell. Replace-all sends every found cell to
 * PerformReplace and closes the dialog with OK. Replace-selected sends one cell, then drops it
 * from both the list and _foundCells. Both replace buttons stay disabled until a search finds
 * something.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PelsaTor.Controls;
namespace PelsaTor.Forms
{
    public class SearchReplaceDialog : Form
    {
        private TextBox txtSearch;
        private TextBox txtReplace;
        private CheckBox chkCaseSensitive;
        private CheckBox chkWholeWord;
        private CheckBox chkReplaceRow;
        private ListBox listResults;
        private Button btnFind;
        private Button btnReplaceAll;
        private Button btnCancel;
        private Button btnReplaceSelected;
        private TableEditorPanel _editor;
        /// <summary>
        /// These are set only when the find or replace handlers run, so after closing they hold the
        /// values last used.
        /// </summary>
        public string SearchText { get; private set; }
        public string ReplaceText { get; private set; }
        public bool CaseSensitive { get; private set; }
        public bool WholeWord { get; private set; }
        public bool ReplaceEntireRow { get; private set; }
        /// <summary>
        /// Index i here matches item i in listResults. Every removal must touch both lists at the
        /// same index.
        /// </summary>
        private List<(int row, int col)> _foundCells = new List<(int, int)>();

        public SearchReplaceDialog(TableEditorPanel editor)
        {
            _editor = editor;
            InitializeComponent();
        }
        /// <summary>
        /// Both imports are used only by the top panel's left-button MouseDown handler, which makes
        /// the borderless window draggable.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);


        private void InitializeComponent()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;
            this.Size = new Size(500, 480);
            this.MinimumSize = new Size(450, 420);

            Panel topPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            Label title = new Label
            {
                Text = "Поиск и замена",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(10, 8),
                AutoSize = true
            };

            Button btnClose = new Button
            {
                Text = "✖",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Size = new Size(30, 25),
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            topPanel.Controls.Add(title);
            topPanel.Controls.Add(btnClose);
            topPanel.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
            };
            this.Controls.Add(topPanel);

            Panel bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            btnFind = new Button
            {
                Text = "Найти",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            btnFind.Click += BtnFind_Click;

            btnReplaceAll = new Button
            {
                Text = "Заменить все ячейки где есть найденое значение",
                Size = new Size(280, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 },
                Enabled = false
            };
            btnReplaceAll.Click += BtnReplaceAll_Click;

            btnCancel = new Button
            {
                Text = "Завершить",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.OK;
                Close();
            };

            bottomPanel.Resize += (s, e) =>
            {
                btnFind.Location = new Point(10, 10);
                btnReplaceAll.Location = new Point(btnFind.Right + 10, 10);
                btnCancel.Location = new Point(bottomPanel.Width - btnCancel.Width - 10, 10);
            };
            btnFind.Location = new Point(10, 10);
            btnReplaceAll.Location = new Point(btnFind.Right + 10, 10);
            btnCancel.Location = new Point(bottomPanel.Width - btnCancel.Width - 15, 10);
            bottomPanel.Controls.Add(btnFind);
            bottomPanel.Controls.Add(btnReplaceAll);
            bottomPanel.Controls.Add(btnCancel);
            this.Controls.Add(bottomPanel);

            Panel mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240),
                Padding = new Padding(10)
            };
            this.Controls.Add(mainPanel);

            int y = 45;
            int labelWidth = 80;
            int controlWidth = 390;

            Label lblSearch = new Label
            {
                Text = "Найти:",
                ForeColor = Color.Black,
                Location = new Point(10, y),
                Size = new Size(labelWidth, 25)
            };
            txtSearch = new TextBox
            {
                Location = new Point(labelWidth + 15, y),
                Size = new Size(controlWidth, 25),
                BackColor = Color.White,
                ForeColor = Color.Black
            };
            mainPanel.Controls.Add(lblSearch);
            mainPanel.Controls.Add(txtSearch);

            y += 35;
            Label lblReplace = new Label
            {
                Text = "Заменить на:",
                ForeColor = Color.Black,
                Location = new Point(10, y),
                Size = new Size(labelWidth, 25)
            };
            txtReplace = new TextBox
            {
                Location = new Point(labelWidth + 15, y),
                Size = new Size(controlWidth, 25),
                BackColor = Color.White,
                ForeColor = Color.Black
            };
            mainPanel.Controls.Add(lblReplace);
            mainPanel.Controls.Add(txtReplace);

            y += 35;
            chkCaseSensitive = new CheckBox
            {
                Text = "Учитывать регистр (Д - д)",
                ForeColor = Color.Black,
                Location = new Point(10, y),
                Size = new Size(250, 25),
                Checked = false
            };
            mainPanel.Controls.Add(chkCaseSensitive);

            y += 30;
            chkWholeWord = new CheckBox
            {
                Text = "Только целые слова",
                ForeColor = Color.Black,
                Location = new Point(10, y),
                Size = new Size(150, 25),
                Checked = false
            };
            mainPanel.Controls.Add(chkWholeWord);
            y += 30;
            chkReplaceRow = new CheckBox
            {
                Text = "Заменить всю строку (Применяем разделитель ;)",
                ForeColor = Color.Black,
                Location = new Point(10, y),
                Size = new Size(350, 25),
                Checked = false
            };
            mainPanel.Controls.Add(chkReplaceRow);

            y += 35;
            Label lblResults = new Label
            {
                Text = "Найденные ячейки:",
                ForeColor = Color.Black,
                Location = new Point(10, y),
                Size = new Size(200, 25)
            };
            mainPanel.Controls.Add(lblResults);
            y += 25;
            listResults = new ListBox
            {
                Location = new Point(10, y),
                Size = new Size(480, 120),
                BackColor = Color.White,
                ForeColor = Color.Black
            };
            listResults.SelectedIndexChanged += (s, e) =>
            {
                btnReplaceSelected.Enabled = listResults.SelectedIndex >= 0 && _foundCells.Count > 0;
            };
            listResults.DoubleClick += (s, e) =>
            {
                ReplaceSelectedItem();
            };
            mainPanel.Controls.Add(listResults);
            btnReplaceSelected = new Button
            {
                Text = "Заменить ячейку или строку если выставлен чекбокс",
                Size = new Size(480, 30),
                Location = new Point(10, listResults.Bottom),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 },
                Enabled = false
            };
            btnReplaceSelected.Click += BtnReplaceSelected_Click;
            mainPanel.Controls.Add(btnReplaceSelected);

            Label lblInfo = new Label
            {
                Text = "При замене всей строки укажите новый текст через точку с запятой ( ; ).\nПример: Значение 1 ; Значение 2 ; Значение 3\nЗначение * пропускает ячейку не обновляя её.",
                ForeColor = Color.FromArgb(212, 12, 12),
                Location = new Point(10, listResults.Bottom + 33),
                Size = new Size(490, 40),
                Font = new Font("Segoe UI", 8, FontStyle.Italic)
            };
            mainPanel.Controls.Add(lblInfo);
            this.AcceptButton = btnFind;
            this.CancelButton = btnCancel;
            this.Resize += (s, e) =>
            {
                btnClose.Location = new Point(this.ClientSize.Width - 35, 5);
            };
            btnClose.Location = new Point(this.ClientSize.Width - 35, 5);
        }

        private void BtnFind_Click(object sender, EventArgs e)
        {
            // Input is trimmed, so text of only spaces counts as empty and the previous results
            // stay as they are.
            SearchText = txtSearch.Text.Trim();
            if (string.IsNullOrEmpty(SearchText))
            {
                CustomMessageBox.Show("Введите текст для поиска.", "Информация",
                                      MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            CaseSensitive = chkCaseSensitive.Checked;
            WholeWord = chkWholeWord.Checked;

            // PerformSearch fills both the cell list and the display texts that the dialog shows.
            _editor.PerformSearch(SearchText, CaseSensitive, WholeWord,
                                         out var foundCells, out var resultTexts);

            _foundCells = foundCells;
            listResults.Items.Clear();
            foreach (var text in resultTexts)
            {
                listResults.Items.Add(text);
            }

            btnReplaceAll.Enabled = foundCells.Count > 0;
            // Selection is cleared after every search, so a cell must be picked again before
            // replacing one.
            btnReplaceSelected.Enabled = false;
            listResults.SelectedIndex = -1;
        }

        private void BtnReplaceAll_Click(object sender, EventArgs e)
        {
            if (_foundCells.Count == 0)
            {
                CustomMessageBox.Show("Нет найденных ячеек для замены.", "Информация",
                                      MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ReplaceText = txtReplace.Text;
            ReplaceEntireRow = chkReplaceRow.Checked;

            _editor?.PerformReplace(_foundCells, ReplaceText, ReplaceEntireRow);

            // The count is the number of cells passed in, not a count confirmed by the editor.
            CustomMessageBox.Show($"Заменено в {_foundCells.Count} ячейках.", "Успех",
                                  MessageBoxButtons.OK, MessageBoxIcon.Information);

            DialogResult = DialogResult.OK;
            Close();
        }

        private void BtnReplaceSelected_Click(object sender, EventArgs e)
        {
            ReplaceSelectedItem();
        }

        private void ReplaceSelectedItem()
        {
            // A double-click on an empty part of the list reaches here with SelectedIndex at -1,
            // so nothing happens.
            if (listResults.SelectedIndex < 0 || _foundCells.Count == 0)
                return;

            int selectedIndex = listResults.SelectedIndex;
            // This guards against the display list holding more items than _foundCells.
            if (selectedIndex >= _foundCells.Count)
                return;

            var (row, col) = _foundCells[selectedIndex];

            ReplaceText = txtReplace.Text;
            ReplaceEntireRow = chkReplaceRow.Checked;

            _editor?.PerformReplace(new List<(int, int)> { (row, col) },
                ReplaceText, ReplaceEntireRow);

            // Removing at the same index keeps the lists aligned. With three items, removing index
            // 1 moves the old index 2 to index 1 in both.
            _foundCells.RemoveAt(selectedIndex);
            listResults.Items.RemoveAt(selectedIndex);

            btnReplaceAll.Enabled = _foundCells.Count > 0;
            btnReplaceSelected.Enabled = false;
            listResults.SelectedIndex = -1;
        }
    }
}
