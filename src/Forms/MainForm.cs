/*
 * Runs the editor's main window: a document viewer fills the client area, a toolbar of mode
 * buttons runs across the top, and a panel on the right shows one tool or settings panel at a
 * time. Toolbar clicks and viewer events set the current side-panel mode, uncheck every mode
 * button, check the matching one, and then make only that mode's panel visible. Opening a PDF
 * first converts it into a project file in a per-user projects folder. Loading a project replaces
 * the viewer with a new instance, rewires its events and hands it to every panel. Printing,
 * export, the merge panel and splitting require a valid cached license expiry date, which an
 * hourly timer refreshes, and a background check compares the assembly version with a server
 * version line at most once a day.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelsaTor.Controls;
using PelsaTor.Forms;
using PelsaTor.Helpers;
using PelsaTor.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using System.Diagnostics;
using PelsaTor.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PelsaTor.Properties;

namespace PelsaTor.Forms
{
    /// <summary>
    /// Holds every toolbar button and side panel in fields that live as long as the form. The
    /// viewer in _pdfViewer is the one part that gets swapped out, so handlers read that field when
    /// they run instead of keeping a viewer of their own.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// LoadProjectAsync and ReplaceWithEmptyViewer replace this instance, so over the form's
        /// life the field can refer to several different viewer objects, one after another.
        /// </summary>
        private PdfViewer _pdfViewer;
        private MenuStrip _menuStrip;

        /// <summary>
        /// Gives other forms and panels the viewer that is current at the moment of the call; after
        /// a project load this is a different object.
        /// </summary>
        public PdfViewer CurrentPdfViewer => _pdfViewer;

        /// <summary>
        /// Enabled or disabled from the current page's history by UpdateUndoRedoButtons.
        /// </summary>
        private ToolStripButton _btnUndo;
        private ToolStripButton _btnRedo;

        /// <summary>
        /// Refers to the same button object as _btnRichTextMode, because SetupMenuAndToolbar
        /// assigns the one button to both fields. The editor-opening code uses this name and the
        /// mode-switching code uses the other.
        /// </summary>
        private ToolStripButton _richTextEditorButton;
        private ToolStripButton _btnThumbnailsMode;
        private ToolStripButton _btnRichTextMode;
        private ToolStripButton _btnPageLayoutMode;
        private ToolStripButton _btnHomeMode;

        private Panel _sidePanel;
        /// <summary>
        /// Home panel. It hosts new-project, print, export and exit requests, the encryption
        /// password fields, and the settings that drive toolbar visibility.
        /// </summary>
        private StartPanel _startPanel;
        private ThumbnailsPanel _thumbnailsPanel;
        private RichTextEditorPanel _richTextEditorPanel;
        private PageLayoutPanel _pageLayoutPanel;
        /// <summary>
        /// Floating formula editors. They are created on first use by their toggle methods, placed
        /// over the form instead of inside the side panel, and rebound to each new document.
        /// </summary>
        private ProLormedexTextBox _formulaEditor;
        private ProLormedexChemTextBox _chemFormulaEditor;
        private PenSettingsPanel _penSettingsPanel;
        private FileExplorerPanel _fileExplorerPanel;
        private ToolStripButton _btnFileExplorerMode;

        /// <summary>
        /// Selected side-panel mode. Every switch method writes it before calling
        /// UpdateSidePanelContent, which shows only the matching panel. InitializeSidePanel
        /// overwrites this starting value with Start.
        /// </summary>
        private SidePanelMode _currentSidePanelMode = SidePanelMode.FileExplorer;
        private ToolStripButton _btnPenMode;
        private ToolStripButton _btnGridToggle;
        private GridSettingsPanel _gridSettingsPanel;
        private ShapeSettingsPanel _shapeSettingsPanel;
        private ToolStripButton _btnShapeMode;
        private LineSettingsPanel _lineSettingsPanel;
        private ToolStripButton _btnLineMode;
        private ToolStripButton _btnHighlightMode;
        private HighlightSettingsPanel _highlightSettingsPanel;
        private ToolStripButton _btnImageMode;
        private ImageSettingsPanel _imageSettingsPanel;
        private ToolStripButton _btnMergePdf;
        private ToolStripButton _btnSplitPdf;
        private ToolStripButton _btnFormulaMode;
        private ToolStripButton _btnChemFormulaMode;
        private HistoryPanel _historyPanel;
        private ToolStripButton _btnHistoryMode;
        private ToolStripButton _btnNote;
        /// <summary>
        /// Current page number in the side panel's navigation strip. Clicking it opens the page
        /// manager.
        /// </summary>
        private ToolStripButton _currentPageBtn;
        private ToolStripLabel _totalPagesLabel;
        private PageManagerPanel _pageManagerPanel;
        private CommentsPanel _commentsPanel;
        private OcrPanel _ocrPanel;
        private ToolStripButton _btnOcrMode;
        private WatermarkSettingsPanel _watermarkSettingsPanel;
        private ImageFormatPanel _imageFormatPanel;
        private ToolStripButton _btnWatermarkMode;
        private AnnotationPositionPanel _annotationPositionPanel;
        private OcrZonePanel _ocrZonePanel;
        private ToolStripButton _btnFullPageOcr;
        private ToolStripButton _btnOcrZoneMode;
        /// <summary>
        /// Set while a new project is being built, so a second new-project request that arrives
        /// during the awaits returns at once instead of creating a second project.
        /// </summary>
        private bool _isCreatingProject = false;
        /// <summary>
        /// The loading dialog currently open, or null. ShowLoadingIndicator reuses it and
        /// HideLoadingIndicator closes it.
        /// </summary>
        private LoadingDialog _loadingDialog;
        private MergeFilesPanel _mergeFilesPanel;
        private TableEditorPanel _tableEditorPanel;
        private ToolStripButton _btnTableMode;
        /// <summary>
        /// Id of the table annotation the table editor is bound to. While set, applying table data
        /// updates that table. While null, applying inserts a new table at the last click position.
        /// </summary>
        private string _editingTableId = null;
        private ToolStripButton _btnChatAIMode;
        private ChatAIPanel _chatAIPanel;
        private ToolStripButton _btnLicense;
        /// <summary>
        /// Normal and grayed pairs for the output-related icons, prepared once, so
        /// UpdatePdfOutputButtons can swap images on every license change without loading files
        /// again.
        /// </summary>
        private Image _iconMergeNormal;
        private Image _iconMergeGray;
        private Image _iconSplitNormal;
        private Image _iconSplitGray;
        private Image _iconPrintNormal;
        private Image _iconPrintGray;
        private Image _iconExportNormal;
        private Image _iconExportGray;
        /// <summary>
        /// WinForms timer that raises Tick on the UI thread every hour to refresh the license
        /// status online; see LicensePeriodicTickAsync.
        /// </summary>
        private System.Windows.Forms.Timer _licenseTimer;
        public PelsaTor.Helpers.LicenseStatus InitialLicenseStatus { get; set; }
        /// <summary>
        /// Second guard for the one-time startup license reminder in MainForm_Shown_FirstCheck.
        /// </summary>
        private bool _licenseDialogWasShownOnStartup = false;

        /// <summary>
        /// Version of the executing assembly as text, or 0.0.0 when the assembly has no version. It
        /// feeds both the update check's User-Agent header and the version comparison.
        /// </summary>
        private static string CurrentVersion =>
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";

        /// <summary>
        /// Дата последнего показа напоминания об истечении. Нужна, чтобы не
        /// спамить пользователя каждый час периодического таймера.
        /// </summary>
        private DateTime _lastReminderDate = DateTime.MinValue;

        /// <summary>
        /// Builds things in dependency order: the viewer first, then the toolbar and side panel
        /// that use it, then the cached license state applied to the new buttons. Shown handlers
        /// run in the order they are added: the license reminder, the background update check,
        /// then, if a file was named on the command line, opening that file.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            // Gives the user a chance to save unsaved edits, or to stay, before the window closes.
            this.FormClosing += MainForm_FormClosing;
            // Creates the toolbar and, at its end, the side panel. Both must exist before the
            // license UI update that follows, because it recolors their buttons.
            SetupMenuAndToolbar();

            // ---- УИ: применить статус из кэша (без сетевых запросов) ----
            UpdateLicenseUi();

            // ---- Напоминание о лицензии: один раз после отображения главной формы ----
            this.Shown += MainForm_Shown_FirstCheck;

            // ---- Проверка обновлений в фоновом потоке ----
            this.Shown += (s, e) =>
            {
                // Runs on a thread-pool thread so the network request never blocks the message
                // loop. CheckForUpdates sends its dialog back to the UI thread itself.
                System.Threading.Tasks.Task.Run(() => CheckForUpdates());
            };

            // ---- ОНЛАЙН-ПРОВЕРКА: периодически раз в час ----
            _licenseTimer = new System.Windows.Forms.Timer { Interval = 3600000 }; // 1 час
            // The WinForms timer raises Tick on the UI thread, and the await resumes on that
            // thread. So UpdateLicenseUi, called after the refresh, works with controls from their
            // own thread.
            _licenseTimer.Tick += async (s, e) =>
            {
                await LicensePeriodicTickAsync();
            };
            // The first tick comes an hour after start-up. Until then the UI shows only the cached
            // state applied above.
            _licenseTimer.Start();

            // Загружаем настройки для _pdfViewer
            if (_pdfViewer != null)
            {
                var settings = _pdfViewer.GetSettings();
                if (settings == null)
                {
                    settings = PelsaTor.Models.Settings.Load();
                }
                // Подключаем события к _pdfViewer
                AttachPdfViewerEvents(_pdfViewer);
            }

            // GetCommandLineArgs puts the executable path at index 0, so args[1] is the first real
            // argument, for example a file the shell passes when a document is opened with this
            // program. Only that argument is read, and only the .dika and .pdf extensions,
            // compared in lower case, are acted on.
            var args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                string filePath = args[1];
                string ext = Path.GetExtension(filePath).ToLower();
                if (ext == ".dika")
                {
                    // Opening waits for Shown so the form is on screen before any dialogs from the
                    // load appear. A project file loads straight into the existing viewer, without
                    // the viewer replacement that LoadProjectAsync performs.
                    this.Shown += (s, e) => _pdfViewer?.LoadFromDika(filePath);
                }
                else if (ext == ".pdf")
                {
                    // A PDF maps to a project with the same base name in a folder under the user's
                    // documents, created if missing. For example, report.pdf maps to report.dika
                    // in that folder.
                    this.Shown += (s, e) =>
                    {
                        string projectsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PelsaTor");
                        Directory.CreateDirectory(projectsFolder);
                        string baseName = Path.GetFileNameWithoutExtension(filePath);
                        string dikaPath = Path.Combine(projectsFolder, baseName + ".dika");
                        string password = null;
                        // The password is asked for before checking for an existing project, so an
                        // encrypted PDF prompts even when the user then chooses to open the saved
                        // project. Closing the prompt returns null, which cancels the whole open.
                        if (PdfRenderer.RequiresPassword(filePath))
                        {
                            password = PasswordPromptDialog.Prompt(this, Path.GetFileName(filePath));
                            if (password == null) return;
                        }
                        // When a project already exists, the user chooses: Yes loads it with its
                        // earlier changes, No converts the PDF again over it, and Cancel stops.
                        if (File.Exists(dikaPath))
                        {
                            var result = CustomMessageBox.Show(
                                $"Для документа '{Path.GetFileName(filePath)}' уже есть файл проекта.\n" +
                                "Что вы хотите сделать?\n\n" +
                                "Да – открыть существующий проект\n(с сохраннением ранее сделанных изменений)\n" +
                                "Нет – создать новый проект (перезаписать существующий)\n" +
                                "Отмена – отменить открытие",
                                "Файл проекта существует",
                                MessageBoxButtons.YesNoCancel,
                                MessageBoxIcon.Question);

                            if (result == DialogResult.Cancel)
                            {
                                return;
                            }
                            else if (result == DialogResult.Yes)
                            {
                                _pdfViewer?.LoadFromDika(dikaPath);
                            }
                            else
                            {
                                // Converting overwrites the existing project. Loading happens only
                                // if the project file exists afterwards, so a conversion that
                                // writes nothing leaves the viewer unchanged.
                                PdfViewer.ConvertPdfToDika(filePath, dikaPath, password);
                                if (File.Exists(dikaPath))
                                {
                                    _pdfViewer?.LoadFromDika(dikaPath);
                                }
                            }
                        }
                        else
                        {
                            // With no existing project there is nothing to ask, and the PDF is
                            // converted straight away with the password collected above.
                            PdfViewer.ConvertPdfToDika(filePath, dikaPath, password);
                            if (File.Exists(dikaPath))
                            {
                                _pdfViewer?.LoadFromDika(dikaPath);
                            }
                        }
                    };
                }
            }
        }

        /// <summary>
        /// Sets the window's title, maximized state and icon, falling back to the system
        /// application icon if the resource can't be loaded. Creates the first viewer and
        /// subscribes its text-edit, document-loaded and page-changed events. The text-edit handler
        /// uses _richTextEditorPanel, which InitializeSidePanel creates later during construction,
        /// before any document can raise that event.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "PelsaTor - Редактор PDF";
            this.WindowState = FormWindowState.Maximized;

            try
            {
                this.Icon = PelsaTor.Properties.Resources.app;
            }
            catch
            {
                this.Icon = System.Drawing.SystemIcons.Application;
            }

            _pdfViewer = new PdfViewer { Dock = DockStyle.Fill };
            _pdfViewer.EditTextRequested += (s, e) =>
            {
                _richTextEditorPanel.EnterEditMode(e.Annotation, e.Settings, e.FullText);
                SwitchToRichTextMode(s, e);
            };

            _pdfViewer.DocumentLoaded += PdfViewer_DocumentLoaded;
            _pdfViewer.PageChanged += PdfViewer_PageChanged;
            this.Controls.Add(_pdfViewer);
        }

        /// <summary>
        /// A document without unsaved changes closes without asking. Cancel keeps the window open.
        /// Yes also keeps it open when saving fails or the Save As dialog is dismissed. No closes
        /// and discards the edits.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_pdfViewer == null || !_pdfViewer.IsModified)
                return;

            var result = CustomMessageBox.Show(
                "Сохранить изменения перед выходом?",
                "Сохранение",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);

            if (result == DialogResult.Cancel)
            {
                e.Cancel = true;
            }
            else if (result == DialogResult.Yes)
            {
                if (!SaveCurrentProject())
                    e.Cancel = true;
            }
        }

        /// <summary>
        /// Builds the top toolbar; items appear in the order they are added. Icons are 30x30 images
        /// from IconHelper, and CreateIconButton falls back to a text button for any icon that
        /// fails to load. The method ends by applying visibility settings and then building the
        /// side panel, whose setup checks and unchecks these buttons, so the buttons must already
        /// exist.
        /// </summary>
        private void SetupMenuAndToolbar()
        {
            var menu = new MenuStrip();
            menu.Dock = DockStyle.Top;
            menu.Height = 40;
            menu.ShowItemToolTips = true;
            menu.BackColor = Color.FromArgb(128, 128, 128);

            // Icons for the toolbar buttons. Each one is loaded here and passed to
            // CreateIconButton below.
            var homeIcon = IconHelper.LoadIcon("home.png", 30, 30);
            var saveIcon = IconHelper.LoadIcon("content_save.png", 30, 30);
            var highlightIcon = IconHelper.LoadIcon("highlight.png", 30, 30);
            var shapeIcon = IconHelper.LoadIcon("shape.png", 30, 30);
            var lineIcon = IconHelper.LoadIcon("line.png", 30, 30);
            var noteIcon = IconHelper.LoadIcon("note.png", 30, 30);
            var gridIcon = IconHelper.LoadIcon("grid.png", 30, 30);
            var undoIcon = IconHelper.LoadIcon("undo.png", 30, 30);
            var redoIcon = IconHelper.LoadIcon("redo.png", 30, 30);
            var imageIcon = IconHelper.LoadIcon("image.png", 30, 30);
            var thumbnailsIcon = IconHelper.LoadIcon("thumbnails.png", 30, 30);
            var richTextIcon = IconHelper.LoadIcon("richtext.png", 30, 30);
            var layoutIcon = IconHelper.LoadIcon("layout.png", 30, 30);
            var fileExplorerIcon = IconHelper.LoadIcon("folder_open.png", 30, 30);
            var penIcon = IconHelper.LoadIcon("pencil.png", 30, 30);
            var ocrIcon = IconHelper.LoadIcon("search.png", 30, 30);
            var watermarkIcon = IconHelper.LoadIcon("watermark.png", 30, 30);
            var ocrFullPageIcon = IconHelper.LoadIcon("ocr.png", 30, 30);
            var ocrZoneIcon = IconHelper.LoadIcon("text_search.png", 30, 30);
            var currTextIcon = IconHelper.LoadIcon("Find_and_Replace.png", 30, 30);
            var mergeIcon = IconHelper.LoadIcon("document_plus.png", 30, 30);
            var splitIcon = IconHelper.LoadIcon("divide.png", 30, 30);
            var historyIcon = IconHelper.LoadIcon("history.png", 30, 30);
            var formulaIcon = IconHelper.LoadIcon("formulas.png", 30, 30);
            var chemIcon = IconHelper.LoadIcon("chemistry.png", 30, 30);
            var tableIcon = IconHelper.LoadIcon("table.png", 30, 30);
            var chatAIIcon = IconHelper.LoadIcon("memory_ai.png", 30, 30);
            var licenseIcon = IconHelper.LoadIcon("license.png", 30, 30);

            // глобал для подсветки иконок печати/экспорта-сайдбара
            _iconMergeNormal = IconHelper.LoadIcon("document_plus.png", 30, 30);
            // ToDisabled makes the grayed image from the normal one. The merge and split buttons
            // here, and the start panel's print and export buttons, switch between these pairs.
            _iconMergeGray = IconHelper.ToDisabled(_iconMergeNormal, 0.35f);
            _iconSplitNormal = IconHelper.LoadIcon("divide.png", 30, 30);
            _iconSplitGray = IconHelper.ToDisabled(_iconSplitNormal, 0.35f);
            _iconPrintNormal = IconHelper.LoadIcon("printer.png", 30, 30);
            _iconPrintGray = IconHelper.ToDisabled(_iconPrintNormal, 0.35f);
            _iconExportNormal = IconHelper.LoadIcon("export_pdf.png", 30, 30);
            _iconExportGray = IconHelper.ToDisabled(_iconExportNormal, 0.35f);

            // CheckOnClick makes the button toggle its Checked state before Click is raised. A
            // switch handler therefore finds its button already checked, and it clears the check
            // itself when it refuses to switch.
            _btnHomeMode = CreateIconButton("", homeIcon, SwitchToStartMode, "Главная");
            _btnHomeMode.CheckOnClick = true;
            menu.Items.Add(_btnHomeMode);

            // ---- Кнопка лицензии в тулбаре ----
            _btnLicense = CreateIconButton("", licenseIcon,
                (s, e) => { ShowLicenseDialog(); },
                "Лицензия");
            // The license button runs an action rather than selecting a mode, so it never gets the
            // red checked frame. Its own Paint handler draws a frame whose color comes from the
            // cached expiry date.
            _btnLicense.CheckOnClick = false;

            // Кастомное рисование с цветной рамкой
            _btnLicense.Paint += (s, e) =>
            {
                var sender = s as ToolStripButton;
                if (sender == null) return;
                // The color is worked out again from the cache on every repaint, which is why
                // UpdateLicenseUi only has to call Invalidate.
                using (var pen = new Pen(GetLicenseStatusColor(), 3))
                {
                    e.Graphics.DrawRectangle(pen, 1, 1, sender.Width - 3, sender.Height - 3);
                }
            };

            menu.Items.Add(_btnLicense);

            // Save goes through SaveCurrentProject, which does nothing when there are no unsaved
            // changes. Only this explicit save shows a success message.
            var saveBtn = CreateIconButton("", saveIcon, (s, e) => SaveCurrentProject(showSuccessMessage: true), "Сохранить проект");
            saveBtn.CheckOnClick = false;
            menu.Items.Add(saveBtn);

            _btnFileExplorerMode = CreateIconButton("", fileExplorerIcon, SwitchToFileExplorerMode, "Проводник PDF");
            _btnFileExplorerMode.CheckOnClick = true;
            menu.Items.Add(_btnFileExplorerMode);

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripSeparator());

            // Undo and Redo act only on the current page's history, not the whole document's.
            _btnUndo = CreateIconButton("", undoIcon, Undo, "Отменить (Ctrl+Z)");
            menu.Items.Add(_btnUndo);

            _btnRedo = CreateIconButton("", redoIcon, Redo, "Повторить (Ctrl+Y)");
            menu.Items.Add(_btnRedo);

            menu.Items.Add(new ToolStripSeparator());

            var btnPen = CreateIconButton("", penIcon, SwitchToPenMode, "Настройки карандаша");
            btnPen.CheckOnClick = true;
            _btnPenMode = btnPen;
            menu.Items.Add(btnPen);

            _btnShapeMode = CreateIconButton("", shapeIcon, SwitchToShapeSettings, "Настройки фигур");
            _btnShapeMode.CheckOnClick = true;
            menu.Items.Add(_btnShapeMode);

            // This button and the grid button carry text that is shown only if their icon fails to
            // load.
            _btnLineMode = CreateIconButton("Линия", lineIcon, SwitchToLineSettings, "Настройки линии");
            _btnLineMode.CheckOnClick = true;
            menu.Items.Add(_btnLineMode);

            _btnHighlightMode = CreateIconButton("", highlightIcon, SwitchToHighlightSettings, "Настройки выделения");
            _btnHighlightMode.CheckOnClick = true;
            menu.Items.Add(_btnHighlightMode);

            _btnImageMode = CreateIconButton("", imageIcon, SwitchToImageSettings, "Вставка изображения");
            _btnImageMode.CheckOnClick = true;
            menu.Items.Add(_btnImageMode);

            // Not a toggle. AddNote checks the button through SwitchToCommentsMode.
            _btnNote = CreateIconButton("Метка", noteIcon, AddNote, "Добавить комментарий");
            _btnNote.CheckOnClick = false;
            menu.Items.Add(_btnNote);

            _btnWatermarkMode = CreateIconButton("", watermarkIcon, SwitchToWatermarkSettings, "Водяной знак");
            _btnWatermarkMode.CheckOnClick = true;
            menu.Items.Add(_btnWatermarkMode);

            menu.Items.Add(new ToolStripSeparator());

            // Plain action button. OpenRichTextEditor closes any floating formula editor and then
            // selects the rich-text mode, which checks this same object as _btnRichTextMode.
            _richTextEditorButton = CreateIconButton("", richTextIcon, OpenRichTextEditor, "Редактор текста");
            _richTextEditorButton.CheckOnClick = false;
            menu.Items.Add(_richTextEditorButton);
            _btnRichTextMode = _richTextEditorButton;

            _btnOcrMode = CreateIconButton("", ocrIcon, SwitchToOcrMode, "Поиск текста на странице");
            _btnOcrMode.CheckOnClick = true;
            menu.Items.Add(_btnOcrMode);

            // Full-page scanning is handed to the zone panel and awaited without changing the side
            // panel. The handler is async, so the toolbar stays responsive while the scan runs.
            _btnFullPageOcr = CreateIconButton("", ocrFullPageIcon, async (s, e) =>
            {
                if (_ocrZonePanel != null) await _ocrZonePanel.ScanFullPageAsync();
            }, "Сканирование текста на всей странице");
            menu.Items.Add(_btnFullPageOcr);

            // Opens the zone correction panel. Unlike the scan button before it, this is a mode
            // button that stays checked while its panel is shown.
            _btnOcrZoneMode = CreateIconButton("", currTextIcon, (s, e) => SwitchToOcrZonePanel(), "Исправление/Замена текста");
            _btnOcrZoneMode.CheckOnClick = true;
            menu.Items.Add(_btnOcrZoneMode);

            menu.Items.Add(new ToolStripSeparator());

            _btnPageLayoutMode = CreateIconButton("", layoutIcon, SwitchToPageLayoutMode, "Разметка страницы, Колонтитулы");
            _btnPageLayoutMode.CheckOnClick = true;
            menu.Items.Add(_btnPageLayoutMode);

            // Not CheckOnClick. SwitchToGridSettings checks it itself.
            _btnGridToggle = CreateIconButton("Сетка", gridIcon, SwitchToGridSettings, "Настройки сетки");
            menu.Items.Add(_btnGridToggle);

            _btnThumbnailsMode = CreateIconButton("", thumbnailsIcon, SwitchToThumbnailsMode, "Страницы документа");
            _btnThumbnailsMode.CheckOnClick = true;
            // Starts checked, but InitializeSidePanel later unchecks it and selects Home.
            _btnThumbnailsMode.Checked = true;
            menu.Items.Add(_btnThumbnailsMode);

            // Not CheckOnClick. ShowHistory checks it after rebuilding the history panel.
            _btnHistoryMode = CreateIconButton("", historyIcon, ShowHistory, "История изменений");
            menu.Items.Add(_btnHistoryMode);

            menu.Items.Add(new ToolStripSeparator());
            // Merge opens a side panel rather than a dialog. The license check is in
            // SwitchToMergeMode.
            _btnMergePdf = CreateIconButton("", mergeIcon, (s, e) => SwitchToMergeMode(), "Объединить PDF файлы");
            _btnMergePdf.CheckOnClick = false;
            menu.Items.Add(_btnMergePdf);

            // Splitting runs straight from the click through SplitPdfIntoGroups, with no mode
            // change.
            _btnSplitPdf = CreateIconButton("", splitIcon, SplitPdfIntoGroups, "Разбить PDF на отдельные файлы");
            _btnSplitPdf.CheckOnClick = false;
            menu.Items.Add(_btnSplitPdf);

            menu.Items.Add(new ToolStripSeparator());

            // The chat mode is the one mode that keeps the viewer's OCR selection mode active; see
            // UpdateSidePanelContent.
            _btnChatAIMode = CreateIconButton("", chatAIIcon, SwitchToChatAIMode, "Чат AI");
            _btnChatAIMode.CheckOnClick = true;
            menu.Items.Add(_btnChatAIMode);

            _btnTableMode = CreateIconButton("", tableIcon, SwitchToTableMode, "Вставить таблицу");
            _btnTableMode.CheckOnClick = true;
            menu.Items.Add(_btnTableMode);

            // UpdateToolbarButtons always hides the two formula buttons, even though they are
            // built and wired here.
            _btnFormulaMode = CreateIconButton("", formulaIcon, (s, e) => ToggleFormulaMode(s, e), "Редактор математической формулы");
            _btnFormulaMode.CheckOnClick = true;
            menu.Items.Add(_btnFormulaMode);

            _btnChemFormulaMode = CreateIconButton("", chemIcon, (s, e) => ToggleChemFormulaMode(s, e), "Редактор химической формулы");
            _btnChemFormulaMode.CheckOnClick = true;
            menu.Items.Add(_btnChemFormulaMode);

            // KeyPreview lets the form see Ctrl+Z and Ctrl+Y before the focused control does.
            this.KeyPreview = true;
            this.KeyDown += MainForm_KeyDown;

            this.Controls.Add(menu);
            this.MainMenuStrip = menu;
            _menuStrip = menu;

            // Visibility is applied before the side panel exists. The start panel calls this again
            // whenever its settings change.
            UpdateToolbarButtons();
            InitializeSidePanel();
        }

        /// <summary>
        /// Reads the current viewer's current-page history. Because it is wired to both page-change
        /// and history-change events, the buttons follow both page turns and edits.
        /// </summary>
        private void UpdateUndoRedoButtons()
        {
            if (_btnUndo != null)
            {
                _btnUndo.Enabled = _pdfViewer.CurrentPageHistory.CanUndo;
            }
            if (_btnRedo != null)
            {
                _btnRedo.Enabled = _pdfViewer.CurrentPageHistory.CanRedo;
            }
        }
        /// <summary>
        /// Opens a file by path; the merge panel uses it for the merged result. Unsaved edits are
        /// offered for saving through the viewer's own SaveDocument. Because the method is async
        /// void, the caller continues before loading ends, and any error appears here as a message
        /// box instead of reaching the caller.
        /// </summary>
        private async void ReloadDocument(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                CustomMessageBox.Show("Файл не найден.", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // A missing file is reported before the save question, so the current document is left
            // alone in that case.
            if (_pdfViewer != null && _pdfViewer.IsModified)
            {
                var res = CustomMessageBox.Show("Сохранить изменения в текущем документе?", "Сохранение", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (res == DialogResult.Cancel) return;
                if (res == DialogResult.Yes)
                {
                    _pdfViewer.SaveDocument();
                }
            }
            // The loading dialog and wait cursor are removed in finally, whether the load succeeds
            // or throws.
            ShowLoadingIndicator("Создание проекта...");
            this.Cursor = Cursors.WaitCursor;
            try
            {
                string ext = Path.GetExtension(filePath).ToLower();
                string dikaPath = filePath;
                // A PDF is always converted here without asking. An existing project of the same
                // base name in the projects folder is kept, and the new one gets a GUID name, as a
                // new project does. No password is passed to the conversion.
                if (ext == ".pdf")
                {
                    string projectsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PelsaTor");
                    Directory.CreateDirectory(projectsFolder);
                    string baseName = Path.GetFileNameWithoutExtension(filePath);
                    dikaPath = Path.Combine(projectsFolder, baseName + ".dika");
                    if (File.Exists(dikaPath))
                        dikaPath = Path.Combine(projectsFolder, $"{Guid.NewGuid():N}.dika");
                    PdfViewer.ConvertPdfToDika(filePath, dikaPath);
                }
                // LoadProjectAsync replaces the viewer with a new one for the project path; a PDF
                // arrives here already converted.
                await LoadProjectAsync(dikaPath);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка загрузки документа: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                HideLoadingIndicator();
                this.Cursor = Cursors.Default;
            }
        }
        /// <summary>
        /// Writes the open project to its project file directly, without the modified check, Save
        /// As fallback and dialogs that SaveCurrentProject adds.
        /// </summary>
        private void SaveFile(object sender, EventArgs e)
        {
            if (_pdfViewer != null)
            {
                _pdfViewer.SaveCurrentToDika();
            }
        }
        // Внутренний метод сохранения текущего проекта (возвращает true при успехе)
        private bool SaveCurrentProject(bool showSuccessMessage = false)
        {
            // A true result also covers having nothing to do: no viewer, or no unsaved changes. A
            // document that is already a project is written in place. Any other document goes
            // through Save As, where dismissing the dialog returns false so callers stop their
            // close or switch. A thrown error is shown and also returns false.
            if (_pdfViewer == null) return true;
            if (!_pdfViewer.IsModified) return true;
            try
            {
                if (_pdfViewer.IsDikaProject)
                {
                    _pdfViewer.SaveCurrentToDika();
                    if (showSuccessMessage)
                        CustomMessageBox.Show("Проект успешно сохранён.", "Сохранение", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }
                else
                {
                    using (SaveFileDialog sfd = new SaveFileDialog() { Filter = "Lormedex Project (*.dika)|*.dika", Title = "Сохранить проект как..." })
                    {
                        // The suggested name is the current document's base name, or a default
                        // title when the viewer has no path. The dialog adds the .dika extension
                        // from its filter.
                        sfd.FileName = Path.GetFileNameWithoutExtension(_pdfViewer.GetCurrentDocumentPath() ?? "Новый проект");
                        if (sfd.ShowDialog() == DialogResult.OK)
                        {
                            // After a Save As, the viewer is given the new project path, so later
                            // saves go to the project file in place.
                            _pdfViewer.SaveAsNewDika(sfd.FileName);
                            if (showSuccessMessage)
                                CustomMessageBox.Show("Проект успешно сохранён.", "Сохранение", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка сохранения:\n{ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        /// <summary>
        /// Tells the caller whether it may go on replacing or closing the document. It returns true
        /// when there is nothing to save, when the user picks No, or when the chosen save succeeds.
        /// It returns false on Cancel or when saving fails.
        /// </summary>
        private bool AskSaveBeforeClose(string message = "Сохранить изменения в текущем документе?")
        {
            if (_pdfViewer == null || !_pdfViewer.IsModified) return true; // нет изменений – можно продолжать
            var result = CustomMessageBox.Show(message, "Сохранение изменений", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (result == DialogResult.Cancel) return false;
            if (result == DialogResult.Yes)
            {
                return SaveCurrentProject(showSuccessMessage: false);
            }
            return true; // No – продолжаем без сохранения
        }
        private void SetHighlightColor(object sender, EventArgs e)
        {
            // TotalPages is zero while no document is loaded, and that is the guard every document
            // action here uses.
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Any active drawing mode is switched off before a new color is chosen.
            _pdfViewer.ResetAllModes();

            // The dialog starts at yellow with opacity 100. The chosen color and opacity go to the
            // viewer separately, and only when the user confirms with OK.
            using (var colorDialog = new ColorDialogWithOpacity())
            {
                colorDialog.Color = Color.Yellow;
                colorDialog.Opacity = 100;

                if (colorDialog.ShowDialog() == DialogResult.OK)
                {
                    _pdfViewer.SetHighlightColor(colorDialog.Color);
                    _pdfViewer.SetHighlightOpacity(colorDialog.Opacity);                    
                }
            }
        }
        /// <summary>
        /// Starts a new comment: viewer modes are switched off, the comments panel is prepared for
        /// a fresh entry, and then it is shown.
        /// </summary>
        private void AddNote(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _pdfViewer.ResetAllModes();
            _commentsPanel.ShowNewComment();
            SwitchToCommentsMode();
        }
        private void DrawShape(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Shape parameters come from a modal dialog, and the viewer's shape mode is armed only
            // on OK.
            using (var dialog = new ShapeDialog())
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    _pdfViewer.ActivateShapeMode(
                        dialog.SelectedShapeType,
                        dialog.ShapeColor,
                        dialog.LineWidth, dialog.Filled,
                        dialog.CornerRadius,
                        dialog.TriangleOrientation, 255);
                }
            }
        }
        /// <summary>
        /// Loading a document and turning a page both refresh the page counter in the side panel's
        /// navigation strip.
        /// </summary>
        private void PdfViewer_DocumentLoaded(object sender, EventArgs e)
        {
            UpdatePageIndicator();
        }

        private void PdfViewer_PageChanged(object sender, int pageNumber)
        {
            UpdatePageIndicator();
        }

        /// <summary>
        /// ActionHandler для лицензионного диалога + кнопки в тулбаре.
        /// Показ зафиксирован МОДАЛЬНО: ShowDialog(this).
        /// </summary>
        private void ShowLicenseDialog()
        {
            // Returns only after the dialog closes. The license UI is redrawn only after a
            // successful activation, so closing the dialog without activating leaves it as it was.
            using (var dialog = new LicenseDialog())
            {
                dialog.ShowDialog(this);
                if (dialog.ActivationSucceeded)
                {
                    UpdateLicenseUi();
                }
            }
        }

        /// <summary>
        /// Цвет рамки кнопки лицензии в тулбаре:
        /// — зелёный:    активна, осталось > 7 дней
        /// — оранжевый:  до конца 7 дней
        /// — красный:    просрочена
        /// — серый:      нет активации вообще
        /// </summary>
        private Color GetLicenseStatusColor()
        {
            // A missing cache, an empty key or an unreadable expiry date all give gray, the same
            // cases that EnsureLicenseIsValidSilent treats as invalid.
            var cached = PelsaTor.Services.LicenseClient.LoadCache();
            if (cached == null || string.IsNullOrWhiteSpace(cached.Key))
                return Color.Gray;

            if (!DateTime.TryParse(cached.ExpiresAt, out var expires))
                return Color.Gray;

            // Expiry is compared with the current UTC time. The first instant after expiry turns
            // the frame red.
            if (expires < DateTime.UtcNow)
                return Color.Red;

            // Days are truncated toward zero. An expiry 3.9 days away gives 3 and OrangeRed; 7.5
            // days gives 7 and Orange; 8.2 days gives 8 and LightGreen.
            var daysLeft = (int)(expires - DateTime.UtcNow).TotalDays;
            if (daysLeft <= 3) return Color.OrangeRed;   // осталось ≤ 3 — красно-оранжевый
            if (daysLeft <= 7) return Color.Orange;      // осталось ≤ 7 — оранжевый
            return Color.LightGreen;
        }

        /// <summary>
        /// Отрисовка статуса кнопки лицензии и иконок кнопок вывода в PDF по текущему
        /// состоянию лицензии (тихая версия, без всплывающих окон).
        /// </summary>
        private void UpdateLicenseUi()
        {
            // Validity decides the output buttons. The tooltip below is built separately from the
            // same cache.
            bool valid = EnsureLicenseIsValidSilent();

            // Обновляем цвет + tooltip кнопки лицензии
            if (_btnLicense != null)
            {
                // With no key, the tooltip asks the user to activate. If the expiry date can't be
                // parsed, the earlier tooltip stays. Dates are shown in local time.
                var cached = PelsaTor.Services.LicenseClient.LoadCache();
                if (cached == null || string.IsNullOrWhiteSpace(cached.Key))
                    _btnLicense.ToolTipText = "Лицензия не активирована — нажмите для ввода ключа";
                else if (DateTime.TryParse(cached.ExpiresAt, out var exp))
                {
                    // Truncated toward zero as in GetLicenseStatusColor: 2.9 days left reads as 2.
                    var daysLeft = (int)(exp - DateTime.UtcNow).TotalDays;
                    _btnLicense.ToolTipText = daysLeft < 0
                        ? $"Лицензия истекла {exp.ToLocalTime():dd.MM.yyyy}"
                        : $"Лицензия до {exp.ToLocalTime():dd.MM.yyyy} (осталось {daysLeft} дн.)";
                }
                // Invalidate makes the custom Paint handler run again, and that handler reads the
                // status color again.
                _btnLicense.Invalidate();
            }

            // Подсвечиваем/гасим иконки печати и экспорта
            UpdatePdfOutputButtons(valid);
        }

        /// <summary>
        /// Проверяет действительность без диалогов.
        /// </summary>
        private bool EnsureLicenseIsValidSilent()
        {
            // Only the cached record is read, with no network request. The license counts as valid
            // up to and including the exact expiry instant.
            var cached = PelsaTor.Services.LicenseClient.LoadCache();
            if (cached == null || string.IsNullOrWhiteSpace(cached.Key))
                return false;
            if (!DateTime.TryParse(cached.ExpiresAt, out var expires))
                return false;
            return expires >= DateTime.UtcNow;
        }

        /// <summary>
        /// Проверка перед любой операцией вывода: печать, экспорт в PDF,
        /// объединение и разбиение.
        /// Для РАБОТЫ с программой лицензия НЕ нужна —
        /// только для получения готового документа.
        /// </summary>
        private bool EnsureLicenseForPdfOutput()
        {
            // A valid cached license passes silently. Otherwise the user is offered the license
            // dialog.
            if (EnsureLicenseIsValidSilent())
                return true;

            if (CustomMessageBox.Show(
                    "Сохранение в PDF и печать требуют активной лицензии.\n\n" +
                    "Вся работа в программе — бесплатна: открывайте PDF, редактируйте,\n" +
                    "аннотируйте, сохраняйте проект. Оплата нужна только для получения\n" +
                    "готового PDF или печати.\n\n" +
                    "Стоимость: 67 ₽ / месяц.\n\n" +
                    "Ввести ключ сейчас?",
                    "Для вывода в PDF нужна лицензия",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                ShowLicenseDialog();
            }

            // Checks again after the dialog, so an activation made there lets the requested
            // operation go ahead at once. Declining, or closing the dialog without activating,
            // returns false.
            return EnsureLicenseIsValidSilent();
        }

        /// <summary>
        /// Оживляет/гасит кнопки печати/экспорта цветом иконки.
        /// </summary>
        private void UpdatePdfOutputButtons(bool enabled)
        {
            // Кнопки объединения и разбиения в тулбаре
            if (_btnMergePdf != null)
            {
                // Enabled state and image change together. The gray image is used while the button
                // is disabled, and the swap is skipped if either image failed to load.
                _btnMergePdf.Enabled = enabled;
                if (_iconMergeNormal != null && _iconMergeGray != null)
                    _btnMergePdf.Image = enabled ? _iconMergeNormal : _iconMergeGray;
            }
            if (_btnSplitPdf != null)
            {
                _btnSplitPdf.Enabled = enabled;
                if (_iconSplitNormal != null && _iconSplitGray != null)
                    _btnSplitPdf.Image = enabled ? _iconSplitNormal : _iconSplitGray;
            }
            // Главная панель (печать/экспорт)
            if (_startPanel != null)
            {
                // The start panel receives the flag together with the gray print and export icons,
                // and applies them to its own buttons.
                _startPanel.SetPdfOutputEnabled(enabled, _iconPrintGray, _iconExportGray);
            }
        }

        /// <summary>
        /// Однократно при первом отображении главной формы: если по кэшу
        /// лицензия скоро истекает, показывается предупреждение о дате окончания.
        /// </summary>
        private void MainForm_Shown_FirstCheck(object sender, EventArgs e)
        {
            // Unsubscribes itself, so it runs only on the first Shown event. The flag below is a
            // second guard.
            this.Shown -= MainForm_Shown_FirstCheck;
            
            if (_licenseDialogWasShownOnStartup)
                return;

            _licenseDialogWasShownOnStartup = true;

            // EXPIRING_SOON — показываем предупреждение о днях до конца
            var status = PelsaTor.Helpers.LicenseCheck.GetCachedStatus();
            // Reads only the cached status, with no network call, so start-up is not delayed. Only
            // ExpiringSoon produces this reminder; an expired or missing license shows nothing
            // here.
            if (status == PelsaTor.Helpers.LicenseStatus.ExpiringSoon)
            {
                var cached = PelsaTor.Services.LicenseClient.LoadCache();
                if (cached != null && DateTime.TryParse(cached.ExpiresAt, out var exp))
                {
                    // Truncated days, as elsewhere: 5.8 days left reads as 5.
                    var daysLeft = (int)(exp - DateTime.UtcNow).TotalDays;
                    CustomMessageBox.Show(
                        $"Лицензия истекает через {daysLeft} дн.\n\n" +
                        $"Дата окончания: {exp.ToLocalTime():dd.MM.yyyy}\n\n" +
                        "Продлите заранее, чтобы не прерывать экспорт и печать.\n" +
                        "Работа в программе останется доступной.",
                        "Напоминание о продлении",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Фоновый тик: повторный запрос статуса → обновить UI.
        /// </summary>
        private async Task LicensePeriodicTickAsync()
        {
            // RefreshAsync asks the license service for the current status. UpdateLicenseUi then
            // redraws the toolbar and output buttons from the cached record.
            var newStatus = await PelsaTor.Helpers.LicenseCheck.RefreshAsync();
            UpdateLicenseUi();

            // Периодическое напоминание: раз в день при EXPIRING_SOON
            if (newStatus == PelsaTor.Helpers.LicenseStatus.ExpiringSoon)
            {
                // _lastReminderDate starts at DateTime.MinValue, so the first ExpiringSoon tick
                // qualifies. It is stamped before the days check, so a day with more than three
                // days left uses up that day's reminder without showing one. Example: with hourly
                // ticks and 2.5 days left, (int)2.5 = 2, and one warning appears per UTC day.
                if (_lastReminderDate.Date < DateTime.UtcNow.Date)
                {
                    _lastReminderDate = DateTime.UtcNow;
                    var cached = PelsaTor.Services.LicenseClient.LoadCache();
                    if (cached != null && DateTime.TryParse(cached.ExpiresAt, out var exp))
                    {
                        var daysLeft = (int)(exp - DateTime.UtcNow).TotalDays;
                        if (daysLeft <= 3)
                        {
                            CustomMessageBox.Show(
                                $"Лицензия истекает через {daysLeft} дн.\n\n" +
                                $"Дата окончания: {exp.ToLocalTime():dd.MM.yyyy}",
                                "Напоминание о продлении",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares parsed System.Version values component by component, so 1.10.0 counts as newer
        /// than 1.9.0, although a string comparison would rank it lower. If either string fails to
        /// parse, the result is false, so a malformed server value never offers an update.
        /// </summary>
        private static bool IsNewerVersion(string latest, string current)
        {
            if (!Version.TryParse(latest, out Version v1)) return false;
            if (!Version.TryParse(current, out Version v2)) return false;
            return v1 > v2;
        }

        /// <summary>
        /// Runs on a worker thread. At most one check per 24 hours: LastUpdateCheck is set before
        /// the request but saved only after the response is handled, so a failed download or a
        /// short reply keeps the old timestamp and the next start tries again. Every exception is
        /// swallowed, so update problems never reach the user.
        /// </summary>
        private void CheckForUpdates()
        {
            try
            {
                var settings = PelsaTor.Models.Settings.Load();
                if ((DateTime.Now - settings.LastUpdateCheck).TotalHours < 24) return;

                settings.LastUpdateCheck = DateTime.Now;

                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    // Identifies the client to the server by the running assembly version.
                    client.Headers.Add("User-Agent", "PelsaTor/" + CurrentVersion);
                    // The reply is one line of '|'-separated fields: version, release date,
                    // download URL and release notes. Fewer than four fields ends the check, and
                    // anything after a fourth '|' is dropped from the notes.
                    string[] serverData = client.DownloadString("https://updates.example/pdf/version.txt").Split('|');
                    if (serverData.Length < 4) return;

                    string latestVersion = serverData[0].Trim();
                    string releaseDate = serverData[1].Trim();
                    string downloadUrl = serverData[2].Trim();
                    string whatsNew = serverData[3].Trim();

                    if (IsNewerVersion(latestVersion, CurrentVersion))
                    {
                        // A version the user chose to skip is not offered again. Only the new
                        // check time is saved.
                        if (string.Equals(latestVersion, settings.SkippedUpdateVersion, StringComparison.OrdinalIgnoreCase))
                        {
                            settings.Save();
                            return;
                        }

                        // BeginInvoke posts the notification to the UI thread without waiting,
                        // because this code runs on a worker thread.
                        this.BeginInvoke(new Action(() =>
                        {
                            ShowUpdateNotification(latestVersion, releaseDate, downloadUrl, whatsNew);
                        }));
                    }
                    // Saving here records the check time whether or not a newer version was found.
                    settings.Save();
                }
            }
            catch { }
        }

        /// <summary>
        /// Yes opens the download page. No does nothing, so the offer comes back after the next
        /// daily check. Cancel records this version as skipped.
        /// </summary>
        private void ShowUpdateNotification(string version, string releaseDate, string downloadUrl, string whatsNew)
        {
            var result = CustomMessageBox.Show(
                $"Доступна новая версия PelsaTor.\n\n" +
                $"Версия: {version}\n" +
                $"Дата выпуска: {releaseDate}\n\n" +
                $"Что нового:\n{whatsNew}\n\n" +
                $"Перейти на страницу загрузки?",
                "Доступно обновление",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Information);

            if (result == DialogResult.Yes)
            {
                try
                {
                    // Only an absolute http or https URL is launched, so a value from the server
                    // with any other scheme never starts a program.
                    if (Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri) &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        // Opens the URL through the shell; any failure is ignored.
                        Process.Start(uri.AbsoluteUri);
                    }
                }
                catch { }
            }
            else if (result == DialogResult.Cancel)
            {
                // The skipped version is saved at once, so later checks stay quiet until a
                // different newer version appears.
                var settings = PelsaTor.Models.Settings.Load();
                settings.SkippedUpdateVersion = version;
                settings.Save();
            }
        }

        /// <summary>
        /// With an icon, the button shows only the image and is sized to the icon plus padding: a
        /// 30x30 icon gives 40x38. Without an icon, it shows its text at a fixed 60x36. Every
        /// button gets the click handler and a Paint hook that draws a red 3-pixel frame while
        /// Checked, which is how the active mode is shown.
        /// </summary>
        private ToolStripButton CreateIconButton(string text, Image icon, EventHandler handler, string toolTip)
        {
            var btn = new ToolStripButton();
            if (icon != null)
            {
                btn.Image = icon;
                btn.DisplayStyle = ToolStripItemDisplayStyle.Image;
                btn.ImageAlign = ContentAlignment.MiddleCenter;
                btn.ImageScaling = ToolStripItemImageScaling.None;
                btn.AutoSize = false;
                btn.Size = new Size(icon.Width + 10, icon.Height + 8);
                btn.Text = "";
            }
            else
            {
                btn.Text = text;
                btn.DisplayStyle = ToolStripItemDisplayStyle.Text;
                btn.AutoSize = false;
                btn.Size = new Size(60, 36);
            }
            btn.ToolTipText = toolTip;
            btn.Click += handler;
            btn.Paint += (s, e) =>
            {
                var button = s as ToolStripButton;
                if (button != null && button.Checked)
                {
                    using (var pen = new Pen(Color.FromArgb(212, 12, 12), 3))
                    {
                        var rect = new Rectangle(1, 1, button.Width - 3, button.Height - 3);
                        e.Graphics.DrawRectangle(pen, rect);
                    }
                }
            };
            return btn;
        }

        /// <summary>
        /// Toggles the viewer's grid directly, without opening the grid settings panel.
        /// </summary>
        private void ToggleGrid(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _pdfViewer.ToggleGrid();
        }

        private void Undo(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The toolbar path re-renders the page and marks the document modified after stepping
            // the current page's history.
            _pdfViewer.CurrentPageHistory.Undo();
            _pdfViewer.RenderCurrentPage();
            _pdfViewer.SetModified(true);
        }

        private void Redo(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _pdfViewer.CurrentPageHistory.Redo();
            _pdfViewer.RenderCurrentPage();
            _pdfViewer.SetModified(true);
        }
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Z and Ctrl+Y step the current page's history and re-render. SuppressKeyPress
            // keeps the keystroke from also reaching the focused control.
            if (e.Control && e.KeyCode == Keys.Z)
            {
                _pdfViewer.CurrentPageHistory.Undo();
                _pdfViewer.RenderCurrentPage();
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.Y)
            {
                _pdfViewer.CurrentPageHistory.Redo();
                _pdfViewer.RenderCurrentPage();
                e.SuppressKeyPress = true;
            }
        }

        private void OpenRichTextEditor(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Any open formula editor is hidden and its button unchecked first, so only one editor
            // floats over the viewer.
            if (_btnFormulaMode != null && _btnFormulaMode.Checked)
            {
                _btnFormulaMode.Checked = false;
                if (_formulaEditor != null) _formulaEditor.Visible = false;
            }
            if (_btnChemFormulaMode != null && _btnChemFormulaMode.Checked)
            {
                _btnChemFormulaMode.Checked = false;
                if (_chemFormulaEditor != null) _chemFormulaEditor.Visible = false;
            }
            // Просто переключаем сайдбар – он сам отреагирует на SelectionClicked
            SwitchToRichTextMode(sender, e);
        }

        /// <summary>
        /// Each toolbar button's Visible value comes from the viewer's settings, or from the
        /// settings file when the viewer returns none. Buttons not yet created are skipped. This
        /// runs during toolbar setup and whenever the start panel reports changed settings.
        /// </summary>
        private void UpdateToolbarButtons()
        {
            if (_richTextEditorButton != null && _pdfViewer != null)
            {
                var settings = _pdfViewer.GetSettings() ?? Models.Settings.Load();
                // A null settings object leaves the rich-text and layout buttons visible; the
                // remaining checks read the settings directly.
                _richTextEditorButton.Visible = settings?.ShowRichTextEditor ?? true;
            }

            if (_btnPageLayoutMode != null && _pdfViewer != null)
            {
                var settings = _pdfViewer.GetSettings() ?? Models.Settings.Load();
                _btnPageLayoutMode.Visible = settings?.ShowPageLayoutButton ?? true;
            }

            if (_btnPenMode != null && _pdfViewer != null)
            {
                var settings = _pdfViewer.GetSettings() ?? Models.Settings.Load();
                _btnPenMode.Visible = settings.ShowPenButton;
            }

            if (_btnGridToggle != null && _pdfViewer != null)
            {
                var settings = _pdfViewer.GetSettings() ?? Models.Settings.Load();
                _btnGridToggle.Visible = settings.ShowGridButton;
            }

            if (_btnThumbnailsMode != null && _pdfViewer != null)
            {
                var settings = _pdfViewer.GetSettings() ?? Models.Settings.Load();
                _btnThumbnailsMode.Visible = settings.ShowThumbnailsButton;
            }

            if (_btnShapeMode != null && _pdfViewer != null)
            {
                var settings = _pdfViewer.GetSettings() ?? Models.Settings.Load();
                _btnShapeMode.Visible = settings.ShowShapeButton;
            }

            if (_btnShapeMode != null && _pdfViewer != null)
            {
                var settings = _pdfViewer.GetSettings() ?? Models.Settings.Load();
                _btnShapeMode.Visible = settings.ShowShapeButton;
            }

            if (_btnLineMode != null && _pdfViewer != null)
            {
                var settings = _pdfViewer.GetSettings() ?? Models.Settings.Load();
                _btnLineMode.Visible = settings.ShowLineButton;
            }

            if (_btnHighlightMode != null && _pdfViewer != null)
            {
                var settings = _pdfViewer.GetSettings() ?? Models.Settings.Load();
                _btnHighlightMode.Visible = settings.ShowHighlightButton;
            }

            if (_btnImageMode != null && _pdfViewer != null)
            {
                var settings = _pdfViewer.GetSettings() ?? Models.Settings.Load();
                _btnImageMode.Visible = settings.ShowImageButton;
            }

            if (_btnHistoryMode != null)
            {
                var settings = _pdfViewer?.GetSettings() ?? Models.Settings.Load();
                _btnHistoryMode.Visible = settings.ShowHistoryButton;
            }

            if (_btnNote != null)
            {
                var settings = _pdfViewer?.GetSettings() ?? Models.Settings.Load();
                _btnNote.Visible = settings.ShowCommentsButton;
            }  

            if (_btnOcrMode != null)
            {
                var settings = _pdfViewer?.GetSettings() ?? Models.Settings.Load();
                _btnOcrMode.Visible = settings.ShowOcrButton;
            }

            if (_btnWatermarkMode != null)
            {
                var settings = _pdfViewer?.GetSettings() ?? Models.Settings.Load();
                _btnWatermarkMode.Visible = settings.ShowWatermarkButton;
            }

            if (_btnFullPageOcr != null)
            {
                var settings = _pdfViewer?.GetSettings() ?? Models.Settings.Load();
                _btnFullPageOcr.Visible = settings.ShowFullPageOcrButton;
            }

            if (_btnOcrZoneMode != null)
            {
                var settings = _pdfViewer?.GetSettings() ?? Models.Settings.Load();
                _btnOcrZoneMode.Visible = settings.ShowOcrZoneButton;
            }
            if (_btnMergePdf != null)
            {
                var settings = _pdfViewer?.GetSettings() ?? Models.Settings.Load();
                _btnMergePdf.Visible = settings.ShowMergeButton;
            }

            if (_btnSplitPdf != null)
            {
                var settings = _pdfViewer?.GetSettings() ?? Models.Settings.Load();
                _btnSplitPdf.Visible = settings.ShowSplitButton;
            }

            if (_btnFormulaMode != null)
            {
                // По просьбе пользователя скрываем кнопку формулы с тулбара
                _btnFormulaMode.Visible = false;
            }

            if (_btnChemFormulaMode != null)
            {
                // По просьбе пользователя скрываем кнопку химической формулы с тулбара
                _btnChemFormulaMode.Visible = false;
            }

            if (_btnTableMode != null)
            {
                var settings = _pdfViewer?.GetSettings() ?? Models.Settings.Load();
                _btnTableMode.Visible = settings.ShowTableButton;
            }

            if (_btnChatAIMode != null)
            {
                var settings = _pdfViewer?.GetSettings() ?? Models.Settings.Load();
                _btnChatAIMode.Visible = settings.ShowChatAIButton;
            }
        }

        /// <summary>
        /// Needs no open document, unlike most modes.
        /// </summary>
        private void SwitchToFileExplorerMode(object sender, EventArgs e)
        {
            _currentSidePanelMode = SidePanelMode.FileExplorer;
            ResetAllModeButtons();
            if (_btnFileExplorerMode != null) _btnFileExplorerMode.Checked = true;
            UpdateSidePanelContent();
        }

        /// <summary>
        /// Pattern shared by the mode switchers: refuse when no document is open, set the mode,
        /// uncheck every mode button, check this one, repaint it to show its frame, and show the
        /// matching panel.
        /// </summary>
        private void SwitchToThumbnailsMode(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _currentSidePanelMode = SidePanelMode.Thumbnails;
            ResetAllModeButtons();
            if (_btnThumbnailsMode != null)
            {
                _btnThumbnailsMode.Checked = true;
                _btnThumbnailsMode.Invalidate();
            }
            UpdateSidePanelContent();
        }

        /// <summary>
        /// Has no document check. Besides its toolbar path, it is reached from the viewer's and the
        /// OCR zone panel's text-edit requests after the rich-text panel has entered edit mode.
        /// </summary>
        private void SwitchToRichTextMode(object sender, EventArgs e)
        {
            _currentSidePanelMode = SidePanelMode.RichTextEditor;
            ResetAllModeButtons();
            if (_btnRichTextMode != null)
            {
                _btnRichTextMode.Checked = true;
                _btnRichTextMode.Invalidate();
            }
            UpdateSidePanelContent();
        }

        private void SwitchToGridSettings(object sender, EventArgs e)
        {
            if (_pdfViewer != null && _pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _currentSidePanelMode = SidePanelMode.GridSettings;
            // The grid panel reads the current grid settings each time, before it is shown.
            _gridSettingsPanel.LoadCurrentSettings();
            ResetAllModeButtons();
            if (_btnGridToggle != null)
            {
                _btnGridToggle.Checked = true;
                _btnGridToggle.Invalidate();
            }
            UpdateSidePanelContent();
        }

        private void SwitchToShapeSettings(object sender, EventArgs e)
        {
            if (_pdfViewer != null && _pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The click has already toggled the button on, so the button is unchecked again
                // when the switch is refused.
                var btn = sender as ToolStripButton;
                if (btn != null) btn.Checked = false;
                return;
            }

            _currentSidePanelMode = SidePanelMode.Shape;
            ResetAllModeButtons();
            if (_btnShapeMode != null)
            {
                _btnShapeMode.Checked = true;
                _btnShapeMode.Invalidate();
            }
            UpdateSidePanelContent();
        }

        private void SwitchToPageLayoutMode(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _currentSidePanelMode = SidePanelMode.PageLayout;
            ResetAllModeButtons();
            if (_btnPageLayoutMode != null)
            {
                _btnPageLayoutMode.Checked = true;
                _btnPageLayoutMode.Invalidate();
            }
            UpdateSidePanelContent();
        }

        private void SwitchToPenMode(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Same reversal of the CheckOnClick toggle as the other refused switches, here
                // through the field because the edit path passes a null sender.
                if (_btnPenMode != null) _btnPenMode.Checked = false;
                return;
            }

            _currentSidePanelMode = SidePanelMode.Pen;
            ResetAllModeButtons();
            if (_btnPenMode != null)
            {
                _btnPenMode.Checked = true;
            }
            UpdateSidePanelContent();
        }

        private void SwitchToLineSettings(object sender, EventArgs e)
        {
            if (_pdfViewer != null && _pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var btn = sender as ToolStripButton;
                if (btn != null) btn.Checked = false;
                return;
            }

            _currentSidePanelMode = SidePanelMode.LineSettings;
            ResetAllModeButtons();
            if (_btnLineMode != null)
            {
                _btnLineMode.Checked = true;
                _btnLineMode.Invalidate();
            }
            UpdateSidePanelContent();
        }

        private void SwitchToHighlightSettings(object sender, EventArgs e)
        {
            if (_pdfViewer != null && _pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var btn = sender as ToolStripButton;
                if (btn != null) btn.Checked = false;
                return;
            }

            _currentSidePanelMode = SidePanelMode.HighlightSettings;
            ResetAllModeButtons();
            if (_btnHighlightMode != null)
            {
                _btnHighlightMode.Checked = true;
                _btnHighlightMode.Invalidate();
            }
            UpdateSidePanelContent();
        }

        private void SwitchToImageSettings(object sender, EventArgs e)
        {
            if (_pdfViewer != null && _pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var btn = sender as ToolStripButton;
                if (btn != null) btn.Checked = false;
                return;
            }

            _currentSidePanelMode = SidePanelMode.ImageSettings;
            ResetAllModeButtons();
            if (_btnImageMode != null)
            {
                _btnImageMode.Checked = true;
                _btnImageMode.Invalidate();
            }
            UpdateSidePanelContent();
        }

        private void ShowHistory(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Пересоздаём HistoryPanel каждый раз, чтобы не было дублирования данных
            if (_historyPanel != null)
            {
                _sidePanel.Controls.Remove(_historyPanel);
                _historyPanel.Dispose();
                _historyPanel = null;
            }
            // The new panel is built from the current viewer, so it always reflects the viewer in
            // use now.
            _historyPanel = new HistoryPanel(_pdfViewer);
            _historyPanel.Dock = DockStyle.Fill;
            _historyPanel.Visible = true;

            // Добавляем панель в правильное место – после иконок навигации
            var navPanel = _sidePanel.Controls.OfType<Control>()
                .FirstOrDefault(c => c is Panel && c.Dock == DockStyle.Top);
            // Places the new panel just after the navigation strip in the child collection, or at
            // index 0 when no top-docked panel is found.
            int insertIndex = navPanel != null ? _sidePanel.Controls.IndexOf(navPanel) + 1 : 0;
            _sidePanel.Controls.Add(_historyPanel);
            _sidePanel.Controls.SetChildIndex(_historyPanel, insertIndex);

            // Скрываем все остальные панели
            foreach (Control ctrl in _sidePanel.Controls)
            {
                // This path hides the other panels directly instead of going through
                // UpdateSidePanelContent, so the viewer's OCR selection mode is left as it is.
                if (ctrl != navPanel && ctrl != _historyPanel)
                    ctrl.Visible = false;
            }

            _currentSidePanelMode = SidePanelMode.History;
            ResetAllModeButtons();
            if (_btnHistoryMode != null)
            {
                _btnHistoryMode.Checked = true;
                _btnHistoryMode.Invalidate();
            }
            if (_btnWatermarkMode != null) _btnWatermarkMode.Checked = false;
            // The history is read only after the panel is in place and the mode buttons are
            // updated.
            _historyPanel.RefreshHistory();
        }

        //-----------------Страницы--------------

        private void SwitchToPageManagerMode(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Created on first use and kept afterwards. Later loads rebind it through SetViewer.
            if (_pageManagerPanel == null)
            {
                _pageManagerPanel = new PageManagerPanel(_pdfViewer);
                _pageManagerPanel.Dock = DockStyle.Fill;
                _sidePanel.Controls.Add(_pageManagerPanel);
            }

            _currentSidePanelMode = SidePanelMode.PageManager;
            ResetAllModeButtons();
            UpdateSidePanelContent();
        }

        /// <summary>
        /// Used by the note button and by the viewer's note events rather than by a toolbar click,
        /// so it takes no event arguments.
        /// </summary>
        private void SwitchToCommentsMode()
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _currentSidePanelMode = SidePanelMode.Comments;
            ResetAllModeButtons();
            if (_btnNote != null)
            {
                _btnNote.Checked = true;
                _btnNote.Invalidate();
            }
            UpdateSidePanelContent();
        }

        private void SwitchToOcrMode(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (_btnOcrMode != null) _btnOcrMode.Checked = false;
                return;
            }
            _currentSidePanelMode = SidePanelMode.Ocr;
            ResetAllModeButtons();
            if (_btnOcrMode != null)
            {
                _btnOcrMode.Checked = true;
                _btnOcrMode.Invalidate();
            }
            UpdateSidePanelContent();
        }

        private void SwitchToWatermarkSettings(object sender, EventArgs e)
        {
            if (_pdfViewer != null && _pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var btn = sender as ToolStripButton;
                if (btn != null) btn.Checked = false;
                return;
            }
            _currentSidePanelMode = SidePanelMode.Watermark;
            // The watermark panel loads the current watermark settings each time, before it is
            // shown.
            _watermarkSettingsPanel.LoadWatermarkSettings();
            ResetAllModeButtons();
            if (_btnWatermarkMode != null)
            {
                _btnWatermarkMode.Checked = true;
                _btnWatermarkMode.Invalidate();
            }
            UpdateSidePanelContent();
        }

        private void SwitchToImageFormatMode()
        {
            // The panel is handed the viewer each time it is entered, because a project load can
            // have replaced the viewer since the last time.
            _imageFormatPanel.SetPdfViewer(_pdfViewer);
            _currentSidePanelMode = SidePanelMode.ImageFormat;
            ResetAllModeButtons();
            UpdateSidePanelContent();
        }

        /// <summary>
        /// Reached only through ShowAnnotationPositionPanel, after the panel has received the
        /// selection.
        /// </summary>
        private void SwitchToAnnotationPositionMode()
        {
            _currentSidePanelMode = SidePanelMode.AnnotationPosition;
            ResetAllModeButtons();
            UpdateSidePanelContent();
        }

        private void SwitchToOcrZonePanel()
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (_btnOcrZoneMode != null) _btnOcrZoneMode.Checked = false;
                return;
            }

            _currentSidePanelMode = SidePanelMode.OcrZone;
            ResetAllModeButtons();
            if (_btnOcrZoneMode != null)
            {
                _btnOcrZoneMode.Checked = true;
                _btnOcrZoneMode.Invalidate();
            }
            UpdateSidePanelContent();
        }

        /// <summary>
        /// Home needs no document. It is also the mode restored after closing a document or
        /// cancelling the table or chat panels.
        /// </summary>
        private void SwitchToStartMode(object sender, EventArgs e)
        {
            _currentSidePanelMode = SidePanelMode.Start;
            ResetAllModeButtons();
            if (_btnHomeMode != null)
            {
                _btnHomeMode.Checked = true;
                _btnHomeMode.Invalidate();
            }
            UpdateSidePanelContent();
        }

        private void SwitchToMergeMode()
        {
            // The license is checked before anything changes. The file list is cleared after the
            // panel is shown, so each merge starts empty.
            if (!EnsureLicenseForPdfOutput()) return;

            _currentSidePanelMode = SidePanelMode.Merge;
            ResetAllModeButtons();
            if (_btnMergePdf != null)
            {
                _btnMergePdf.Checked = true;
                _btnMergePdf.Invalidate();
            }
            UpdateSidePanelContent();
            _mergeFilesPanel?.ClearFiles();
        }

        private void SwitchToTableMode(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Same reversal of the CheckOnClick toggle as the other refused switches.
                if (_btnTableMode != null) _btnTableMode.Checked = false;
                return;
            }
            _currentSidePanelMode = SidePanelMode.Table;
            ResetAllModeButtons();
            if (_btnTableMode != null)
            {
                _btnTableMode.Checked = true;
                _btnTableMode.Invalidate();
            }
            UpdateSidePanelContent();
        }

        private void SwitchToChatAIMode(object sender, EventArgs e)
        {
            _currentSidePanelMode = SidePanelMode.ChatAI;
            // The chat panel receives the viewer every time this mode is entered, which keeps it
            // on the current instance after loads. This mode has no document check.
            _chatAIPanel?.SetViewer(_pdfViewer);
            ResetAllModeButtons();
            if (_btnChatAIMode != null)
            {
                _btnChatAIMode.Checked = true;
                _btnChatAIMode.Invalidate();
            }
            UpdateSidePanelContent();
        }

        /// <summary>
        /// Unchecks all mode buttons. The two formula buttons are handled by their own toggles and
        /// are not touched.
        /// </summary>
        private void ResetAllModeButtons()
        {
            if (_btnThumbnailsMode != null) _btnThumbnailsMode.Checked = false;
            if (_btnRichTextMode != null) _btnRichTextMode.Checked = false;
            if (_btnPageLayoutMode != null) _btnPageLayoutMode.Checked = false;
            if (_btnFileExplorerMode != null) _btnFileExplorerMode.Checked = false;
            if (_btnPenMode != null) _btnPenMode.Checked = false;
            if (_btnGridToggle != null) _btnGridToggle.Checked = false;
            if (_btnShapeMode != null) _btnShapeMode.Checked = false;
            if (_btnLineMode != null) _btnLineMode.Checked = false;
            if (_btnHighlightMode != null) _btnHighlightMode.Checked = false;
            if (_btnImageMode != null) _btnImageMode.Checked = false;
            if (_btnHistoryMode != null) _btnHistoryMode.Checked = false;
            if (_btnNote != null) _btnNote.Checked = false;
            if (_btnOcrMode != null) _btnOcrMode.Checked = false;
            if (_btnWatermarkMode != null) _btnWatermarkMode.Checked = false;
            if (_btnOcrZoneMode != null) _btnOcrZoneMode.Checked = false;
            if (_btnHomeMode != null) _btnHomeMode.Checked = false;
            if (_btnMergePdf != null) _btnMergePdf.Checked = false;
            if (_btnTableMode != null) _btnTableMode.Checked = false;
            if (_btnChatAIMode != null) _btnChatAIMode.Checked = false;
        }

        private void UpdateSidePanelContent()
        {
            // Switching to any mode other than chat ends the viewer's OCR selection mode; the chat
            // mode keeps it active.
            if (_currentSidePanelMode != SidePanelMode.ChatAI)
                _pdfViewer?.ExitOcrSelectionMode();

            // Returns while the side panel has not been built yet. The mode value set earlier
            // still takes effect at the first call after it exists.
            if (_sidePanel == null) return;

            // Each panel is visible only when the mode equals its own, so at most one is shown.
            // Panels not yet created are skipped.
            if (_thumbnailsPanel != null) _thumbnailsPanel.Visible = _currentSidePanelMode == SidePanelMode.Thumbnails;
            if (_richTextEditorPanel != null) _richTextEditorPanel.Visible = _currentSidePanelMode == SidePanelMode.RichTextEditor;
            if (_pageLayoutPanel != null) _pageLayoutPanel.Visible = _currentSidePanelMode == SidePanelMode.PageLayout;
            if (_fileExplorerPanel != null) _fileExplorerPanel.Visible = _currentSidePanelMode == SidePanelMode.FileExplorer;
            if (_penSettingsPanel != null) _penSettingsPanel.Visible = _currentSidePanelMode == SidePanelMode.Pen;
            if (_gridSettingsPanel != null) _gridSettingsPanel.Visible = _currentSidePanelMode == SidePanelMode.GridSettings;
            if (_shapeSettingsPanel != null) _shapeSettingsPanel.Visible = _currentSidePanelMode == SidePanelMode.Shape;
            if (_lineSettingsPanel != null) _lineSettingsPanel.Visible = _currentSidePanelMode == SidePanelMode.LineSettings;
            if (_highlightSettingsPanel != null) _highlightSettingsPanel.Visible = _currentSidePanelMode == SidePanelMode.HighlightSettings;
            if (_imageSettingsPanel != null) _imageSettingsPanel.Visible = _currentSidePanelMode == SidePanelMode.ImageSettings;
            if (_historyPanel != null) _historyPanel.Visible = _currentSidePanelMode == SidePanelMode.History;
            if (_pageManagerPanel != null) _pageManagerPanel.Visible = _currentSidePanelMode == SidePanelMode.PageManager;
            if (_commentsPanel != null) _commentsPanel.Visible = _currentSidePanelMode == SidePanelMode.Comments;
            if (_ocrPanel != null) _ocrPanel.Visible = _currentSidePanelMode == SidePanelMode.Ocr;
            if (_watermarkSettingsPanel != null) _watermarkSettingsPanel.Visible = _currentSidePanelMode == SidePanelMode.Watermark;
            if (_annotationPositionPanel != null) _annotationPositionPanel.Visible = _currentSidePanelMode == SidePanelMode.AnnotationPosition;
            if (_ocrZonePanel != null) _ocrZonePanel.Visible = _currentSidePanelMode == SidePanelMode.OcrZone;
            if (_startPanel != null) _startPanel.Visible = _currentSidePanelMode == SidePanelMode.Start;
            if (_mergeFilesPanel != null) _mergeFilesPanel.Visible = _currentSidePanelMode == SidePanelMode.Merge;
            if (_tableEditorPanel != null) _tableEditorPanel.Visible = _currentSidePanelMode == SidePanelMode.Table;
            if (_chatAIPanel != null) _chatAIPanel.Visible = _currentSidePanelMode == SidePanelMode.ChatAI;
            if (_imageFormatPanel != null) _imageFormatPanel.Visible = _currentSidePanelMode == SidePanelMode.ImageFormat;
        }

        /// <summary>
        /// Builds the right-hand panel: a navigation strip at the top and one full-size panel for
        /// each mode. Most panels receive the viewer when built or through a Viewer property, and
        /// are rebound when a project loads. Their events lead back into the mode switchers, for
        /// example by returning to the file explorer when an edit is done. The method ends by
        /// selecting Start mode with Home checked.
        /// </summary>
        private void InitializeSidePanel()
        {
            // Fixed 300-pixel column docked to the right edge of the form.
            _sidePanel = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = Color.FromArgb(60, 60, 60) };

            // Панель навигации по страницам
            var navPanel = new Panel { Dock = DockStyle.Top, Height = 45, BackColor = Color.FromArgb(70, 70, 70) };
            // The strip fills its host panel and copies its background, so the navigation row
            // looks like one bar.
            var navStrip = new ToolStrip { Dock = DockStyle.Fill, GripStyle = ToolStripGripStyle.Hidden, BackColor = navPanel.BackColor };
            navPanel.Controls.Add(navStrip);

            // The "*" placeholder stays until UpdatePageIndicator shows a page number.
            _currentPageBtn = new ToolStripButton
            {
                Text = "*",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                ForeColor = Color.Red,
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                AutoToolTip = false,
                Margin = new Padding(2, 0, 2, 0),
                Padding = new Padding(4),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent
            };
            // Hover shading is done by hand, because the button's background is otherwise
            // transparent.
            _currentPageBtn.MouseEnter += (s, e) => _currentPageBtn.BackColor = Color.FromArgb(90, 90, 90);
            _currentPageBtn.MouseLeave += (s, e) => _currentPageBtn.BackColor = Color.Transparent;
            _currentPageBtn.Click += (s, e) => SwitchToPageManagerMode(s, e);

            // Shows the total page count, with the same "*" placeholder until a document is open.
            _totalPagesLabel = new ToolStripLabel
            {
                Text = "из *",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14f, FontStyle.Regular),
                Margin = new Padding(0, 0, 5, 0)
            };

            var pagesIcon = IconHelper.LoadIcon("pages.png", 30, 30);
            var prevIcon = IconHelper.LoadIcon("prev.png", 30, 30);
            var nextIcon = IconHelper.LoadIcon("next.png", 30, 30);

            // Previous and Next read the viewer field when clicked, so they always act on the
            // viewer that is current at that moment.
            navStrip.Items.Add(CreateIconButton("←", prevIcon, (s, e) => _pdfViewer.PrevPage(), "Предыдущая страница"));
            navStrip.Items.Add(_currentPageBtn);
            navStrip.Items.Add(CreateIconButton("→", nextIcon, (s, e) => _pdfViewer.NextPage(), "Следующая страница"));
            navStrip.Items.Add(_totalPagesLabel);
            navStrip.Items.Add(CreateIconButton("", pagesIcon, (s, e) => SwitchToPageManagerMode(s, e), "Управление страницами"));

            var closeIcon = IconHelper.LoadIcon("Close.png", 30, 30);
            // Closing from the strip asks about saving first.
            var closeBtn = CreateIconButton("", closeIcon, (s, e) => CloseCurrentDocument(true), "Закрыть документ");
            closeBtn.Alignment = ToolStripItemAlignment.Right;
            closeBtn.Margin = new Padding(0, 0, 5, 0);
            navStrip.Items.Add(closeBtn);

            _thumbnailsPanel = new ThumbnailsPanel(_pdfViewer);
            _thumbnailsPanel.Dock = DockStyle.Fill;

            _richTextEditorPanel = new RichTextEditorPanel(_pdfViewer);
            // Formatting chosen in the rich-text panel arms the viewer's text mode with those
            // settings.
            _richTextEditorPanel.ApplyFormatting += (s, settings) => _pdfViewer.ActivateTextMode(settings);
            // When a text edit is done, the side panel returns to the file explorer.
            _richTextEditorPanel.EditCompleted += (s, e) =>
            {
                _currentSidePanelMode = SidePanelMode.FileExplorer;
                UpdateSidePanelContent();
                if (_btnRichTextMode != null) _btnRichTextMode.Checked = false;
                if (_btnFileExplorerMode != null) _btnFileExplorerMode.Checked = true;
            };

            _pageLayoutPanel = new PageLayoutPanel(_pdfViewer);
            _pageLayoutPanel.Dock = DockStyle.Fill;

            _fileExplorerPanel = new FileExplorerPanel();
            _fileExplorerPanel.Dock = DockStyle.Fill;
            _fileExplorerPanel.Visible = true;
            // A picked file opens through OnFileSelectedFromExplorer.
            _fileExplorerPanel.FileSelected += OnFileSelectedFromExplorer;
            _sidePanel.Controls.Add(_fileExplorerPanel);
            // A renamed project keeps the viewer pointing at the new path, so the next save does
            // not recreate the old file.
            // Only a rename of the open project does that: its file is then no longer where the
            // viewer has it.
            _fileExplorerPanel.ProjectRenamed += (s, newPath) =>
            {
                string openPath = _pdfViewer?.GetProjectFilePath();
                if (openPath != null && !File.Exists(openPath))
                    _pdfViewer.UpdateDikaPath(newPath);
            };
            // Deleting the file of the open project closes that project without offering to save.
            _fileExplorerPanel.FileDeleted += (s, path) =>
            {
                if (_pdfViewer != null && _pdfViewer.GetProjectFilePath() == path)
                    CloseCurrentDocument(false);
            };

            _startPanel = new StartPanel();
            // Changing settings on the start panel shows or hides toolbar buttons at once.
            _startPanel.SettingsChanged += (s, e) => UpdateToolbarButtons();
            _startPanel.SetPdfViewer(_pdfViewer);
            _startPanel.OpenFileExplorerRequested += (s, e) => SwitchToFileExplorerMode(null, null);
            _sidePanel.Controls.Add(_startPanel);
            _startPanel.Visible = false;

            // Builds and opens a new one-page project. The user is asked about unsaved changes,
            // the current project is closed, and the new file is named from the current date and
            // time to the minute. A second project in the same minute would reuse that name, so it
            // gets a GUID name instead.
            _startPanel.NewProjectRequested += async (s, ev) =>
            {
                // Re-entry guard. A request that arrives while one is still running is dropped.
                if (_isCreatingProject) return;
                if (!AskSaveBeforeClose("Сохранить изменения перед созданием нового проекта?")) return;

                _isCreatingProject = true;
                ShowLoadingIndicator("Создание проекта...");
                this.Cursor = Cursors.WaitCursor;
                try
                {
                    // The current project is closed before creation starts, so it stays closed
                    // even if creation then fails.
                    _pdfViewer?.CloseProject();
                    string projectsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PelsaTor");
                    Directory.CreateDirectory(projectsFolder);
                    string fileName = string.Format("Проект от {0:dd-MM-yyyy}, в {1:HH-mm} .dika", DateTime.Now, DateTime.Now);
                    string dikaPath = Path.Combine(projectsFolder, fileName);
                    if (File.Exists(dikaPath))
                    {
                        dikaPath = Path.Combine(projectsFolder, $"{Guid.NewGuid():N}.dika");
                    }

                    var orientation = _startPanel.SelectedPageOrientation;
                    // The start panel's orientation type is mapped to PdfSharp's; any value other
                    // than Landscape becomes Portrait.
                    var pdfOrientation = orientation == PelsaTor.Services.PageOrientation.Landscape
                        ? PdfSharp.PageOrientation.Landscape
                        : PdfSharp.PageOrientation.Portrait;

                    // Writing the blank one-page PDF and converting it run on a worker thread. The
                    // temporary PDF is deleted once conversion is done.
                    await Task.Run(() =>
                    {
                        string tempPdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".pdf");
                        using (var doc = new PdfSharp.Pdf.PdfDocument())
                        {
                            doc.AddPage().Orientation = pdfOrientation;
                            doc.Save(tempPdf);
                        }
                        PdfViewer.ConvertPdfToDika(tempPdf, dikaPath, null);
                        File.Delete(tempPdf);
                    });

                    // Points the explorer at the projects folder so the new file appears in its
                    // list.
                    _fileExplorerPanel?.SetCurrentFolder(projectsFolder);
                    await LoadProjectAsync(dikaPath);
                }
                catch (Exception ex)
                {
                    // The error text is shown; the loading indicator, cursor and guard flag are
                    // reset in finally.
                    CustomMessageBox.Show("Ошибка при создании проекта: " + ex.Message, "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                finally
                {
                    _isCreatingProject = false;
                    HideLoadingIndicator();
                    this.Cursor = Cursors.Default;
                }
            };

            // Printing needs a valid license, like export.
            _startPanel.PrintRequested += (s, ev) =>
            {
                if (!EnsureLicenseForPdfOutput()) return;
                _pdfViewer.Print();
            };
            // Export goes through ExportPdfWithAnnotations, which does its own license check.
            _startPanel.ExportToPdfRequested += (s, ev) => ExportPdfWithAnnotations(s, ev);
            _startPanel.ExitRequested += (s, e) => Close();

            _penSettingsPanel = new PenSettingsPanel();
            _penSettingsPanel.Dock = DockStyle.Fill;
            _penSettingsPanel.Visible = false;
            // Pen settings applied in the panel arm the viewer's pen mode.
            _penSettingsPanel.ApplyPenSettings += (s, settings) => _pdfViewer.ActivatePenMode(settings);
            _penSettingsPanel.Viewer = _pdfViewer;

            _gridSettingsPanel = new GridSettingsPanel(this);
            _gridSettingsPanel.Dock = DockStyle.Fill;
            _gridSettingsPanel.Visible = false;
            _sidePanel.Controls.Add(_gridSettingsPanel);

            _shapeSettingsPanel = new ShapeSettingsPanel(this);
            _shapeSettingsPanel.Dock = DockStyle.Fill;
            _shapeSettingsPanel.Visible = false;
            _shapeSettingsPanel.Viewer = _pdfViewer;
            _sidePanel.Controls.Add(_shapeSettingsPanel);

            _lineSettingsPanel = new LineSettingsPanel(this);
            _lineSettingsPanel.Dock = DockStyle.Fill;
            _lineSettingsPanel.Visible = false;
            _lineSettingsPanel.Viewer = _pdfViewer;
            _sidePanel.Controls.Add(_lineSettingsPanel);

            _highlightSettingsPanel = new HighlightSettingsPanel(this);
            _highlightSettingsPanel.Dock = DockStyle.Fill;
            _highlightSettingsPanel.Visible = false;
            _highlightSettingsPanel.Viewer = _pdfViewer;
            _sidePanel.Controls.Add(_highlightSettingsPanel);

            _imageSettingsPanel = new ImageSettingsPanel(this);
            _imageSettingsPanel.Dock = DockStyle.Fill;
            _imageSettingsPanel.Visible = false;
            _imageSettingsPanel.Viewer = _pdfViewer;
            _sidePanel.Controls.Add(_imageSettingsPanel);

            _historyPanel = new HistoryPanel(_pdfViewer);
            _historyPanel.Dock = DockStyle.Fill;
            _historyPanel.Visible = false;
            _sidePanel.Controls.Add(_historyPanel);

            // The comments panel also receives the viewer's note manager, which is taken from this
            // first viewer when the panel is built.
            _commentsPanel = new CommentsPanel(_pdfViewer, _pdfViewer.GetNoteManager());
            _commentsPanel.Dock = DockStyle.Fill;
            _commentsPanel.Visible = false;
            // Closing the comments panel returns to the file explorer.
            _commentsPanel.CloseRequested += (s, e) => SwitchToFileExplorerMode(null, null);

            _ocrPanel = new OcrPanel(_pdfViewer);
            _ocrPanel.Dock = DockStyle.Fill;
            _ocrPanel.Visible = false;
            _sidePanel.Controls.Add(_ocrPanel);

            _watermarkSettingsPanel = new WatermarkSettingsPanel(this);
            _watermarkSettingsPanel.Dock = DockStyle.Fill;
            _watermarkSettingsPanel.Visible = false;

            _annotationPositionPanel = new AnnotationPositionPanel(this);
            _annotationPositionPanel.Dock = DockStyle.Fill;
            _annotationPositionPanel.Visible = false;

            _ocrZonePanel = new OcrZonePanel(_pdfViewer);
            _ocrZonePanel.Dock = DockStyle.Fill;
            _ocrZonePanel.Visible = false;
            // Ignored when no document is open. Otherwise the annotation goes to the rich-text
            // panel in edit mode, as with the viewer's own text-edit request.
            _ocrZonePanel.RequestTextEditor += (s, e) =>
            {
                if (_pdfViewer.TotalPages == 0) return;
                _richTextEditorPanel.EnterEditMode(e.Annotation, e.Settings, e.FullText);
                SwitchToRichTextMode(s, e);
            };

            _mergeFilesPanel = new MergeFilesPanel(this);
            _mergeFilesPanel.Dock = DockStyle.Fill;
            _mergeFilesPanel.Visible = false;
            // A finished merge returns to the explorer and opens the merged file, which
            // ReloadDocument converts into a new project.
            _mergeFilesPanel.MergeCompleted += (s, outputPath) =>
            {
                SwitchToFileExplorerMode(null, null);
                ReloadDocument(outputPath);
            };
            _mergeFilesPanel.MergeCancelled += (s, e) => SwitchToFileExplorerMode(null, null);

            _chatAIPanel = new ChatAIPanel();
            _chatAIPanel.Dock = DockStyle.Fill;
            _chatAIPanel.Visible = false;
            // Cancelling the chat returns to Home.
            _chatAIPanel.Cancelled += (s, e) => SwitchToStartMode(s, e);

            _tableEditorPanel = new TableEditorPanel();
            _tableEditorPanel.Dock = DockStyle.Fill;
            _tableEditorPanel.Visible = false;
            _tableEditorPanel.SetViewer(_pdfViewer);
            _tableEditorPanel.TableDataApplied += OnTableDataApplied;
            // Cancelling table editing forgets the table being edited, so the next Apply inserts a
            // new table.
            _tableEditorPanel.EditingCancelled += (s, e) =>
            {
                _editingTableId = null;
                SwitchToStartMode(s, e);
            };
            _tableEditorPanel.TableDeletionRequested += OnTableDeletionRequested;

            // Not docked here, unlike the other panels.
            _imageFormatPanel = new ImageFormatPanel(this);
            _imageFormatPanel.Visible = false;

            _sidePanel.Controls.Add(_imageFormatPanel);
            _sidePanel.Controls.Add(_chatAIPanel);
            _sidePanel.Controls.Add(_tableEditorPanel);
            _sidePanel.Controls.Add(_mergeFilesPanel);
            _sidePanel.Controls.Add(_ocrZonePanel);
            _sidePanel.Controls.Add(_annotationPositionPanel);
            _sidePanel.Controls.Add(_ocrPanel);
            _sidePanel.Controls.Add(_watermarkSettingsPanel);
            _sidePanel.Controls.Add(_commentsPanel);
            _sidePanel.Controls.Add(_pageManagerPanel);
            _sidePanel.Controls.Add(_historyPanel);
            _sidePanel.Controls.Add(_imageSettingsPanel);
            _sidePanel.Controls.Add(_highlightSettingsPanel);
            _sidePanel.Controls.Add(_lineSettingsPanel);
            _sidePanel.Controls.Add(_shapeSettingsPanel);
            _sidePanel.Controls.Add(_gridSettingsPanel);
            _sidePanel.Controls.Add(_penSettingsPanel);
            _sidePanel.Controls.Add(_thumbnailsPanel);
            _sidePanel.Controls.Add(_richTextEditorPanel);
            _sidePanel.Controls.Add(_pageLayoutPanel);
            // The navigation panel is added last.
            _sidePanel.Controls.Add(navPanel);

            _thumbnailsPanel.Visible = false;
            _richTextEditorPanel.Visible = false;

            this.Controls.Add(_sidePanel);

            // BringToFront moves the viewer to the front of the form's z-order after the side
            // panel has been added.
            if (_pdfViewer != null)
            {
                _pdfViewer.Dock = DockStyle.Fill;
                _pdfViewer.BringToFront();
            }

            // Start-up state: Home mode with only its button checked.
            _currentSidePanelMode = SidePanelMode.Start;
            if (_btnHomeMode != null)
            {
                _btnHomeMode.Checked = true;
                _btnHomeMode.Invalidate();
            }
            if (_btnThumbnailsMode != null) _btnThumbnailsMode.Checked = false;
            if (_btnRichTextMode != null) _btnRichTextMode.Checked = false;
            if (_btnPageLayoutMode != null) _btnPageLayoutMode.Checked = false;
            if (_btnFileExplorerMode != null) _btnFileExplorerMode.Checked = false;
            UpdateSidePanelContent();
        }

        /// <summary>
        /// CurrentPage is zero-based, so it is shown plus one: page index 0 of 12 reads "1" and "из
        /// 12". With no pages, both go back to the "*" placeholders.
        /// </summary>
        private void UpdatePageIndicator()
        {
            if (_currentPageBtn != null && _pdfViewer != null && _pdfViewer.TotalPages > 0)
            {
                _currentPageBtn.Text = (_pdfViewer.CurrentPage + 1).ToString();
                _totalPagesLabel.Text = $"из {_pdfViewer.TotalPages}";
            }
            else if (_currentPageBtn != null)
            {
                _currentPageBtn.Text = "*";
                _totalPagesLabel.Text = "из *";
            }
        }

        /// <summary>
        /// Saves the formula with its zero-based page and a one-based label, then lets the user
        /// place it: the viewer enters a preview mode with the formula's JSON, its preview and its
        /// stored id. An empty JSON skips placement. The editor is hidden either way.
        /// </summary>
        private void FormulaEditor_FormulaApplied(object sender, string formula)
        {
            if (_pdfViewer != null)
            {
                string preview = _formulaEditor.GetFormulaPreview();
                string formulaId = _formulaEditor.SaveCurrentFormulaToStorage(_pdfViewer.CurrentPage, $"Формула на странице {_pdfViewer.CurrentPage + 1}");
                string formulaJson = _formulaEditor.GetFormulaJson();
                if (!string.IsNullOrEmpty(formulaJson))
                {
                    _pdfViewer.EnterFormulaPreviewMode(formulaJson, preview, formulaId);
                }
            }
            _formulaEditor.Visible = false;
        }

        /// <summary>
        /// Called after CheckOnClick has flipped the button, so Checked holds the requested state:
        /// checked opens the editor, unchecked hides it.
        /// </summary>
        private void ToggleFormulaMode(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var btn = sender as ToolStripButton;
                if (btn != null) btn.Checked = false;
                return;
            }

            var button = sender as ToolStripButton;
            if (button != null && button.Checked)
            {
                if (_btnChemFormulaMode != null && _btnChemFormulaMode.Checked)
                {
                    _btnChemFormulaMode.Checked = false;
                    if (_chemFormulaEditor != null) _chemFormulaEditor.Visible = false;
                }
                if (_richTextEditorButton != null) _richTextEditorButton.Checked = false;

                string docPath = _pdfViewer?.GetCurrentDocumentPath();
                // Created on first use, bound to the current document's path when there is one,
                // and placed over the form, hidden until it is positioned below.
                if (_formulaEditor == null)
                {
                    if (!string.IsNullOrEmpty(docPath))
                        _formulaEditor = new ProLormedexTextBox(docPath);
                    else
                        _formulaEditor = new ProLormedexTextBox();

                    _formulaEditor.FormulaApplied += FormulaEditor_FormulaApplied;
                    // When the editor is hidden by any means, the button is unchecked, so the two
                    // always match.
                    _formulaEditor.VisibleChanged += (s, ev) =>
                    {
                        if (!_formulaEditor.Visible && _btnFormulaMode != null)
                            _btnFormulaMode.Checked = false;
                    };
                    _formulaEditor.Visible = false;
                    this.Controls.Add(_formulaEditor);
                    _formulaEditor.BringToFront();
                }
                else
                {
                    // A reused editor is rebound and cleared only when the document path has
                    // changed since its last use; otherwise the formula in progress is kept.
                    string currentPath = _pdfViewer?.GetCurrentDocumentPath();
                    if (currentPath != _formulaEditor.GetCurrentDocumentPath())
                    {
                        _formulaEditor.SetDocumentPath(currentPath);
                        _formulaEditor.ResetForNewFormula();
                    }
                }

                // Placed 10 pixels from the left and centred vertically: a 900-pixel client height
                // and a 400-pixel editor give y = 250.
                _formulaEditor.Location = new Point(10, (ClientSize.Height - _formulaEditor.Height) / 2);
                _formulaEditor.Visible = true;
                _formulaEditor.BringToFront();
            }
            else if (_formulaEditor != null)
            {
                _formulaEditor.Visible = false;
            }
        }

        /// <summary>
        /// Same flow as the math formula handler, but using the viewer's chemistry preview mode and
        /// a chemistry label.
        /// </summary>
        private void ChemFormulaEditor_FormulaApplied(object sender, string formula)
        {
            if (_pdfViewer != null)
            {
                string preview = _chemFormulaEditor.GetFormulaPreview();
                string formulaId = _chemFormulaEditor.SaveCurrentFormulaToStorage(_pdfViewer.CurrentPage, $"Хим. формула на странице {_pdfViewer.CurrentPage + 1}");
                string formulaJson = _chemFormulaEditor.GetFormulaJson();
                if (!string.IsNullOrEmpty(formulaJson))
                {
                    _pdfViewer.EnterChemFormulaPreviewMode(formulaJson, preview, formulaId);
                }
            }
            _chemFormulaEditor.Visible = false;
        }

        /// <summary>
        /// Mirrors ToggleFormulaMode for the chemistry editor; each toggle closes the other editor
        /// before it opens its own.
        /// </summary>
        private void ToggleChemFormulaMode(object sender, EventArgs e)
        {
            if (_pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var btn = sender as ToolStripButton;
                if (btn != null) btn.Checked = false;
                return;
            }

            var button = sender as ToolStripButton;
            if (button != null && button.Checked)
            {
                if (_btnFormulaMode != null && _btnFormulaMode.Checked)
                {
                    _btnFormulaMode.Checked = false;
                    if (_formulaEditor != null) _formulaEditor.Visible = false;
                }
                if (_richTextEditorButton != null) _richTextEditorButton.Checked = false;

                string docPath = _pdfViewer?.GetCurrentDocumentPath();
                if (_chemFormulaEditor == null)
                {
                    if (!string.IsNullOrEmpty(docPath))
                        _chemFormulaEditor = new ProLormedexChemTextBox(docPath);
                    else
                        _chemFormulaEditor = new ProLormedexChemTextBox();

                    _chemFormulaEditor.FormulaApplied += ChemFormulaEditor_FormulaApplied;
                    _chemFormulaEditor.VisibleChanged += (s, ev) =>
                    {
                        if (!_chemFormulaEditor.Visible && _btnChemFormulaMode != null)
                            _btnChemFormulaMode.Checked = false;
                    };
                    _chemFormulaEditor.Visible = false;
                    this.Controls.Add(_chemFormulaEditor);
                    _chemFormulaEditor.BringToFront();
                }
                else
                {
                    string currentPath = _pdfViewer?.GetCurrentDocumentPath();
                    if (currentPath != _chemFormulaEditor.GetCurrentDocumentPath())
                    {
                        _chemFormulaEditor.SetDocumentPath(currentPath);
                        _chemFormulaEditor.ResetForNewFormula();
                    }
                }

                _chemFormulaEditor.Location = new Point(10, (ClientSize.Height - _chemFormulaEditor.Height) / 2);
                _chemFormulaEditor.Visible = true;
                _chemFormulaEditor.BringToFront();
            }
            else if (_chemFormulaEditor != null)
            {
                _chemFormulaEditor.Visible = false;
            }
        }

        /// <summary>
        /// Handles a file picked in the explorer. A project file opens as it is. A PDF maps to a
        /// project with the same name in the projects folder: if one exists, the user chooses
        /// between opening it, converting again over it, or cancelling; otherwise it is converted.
        /// The save question comes first, so cancelling there leaves the current document
        /// untouched.
        /// </summary>
        private async void OnFileSelectedFromExplorer(object sender, string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;
            if (!AskSaveBeforeClose("Сохранить изменения в текущем документе?")) return;

            string ext = Path.GetExtension(filePath).ToLower();
            string dikaPath = filePath;
            bool needConvert = false;

            if (ext == ".pdf")
            {
                string projectsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PelsaTor");
                Directory.CreateDirectory(projectsFolder);
                string baseName = Path.GetFileNameWithoutExtension(filePath);
                dikaPath = Path.Combine(projectsFolder, baseName + ".dika");

                if (File.Exists(dikaPath))
                {
                    var result = CustomMessageBox.Show(
                        $"Для документа '{Path.GetFileName(filePath)}' уже есть файл проекта.\n" +
                        "Что вы хотите сделать?\n\n" +
                        "Да – открыть существующий проект\n(с сохранением ранее сделанных изменений)\n" +
                        "Нет – создать новый проект (перезаписать существующий)\n" +
                        "Отмена – отменить открытие",
                        "Файл проекта существует",
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Question);

                    if (result == DialogResult.Cancel) return;
                    // Yes opens the saved project; No converts again, overwriting it.
                    needConvert = result != DialogResult.Yes;
                }
                else
                {
                    needConvert = true;
                }
            }

            ShowLoadingIndicator("Загрузка проекта...");
            this.Cursor = Cursors.WaitCursor;
            try
            {
                if (needConvert)
                {
                    string password = null;
                    // The password is asked for only when converting. Returning from inside try
                    // still runs finally, so the loading dialog closes.
                    if (PdfRenderer.RequiresPassword(filePath))
                    {
                        password = PasswordPromptDialog.Prompt(this, Path.GetFileName(filePath));
                        if (password == null) return;
                    }
                    PdfViewer.ConvertPdfToDika(filePath, dikaPath, password);
                    // A conversion that wrote no project ends without a message.
                    if (!File.Exists(dikaPath)) return;
                }
                await LoadProjectAsync(dikaPath);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка открытия файла: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                HideLoadingIndicator();
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Shows the file name, with an asterisk while there are unsaved changes. A viewer with no
        /// path leaves the title unchanged.
        /// </summary>
        private void UpdateWindowTitle()
        {
            if (_pdfViewer == null) return;
            string path = _pdfViewer.GetCurrentDocumentPath();
            if (!string.IsNullOrEmpty(path))
            {
                string fileName = Path.GetFileName(path);
                this.Text = _pdfViewer.IsModified ? $"PelsaTor - {fileName} *" : $"PelsaTor - {fileName}";
            }
        }

        /// <summary>
        /// Merges PDFs through file dialogs. The current document comes first in the list: as a
        /// temporary save when it has unsaved changes and the user picks Yes, or from its path when
        /// it is unmodified; No on a modified document leaves it out. The picked files follow, at
        /// least two files in total are required, and files under the temp folder are deleted at
        /// the end.
        /// </summary>
        private void MergePdf(object sender, EventArgs e)
        {
            var files = new List<string>();

            if (_pdfViewer != null && _pdfViewer.IsModified)
            {
                var result = CustomMessageBox.Show("Сохранить изменения в текущем документе перед объединением?", "Сохранение", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (result == DialogResult.Cancel) return;
                if (result == DialogResult.Yes)
                {
                    string tempFile = _pdfViewer.SaveToTempFile();
                    files.Add(tempFile);
                }
            }
            else if (_pdfViewer != null && !string.IsNullOrEmpty(_pdfViewer.GetCurrentDocumentPath()))
            {
                files.Add(_pdfViewer.GetCurrentDocumentPath());
            }

            using (var ofd = new OpenFileDialog())
            {
                ofd.Title = "Выберите PDF-файлы для объединения";
                ofd.Filter = "PDF files (*.pdf)|*.pdf";
                ofd.Multiselect = true;
                if (ofd.ShowDialog() != DialogResult.OK) return;
                files.AddRange(ofd.FileNames);
            }

            if (files.Count < 2)
            {
                CustomMessageBox.Show("Выберите хотя бы два файла для объединения.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = "PDF files (*.pdf)|*.pdf";
                sfd.Title = "Сохранить объединённый PDF как...";
                if (sfd.ShowDialog() != DialogResult.OK) return;

                // The result is offered for opening only when the merge service reports success.
                if (PdfMergeSplitService.MergePdfDocuments(files.ToArray(), sfd.FileName, false) &&
                    CustomMessageBox.Show("Объединение завершено. Открыть полученный документ?", "Успех", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    ReloadDocument(sfd.FileName);
                }
            }

            foreach (string file in files)
            {
                // Only files inside the temp folder are deleted, so the user's own input files are
                // never removed.
                if (file.StartsWith(Path.GetTempPath()) && File.Exists(file))
                {
                    try { File.Delete(file); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Splits the document with its annotations included. The whole document is first exported
        /// to a temporary PDF the same way Export does it. The dialog's jobs then cut that file
        /// into parts, and the temporary file is deleted at the end.
        /// </summary>
        private async void SplitPdfIntoGroups(object sender, EventArgs e)
        {
            if (!EnsureLicenseForPdfOutput()) return;

            if (_pdfViewer == null || _pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте PDF-документ.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string tempPdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".pdf");
            try
            {
                var renderer = _pdfViewer.GetRenderer();
                var document = _pdfViewer.GetDocument();
                float zoom = _pdfViewer.GetZoom();
                // Formula annotations stored in the document are dropped and rebuilt from the
                // viewer's formula collections, so each formula goes into the export once, with
                // the data those collections hold.
                var annotations = document.Annotations
                    .Where(a => a.Type != AnnotationType.Formula && a.Type != AnnotationType.ChemFormula)
                    .ToList();
                annotations.AddRange(_pdfViewer.GetAllFormulas().Select(f => new Annotation
                {
                    PageNumber = f.PageNumber,
                    Bounds = f.Bounds,
                    Type = AnnotationType.Formula,
                    FormulaDataJson = f.FormulaDataJson
                }));
                annotations.AddRange(_pdfViewer.GetAllChemFormulas().Select(c => new Annotation
                {
                    PageNumber = c.PageNumber,
                    Bounds = c.Bounds,
                    Type = AnnotationType.ChemFormula,
                    ChemFormulaDataJson = c.FormulaDataJson
                }));
                int totalPages = document.TotalPages;
                // The password argument is null, so the temporary file is written without
                // encryption.
                OdtExporter.ExportToPdf(renderer, zoom, annotations, totalPages, tempPdf, _pdfViewer, null, null);
            }
            catch (Exception ex)
            {
                // If preparation fails, nothing is split and the dialog is never shown.
                CustomMessageBox.Show($"Не удалось подготовить PDF для разбиения: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The dialog is sized from the viewer's page count. Nothing is written unless it
            // returns OK with at least one job.
            using (var dlg = new SplitPdfDialog(_pdfViewer.TotalPages))
            {
                if (dlg.ShowDialog() == DialogResult.OK && dlg.Jobs.Count > 0)
                {
                    try
                    {
                        // Parts named without a folder go next to the project, not next to the
                        // temporary export.
                        await SplitAndSaveAsync(tempPdf, dlg.Jobs, Path.GetDirectoryName(_pdfViewer.GetProjectFilePath()));
                        CustomMessageBox.Show("Разбиение завершено.", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        CustomMessageBox.Show($"Ошибка при разбиении: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }

            // The temporary export is removed whether splitting succeeded, failed or was
            // cancelled; a failed delete is ignored.
            if (File.Exists(tempPdf))
            {
                try { File.Delete(tempPdf); }
                catch { }
            }
        }

        private void ExportToPdf(object sender, EventArgs e)
        {
            if (!EnsureLicenseForPdfOutput()) return;

            // Checks that a document is open only after the license check, so an unlicensed user
            // sees the license offer first.
            if (_pdfViewer?.GetDocument() == null || _pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Нет открытого документа для экспорта.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            using (SaveFileDialog sfd = new SaveFileDialog() { Filter = "PDF files (*.pdf)|*.pdf", Title = "Экспорт документа с аннотациями в PDF" })
            {
                // The suggested file name is the current document's base name.
                sfd.FileName = Path.GetFileNameWithoutExtension(_pdfViewer.GetCurrentDocumentPath());
                if (sfd.ShowDialog() != DialogResult.OK) return;

                try
                {
                    var renderer = _pdfViewer.GetRenderer();
                    var document = _pdfViewer.GetDocument();
                    int totalPages = document.TotalPages;
                    float zoom = _pdfViewer.GetZoom();
                    var annotations = document.Annotations
                        .Where(a => a.Type != AnnotationType.Formula && a.Type != AnnotationType.ChemFormula)
                        .ToList();
                    if (_pdfViewer != null)
                    {
                        annotations.AddRange(_pdfViewer.GetAllFormulas().Select(f => new Annotation
                        {
                            PageNumber = f.PageNumber,
                            Bounds = f.Bounds,
                            Type = AnnotationType.Formula,
                            FormulaDataJson = f.FormulaDataJson
                        }));
                        annotations.AddRange(_pdfViewer.GetAllChemFormulas().Select(c => new Annotation
                        {
                            PageNumber = c.PageNumber,
                            Bounds = c.Bounds,
                            Type = AnnotationType.ChemFormula,
                            ChemFormulaDataJson = c.FormulaDataJson
                        }));
                    }

                    // GetEncryptionPasswordOrNull also returns null after showing a warning. With
                    // encryption switched on, null therefore means the export is abandoned; with
                    // it off, null means an unencrypted file.
                    string password = GetEncryptionPasswordOrNull();
                    if (_startPanel != null && _startPanel.IsEncryptionEnabled && password == null) return;

                    OdtExporter.ExportToPdf(renderer, zoom, annotations, totalPages, sfd.FileName, _pdfViewer, password, null);
                    CustomMessageBox.Show(
                        string.IsNullOrEmpty(password) ? "PDF с аннотациями успешно сохранён." : "PDF с аннотациями успешно сохранён (зашифрован паролем).",
                        "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show($"Ошибка экспорта в PDF: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Export handler that the start panel uses. It follows the same steps as ExportToPdf, with
        /// shorter messages.
        /// </summary>
        private void ExportPdfWithAnnotations(object sender, EventArgs e)
        {
            if (!EnsureLicenseForPdfOutput()) return;

            if (_pdfViewer?.GetDocument() == null || _pdfViewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Нет открытого документа.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            using (SaveFileDialog sfd = new SaveFileDialog() { Filter = "PDF files (*.pdf)|*.pdf", Title = "Экспорт документа с аннотациями в PDF" })
            {
                sfd.FileName = Path.GetFileNameWithoutExtension(_pdfViewer.GetCurrentDocumentPath());
                if (sfd.ShowDialog() != DialogResult.OK) return;

                try
                {
                    var renderer = _pdfViewer.GetRenderer();
                    var document = _pdfViewer.GetDocument();
                    float zoom = _pdfViewer.GetZoom();
                    var annotations = document.Annotations
                        .Where(a => a.Type != AnnotationType.Formula && a.Type != AnnotationType.ChemFormula)
                        .ToList();
                    if (_pdfViewer != null)
                    {
                        annotations.AddRange(_pdfViewer.GetAllFormulas().Select(f => new Annotation
                        {
                            PageNumber = f.PageNumber,
                            Bounds = f.Bounds,
                            Type = AnnotationType.Formula,
                            FormulaDataJson = f.FormulaDataJson
                        }));
                        annotations.AddRange(_pdfViewer.GetAllChemFormulas().Select(c => new Annotation
                        {
                            PageNumber = c.PageNumber,
                            Bounds = c.Bounds,
                            Type = AnnotationType.ChemFormula,
                            ChemFormulaDataJson = c.FormulaDataJson
                        }));
                    }
                    int totalPages = document.TotalPages;

                    string password = GetEncryptionPasswordOrNull();
                    // Abandons quietly, since the password problem has already been shown.
                    if (_startPanel != null && _startPanel.IsEncryptionEnabled && password == null) return;

                    OdtExporter.ExportToPdf(renderer, zoom, annotations, totalPages, sfd.FileName, _pdfViewer, password, null);
                    CustomMessageBox.Show(
                        string.IsNullOrEmpty(password) ? "PDF с аннотациями сохранён." : "PDF с аннотациями сохранён (зашифрован паролем).",
                        "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show($"Ошибка: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Public entry used by the viewer's selection event: the position panel gets the selected
        /// items, refreshes its fields and becomes the visible panel.
        /// </summary>
        public void ShowAnnotationPositionPanel(List<ISelectable> selectables)
        {
            _annotationPositionPanel?.SetSelectableList(selectables);
            _annotationPositionPanel?.UpdateValues();
            SwitchToAnnotationPositionMode();
        }
        /// <summary>
        /// Clearing the selection returns the side panel to the file explorer;
        /// UpdateAnnotationPositionPanel refreshes the fields while items move.
        /// </summary>
        public void HideAnnotationPositionPanel() { SwitchToFileExplorerMode(null, null); }
        public void UpdateAnnotationPositionPanel() { _annotationPositionPanel?.UpdateValues(); }

        /// <summary>
        /// The A4 fragment's project path, or null when no project was written.
        /// </summary>
        private void OnFragmentSaved(object sender, string fragmentPath)
        {
            if (fragmentPath != null)
                CustomMessageBox.Show($"Фрагмент сохранён:\n{fragmentPath}", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                CustomMessageBox.Show("Фрагмент не сохранён.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Connects a viewer's events to this form and its panels. LoadProjectAsync repeats most of
        /// these subscriptions inline for each new viewer, so an event added here has to be added
        /// there too. Besides the viewer, it subscribes the pen, shape, line, highlight and image
        /// panels' EditCompleted events, which belong to those long-lived panels and return to the
        /// file explorer.
        /// </summary>
        private void AttachPdfViewerEvents(PdfViewer viewer)
        {
            // The undo and redo buttons follow both page turns and history changes; the window
            // title follows the modified flag.
            viewer.PageChanged += (s, page) => UpdateUndoRedoButtons();
            viewer.CurrentPageHistoryChanged += (s, e) => UpdateUndoRedoButtons();
            viewer.ModifiedStateChanged += (s, e) => UpdateWindowTitle();

            // A request for a new note and a right click on an existing note both end in the
            // comments panel: the first with a blank entry, the second showing that note.
            viewer.RequestNoteMode += (s, e) =>
            {
                _commentsPanel.ShowNewComment();
                SwitchToCommentsMode();
            };

            viewer.NoteRightClicked += (s, annotation) =>
            {
                _commentsPanel.ShowComment(annotation);
                SwitchToCommentsMode();
            };

            viewer.EditTextRequested += (s, e) =>
            {
                _richTextEditorPanel.EnterEditMode(e.Annotation, e.Settings, e.FullText);
                SwitchToRichTextMode(s, e);
            };
            viewer.PageChanged += PdfViewer_PageChanged;
            // Shift with a left click on an image opens the image format panel.
            viewer.ShiftLmbOnImage += (s, e) => SwitchToImageFormatMode();
            viewer.FragmentSaved += OnFragmentSaved;

            viewer.AnnotationSelectionRequested += (s, list) =>
            {
                ShowAnnotationPositionPanel(list);
            };
            viewer.SelectionCleared += OnSelectionCleared;
            viewer.AnnotationPositionChanged += (s, e) => UpdateAnnotationPositionPanel();

            viewer.EditPenRequested += OnEditPenRequested;
            _penSettingsPanel.EditCompleted += (s, e) => SwitchToFileExplorerMode(null, null);

            viewer.EditShapeRequested += OnEditShapeRequested;
            _shapeSettingsPanel.EditCompleted += (s, e) => SwitchToFileExplorerMode(null, null);

            viewer.EditLineRequested += OnEditLineRequested;
            _lineSettingsPanel.EditCompleted += (s, e) => SwitchToFileExplorerMode(null, null);

            viewer.EditHighlightRequested += OnEditHighlightRequested;
            _highlightSettingsPanel.EditCompleted += (s, e) => SwitchToFileExplorerMode(null, null);

            viewer.EditImageRequested += OnEditImageRequested;
            _imageSettingsPanel.EditCompleted += (s, e) => SwitchToFileExplorerMode(null, null);

            // After an image is placed, the image panel clears its pending image.
            viewer.ImageInserted += (s, annotation) => _imageSettingsPanel.ClearAfterInsert();

            viewer.EditTableRequested += OnEditTableRequested;
        }

        private void OnEditPenRequested(object sender, Annotation annotation)
        {
            // Ignores anything that is not a pen stroke. Only pen mode is reset before the panel
            // enters edit mode for that stroke; the other edit handlers reset all modes.
            if (annotation == null || annotation.Type != AnnotationType.PenStroke) return;
            _pdfViewer?.ResetPenMode();
            _penSettingsPanel.EnterEditMode(annotation);
            SwitchToPenMode(null, null);
        }
        private void OnEditShapeRequested(object sender, Annotation annotation)
        {
            // Each edit handler checks the annotation type, switches off the viewer's modes, loads
            // the annotation into its panel, and opens that panel through the matching switcher.
            if (annotation == null || annotation.Type != AnnotationType.Shape) return;
            _pdfViewer?.ResetAllModes();
            _shapeSettingsPanel.EnterEditMode(annotation);
            SwitchToShapeSettings(null, null);
        }
        private void OnEditLineRequested(object sender, Annotation annotation)
        {
            if (annotation == null || annotation.Type != AnnotationType.Line) return;
            _pdfViewer?.ResetAllModes();
            _lineSettingsPanel.EnterEditMode(annotation);
            SwitchToLineSettings(sender, null);
        }
        private void OnEditHighlightRequested(object sender, Annotation annotation)
        {
            if (annotation == null || annotation.Type != AnnotationType.Highlight) return;
            _pdfViewer?.ResetAllModes();
            _highlightSettingsPanel.EnterEditMode(annotation);
            SwitchToHighlightSettings(sender, null);
        }
        private void OnEditImageRequested(object sender, Annotation annotation)
        {
            if (annotation == null || annotation.Type != AnnotationType.Image) return;
            _pdfViewer?.ResetAllModes();
            _imageSettingsPanel.EnterEditMode(annotation);
            SwitchToImageSettings(sender, null);
        }
        private void OnSelectionCleared(object sender, EventArgs e)
        {
            HideAnnotationPositionPanel();
        }
        private void OnEditTableRequested(object sender, Annotation annotation)
        {
            // Keeping the id makes the next Apply update this table rather than insert a new one.
            _editingTableId = annotation.Id;
            _tableEditorPanel.EnterEditMode(annotation);
            SwitchToTableMode(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Rebinds both floating formula editors to the current document path, which is null when
        /// none is open, clears their work, hides them and unchecks their buttons.
        /// </summary>
        private void ResetFormulaEditorsForNewDocument()
        {
            string newPath = _pdfViewer?.GetCurrentDocumentPath();

            if (_formulaEditor != null)
            {
                _formulaEditor.SetDocumentPath(newPath);
                _formulaEditor.ResetForNewFormula();
                _formulaEditor.Visible = false;
                if (_btnFormulaMode != null) _btnFormulaMode.Checked = false;
            }
            if (_chemFormulaEditor != null)
            {
                _chemFormulaEditor.SetDocumentPath(newPath);
                _chemFormulaEditor.ResetForNewFormula();
                _chemFormulaEditor.Visible = false;
                if (_btnChemFormulaMode != null) _btnChemFormulaMode.Checked = false;
            }
        }

        /// <summary>
        /// Unlike a project load, closing keeps the same viewer instance and clears it. Nothing
        /// happens when no document is open. Passing askSave as false skips the prompt, as when the
        /// open project's file has been deleted.
        /// </summary>
        private void CloseCurrentDocument(bool askSave = true)
        {
            if (_pdfViewer == null || _pdfViewer.TotalPages == 0) return;
            if (askSave && !AskSaveBeforeClose("Сохранить изменения перед закрытием документа?"))
                return; // пользователь отменил закрытие
            // закрываем текущий проект
            _pdfViewer.CloseProject();

            // The cleared viewer is handed back to each panel, so the panels drop what they showed
            // from the closed document.
            _pdfViewer.ClearViewer();
            UpdatePageIndicator();

            _thumbnailsPanel?.SetViewer(_pdfViewer);
            _richTextEditorPanel?.SetViewer(_pdfViewer);
            _pageLayoutPanel?.SetViewer(_pdfViewer);
            _pageManagerPanel?.SetViewer(_pdfViewer);
            _commentsPanel?.SetViewer(_pdfViewer);
            _ocrPanel?.SetViewer(_pdfViewer);
            _ocrZonePanel?.SetViewer(_pdfViewer);
            // The start panel gets null, so it treats the window as having no document; the other
            // panels keep the cleared viewer.
            _startPanel?.SetPdfViewer(null);

            //removing editors
            ResetFormulaEditorsForNewDocument();

            this.Text = "PelsaTor - Редактор PDF";

            _currentSidePanelMode = SidePanelMode.Start;
            ResetAllModeButtons();
            if (_btnHomeMode != null)
            {
                _btnHomeMode.Checked = true;
                _btnHomeMode.Invalidate();
            }
            UpdateSidePanelContent();
            ResetFormulaEditorsForNewDocument();
        }
        private async Task LoadProjectAsync(string filePath)
        {
            // Returns to the caller's await before any loading work, so the rest of the method
            // runs as a continuation on the UI thread.
            await Task.Yield();
            // The old viewer is closed, unhooked, removed from the form and disposed, so its
            // events no longer reach this form.
            _pdfViewer?.CloseProject();
            // Полная уборка следов предыдущего открытия, чтобы новая загрузка
            // не накладывалась поверх прежней (аннотации, страницы, пароль…).
            if (_pdfViewer != null)
            {
                _pdfViewer.PageChanged -= PdfViewer_PageChanged;
                _pdfViewer.DocumentLoaded -= PdfViewer_DocumentLoaded;
                this.Controls.Remove(_pdfViewer);
                _pdfViewer.Dispose();
                _pdfViewer = null;
            }
            // Layout is suspended while the new viewer is built and wired; the finally block
            // resumes it on every path, including the early return.
            this.SuspendLayout();
            try
            {
                // Создаём свежий PdfViewer
                _pdfViewer = new PdfViewer { Dock = DockStyle.Fill, Visible = false };
                // The new viewer, created hidden, loads the project before it is added to the
                // form; it is shown only after wiring, at the end.
                _pdfViewer.LoadFromDika(filePath);

                // Проверка на успешную загрузку
                if (_pdfViewer.GetDocument() == null)
                {
                    // A load that produced no document puts an empty viewer in its place and
                    // refreshes which panel is visible.
                    ReplaceWithEmptyViewer();
                    UpdateSidePanelContent();
                    return;
                }

                // Подключаем новый viewer
                this.Controls.Add(_pdfViewer);
                // Only a viewer that loaded successfully is added to the form and brought to the
                // front.
                _pdfViewer.BringToFront();

                // Подписываемся на события нового viewer
                _pdfViewer.PageChanged += PdfViewer_PageChanged;
                _pdfViewer.DocumentLoaded += PdfViewer_DocumentLoaded;

                _pdfViewer.PageChanged += (s, page) => UpdateUndoRedoButtons();
                _pdfViewer.CurrentPageHistoryChanged += (s, e) => UpdateUndoRedoButtons();
                _pdfViewer.ModifiedStateChanged += (s, e) => UpdateWindowTitle();

                _pdfViewer.RequestNoteMode += (s, e) =>
                {
                    _commentsPanel.ShowNewComment();
                    SwitchToCommentsMode();
                };

                _pdfViewer.NoteRightClicked += (s, annotation) =>
                {
                    _commentsPanel.ShowComment(annotation);
                    SwitchToCommentsMode();
                };

                _pdfViewer.EditTextRequested += (s, e) =>
                {
                    _richTextEditorPanel.EnterEditMode(e.Annotation, e.Settings, e.FullText);
                    SwitchToRichTextMode(s, e);
                };

                _pdfViewer.AnnotationSelectionRequested += (s, list) => ShowAnnotationPositionPanel(list);
                _pdfViewer.SelectionCleared += OnSelectionCleared;
                _pdfViewer.AnnotationPositionChanged += (s, e) => UpdateAnnotationPositionPanel();
                _pdfViewer.EditPenRequested += OnEditPenRequested;
                _pdfViewer.EditShapeRequested += OnEditShapeRequested;
                _pdfViewer.EditLineRequested += OnEditLineRequested;
                _pdfViewer.EditHighlightRequested += OnEditHighlightRequested;
                _pdfViewer.EditImageRequested += OnEditImageRequested;
                _pdfViewer.EditTableRequested += OnEditTableRequested;
                _pdfViewer.ImageInserted += (s, annotation) => _imageSettingsPanel.ClearAfterInsert();
                _pdfViewer.ShiftLmbOnImage += (s, e) => SwitchToImageFormatMode();
                _pdfViewer.FragmentSaved += OnFragmentSaved;

                // Every panel that keeps a viewer is rebound to the new one.
                _startPanel?.SetPdfViewer(_pdfViewer);
                _pageLayoutPanel?.SetViewer(_pdfViewer);
                _richTextEditorPanel?.SetViewer(_pdfViewer);
                _pageManagerPanel?.SetViewer(_pdfViewer);
                _commentsPanel?.SetViewer(_pdfViewer);
                _ocrPanel?.SetViewer(_pdfViewer);
                _ocrZonePanel?.SetViewer(_pdfViewer);
                _thumbnailsPanel?.SetViewer(_pdfViewer);
                _tableEditorPanel?.SetViewer(_pdfViewer);

                // The settings panels hold the viewer in a property. Their EditCompleted handlers
                // from AttachPdfViewerEvents stay attached to the panels.
                _penSettingsPanel.Viewer = _pdfViewer;
                _shapeSettingsPanel.Viewer = _pdfViewer;
                _lineSettingsPanel.Viewer = _pdfViewer;
                _highlightSettingsPanel.Viewer = _pdfViewer;
                _imageSettingsPanel.Viewer = _pdfViewer;

                // Floating formula editors are rebound to the new document's path and hidden.
                ResetFormulaEditorsForNewDocument();
                UpdatePageIndicator();
                this.Text = $"PelsaTor - {Path.GetFileName(filePath)}";

                _richTextEditorPanel?.PrepareForNewText();
                _pdfViewer.Visible = true;

                // Grid settings are read from the new viewer.
                _gridSettingsPanel?.LoadCurrentSettings();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Ошибка загрузки проекта: {ex.Message}", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A load that throws also ends with an empty viewer, so _pdfViewer never stays
                // pointing at a half-built or disposed instance.
                ReplaceWithEmptyViewer();
            }
            finally
            {
                this.ResumeLayout();
            }
        }

        /// <summary>
        /// After a failed load the half-built viewer is disposed and an empty one takes its place,
        /// wired as the start-up viewer is and handed to every side panel as closing a document
        /// does, so no toolbar action or panel is left with a missing or disposed viewer.
        /// </summary>
        private void ReplaceWithEmptyViewer()
        {
            // The viewer being replaced is removed and disposed here without being closed.
            if (_pdfViewer != null)
            {
                this.Controls.Remove(_pdfViewer);
                _pdfViewer.Dispose();
            }
            // The empty viewer is wired through AttachPdfViewerEvents, plus DocumentLoaded, which
            // that method does not subscribe.
            _pdfViewer = new PdfViewer { Dock = DockStyle.Fill };
            this.Controls.Add(_pdfViewer);
            _pdfViewer.BringToFront();
            _pdfViewer.ClearViewer();
            _pdfViewer.DocumentLoaded += PdfViewer_DocumentLoaded;
            AttachPdfViewerEvents(_pdfViewer);

            _startPanel?.SetPdfViewer(null);
            _pageLayoutPanel?.SetViewer(_pdfViewer);
            _richTextEditorPanel?.SetViewer(_pdfViewer);
            _pageManagerPanel?.SetViewer(_pdfViewer);
            _commentsPanel?.SetViewer(_pdfViewer);
            _ocrPanel?.SetViewer(_pdfViewer);
            _ocrZonePanel?.SetViewer(_pdfViewer);
            _thumbnailsPanel?.SetViewer(_pdfViewer);
            _tableEditorPanel?.SetViewer(_pdfViewer);
            _penSettingsPanel.Viewer = _pdfViewer;
            _shapeSettingsPanel.Viewer = _pdfViewer;
            _lineSettingsPanel.Viewer = _pdfViewer;
            _highlightSettingsPanel.Viewer = _pdfViewer;
            _imageSettingsPanel.Viewer = _pdfViewer;
            this.Text = "PelsaTor - Редактор PDF";
        }

        /// <summary>
        /// Reuses a live loading dialog by changing its message; otherwise it opens a new one.
        /// </summary>
        private void ShowLoadingIndicator(string message = "Пожалуйста, подождите...")
        {
            if (_loadingDialog != null && !_loadingDialog.IsDisposed)
            {
                _loadingDialog.SetMessage(message);
            }
            else
            {
                _loadingDialog = LoadingDialog.ShowLoading(this, message);
            }
        }

        private void HideLoadingIndicator()
        {
            if (_loadingDialog != null && !_loadingDialog.IsDisposed)
            {
                // Dropping the reference means the next ShowLoadingIndicator call opens a fresh
                // dialog.
                _loadingDialog.CloseDialog();
                _loadingDialog = null;
            }
        }

        /// <summary>
        /// Runs the split on a worker thread; any exception comes out at the caller's await.
        /// </summary>
        private async Task SplitAndSaveAsync(string inputPdfPath, List<SplitJob> jobs, string defaultOutputFolder = null)
        {
            await Task.Run(() => SplitAndSaveInternal(inputPdfPath, jobs, defaultOutputFolder));
        }

        /// <summary>
        /// With no output folder given, parts are written next to the input PDF.
        /// </summary>
        private void SplitAndSaveInternal(string inputPdfPath, List<SplitJob> jobs, string defaultOutputFolder)
        {
            // If the folder can't be created, the error is raised again with the folder name in
            // its message.
            string defFolder = defaultOutputFolder ?? Path.GetDirectoryName(inputPdfPath);
            if (!Directory.Exists(defFolder))
            {
                try { Directory.CreateDirectory(defFolder); }
                catch (Exception ex) { throw new InvalidOperationException($"Не удалось создать папку '{defFolder}': {ex.Message}", ex); }
            }

            // Import mode is what PdfSharp requires for copying pages from this document into
            // other documents.
            using (PdfSharp.Pdf.PdfDocument inputDoc = PdfSharp.Pdf.IO.PdfReader.Open(inputPdfPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                int fileIndex = 0;
                foreach (var job in jobs)
                {
                    // The counter goes up before empty jobs are skipped, so default names follow
                    // job positions: if jobs 1 and 3 have pages and job 2 is empty, the files are
                    // part1.pdf and part3.pdf.
                    fileIndex++;
                    if (job.PageNumbers == null || job.PageNumbers.Count == 0) continue;

                    string outputFile;
                    // A blank name gets the default partN.pdf in the default folder. A rooted name
                    // is used as given. A relative name is placed under the default folder. The
                    // output's folder is created when missing.
                    if (string.IsNullOrWhiteSpace(job.OutputFileName))
                        outputFile = Path.Combine(defFolder, $"part{fileIndex}.pdf");
                    else if (Path.IsPathRooted(job.OutputFileName))
                        outputFile = job.OutputFileName;
                    else
                        outputFile = Path.Combine(defFolder, job.OutputFileName);

                    string outputDir = Path.GetDirectoryName(outputFile);
                    if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);

                    using (PdfSharp.Pdf.PdfDocument outputDoc = new PdfSharp.Pdf.PdfDocument())
                    {
                        foreach (int pageNum in job.PageNumbers)
                        {
                            // Job page numbers are one-based. Numbers outside 1 to PageCount are
                            // skipped without error, and pages are copied in the order listed.
                            int pageIndex = pageNum - 1;
                            if (pageIndex >= 0 && pageIndex < inputDoc.PageCount)
                                outputDoc.AddPage(inputDoc.Pages[pageIndex]);
                        }
                        // Each part is saved as soon as its pages are copied, so parts written
                        // before an error stay on disk.
                        outputDoc.Save(outputFile);
                    }
                }
            }
        }

        /// <summary>
        /// Applies table data from the editor: it updates the table being edited, or inserts a new
        /// table at the last click position on the page.
        /// </summary>
        private void OnTableDataApplied(object sender, TableData data)
        {
            if (_pdfViewer == null) return;

            if (!string.IsNullOrEmpty(_editingTableId))
            {
                _pdfViewer.UpdateTable(_editingTableId, data);
            }
            else
            {
                var lastPoint = _pdfViewer.GetLastClickPosition();
                // Point.Empty, which is (0,0), counts as no click yet, so a click exactly at the
                // origin is treated the same way.
                if (lastPoint == Point.Empty)
                {
                    CustomMessageBox.Show("Сначала кликните на страницу в место вставки.",
                        "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // After insertion the editor is bound to the new table, so further applies update
                // it instead of inserting copies.
                var annotation = _pdfViewer.InsertTable(lastPoint, data);
                _editingTableId = annotation.Id;
                _tableEditorPanel.EnterEditMode(annotation);
            }
        }
        /// <summary>
        /// Returns the password only when encryption is on, a password has been entered and its
        /// confirmation matches. Null means either that encryption is off or that a warning was
        /// just shown; callers tell the two apart through IsEncryptionEnabled.
        /// </summary>
        private string GetEncryptionPasswordOrNull()
        {
            if (_startPanel == null || !_startPanel.IsEncryptionEnabled) return null;
            var pwd = _startPanel.EncryptionPassword;
            if (string.IsNullOrEmpty(pwd))
            {
                CustomMessageBox.Show("Включено шифрование PDF, но пароль не введён.",
                    "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            if (!_startPanel.IsPasswordConfirmed)
            {
                CustomMessageBox.Show("Пароль и подтверждение не совпадают.",
                    "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            return pwd;
        }

        private void OnTableDeletionRequested(object sender, string tableId)
        {
            // Looks the table up by id among the document's annotations. An unknown id, or no
            // document, does nothing.
            var annotation = _pdfViewer?.GetDocument()?.Annotations?.FirstOrDefault(a => a.Id == tableId);
            if (annotation != null)
            {
                // The table is removed through the viewer's history method, and the edited table
                // id is cleared, so a later Apply inserts a table rather than updating one.
                _pdfViewer.RemoveAnnotationFromHistory(annotation);
                _editingTableId = null;
            }
        }
    }
}
