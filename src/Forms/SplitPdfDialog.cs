/*
 * A borderless modal dialog where the user builds split groups for a document whose page count is
 * given to the constructor; each group is an output file name plus a sorted set of 1-based page
 * numbers. Adding a group appends a SplitJob to _jobs and a grid row at the same index, and the
 * remove, validate and browse handlers all rely on row i matching _jobs[i]. Cell validation writes
 * normalized names and parsed pages into the jobs. The OK handler commits any pending edit and
 * keeps the dialog open until at least one group has pages, after which callers read Jobs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using PelsaTor.Models;

namespace PelsaTor.Forms
{
    public class SplitPdfDialog : Form
    {
        // ---------- элементы формы ----------
        private Panel titleBar;
        private Panel contentPanel;
        private Panel bottomPanel;
        private DataGridView dgv;
        private Button btnAdd;
        private Button btnRemove;
        private Button btnOk;
        private Button btnCancel;
        private Label lblInfo;

        /// <summary>
        /// Upper bound for page numbers in ParsePages, also shown in lblInfo.
        /// </summary>
        private int _totalPages;
        /// <summary>
        /// Kept parallel to dgv.Rows: every add or remove touches both lists at the same index.
        /// </summary>
        private List<SplitJob> _jobs = new List<SplitJob>();
        /// <summary>
        /// Returns the field itself, so it can hold groups with empty page lists; OK only requires
        /// one group with pages.
        /// </summary>
        public List<SplitJob> Jobs => _jobs;

        // ---------- перетаскивание окна ----------
        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        /// <summary>
        /// Both are called from the title bar's MouseDown handler so the user can drag the form,
        /// which has no system border.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();

        public SplitPdfDialog(int totalPages)
        {
            _totalPages = totalPages;
            // _totalPages is set first because InitializeComponent interpolates it into lblInfo's
            // text.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.ClientSize = new Size(800, 550);
            this.MinimumSize = new Size(750, 500);

            // ---------- заголовок ----------
            titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };
            var titleLabel = new Label
            {
                Text = "Разбиение документа на группы по странично",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Location = new Point(10, 8),
                AutoSize = true
            };
            
            // Кнопка закрытия в заголовке
            var closeBtn = new Button
            {
                Text = "✖",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Size = new Size(30, 25),
                Location = new Point(this.ClientSize.Width - 30 - 5, 5),
                FlatAppearance = { BorderSize = 0 }
            };
            closeBtn.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            
            titleBar.MouseDown += (s, e) => {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, 0xA1, 0x2, 0);
                }
            };
            titleBar.Controls.Add(titleLabel);
            titleBar.Controls.Add(closeBtn);

            // ---------- центральная часть ----------
            contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(225, 225, 225),
                Padding = new Padding(10)
            };

            lblInfo = new Label
            {
                Text = $"Всего страниц в документе: {_totalPages}\n" +
                       "Добавьте группы. Формат страниц: 1,3,5-7 (1-based).\n" +
                       "Для удаления отметьте строки чекбоксами и нажмите 'Удалить выбранные'.",
                Location = new Point(10, 10),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Italic),
                ForeColor = Color.DimGray
            };

            dgv = new DataGridView
            {
                Location = new Point(10, 75),
                Size = new Size(760, 370),
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                ReadOnly = false,
                EditMode = DataGridViewEditMode.EditOnEnter
            };

            var chkCol = new DataGridViewCheckBoxColumn
            {
                Name = "Select",
                HeaderText = "✓",
                Width = 40,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            };
            dgv.Columns.Add(chkCol);

            dgv.Columns.Add("FileName", "Имя выходного файла");
            dgv.Columns.Add("Pages", "Страницы (1‑based)");

            var browseCol = new DataGridViewButtonColumn
            {
                Name = "Browse",
                HeaderText = "",
                Text = "...",
                Width = 35,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                UseColumnTextForButtonValue = true
            };
            dgv.Columns.Add(browseCol);

            dgv.Columns["FileName"].Width = 250;
            dgv.Columns["Pages"].Width = 380;
            dgv.Columns["Browse"].Width = 35;

            dgv.CellContentClick += Dgv_CellContentClick;
            dgv.CellValidating += Dgv_CellValidating;
            dgv.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    SendKeys.Send("{TAB}");
                }
            };

            contentPanel.Controls.Add(lblInfo);
            contentPanel.Controls.Add(dgv);

            // ---------- нижние кнопки ----------
            bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(60, 60, 60)
            };

            btnAdd = new Button
            {
                Text = "Добавить группу",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Size = new Size(130, 30),
                FlatAppearance = { BorderSize = 1, MouseOverBackColor = Color.FromArgb(90, 90, 90) }
            };
            btnAdd.Click += BtnAdd_Click;

            btnRemove = new Button
            {
                Text = "Удалить выбранные",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Size = new Size(150, 30),
                FlatAppearance = { BorderSize = 1, MouseOverBackColor = Color.FromArgb(90, 90, 90) }
            };
            btnRemove.Click += BtnRemove_Click;

            btnOk = new Button
            {
                Text = "Разбить",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Size = new Size(110, 30),
                FlatAppearance = { BorderSize = 1, MouseOverBackColor = Color.FromArgb(180, 10, 10) },
                DialogResult = DialogResult.OK
            };
            btnOk.Click += BtnOk_Click;

            btnCancel = new Button
            {
                Text = "Отмена",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Size = new Size(110, 30),
                FlatAppearance = { BorderSize = 1, MouseOverBackColor = Color.FromArgb(90, 90, 90) },
                DialogResult = DialogResult.Cancel
            };

            bottomPanel.Controls.Add(btnAdd);
            bottomPanel.Controls.Add(btnRemove);
            bottomPanel.Controls.Add(btnOk);
            bottomPanel.Controls.Add(btnCancel);

            this.Controls.Add(contentPanel);
            this.Controls.Add(titleBar);
            this.Controls.Add(bottomPanel);

            this.Resize += SplitPdfDialog_Resize;
            // Первоначальное позиционирование кнопок
            LayoutBottomButtons();
        }

        // Изменение размера окна + правильное позиционирование кнопки закрытия и кнопок внизу
        private void SplitPdfDialog_Resize(object sender, EventArgs e)
        {
            if (titleBar != null)
            {
                // The close button is the only Button added to titleBar, so the first one found is
                // it.
                var closeBtn = titleBar.Controls.OfType<Button>().FirstOrDefault();
                if (closeBtn != null)
                {
                    closeBtn.Location = new Point(this.ClientSize.Width - closeBtn.Width - 5, 5);
                }
            }
            
            if (contentPanel != null)
            {
                dgv.Width = contentPanel.ClientSize.Width - 20;
                // Stretches the grid down to 10 px above the panel's bottom, keeping its fixed top
                // of 75 below the info label.
                dgv.Height = contentPanel.ClientSize.Height - dgv.Top - 10;
                // A zero height with a width limit lets the AutoSize label wrap its lines to the
                // panel width.
                lblInfo.MaximumSize = new Size(contentPanel.ClientSize.Width - 20, 0);
            }
            LayoutBottomButtons();
        }

        // Размещение кнопок внизу: [Добавить][Удалить][Разбить][Отмена]
        private void LayoutBottomButtons()
        {
            if (bottomPanel == null) return;
            int margin = 10;   // Отступы между кнопками
            int leftMargin = 10; // Отступ от края

            // Суммарная ширина всех кнопок
            int totalWidth = btnAdd.Width + btnRemove.Width + btnOk.Width + btnCancel.Width + margin * 3;
            // Right-aligns the row, e.g. 130+150+110+110+3*10 = 530, so on an 800 px panel startX
            // = 800-530-10 = 260.
            int startX = bottomPanel.ClientSize.Width - totalWidth - leftMargin;
            // Stops the row from running off the left edge on a narrow panel.
            if (startX < leftMargin) startX = leftMargin;

            // Centers vertically: (50-30)/2 = 10.
            int buttonsY = (bottomPanel.ClientSize.Height - btnAdd.Height) / 2;  // Вертикальное выравнивание

            btnAdd.Location    = new Point(startX, buttonsY);
            btnRemove.Location = new Point(btnAdd.Right + margin, buttonsY);
            btnOk.Location     = new Point(btnRemove.Right + margin, buttonsY);
            btnCancel.Location = new Point(btnOk.Right + margin, buttonsY);
        }

        // ---------- Обработчики ----------

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            // The default name comes from the current count, so names can repeat: with three
            // groups, removing the second and adding again yields part3.pdf a second time.
            var job = new SplitJob
            {
                OutputFileName = $"part{_jobs.Count + 1}.pdf",
                PageNumbers = new List<int>()
            };
            _jobs.Add(job);
            // Values follow column order Select, FileName, Pages; the Browse button uses its
            // column text.
            dgv.Rows.Add(false, job.OutputFileName, "");
        }

        private void BtnRemove_Click(object sender, EventArgs e)
        {
            var indicesToRemove = new List<int>();
            for (int i = 0; i < dgv.Rows.Count; i++)
            {
                var chk = dgv.Rows[i].Cells["Select"] as DataGridViewCheckBoxCell;
                // Unset checkbox cells can hold null, so null counts as unchecked.
                if (chk != null && chk.Value != null && (bool)chk.Value)
                    indicesToRemove.Add(i);
            }

            if (indicesToRemove.Count == 0)
            {
                CustomMessageBox.Show("Отметьте группы для удаления (чекбокс в первом столбце).",
                    "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            indicesToRemove.Sort();
            // Removing from the highest index down keeps the lower indices valid while both lists
            // shrink.
            for (int i = indicesToRemove.Count - 1; i >= 0; i--)
            {
                int index = indicesToRemove[i];
                if (index >= 0 && index < _jobs.Count)
                {
                    _jobs.RemoveAt(index);
                    dgv.Rows.RemoveAt(index);
                }
            }
        }

        private void Dgv_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _jobs.Count) return;
            var job = _jobs[e.RowIndex];
            // FormattedValue is the text being edited, not yet stored in the cell.
            string value = e.FormattedValue?.ToString()?.Trim();

            if (e.ColumnIndex == 1) // имя файла
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    e.Cancel = true;
                    CustomMessageBox.Show("Имя файла не может быть пустым.", "Ошибка",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Если задано только имя без расширения, добавляем .pdf
                if (!Path.IsPathRooted(value) && !value.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    value += ".pdf";
                job.OutputFileName = value;
                dgv.Rows[e.RowIndex].Cells[1].Value = value;
            }
            else if (e.ColumnIndex == 2) // страницы
            {
                // An empty page list is allowed and just clears the group's pages.
                if (string.IsNullOrWhiteSpace(value))
                {
                    job.PageNumbers = new List<int>();
                    dgv.Rows[e.RowIndex].Cells[2].Value = "";
                    return;
                }
                // Any bad part makes ParsePages return null; e.Cancel then keeps the user in the
                // cell.
                var pages = ParsePages(value, _totalPages);
                if (pages == null)
                {
                    e.Cancel = true;
                    CustomMessageBox.Show("Неверный формат. Используйте: 1,3,5-7", "Ошибка",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                job.PageNumbers = pages;
                // The cell keeps the user's text: "5-7,3" stays as typed while the job gets
                // [3,5,6,7].
                dgv.Rows[e.RowIndex].Cells[2].Value = value;
            }
        }
        
                    private void Dgv_CellContentClick(object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && e.ColumnIndex == dgv.Columns["Browse"].Index)
                {
                    string currentName = dgv.Rows[e.RowIndex].Cells["FileName"].Value?.ToString() ?? "";
                    // Определяем начальное имя файла
                    string initialFileName;
                    // A rooted path is reduced to its file name so the save dialog starts with
                    // just the name.
                    if (string.IsNullOrEmpty(currentName))
                        initialFileName = $"part{e.RowIndex + 1}.pdf";
                    else if (Path.IsPathRooted(currentName))
                        initialFileName = Path.GetFileName(currentName);
                    else
                        initialFileName = currentName;

                    using (var dlg = new CustomFolderBrowserDialog(null))
                    {
                        dlg.InitialFileName = initialFileName;
                        dlg.Mode = CustomFolderBrowserMode.SaveFile;
                        if (dlg.ShowDialog() == DialogResult.OK)
                        {
                            // Whatever SelectedPath holds is stored as the output name; it
                            // bypasses CellValidating, so no .pdf is added here.
                            string fileName = dlg.SelectedPath;
                        
        dgv.Rows[e.RowIndex].Cells["FileName"].Value = fileName;
        if (e.RowIndex < _jobs.Count)
            _jobs[e.RowIndex].OutputFileName = fileName;
                        }
                    }
                }
            }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            // Ending the edit first runs CellValidating on the active cell, so text typed but not
            // yet committed reaches _jobs before the check.
            dgv.EndEdit();
            dgv.CommitEdit(DataGridViewDataErrorContexts.Commit);

            bool hasValid = _jobs.Any(j => j.PageNumbers != null && j.PageNumbers.Count > 0);
            if (!hasValid)
            {
                CustomMessageBox.Show("Добавьте хотя бы одну группу с указанием страниц.",
                    "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The button's DialogResult.OK has already been set on the form; resetting it to
                // None keeps the dialog open.
                this.DialogResult = DialogResult.None;
            }
        }

        // ---------- парсинг страниц ----------
        private List<int> ParsePages(string input, int totalPages)
        {
            // Example with 10 pages: "1,3,5-7" gives [1,3,5,6,7]; "7-5", "0" or "11" give null.
            var pages = new List<int>();
            var parts = input.Split(',');
            foreach (var part in parts)
            {
                if (part.Contains('-'))
                {
                    // A leading minus, as in "-3", splits into an empty start that fails to parse,
                    // so negatives are rejected.
                    var range = part.Split('-');
                    if (range.Length != 2) return null;
                    if (!int.TryParse(range[0], out int start) || !int.TryParse(range[1], out int end))
                        return null;
                    if (start > end || start < 1 || end > totalPages) return null;
                    for (int i = start; i <= end; i++) pages.Add(i);
                }
                else
                {
                    // An empty part, as in "1,,2", fails int.TryParse and rejects the whole input;
                    // spaces around a number are accepted.
                    if (!int.TryParse(part, out int page)) return null;
                    if (page < 1 || page > totalPages) return null;
                    pages.Add(page);
                }
            }
            // Overlaps collapse and order is normalized: "3,1-3" gives [1,2,3].
            return pages.Distinct().OrderBy(x => x).ToList();
        }
    }
}
