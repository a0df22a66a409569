/*
 * A borderless WinForms dialog that lets the user browse ready drives or standard user folders in
 * a lazily loaded tree. Depending on Mode, the user picks one folder or file, collects several
 * files, or chooses a folder and a name for a PDF to save. The tree sits in a content panel that
 * is sized by hand and moved up and down by a custom vertical scrollbar, so expanding, collapsing
 * and resizing all end in UpdateContentSize and UpdateScrollBar. Each tree selection updates
 * selectedPath and _selectedFolder, refreshes an optional image preview and re-evaluates the
 * action button. The preview can step through sibling images, and the _navigating flag stops the
 * resulting tree selection from reloading the preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace PelsaTor.Forms
{

    /// <summary>
    /// Callers read the result after the dialog closes: SelectedPath and OpenFileMode for
    /// SingleSelect, SelectedFiles for MultiAdd, and SelectedPath holding a full .pdf path for
    /// SaveFile.
    /// </summary>
    public class CustomFolderBrowserDialog : Form
    {
        private TreeView treeFolders;
        public string InitialFileName { get; set; }
        /// <summary>
        /// Starts as the constructor's folder, is overwritten by every tree selection, and in
        /// SaveFile mode finally holds the combined folder and file name.
        /// </summary>
        private string selectedPath;
        /// <summary>
        /// Set only in SingleSelect mode, to true when the confirmed path is an existing file
        /// rather than a folder.
        /// </summary>
        private bool _openFileMode = false;
        public string SelectedPath => selectedPath;
        public bool OpenFileMode => _openFileMode;
        private Button btnAction;
        /// <summary>
        /// Returns the dialog's own list instance, so the caller sees later additions and
        /// ClearSelectedFiles.
        /// </summary>
        public List<string> SelectedFiles { get { return _selectedFiles; } }
        private Button btnDone;
        /// <summary>
        /// Extensions that are listed as files in the tree and accepted in MultiAdd mode; matching
        /// ignores case.
        /// </summary>
        private string[] _allowedFileExtensions = new string[] { ".txt", ".log", ".csv", ".doc", ".docx", ".odt", ".rtf", ".pdf", ".dika" };
        public string[] AllowedFileExtensions
        {
            get { return _allowedFileExtensions; }
            // A null or empty array is stored as null, which hides all files in the tree and lets
            // MultiAdd accept any file extension.
            set { _allowedFileExtensions = value == null || value.Length == 0 ? null : value; }
        }
        // Превью
        private Panel _previewPanel;
        private PictureBox _previewBox;
        private Label _previewInfo;
        private Button _btnPrevImage, _btnNextImage;
        private Label _previewCounter;
        /// <summary>
        /// Sorted paths of the images in the previewed file's folder; NavigateImage cycles through
        /// them.
        /// </summary>
        private List<string> _imageFiles = new List<string>();
        /// <summary>
        /// -1 means no image is current, which makes the counter show the placeholder text.
        /// </summary>
        private int _currentImageIndex = -1;
        /// <summary>
        /// True only while NavigateImage selects a tree node, so TreeFolders_AfterSelect skips
        /// rebuilding the preview it has just loaded.
        /// </summary>
        private bool _navigating = false;
        /// <summary>
        /// The image shown in _previewBox; it is disposed before each replacement and when the form
        /// closes.
        /// </summary>
        private System.Drawing.Image _previewImage;
        /// <summary>
        /// While false, UpdatePreviewForNode returns immediately, so no preview work is done.
        /// </summary>
        private bool _showPreviewPanel = false;
        private Panel savePanel;
        private TextBox _txtFileName;
        /// <summary>
        /// Folder of the last selected node: the node itself for a folder, its parent directory for
        /// a file. Save and create-folder both use it.
        /// </summary>
        private string _selectedFolder;

        private Panel _titleBar;
        private Panel _scrollablePanel;
        private Panel _contentPanel;
        /// <summary>
        /// Gap above the tree inside _scrollablePanel; the scroll position is subtracted from it to
        /// get _contentPanel.Top.
        /// </summary>
        private CustomVScrollBar _vScrollBar;
        private const int CONTENT_TOP_MARGIN = 40;
        /// <summary>
        /// Added, together with the top margin, to the content height when the scroll range is
        /// computed.
        /// </summary>
        private const int CONTENT_BOTTOM_MARGIN = 10;
        /// <summary>
        /// Only toggles visibility; the preview is refreshed on the next selection or mode change,
        /// not here.
        /// </summary>
        public bool ShowPreviewPanel
        {
            get => _showPreviewPanel;
            set
            {
                _showPreviewPanel = value;
                if (_previewPanel != null)
                    _previewPanel.Visible = value;
            }
        }
        // ---------- P/Invoke ----------
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// Used by the title bar's left-button MouseDown handler, right after ReleaseCapture, to
        /// drag the borderless form.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Called on the tree's handle to hide its own scrollbars, leaving scrolling to
        /// _vScrollBar.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

        private const int SB_BOTH = 3;

        // =========================== Конструктор ===========================
        public CustomFolderBrowserDialog(string initialPath = null)
        {
            // InitializeComponent must come first because it creates btnAction, which the later
            // calls set up.
            InitializeComponent();

            // The initial folder is only stored in selectedPath; the tree still opens at the drive
            // list and is not expanded to it.
            if (!string.IsNullOrEmpty(initialPath) && Directory.Exists(initialPath))
                selectedPath = initialPath;
            else
                selectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // The tree, save panel and preview must exist before LoadDrives fills the tree and
            // before the Mode setter shows or hides savePanel.
            CreateFolderTreeArea();
            LoadDrives();
            UpdateScrollBar();   // первоначальная прокрутка
            // Assigning Mode already runs UpdateButtonsForMode, which applies the SingleSelect
            // texts and hides btnDone and savePanel.
            Mode = CustomFolderBrowserMode.SingleSelect;
            UpdateButtonsForMode();
        }
        // --- Добавляем новое свойство-множество выбранных файлов ---
        private List<string> _selectedFiles = new List<string>();

        /// <summary>
        /// The default is the enum's zero value until the constructor assigns SingleSelect.
        /// </summary>
        private CustomFolderBrowserMode _mode;

        // Режим панели
        public CustomFolderBrowserMode Mode
        {
            get => _mode;
            set
            {
                _mode = value;
                // Every assignment re-applies button texts, the save panel and the preview. In
                // SaveFile mode it also resets the file name box, so InitialFileName must be set
                // before Mode.
                UpdateButtonsForMode();
            }
        }
        /// <summary>
        /// Builds the form frame: a custom title bar with a close button that sets DialogResult to
        /// Cancel, and a bottom panel with navigation buttons on the left and btnAction and btnDone
        /// on the right. The layout is recomputed on every bottom panel resize.
        /// </summary>
        private void InitializeComponent()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimumSize = new Size(600, 450);
            this.Size = new Size(720, 520);

            // Шапка (без иконки)
            _titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70),
            };
            var lblTitle = new Label
            {
                Text = "Выберите папку или файл",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(10, 8),
                AutoSize = true
            };
            var btnClose = new Button
            {
                Text = "✖",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Size = new Size(30, 25),
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) => DialogResult = DialogResult.Cancel;

            _titleBar.Controls.Add(lblTitle);
            _titleBar.Controls.Add(btnClose);
            _titleBar.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
            };
            this.Controls.Add(_titleBar);

            // Нижняя панель
            var bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(60, 60, 60),
                Padding = new Padding(5)
            };

            var btnComputer = new Button
            {
                Text = "Компьютер",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            var btnLibraries = new Button
            {
                Text = "Библиотеки",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            var btnCreateFolder = new Button
            {
                Text = "Создать папку",
                Size = new Size(100, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };

            btnComputer.Click += (s, e) => LoadDrives();
            btnLibraries.Click += (s, e) => LoadLibraries();
            btnCreateFolder.Click += BtnCreateFolder_Click;

            btnAction = new Button
            {
                Text = "Выбрать",
                Size = new Size(120, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            btnAction.Click += BtnAction_Click;

            btnDone = new Button
            {
                Text = "Готово",
                Size = new Size(120, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 },
                Visible = false
            };
            btnDone.Click += BtnDone_Click;

            bottomPanel.Controls.Add(btnComputer);
            bottomPanel.Controls.Add(btnLibraries);
            bottomPanel.Controls.Add(btnCreateFolder);
            bottomPanel.Controls.Add(btnAction);
            bottomPanel.Controls.Add(btnDone);

            Action updateLayout = () =>
            {
                int x = 10;
                btnComputer.Location = new Point(x, 10); x += btnComputer.Width + 5;
                btnLibraries.Location = new Point(x, 10); x += btnLibraries.Width + 5;
                btnCreateFolder.Location = new Point(x, 10); x += btnCreateFolder.Width + 5;
                btnDone.Location = new Point(bottomPanel.Width - btnDone.Width - 10, 10);
                btnAction.Location = new Point(btnDone.Left - btnAction.Width - 5, 10);
            };
            bottomPanel.Resize += (sender, e) => updateLayout();
            updateLayout();

            this.Controls.Add(bottomPanel);

            // Панель ресайза/кликов
            this.Resize += (s, e) =>
            {
                btnClose.Location = new Point(this.ClientSize.Width - 35, 5);
                UpdateScrollBar();
            };
        }

        private void BtnAction_Click(object sender, EventArgs e)
        {
            // A node with no Tag, such as a "..." placeholder, cannot be acted on, so the click is
            // ignored.
            var node = treeFolders.SelectedNode;
            if (node?.Tag == null) return;

            string path = node.Tag.ToString();

            // In SaveFile mode a selected file stands for its folder. For example, selecting
            // C:\Docs\a.txt and typing "report" gives C:\Docs\report.pdf.
            if (_mode == CustomFolderBrowserMode.SaveFile)
            {
                // Сохраняем выбранную папку
                _selectedFolder = File.Exists(path) ? Path.GetDirectoryName(path) : path;

                // Формируем полный путь к файлу
                var fileName = _txtFileName.Text.Trim();
                // _selectedFolder has already been updated above, even when this check rejects an
                // empty name.
                if (string.IsNullOrEmpty(fileName))
                {
                    CustomMessageBox.Show("Введите имя файла.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // A ".pdf" ending is matched without regard to case, so "Scan.PDF" is kept as is
                // and "Scan" becomes "Scan.pdf".
                if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    fileName += ".pdf";

                // Overwriting an existing file needs an explicit Yes; any other answer leaves the
                // dialog open.
                var fullPath = Path.Combine(_selectedFolder, fileName);

                // Проверяем существование
                if (File.Exists(fullPath))
                {
                    var result = CustomMessageBox.Show(
                        "Файл уже существует. Перезаписать?",
                        "Подтверждение",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);

                    if (result != DialogResult.Yes)
                        return;
                }

                // Сохраняем полный путь в свойство
                selectedPath = fullPath;
                // Setting DialogResult on a modal form already ends ShowDialog; Close also ends a
                // modeless display.
                DialogResult = DialogResult.OK;
                Close();
            }
            else if (_mode == CustomFolderBrowserMode.SingleSelect)
            {
                // Either a file or a folder may be confirmed here; the flag tells the caller which
                // one it got.
                _openFileMode = File.Exists(path);
                selectedPath = path;
                DialogResult = DialogResult.OK;
                Close();
            }
            else // MultiAdd
            {
                // MultiAdd never closes the dialog; each accepted file is added to the list and
                // painted red, and btnDone ends the session.
                if (File.Exists(path))
                {
                    // The extension is lowercased and also compared ignoring case, so ".PDF"
                    // passes when ".pdf" is allowed.
                    string ext = Path.GetExtension(path).ToLower();
                    if (AllowedFileExtensions != null && !AllowedFileExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                    {
                        CustomMessageBox.Show("Файл имеет неподдерживаемое расширение.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // A second add of the same path is ignored. The check uses List.Contains,
                    // which compares strings case-sensitively.
                    if (!_selectedFiles.Contains(path))
                    {
                        _selectedFiles.Add(path);
                        // TreeFolders_DrawNode paints any non-black ForeColor, which is how added
                        // files appear marked.
                        node.ForeColor = Color.Red;
                        selectedPath = path;
                    }
                }
                else
                {
                    // Folders cannot be added in this mode; the user is told so and nothing
                    // changes.
                    CustomMessageBox.Show("Выберите файл, а не папку.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private void BtnDone_Click(object sender, EventArgs e)
        {
            // Closing with an empty list reports Cancel, so callers can treat OK as "at least one
            // file was chosen".
            DialogResult = _selectedFiles.Count > 0 ? DialogResult.OK : DialogResult.Cancel;
            Close();
        }

        private void BtnCreateFolder_Click(object sender, EventArgs e)
        {
            // 1. Определяем целевую папку
            string targetFolder = _selectedFolder;
            // _selectedFolder stays empty until the first selection, so the fallback derives the
            // folder from the current node the same way AfterSelect does.
            if (string.IsNullOrEmpty(targetFolder))
            {
                // Фолбэк: берём текущий выделенный узел
                var node = treeFolders.SelectedNode;
                if (node?.Tag != null)
                {
                    string path = node.Tag.ToString();
                    targetFolder = File.Exists(path) ? Path.GetDirectoryName(path) : path;
                }
            }

            // This also catches a null target when nothing is selected, because Directory.Exists
            // returns false for null.
            if (!Directory.Exists(targetFolder))
            {
                CustomMessageBox.Show("Не удалось определить папку для создания новой.",
                    "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 2. Запрашиваем имя у пользователя
            string newFolderName = InputDialog.Show("Создание папки", "Введите имя создаваемой папки:", "Новая папка");

            // проверяем результат на null ИЛИ пустую строку
            if (!string.IsNullOrWhiteSpace(newFolderName))
            {
                try
                {
                    // Directory.CreateDirectory succeeds without error when the folder already
                    // exists; invalid names or missing access end in the catch below.
                    Directory.CreateDirectory(Path.Combine(targetFolder, newFolderName));

                    // обновление узлов
                    var node = treeFolders.SelectedNode;
                    // The selected node's children are replaced by the "..." placeholder so that
                    // TreeFolders_BeforeExpand reloads the listing on the next expand.
                    if (node != null)
                    {
                        if (node.IsExpanded)
                        {
                            // Collapsing and expanding an open node triggers BeforeExpand right
                            // away, so the new folder appears without any user action.
                            node.Collapse();
                            node.Nodes.Clear();
                            node.Nodes.Add("...");
                            node.Expand();
                        }
                        else
                        {
                            node.Nodes.Clear();
                            node.Nodes.Add("...");
                        }
                    }
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show("Не удалось создать папку: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

            private void UpdateButtonsForMode()
        {
            // Only the static look is set here; UpdateActionButton later replaces the SingleSelect
            // text with "Открыть файл" or "Выбрать папку" based on the selection.
            if (_mode == CustomFolderBrowserMode.SingleSelect)
            {
                btnAction.Text = "Выбрать";
                btnAction.BackColor = Color.FromArgb(212, 12, 12);
                btnDone.Visible = false;
                this.Text = "Выберите папку или файл";
                // savePanel can be null only before CreateFolderTreeArea has run.
                if (savePanel != null) savePanel.Visible = false;
            }
            else if (_mode == CustomFolderBrowserMode.MultiAdd)
            {
                btnAction.Text = "Добавить";
                btnAction.BackColor = Color.FromArgb(70, 70, 70);
                btnDone.Visible = true;
                this.Text = "Выберите файлы (отмечаются красным)";
                if (savePanel != null) savePanel.Visible = false;
            }
            else if (_mode == CustomFolderBrowserMode.SaveFile)
            {
                btnAction.Text = "Сохранить";
                btnAction.BackColor = Color.FromArgb(212, 12, 12);
                btnDone.Visible = false;
                this.Text = "Выберите папку и введите имя файла";
                if (savePanel != null)
                {
                    savePanel.Visible = true;
                    // When no InitialFileName is set, the default name is used.
                    _txtFileName.Text = !string.IsNullOrEmpty(InitialFileName) ? InitialFileName : "Объединенный.pdf";
                }
            }
            // Перезагружаем узел, чтобы убрать старую заливку и применить актуальный ForeColor
            UpdatePreviewForNode(treeFolders?.SelectedNode);
            // Null-conditional because the tree may not exist yet when this runs.
            treeFolders?.Refresh();
            UpdateContentSize();
            UpdateScrollBar();
        }
        /// <summary>
        /// Creates the scrollable tree area, the save-name strip and the image preview panel, and
        /// wires the events that keep the content height and scroll range current.
        /// </summary>
        private void CreateFolderTreeArea()
        {
            // AutoScroll is off because scrolling is done by moving _contentPanel through
            // _vScrollBar.
            _scrollablePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(225, 225, 225),
                AutoScroll = false
            };
            this.Controls.Add(_scrollablePanel);

            _contentPanel = new Panel
            {
                BackColor = Color.FromArgb(225, 225, 225),
                Location = new Point(CONTENT_BOTTOM_MARGIN, CONTENT_TOP_MARGIN),
                AutoSize = false
            };
            _scrollablePanel.Controls.Add(_contentPanel);

            // --- savePanel ---
            savePanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                BackColor = Color.FromArgb(60, 60, 60),
                Visible = false
            };
            var lblFileName = new Label
            {
                Text = "Имя файла:",
                ForeColor = Color.White,
                Location = new Point(5, 5),
                AutoSize = true
            };
            _txtFileName = new TextBox
            {
                Location = new Point(lblFileName.Right + 5, 3),
                Width = 200,
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            savePanel.Controls.Add(lblFileName);
            savePanel.Controls.Add(_txtFileName);
            this.Controls.Add(savePanel);
            // BringToFront changes the z-order, which controls how the docked panels share the
            // form's edges.
            savePanel.BringToFront();

            // --- TreeView ---
            treeFolders = new TreeView
            {
                BackColor = Color.FromArgb(225, 225, 225),
                ForeColor = Color.Black,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 10),
                ShowLines = true,
                ShowPlusMinus = true,
                ShowRootLines = true,
                HideSelection = false
            };
            treeFolders.AfterSelect += TreeFolders_AfterSelect;
            treeFolders.BeforeExpand += TreeFolders_BeforeExpand;
            treeFolders.AfterCollapse += (s, e) => UpdateContentSize();
            // OwnerDrawText hands text painting to TreeFolders_DrawNode, which honours the red
            // ForeColor of marked files.
            treeFolders.DrawMode = TreeViewDrawMode.OwnerDrawText;
            treeFolders.DrawNode += TreeFolders_DrawNode;
            _contentPanel.Controls.Add(treeFolders);

            // The native scrollbars are hidden once the handle exists, because the tree is sized
            // to its full height and scrolled from outside.
            treeFolders.HandleCreated += (s, e) =>
                ShowScrollBar(treeFolders.Handle, SB_BOTH, false);

            // --- кастомный вертикальный скроллбар ---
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
            // Moves the content up by the scroll amount. For example, Value 100 puts
            // _contentPanel.Top at 40 - 100 = -60.
            _vScrollBar.ValueChanged += (s, e) =>
            {
                _contentPanel.Top = CONTENT_TOP_MARGIN - _vScrollBar.Value;
            };
            _scrollablePanel.Controls.Add(_vScrollBar);

            _scrollablePanel.MouseWheel += (sender, e) =>
            {
                // One wheel notch moves by SmallChange (20) and is clamped to the range. For
                // example, Value 10 scrolled up gives -10, which is clamped to 0.
                if (_vScrollBar.Visible && _vScrollBar.Maximum > 0)
                {
                    int delta = e.Delta > 0 ? -_vScrollBar.SmallChange : _vScrollBar.SmallChange;
                    int newVal = _vScrollBar.Value + delta;
                    newVal = Math.Max(0, Math.Min(newVal, _vScrollBar.Maximum));
                    _vScrollBar.Value = newVal;
                }
            };
            // Same handler as on _scrollablePanel, so the wheel works whichever control has the
            // mouse.
            _contentPanel.MouseWheel += (sender, e) =>
            {
                if (_vScrollBar.Visible && _vScrollBar.Maximum > 0)
                {
                    int delta = e.Delta > 0 ? -_vScrollBar.SmallChange : _vScrollBar.SmallChange;
                    int newVal = _vScrollBar.Value + delta;
                    newVal = Math.Max(0, Math.Min(newVal, _vScrollBar.Maximum));
                    _vScrollBar.Value = newVal;
                }
            };
            // Same clamped step again, for wheel events that reach the tree itself.
            treeFolders.MouseWheel += (sender, e) =>
            {
                if (_vScrollBar.Visible && _vScrollBar.Maximum > 0)
                {
                    int delta = e.Delta > 0 ? -_vScrollBar.SmallChange : _vScrollBar.SmallChange;
                    int newVal = _vScrollBar.Value + delta;
                    newVal = Math.Max(0, Math.Min(newVal, _vScrollBar.Maximum));
                    _vScrollBar.Value = newVal;
                }
            };

            // Expanding or collapsing changes the node count, so the tree height and scroll range
            // are recomputed.
            treeFolders.AfterExpand += (s, e) => UpdateContentSize();
            treeFolders.AfterCollapse += (s, e) => UpdateContentSize();
            _scrollablePanel.Resize += (s, e) => UpdateContentSize();

            // --- Панель предпросмотра ---
            _previewPanel = new Panel
            {
                Dock = DockStyle.Right,
                Width = 320,
                BackColor = Color.FromArgb(70, 70, 70),
                Padding = new Padding(8),
            };

            var navPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.Transparent
            };

            _btnPrevImage = new Button
            {
                Text = "◀ Пред",
                Location = new Point(0, 2),
                Size = new Size(105, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(80, 80, 80),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                FlatAppearance = { BorderSize = 0 },
                Cursor = Cursors.Hand,
                Enabled = false
            };
            _btnPrevImage.Click += (s, e) => NavigateImage(-1);

            _btnNextImage = new Button
            {
                Text = "След ▶",
                Size = new Size(105, 30),
                Location = new Point(0, 2),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(80, 80, 80),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                FlatAppearance = { BorderSize = 0 },
                Cursor = Cursors.Hand,
                Enabled = false
            };
            _btnNextImage.Click += (s, e) => NavigateImage(+1);

            _previewCounter = new Label
            {
                Text = "— / —",
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 2),
                Size = new Size(80, 30)
            };

            navPanel.Controls.Add(_btnPrevImage);
            navPanel.Controls.Add(_previewCounter);
            navPanel.Controls.Add(_btnNextImage);
            // Places the buttons at both edges and the counter between them. With a nav width of
            // 304, the counter starts at 109 and is 304 - 210 - 8 = 86 wide; below 40 it is held
            // at 40.
            navPanel.Resize += (s, e) =>
            {
                int navWidth = navPanel.ClientSize.Width;
                int gap = 4;
                int btnWidth = 105;

                _btnPrevImage.Location = new Point(0, 2);
                _btnPrevImage.Width = btnWidth;

                _btnNextImage.Location = new Point(navWidth - btnWidth, 2);
                _btnNextImage.Width = btnWidth;

                // Счётчик занимает всё свободное пространство между кнопками
                int counterX = btnWidth + gap;
                int counterWidth = navWidth - 2 * btnWidth - 2 * gap;
                if (counterWidth < 40) counterWidth = 40;  // страховка на случай очень узкой панели
                _previewCounter.Location = new Point(counterX, 2);
                _previewCounter.Width = counterWidth;
            };

            // --- PictureBox и квадратный контейнер ---
            var previewBoxContainer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            _previewBox = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(45, 45, 45)
            };
            previewBoxContainer.Controls.Add(_previewBox);

            // Вся логика центрирования и квадрата находится внутри этой функции
            Action updatePreviewBoxLayout = () =>
            {
                // Keeps the picture box square and centered. For example, a 304×200 container
                // gives a 200×200 box at (52, 0).
                int contW = previewBoxContainer.ClientSize.Width;
                int contH = previewBoxContainer.ClientSize.Height;
                if (contW <= 0 || contH <= 0) return;

                int side = Math.Min(contW, contH);
                _previewBox.Size = new Size(side, side);
                _previewBox.Location = new Point(
                    (contW - side) / 2,
                    (contH - side) / 2
                );
            };

            previewBoxContainer.Resize += (s, e) => updatePreviewBoxLayout();

            // Repeats the fit test from LoadImageToPreview whenever the box size changes:
            // CenterImage when the image fits at full size, Zoom otherwise.
            _previewBox.Resize += (s, e) =>
            {
                // Обновление SizeMode в зависимости от контента
                if (_previewImage != null)
                {
                    int boxW = _previewBox.ClientSize.Width;
                    int boxH = _previewBox.ClientSize.Height;
                    bool fits = _previewImage.Width <= boxW && _previewImage.Height <= boxH;
                    _previewBox.SizeMode = fits ? PictureBoxSizeMode.CenterImage : PictureBoxSizeMode.Zoom;
                }
            };

            _previewInfo = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 45,
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 8),
                Text = "Выберите файл",
                TextAlign = ContentAlignment.MiddleCenter,
            };

            _previewPanel.Controls.Add(previewBoxContainer);
            _previewPanel.Controls.Add(_previewInfo);
            // navPanel is added last among the docked children, which puts it at the top above the
            // fill-docked image area.
            _previewPanel.Controls.Add(navPanel);
            this.Controls.Add(_previewPanel);
            _previewPanel.BringToFront();

            // Applies any ShowPreviewPanel value set before the panel was created.
            _previewPanel.Visible = _showPreviewPanel;

            // Первоначальная геометрия
            previewBoxContainer.HandleCreated += (s, e) => updatePreviewBoxLayout();
        }

        private void TreeFolders_DrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            // The node's background and text are painted entirely here; the default drawing is
            // turned off.
            e.DrawDefault = false;

            // Заливка фона узла
            using (var backBrush = new SolidBrush(e.Node.IsSelected ? SystemColors.Highlight : Color.FromArgb(225, 225, 225)))
            {
                e.Graphics.FillRectangle(backBrush, e.Bounds);
            }

            // Определяем цвет текста:
            // - если узел выбран - цвет выделения (обычно белый)
            // - иначе - красный, если ForeColor != Black (как у отмеченных файлов)
            // - иначе - чёрный
            Color textColor = e.Node.ForeColor != Color.Black ? e.Node.ForeColor : Color.Black;
            if (e.Node.IsSelected)
            {
                textColor = SystemColors.HighlightText; // белый на выделении
            }

            TextRenderer.DrawText(
                e.Graphics,
                e.Node.Text,
                e.Node.TreeView.Font,
                e.Bounds,
                textColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
            );
        }

        /// <summary>
        /// Sizes the tree to show every row without its own scrolling, then widens it to the
        /// content panel and updates the scroll range.
        /// </summary>
        private void UpdateContentSize()
        {
            if (treeFolders == null || _contentPanel == null)
                return;

            // Counts every node, including children of collapsed nodes and "..." placeholders. For
            // example, 5 drives with one placeholder each give 10 rows; at an ItemHeight of 20
            // that is 200 pixels.
            int totalVisible = treeFolders.GetNodeCount(true);
            if (totalVisible == 0)
            {
                treeFolders.Height = 0;
                _contentPanel.Height = 0;
                return;
            }

            int itemH = treeFolders.ItemHeight;
            int treeHeight = totalVisible * itemH;

            treeFolders.Height = treeHeight;
            treeFolders.Width = _contentPanel.Width;

            // Нижний запас для контентной панели
            _contentPanel.Height = treeHeight + 5;
            // Leaves 20 pixels on the right of the scrollable panel for the custom scrollbar.
            _contentPanel.Width = _scrollablePanel.ClientSize.Width - 20;
            treeFolders.Width = _contentPanel.Width;

            UpdateScrollBar();
        }

        /// <summary>
        /// Guarded because the form's Resize can fire from InitializeComponent before the tree area
        /// exists.
        /// </summary>
        private void UpdateScrollBar()
        {
            if (_scrollablePanel == null || _vScrollBar == null) return;

            int visibleHeight = _scrollablePanel.ClientSize.Height;
            // Scroll range is the content height plus both margins minus the visible height. For
            // example, 505 + 40 + 10 - 400 gives 155; a negative result becomes 0 and hides the
            // bar.
            int maxScroll = Math.Max(0, (_contentPanel.Height + CONTENT_TOP_MARGIN + CONTENT_BOTTOM_MARGIN) - visibleHeight);

            _vScrollBar.Maximum = maxScroll;
            _vScrollBar.LargeChange = visibleHeight;
            _vScrollBar.SmallChange = 20;

            // Показываем ползунок только когда есть что прокручивать
            _vScrollBar.Visible = maxScroll > 0;

            // Clamping the current value keeps the content from staying scrolled past its new end
            // after a collapse or resize.
            if (_vScrollBar.Value > maxScroll)
                _vScrollBar.Value = maxScroll;

            // Размещаем скроллбар вплотную к content-панели
            int scrollX = _contentPanel.Right + 5;
            // When the bar would overflow on the right, it is pinned 5 pixels inside the panel's
            // edge instead.
            if (scrollX + _vScrollBar.Width > _scrollablePanel.ClientSize.Width)
                scrollX = _scrollablePanel.ClientSize.Width - _vScrollBar.Width - 5;

            _vScrollBar.Location = new Point(scrollX, 2);
            _vScrollBar.Height = visibleHeight - 4;
            _vScrollBar.BringToFront();
        }
        protected override void OnResize(EventArgs e)
        {
            // base.OnResize raises Resize, whose handler from InitializeComponent also moves the
            // close button and updates the scrollbar.
            base.OnResize(e);

            // При ресайзе формы подгоняем ширину contentPanel и treeFolders под новый размер
            if (_contentPanel != null)
            {
                _contentPanel.Width = _scrollablePanel.ClientSize.Width - 20;
                if (treeFolders != null)
                    treeFolders.Width = _contentPanel.Width;
            }
            UpdateScrollBar();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_previewImage != null)
            {
                // The box is cleared before the image is disposed, so it never holds a disposed
                // image.
                _previewBox.Image = null;
                _previewImage.Dispose();
                _previewImage = null;
            }
            base.OnFormClosed(e);
        }
        
        /// <summary>
        /// Rebuilds the roots from ready drives only. Each root gets a "..." child so it shows an
        /// expander and loads its folders on first expand.
        /// </summary>
        private void LoadDrives()
        {
            treeFolders.Nodes.Clear();
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady)
                {
                    string displayName = GetDriveDisplayName(drive);
                    // The Tag holds the full path that every other method reads; the display text
                    // is only for the user.
                    var driveNode = new TreeNode(displayName) { Tag = drive.RootDirectory.FullName };
                    driveNode.Nodes.Add("...");
                    treeFolders.Nodes.Add(driveNode);
                }
            }
            UpdateContentSize();
            UpdateActionButton();
        }

        /// <summary>
        /// Replaces the tree with standard user folders; any folder that does not exist is skipped
        /// by AddLibraryNode.
        /// </summary>
        private void LoadLibraries()
        {
            treeFolders.Nodes.Clear();

            AddLibraryNode("Видео", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
            AddLibraryNode("Музыка", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            AddLibraryNode("Документы", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            AddLibraryNode("Изображения", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            // Downloads is built from the user profile path rather than from a special-folder
            // constant.
            AddLibraryNode("Загрузки", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));

            UpdateContentSize();
            UpdateActionButton();
        }

        private void AddLibraryNode(string displayName, string path)
        {
            if (Directory.Exists(path))
            {
                var node = new TreeNode(displayName) { Tag = path };
                node.Nodes.Add("...");
                treeFolders.Nodes.Add(node);
            }
        }

        private string GetDriveDisplayName(DriveInfo drive)
        {
            // The trailing backslash is trimmed from the drive name, so "C:\" is shown as "C:". A
            // label such as "Data" gives "Data (C:)".
            string letter = drive.Name.TrimEnd('\\');
            string label = drive.VolumeLabel;

            if (!string.IsNullOrEmpty(label))
                return $"{label} ({letter})";

            // Without a volume label, a name is chosen by drive type; other types show only the
            // letter.
            switch (drive.DriveType)
            {
                case DriveType.Fixed: return $"Локальный диск ({letter})";
                case DriveType.Removable: return $"Съемный диск ({letter})";
                case DriveType.CDRom: return $"CD-диск ({letter})";
                case DriveType.Network: return $"Сетевой диск ({letter})";
                case DriveType.Ram: return $"RAM-диск ({letter})";
                default: return letter;
            }
        }

        // ---------- Превью: загрузка и навигация ----------

        // Подготовка списка и первоначальный показ
        private void UpdatePreviewForNode(TreeNode node)
        {
            // The previous preview is kept when the panel is hidden; nothing is disposed or
            // cleared here.
            if (!_showPreviewPanel) return;

            if (_previewImage != null)
            {
                _previewBox.Image = null;
                _previewImage.Dispose();
                _previewImage = null;
            }
            _imageFiles.Clear();
            _currentImageIndex = -1;

            // Nodes without a Tag, and folders below, get a text instead of an image, and the list
            // stays empty so the navigation buttons are disabled.
            if (node?.Tag == null)
            {
                _previewInfo.Text = "Выберите файл";
                _previewBox.Image = null;
                UpdateNavigationButtonState();
                return;
            }

            string path = node.Tag.ToString();

            // Папка?
            if (!File.Exists(path))
            {
                _previewInfo.Text = "Папка";
                _previewBox.Image = null;
                UpdateNavigationButtonState();
                return;
            }

            string ext = Path.GetExtension(path).ToLowerInvariant();
            string[] imageExts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp" };
            // Only these extensions are previewed; the check uses the lowercased extension.
            if (Array.IndexOf(imageExts, ext) < 0)
            {
                _previewInfo.Text = "Не изображение";
                _previewBox.Image = null;
                UpdateNavigationButtonState();
                return;
            }

            // Собираем все картинки из той же папки
            try
            {
                string folder = Path.GetDirectoryName(path);
                // Siblings are sorted case-insensitively, so the counter and the prev/next order
                // follow the file name.
                _imageFiles = Directory.GetFiles(folder)
                    .Where(f => Array.IndexOf(imageExts, Path.GetExtension(f).ToLowerInvariant()) >= 0)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                _currentImageIndex = _imageFiles.FindIndex(f =>
                    string.Equals(f, path, StringComparison.OrdinalIgnoreCase));

                // If the path is somehow not in the listing, the counter starts at the first
                // image.
                if (_currentImageIndex < 0)
                    _currentImageIndex = 0;
            }
            catch
            {
                // If the folder cannot be listed, the file is previewed on its own and navigation
                // stays disabled.
                _imageFiles = new List<string> { path };
                _currentImageIndex = 0;
            }

            // The selected path itself is loaded, which is the entry at _currentImageIndex
            // whenever the lookup succeeded.
            LoadImageToPreview(path);
            UpdateNavigationButtonState();
        }

        // Грузим и показываем одно изображение (используется при навигации и первом показе)
        private void LoadImageToPreview(string path)
        {
            // Освобождаем предыдущее
            if (_previewImage != null)
            {
                _previewBox.Image = null;
                _previewImage.Dispose();
                _previewImage = null;
            }

            try
            {
                // The file is read into memory and the image keeps its memory stream for as long
                // as it lives. _previewImage is disposed before it is replaced and again when the
                // form closes.
                _previewImage = System.Drawing.Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
                // The image is shown before the fit test so the box and the image sizes can be
                // compared.
                _previewBox.Image = _previewImage;

                // Пропорции: если помещается — CenterImage (реальный размер),
                // если не помещается — Zoom (вписать целиком)
                int boxW = _previewBox.ClientSize.Width;
                int boxH = _previewBox.ClientSize.Height;
                // A 100×80 image in a 300×300 box is shown at its real size with CenterImage; a
                // 1920×1080 image is scaled down with Zoom.
                bool fits = _previewImage.Width <= boxW && _previewImage.Height <= boxH;
                _previewBox.SizeMode = fits ? PictureBoxSizeMode.CenterImage : PictureBoxSizeMode.Zoom;

                // The info text shows the name, the pixel size and the file size, for example
                // "1920×1080 · 2 МБ".
                var fi = new FileInfo(path);
                _previewInfo.Text = $"{fi.Name}\n" +
                                    $"{_previewImage.Width}×{_previewImage.Height}  ·  " +
                                    $"{FormatSize(fi.Length)}";
            }
            catch
            {
                // Unreadable or undecodable files leave an empty box. _previewImage is already
                // null here because it was disposed above or FromStream failed.
                _previewInfo.Text = "Не удалось загрузить";
                _previewBox.Image = null;
            }
        }

        // Навигация: direction = -1 (предыдущее) или +1 (следующее), с циклом
        private void NavigateImage(int direction)
        {
            // With zero or one image there is nothing to step to, which matches the disabled
            // buttons.
            if (_imageFiles.Count <= 1) return;

            int newIndex = _currentImageIndex + direction;
            // The index wraps around. With 5 images, stepping back from 0 gives 4, and stepping
            // forward from 4 gives 0.
            if (newIndex < 0) newIndex = _imageFiles.Count - 1;
            if (newIndex >= _imageFiles.Count) newIndex = 0;
            _currentImageIndex = newIndex;

            string path = _imageFiles[newIndex];
            LoadImageToPreview(path);
            UpdateNavigationButtonState();

            // Синхронизируем дерево без рекурсии
            _navigating = true;
            try
            {
                // Only nodes that are already loaded can be found, because folders are filled only
                // when expanded.
                var node = FindNodeByTag(treeFolders.Nodes, path);
                if (node != null)
                {
                    // Selecting the node raises AfterSelect, which updates selectedPath and
                    // _selectedFolder but skips the preview while _navigating is true.
                    treeFolders.SelectedNode = node;

                    // Any exception from scrolling the node into view is ignored.
                    try { node.EnsureVisible(); }
                    catch { }
                }
                else
                {
                    // When the image's node is not loaded, the paths are set here directly,
                    // because no AfterSelect will run.
                    selectedPath = path;
                    _selectedFolder = Path.GetDirectoryName(path);
                }
            }
            finally
            {
                // Reset in finally so that a failing selection cannot leave later AfterSelect
                // calls without a preview.
                _navigating = false;
            }

            UpdateActionButton();
        }
        private void UpdateNavigationButtonState()
        {
            if (_btnPrevImage == null || _btnNextImage == null || _previewCounter == null)
                return;

            // Both buttons are enabled together only when more than one image exists, since
            // stepping wraps around.
            bool canNavigate = _imageFiles.Count > 1;
            _btnPrevImage.Enabled = canNavigate;
            _btnNextImage.Enabled = canNavigate;

            if (_imageFiles.Count == 0 || _currentImageIndex < 0)
            {
                _previewCounter.Text = "— / —";
            }
            else
            {
                // The counter is one-based. For example, index 2 of 7 images shows "3 / 7".
                _previewCounter.Text = $"{_currentImageIndex + 1} / {_imageFiles.Count}";
            }
        }

        private void TreeFolders_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            // Runs only while the node holds just the "..." placeholder, so each folder is listed
            // once until the placeholder is put back.
            if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Text == "...")
            {
                e.Node.Nodes.Clear();
                string path = e.Node.Tag?.ToString();
                // The placeholder is removed before this check, so a node without a Tag expands to
                // nothing.
                if (string.IsNullOrEmpty(path)) return;

                // Errors such as denied access are swallowed, which leaves the node with whatever
                // was added before the error.
                try
                {
                    foreach (var dir in Directory.GetDirectories(path))
                    {
                        var node = new TreeNode(Path.GetFileName(dir)) { Tag = dir };
                        // Each subfolder gets its own placeholder so it can be expanded and loaded
                        // later.
                        node.Nodes.Add("...");
                        e.Node.Nodes.Add(node);
                    }

                    // Files are listed only when an extension list is set; with null, only folders
                    // appear.
                    if (AllowedFileExtensions != null)
                    {
                        foreach (var file in Directory.GetFiles(path))
                        {
                            string ext = Path.GetExtension(file);
                            if (AllowedFileExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                            {
                                var fileNode = new TreeNode(Path.GetFileName(file)) { Tag = file };
                                // Files that were added earlier are shown red again when their
                                // folder is reloaded. The check is case-sensitive.
                                if (_selectedFiles.Contains(file))
                                    fileNode.ForeColor = Color.Red;
                                e.Node.Nodes.Add(fileNode);
                            }
                        }
                    }
                }
                catch { }
            }
        }

        private void TreeFolders_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Tag != null)
            {
                string path = e.Node.Tag.ToString();
                // A file stands for its containing folder, matching the rule in BtnAction_Click
                // and BtnCreateFolder_Click.
                if (File.Exists(path))
                    _selectedFolder = Path.GetDirectoryName(path);
                else
                    _selectedFolder = path;
                selectedPath = path;
            }

            // При программной навигации по галерее пропускаем пересчёт превью,
            // чтобы не перетереть свежезагруженную картинку
            if (!_navigating)
                UpdatePreviewForNode(e.Node);
            // Runs even during navigation, so the button text and enabled state follow the newly
            // selected node.
            UpdateActionButton();
        }

        // Рекурсивный поиск узла по полному пути (Tag)
        private TreeNode FindNodeByTag(TreeNodeCollection nodes, string tag)
        {
            // Searches depth-first, comparing each Tag without regard to case, and returns the
            // first match.
            if (string.IsNullOrEmpty(tag) || nodes == null)
                return null;

            foreach (TreeNode node in nodes)
            {
                if (string.Equals(node.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                    return node;

                var found = FindNodeByTag(node.Nodes, tag);
                if (found != null)
                    return found;
            }
            return null;
        }

        private void UpdateActionButton()
        {
            // Called from LoadDrives during construction; the guard covers a call made before
            // btnAction exists.
            if (btnAction == null) return;

            var node = treeFolders.SelectedNode;
            string path = node?.Tag?.ToString();

            if (_mode == CustomFolderBrowserMode.SingleSelect)
            {
                // In SingleSelect the button is always enabled, and its text says whether a file
                // or a folder would be confirmed.
                btnAction.Text = (node != null && File.Exists(path)) ? "Открыть файл" : "Выбрать папку";
                btnAction.Enabled = true;
            }
            else if (_mode == CustomFolderBrowserMode.MultiAdd)
            {
                btnAction.Enabled = node != null && File.Exists(path);
            }
            else if (_mode == CustomFolderBrowserMode.SaveFile)
            {
                // A selected file counts as a folder choice here, because saving uses its parent
                // directory.
                bool folderSelected = node != null && (Directory.Exists(path) || File.Exists(path));
                // This is evaluated only when the method runs, on load, selection or navigation,
                // not while the user types.
                bool nameEntered = !string.IsNullOrWhiteSpace(_txtFileName?.Text);
                btnAction.Enabled = folderSelected && nameEntered;
            }
        }
        public void ClearSelectedFiles()
        {
            // Marks are removed from the list and from every loaded node; nodes loaded later are
            // black because the list is now empty.
            _selectedFiles.Clear();
            // Сбросим цвет всех узлов
            foreach (TreeNode root in treeFolders.Nodes)
                ResetNodeColor(root);
            // Refresh repaints the tree so the reset colors appear at once through the owner-drawn
            // text.
            treeFolders.Refresh();
        }
        private void ResetNodeColor(TreeNode node)
        {
            // Folders are reset too, which is harmless because they are never marked.
            node.ForeColor = Color.Black;
            foreach (TreeNode child in node.Nodes)
                ResetNodeColor(child);
        }

        /// <summary>
        /// Uses integer division in binary units. For example, 1536 bytes shows "1 КБ" and 1048576
        /// bytes shows "1 МБ".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} Б";
            if (bytes < 1048576) return $"{bytes / 1024} КБ";
            if (bytes < 1073741824) return $"{bytes / 1048576} МБ";
            return $"{bytes / 1073741824} ГБ";
        }
    }
}
