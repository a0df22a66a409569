using PelsaTor.Forms;
using PelsaTor.Services.Converters;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Side panel listing the sub-folders and the .pdf, .dika, .txt and .csv files of one folder.
    /// A .txt or .csv is converted to a PDF beside it before FileSelected is raised, so the form
    /// opens it like any other PDF.
    /// </summary>
    public class FileExplorerPanel : UserControl
    {
        private static readonly string[] ShownExtensions = { ".pdf", ".dika", ".txt", ".csv" };
        private readonly IDocumentToPdfConverter[] _converters = { new TxtToPdfConverter(), new CsvToPdfConverter() };

        private TextBox _txtPath;
        private ListView _fileList;
        private ImageList _imageList;
        private ToolStripMenuItem _menuRename;
        private ToolStripMenuItem _menuDelete;
        private string _currentFolder;

        /// <summary>
        /// Raised with the path of the PDF or .dika to open.
        /// </summary>
        public event EventHandler<string> FileSelected;
        /// <summary>
        /// Raised with the new path after a .dika was renamed.
        /// </summary>
        public event EventHandler<string> ProjectRenamed;
        /// <summary>
        /// Raised with the path of a file after it was deleted.
        /// </summary>
        public event EventHandler<string> FileDeleted;

        public FileExplorerPanel()
        {
            InitializeComponent();
            string projectsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PelsaTor");
            Directory.CreateDirectory(projectsFolder);
            SetCurrentFolder(projectsFolder);
            // Projects written while the panel was hidden show up when it is shown again.
            VisibleChanged += (s, e) => { if (Visible) SetCurrentFolder(_currentFolder); };
        }

        private void InitializeComponent()
        {
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Padding = new Padding(5);

            _imageList = new ImageList { ImageSize = new Size(20, 20), ColorDepth = ColorDepth.Depth32Bit };
            _imageList.Images.Add("folder", Properties.Resources.folder_file);
            _imageList.Images.Add("pdf", Properties.Resources.file_pdf);
            _imageList.Images.Add("dika", new Icon(Properties.Resources.dika_icon, new Size(20, 20)).ToBitmap());
            _imageList.Images.Add("txt", Properties.Resources.txt_file);
            _imageList.Images.Add("csv", Properties.Resources.csv_file);

            var titleLabel = new Label
            {
                Text = "ПРОВОДНИК",
                Dock = DockStyle.Top,
                Height = 35,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };

            var pathPanel = new Panel { Dock = DockStyle.Top, Height = 30 };
            var btnUp = CreateButton("Вверх", Color.FromArgb(128, 128, 128));
            btnUp.Dock = DockStyle.Right;
            btnUp.Width = 70;
            btnUp.Click += (s, e) =>
            {
                var parent = Directory.GetParent(_currentFolder);
                if (parent != null) Navigate(parent.FullName);
            };
            _txtPath = new TextBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9F)
            };
            // Enter in the path box goes to the typed folder; an unknown folder restores the box.
            _txtPath.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                if (Directory.Exists(_txtPath.Text)) Navigate(_txtPath.Text);
                else _txtPath.Text = _currentFolder;
            };
            pathPanel.Controls.Add(_txtPath);
            pathPanel.Controls.Add(btnUp);

            var btnOpen = CreateButton("Открыть", Color.FromArgb(212, 12, 12));
            btnOpen.Dock = DockStyle.Bottom;
            btnOpen.Height = 32;
            btnOpen.Click += (s, e) => OpenSelected();

            _fileList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HeaderStyle = ColumnHeaderStyle.None,
                HideSelection = false,
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F),
                BorderStyle = BorderStyle.None,
                SmallImageList = _imageList
            };
            _fileList.Columns.Add("", 260);
            _fileList.Resize += (s, e) => _fileList.Columns[0].Width = Math.Max(50, _fileList.ClientSize.Width - 4);
            // Double-click and Enter both activate the selected item.
            _fileList.ItemActivate += (s, e) => OpenSelected();

            _menuRename = new ToolStripMenuItem("Переименовать", null, (s, e) => RenameSelected());
            _menuDelete = new ToolStripMenuItem("Удалить", null, (s, e) => DeleteSelected());
            var menu = new ContextMenuStrip();
            menu.Items.Add(new ToolStripMenuItem("Открыть", null, (s, e) => OpenSelected()));
            menu.Items.Add(_menuRename);
            menu.Items.Add(_menuDelete);
            // Renaming is offered for projects only; folders can be neither renamed nor deleted.
            menu.Opening += (s, e) =>
            {
                string path = SelectedPath();
                e.Cancel = path == null;
                _menuRename.Enabled = path != null && Path.GetExtension(path).ToLowerInvariant() == ".dika";
                _menuDelete.Enabled = path != null && File.Exists(path);
            };
            _fileList.ContextMenuStrip = menu;

            // The list is added first so it fills only the space the docked bars leave.
            this.Controls.Add(_fileList);
            this.Controls.Add(btnOpen);
            this.Controls.Add(pathPanel);
            this.Controls.Add(titleLabel);
        }

        private static Button CreateButton(string text, Color backColor)
        {
            return new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = backColor,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(90, 90, 90) },
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Lists the folder: sub-folders first, then the shown file types, each sorted by name.
        /// Reading the folder happens before anything changes, so a folder that cannot be read
        /// throws and leaves the panel as it was.
        /// </summary>
        public void SetCurrentFolder(string folder)
        {
            var dirs = Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
            var files = Directory.GetFiles(folder)
                .Where(f => ShownExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();

            _currentFolder = folder;
            _txtPath.Text = folder;
            _fileList.BeginUpdate();
            _fileList.Items.Clear();
            foreach (string dir in dirs)
                _fileList.Items.Add(new ListViewItem(Path.GetFileName(dir), "folder") { Tag = dir });
            foreach (string file in files)
                _fileList.Items.Add(new ListViewItem(Path.GetFileName(file), Path.GetExtension(file).ToLowerInvariant().TrimStart('.')) { Tag = file });
            _fileList.EndUpdate();
        }

        /// <summary>
        /// Raises FileSelected for the file. A .txt or .csv is first converted into a PDF beside
        /// it; an existing PDF of that name is never overwritten, the new one gets " (1)", " (2)"…
        /// </summary>
        public void OpenFile(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            var converter = _converters.FirstOrDefault(c => c.IsAvailable && c.SupportedExtensions.Contains(ext));
            if (converter != null)
            {
                string pdfPath = FreePdfPath(path);
                try
                {
                    converter.ConvertToPdf(path, pdfPath);
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show("Ошибка конвертации в PDF: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                SetCurrentFolder(_currentFolder);
                path = pdfPath;
            }
            FileSelected?.Invoke(this, path);
        }

        /// <summary>
        /// Renames a .dika to newName (the extension is added when missing) in the same folder
        /// and returns the new path.
        /// </summary>
        public string RenameProject(string path, string newName)
        {
            if (!newName.EndsWith(".dika", StringComparison.OrdinalIgnoreCase)) newName += ".dika";
            string newPath = Path.Combine(Path.GetDirectoryName(path), newName);
            File.Move(path, newPath);
            SetCurrentFolder(_currentFolder);
            ProjectRenamed?.Invoke(this, newPath);
            return newPath;
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
            SetCurrentFolder(_currentFolder);
            FileDeleted?.Invoke(this, path);
        }

        private static string FreePdfPath(string sourcePath)
        {
            string folder = Path.GetDirectoryName(sourcePath);
            string baseName = Path.GetFileNameWithoutExtension(sourcePath);
            string pdfPath = Path.Combine(folder, baseName + ".pdf");
            for (int i = 1; File.Exists(pdfPath); i++)
                pdfPath = Path.Combine(folder, $"{baseName} ({i}).pdf");
            return pdfPath;
        }

        private string SelectedPath()
        {
            return _fileList.SelectedItems.Count > 0 ? _fileList.SelectedItems[0].Tag as string : null;
        }

        private void Navigate(string folder)
        {
            try
            {
                SetCurrentFolder(folder);
            }
            catch (Exception ex)
            {
                _txtPath.Text = _currentFolder;
                CustomMessageBox.Show("Не удалось открыть папку: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenSelected()
        {
            string path = SelectedPath();
            if (path == null) return;
            if (Directory.Exists(path)) Navigate(path);
            else OpenFile(path);
        }

        private void RenameSelected()
        {
            string path = SelectedPath();
            if (path == null) return;
            string oldName = Path.GetFileNameWithoutExtension(path);
            string newName = InputDialog.Show("Переименование", "Новое имя проекта:", oldName);
            if (string.IsNullOrWhiteSpace(newName) || newName.Trim() == oldName) return;
            try
            {
                RenameProject(path, newName.Trim());
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Не удалось переименовать: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void DeleteSelected()
        {
            string path = SelectedPath();
            if (path == null) return;
            if (CustomMessageBox.Show($"Удалить файл '{Path.GetFileName(path)}'?", "Подтверждение",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                DeleteFile(path);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Не удалось удалить файл: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
