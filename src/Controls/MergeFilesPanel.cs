/*
 * Collects PDF and .dika files, each with its own chosen pages, in an owner-drawn list and writes
 * those pages, in list order, into a single PDF. Add Files opens a multi-select file browser and
 * then a page-range dialog for each file, and AddFile stores the result as a MergeFileInfo in the
 * list item's Tag. Merge reads those Tags back, copies the pages on a worker thread and then
 * raises MergeCompleted or MergeCancelled. After any change to the list, UpdateMergeButton and
 * UpdateScrollButtonsState must run again to keep the buttons in step.
 */
using PelsaTor.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Only AddFile puts items into the list, and every item it adds carries a MergeFileInfo in
    /// Tag; AddFile and BtnMerge_Click cast Tag back without a check.
    /// </summary>
    public class MergeFilesPanel : UserControl
    {
        private GroupBox _fileGroup;
        private Label _lblListHeader;
        private BufferedHiddenScrollListView _fileList;
        private Button _btnScrollUp;
        private Button _btnScrollDown;
        private ImageList _imageList;
        private GroupBox _outputGroup;
        private TextBox _txtOutputPath;
        private Button _btnBrowseOutput;
        private Button _btnAddFiles;
        private Button _btnRemoveSelected;
        private Button _btnMerge;
        private Label _lblStatus;
        private ToolTip _toolTip;
        private MainForm _mainForm;
        /// <summary>
        /// Start folder handed to the add-files browser; the constructor sets it to the user's
        /// Documents folder.
        /// </summary>
        private string _currentPath;

        private GroupBox _statusGroup;

        /// <summary>
        /// A double-buffered list whose native scroll bars are kept hidden, so it scrolls only
        /// through the mouse wheel and the arrow buttons, both of which go through ScrollListView.
        /// </summary>
        public class BufferedHiddenScrollListView : ListView
        {
            private const int WM_NCCALCSIZE = 0x83;
            private const int SB_BOTH = 3;

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

            public BufferedHiddenScrollListView()
            {
                this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                this.DoubleBuffered = true;
            }

            protected override void WndProc(ref Message m)
            {
                // Windows sends WM_NCCALCSIZE whenever it recomputes the frame, which is when
                // scroll bars would come back, so both are hidden again before the base handler
                // runs.
                if (m.Msg == WM_NCCALCSIZE)
                {
                    ShowScrollBar(this.Handle, SB_BOTH, false);
                }
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Pages holds zero-based page indexes in the order they will be copied;
        /// MergeFilesWithPageSelection skips indexes outside the document, and Pages.Count is shown
        /// in the item text.
        /// </summary>
        public class MergeFileInfo
        {
            public string FilePath { get; set; }
            public List<int> Pages { get; set; }
        }

        /// <summary>
        /// Raised with the output path only after a successful merge when the user chooses to open
        /// the result; MergeCancelled is raised when the user declines.
        /// </summary>
        public event EventHandler<string> MergeCompleted;
        public event EventHandler MergeCancelled;

        public MergeFilesPanel(MainForm mainForm)
        {
            _mainForm = mainForm;
            _currentPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Must run before the lines below, which use controls that InitializeComponent
            // creates.
            InitializeComponent();

            string userDocuments = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            _txtOutputPath.Text = Path.Combine(userDocuments, "Объединенный.pdf");

            // The list starts empty, so this leaves Merge disabled.
            UpdateMergeButton();
        }

        /// <summary>
        /// Builds the controls top to bottom, moving currentTop down past each block. The wheel
        /// scrolls 3 rows per notch and the arrow buttons scroll 5. Delete removes the selected
        /// row. The image keys "pdf" and "dika" must match the keys AddFile assigns. The status
        /// label wraps and grows to at most four lines.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Dock = DockStyle.Fill;
            this.Padding = new Padding(5);

            _toolTip = new ToolTip();

            _imageList = new ImageList();
            _imageList.ImageSize = new Size(24, 24);
            _imageList.ColorDepth = ColorDepth.Depth32Bit;

            _imageList.Images.Add("pdf", Properties.Resources.file_pdf);

            Icon scaledIcon = new Icon(Properties.Resources.dika_icon, new Size(24, 24));
            _imageList.Images.Add("dika", scaledIcon.ToBitmap());

            int currentTop = 10;

            Label titleLabel = new Label
            {
                Text = "ОБЪЕДИНЕНИЕ PDF",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Location = new Point(10, currentTop),
                Size = new Size(260, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(titleLabel);
            currentTop += 35;

            _fileGroup = new GroupBox
            {
                Text = "Файлы для объединения",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(10, currentTop),
                Size = new Size(280, 380),
                BackColor = Color.Transparent
            };
            this.Controls.Add(_fileGroup);

            _lblListHeader = new Label
            {
                Text = "Добавленные файлы",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                BackColor = Color.FromArgb(212, 12, 12),
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(4, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _fileGroup.Controls.Add(_lblListHeader);

            _fileList = new BufferedHiddenScrollListView
            {
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F),
                SmallImageList = _imageList,
                BorderStyle = BorderStyle.None,
                OwnerDraw = true,
                HeaderStyle = ColumnHeaderStyle.None,
                HideSelection = false
            };
            _fileList.Columns.Add("", 260);
            _fileList.ColumnWidthChanging += (s, e) => { e.Cancel = true; };
            _fileList.DrawItem += FileList_DrawItem;
            _fileList.DrawColumnHeader += FileList_DrawColumnHeader;
            _fileList.MouseWheel += (s, e) =>
            {
                int direction = e.Delta > 0 ? -3 : 3;
                ScrollListView(direction);
            };

            _fileList.SelectedIndexChanged += (s, e) => { _btnRemoveSelected.Enabled = _fileList.SelectedItems.Count > 0; };
            _fileList.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Delete && _fileList.SelectedItems.Count > 0)
                {
                    RemoveSelectedFile();
                }
            };
            _fileList.Resize += (s, e) => UpdateScrollButtonsState();
            _fileGroup.Controls.Add(_fileList);

            _btnScrollUp = new Button
            {
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(70, 70, 70) },
                Cursor = Cursors.Hand,
                Size = new Size(24, 24),
                Text = "▲",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Enabled = false
            };
            _btnScrollUp.Click += (s, e) => ScrollListView(-5);

            _btnScrollDown = new Button
            {
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(70, 70, 70) },
                Cursor = Cursors.Hand,
                Size = new Size(24, 24),
                Text = "▼",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Enabled = false
            };
            _btnScrollDown.Click += (s, e) => ScrollListView(5);

            _fileGroup.Controls.Add(_btnScrollUp);
            _fileGroup.Controls.Add(_btnScrollDown);

            AdjustListViewInGroupBox();
            _fileGroup.Resize += (s, e) => AdjustListViewInGroupBox();

            currentTop += _fileGroup.Height + 5;

            _outputGroup = new GroupBox
            {
                Text = "Выходной файл",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(10, currentTop),
                Size = new Size(280, 55),
                BackColor = Color.Transparent
            };
            this.Controls.Add(_outputGroup);

            _txtOutputPath = new TextBox
            {
                Location = new Point(6, 20),
                Size = new Size(190, 25),
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            _txtOutputPath.TextChanged += (s, e) => UpdateMergeButton();
            _outputGroup.Controls.Add(_txtOutputPath);

            _btnBrowseOutput = new Button
            {
                Text = "Обзор",
                Location = new Point(202, 20),
                Size = new Size(70, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1, MouseOverBackColor = Color.FromArgb(90, 90, 90) },
                Cursor = Cursors.Hand
            };
            _btnBrowseOutput.Click += BtnBrowseOutput_Click;
            _outputGroup.Controls.Add(_btnBrowseOutput);

            currentTop += _outputGroup.Height + 10;

            int buttonsTop = currentTop;
            _btnAddFiles = new Button
            {
                Text = "Добавить файлы",
                Location = new Point(10, buttonsTop),
                Size = new Size(130, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1, MouseOverBackColor = Color.FromArgb(90, 90, 90) },
                Cursor = Cursors.Hand
            };
            _btnAddFiles.Click += BtnAddFiles_Click;
            this.Controls.Add(_btnAddFiles);

            _btnRemoveSelected = new Button
            {
                Text = "Удалить выбранный",
                Location = new Point(150, buttonsTop),
                Size = new Size(140, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1, MouseOverBackColor = Color.FromArgb(90, 90, 90) },
                Cursor = Cursors.Hand,
                Enabled = false
            };
            _btnRemoveSelected.Click += (s, e) => RemoveSelectedFile();
            this.Controls.Add(_btnRemoveSelected);

            buttonsTop += 40;
            _btnMerge = new Button
            {
                Text = "Объединить",
                Location = new Point(10, buttonsTop),
                Size = new Size(280, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1, MouseOverBackColor = Color.FromArgb(180, 10, 10) },
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Enabled = false
            };
            _btnMerge.Click += BtnMerge_Click;
            this.Controls.Add(_btnMerge);

            buttonsTop += 35;

            _statusGroup = new GroupBox
            {
                Text = "Состояние",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(10, buttonsTop),
                Size = new Size(280, 85),
                BackColor = Color.Transparent
            };
            this.Controls.Add(_statusGroup);

            _lblStatus = new Label
            {
                Location = new Point(6, 20),
                AutoSize = true,
                MaximumSize = new Size(_statusGroup.ClientSize.Width - 12, 4 * (this.Font.Height + 4)),
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 9F),
                Text = ""
            };
            _statusGroup.Controls.Add(_lblStatus);

            _fileList.ItemSelectionChanged += (s, e) => UpdateMergeButton();

            ResumeLayout(false);
        }

        private void AdjustListViewInGroupBox()
        {
            // Resize can fire before every control exists, so layout is skipped until all of them
            // have been created.
            if (_fileGroup == null || _fileList == null || _lblListHeader == null)
                return;

            int availableWidth = _fileGroup.ClientSize.Width - 16;

            // Measures the group caption wrapped to the group's width, so the red header sits
            // below the caption even when the caption wraps.
            var textSize = TextRenderer.MeasureText(_fileGroup.Text, _fileGroup.Font,
                new Size(availableWidth, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.LeftAndRightPadding);

            int headerTop = textSize.Height + 15;
            // Room for two 24 px arrow buttons, each followed by a 4 px gap, so 56 px in all. For
            // a client width of 274, the header is 274 - 8 - 56 = 210 wide and ends at x = 214,
            // the up button starts at 218 and the down button at 246.
            int buttonsWidth = 24 + 4 + 24 + 4;

            _lblListHeader.Location = new Point(4, headerTop);
            _lblListHeader.Width = _fileGroup.ClientSize.Width - 8 - buttonsWidth;
            _lblListHeader.Height = Math.Max(24, _lblListHeader.Height); // минимальная высота

            // Centres the 24 px buttons on the header; because the header is at least 24 px high,
            // the offset is never negative.
            int buttonsTop = _lblListHeader.Top + (_lblListHeader.Height - 24) / 2;
            int upButtonLeft = _lblListHeader.Right + 4;
            _btnScrollUp.Location = new Point(upButtonLeft, buttonsTop);
            _btnScrollDown.Location = new Point(upButtonLeft + 24 + 4, buttonsTop);

            int listViewTop = _lblListHeader.Bottom + 2;
            _fileList.Location = new Point(3, listViewTop);
            // The list fills the rest of the group, with a 3 px margin on each side and below.
            _fileList.Size = new Size(_fileGroup.ClientSize.Width - 6, _fileGroup.ClientSize.Height - listViewTop - 3);

            UpdateScrollButtonsState();
        }

        /// <summary>
        /// direction is a count of rows, negative for up. With 20 items, 8 visible and row 10 at
        /// the top, +5 gives 15, which is clamped to 20 - 8 = 12. Errors are swallowed, but the
        /// arrow buttons are still updated.
        /// </summary>
        private void ScrollListView(int direction)
        {
            if (_fileList.Items.Count == 0) return;

            try
            {
                int currentIndex = GetFirstVisibleItemIndex();
                if (currentIndex < 0) currentIndex = 0;

                int visibleCount = GetVisibleItemsCount();
                int newIndex = currentIndex + direction;

                int maxAllowedTopIndex = Math.Max(0, _fileList.Items.Count - visibleCount);
                newIndex = Math.Max(0, Math.Min(maxAllowedTopIndex, newIndex));

                if (newIndex >= 0 && newIndex < _fileList.Items.Count)
                {
                    // EnsureVisible brings the row into view, TopItem then moves it to the top,
                    // and Refresh repaints the owner-drawn rows.
                    _fileList.EnsureVisible(newIndex);
                    _fileList.TopItem = _fileList.Items[newIndex];
                    _fileList.Refresh();
                }
            }
            catch { }

            UpdateScrollButtonsState();
        }

        /// <summary>
        /// Scans for the first row whose top edge lies inside the client area, so a row cut off at
        /// the top (negative Top) does not count. Returns -1 when no row qualifies or the lookup
        /// throws.
        /// </summary>
        private int GetFirstVisibleItemIndex()
        {
            try
            {
                for (int i = 0; i < _fileList.Items.Count; i++)
                {
                    Rectangle itemRect = _fileList.GetItemRect(i, ItemBoundsPortion.Entire);
                    if (itemRect.Top >= 0 && itemRect.Top < _fileList.ClientSize.Height)
                    {
                        return i;
                    }
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Counts whole rows from the first row's height, falling back to font height + 4, and
        /// never returns less than 1. For a 200 px client and 26 px rows, 200 / 26 = 7.
        /// </summary>
        private int GetVisibleItemsCount()
        {
            if (_fileList.Items.Count == 0) return 0;

            try
            {
                int itemHeight = _fileList.GetItemRect(0).Height;
                if (itemHeight <= 0) itemHeight = _fileList.Font.Height + 4;

                int clientHeight = _fileList.ClientSize.Height;
                int visible = clientHeight / itemHeight;

                return Math.Max(1, visible);
            }
            catch
            {
                return 1;
            }
        }

        private void UpdateScrollButtonsState()
        {
            if (_fileList == null || _btnScrollUp == null || _btnScrollDown == null) return;

            if (_fileList.Items.Count == 0)
            {
                _btnScrollUp.Enabled = false;
                _btnScrollDown.Enabled = false;
                return;
            }
            int firstVisibleIndex = GetFirstVisibleItemIndex();
            int visibleCount = GetVisibleItemsCount();

            bool canScrollUp = firstVisibleIndex > 0;
            // With the first visible row at 12, 8 visible and 20 items, 12 + 8 is not less than
            // 20, so Down is disabled.
            bool canScrollDown = (firstVisibleIndex + visibleCount) < _fileList.Items.Count;

            _btnScrollUp.Enabled = canScrollUp;
            _btnScrollDown.Enabled = canScrollDown;
        }

        /// <summary>
        /// OwnerDraw is on, so the whole row is painted here: dark gray when selected, otherwise
        /// the item's own back colour. The icon is taken from ImageKey first and from ImageIndex
        /// second.
        /// </summary>
        private void FileList_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            using (var bgBrush = new SolidBrush(e.Item.Selected ? Color.FromArgb(70, 70, 70) : e.Item.BackColor))
            {
                e.Graphics.FillRectangle(bgBrush, e.Bounds);
            }

            Image itemImage = null;
            if (!string.IsNullOrEmpty(e.Item.ImageKey) && _imageList.Images.ContainsKey(e.Item.ImageKey))
            {
                itemImage = _imageList.Images[e.Item.ImageKey];
            }
            else if (e.Item.ImageIndex >= 0 && e.Item.ImageIndex < _imageList.Images.Count)
            {
                itemImage = _imageList.Images[e.Item.ImageIndex];
            }

            int left = e.Bounds.X + 4;
            if (itemImage != null)
            {
                int imageY = e.Bounds.Y + (e.Bounds.Height - 24) / 2;
                e.Graphics.DrawImage(itemImage, left, imageY, 24, 24);
                // 24 px icon plus a 4 px gap before the text.
                left += 28;
            }

            int textWidth = e.Bounds.Right - left - 4;
            // When no width is left for the text, it is not drawn; otherwise long names end with
            // an ellipsis.
            if (textWidth > 0)
            {
                var textRect = new Rectangle(left, e.Bounds.Y, textWidth, e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, e.Item.Text, e.Item.Font, textRect,
                    e.Item.ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }

        private void FileList_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            // HeaderStyle is None, so this runs only if the header is shown.
            e.DrawDefault = false;

            using (var bgBrush = new SolidBrush(Color.FromArgb(212, 12, 12)))
            {
                e.Graphics.FillRectangle(bgBrush, e.Bounds);
            }

            var headerFont = new Font("Segoe UI", 10F, FontStyle.Bold);
            TextRenderer.DrawText(e.Graphics, e.Header.Text, headerFont,
                new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height),
                Color.White, TextFormatFlags.VerticalCenter);
        }
        private void UpdateMergeButton()
        {
            // Text made only of spaces passes this check, but BtnMerge_Click trims it and stops
            // there.
            _btnMerge.Enabled = _fileList.Items.Count >= 2 && !string.IsNullOrEmpty(_txtOutputPath.Text);
        }

        /// <summary>
        /// Each chosen file gets its own page-range dialog; cancelling one skips only that file,
        /// and AddFile drops a path that is already listed.
        /// </summary>
        private void BtnAddFiles_Click(object sender, EventArgs e)
        {
            using (var dialog = new CustomFolderBrowserDialog(_currentPath))
            {
                dialog.AllowedFileExtensions = new string[] { ".pdf", ".dika" };
                dialog.Mode = CustomFolderBrowserMode.MultiAdd;
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    foreach (string filePath in dialog.SelectedFiles)
                    {
                        using (var rangeDialog = new PageRangeDialog(filePath))
                        {
                            if (rangeDialog.ShowDialog() == DialogResult.OK)
                            {
                                MergeFileInfo info = new MergeFileInfo
                                {
                                    FilePath = filePath,
                                    Pages = rangeDialog.SelectedPages
                                };
                                AddFile(info);
                            }
                        }
                    }
                }
            }
        }

        private void RemoveSelectedFile()
        {
            if (_fileList.SelectedItems.Count > 0)
            {
                // MultiSelect is off, so the first selected item is the only one.
                string removedFile = _fileList.SelectedItems[0].Text;
                _fileList.Items.Remove(_fileList.SelectedItems[0]);
                UpdateMergeButton();
                UpdateScrollButtonsState();
                _lblStatus.Text = $"Удалён: {removedFile}";
                _btnRemoveSelected.Enabled = false;
            }
        }

        /// <summary>
        /// Only the file-name part of the current text becomes the initial name; if the dialog
        /// returns OK, its SelectedPath replaces the whole text.
        /// </summary>
        private void BtnBrowseOutput_Click(object sender, EventArgs e)
        {
            using (var dialog = new CustomFolderBrowserDialog(null))
            {
                dialog.Mode = CustomFolderBrowserMode.SaveFile;
                string currentFileName = _txtOutputPath.Text.Trim();
                if (!string.IsNullOrEmpty(currentFileName))
                {
                    dialog.InitialFileName = Path.GetFileName(currentFileName);
                }
                else
                {
                    dialog.InitialFileName = "Объединенный.pdf";
                }
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    _txtOutputPath.Text = dialog.SelectedPath;
                }
            }
        }

        private async void BtnMerge_Click(object sender, EventArgs e)
        {
            // Checks again before starting, then asks before overwriting an existing file.
            if (_fileList.Items.Count < 2)
            {
                _lblStatus.Text = "Добавьте минимум два файла.";
                return;
            }
            string outputPath = _txtOutputPath.Text.Trim();
            if (string.IsNullOrEmpty(outputPath))
            {
                _lblStatus.Text = "Укажите путь для сохранения.";
                return;
            }
            if (File.Exists(outputPath))
            {
                var confirm = CustomMessageBox.Show("Файл уже существует. Перезаписать?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes) return;
            }

            // The Tags are copied out on the UI thread, so the worker gets a plain list and never
            // touches the ListView.
            var filesInfo = _fileList.Items.Cast<ListViewItem>()
                .Select(item => (MergeFileInfo)item.Tag)
                .ToList();

            // Adding, removing and merging stay disabled until the run ends, so the list cannot
            // change during the merge.
            _btnMerge.Enabled = false;
            _btnAddFiles.Enabled = false;
            _btnRemoveSelected.Enabled = false;
            _lblStatus.Text = "Объединение...";
            this.Cursor = Cursors.WaitCursor;
            try
            {
                bool success = await Task.Run(() => MergeFilesWithPageSelection(filesInfo, outputPath));
                if (success)
                {
                    _lblStatus.Text = "Объединение завершено успешно.";
                    var result = CustomMessageBox.Show("Объединение завершено. Открыть полученный документ?", "Успех", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes)
                        MergeCompleted?.Invoke(this, outputPath);
                    else
                        MergeCancelled?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    // false means the merge hit an exception and caught it, so no detail is
                    // available here.
                    _lblStatus.Text = "Ошибка при объединении.";
                }
            }
            catch (Exception ex)
            {
                _lblStatus.Text = $"Ошибка: {ex.Message}";
            }
            finally
            {
                // Remove is re-enabled only if a row is still selected.
                _btnMerge.Enabled = true;
                _btnAddFiles.Enabled = true;
                if (_fileList.SelectedItems.Count > 0)
                    _btnRemoveSelected.Enabled = true;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Resets the list, buttons and status, for use by the host form.
        /// </summary>
        public void ClearFiles()
        {
            _fileList.Items.Clear();
            UpdateMergeButton();
            UpdateScrollButtonsState();
            _lblStatus.Text = "";
            _btnRemoveSelected.Enabled = false;
        }

        private void AddFile(MergeFileInfo info)
        {
            // Duplicates are found by exact string comparison of paths, so the same file reached
            // through a path that differs only in letter case is added twice.
            if (_fileList.Items.Cast<ListViewItem>().Any(x => ((MergeFileInfo)x.Tag).FilePath == info.FilePath))
                return;
            // Shows, for example, "report.pdf (3 стр.)", where the number is the count of chosen
            // pages.
            var item = new ListViewItem($"{Path.GetFileName(info.FilePath)} ({info.Pages.Count} стр.)");
            string ext = Path.GetExtension(info.FilePath).ToLower();
            // The extension is lowercased, so ".DIKA" also gets the dika icon.
            item.ImageKey = (ext == ".dika") ? "dika" : "pdf";
            item.Tag = info;
            _fileList.Items.Add(item);
            UpdateMergeButton();
            UpdateScrollButtonsState();
            _lblStatus.Text = $"Добавлен: {Path.GetFileName(info.FilePath)} ({info.Pages.Count} стр.)";
        }

        /// <summary>
        /// Runs on a worker thread. It opens each file in Import mode and copies the chosen pages
        /// in Pages order into one new document. Nothing is written until the final Save, so a
        /// failure while reading an input leaves the output path untouched. Every exception becomes
        /// false.
        /// </summary>
        private bool MergeFilesWithPageSelection(List<MergeFileInfo> filesInfo, string outputPath)
        {
            try
            {
                using (var outputDoc = new PdfDocument())
                {
                    foreach (var fileInfo in filesInfo)
                    {
                        using (var inputDoc = PdfReader.Open(fileInfo.FilePath, PdfDocumentOpenMode.Import))
                        {
                            foreach (int pageIndex in fileInfo.Pages)
                            {
                                if (pageIndex >= 0 && pageIndex < inputDoc.PageCount)
                                    outputDoc.AddPage(inputDoc.Pages[pageIndex]);
                            }
                        }
                    }
                    outputDoc.Save(outputPath);
                }
                return true;
            }
            catch { return false; }
        }
    }
}
