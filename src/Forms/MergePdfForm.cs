/*
 * A borderless dialog where the user builds an ordered list of PDF paths, reorders or removes
 * them, and merges them into one file chosen in a save dialog through PdfMergeSplitService. The
 * list _selectedFiles holds the data. After every add, remove, move or clear, UpdateFileList
 * rebuilds the list box from it and recomputes which buttons are enabled. Merging needs at least
 * two files. On success the form closes with DialogResult.OK, so a caller using ShowDialog can
 * tell that a merge happened.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using PelsaTor.Services;

namespace PelsaTor.Forms
{
    public class MergePdfForm : Form
    {
        private ListBox lstFiles;
        private Button btnAddFile, btnRemove, btnClear, btnUp, btnDown, btnMerge, btnCancel;
        private Label lblStatus;
        /// <summary>
        /// Full paths in merge order. The list box shows only file names, but UpdateFileList
        /// rebuilds it from this list, so list box index i always refers to _selectedFiles[i].
        /// Nothing checks for duplicates, so the same path can appear more than once.
        /// </summary>
        private System.Collections.Generic.List<string> _selectedFiles = new System.Collections.Generic.List<string>();

        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        public MergePdfForm()
        {
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            // With no system border, the panel below supplies the close button and the mouse
            // handling for dragging the window.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(800, 550);
            this.BackColor = Color.FromArgb(156, 156, 156);
            this.MinimumSize = new Size(600, 480);

            Panel customTitleBar = new Panel { Dock = DockStyle.Top, Height = 35, BackColor = Color.FromArgb(70, 70, 70) };
            Label lblTitle = new Label { Text = "Объединение PDF-файлов", Location = new Point(10, 8), Size = new Size(300, 20), ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            // The close button's position is computed from the current Width and has no anchor.
            // The Resize handler moves it again whenever the form changes size.
            Button btnClose = new Button { Text = "✖", Location = new Point(this.Width - 35, 5), Size = new Size(30, 25), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(212, 12, 12), ForeColor = Color.White, FlatAppearance = { BorderSize = 0 } };
            btnClose.Click += (s, e) => this.Close();
            // Only the left button reacts. Mouse capture is released before the message is sent to
            // the form's own handle.
            customTitleBar.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(this.Handle, 0xA1, 0x2, 0); } };
            customTitleBar.Controls.Add(lblTitle);
            customTitleBar.Controls.Add(btnClose);

            // From the initial 800x550 form this gives a 780x495 panel below the title bar. The
            // Resize handler also resets this size explicitly.
            Panel contentPanel = new Panel {
                Location = new Point(10, 45),
                Size = new Size(this.Width - 20, this.Height - 55),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(240, 240, 240)
            };

            Label lblInfo = new Label { Text = "Выберите PDF-файлы в порядке объединения (порядок важен).\nИспользуйте кнопки ↑ ↓ для изменения порядка.", Location = new Point(10, 10), Size = new Size(600, 40), Font = new Font("Segoe UI", 9, FontStyle.Italic), ForeColor = Color.DimGray };

            lstFiles = new ListBox { Location = new Point(10, 60), Size = new Size(420, 360), SelectionMode = SelectionMode.One, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            lstFiles.Font = new Font("Segoe UI", 14, FontStyle.Regular);
            // Example with 3 items and index 2 selected: Remove and Up are enabled, and Down is
            // disabled because 2 < 3 - 1 is false.
            lstFiles.SelectedIndexChanged += (s, e) => { bool itemSelected = lstFiles.SelectedIndex != -1; btnRemove.Enabled = itemSelected; btnUp.Enabled = itemSelected && lstFiles.SelectedIndex > 0; btnDown.Enabled = itemSelected && lstFiles.SelectedIndex < lstFiles.Items.Count - 1; };

            Panel btnPanel = new Panel { Location = new Point(450, 60), Size = new Size(160, 280) };
            btnAddFile = new Button { Text = "Добавить файл...", Location = new Point(0, 0), Size = new Size(150, 35), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White, FlatAppearance = { BorderSize = 0 }, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
            btnAddFile.Click += BtnAddFile_Click;
            btnRemove = new Button { Text = "Удалить выбранный", Location = new Point(0, 45), Size = new Size(150, 35), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(212, 12, 12), ForeColor = Color.White, FlatAppearance = { BorderSize = 0 }, Font = new Font("Segoe UI", 9, FontStyle.Bold), Enabled = false };
            btnRemove.Click += BtnRemove_Click;
            btnUp = new Button { Text = "↑ Вверх", Location = new Point(0, 90), Size = new Size(70, 35), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 150, 100), ForeColor = Color.White, FlatAppearance = { BorderSize = 0 }, Font = new Font("Segoe UI", 9, FontStyle.Bold), Enabled = false };
            btnUp.Click += BtnUp_Click;
            btnDown = new Button { Text = "↓ Вниз", Location = new Point(80, 90), Size = new Size(70, 35), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 150, 100), ForeColor = Color.White, FlatAppearance = { BorderSize = 0 }, Font = new Font("Segoe UI", 9, FontStyle.Bold), Enabled = false };
            btnDown.Click += BtnDown_Click;
            btnClear = new Button { Text = "Очистить список", Location = new Point(0, 135), Size = new Size(150, 35), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(100, 100, 100), ForeColor = Color.White, FlatAppearance = { BorderSize = 0 }, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
            btnClear.Click += BtnClear_Click;
            btnPanel.Controls.AddRange(new Control[] { btnAddFile, btnRemove, btnUp, btnDown, btnClear });

            lblStatus = new Label { Text = "Файлов не выбрано", Location = new Point(10, 450), Size = new Size(200, 25), Font = new Font("Segoe UI", 9, FontStyle.Italic), ForeColor = Color.DimGray };

            btnMerge = new Button { Text = "Объединить", Location = new Point(350, 440), Size = new Size(120, 40), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 150, 100), ForeColor = Color.White, FlatAppearance = { BorderSize = 0 }, Font = new Font("Segoe UI", 9, FontStyle.Bold), Enabled = false };
            btnMerge.Click += BtnMerge_Click;
            // DialogResult is set to Cancel, so a modal caller sees Cancel when this button closes
            // the form.
            btnCancel = new Button { Text = "Отмена", Location = new Point(490, 440), Size = new Size(120, 40), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(100, 100, 100), ForeColor = Color.White, FlatAppearance = { BorderSize = 0 }, Font = new Font("Segoe UI", 9, FontStyle.Bold), DialogResult = DialogResult.Cancel };
            btnCancel.Click += (s, e) => this.Close();

            contentPanel.Controls.Add(lblInfo); contentPanel.Controls.Add(lstFiles); contentPanel.Controls.Add(btnPanel); contentPanel.Controls.Add(lblStatus);
            contentPanel.Controls.Add(btnMerge); contentPanel.Controls.Add(btnCancel);

            this.Controls.Add(customTitleBar); this.Controls.Add(contentPanel);

            // Positions are offsets from the current Width. At the minimum width of 600, the list
            // is 400 wide, the button panel sits at x 420, Merge at 290 and Cancel at 430. The
            // list height stays at 360.
            this.Resize += (s, e) => {
                btnClose.Location = new Point(this.Width - 35, 5); contentPanel.Size = new Size(this.Width - 20, this.Height - 55);
                lstFiles.Size = new Size(this.Width - 200, 360); lblInfo.Width = this.Width - 30; lblStatus.Width = this.Width - 330;
                btnPanel.Location = new Point(this.Width - 180, 60); btnMerge.Location = new Point(this.Width - 310, 440); btnCancel.Location = new Point(this.Width - 170, 440);
            };
        }

        private void BtnAddFile_Click(object sender, EventArgs e)
        {
            // Each dialog adds one file to the end of the list. Cancelling the dialog leaves the
            // list unchanged.
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = "Выберите PDF-файл";
                dlg.Filter = "PDF files (*.pdf)|*.pdf";
                dlg.Multiselect = false;
                if (dlg.ShowDialog() == DialogResult.OK) {
                    _selectedFiles.Add(dlg.FileName);
                    UpdateFileList();
                }
            }
        }

        private void BtnRemove_Click(object sender, EventArgs e)
        {
            // This index is valid for _selectedFiles because the list box mirrors it item for
            // item. A value of -1 means nothing is selected.
            int idx = lstFiles.SelectedIndex;
            if (idx >= 0) {
                _selectedFiles.RemoveAt(idx);
                UpdateFileList();
            }
        }

        private void BtnUp_Click(object sender, EventArgs e)
        {
            int idx = lstFiles.SelectedIndex;
            // Requiring idx > 0 rules out both the top item and no selection (-1).
            if (idx > 0) {
                string temp = _selectedFiles[idx];
                _selectedFiles[idx] = _selectedFiles[idx - 1];
                _selectedFiles[idx - 1] = temp;
                UpdateFileList();
                // UpdateFileList clears the items, which drops the selection. Reselecting the
                // moved entry lets repeated clicks keep moving the same file. Setting
                // SelectedIndex also fires SelectedIndexChanged, which sets Up/Down for the new
                // position.
                lstFiles.SelectedIndex = idx - 1;
            }
        }

        private void BtnDown_Click(object sender, EventArgs e)
        {
            int idx = lstFiles.SelectedIndex;
            // The idx >= 0 test is needed because -1 would otherwise pass the upper-bound check.
            if (idx >= 0 && idx < _selectedFiles.Count - 1) {
                string temp = _selectedFiles[idx];
                _selectedFiles[idx] = _selectedFiles[idx + 1];
                _selectedFiles[idx + 1] = temp;
                UpdateFileList();
                lstFiles.SelectedIndex = idx + 1;
            }
        }

        private void BtnClear_Click(object sender, EventArgs e)
        {
            _selectedFiles.Clear();
            UpdateFileList();
        }

        /// <summary>
        /// Called after every change to _selectedFiles. Because Items.Clear leaves no selection,
        /// the last line always disables Remove, Up and Down. Callers that move an item restore the
        /// selection afterwards.
        /// </summary>
        private void UpdateFileList()
        {
            lstFiles.Items.Clear();
            foreach (var file in _selectedFiles) lstFiles.Items.Add(Path.GetFileName(file));
            lblStatus.Text = _selectedFiles.Count == 0 ? "Файлов не выбрано" : string.Format("Выбрано файлов: {0}", _selectedFiles.Count);
            // Merge is enabled only when there are at least two files. For example, one file shows
            // "Выбрано файлов: 1" and Merge stays disabled.
            btnMerge.Enabled = _selectedFiles.Count >= 2;
            bool itemSelected = lstFiles.SelectedIndex != -1;
            btnRemove.Enabled = itemSelected; btnUp.Enabled = itemSelected && lstFiles.SelectedIndex > 0; btnDown.Enabled = itemSelected && lstFiles.SelectedIndex < lstFiles.Items.Count - 1;
        }

        private void BtnMerge_Click(object sender, EventArgs e)
        {
            // The button's Enabled state already enforces this. The check repeats it so the
            // handler never passes fewer than two files.
            if (_selectedFiles.Count < 2) {
                CustomMessageBox.Show("Выберите хотя бы два PDF-файла для объединения.", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using (SaveFileDialog saveDlg = new SaveFileDialog()) {
                saveDlg.Title = "Сохранить объединённый PDF как";
                saveDlg.Filter = "PDF files (*.pdf)|*.pdf";
                saveDlg.FileName = "MergedDocument.pdf";
                if (saveDlg.ShowDialog() == DialogResult.OK) {
                    // The merge runs synchronously on the UI thread, so the wait cursor is the
                    // only feedback while the form is unresponsive.
                    this.Cursor = Cursors.WaitCursor;
                    // Passes the paths as an array in the order currently shown in the list, which
                    // is the order the files are merged in.
                    bool success = PdfMergeSplitService.MergePdfDocuments(_selectedFiles.ToArray(), saveDlg.FileName, false);
                    this.Cursor = Cursors.Default;
                    // If the service returns false, the form stays open with the list intact and
                    // shows no message of its own.
                    if (success) { CustomMessageBox.Show("Объединение завершено успешно.", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information); this.DialogResult = DialogResult.OK; this.Close(); }
                }
            }
        }
    }
}
