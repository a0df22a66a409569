/*
 * Lists the entries of a dictionary keyed by row index as checkable items in a borderless dialog,
 * and on confirm collects the checked items' indices into RowsToDelete. The constructor stores the
 * dictionary first, then builds the controls, then fills the list, because LoadItems needs
 * checkedListBox to exist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace PelsaTor.Forms
{
    public class DuplicateRemovalDialog : Form
    {
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        private CheckedListBox checkedListBox;
        private Dictionary<int, string> rowInfo;
        /// <summary>
        /// Null until the delete button is clicked, and it always holds at least one index when the
        /// dialog closes with OK.
        /// </summary>
        public List<int> RowsToDelete { get; private set; }

        public DuplicateRemovalDialog(Dictionary<int, string> duplicateRows, string columnName)
        {
            rowInfo = duplicateRows;
            InitializeComponent(columnName);
            LoadItems();
        }

        private void InitializeComponent(string columnName)
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;
            this.Size = new Size(450, 520);
            this.MinimumSize = new Size(400, 400);

            // Кастомная шапка
            Panel titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };
            Label titleLabel = new Label
            {
                Text = "Удаление дубликатов (столбец: " + columnName + ")",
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
            btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            titleBar.Controls.Add(titleLabel);
            titleBar.Controls.Add(btnClose);
            titleBar.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
            };
            this.Controls.Add(titleBar);

            // Нижняя панель с кнопками
            Panel bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            Button btnDelete = new Button
            {
                Text = "Удалить отмеченные",
                Size = new Size(130, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };

            Button btnCancel = new Button
            {
                Text = "Отмена",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };

            btnDelete.Click += (s, e) =>
            {
                RowsToDelete = new List<int>();
                for (int i = 0; i < checkedListBox.Items.Count; i++)
                {
                    if (checkedListBox.GetItemChecked(i))
                    {
                        var item = checkedListBox.Items[i] as DuplicateRowItem;
                        if (item != null)
                            RowsToDelete.Add(item.RowIndex);
                    }
                }
                if (RowsToDelete.Count == 0)
                {
                    CustomMessageBox.Show("Не выбрано ни одной строки для удаления.", "Информация",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };

            btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            bottomPanel.Resize += (s, e) =>
            {
                btnDelete.Location = new Point(bottomPanel.Width - btnDelete.Width - 15, 10);
                btnCancel.Location = new Point(btnDelete.Left - btnCancel.Width - 10, 10);
            };
            btnDelete.Location = new Point(bottomPanel.Width - btnDelete.Width - 15, 10);
            btnCancel.Location = new Point(btnDelete.Left - btnCancel.Width - 10, 10);

            bottomPanel.Controls.Add(btnDelete);
            bottomPanel.Controls.Add(btnCancel);
            this.Controls.Add(bottomPanel);

            Panel contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240),
                Padding = new Padding(10)
            };
            this.Controls.Add(contentPanel);
            contentPanel.BringToFront();

            Label lbl = new Label
            {
                Text = "Отметьте строки, которые нужно удалить (дубликаты по столбцу):",
                ForeColor = Color.Black,
                Location = new Point(10, 10),
                Size = new Size(400, 25)
            };
            contentPanel.Controls.Add(lbl);

            Label lblWarning = new Label
            {
                Text = " ВНИМАНИЕ: дубликаты определяются ТОЛЬКО по столбцу '" + columnName + "'. В других столбцах данные могут различаться. Удаление строк приведёт к потере данных в этих столбцах.",
                ForeColor = Color.Red,
                Font = new Font("Segoe UI", 8, FontStyle.Italic),
                Location = new Point(10, 40),
                Size = new Size(410, 40),
                AutoSize = false
            };
            contentPanel.Controls.Add(lblWarning);

            checkedListBox = new CheckedListBox
            {
                Location = new Point(10, 90),
                Size = new Size(410, 280),
                BackColor = Color.White,
                ForeColor = Color.Black,
                CheckOnClick = true,
                Font = new Font("Segoe UI", 9)
            };
            contentPanel.Controls.Add(checkedListBox);

            Label lblHint = new Label
            {
                Text = "После удаления строки, оставшиеся строки будут переиндексированы.",
                ForeColor = Color.Gray,
                Location = new Point(10, 380),
                Size = new Size(400, 20),
                Font = new Font("Segoe UI", 8, FontStyle.Italic)
            };
            contentPanel.Controls.Add(lblHint);

            this.AcceptButton = btnDelete;
            this.CancelButton = btnCancel;

            this.Resize += (s, e) =>
            {
                btnClose.Location = new Point(this.ClientSize.Width - 35, 5);
            };
            btnClose.Location = new Point(this.ClientSize.Width - 35, 5);
        }

        private void LoadItems()
        {
            checkedListBox.Items.Clear();
            foreach (var kvp in rowInfo)
            {
                int rowIndex = kvp.Key;
                // Keys are shown one-based, so key 4 is listed as row 5, while RowIndex keeps the
                // raw key.
                string info = $"Строка {rowIndex + 1}: {kvp.Value}";
                var item = new DuplicateRowItem(rowIndex, info);
                int idx = checkedListBox.Items.Add(item);
                checkedListBox.SetItemChecked(idx, false);
            }
        }

        private class DuplicateRowItem
        {
            public int RowIndex { get; }
            public string DisplayText { get; }
            public DuplicateRowItem(int rowIndex, string displayText)
            {
                RowIndex = rowIndex;
                DisplayText = displayText;
            }
            public override string ToString() => DisplayText;
        }
    }
}
