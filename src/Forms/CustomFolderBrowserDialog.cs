/*
 * Shows a borderless dialog that browses drives or library folders as a lazily filled tree and, by
 * Mode, returns one path, a set of added files with per-file crop and orientation, or a PDF save
 * path. Each node keeps its full path in Tag, and BeforeExpand swaps a "..." placeholder for
 * subfolders and allowed files. AfterSelect copies the path into selectedPath and _selectedFolder,
 * then refreshes the optional image preview and the action button. The tree is sized to all its
 * visible rows inside _contentPanel, which CustomVScrollBar shifts. Crop rectangles are stored as
 * fractions of the image and converted to picture-box pixels for painting and hit-testing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using PelsaTor.Properties;

namespace PelsaTor.Forms
{
    /// <summary>
    /// Results are held in fields and exposed through the read-only properties near the end of the
    /// class, so a caller reads them after the dialog returns.
    /// </summary>
    public class CustomFolderBrowserDialog : Form
    {
        /// <summary>
        /// Both imports are used only by the title bar's left-button MouseDown handler set up in
        /// InitializeComponent, which releases mouse capture and then sends a message to the form's
        /// own handle.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        private TreeView treeFolders;
        /// <summary>
        /// Starts as the constructor's initial path or the Personal folder and is returned by
        /// SelectedPath. AfterSelect, the NavigateImage fallback and BtnAction_Click overwrite it,
        /// and in SaveFile mode it ends as the chosen folder joined with the typed file name.
        /// </summary>
        private string selectedPath;
        /// <summary>
        /// Set only by a SingleSelect confirmation: true when the confirmed path is an existing
        /// file, false when it is a folder.
        /// </summary>
        private bool _openFileMode = false;
        private Button btnAction;
        private Button btnDone;
        private Panel _previewPanel;
        private PictureBox _previewBox;
        private Label _previewInfo;
        private Button _btnPrevImage;
        private Button _btnNextImage;
        private Label _previewCounter;
        /// <summary>
        /// True only while NavigateImage selects a tree node, so TreeFolders_AfterSelect skips
        /// UpdatePreviewForNode; that call would otherwise rebuild _imageFiles and reset the index
        /// the navigation just set.
        /// </summary>
        private bool _navigating = false;

        /// <summary>
        /// The bitmap shown in _previewBox, owned by this form; every replacement first detaches it
        /// from the picture box and then disposes it.
        /// </summary>
        private Image _previewImage;
        /// <summary>
        /// Image files in the previewed file's folder, sorted case-insensitively;
        /// _currentImageIndex points into this list and is -1 when no image is previewed.
        /// </summary>
        private List<string> _imageFiles = new List<string>();
        private int _currentImageIndex = -1;
        private bool _showPreviewPanel = false;
        /// <summary>
        /// Files added in MultiAdd mode, in the order they were added, with each path at most once;
        /// SelectedFiles hands out this same list.
        /// </summary>
        private List<string> _selectedFiles = new List<string>();
        /// <summary>
        /// Crop for each added file as fractions of the image. Each Add writes it again, so the
        /// last Add of a file wins, and a full frame (0,0,1,1) is stored when cropping is off.
        /// </summary>
        private Dictionary<string, RectangleF> _cropsByFile = new Dictionary<string, RectangleF>();
        public string InitialFileName { get; set; }
        private ImageList _imageList;
        private Panel savePanel;
        private TextBox _txtFileName;
        /// <summary>
        /// Folder of the current selection: the node's path for a folder, or its parent for a file.
        /// Save and Create Folder use it as the target directory.
        /// </summary>
        private string _selectedFolder = null;
        private Panel _orientationPanel;
        private RadioButton _rbPortrait;
        private RadioButton _rbLandscape;
        /// <summary>
        /// Page orientation for each added file, where true means landscape, as read from
        /// _rbLandscape at the moment of Add.
        /// </summary>
        private Dictionary<string, bool> _orientationByFile =
            new Dictionary<string, bool>();
        /// <summary>
        /// When non-empty, UpdateButtonsForMode shows this text in the title bar instead of the
        /// per-mode default.
        /// </summary>
        private string _titleText = "Выберите папку или файл";
        public string TitleText
        {
            get => _titleText;
            set
            {
                // A null value is stored as an empty string, which makes the next
                // UpdateButtonsForMode fall back to the mode's own title.
                _titleText = value ?? "";
                if (_titleLabel != null)
                    _titleLabel.Text = _titleText;
            }
        }

        private Panel _titleBar;
        private Panel _scrollablePanel;
        private Panel _contentPanel;
        private CustomVScrollBar _vScrollBar;
        /// <summary>
        /// Content starts 40 pixels below the top of the scroll area, and UpdateScrollBar adds a 10
        /// pixel bottom margin when it computes the scroll range.
        /// </summary>
        private const int CONTENT_TOP_MARGIN = 40;
        private const int CONTENT_BOTTOM_MARGIN = 10;
        private Label _titleLabel;

        private bool _enableCropMode = false;
        /// <summary>
        /// Drag state for the crop frame: which part is held, the pointer position at MouseDown in
        /// image fractions, and the rectangle as it was at that moment. MouseMove recomputes the
        /// frame from these snapshots instead of adding up deltas, so repeated moves do not drift.
        /// </summary>
        private CropDrag _cropDrag = CropDrag.None;
        private PointF _cropDragStart;
        private RectangleF _cropAtDragStart;
        /// <summary>
        /// The frame being edited, in fractions of image width and height from 0 to 1; (0,0,1,1)
        /// means the whole image. It is reset to the full frame or to a saved crop each time a file
        /// is previewed.
        /// </summary>
        private RectangleF _cropRectPercent = new RectangleF(0, 0, 1, 1);

        /// <summary>
        /// The setter repaints the preview so the crop overlay appears or disappears at once.
        /// </summary>
        public bool EnableCropMode
        {
            get => _enableCropMode;
            set
            {
                _enableCropMode = value;
                if (_previewBox != null)
                    _previewBox.Invalidate();
            }
        }

        /// <summary>
        /// Default filter: BeforeExpand lists only files with these extensions and MultiAdd refuses
        /// any other, both compared case-insensitively. .fb2 has an icon in GetIconKey but is
        /// listed only if a caller supplies it.
        /// </summary>
        private string[] _allowedFileExtensions = new string[]
        {
    ".txt", ".log", ".csv",
    ".doc", ".docx", ".odt", ".rtf",
    ".pdf", ".dika",
    ".png", ".jpg", ".jpeg"
        };


        /// <summary>
        /// The steps must run in this order: the icon list has to exist before CreateFolderTreeArea
        /// hands it to the TreeView, and the tree has to exist before LoadDrives fills it.
        /// initialPath only seeds SelectedPath when it names an existing directory; the tree is not
        /// opened at that path.
        /// </summary>
        public CustomFolderBrowserDialog(string initialPath = null)
        {
            InitializeComponent();
            InitializeIconList();

            if (!string.IsNullOrEmpty(initialPath) && Directory.Exists(initialPath))
                selectedPath = initialPath;
            else
                selectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            CreateFolderTreeArea();
            LoadDrives();
            UpdateScrollBar();
            Mode = CustomFolderBrowserMode.SingleSelect;
            UpdateButtonsForMode();
        }

        /// <summary>
        /// Builds the window chrome: a 35 pixel title bar docked at the top, with a close button
        /// that sets DialogResult to Cancel, and a 50 pixel bottom bar. positionButtons places
        /// Computer, Libraries and Create Folder from x=10 with 5 pixel gaps (10, 105, 200) and
        /// right-aligns Done and the action button. For a 720 pixel wide bar, Done sits at 590 and
        /// the action button at 465, and the action button keeps that slot when Done is hidden.
        /// Resizing the form puts the close button 35 pixels from the right edge and rescans the
        /// scroll range.
        /// </summary>
        private void InitializeComponent()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimumSize = new Size(600, 450);
            this.Size = new Size(720, 520);

            _titleBar = new Panel()
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            _titleLabel = new Label()
            {
                Text = _titleText,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(10, 8),
                AutoSize = true
            };

            var btnClose = new Button()
            {
                Text = "✖",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Size = new Size(30, 25),
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) => this.DialogResult = DialogResult.Cancel;

            _titleBar.Controls.Add(_titleLabel);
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

            var bottomPanel = new Panel()
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(60, 60, 60),
                Padding = new Padding(5)
            };

            var btnComputer = new Button()
            {
                Text = "Компьютер",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };

            var btnLibraries = new Button()
            {
                Text = "Библиотеки",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };

            var btnCreateFolder = new Button()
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

            btnAction = new Button()
            {
                Text = "Выбрать",
                Size = new Size(120, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            btnAction.Click += BtnAction_Click;

            btnDone = new Button()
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

            Action positionButtons = () =>
            {
                int x = 10;
                btnComputer.Location = new Point(x, 10);
                x += btnComputer.Width + 5;
                btnLibraries.Location = new Point(x, 10);
                x += btnLibraries.Width + 5;
                btnCreateFolder.Location = new Point(x, 10);
                x += btnCreateFolder.Width + 5;
                btnDone.Location = new Point(bottomPanel.Width - btnDone.Width - 10, 10);
                btnAction.Location = new Point(btnDone.Left - btnAction.Width - 5, 10);
            };

            bottomPanel.Resize += (sender, _) => positionButtons();
            positionButtons();

            this.Controls.Add(bottomPanel);

            this.Resize += (s, e) =>
            {
                btnClose.Location = new Point(this.ClientSize.Width - 35, 5);
                UpdateScrollBar();
            };
            btnClose.Location = new Point(this.ClientSize.Width - 35, 5);
        }

        /// <summary>
        /// The keys registered here are the exact strings GetIconKey returns, so a new file type
        /// needs both an entry here and a case there. The dika icon comes from an Icon resource and
        /// is converted to a 20 by 20 bitmap to match ImageSize.
        /// </summary>
        private void InitializeIconList()
        {
            _imageList = new ImageList()
            {
                ImageSize = new Size(20, 20),
                ColorDepth = ColorDepth.Depth32Bit
            };
            _imageList.Images.Add("folder", Properties.Resources.folder_file);
            _imageList.Images.Add("pdf", Properties.Resources.file_pdf);
            _imageList.Images.Add("dika", new Icon(Properties.Resources.dika_icon, new Size(20, 20)).ToBitmap());
            _imageList.Images.Add("txt_file", Properties.Resources.txt_file);
            _imageList.Images.Add("csv_file", Properties.Resources.csv_file);
            _imageList.Images.Add("fb2_file", Properties.Resources.fb2_file);
            _imageList.Images.Add("docx_file", Properties.Resources.docx_file);
            _imageList.Images.Add("doc_file", Properties.Resources.doc_file);
            _imageList.Images.Add("rtf_file", Properties.Resources.rtf_file);
            _imageList.Images.Add("odt_file", Properties.Resources.odt_file);
            _imageList.Images.Add("png_file", Properties.Resources.png_file);
            _imageList.Images.Add("jpg_file", Properties.Resources.jpg_file);
            _imageList.Images.Add("jpeg_file", Properties.Resources.jpeg_file);
        }

        private void BtnAction_Click(object sender, EventArgs e)
        {
            var node = treeFolders.SelectedNode;
            // Nothing happens without a selected node that carries a path; the "..." placeholder
            // nodes have no Tag.
            if (node?.Tag == null) return;

            string path = node.Tag.ToString();

            // SaveFile uses the node only to find a folder, then checks the typed name and closes
            // with OK once a target is settled.
            if (_mode == CustomFolderBrowserMode.SaveFile)
            {
                // Определяем папку
                _selectedFolder = File.Exists(path) ? Path.GetDirectoryName(path) : path;

                string fileName = _txtFileName.Text.Trim();
                if (string.IsNullOrEmpty(fileName))
                {
                    CustomMessageBox.Show("Введите имя файла.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Forces the PDF extension, compared case-insensitively: "report" becomes
                // "report.pdf", while "report.PDF" stays as typed.
                if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    fileName += ".pdf";

                string fullPath = Path.Combine(_selectedFolder, fileName);

                // Any answer other than Yes returns and keeps the dialog open, so another name can
                // be typed.
                if (File.Exists(fullPath))
                {
                    if (CustomMessageBox.Show("Файл уже существует. Перезаписать?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                }

                // SelectedPath now carries the full target, for example folder C:\Docs with the
                // name merged gives C:\Docs\merged.pdf.
                selectedPath = fullPath;
                this.DialogResult = DialogResult.OK;
                this.Close();
                return;
            }

            // SingleSelect accepts either a file or a folder and closes at once.
            if (_mode == CustomFolderBrowserMode.SingleSelect)
            {
                _openFileMode = File.Exists(path);
                selectedPath = path;
                // The crop is passed out only when cropping is on and the frame has a size;
                // otherwise the caller receives the full frame (0,0,1,1).
                if (_enableCropMode && _cropRectPercent.Width > 0 && _cropRectPercent.Height > 0)
                    SelectedCropRect = _cropRectPercent;
                else
                    SelectedCropRect = new RectangleF(0, 0, 1, 1);
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else if (_mode == CustomFolderBrowserMode.MultiAdd)
            {
                // MultiAdd stays open after each Add; only Done or the close button ends it.
                if (File.Exists(path))
                {
                    string ext = Path.GetExtension(path).ToLower();
                    // A null extension list, which the AllowedFileExtensions setter makes from
                    // null or an empty array, lets any extension through here.
                    if (_allowedFileExtensions != null &&
                    !_allowedFileExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                    {
                        CustomMessageBox.Show(
                            "Файл имеет неподдерживаемое расширение.",
                            "Ошибка",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }


                    // ===== Ориентация выбранного файла =====
                    bool isLandscape = _rbLandscape != null && _rbLandscape.Checked;
                    // Orientation and crop are written on every Add, so pressing Add again on a
                    // file already added updates its settings without adding it a second time.
                    _orientationByFile[path] = isLandscape;

                    if (!_selectedFiles.Contains(path))
                    {
                        _selectedFiles.Add(path);
                        // TreeFolders_DrawNode paints this red for added files, and BeforeExpand
                        // applies it again when a folder's children are rebuilt.
                        node.ForeColor = Color.Red;
                    }

                    selectedPath = path;


                    if (_enableCropMode && _cropRectPercent.Width > 0 && _cropRectPercent.Height > 0)
                        _cropsByFile[path] = _cropRectPercent;
                    else
                        _cropsByFile[path] = new RectangleF(0, 0, 1, 1); // весь кадр по умолчанию



                }
                else
                {
                    CustomMessageBox.Show("Выберите файл, а не папку.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Closes with OK when at least one file was added and with Cancel otherwise, so a caller
        /// can test DialogResult alone.
        /// </summary>
        private void BtnDone_Click(object sender, EventArgs e)
        {
            this.DialogResult = _selectedFiles.Count > 0 ? DialogResult.OK : DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Creates a subfolder under _selectedFolder or, while that is still empty, under the
        /// selected node's folder, and then makes the selected node reload its children lazily.
        /// </summary>
        private void BtnCreateFolder_Click(object sender, EventArgs e)
        {
            string parentPath = _selectedFolder;
            if (string.IsNullOrEmpty(parentPath))
            {
                var node = treeFolders.SelectedNode;
                if (node?.Tag != null)
                {
                    string nodePath = node.Tag.ToString();
                    parentPath = File.Exists(nodePath) ? Path.GetDirectoryName(nodePath) : nodePath;
                }
            }

            // This also covers the case of no selection at all, because Directory.Exists returns
            // false for a null path.
            if (!Directory.Exists(parentPath))
            {
                CustomMessageBox.Show(
                    "Не удалось определить папку для создания новой.",
                    "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning
                );
                return;
            }

            // A null, empty or whitespace answer does nothing; the name offered by default is
            // "Новая папка".
            string newFolderName =
                InputDialog.Show("Создание папки", "Введите имя создаваемой папки:", "Новая папка");
            if (!string.IsNullOrWhiteSpace(newFolderName))
            {
                try
                {
                    // Directory.CreateDirectory does not fail when the folder already exists, so
                    // an existing name is accepted without notice. Invalid names or denied access
                    // land in the catch and are shown to the user.
                    Directory.CreateDirectory(Path.Combine(parentPath, newFolderName));

                    // Replacing the children with the "..." placeholder makes the next
                    // BeforeExpand read the disk again. An expanded node is collapsed and expanded
                    // again so that the new folder appears immediately.
                    var parentNode = treeFolders.SelectedNode;
                    if (parentNode != null)
                    {
                        if (parentNode.IsExpanded)
                        {
                            parentNode.Collapse();
                            parentNode.Nodes.Clear();
                            parentNode.Nodes.Add("...");
                            parentNode.Expand();
                        }
                        else
                        {
                            parentNode.Nodes.Clear();
                            parentNode.Nodes.Add("...");
                        }
                    }
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show(
                        "Не удалось создать папку: " + ex.Message,
                        "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error
                    );
                }
            }

        }

        /// <summary>
        /// Sets the action button's caption and colour, the Done button, the save and orientation
        /// strips and the title for the current mode, then refreshes the preview, the tree and the
        /// scroll sizes. In SingleSelect, UpdateActionButton replaces the caption set here on the
        /// next selection.
        /// </summary>
        private void UpdateButtonsForMode()
        {
            if (_mode == CustomFolderBrowserMode.SingleSelect)
            {
                btnAction.Text = "Выбрать";
                btnAction.BackColor = Color.FromArgb(212, 12, 12);
                btnDone.Visible = false;
                this.Text = "Выберите папку или файл";
                if (savePanel != null) savePanel.Visible = false;
                if(_orientationPanel != null)
                    _orientationPanel.Visible = false;
            }
            else if (_mode == CustomFolderBrowserMode.MultiAdd)
            {
                btnAction.Text = "Добавить";
                btnAction.BackColor = Color.FromArgb(70, 70, 70);
                btnDone.Visible = true;
                this.Text = "Выберите файлы (отмечаются красным)";
                if (savePanel != null) savePanel.Visible = false;
                if (_orientationPanel != null) _orientationPanel.Visible = true;
            }
            else if( _mode == CustomFolderBrowserMode.SaveFile)
            {
                btnAction.Text = "Сохранить";
                btnAction.BackColor = Color.FromArgb(212, 12, 12);
                btnDone.Visible = false;
                this.Text = "Выберите папку и введите имя файла";
                if (savePanel != null)
                {
                    savePanel.Visible = true;
                    // Each switch into SaveFile resets the name box, to InitialFileName when one
                    // is given and to "Объединенный.pdf" otherwise.
                    _txtFileName.Text = !string.IsNullOrEmpty(InitialFileName)
          ? InitialFileName
          : "Объединенный.pdf";
                }
                if (_orientationPanel != null)
                    _orientationPanel.Visible = false;

            }

            if (_titleLabel != null)
            {


                // A caller-supplied TitleText takes precedence over the per-mode titles below.
                if (!string.IsNullOrEmpty(_titleText))
                {
                    _titleLabel.Text = _titleText;
                }
                else if (_mode == CustomFolderBrowserMode.MultiAdd)
                    _titleLabel.Text = "Выберите файлы (отмечаются красным)";
                else if (_mode == CustomFolderBrowserMode.SaveFile)
                    _titleLabel.Text = "Выберите папку и введите имя файла";
                else
                    _titleLabel.Text = "Выберите папку или файл";
            }

            // UpdatePreviewForNode returns at once while the preview panel is hidden.
            UpdatePreviewForNode(treeFolders?.SelectedNode);
            treeFolders?.Refresh();
            // Mode changes show or hide the bottom strips, which changes the scroll area's height,
            // so the sizes and the scroll range are recomputed.
            UpdateContentSize();
            UpdateScrollBar();
        }

        /// <summary>
        /// Directories, empty paths and unknown extensions all get the folder icon. The extension
        /// is lower-cased first, so "Photo.PNG" maps to png_file.
        /// </summary>
        private string GetIconKey(string path)
        {
            if (string.IsNullOrEmpty(path)) return "folder";
            if (Directory.Exists(path)) return "folder";

            var ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".pdf": return "pdf";
                case ".dika": return "dika";
                case ".txt": return "txt_file";
                case ".csv": return "csv_file";
                case ".fb2": return "fb2_file";
                case ".docx": return "docx_file";
                case ".doc": return "doc_file";
                case ".rtf": return "rtf_file";
                case ".odt": return "odt_file";
                case ".png": return "png_file";
                case ".jpg": return "jpg_file";
                case ".jpeg": return "jpeg_file";
                default: return "folder";
            }
        }

        /// <summary>
        /// Builds the middle of the dialog: the scroll area holding _contentPanel and the tree, the
        /// save and orientation strips, the custom scroll bar, and the preview panel with its
        /// navigation bar. The tree is never scrolled natively; it grows to its full row height,
        /// and the scroll bar moves _contentPanel instead.
        /// </summary>
        private void CreateFolderTreeArea()
        {
            // AutoScroll stays off because CustomVScrollBar drives the offset.
            _scrollablePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(225, 225, 225),
                AutoScroll = false
            };
            this.Controls.Add(_scrollablePanel);

            // Placed at x=10 and y=CONTENT_TOP_MARGIN; only its Top changes while scrolling.
            _contentPanel = new Panel
            {
                BackColor = Color.FromArgb(225, 225, 225),
                Location = new Point(10, CONTENT_TOP_MARGIN),
                AutoSize = false
            };
            _scrollablePanel.Controls.Add(_contentPanel);
            savePanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                BackColor = Color.FromArgb(60, 60, 60),
                Visible = false
            };
            var lblName = new Label
            {
                Text = "Имя файла:",
                ForeColor = Color.White,
                Location = new Point(5, 5),
                AutoSize = true
            };
            _txtFileName = new TextBox
            {
                Location = new Point(lblName.Right + 5, 3),
                Width = 200,
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            savePanel.Controls.Add(lblName);
            savePanel.Controls.Add(_txtFileName);
            this.Controls.Add(savePanel);
            savePanel.BringToFront();

            // Shown only in MultiAdd. The radio buttons choose the orientation recorded for a file
            // at the next Add, and LoadImageToPreview sets them back to a previewed file's stored
            // value.
            _orientationPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 32,
                BackColor = Color.FromArgb(60, 60, 60),
                Visible = false
            };
            var lblOrient = new Label
            {
                Text = "Ориентация страницы:",
                ForeColor = Color.White,
                Location = new Point(10, 8),
                AutoSize = true
            };
            // Portrait is preselected, so files without a stored orientation default to portrait.
            _rbPortrait = new RadioButton
            {
                Text = "Книжная",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Location = new Point(lblOrient.Right + 28, 6),
                AutoSize = true,
                Checked = true
            };
            _rbLandscape = new RadioButton
            {
                Text = "Альбомная",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Location = new Point(_rbPortrait.Right, 6),
                AutoSize = true
            };
            var lblHint = new Label
            {
                Text = "← для выделенного файла",
                ForeColor = Color.LightGray,
                Location = new Point(_rbLandscape.Right + 12, 9),
                AutoSize = true,
                Font = new Font("Segoe UI", 8, FontStyle.Italic)
            };
            _orientationPanel.Controls.Add(lblOrient);
            _orientationPanel.Controls.Add(_rbPortrait);
            _orientationPanel.Controls.Add(_rbLandscape);
            _orientationPanel.Controls.Add(lblHint);
            this.Controls.Add(_orientationPanel);
            _orientationPanel.BringToFront();

            // HideSelection is off so the highlighted row stays visible when focus moves to a
            // button.
            treeFolders = new TreeView
            {
                BackColor = Color.FromArgb(225, 225, 225),
                ForeColor = Color.Black,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 10),
                ShowLines = true,
                ShowPlusMinus = true,
                ShowRootLines = true,
                HideSelection = false,
                ImageList = _imageList,
                LineColor = Color.FromArgb(160, 160, 160),
                
            };
            treeFolders.AfterSelect += TreeFolders_AfterSelect;
            treeFolders.BeforeExpand += TreeFolders_BeforeExpand;
            treeFolders.AfterCollapse += (s, e) => UpdateContentSize();
            // Only the text part of each row is owner drawn; the lines, the plus/minus glyphs and
            // the icons keep their default drawing.
            treeFolders.DrawMode = TreeViewDrawMode.OwnerDrawText;
            treeFolders.DrawNode += TreeFolders_DrawNode;

            _contentPanel.Controls.Add(treeFolders);

            // The native scroll bars are hidden each time the handle is created. The tree is
            // always as tall as its visible rows, so its own bars would only duplicate the custom
            // one.
            treeFolders.HandleCreated += (s, e) =>
            {
                ShowScrollBar(treeFolders.Handle, SB_BOTH, false);
            };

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
            // Content Top is the margin minus the scroll value: with Value 100 the panel sits at
            // 40 - 100 = -60, which shows the rows starting 100 pixels down.
            _vScrollBar.ValueChanged += (s, e) =>
            {
                _contentPanel.Top = CONTENT_TOP_MARGIN - _vScrollBar.Value;
            };
            _scrollablePanel.Controls.Add(_vScrollBar);

            // Each wheel notch moves by SmallChange, 20 pixels, whatever the size of the delta,
            // clamped to 0..Maximum. The same handler is attached to the scroll area, the content
            // panel and the tree, so the wheel works over any of them.
            _scrollablePanel.MouseWheel += (sender, e) =>
            {
                if (!_vScrollBar.Visible || _vScrollBar.Maximum <= 0)
                    return;
                int delta = e.Delta > 0 ? -_vScrollBar.SmallChange : _vScrollBar.SmallChange;
                int newVal = _vScrollBar.Value + delta;
                newVal = Math.Max(0, Math.Min(newVal, _vScrollBar.Maximum));
                _vScrollBar.Value = newVal;
            };
            _contentPanel.MouseWheel += (sender, e) =>
            {
                if (!_vScrollBar.Visible || _vScrollBar.Maximum <= 0)
                    return;
                int delta = e.Delta > 0 ? -_vScrollBar.SmallChange : _vScrollBar.SmallChange;
                int newVal = _vScrollBar.Value + delta;
                newVal = Math.Max(0, Math.Min(newVal, _vScrollBar.Maximum));
                _vScrollBar.Value = newVal;
            };
            treeFolders.MouseWheel += (sender, e) =>
            {
                if (!_vScrollBar.Visible || _vScrollBar.Maximum <= 0)
                    return;
                int delta = e.Delta > 0 ? -_vScrollBar.SmallChange : _vScrollBar.SmallChange;
                int newVal = _vScrollBar.Value + delta;
                newVal = Math.Max(0, Math.Min(newVal, _vScrollBar.Maximum));
                _vScrollBar.Value = newVal;
            };
            // Expanding or collapsing changes the number of visible rows, and that number sets the
            // tree's height.
            treeFolders.AfterExpand += (s, e) => UpdateContentSize();
            treeFolders.AfterCollapse += (s, e) => UpdateContentSize();

            _scrollablePanel.Resize += (s, e) => UpdateContentSize();

            // The preview is a 320 pixel column docked on the right, visible only while
            // ShowPreviewPanel is true.
            _previewPanel = new Panel();

            _previewPanel.Dock = DockStyle.Right;
            _previewPanel.Width = 320;
            _previewPanel.BackColor = Color.FromArgb(70, 70, 70);
            _previewPanel.Padding = new Padding(8);

            // Prev/Next панель навигации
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
            // Both buttons start disabled; UpdateNavigationButtonState enables them once the
            // folder holds two or more images.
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
            _btnNextImage.Click += (s, e) => NavigateImage(1);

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

            // Keeps Prev at the left edge, Next at the right edge and the counter between them.
            // With a 304 pixel bar, Prev is at 0, Next at 199, and the counter at 109 with width
            // max(40, 304 - 210 - 8) = 86.
            navPanel.Resize += (s, e) =>
            {
                int navWidth = navPanel.ClientSize.Width;
                int margin = 4;
                int btnPrevW = 105;

                _btnPrevImage.Location = new Point(0, 2);
                _btnPrevImage.Width = btnPrevW;

                _btnNextImage.Location = new Point(navWidth - btnPrevW, 2);
                _btnNextImage.Width = btnPrevW;

                _previewCounter.Location = new Point(btnPrevW + margin, 2);
                _previewCounter.Width = Math.Max(40, navWidth - 2 * btnPrevW - 2 * margin);
            };

            // Контейнер для квадратного PictureBox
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

            _previewBox.Paint += PreviewBox_Paint;
            _previewBox.MouseDown += PreviewBox_MouseDown;
            _previewBox.MouseMove += PreviewBox_MouseMove;
            _previewBox.MouseUp += PreviewBox_MouseUp;
            _previewBox.Cursor = Cursors.Default;
            previewBoxContainer.Controls.Add(_previewBox);

            // Квадрат и центрирование — только через контейнер и SizeMode, без перекрытия диалога
            Action updatePreviewBoxLayout = () =>
            {
                int w = previewBoxContainer.ClientSize.Width;
                int h = previewBoxContainer.ClientSize.Height;
                if (w <= 0 || h <= 0) return;
                // Keeps the picture box square and centred in its container: a 304 by 300
                // container gives a 300 pixel square at (2, 0). GetImageBoundsInPictureBox relies
                // on the client size set here.
                int side = Math.Min(w, h);

                _previewBox.Size = new Size(side, side);
                _previewBox.Location = new Point((w - side) / 2, (h - side) / 2);
            };
            previewBoxContainer.Resize += (s, e) => updatePreviewBoxLayout();

            // An image that fits inside the box is shown at its own size and never enlarged, while
            // a larger one is scaled down with Zoom. GetImageBoundsInPictureBox reads this mode to
            // map crop fractions to pixels, so the choice is made again whenever the box size
            // changes.
            _previewBox.Resize += (s, e) =>
            {
                if (_previewImage == null) return;

                int boxW = _previewBox.ClientSize.Width;
                int boxH = _previewBox.ClientSize.Height;
                bool fits = _previewImage.Width <= boxW && _previewImage.Height <= boxH;
                _previewBox.SizeMode = fits ? PictureBoxSizeMode.CenterImage : PictureBoxSizeMode.Zoom;
            };

            _previewInfo = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 45,
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 8),
                Text = "Выберите файл",
                TextAlign = ContentAlignment.MiddleCenter
            };

            _previewPanel.Controls.Add(previewBoxContainer);
            _previewPanel.Controls.Add(_previewInfo);
            _previewPanel.Controls.Add(navPanel);

            this.Controls.Add(_previewPanel);
            _previewPanel.BringToFront();
            _previewPanel.Visible = _showPreviewPanel;

            // Also runs the square layout when the container's handle is created, in addition to
            // each Resize.
            previewBoxContainer.HandleCreated += (s, e) => updatePreviewBoxLayout();
        }

        /// <summary>
        /// Paints each row's text area itself: it fills the row background, then draws the text
        /// with an end ellipsis and vertical centring. A selected row uses the system highlight
        /// colours, so an added file's red shows only while the row is not selected.
        /// </summary>
        private void TreeFolders_DrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            e.DrawDefault = false;

            Color bgColor = e.Node.IsSelected
    ? SystemColors.Highlight
    : Color.FromArgb(225, 225, 225);

            using (var bgBrush = new SolidBrush(bgColor))
            {
                e.Graphics.FillRectangle(bgBrush, e.Bounds);
            }

            // Unselected rows take the node's own ForeColor, which is red for added files and
            // black after ClearSelectedFiles.
            Color textColor = (e.Node.ForeColor != Color.Black)
                ? e.Node.ForeColor
                : Color.Black;

            if (e.Node.IsSelected)
            {
                textColor = SystemColors.HighlightText;
            }

            TextRenderer.DrawText(
                e.Graphics,
                e.Node.Text,
                e.Node.TreeView.Font,
                e.Bounds,
                textColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter
            );
        }

        /// <summary>
        /// Sizes the tree and _contentPanel to the rows on show and then recomputes the scroll
        /// range. For example, 12 visible rows at ItemHeight 20 give a 240 pixel tree and a 245
        /// pixel content panel. The content is 20 pixels narrower than the scroll area, which
        /// leaves room for the scroll bar.
        /// </summary>
        private void UpdateContentSize()
        {
            if (treeFolders == null || _contentPanel == null) return;

            // Only visible nodes count; those under collapsed branches are skipped.
            // The tree height is this count times ItemHeight.
            int totalNodes = CountVisibleNodes(treeFolders.Nodes);
            // An empty tree sets both heights to zero and returns without touching the scroll bar.
            if (totalNodes == 0)
            {
                treeFolders.Height = 0;
                _contentPanel.Height = 0;
                return;
            }

            int itemHeight = treeFolders.ItemHeight;
            int totalHeight = totalNodes * itemHeight;

            treeFolders.Height = totalHeight;
            treeFolders.Width = _contentPanel.Width;

            _contentPanel.Height = totalHeight + 5;
            _contentPanel.Width = _scrollablePanel.ClientSize.Width - 20;
            treeFolders.Width = _contentPanel.Width;

            UpdateScrollBar();
        }

        /// <summary>
        /// Counts each node plus, only when that node is expanded, its children recursively;
        /// children of collapsed nodes, including "..." placeholders, are skipped. Three drives,
        /// one of them expanded to show five unexpanded folders, count as 8.
        /// </summary>
        private static int CountVisibleNodes(TreeNodeCollection nodes)
        {
            int count = 0;
            foreach (TreeNode n in nodes)
            {
                count++;
                if (n.IsExpanded)
                    count += CountVisibleNodes(n.Nodes);
            }
            return count;
        }

        /// <summary>
        /// Derives the scroll range from the content height plus both margins minus the viewport.
        /// With a 645 pixel content panel and a 400 pixel viewport, the maximum is 645 + 40 + 10 -
        /// 400 = 295; with a 245 pixel panel the range is 0 and the bar hides. The null guard
        /// covers Resize events raised while InitializeComponent sizes the form, before the scroll
        /// area exists.
        /// </summary>
        private void UpdateScrollBar()
        {
            if (_scrollablePanel == null || _vScrollBar == null) return;

            int viewportHeight = _scrollablePanel.ClientSize.Height;
            int contentTop = CONTENT_TOP_MARGIN;
            int totalContentHeight = _contentPanel.Height + contentTop + CONTENT_BOTTOM_MARGIN;

            int scrollRange = Math.Max(0, totalContentHeight - viewportHeight);
            _vScrollBar.Maximum = scrollRange;
            _vScrollBar.LargeChange = viewportHeight;
            _vScrollBar.SmallChange = 20;
            _vScrollBar.Visible = scrollRange > 0;

            // A shrinking tree can leave the old value beyond the new range, so the value is
            // clamped to the new maximum.
            if (_vScrollBar.Value > scrollRange)
                _vScrollBar.Value = scrollRange;

            // The bar sits 5 pixels to the right of the content, or is pulled back inside the
            // scroll area when that would overflow its width. It spans the viewport minus 2 pixels
            // at the top and at the bottom.
            int scrollbarX = _contentPanel.Right + 5;
            if (scrollbarX + _vScrollBar.Width > _scrollablePanel.ClientSize.Width)
                scrollbarX = _scrollablePanel.ClientSize.Width - _vScrollBar.Width - 5;

            _vScrollBar.Location = new Point(scrollbarX, 2);
            _vScrollBar.Height = viewportHeight - 4;
            _vScrollBar.BringToFront();
        }

        /// <summary>
        /// base.OnResize comes first so the Resize handlers registered in InitializeComponent run.
        /// The content and the tree are then widened to the new client width before the scroll bar
        /// is placed beside them. _contentPanel is still null while InitializeComponent sizes the
        /// form, which is why it is checked.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (_contentPanel != null)
            {
                _contentPanel.Width = _scrollablePanel.ClientSize.Width - 20;
                if (treeFolders != null)
                    treeFolders.Width = _contentPanel.Width;
            }
            UpdateScrollBar();
        }

        /// <summary>
        /// The picture box is detached before the bitmap is disposed, so it never paints a disposed
        /// image.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_previewImage != null)
            {
                _previewBox.Image = null;
                _previewImage.Dispose();
                _previewImage = null;
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Replaces the tree with one node per ready drive, tagged with its root such as C:\, plus
        /// a "..." child so the expand glyph appears before the folder is read. Added files stay in
        /// _selectedFiles even though their nodes are discarded; BeforeExpand marks them red again
        /// when their folders are reopened.
        /// </summary>
        private void LoadDrives()
        {
            treeFolders.Nodes.Clear();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady)
                {
                    var node = new TreeNode(GetDriveDisplayName(drive));
                    node.Tag = drive.RootDirectory.FullName;
                    node.ImageKey = "folder";
                    node.SelectedImageKey = "folder";
                    node.Nodes.Add("...");
                    treeFolders.Nodes.Add(node);
                }
            }
            UpdateContentSize();
            // The tree was just cleared, so no node is selected, and the action button is
            // recomputed for that state.
            UpdateActionButton();
        }

        /// <summary>
        /// Shows five user folders as roots; AddLibraryNode skips any that do not exist. Downloads
        /// is taken as the Downloads folder under the user profile.
        /// </summary>
        private void LoadLibraries()
        {
            treeFolders.Nodes.Clear();

            AddLibraryNode("Видео", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
            AddLibraryNode("Музыка", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            AddLibraryNode("Документы", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            AddLibraryNode("Изображения", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            AddLibraryNode("Загрузки", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));

            UpdateContentSize();
            UpdateActionButton();
        }

        private void AddLibraryNode(string displayName, string path)
        {
            if (Directory.Exists(path))
            {
                var node = new TreeNode(displayName);
                node.Tag = path;
                node.ImageKey = "folder";
                node.SelectedImageKey = "folder";
                node.Nodes.Add("...");
                treeFolders.Nodes.Add(node);
            }
        }

        /// <summary>
        /// Uses the volume label first, then a name based on the drive type, then the bare letter.
        /// "C:\" with label "Data" gives "Data (C:)", and a fixed drive without a label gives
        /// "Локальный диск (C:)".
        /// </summary>
        private string GetDriveDisplayName(DriveInfo drive)
        {
            string letter = drive.Name.TrimEnd('\\');
            string label = drive.VolumeLabel;
            if (!string.IsNullOrEmpty(label))
                return $"{label} ({letter})";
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

        /// <summary>
        /// Rebuilds the preview for a selected node. It drops the old bitmap and image list, then
        /// shows a text state for no node, a folder or a non-image file, or else loads the image
        /// and collects its sibling images for Prev/Next.
        /// </summary>
        private void UpdatePreviewForNode(TreeNode node)
        {
            if (!_showPreviewPanel) return;

            // Освобождаем старое изображение
            if (_previewImage != null)
            {
                _previewBox.Image = null;
                _previewImage.Dispose();
                _previewImage = null;
            }

            _imageFiles.Clear();
            _currentImageIndex = -1;
            // The crop is reset here, but LoadImageToPreview then restores any saved crop for the
            // file being shown.
            _cropRectPercent = new RectangleF(0, 0, 1, 1);

            if (node?.Tag == null)
            {
                _previewInfo.Text = "Выберите файл";
                _previewBox.Image = null;
                UpdateNavigationButtonState();
                return;
            }

            string path = node.Tag.ToString();

            // Any path that is not an existing file, including drive and library roots, is
            // reported as a folder.
            if (!File.Exists(path))
            {
                _previewInfo.Text = "Папка";
                _previewBox.Image = null;
                UpdateNavigationButtonState();
                return;
            }

            var ext = Path.GetExtension(path).ToLowerInvariant();
            // Image detection goes by the lower-cased extension only, not by the file's content.
            string[] imageExts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp" };

            if (Array.IndexOf(imageExts, ext) < 0)
            {
                _previewInfo.Text = "Не изображение";
                _previewBox.Image = null;
                UpdateNavigationButtonState();
                return;
            }

            try
            {
                string dir = Path.GetDirectoryName(path);
                // Siblings are sorted ordinal-ignore-case, so a folder with b.png, A.jpg and c.gif
                // yields A.jpg, b.png, c.gif.
                _imageFiles = Directory.GetFiles(dir)
                    .Where(f => Array.IndexOf(imageExts, Path.GetExtension(f).ToLowerInvariant()) >= 0)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The current file's index is looked up case-insensitively; if the file is missing
                // from the listing, the counter starts at the first image.
                _currentImageIndex = _imageFiles.FindIndex(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
                if (_currentImageIndex < 0)
                    _currentImageIndex = 0;
            }
            catch
            {
                // When the folder cannot be listed, the preview still shows the single file, with
                // navigation disabled.
                _imageFiles = new List<string> { path };
                _currentImageIndex = 0;
            }

            LoadImageToPreview(path);

            // Обновляем состояние кнопок навигации
            UpdateNavigationButtonState();
        }

        /// <summary>
        /// Shows one image file: it restores the file's saved crop and orientation, cancels any
        /// drag, swaps the bitmap, picks CenterImage or Zoom, and writes the name, pixel size and
        /// file size under the picture.
        /// </summary>
        private void LoadImageToPreview(string path)
        {

            // Загружаем существующий % кадр для этого файла (если был)
            if (_cropsByFile.TryGetValue(path, out var existingCrop))
                _cropRectPercent = existingCrop;
            else
                _cropRectPercent = new RectangleF(0, 0, 1, 1);

            SyncOrientationRadio(path);

            _cropDrag = CropDrag.None;
            if (_previewBox != null)
                _previewBox.Invalidate();

            // Освобождаем предыдущее изображение ДО загрузки нового
            if (_previewImage != null)
            {
                _previewBox.Image = null;
                _previewImage.Dispose();
                _previewImage = null;
            }

            try
            {
                // The image is copied into a new Bitmap while the stream is still open. GDI+
                // images made from a stream need that stream for their whole lifetime, so the copy
                // lets the file be closed and stay unlocked.
                using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                using (var loaded = Image.FromStream(stream))
                    _previewImage = new Bitmap(loaded);

                _previewBox.Image = _previewImage;

                int boxW = _previewBox.ClientSize.Width;
                int boxH = _previewBox.ClientSize.Height;
                // Same fit rule as the picture box Resize handler: a 200 by 150 image in a 300
                // pixel box is centred unscaled, and a 600 by 400 one is zoomed.
                bool fits = _previewImage.Width <= boxW && _previewImage.Height <= boxH;
                _previewBox.SizeMode = fits ? PictureBoxSizeMode.CenterImage : PictureBoxSizeMode.Zoom;

                var fi = new FileInfo(path);
                _previewInfo.Text = $"{fi.Name}\n{_previewImage.Width}×{_previewImage.Height}  ·  {FormatSize(fi.Length)}";
            }
            catch
            {
                // After a load failure _previewImage stays null, so the crop overlay and the crop
                // mouse handlers do nothing for this file.
                _previewInfo.Text = "Не удалось загрузить";
                _previewBox.Image = null;
            }
        }

        /// <summary>
        /// Steps through _imageFiles with wrap-around: with 5 files, going back from index 0
        /// reaches 4 and going forward from 4 reaches 0. It then selects the matching tree node if
        /// that node is loaded, while _navigating keeps AfterSelect from rebuilding the preview.
        /// </summary>
        private void NavigateImage(int direction)
        {
            // With fewer than two images there is nothing to step to.
            if (_imageFiles.Count <= 1) return;

            int newIndex = _currentImageIndex + direction;
            if (newIndex < 0) newIndex = _imageFiles.Count - 1;
            if (newIndex >= _imageFiles.Count) newIndex = 0;

            _currentImageIndex = newIndex;
            string path = _imageFiles[newIndex];

            LoadImageToPreview(path);
            UpdateNavigationButtonState();

            // Выделяем в дереве текущий файл
            _navigating = true;
            try
            {
                // A node is found only if its branch has already been expanded. The preview also
                // pages through .bmp, .gif, .tif and .webp files, which the tree never lists. For
                // those, the fallback sets the paths directly and clears the tree selection.
                var node = FindNodeByTag(treeFolders.Nodes, path);
                if (node != null)
                {
                    // Setting SelectedNode raises AfterSelect, which updates selectedPath and
                    // _selectedFolder from the node but skips the preview reload while _navigating
                    // is true.
                    treeFolders.SelectedNode = node;
                    try { node.EnsureVisible(); } catch { }
                }
                else
                {
                    // fallback: сами выставляем selectedPath и папку
                    treeFolders.SelectedNode = null;
                    selectedPath = path;
                    _selectedFolder = Path.GetDirectoryName(path);
                }
            }
            finally
            {
                // The flag is reset in finally so that an exception cannot leave AfterSelect
                // skipping previews from then on.
                _navigating = false;
            }
            // This uses treeFolders.SelectedNode. After the fallback, no node is selected.
            UpdateActionButton(); // финальный пересчёт по факту selectedPath/selectedNode
        }

        /// <summary>
        /// Enables both arrows only when there are two or more images and shows a one-based
        /// counter, so index 2 of 7 images reads "3 / 7".
        /// </summary>
        private void UpdateNavigationButtonState()
        {
            if (_btnPrevImage == null || _btnNextImage == null || _previewCounter == null) return;

            bool hasMultiple = _imageFiles.Count > 1;
            _btnPrevImage.Enabled = hasMultiple;
            _btnNextImage.Enabled = hasMultiple;

            if (_imageFiles.Count == 0 || _currentImageIndex < 0)
            {
                _previewCounter.Text = "— / —";
            }
            else
            {
                _previewCounter.Text = $"{_currentImageIndex + 1} / {_imageFiles.Count}";
            }
        }

        /// <summary>
        /// Loads a folder's children on its first expansion only, recognised by the single "..."
        /// placeholder; later expansions keep the loaded nodes until the node is rebuilt.
        /// Subfolders come first, each with its own placeholder, followed by files whose extension
        /// is in _allowedFileExtensions. When that list is null, no files are listed. Errors such
        /// as denied access are swallowed, leaving whatever was added before the failure, with the
        /// placeholder already removed.
        /// </summary>
        private void TreeFolders_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Text == "...")
            {
                e.Node.Nodes.Clear();
                var path = e.Node.Tag?.ToString();
                if (string.IsNullOrEmpty(path)) return;

                try
                {
                    foreach (var dir in Directory.GetDirectories(path))
                    {
                        var subNode = new TreeNode(Path.GetFileName(dir));
                        subNode.Tag = dir;
                        subNode.ImageKey = "folder";
                        subNode.SelectedImageKey = "folder";
                        subNode.Nodes.Add("...");
                        e.Node.Nodes.Add(subNode);
                    }

                    if (_allowedFileExtensions != null)
                    {
                        foreach (var file in Directory.GetFiles(path))
                        {
                            string ext = Path.GetExtension(file);
                            if (_allowedFileExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                            {
                                var fileNode = new TreeNode(Path.GetFileName(file));
                                fileNode.Tag = file;
                                var iconKey = GetIconKey(file);
                                fileNode.ImageKey = iconKey;
                                fileNode.SelectedImageKey = iconKey;

                                // Files already added are marked red again; the match is an exact,
                                // case-sensitive string comparison against the path returned by
                                // Directory.GetFiles.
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

        /// <summary>
        /// Records the selected path and its folder, refreshes the preview unless NavigateImage
        /// made the selection, and recomputes the action button. A node without a Tag leaves the
        /// previous paths in place.
        /// </summary>
        private void TreeFolders_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Tag != null)
            {
                string path = e.Node.Tag.ToString();
                if (File.Exists(path))
                    _selectedFolder = Path.GetDirectoryName(path);
                else
                    _selectedFolder = path;
                selectedPath = path;
            }

            if (!_navigating)
                UpdatePreviewForNode(e.Node);

            UpdateActionButton(); // всегда, чтобы реагировать на клик по дереву
        }

        /// <summary>
        /// Depth-first search over the loaded nodes that compares Tag paths case-insensitively. It
        /// also walks the children of collapsed nodes that were expanded earlier, and returns the
        /// first match or null.
        /// </summary>
        private TreeNode FindNodeByTag(TreeNodeCollection nodes, string tag)
        {
            if (string.IsNullOrEmpty(tag) || nodes == null) return null;
            foreach (TreeNode n in nodes)
            {
                if (string.Equals(n.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                    return n;
                var found = FindNodeByTag(n.Nodes, tag);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// SingleSelect always enables the button and names it after the selection, file or folder.
        /// MultiAdd enables it only on an existing file. SaveFile needs an existing file or folder
        /// selected and a non-blank name in the text box.
        /// </summary>
        private void UpdateActionButton()
        {
            if (btnAction == null) return;

            TreeNode node = treeFolders.SelectedNode;
            string path = node?.Tag?.ToString();

            if (_mode == CustomFolderBrowserMode.SingleSelect)
            {
                btnAction.Text = node != null && File.Exists(path) ? "Открыть файл" : "Выбрать папку";
                btnAction.Enabled = true;
            }
            else if (_mode == CustomFolderBrowserMode.MultiAdd)
            {
                btnAction.Enabled = node != null && File.Exists(path);
            }
            else if (_mode == CustomFolderBrowserMode.SaveFile)
            {
                bool valid = node != null && (Directory.Exists(path) || File.Exists(path));
                bool hasName = !string.IsNullOrWhiteSpace(_txtFileName?.Text);
                btnAction.Enabled = valid && hasName;
            }
        }

        /// <summary>
        /// Empties the added files together with their crops and orientations, and paints every
        /// loaded node black again, so the same dialog instance can start a new selection.
        /// </summary>
        public void ClearSelectedFiles()
        {
            _selectedFiles.Clear();
            _cropsByFile.Clear();
            _orientationByFile.Clear(); 
            foreach (TreeNode node in treeFolders.Nodes)
                ResetNodeColor(node);
            treeFolders.Refresh();
        }

        private void ResetNodeColor(TreeNode node)
        {
            node.ForeColor = Color.Black;
            foreach (TreeNode child in node.Nodes)
                ResetNodeColor(child);
        }

        /// <summary>
        /// Returns the live list, not a copy: changing it changes the dialog's own state, and
        /// BeforeExpand reads it to mark nodes.
        /// </summary>
        public List<string> SelectedFiles => _selectedFiles;
        
        /// <summary>
        /// Written only by a SingleSelect confirmation.
        /// </summary>
        public RectangleF SelectedCropRect { get; private set; } = new RectangleF(0, 0, 1, 1);
        /// <summary>
        /// Both dictionaries are the live collections, keyed by the same paths as SelectedFiles;
        /// crops are fractions of image width and height, and orientations are true for landscape.
        /// </summary>
        public IDictionary<string, RectangleF> SelectedCrops => _cropsByFile;
        public IDictionary<string, bool> SelectedOrientations => _orientationByFile;
        public string SelectedPath => selectedPath;
        public bool OpenFileMode => _openFileMode;

        /// <summary>
        /// Null or an empty array is stored as null; BeforeExpand then lists no files, and MultiAdd
        /// accepts any extension. The filter applies to folders expanded after it is set.
        /// </summary>
        public string[] AllowedFileExtensions
        {
            get => _allowedFileExtensions;
            set => _allowedFileExtensions = (value == null || value.Length == 0) ? null : value;
        }

        /// <summary>
        /// The setter only toggles visibility; the preview content is filled on the next selection
        /// or mode change.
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

        private CustomFolderBrowserMode _mode;
        /// <summary>
        /// Every assignment applies the mode's buttons, strips and title again.
        /// </summary>
        public CustomFolderBrowserMode Mode
        {
            get => _mode;
            set
            {
                _mode = value;
                UpdateButtonsForMode();
            }
        }
        /// <summary>
        /// Passed to ShowScrollBar to hide both of the tree's native scroll bars.
        /// </summary>
        private const int SB_BOTH = 3;
        [DllImport("user32.dll")]
        private static extern int ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

        /// <summary>
        /// Picks the largest unit that keeps the number from 1024 upward out of range and
        /// truncates: 1536 bytes shows "1 КБ", and 5,000,000 bytes shows "4 МБ".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} Б";
            if (bytes < 1024 * 1024) return $"{bytes / 1024} КБ";
            if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024 * 1024)} МБ";
            return $"{bytes / (1024L * 1024 * 1024)} ГБ";
        }
        /// <summary>
        /// Returns where the bitmap is drawn inside the picture box, for the two SizeModes this
        /// form sets. In Zoom, a 300 by 300 box and a 600 by 400 image give scale 0.5, so the image
        /// is 300 by 200 at (0, 50). Any other mode is treated as centred at natural size, so 200
        /// by 150 in the same box lands at (50, 75). The result is empty when no image is loaded.
        /// </summary>
        RectangleF GetImageBoundsInPictureBox()
        {
            if (_previewImage == null || _previewBox == null)
                return RectangleF.Empty;

            int boxW = _previewBox.ClientSize.Width;
            int boxH = _previewBox.ClientSize.Height;
            int imgW = _previewImage.Width;
            int imgH = _previewImage.Height;

            if (_previewBox.SizeMode == PictureBoxSizeMode.Zoom)
            {
                float scale = Math.Min((float)boxW / imgW, (float)boxH / imgH);
                float w = imgW * scale;
                float h = imgH * scale;
                float x = (boxW - w) / 2f;
                float y = (boxH - h) / 2f;
                return new RectangleF(x, y, w, h);
            }
            else 
            {
                float x = (boxW - imgW) / 2f;
                float y = (boxH - imgH) / 2f;
                return new RectangleF(x, y, imgW, imgH);
            }
        }

        /// <summary>
        /// Turns a point in the picture box's client coordinates, as passed from mouse events, into
        /// image fractions clamped to 0..1. With the zoomed bounds above, (150, 100) gives (0.5,
        /// 0.25). A point left of the image gives x = 0, so drags past an edge pin to it.
        /// </summary>
        PointF ScreenToImagePercent(Point screen)
        {
            var bounds = GetImageBoundsInPictureBox();
            if (bounds.IsEmpty) return PointF.Empty;

            float px = (screen.X - bounds.X) / bounds.Width;
            float py = (screen.Y - bounds.Y) / bounds.Height;

            return new PointF(
                Math.Max(0, Math.Min(1, px)),
                Math.Max(0, Math.Min(1, py))
            );
        }

        /// <summary>
        /// Inverse of ScreenToImagePercent for a rectangle: (0.25, 0.25, 0.5, 0.5) over bounds (0,
        /// 50, 300, 200) gives (75, 100, 150, 100).
        /// </summary>
        RectangleF ImagePercentToScreenRect(RectangleF pct)
        {
            var bounds = GetImageBoundsInPictureBox();
            if (bounds.IsEmpty) return RectangleF.Empty;

            return new RectangleF(
                bounds.X + pct.X * bounds.Width,
                bounds.Y + pct.Y * bounds.Height,
                pct.Width * bounds.Width,
                pct.Height * bounds.Height
            );
        }

        /// <summary>
        /// What a crop drag changes: nothing, a new frame, the whole frame, or one of eight handles
        /// named by their position at the corners and side midpoints.
        /// </summary>
        enum CropDrag
        {
            None,
            NewArea,
            Move,
            HandleTL,
            HandleT,
            HandleTR,
            HandleR,
            HandleBR,
            HandleB,
            HandleBL,
            HandleL
        }
        /// <summary>
        /// Side length in pixels of the square handles, which are centred on the frame's corners
        /// and side midpoints; painting and hit-testing both use it.
        /// </summary>
        const int CROP_HANDLE_SIZE = 10;

        /// <summary>
        /// Decides what a press at the given point would drag, and a frame without size always
        /// starts a new area. Handles are tested first, corners and sides in a fixed order, so on a
        /// tiny frame with overlapping hit boxes the first handle listed wins. After that, the
        /// interior means Move and anything else means a new area. hs / 2 is integer division,
        /// giving 5 pixels on either side.
        /// </summary>
        CropDrag HitTestCrop(Point screen)
        {
            if (_cropRectPercent.Width <= 0 || _cropRectPercent.Height <= 0)
                return CropDrag.NewArea;

            var screenRect = ImagePercentToScreenRect(_cropRectPercent);
            int hs = CROP_HANDLE_SIZE;

            PointF[] hc = {
        new PointF(screenRect.Left, screenRect.Top),
        new PointF(screenRect.Left + screenRect.Width / 2, screenRect.Top),
        new PointF(screenRect.Right, screenRect.Top),
        new PointF(screenRect.Right, screenRect.Top + screenRect.Height / 2),
        new PointF(screenRect.Right, screenRect.Bottom),
        new PointF(screenRect.Left + screenRect.Width / 2, screenRect.Bottom),
        new PointF(screenRect.Left, screenRect.Bottom),
        new PointF(screenRect.Left, screenRect.Top + screenRect.Height / 2),
    };
            CropDrag[] drags = {
        CropDrag.HandleTL, CropDrag.HandleT, CropDrag.HandleTR, CropDrag.HandleR,
        CropDrag.HandleBR, CropDrag.HandleB, CropDrag.HandleBL, CropDrag.HandleL
    };

            for (int i = 0; i < hc.Length; i++)
            {
                var hr = new RectangleF(hc[i].X - hs / 2, hc[i].Y - hs / 2, hs, hs);
                if (hr.Contains(screen)) return drags[i];
            }

            // Внутри рамки — перемещение
            if (screenRect.Contains(screen)) return CropDrag.Move;

            // Снаружи — новая область
            return CropDrag.NewArea;
        }

        /// <summary>
        /// Draws the crop overlay only when cropping is on, an image is loaded and the frame has a
        /// size: a dark veil outside the frame, a blue border, dotted lines at the thirds, and
        /// eight white handles.
        /// </summary>
        private void PreviewBox_Paint(object sender, PaintEventArgs e)
        {
            if (!_enableCropMode) return;
            if (_previewImage == null) return;
            if (_cropRectPercent.Width <= 0 || _cropRectPercent.Height <= 0) return;

            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            RectangleF cropScreen = ImagePercentToScreenRect(_cropRectPercent);
            var imageBounds = GetImageBoundsInPictureBox();

            // Затемнение вокруг выделения
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                // With the Alternate fill mode, the area covered by both rectangles stays
                // unfilled, so the veil leaves a hole over the frame. Alpha 140 of 255 keeps the
                // image visible beneath it.
                path.AddRectangle(_previewBox.ClientRectangle);
                path.AddRectangle(cropScreen);
                path.FillMode = System.Drawing.Drawing2D.FillMode.Alternate;
                using (var fill = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
                    g.FillPath(fill, path);
            }

            // Рамка
            using (var pen = new Pen(Color.DeepSkyBlue, 2))
                g.DrawRectangle(pen, cropScreen.X, cropScreen.Y, cropScreen.Width, cropScreen.Height);

            // Линии третей
            using (var pen = new Pen(Color.FromArgb(120, 255, 255, 255), 1))
            {
                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                g.DrawLine(pen, cropScreen.Left + cropScreen.Width / 3, cropScreen.Top,
                            cropScreen.Left + cropScreen.Width / 3, cropScreen.Bottom);
                g.DrawLine(pen, cropScreen.Left + cropScreen.Width * 2 / 3, cropScreen.Top,
                            cropScreen.Left + cropScreen.Width * 2 / 3, cropScreen.Bottom);
                g.DrawLine(pen, cropScreen.Left, cropScreen.Top + cropScreen.Height / 3,
                            cropScreen.Right, cropScreen.Top + cropScreen.Height / 3);
                g.DrawLine(pen, cropScreen.Left, cropScreen.Top + cropScreen.Height * 2 / 3,
                            cropScreen.Right, cropScreen.Top + cropScreen.Height * 2 / 3);
            }

            // Хандлеры по углам и серединам сторон рамки
            PointF[] handleCenters = {
        new PointF(cropScreen.Left,  cropScreen.Top),
        new PointF(cropScreen.Left + cropScreen.Width / 2, cropScreen.Top),
        new PointF(cropScreen.Right, cropScreen.Top),
        new PointF(cropScreen.Right, cropScreen.Top + cropScreen.Height / 2),
        new PointF(cropScreen.Right, cropScreen.Bottom),
        new PointF(cropScreen.Left + cropScreen.Width / 2, cropScreen.Bottom),
        new PointF(cropScreen.Left, cropScreen.Bottom),
        new PointF(cropScreen.Left, cropScreen.Top + cropScreen.Height / 2),
    };

            int hs = CROP_HANDLE_SIZE;
            foreach (var c in handleCenters)
            {
                // Хандлер рисуется ровно по краю выделения (как в Windows)
                var hr = new RectangleF(c.X - hs / 2f, c.Y - hs / 2f, hs, hs);
                // Белый квадрат с синей обводкой
                g.FillRectangle(Brushes.White, hr);
                g.DrawRectangle(Pens.DeepSkyBlue, hr.X, hr.Y, hr.Width, hr.Height);
            }
        }
        /// <summary>
        /// Starts a drag: it takes the part that was hit, snapshots the pointer as image fractions
        /// along with the current frame, and captures the mouse so moves outside the picture box
        /// keep updating the frame.
        /// </summary>
        private void PreviewBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (!_enableCropMode || _previewImage == null) return;
            if (e.Button != MouseButtons.Left) return;

            _cropDrag = HitTestCrop(e.Location);
            _cropDragStart = ScreenToImagePercent(e.Location);
            _cropAtDragStart = _cropRectPercent;

            // Для NewArea — начинаем с точки старта, чтобы не было скачка
            if (_cropDrag == CropDrag.NewArea)
            {
                // A new area starts as a zero-size frame at the press point, and MouseMove grows
                // it from there.
                _cropRectPercent = new RectangleF(
                    _cropDragStart.X, _cropDragStart.Y, 0, 0);
            }

            _previewBox.Capture = true;
            _previewBox.Invalidate();
        }

        /// <summary>
        /// Without a drag, only the cursor is updated to show what a press would do. During a drag
        /// the frame is rebuilt from the MouseDown snapshot plus the pointer offset, clamped to
        /// 0..1 and kept at no less than 0.02 of each dimension.
        /// </summary>
        private void PreviewBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_enableCropMode || _previewImage == null) return;

            if (_cropDrag == CropDrag.None)
            {
                var hit = HitTestCrop(e.Location);
                _previewBox.Cursor = CursorForCropDrag(hit);
                return;
            }

            var now = ScreenToImagePercent(e.Location);
            float dx = now.X - _cropDragStart.X;
            float dy = now.Y - _cropDragStart.Y;

            RectangleF nr = _cropAtDragStart;
            float left = nr.Left, top = nr.Top, right = nr.Right, bottom = nr.Bottom;

            switch (_cropDrag)
            {
                case CropDrag.NewArea:
                    left = Math.Min(_cropDragStart.X, now.X);
                    top = Math.Min(_cropDragStart.Y, now.Y);
                    right = Math.Max(_cropDragStart.X, now.X);
                    bottom = Math.Max(_cropDragStart.Y, now.Y);
                    break;

                // Move shifts all four edges, then slides the frame back inside without changing
                // its size. For example, (0.6, 0.2, 0.3, 0.3) moved by dx 0.2 gives left 0.8 and
                // right 1.1, which becomes 0.7 to 1.0.
                case CropDrag.Move:
                    left = nr.Left + dx;
                    right = nr.Right + dx;
                    top = nr.Top + dy;
                    bottom = nr.Bottom + dy;
                    if (left < 0) { right -= left; left = 0; }
                    if (top < 0) { bottom -= top; top = 0; }
                    if (right > 1) { left -= (right - 1); right = 1; }
                    if (bottom > 1) { top -= (bottom - 1); bottom = 1; }
                    break;

                // Handles move only their own edges and may cross the opposite edge; the
                // minimum-size step below then rebuilds a thin frame from the moved edge.
                case CropDrag.HandleTL:
                    left += dx; top += dy;
                    break;
                case CropDrag.HandleT:
                    top += dy;
                    break;
                case CropDrag.HandleTR:
                    right += dx; top += dy;
                    break;
                case CropDrag.HandleR:
                    right += dx;
                    break;
                case CropDrag.HandleBR:
                    right += dx; bottom += dy;
                    break;
                case CropDrag.HandleB:
                    bottom += dy;
                    break;
                case CropDrag.HandleBL:
                    left += dx; bottom += dy;
                    break;
                case CropDrag.HandleL:
                    left += dx;
                    break;
            }

            // After clamping, a 2% minimum is enforced, first by pushing right or bottom outward
            // and then, if that edge is pinned at 1, by pulling left or top inward. With left at
            // 0.99, the right edge stops at 1.0, the width is still 0.01, and left becomes 0.98.
            left = Math.Max(0, Math.Min(1, left));
            top = Math.Max(0, Math.Min(1, top));
            right = Math.Max(0, Math.Min(1, right));
            bottom = Math.Max(0, Math.Min(1, bottom));

            // Минимальный размер
            if (right - left < 0.02f) { right = Math.Min(1, left + 0.02f); }
            if (bottom - top < 0.02f) { bottom = Math.Min(1, top + 0.02f); }
            if (right - left < 0.02f) { left = Math.Max(0, right - 0.02f); }
            if (bottom - top < 0.02f) { top = Math.Max(0, bottom - 0.02f); }

            _cropRectPercent = new RectangleF(left, top, right - left, bottom - top);
            _previewBox.Invalidate();
        }

        /// <summary>
        /// Ends a drag and releases capture. The frame is kept only in _cropRectPercent and reaches
        /// _cropsByFile or SelectedCropRect when the action button is pressed; previewing another
        /// file before that discards it.
        /// </summary>
        private void PreviewBox_MouseUp(object sender, MouseEventArgs e)
        {
            if (_cropDrag != CropDrag.None)
            {
                _cropDrag = CropDrag.None;
                _previewBox.Capture = false;
                _previewBox.Cursor = Cursors.Default;
                _previewBox.Invalidate();
            }
        }

        /// <summary>
        /// None and NewArea both show a cross cursor. Corner and side handles show the matching
        /// diagonal or straight resize cursor, and Move shows the four-way one.
        /// </summary>
        private Cursor CursorForCropDrag(CropDrag d)
        {
            switch (d)
            {
                case CropDrag.HandleTL:
                case CropDrag.HandleBR:
                    return Cursors.SizeNWSE;
                case CropDrag.HandleTR:
                case CropDrag.HandleBL:
                    return Cursors.SizeNESW;
                case CropDrag.HandleT:
                case CropDrag.HandleB:
                    return Cursors.SizeNS;
                case CropDrag.HandleR:
                case CropDrag.HandleL:
                    return Cursors.SizeWE;
                case CropDrag.Move:
                    return Cursors.SizeAll;
                default:
                    return Cursors.Cross;
            }
        }

        /// <summary>
        /// Acts only in MultiAdd: it sets the radio buttons to the orientation stored for the file,
        /// or to portrait when none is stored yet.
        /// </summary>
        private void SyncOrientationRadio(string path)
        {
            if (_rbPortrait == null || _rbLandscape == null) return;
            if (_mode != CustomFolderBrowserMode.MultiAdd) return;

            bool isLandscape = false;
            if (!string.IsNullOrEmpty(path))
                _orientationByFile.TryGetValue(path, out isLandscape);

            _rbLandscape.Checked = isLandscape;
            _rbPortrait.Checked = !isLandscape;
        }

    }
}
