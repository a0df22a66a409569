/*
 * This control is a formula editor with several lines. Each line is a MainFormulaPanel inside a
 * wrapper panel in a scrolling container. Clicking an element opens an edit panel, and drilling
 * deeper into fraction, power, subscript, text or image elements stacks more panels. Every content
 * change ends in UpdatePreview, which rebuilds the rendered preview and the linear-text strip from
 * the root elements of the lines. When the user drills deeper, the panel being left is pushed onto
 * _panelStack; GoBack, the breadcrumb buttons built by UpdateNavigation, and
 * CloseAllEditorsAndReturnToLines pop it again. _selectedLine and _editingLine pick the line that
 * toolbar inserts go to, and _formulaEditStorage together with _currentEditingFormulaId decide
 * whether a save updates an existing record or adds a new one.
 */
using PelsaTor.Forms;
using PelsaTor.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    /// <summary>
    /// The hosting form gets the results through events. FormulaApplied and InsertToPageRequested
    /// carry the text built by GetFullFormula, DocumentModified passes on storage changes, and
    /// FormulaDeleted carries the id of a record removed through the saved-formulas grid.
    /// </summary>
    public class ProLormedexTextBox : UserControl
    {
        // Основные панели
        private Panel _topPanel;
        /// <summary>
        /// Controls[0] of this panel is the caption label added in InitializeComponent.
        /// UpdatePreview keeps that label and rebuilds everything after it on each call.
        /// </summary>
        private Panel _previewPanel;
        /// <summary>
        /// Holds exactly one child at a time: either _linesContainer or the edit panel currently
        /// shown. OnEditRequested reads Controls[0] to decide whether there is a panel to push
        /// before swapping.
        /// </summary>
        private Panel _editAreaPanel;
        /// <summary>
        /// Breadcrumb strip. UpdateNavigation clears it and rebuilds every button from _panelStack,
        /// so nothing added here by hand survives the next rebuild.
        /// </summary>
        private Panel _navigationPanel;

        // Кнопки инструментов
        private Button _btnFraction;
        private Button _btnPower;
        private Button _btnSubscript;
        /// <summary>
        /// The line an edit session belongs to. SelectLine sets it, OnEditRequested takes it from
        /// the request tag, and it is set to null when its line is deleted, on Reset and while
        /// stored content is reloaded.
        /// </summary>
        private MainFormulaPanel _editingLine;
        private ToolTip _toolTip;
        private Panel _rightSidePanel;
        private MathSymbolsPanel _mathSymbolsPanel;
        private SplitContainer _mainSplitContainer;
        private Button _btnFunctions;
        /// <summary>
        /// The last TextBox inside an edit panel that received focus. InsertMathSymbol writes
        /// string symbols into it. It is cleared whenever edit panels are closed, so a symbol never
        /// goes into a box that is no longer shown.
        /// </summary>
        private TextBox _lastActiveTextBox;
        /// <summary>
        /// Each child is a wrapper panel holding one MainFormulaPanel, a number label and a delete
        /// button. Wrappers are added and removed together with _formulaLines, so both stay in the
        /// same order.
        /// </summary>
        private Panel _linesContainer;

        private Panel _formulaLinePanel;      // нижняя панель
        private TextBox _formulaLineTextBox;  // поле с линейной записью

        // Поддержка нескольких строк формулы
        private Button _btnNewLine;           // Кнопка "Новая строка"
        /// <summary>
        /// The highlighted line. The toolbar insert buttons use it first, then _editingLine, then
        /// the last line in _formulaLines.
        /// </summary>
        private MainFormulaPanel _selectedLine; // Текущая выбранная строка

        // Хранилище формул документа
        private FormulaEditStorage _formulaEditStorage;
        /// <summary>
        /// Saves happen only while this path is non-empty and _formulaEditStorage is set.
        /// </summary>
        private string _currentDocumentPath;
        /// <summary>
        /// Id of the stored formula that was loaded or last created. While it is non-empty, saves
        /// update that record; null makes the next save add a new one.
        /// </summary>
        private string _currentEditingFormulaId;
        /// <summary>
        /// True only while LoadFormulaForEditing rebuilds the lines. Both save methods return at
        /// once while it is set, so the half-built lines are never written back.
        /// </summary>
        private bool _isLoadingFromStorage = false;
        /// <summary>
        /// Result of the last SaveToStorage call. The save button handler reads it right after the
        /// call to decide between an error box and the green flash.
        /// </summary>
        private bool _lastSaveFailed = false;

        private Button _btnEditFormulas;
        private Panel _formulasListPanel;
        private DataGridView _formulasGridView;
        /// <summary>
        /// Paired with _isRightPanelVisible. Both panels share Panel2, and each toggle hides the
        /// other one, so at most one of them is shown.
        /// </summary>
        private bool _isFormulasPanelVisible;

        /// <summary>
        /// Raised by the top Apply button with the lines joined by newlines. The control then hides
        /// itself, even when the text is empty.
        /// </summary>
        public event EventHandler<string> FormulaApplied;

        /// <summary>
        /// Raised by the bottom Apply button with the same joined text, only when it is not blank.
        /// The control stays visible.
        /// </summary>
        public event EventHandler<string> InsertToPageRequested;  // отдаёт текст формулы

        /// <summary>
        /// Forwarded from the storage DataChanged event. The data passed with the storage event is
        /// dropped.
        /// </summary>
        public event EventHandler DocumentModified;

        /// <summary>
        /// Raised with the id only after the storage reports that the deletion succeeded.
        /// </summary>
        public event EventHandler<string> FormulaDeleted;

        // Стек для хранения информации о панелях редактирования
        private Stack<EditPanelInfo> _panelStack = new Stack<EditPanelInfo>();

        // Цветовая схема для разных типов элементов
        private Dictionary<string, Color> _panelColors = new Dictionary<string, Color>();

        // Состояние боковой панели символов — выезжает/убирается целиком
        private bool _isRightPanelVisible = true;

        // Список строк формулы
        private List<MainFormulaPanel> _formulaLines = new List<MainFormulaPanel>();

        // Конструктор
        public ProLormedexTextBox()
        {
            // The colours must exist before UpdateNavigation runs, because it reads the "main"
            // entry for the Lines button.
            InitializeColors();
            // Builds every panel, including _linesContainer. It must run before the resize handler
            // below is attached and before the first line is added.
            InitializeComponent();

            // Relaying out on container resize keeps each wrapper as wide as the container as the
            // split or the window changes.
            _linesContainer.Resize += (s, e) =>
            {
                RelayoutLines();
            };

            // The editor always starts with one line, so toolbar inserts and palette symbols have
            // a target from the start.
            AddNewFormulaLine(); // Добавляем первую строку после инициализации

            // Обновляем размеры при изменении размера
            this.Resize += (s, e) =>
            {
                // Moves the right-anchored close and apply buttons, then rebuilds the preview so
                // its area matches the new preview panel width.
                AdjustPanelWidths();
                UpdatePreview();
            };

            // Инициализация
            UpdatePreview();

            // Обновляем навигацию
            UpdateNavigation();
        }

        /// <summary>
        /// Keyed by element role. UpdateNavigation reads "main" for the Lines breadcrumb button;
        /// "sub" and "subscript" share one colour.
        /// </summary>
        private void InitializeColors()
        {
            _panelColors["main"] = Color.White;
            _panelColors["fraction"] = Color.FromArgb(220, 255, 220); // Светло-зеленый
            _panelColors["numerator"] = Color.FromArgb(220, 240, 255); // Светло-синий
            _panelColors["denominator"] = Color.FromArgb(255, 240, 220); // Светло-оранжевый
            _panelColors["power"] = Color.FromArgb(255, 220, 255); // Светло-фиолетовый
            _panelColors["base"] = Color.FromArgb(240, 255, 220); // Светло-салатовый
            _panelColors["super"] = Color.FromArgb(255, 220, 220); // Светло-розовый
            _panelColors["sub"] = Color.FromArgb(220, 220, 255); // Светло-фиолетовый
            _panelColors["subscript"] = Color.FromArgb(220, 220, 255); // Светло-фиолетовый
        }

        /// <summary>
        /// Builds the widget tree once: the toolbar, the preview, the breadcrumb strip, a split
        /// container with the line editor on the left, a right side shared by the symbols palette
        /// and the saved-formulas grid, and the bottom linear-text strip. The right side starts
        /// collapsed with _isRightPanelVisible false. The final Controls.Add order decides docking:
        /// WinForms lays out docked controls from the end of the collection first, so the bottom
        /// strip and the toolbar take their edges before the preview and breadcrumbs, and the split
        /// container fills the rest. Each insert button first closes all edit panels, inserts, then
        /// opens an editor for the new last element.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            _toolTip = new ToolTip();

            // Настройка Control
            this.Size = new Size(1200, 740);
            this.BackColor = Color.FromArgb(225, 225, 225);
            this.BorderStyle = BorderStyle.None;

            // Панель инструментов вверху
            _topPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(70, 70, 70),
                Padding = new Padding(5)
            };

            // Кнопка функций
            _btnFunctions = new Button
            {
                Text = "ƒ Символы",
                Location = new Point(5, 5),
                Size = new Size(90, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = Color.FromArgb(255, 255, 255),
                    MouseOverBackColor = Color.FromArgb(150, 150, 150),
                    MouseDownBackColor = Color.FromArgb(100, 100, 100)
                },
                ImageAlign = ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = false,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            _btnFunctions.Click += BtnFunctions_Click;
            var toolTipFunctions = new ToolTip();
            toolTipFunctions.SetToolTip(_btnFunctions, "Показать/скрыть панель символов");

            // Кнопка "Отредактировать формулы"
            _btnEditFormulas = new Button
            {
                Text = "≡ Формулы",
                Location = new Point(100, 5),
                Size = new Size(90, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = Color.FromArgb(255, 255, 255),
                    MouseOverBackColor = Color.FromArgb(150, 150, 150),
                    MouseDownBackColor = Color.FromArgb(100, 100, 100)
                },
                ImageAlign = ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = false,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            _btnEditFormulas.Click += BtnEditFormulas_Click;
            var toolTipFormulas = new ToolTip();
            toolTipFormulas.SetToolTip(_btnEditFormulas, "Список сохраненных формул");

            _topPanel.Controls.AddRange(new Control[] { _btnFunctions, _btnEditFormulas });

            // Кнопка Применить
            Button btnApply = new Button
            {
                Text = "V Применить",
                Location = new Point(_topPanel.Width - 200, 5),
                Size = new Size(90, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = Color.FromArgb(255, 255, 255),
                    MouseOverBackColor = Color.FromArgb(150, 150, 150),
                    MouseDownBackColor = Color.FromArgb(100, 100, 100)
                },
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnApply.Click += (s, e) =>
            {
                FormulaApplied?.Invoke(this, GetFullFormula());
                this.Visible = false;
            };

            // Кнопка Отмена
            Button btnCancel = new Button
            {
                Text = "X Отмена",
                Location = new Point(_topPanel.Width - 105, 5),
                Size = new Size(90, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = Color.FromArgb(255, 255, 255),
                    MouseOverBackColor = Color.FromArgb(230, 30, 30),
                    MouseDownBackColor = Color.FromArgb(180, 8, 8)
                },
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnCancel.Click += (s, e) =>
            {
                this.Visible = false;
            };

            _topPanel.Controls.AddRange(new Control[] { _btnFunctions, _btnEditFormulas, btnApply, btnCancel });

            // Обновляем якоря для кнопок
            this._topPanel.Resize += (s, e) =>
            {
                btnApply.Location = new Point(_topPanel.Width - 190, 5);
                btnCancel.Location = new Point(_topPanel.Width - 95, 5);
            };

            // Панель предпросмотра
            _previewPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 250,
                BackColor = Color.FromArgb(225, 225, 225),
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(5),
                AutoScroll = true
            };

            Label lblPreview = new Label
            {
                Text = "ПРОСМОТР:",
                Location = new Point(5, 5),
                Size = new Size(100, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.Black
            };
            _previewPanel.Controls.Add(lblPreview);

            // Панель навигации
            _navigationPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(200, 200, 200),
                BorderStyle = BorderStyle.FixedSingle
            };

            // Создаем SplitContainer для разделения редактора и символов
            _mainSplitContainer = new CustomSplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterWidth = 8,
                BackColor = Color.FromArgb(225, 225, 225)
            };
            _mainSplitContainer.HandleCreated += (s, e) =>
            {
                InitializeSplitContainer();
            };

            // Принудительно удерживаем правую панель в «мягких» пределах ширины
            _mainSplitContainer.SplitterMoved += (s, e) =>
            {
                EnforceRightPanelMaxWidth();
            };
            _mainSplitContainer.Resize += (s, e) =>
            {
                EnforceRightPanelMaxWidth();
            };

            // Панель списка формул (парная правой панели)
            _formulasListPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(225, 225, 225),
                Padding = new Padding(5),
                Visible = false
            };

            Panel formulasHeaderPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(200, 200, 200)
            };

            Label lblFormulasTitle = new Label
            {
                Text = "СОХРАНЕННЫЕ ФОРМУЛЫ",
                Location = new Point(10, 10),
                Size = new Size(200, 25),
                ForeColor = Color.Black,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };

            Button btnCloseFormulas = new Button
            {
                Text = "×",
                Location = new Point(_formulasListPanel.Width - 35, 5),
                Size = new Size(30, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.FromArgb(150, 8, 8) },
                Font = new Font("Arial", 14, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnCloseFormulas.Click += (s, e) => ToggleFormulasPanel();

            formulasHeaderPanel.Controls.Add(lblFormulasTitle);
            formulasHeaderPanel.Controls.Add(btnCloseFormulas);

            _formulasGridView = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.FromArgb(225, 225, 225),
                ForeColor = Color.Black,
                GridColor = Color.FromArgb(200, 200, 200),
                BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ReadOnly = true
            };

            _formulasGridView.DefaultCellStyle.BackColor = Color.White;
            _formulasGridView.DefaultCellStyle.ForeColor = Color.Black;
            _formulasGridView.DefaultCellStyle.SelectionBackColor = Color.FromArgb(212, 12, 12);
            _formulasGridView.DefaultCellStyle.SelectionForeColor = Color.White;
            _formulasGridView.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(210, 210, 210);
            _formulasGridView.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
            _formulasGridView.ColumnHeadersHeight = 35;
            _formulasGridView.RowTemplate.Height = 35;

            DataGridViewTextBoxColumn numberColumn = new DataGridViewTextBoxColumn
            {
                Name = "Number",
                HeaderText = "№",
                FillWeight = 10
            };
            DataGridViewTextBoxColumn idColumn = new DataGridViewTextBoxColumn
            {
                Name = "Id",
                HeaderText = "ID",
                Visible = false
            };
            DataGridViewTextBoxColumn nameColumn = new DataGridViewTextBoxColumn
            {
                Name = "Name",
                HeaderText = "Название",
                FillWeight = 25
            };
            DataGridViewTextBoxColumn pageColumn = new DataGridViewTextBoxColumn
            {
                Name = "Page",
                HeaderText = "Страница",
                FillWeight = 10
            };
            DataGridViewTextBoxColumn previewColumn = new DataGridViewTextBoxColumn
            {
                Name = "Preview",
                HeaderText = "Предпросмотр",
                FillWeight = 35
            };
            DataGridViewButtonColumn openButtonColumn = new DataGridViewButtonColumn
            {
                Name = "Open",
                HeaderText = "",
                Text = "Открыть",
                UseColumnTextForButtonValue = true,
                FillWeight = 10,
                FlatStyle = FlatStyle.Flat
            };
            openButtonColumn.DefaultCellStyle.BackColor = Color.FromArgb(128, 128, 128);
            openButtonColumn.DefaultCellStyle.ForeColor = Color.White;
            openButtonColumn.DefaultCellStyle.SelectionBackColor = Color.FromArgb(100, 100, 100);
            DataGridViewButtonColumn deleteButtonColumn = new DataGridViewButtonColumn
            {
                Name = "Delete",
                HeaderText = "",
                Text = "Удалить",
                UseColumnTextForButtonValue = true,
                FillWeight = 10,
                FlatStyle = FlatStyle.Flat
            };
            deleteButtonColumn.DefaultCellStyle.BackColor = Color.FromArgb(212, 12, 12);
            deleteButtonColumn.DefaultCellStyle.ForeColor = Color.White;
            deleteButtonColumn.DefaultCellStyle.SelectionBackColor = Color.FromArgb(240, 60, 60);

            _formulasGridView.Columns.AddRange(new DataGridViewColumn[]
            {
        numberColumn, idColumn, nameColumn, pageColumn,
        previewColumn, openButtonColumn, deleteButtonColumn
            });
            _formulasGridView.CellClick += FormulasGridView_CellClick;

            Panel buttonsPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(200, 200, 200)
            };
            Button btnRefreshFormulas = CreateToolbarButton("Обновить список", new Point(10, 10), new Size(120, 30));
            btnRefreshFormulas.Click += (s, e) => LoadFormulasList();
            buttonsPanel.Controls.Add(btnRefreshFormulas);

            _formulasListPanel.Controls.Add(_formulasGridView);
            _formulasListPanel.Controls.Add(buttonsPanel);
            _formulasListPanel.Controls.Add(formulasHeaderPanel);

            // ЛЕВАЯ ПАНЕЛЬ (Panel1) - Область редактирования
            Panel editorPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(225, 225, 225),
                Padding = new Padding(0)
            };

            // Заголовок области редактирования
            Panel editorHeaderPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(200, 200, 200),
                Padding = new Padding(5)
            };
            editorHeaderPanel.Paint += (s, e) =>
            {
                using (var linePen = new Pen(Color.FromArgb(160, 160, 160), 1))
                {
                    e.Graphics.DrawLine(linePen, 0, editorHeaderPanel.Height - 1, editorHeaderPanel.Width, editorHeaderPanel.Height - 1);
                }
            };

            // Заголовок области редактирования
            Label lblEditorTitle = new Label
            {
                Text = "РЕДАКТОР:",
                Location = new Point(5, 10),
                Size = new Size(100, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.Black
            };

            Image btnTextIcon = Properties.Resources.btn_text;
            Image btnFractionIcon = Properties.Resources.btn_fraction;
            Image btnPowerIcon = Properties.Resources.btn_power;
            Image btnSubscriptIcon = Properties.Resources.btn_subscript;
            Image btnNewLineIcon = Properties.Resources.btn_newline;
            Image btnSolveIcon = Properties.Resources.btn_solve;
            Image btnSaveIcon = Properties.Resources.btn_save;
            Image btnBackIcon = Properties.Resources.btn_back;

            int currentX = 120;
            int buttonY = 4;

            Button btnText = CreateIconButton("Текст", new Point(currentX, buttonY), accent: false, icon: btnTextIcon);
            currentX += 36;
            btnText.Click += (s, e) =>
            {
                CloseAllEditorsAndReturnToLines();
                var line = _selectedLine ?? _editingLine ?? _formulaLines.LastOrDefault();
                if (line != null)
                {
                    line.InsertText();
                    UpdatePreview();
                    OpenEditorForElement(line.GetRootElement().Children.LastOrDefault(), line);
                }
            };

            _btnFraction = CreateIconButton("Дробь", new Point(currentX, buttonY), accent: false, icon: btnFractionIcon);
            currentX += 36;
            _btnFraction.Click += (s, e) =>
            {
                CloseAllEditorsAndReturnToLines();
                var line = _selectedLine ?? _editingLine ?? _formulaLines.LastOrDefault();
                if (line != null)
                {
                    line.InsertFraction();
                    UpdatePreview();
                    OpenEditorForElement(line.GetRootElement().Children.LastOrDefault(), line);
                }
            };

            _btnPower = CreateIconButton("Степень", new Point(currentX, buttonY), accent: false, icon: btnPowerIcon);
            currentX += 36;
            _btnPower.Click += (s, e) =>
            {
                CloseAllEditorsAndReturnToLines();
                var line = _selectedLine ?? _editingLine ?? _formulaLines.LastOrDefault();
                if (line != null)
                {
                    line.InsertPower();
                    UpdatePreview();
                    OpenEditorForElement(line.GetRootElement().Children.LastOrDefault(), line);
                }
            };

            _btnSubscript = CreateIconButton("Индекс", new Point(currentX, buttonY), accent: false, icon: btnSubscriptIcon);
            currentX += 36;
            _btnSubscript.Click += (s, e) =>
            {
                CloseAllEditorsAndReturnToLines();
                var line = _selectedLine ?? _editingLine ?? _formulaLines.LastOrDefault();
                if (line != null)
                {
                    line.InsertSubscript();
                    UpdatePreview();
                    OpenEditorForElement(line.GetRootElement().Children.LastOrDefault(), line);
                }
            };

            _btnNewLine = CreateIconButton("Новая строка", new Point(currentX, buttonY), accent: false, icon: btnNewLineIcon);
            currentX += 36;
            _btnNewLine.Click += (s, e) =>
            {
                CloseAllEditorsAndReturnToLines();
                AddNewFormulaLine();
                if (_linesContainer != null)
                {
                    _linesContainer.AutoScrollPosition = new Point(0, _linesContainer.VerticalScroll.Maximum);
                }
            };
            editorHeaderPanel.Controls.Add(_btnNewLine);

            // Кнопка "Решить" — вычисляет все строки формулы
            Button btnSolve = CreateIconButton("Решить", new Point(currentX, buttonY), accent: true, icon: btnSolveIcon);
            currentX += 36;
            btnSolve.Click += BtnSolve_Click;
            editorHeaderPanel.Controls.Add(btnSolve);

            Button btnSaveFormula = CreateIconButton("Сохранить", new Point(editorHeaderPanel.Width - 80, buttonY), accent: true, icon: btnSaveIcon);
            btnSaveFormula.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSaveFormula.Click += (s, e) =>
            {
                SaveToStorage();
                if (_lastSaveFailed)
                {
                    CustomMessageBox.Show("Не удалось сохранить формулу", "Ошибка",
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                Color originalColor = btnSaveFormula.BackColor;
                btnSaveFormula.BackColor = Color.FromArgb(0, 150, 100);
                Timer timer = new Timer { Interval = 500 };
                timer.Tick += (ts, te) =>
                {
                    btnSaveFormula.BackColor = originalColor;
                    timer.Stop();
                    timer.Dispose();
                };
                timer.Start();

                // Индикатор сохранения в заголовке
                this.Text = $"Редактор формул - Сохранено в {DateTime.Now:HH:mm:ss}";

                // Через 2 секунды возвращаем обычный заголовок
                Timer resetTitleTimer = new Timer { Interval = 2000 };
                resetTitleTimer.Tick += (ts, te) =>
                {
                    this.Text = "Редактор формул";
                    resetTitleTimer.Stop();
                    resetTitleTimer.Dispose();
                };
                resetTitleTimer.Start();
            };

            editorHeaderPanel.Controls.Add(btnSaveFormula);

            Button btnBack = CreateIconButton("Назад", new Point(editorHeaderPanel.Width - 40, buttonY), accent: false, icon: btnBackIcon);
            btnBack.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBack.Click += (s, e) => GoBack();
            editorHeaderPanel.Controls.AddRange(new Control[]
            {
        lblEditorTitle, btnText, _btnFraction, _btnPower, _btnSubscript, btnSaveFormula, btnBack
            });

            // Обновляем положение кнопки при изменении размера
            editorHeaderPanel.Resize += (s, e) =>
            {
                btnSaveFormula.Location = new Point(editorHeaderPanel.Width - 80, buttonY);
                btnBack.Location = new Point(editorHeaderPanel.Width - 40, buttonY);
            };

            // Область редактирования
            _editAreaPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(225, 225, 225),
                AutoScroll = false,
                Padding = new Padding(10, 20, 10, 10)
            };

            // Контейнер для строк формулы
            _linesContainer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(225, 225, 225),
                AutoScroll = true,
                Padding = new Padding(0)
            };
            _editAreaPanel.Controls.Add(_linesContainer);

            // Сборка левой панели
            editorPanel.Controls.Add(_editAreaPanel);
            editorPanel.Controls.Add(editorHeaderPanel);
            _mainSplitContainer.Panel1.Controls.Add(editorPanel);

            // ПРАВАЯ ПАНЕЛЬ (Panel2) - Панель выбора символов
            _rightSidePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(225, 225, 225),
                Padding = new Padding(0)
            };

            _mathSymbolsPanel = new MathSymbolsPanel(InsertMathSymbol);
            _mathSymbolsPanel.Dock = DockStyle.Fill;
            _rightSidePanel.Controls.Add(_mathSymbolsPanel);

            // Контейнер правой части: панель символов или список формул
            Panel panel2Content = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(225, 225, 225)
            };
            panel2Content.Controls.Add(_rightSidePanel);
            panel2Content.Controls.Add(_formulasListPanel);
            _mainSplitContainer.Panel2.Controls.Add(panel2Content);
            _rightSidePanel.Dock = DockStyle.Fill;
            _formulasListPanel.Dock = DockStyle.Fill;
            _mainSplitContainer.Panel2Collapsed = true; // по умолчанию свёрнута
            _isRightPanelVisible = false;

            // Нижняя панель для линейной записи
            _formulaLinePanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                BackColor = Color.FromArgb(60, 60, 60),
                Padding = new Padding(8, 6, 8, 6)
            };

            Label lblFormulaLine = new Label
            {
                Text = "Линейная запись:",
                Dock = DockStyle.Left,
                Width = 120,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };

            Button btnInsertToPage = new Button
            {
                Text = "V Применить",
                Dock = DockStyle.Right,
                Width = 110,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = Color.FromArgb(255, 255, 255),
                    MouseOverBackColor = Color.FromArgb(150, 150, 150),
                    MouseDownBackColor = Color.FromArgb(100, 100, 100)
                }
            };
            btnInsertToPage.Click += BtnInsertToPage_Click;

            // TextBox только для чтения — вырезать/копировать можно, вводить нет.
            _formulaLineTextBox = new TextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.White,
                Font = new Font("Consolas", 12),
                Text = "(пусто)",
                TabStop = false,
                ShortcutsEnabled = true
            };

            _formulaLinePanel.Controls.Add(_formulaLineTextBox);
            _formulaLinePanel.Controls.Add(lblFormulaLine);
            _formulaLinePanel.Controls.Add(btnInsertToPage);

            this.Controls.Add(_mainSplitContainer);
            this.Controls.Add(_navigationPanel);
            this.Controls.Add(_previewPanel);
            this.Controls.Add(_topPanel);
            this.Controls.Add(_formulaLinePanel);

            this.ResumeLayout();
        }

        /// <summary>
        /// Runs on every resize. It moves top-toolbar buttons picked out by their exact caption
        /// text, and keeps each "×" close button inside the edit area's panels 35 px from the right
        /// edge. Buttons whose caption does not match exactly are left where they are.
        /// </summary>
        private void AdjustPanelWidths()
        {
            // Обновляем ширину панелей инструментов
            foreach (Control control in _topPanel.Controls)
            {
                if (control is Button btn)
                {
                    if (btn.Text == "✓ Применить" || btn.Text == "✗ Отмена")
                    {
                        // Размещаем кнопки в правой части панели
                        if (btn.Text == "✓ Применить")
                        {
                            btn.Location = new Point(_topPanel.Width - 190, 5);
                        }
                        else if (btn.Text == "✗ Отмена")
                        {
                            btn.Location = new Point(_topPanel.Width - 95, 5);
                        }
                    }
                }
            }

            // Обновляем ширину панели редактирования
            if (_editAreaPanel.Controls.Count > 0)
            {
                // Only one level of nesting is searched: close buttons that are direct children of
                // a panel directly inside the edit area.
                foreach (Control control in _editAreaPanel.Controls)
                {
                    if (control is Panel panel)
                    {
                        // Проверяем, является ли это панелью редактирования
                        foreach (Control innerControl in panel.Controls)
                        {
                            if (innerControl is Button btn && btn.Text == "×")
                            {
                                // Это кнопка закрытия, обновляем ее положение
                                btn.Location = new Point(panel.Width - 35, 5);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The single entry point for drilling into an element. It is reached from line events,
        /// from child editors and from OpenEditorForElement. It records which line owns the edit,
        /// then pushes the edit panel currently shown (never the lines container) with its name,
        /// colour and path. After that it swaps in a newly built panel and rebuilds the
        /// breadcrumbs. So the stack always holds the panels beneath the one shown, and never the
        /// shown one itself.
        /// </summary>
        private void OnEditRequested(object sender, EditRequestEventArgs e)
        {
            // Запоминаем, в какой строке идёт редактирование — важно при
            // нескольких строках, иначе всегда правилась бы последняя.
            if (e.Tag is MainFormulaPanel taggedLine)
            {
                // Lines tag their requests with themselves in AddNewFormulaLine, and
                // OpenEditorForElement does the same, so with several lines the edit goes to the
                // right one.
                _editingLine = taggedLine;
            }
            else if (_editingLine == null)
            {
                // With no tag and no remembered line, this falls back to the selected line, then
                // the last one. _editingLine is therefore non-null whenever any line exists.
                _editingLine = _selectedLine ?? _formulaLines.LastOrDefault();
            }

            // Сохраняем текущую панель в стек
            if (_editAreaPanel.Controls.Count > 0 &&
                _editAreaPanel.Controls[0] != _linesContainer &&
                _editAreaPanel.Controls[0] is Panel currentPanel)
            {
                // ВАЖНО: сохраняем всю информацию о панели
                _panelStack.Push(new EditPanelInfo
                {
                    Panel = currentPanel,
                    DisplayName = GetPanelDisplayName(currentPanel),
                    Color = currentPanel.BackColor,
                    Path = GetPanelPath(currentPanel) // Сохраняем путь
                });
            }

            // Создаем новую панель редактирования
            Panel editPanel = CreateEditPanel(e);

            // Clearing only detaches the previous panel. The object pushed on the stack keeps its
            // editors and state, so GoBack can attach it again unchanged.
            _editAreaPanel.Controls.Clear();
            editPanel.Dock = DockStyle.Fill;
            editPanel.Margin = new Padding(0);

            _editAreaPanel.Controls.Add(editPanel);

            // Обновляем навигацию
            UpdateNavigation();
        }

        /// <summary>
        /// CreateEditPanel replaces a string Tag with any non-null request Tag, usually the owning
        /// line. Such panels fail this check and show the generic fallback name in the breadcrumbs.
        /// </summary>
        private string GetPanelDisplayName(Panel panel)
        {
            if (panel.Tag is string tag)
                return tag;
            return "Редактор";
        }

        /// <summary>
        /// Same test as GetPanelDisplayName, with a different fallback. Whenever the Tag holds a
        /// context object instead of a string, the stored path is "unknown".
        /// </summary>
        private string GetPanelPath(Panel panel)
        {
            if (panel.Tag is string tag)
                return tag;
            return "unknown";
        }

        /// <summary>
        /// Builds a panel coloured by the request and picks an editor from Context, or, if Context
        /// does not match, from a word in DisplayName. Fraction is checked first, then power,
        /// subscript, text and image, and the first match wins. TargetElement is cast with as, so
        /// an element of another type reaches the editor as null. If nothing matches, the panel
        /// holds only its title and close button.
        /// </summary>
        private Panel CreateEditPanel(EditRequestEventArgs e)
        {
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = e.PanelColor,
                BorderStyle = BorderStyle.FixedSingle,
                AutoScroll = true,
                Padding = new Padding(10),
                Tag = e.Path ?? e.DisplayName // Сохраняем путь или имя
            };

            // Сохраняем контекст в Tag
            if (e.Tag != null)
            {
                // A non-null Tag overwrites the path or name set just above, which is why the
                // breadcrumb helpers can fall back to their generic names.
                panel.Tag = e.Tag;
            }

            // Заголовок панели
            Label lblTitle = new Label
            {
                Text = $"Редактирование: {e.DisplayName}",
                Location = new Point(10, 10),
                Size = new Size(300, 25),
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(50, 50, 50)
            };
            // The title always shows DisplayName, even when the editor was chosen from Context.
            panel.Controls.Add(lblTitle);

            // Кнопка закрытия (возврат)
            Button btnClose = new Button
            {
                Text = "×",
                Location = new Point(panel.Width - 65, 5),
                Size = new Size(30, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 14, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // The close button goes back one level, the same as the toolbar Back button.
            btnClose.Click += (s, ev) => GoBack();
            panel.Controls.Add(btnClose);

            // Создаем редактор в зависимости от контекста
            UserControl editor = null;

            // DisplayName is read whenever Context is not "fraction", so it must not be null.
            // Example: Context "power" fails the first test, and then DisplayName must not contain
            // the fraction word or the fraction editor would win first.
            if (e.Context == "fraction" || e.DisplayName.Contains("Дробь"))
            {
                // Fraction, power and subscript editors also get OnChildEditRequested, so their
                // inner parts can open deeper panels. Text and image editors only report content
                // changes.
                editor = new FractionEditorControl(
                    e.TargetElement as FractionElement,
                    OnChildContentChanged,
                    OnChildEditRequested);
                editor.Location = new Point(10, 45);
                // Example: a 500 px panel gives a 460 px editor. The right anchor then stretches
                // it, and the resize handler below keeps the same margin.
                editor.Width = panel.Width - 40; // Отступ 20px по краям
                editor.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                panel.Controls.Add(editor);
                // TextBox hooking is put off to Application.Idle, so boxes the editor creates
                // after its constructor, once it is laid out, also report focus.
                SetupTextBoxTracking(editor);
            }
            else if (e.Context == "power" || e.DisplayName.Contains("Степень"))
            {
                editor = new PowerEditorControl(
                    e.TargetElement as PowerElement,
                    OnChildContentChanged,
                    OnChildEditRequested);
                editor.Location = new Point(10, 45);
                editor.Width = panel.Width - 40; // Отступ 20px по краям
                editor.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                panel.Controls.Add(editor);
                SetupTextBoxTracking(editor);
            }
            else if (e.Context == "subscript" || e.DisplayName.Contains("Нижний индекс"))
            {
                editor = new SubscriptEditorControl(
                    e.TargetElement as SubscriptElement,
                    OnChildContentChanged,
                    OnChildEditRequested);
                editor.Location = new Point(10, 45);
                editor.Width = panel.Width - 40; // Отступ 20px по краям
                editor.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                panel.Controls.Add(editor);
                SetupTextBoxTracking(editor);
            }
            else if (e.Context == "text" || e.DisplayName.Contains("Текст"))
            {
                editor = new TextEditorControl(
                    e.TargetElement as TextElement,
                    OnChildContentChanged);
                editor.Location = new Point(10, 45);
                editor.Width = panel.Width - 40; // Отступ 20px по краям
                editor.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                panel.Controls.Add(editor);
                SetupTextBoxTracking(editor);
            }
            else if (e.Context == "image" || e.DisplayName.Contains("Изображение"))
            {
                editor = new ImageEditorControl(
                    e.TargetElement as ImageElement,
                    OnChildContentChanged);
                editor.Location = new Point(10, 45);
                editor.Width = panel.Width - 40; // Отступ 20px по краям
                editor.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                panel.Controls.Add(editor);
                SetupTextBoxTracking(editor);
            }

            // При изменении размера панели обновляем размер редактора
            if (editor != null)
            {
                // Attached only when an editor was created. It keeps the editor width at the panel
                // width minus 40 and the close button 35 px from the right edge.
                panel.Resize += (s, ev) =>
                {
                    if (editor != null)
                    {
                        editor.Width = panel.Width - 40;
                    }
                    // Обновляем положение кнопки закрытия
                    btnClose.Location = new Point(panel.Width - 35, 5);
                };
            }

            return panel;
        }

        /// <summary>
        /// Nested requests take the same path as top-level ones, so the panel holding the child
        /// editor is pushed before the deeper one appears. A request with no Tag keeps the current
        /// _editingLine.
        /// </summary>
        private void OnChildEditRequested(object sender, EditRequestEventArgs e)
        {
            // Прокидываем событие дальше к обработчику верхнего уровня
            OnEditRequested(sender, e);
        }

        /// <summary>
        /// Any edit made in a child editor redraws the whole preview and the linear text.
        /// </summary>
        private void OnChildContentChanged(object sender, EventArgs e)
        {
            UpdatePreview();
        }

        /// <summary>
        /// Goes back one level. It shows the most recently pushed panel, or the lines container
        /// when the stack is empty. The panel being left is discarded, not pushed, so it cannot be
        /// reached again through the breadcrumbs. Clearing _lastActiveTextBox first stops palette
        /// symbols from going into a box of the discarded panel.
        /// </summary>
        private void GoBack()
        {
            _lastActiveTextBox = null;
            if (_panelStack.Count > 0)
            {
                // Извлекаем предыдущую панель из стека
                EditPanelInfo previousPanelInfo = _panelStack.Pop();

                // Удаляем текущую панель
                _editAreaPanel.Controls.Clear();

                // Восстанавливаем предыдущую
                _editAreaPanel.Controls.Add(previousPanelInfo.Panel);

                // Обновляем навигацию
                UpdateNavigation();
            }
            else
            {
                // Если стек пуст, возвращаемся к контейнеру строк
                _editAreaPanel.Controls.Clear();
                // Only the lines container is re-added here; whatever edit panel was shown is left
                // detached.
                if (_linesContainer != null)
                {
                    _editAreaPanel.Controls.Add(_linesContainer);
                }
                UpdateNavigation();
            }
        }

        // Обновить навигацию
        private void UpdateNavigation()
        {
            // Очищаем существующие кнопки
            _navigationPanel.Controls.Clear();

            // Centres the 24 px buttons vertically. Example: with a 40 px strip, (40 - 24) / 2 =
            // 8.
            int currentX = 10;
            int buttonY = (_navigationPanel.Height - 24) / 2;

            // Кнопка "Строки" — возврат к редактированию всех строк
            Button btnMain = new Button
            {
                Text = "Строки",
                Location = new Point(currentX, buttonY),
                Size = new Size(60, 24),
                BackColor = _panelColors["main"],
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9)
            };
            // Going back to the lines throws away every stacked panel, so the breadcrumbs shrink
            // to this one button.
            btnMain.Click += (s, e) =>
            {
                // Очищаем стек при возврате к основному редактору
                _panelStack.Clear();
                _editAreaPanel.Controls.Clear();
                _editAreaPanel.Controls.Add(_linesContainer);
                UpdateNavigation();
            };
            _navigationPanel.Controls.Add(btnMain);
            // 60 px button width plus a 5 px gap.
            currentX += 65;

            // Кнопки для панелей в стеке
            foreach (var panelInfo in _panelStack)
            {
                // Stack enumeration runs newest first. The button right after Lines is therefore
                // the panel most recently left, and older panels follow to the right, each 130 px
                // wide plus a 5 px gap.
                Button btnPanel = new Button
                {
                    Text = panelInfo.DisplayName ?? "",
                    Location = new Point(currentX, buttonY),
                    Size = new Size(130, 24),
                    BackColor = panelInfo.Color,
                    FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Tag = panelInfo
                };
                btnPanel.Click += (s, e) =>
                {
                    // The EditPanelInfo object stored in Tag is the stack entry itself, so
                    // NavigateToPanel can find it by reference.
                    var panelToRestore = (s as Button).Tag as EditPanelInfo;
                    NavigateToPanel(panelToRestore);
                };

                _navigationPanel.Controls.Add(btnPanel);
                currentX += 135;
            }
        }

        // Переход к определенной панели
        private void NavigateToPanel(EditPanelInfo target)
        {
            // Находим индекс в стеке и удаляем лишние панели
            int index = _panelStack.ToList().IndexOf(target);
            // Stack.ToList lists from top to bottom, so index 0 is the most recently pushed panel.
            // The stack holds only earlier panels, so the target and everything above it are popped.
            if (index >= 0)
            {
                // Example: with C (newest), B and A stacked, clicking B finds index 1. The loop
                // pops C and B, A stays stacked, and B becomes the shown panel.
                for (int i = 0; i <= index; i++)
                {
                    _panelStack.Pop();
                }

                // When the target is not found, index is -1. The shown panel stays as it is and
                // only the breadcrumbs are rebuilt.
                _editAreaPanel.Controls.Clear();
                _editAreaPanel.Controls.Add(target.Panel);
            }

            // Обновляем навигацию
            UpdateNavigation();
        }

        /// <summary>
        /// Rebuilds the preview from scratch. It removes and disposes everything after the caption,
        /// gathers the roots of the non-empty lines into a temporary CompositeElement, sizes a
        /// FormulaPreviewControl from their measured heights, then refreshes the linear-text strip.
        /// With all lines empty, only a blank white area is added.
        /// </summary>
        private void UpdatePreview()
        {
            // Очищаем предыдущий предпросмотр
            while (_previewPanel.Controls.Count > 1)
            {
                // Always index 1: removing shifts the next control down, and the caption label at
                // index 0 stays.
                Control removed = _previewPanel.Controls[1];
                _previewPanel.Controls.RemoveAt(1);
                removed.Dispose();
            }

            // Создаем область предпросмотра
            Panel previewArea = new Panel
            {
                Location = new Point(5, 30),
                Size = new Size(_previewPanel.Width - 30, _previewPanel.Height - 40),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AutoScroll = true
            };

            // Создаем композитный элемент со всеми строками формулы
            var lines = new CompositeElement();
            // Empty lines are skipped, so they take no space in the preview and add nothing to the
            // height sum.
            foreach (var line in _formulaLines)
            {
                var root = line.GetRootElement();
                if (root != null && root.Children.Count > 0)
                    lines.Children.Add(root);
            }

            if (lines.Children.Count > 0)
            {
                var previewControl = new FormulaPreviewControl(lines, 1.0f);
                previewControl.Size = new Size(previewArea.Width - 20, 200);
                previewArea.Controls.Add(previewControl);
                previewControl.Location = new Point(10, 10);

                // The Graphics object from CreateGraphics is used only for measuring and is
                // disposed right after.
                using (var g = previewControl.CreateGraphics())
                {
                    int totalHeight = 0;
                    foreach (var child in lines.Children)
                    {
                        var size = MeasureElementForPreview(child, g);
                        totalHeight += size.Height + 10;
                    }
                    previewControl.Height = Math.Max(200, totalHeight + 40);
                    // Example: a 200 px control placed at y 10 ends at 210, so the scroll height
                    // becomes 230 and taller previews scroll inside the area.
                    previewArea.AutoScrollMinSize = new Size(0, previewControl.Bottom + 20);
                }
            }

            _previewPanel.Controls.Add(previewArea);

            UpdateFormulaLineDisplay();
        }

        /// <summary>
        /// A rough recursive size estimate, of which UpdatePreview uses only the height. Text is
        /// measured in 14-point Arial. A fraction takes the wider part plus 40 and stacks both
        /// heights plus 25. A power keeps the base width and grows only for a non-empty exponent. A
        /// subscript adds widths and takes the larger height. A composite reports a fixed width of
        /// 100 and its tallest child. Any other element, images included, counts as 20 by 20.
        /// </summary>
        private Size MeasureElementForPreview(IFormulaElement element, Graphics g)
        {
            if (element is TextElement text)
            {
                using (var font = new Font("Arial", 14))
                {
                    var size = g.MeasureString(text.Content, font);
                    return size.ToSize();
                }
            }
            else if (element is FractionElement frac)
            {
                var numSize = MeasureElementForPreview(frac.Numerator, g);
                var denomSize = MeasureElementForPreview(frac.Denominator, g);
                // Example: a numerator of 30x20 and a denominator of 50x22 give width 50 + 40 = 90
                // and height 20 + 22 + 25 = 67.
                int width = Math.Max(numSize.Width, denomSize.Width) + 40;
                int height = numSize.Height + denomSize.Height + 25;
                return new Size(width, height);
            }
            else if (element is PowerElement power)
            {
                var baseSize = MeasureElementForPreview(power.Base, g);
                int width = baseSize.Width;
                int height = baseSize.Height;

                if (power.Super.Children.Count > 0)
                {
                    var superSize = MeasureElementForPreview(power.Super, g);
                    // Example: base height 22 and exponent height 20 give max(22, 30) = 30.
                    height = Math.Max(height, superSize.Height + 10);
                }

                return new Size(width, height);
            }
            else if (element is SubscriptElement sub)
            {
                var baseSize = MeasureElementForPreview(sub.Base, g);
                var subSize = MeasureElementForPreview(sub.Sub, g);
                int width = baseSize.Width + subSize.Width;
                int height = Math.Max(baseSize.Height, subSize.Height);
                return new Size(width, height);
            }
            else if (element is CompositeElement composite)
            {
                int height = 0;
                foreach (var child in composite.Children)
                {
                    var size = MeasureElementForPreview(child, g);
                    height = Math.Max(height, size.Height);
                }
                // The width is fixed at 100 whatever the children are, because the caller only
                // sums heights.
                return new Size(100, height);
            }
            return new Size(20, 20);
        }

        /// <summary>
        /// Each line's text comes from ToText on its root; a null root counts as empty. Empty texts
        /// are skipped and the rest are joined with newlines. Example: lines "a", "", "b" give
        /// "a\nb".
        /// </summary>
        private string GetFullFormula()
        {
            var parts = new List<string>();
            foreach (var line in _formulaLines)
            {
                string t = line.GetRootElement()?.ToText() ?? "";
                if (!string.IsNullOrEmpty(t))
                    parts.Add(t);
            }
            return string.Join("\n", parts);
        }

        // Сброс состояния
        public void Reset()
        {
            // Closes edit panels first so no panel still points at removed lines, then drops all
            // line state and builds one empty line. _currentEditingFormulaId is kept;
            // ResetForNewFormula clears it before calling this.
            CloseAllEditorsAndReturnToLines();
            _selectedLine = null;
            _editingLine = null;
            _lastActiveTextBox = null;
            _linesContainer.Controls.Clear();
            _formulaLines.Clear();
            // Because _formulaLines was just emptied, the new line gets the number 1 and becomes
            // selected.
            AddNewFormulaLine();

            // Прокрутка вверх к первой строке
            if (_linesContainer != null)
            {
                _linesContainer.AutoScrollPosition = new Point(0, 0);
            }

            UpdatePreview();
            UpdateNavigation();
        }

        /// <summary>
        /// Toggles the symbols palette. Opening it hides the saved-formulas list, since both live
        /// in Panel2. The Symbols button turns red while the palette is shown and grey otherwise.
        /// </summary>
        private void BtnFunctions_Click(object sender, EventArgs e)
        {
            // Клик по кнопке «Символы» — показать/убрать панель символов целиком.
            _isRightPanelVisible = !_isRightPanelVisible;
            if (_isRightPanelVisible)
            {
                // Открываем панель символов — гасим панель формул
                // (они живут в одном контейнере Panel2).
                if (_isFormulasPanelVisible)
                {
                    _isFormulasPanelVisible = false;
                    _formulasListPanel.Visible = false;
                    _btnEditFormulas.BackColor = Color.FromArgb(128, 128, 128);
                }
                _mainSplitContainer.Panel2Collapsed = false;
                _rightSidePanel.Visible = true;
                _btnFunctions.BackColor = Color.FromArgb(212, 12, 12);
            }
            else
            {
                _mainSplitContainer.Panel2Collapsed = true;
                _rightSidePanel.Visible = false;
                _btnFunctions.BackColor = Color.FromArgb(128, 128, 128);
            }
        }

        /// <summary>
        /// Always unsubscribes from the current storage first, so the handler is never attached
        /// twice. An empty path drops the storage. The same path only subscribes again. A new path
        /// creates storage, forgets the edited formula id and closes the formulas list so it does
        /// not show the previous document's records. The lines themselves are left untouched in
        /// every case.
        /// </summary>
        public void SetDocumentPath(string documentPath)
        {
            // Отписываемся от старого события
            if (_formulaEditStorage != null)
            {
                _formulaEditStorage.DataChanged -= OnFormulaEditStorageChanged;
            }

            if (string.IsNullOrEmpty(documentPath))
            {
                _currentDocumentPath = null;
                _formulaEditStorage = null;
                return;
            }

            // Путь не изменился — только восстанавливаем подписку
            if (_currentDocumentPath == documentPath)
            {
                // Pairs with the unsubscribe at the top, so calling again with the same path
                // leaves exactly one subscription.
                if (_formulaEditStorage != null)
                {
                    _formulaEditStorage.DataChanged += OnFormulaEditStorageChanged;
                }
                return;
            }

            // Новый документ — устанавливаем путь и создаём хранилище
            _currentDocumentPath = documentPath;
            // A fresh storage object for each new path; the old one is no longer referenced here.
            _formulaEditStorage = new FormulaEditStorage(documentPath);
            _formulaEditStorage.DataChanged += OnFormulaEditStorageChanged;
            _currentEditingFormulaId = null;

            // Новый документ — закрываем панель формул, если она была открыта
            if (_isFormulasPanelVisible)
            {
                // The panel is visible at this point, so the toggle turns it off.
                ToggleFormulasPanel();
            }
        }

        // Обработка изменений в хранилище
        private void OnFormulaEditStorageChanged(object sender, FormulaEditData data)
        {
            // The FormulaEditData argument is ignored; listeners only learn that the document
            // changed.
            DocumentModified?.Invoke(this, EventArgs.Empty);
        }

        // === Работа с символами ===

        private void InsertMathSymbol(object symbolData)
        {
            // 1) Открыт редактор изображения — заменяем в нём картинку символом
            if (_editAreaPanel.Controls.Count > 0)
            {
                // Searches the shown panel, depth first, for an open image editor.
                var imageEditor = FindImageEditor(_editAreaPanel.Controls[0]);
                if (imageEditor != null)
                {
                    if (symbolData is CustomSymbol customSymbol)
                    {
                        // Only a CustomSymbol replaces the picture in an open image editor. Other
                        // symbol types fall through to normal insertion.
                        imageEditor.SetNewImageFromSymbol(customSymbol);
                        return;
                    }
                }
            }

            // 2) Пользовательский символ или картинка — вставляем изображение
            if (symbolData is CustomSymbol ms)
            {
                // Custom symbols and plain images always go to the last line, not the selected
                // one. A CustomSymbol whose GetImage returns null inserts nothing.
                var line = _formulaLines.LastOrDefault();
                if (line != null && ms.GetImage() != null)
                {
                    line.InsertImage(ms.GetImage());
                    UpdatePreview();
                }
                return;
            }

            if (symbolData is System.Drawing.Image img)
            {
                var line = _formulaLines.LastOrDefault();
                if (line != null)
                {
                    line.InsertImage(img);
                    UpdatePreview();
                }
                return;
            }

            // 3) Обычный текстовый символ
            if (symbolData is string s)
            {
                // A string symbol goes into the last focused edit box only while that box is still
                // visible and enabled. Otherwise it is appended to the last line through
                // InsertSymbol.
                if (_lastActiveTextBox != null && _lastActiveTextBox.Visible && _lastActiveTextBox.Enabled)
                {
                    InsertSymbolIntoTextBox(_lastActiveTextBox, s);
                    UpdatePreview();
                }
                else
                {
                    var line = _formulaLines.LastOrDefault();
                    if (line != null)
                    {
                        line.InsertSymbol(s);
                        UpdatePreview();
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first ImageEditorControl found under parent, or
        /// null.
        /// </summary>
        private ImageEditorControl FindImageEditor(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is ImageEditorControl ie)
                    return ie;
                if (c.HasChildren)
                {
                    var found = FindImageEditor(c);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true when target is a descendant of parent at any depth, comparing by reference;
        /// parent itself is never matched.
        /// </summary>
        private bool ContainsTextBox(Control parent, TextBox target)
        {
            foreach (Control c in parent.Controls)
            {
                if (c == target) return true;
                if (c.HasChildren && ContainsTextBox(c, target)) return true;
            }
            return false;
        }

        /// <summary>
        /// Inserts the symbol at the caret, clears known prompt texts first, moves the caret past
        /// the symbol, and copies the result into the element when the box sits in a
        /// PlaceholderTextControl. Example: text "ab", caret at 1, symbol "π" gives "aπb" with the
        /// caret at 2.
        /// </summary>
        private void InsertSymbolIntoTextBox(TextBox textBox, string symbol)
        {
            // Сохраняем позицию курсора
            int selectionStart = textBox.SelectionStart;
            string currentText = textBox.Text;

            // Если это placeholder - очищаем его
            if (currentText == "введите основу..." || currentText == "введите текст..." ||
                currentText == "введите основу" || currentText == "введите текст")
            {
                // The prompt text is replaced by an empty string and the caret by 0, so the symbol
                // does not join the prompt and gets normal text colour.
                currentText = "";
                selectionStart = 0;
                textBox.Text = "";
                textBox.ForeColor = SystemColors.WindowText;
            }

            // Вставляем символ
            textBox.Text = currentText.Insert(selectionStart, symbol);

            // Перемещаем курсор после вставленного символа
            textBox.SelectionStart = selectionStart + symbol.Length;
            textBox.SelectionLength = 0;
            textBox.Focus();

            // Обновляем элемент, если это PlaceholderTextControl
            if (textBox.Parent is PlaceholderTextControl placeholder)
            {
                var element = placeholder.GetElement();
                if (element != null)
                {
                    // Copies the new text into the element, so the model matches the box before
                    // the caller runs UpdatePreview.
                    element.Content = textBox.Text;
                }
            }

            textBox.Refresh();
        }

        /// <summary>
        /// Puts the scan off to the next Application.Idle. The handler removes itself on first run,
        /// so each call scans exactly once.
        /// </summary>
        private void SetupTextBoxTracking(Control parent)
        {
            // Рекурсивно ищем все TextBox, когда редактор уже построен
            EventHandler onIdle = null;
            onIdle = (sender, e) =>
            {
                Application.Idle -= onIdle; // Отписываемся, чтобы выполнилось только один раз
                SetupTextBoxTrackingRecursive(parent);
            };
            Application.Idle += onIdle;
        }

        /// <summary>
        /// Hooks Enter on every TextBox at any depth, so focusing one makes it the target of
        /// palette symbols.
        /// </summary>
        private void SetupTextBoxTrackingRecursive(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is TextBox textBox)
                {
                    textBox.Enter += (s, e) =>
                    {
                        _lastActiveTextBox = textBox;
                    };
                }

                // Проверяем дочерние элементы управления (например, PlaceholderTextControl)
                if (c is PlaceholderTextControl placeholder)
                {
                    // A box directly inside a PlaceholderTextControl or TextEditorControl is
                    // hooked here and again by the recursion below. It may get more than one Enter
                    // handler, and each one only assigns the same field.
                    var textBoxInPlaceholder = placeholder.Controls.OfType<TextBox>().FirstOrDefault();
                    if (textBoxInPlaceholder != null)
                    {
                        textBoxInPlaceholder.Enter += (s, e) =>
                        {
                            _lastActiveTextBox = textBoxInPlaceholder;
                        };
                    }
                }

                // Также проверяем TextEditorControl
                if (c is TextEditorControl editor)
                {
                    var textBoxInEditor = editor.Controls.OfType<TextBox>().FirstOrDefault();
                    if (textBoxInEditor != null)
                    {
                        textBoxInEditor.Enter += (s, e) =>
                        {
                            _lastActiveTextBox = textBoxInEditor;
                        };
                    }
                }

                // Рекурсивно проверяем дочерние элементы
                if (c.HasChildren)
                {
                    SetupTextBoxTrackingRecursive(c);
                }
            }
        }

        /// <summary>
        /// Returns every descendant of parent in pre-order: each control is followed by its own
        /// descendants.
        /// </summary>
        private List<Control> GetAllControls(Control parent)
        {
            var controls = new List<Control>();
            foreach (Control c in parent.Controls)
            {
                controls.Add(c);
                controls.AddRange(GetAllControls(c));
            }
            return controls;
        }

        // Добавление новой строки формулы
        private void AddNewFormulaLine()
        {
            // Builds an 80 px wrapper holding the line panel, its number label and its delete
            // button, then selects the new line and lays out all lines again. The starting
            // location from the control count is temporary; RelayoutLines sets the final position.
            Panel lineWrapper = new Panel
            {
                Height = 80,
                Width = _linesContainer.Width - 20,
                Location = new Point(10, 10 + (_linesContainer.Controls.Count * 90)),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand
            };

            MainFormulaPanel newLine = new MainFormulaPanel
            {
                Location = new Point(0, 0),
                Size = new Size(lineWrapper.Width - 80, lineWrapper.Height),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.White
            };

            // Tagging each request with its own line lets OnEditRequested set _editingLine to the
            // line the user actually clicked.
            newLine.OnEditRequested += (s, e) =>
            {
                e.Tag = newLine;
                OnEditRequested(s, e);
            };
            newLine.ContentChanged += (s, e) => UpdatePreview();

            // Clicking the wrapper selects the line, so later toolbar inserts go to it.
            lineWrapper.Click += (s, e) =>
            {
                // Выбираем строку при клике
                SelectLine(newLine);
            };

            // The number is taken before the line is added to the list. Example: with two lines
            // already present, the new label reads "3".
            Label lblLineNumber = new Label
            {
                Text = $"{_formulaLines.Count + 1}",
                Size = new Size(30, 25),
                Location = new Point(lineWrapper.Width - 45, 10),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.FromArgb(90, 90, 90),
                TextAlign = ContentAlignment.MiddleCenter,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            Button btnDeleteLine = new Button
            {
                Text = "X",
                Size = new Size(24, 24),
                Location = new Point(lineWrapper.Width - 43, 40),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.FromArgb(150, 8, 8) },
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // Removes the line from both collections, clears references to it, renumbers and
            // relays out the rest, then redraws the preview. Deleting the only line leaves none,
            // and the insert buttons then do nothing until a new line is added.
            btnDeleteLine.Click += (s, e) =>
            {
                _formulaLines.Remove(newLine);
                _linesContainer.Controls.Remove(lineWrapper);
                if (_selectedLine == newLine) _selectedLine = null;
                if (_editingLine == newLine) _editingLine = null;
                UpdateNumbers();
                RelayoutLines();
                UpdatePreview();
            };

            lineWrapper.Controls.Add(newLine);
            lineWrapper.Controls.Add(lblLineNumber);
            lineWrapper.Controls.Add(btnDeleteLine);

            _formulaLines.Add(newLine);
            _linesContainer.Controls.Add(lineWrapper);

            // The line panel covers most of the wrapper, so the label and delete button are
            // brought forward to stay visible and clickable.
            btnDeleteLine.BringToFront();
            lblLineNumber.BringToFront();

            SelectLine(newLine);
            RelayoutLines();
        }


        /// <summary>
        /// Stacks the wrappers in Controls order, starting at y 10 with a 10 px gap. Example: 80 px
        /// wrappers land at 10, 100 and 190. It also restyles the highlight of the selected line
        /// and keeps the label and button on the right edge.
        /// </summary>
        private void RelayoutLines()
        {
            if (_linesContainer.Controls.Count == 0) return;

            // With AutoScroll, child locations are relative to the scrolled view. Scrolling to the
            // origin during layout keeps the computed positions absolute.
            Point scroll = _linesContainer.AutoScrollPosition;
            _linesContainer.AutoScrollPosition = Point.Empty;
            try
            {
                int y = 10;
                foreach (Control wrapper in _linesContainer.Controls)
                {
                    wrapper.Location = new Point(10, y);
                    // Example: a 600 px container gives a 570 px wrapper and a 510 px line panel.
                    wrapper.Width = _linesContainer.Width - 30;

                    // ВАЖНО: фиксируем высоту MainFormulaPanel равной высоте обёртки,
                    // чтобы он растягивался вместе с контейнером
                    var panel = wrapper.Controls.OfType<MainFormulaPanel>().FirstOrDefault();
                    if (panel != null)
                    {
                        panel.Size = new Size(wrapper.Width - 60, wrapper.Height);
                        // Only the line panel is recoloured here; wrapper colours stay as
                        // SelectLine left them.
                        panel.BackColor = _selectedLine == panel ? Color.FromArgb(200, 220, 255) : Color.White;
                    }

                    var lbl = wrapper.Controls.OfType<Label>().FirstOrDefault();
                    if (lbl != null)
                        lbl.Location = new Point(wrapper.Width - 45, 10);

                    var btn = wrapper.Controls.OfType<Button>().FirstOrDefault();
                    if (btn != null)
                    {
                        btn.Location = new Point(wrapper.Width - 43, 40);
                        btn.BringToFront();
                    }

                    y += wrapper.Height + 10;
                }
            }
            finally
            {
                // The AutoScrollPosition getter returns negative offsets while the setter takes
                // positive ones, so negating restores the earlier scroll. This runs even if layout
                // throws.
                _linesContainer.AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
            }
        }

        // Выбрать строку
        private void SelectLine(MainFormulaPanel line)
        {
            // The argument must not be null, since it is used without a check. The old line turns
            // white and its wrapper light grey, while the new line and its wrapper turn blue.
            // _editingLine follows the selection.
            if (_selectedLine != null)
            {
                _selectedLine.BackColor = Color.White;

                foreach (Control wrapper in _linesContainer.Controls)
                {
                    if (wrapper.Controls.Contains(_selectedLine))
                    {
                        wrapper.BackColor = Color.LightGray;
                        break;
                    }
                }
            }

            _selectedLine = line;
            _editingLine = line;

            _selectedLine.BackColor = Color.FromArgb(200, 220, 255);

            foreach (Control wrapper in _linesContainer.Controls)
            {
                if (wrapper.Controls.Contains(_selectedLine))
                {
                    wrapper.BackColor = Color.FromArgb(180, 200, 230);
                    break;
                }
            }
        }

        // Обновить нумерацию
        private void UpdateNumbers()
        {
            // Renumbers by container order, starting at 1, using the first Label found in each
            // wrapper.
            int num = 1;
            foreach (Control wrapper in _linesContainer.Controls)
            {
                var lbl = wrapper.Controls.OfType<Label>().FirstOrDefault();
                if (lbl != null)
                    lbl.Text = $"{num}";
                num++;
            }
        }

        /// <summary>
        /// Serializes the non-empty line roots as an indented JSON array and returns an empty
        /// string when every line is empty. TypeNameHandling.Auto writes type names wherever the
        /// runtime type differs from the declared one, so concrete element types can be read back.
        /// </summary>
        public string GetFormulaJson()
        {
            var editorRoot = new CompositeElement();
            foreach (var line in _formulaLines)
            {
                var root = line.GetRootElement();
                if (root != null && root.Children.Count > 0)
                    editorRoot.Children.Add(root);
            }
            if (editorRoot.Children.Count > 0)
            {
                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    TypeNameHandling = TypeNameHandling.Auto
                };
                return JsonConvert.SerializeObject(editorRoot.Children, settings);
            }
            return "";
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the whole UI and the first line exist before
        /// storage is attached.
        /// </summary>
        public ProLormedexTextBox(string documentPath) : this()
        {
            // Сохраняем путь к документу
            _currentDocumentPath = documentPath;

            // Создаем хранилище формул для этого документа
            _formulaEditStorage = new FormulaEditStorage(documentPath);

            // Подписываемся на события изменения данных
            _formulaEditStorage.DataChanged += OnFormulaEditStorageChanged;
        }

        /// <summary>
        /// Загрузить формулу из хранилища для редактирования
        /// </summary>
        public bool LoadFormulaForEditing(string formulaId)
        {
            // Returns false and changes nothing when there is no storage or the id is unknown.
            // Otherwise it records the id, closes edit panels, and replaces all lines with one
            // line per stored line, keeping at least one line. The loading flag blocks saves
            // during the rebuild and is cleared in finally even if a restore throws.
            if (_formulaEditStorage == null) return false;

            var formula = _formulaEditStorage.GetFormula(formulaId);
            if (formula == null) return false;

            // The id is set before the rebuild, so any later save updates this record instead of
            // adding one.
            _currentEditingFormulaId = formulaId;
            _isLoadingFromStorage = true;

            try
            {
                // Edit panels of the replaced lines are closed, so none is left editing them.
                CloseAllEditorsAndReturnToLines();
                _editingLine = null;
                // Очищаем текущие строки
                _linesContainer.Controls.Clear();
                _formulaLines.Clear();

                // Загружаем каждую строку формулы
                foreach (var serializedLine in formula.FormulaLines)
                {
                    // Each new line becomes selected and is the last one in the list, so the
                    // restore below fills the line just created.
                    AddNewFormulaLine();
                    var line = _formulaLines.LastOrDefault();
                    if (line != null && serializedLine != null)
                    {
                        var element = serializedLine;
                        // Only results that are CompositeElement are restored. A stored line that
                        // converts to anything else stays an empty line.
                        var composite = element.ToIFormulaElement() as CompositeElement;
                        if (composite != null)
                        {
                            RestoreElementsToLine(line, composite);
                        }
                    }
                }

                // A record with no lines still leaves one blank line to edit.
                if (_formulaLines.Count == 0)
                {
                    AddNewFormulaLine();
                }

                RelayoutLines();
                UpdatePreview();
                return true;
            }
            finally
            {
                _isLoadingFromStorage = false;
            }
        }

        /// <summary>
        /// Replays each child through the line's insert methods instead of assigning the tree. Text
        /// goes in through InsertSymbol. Images go in through InsertImage, then their geometry is
        /// copied. Structured elements get a blank of the same kind that ReplaceLastElement then
        /// swaps for the rebuilt copy. Children that rebuild to null are skipped.
        /// </summary>
        private void RestoreElementsToLine(MainFormulaPanel line, CompositeElement composite)
        {
            foreach (var child in composite.Children)
            {
                var restored = RestoreElementFromSerializable(child);
                if (restored != null)
                {
                    if (restored is TextElement textElem)
                    {
                        // The whole Content string is inserted at once, as if it were a single
                        // symbol.
                        line.InsertSymbol(textElem.Content);
                    }
                    else if (restored is ImageElement imgElem)
                    {
                        // Сначала вставляем картинку,
                        // потом выставляем геометрию из восстановленного элемента.
                        var img = imgElem.GetImage();
                        if (img != null)
                        {
                            line.InsertImage(img);

                            // Получаем вставленный ImageElement и выставляем геометрию
                            if (line.GetRootElement().Children.LastOrDefault() is ImageElement newImage)
                            {
                                // Geometry is copied onto the element the line just created, and
                                // only when the root's last child is an ImageElement.
                                newImage.Width = imgElem.Width;
                                newImage.Height = imgElem.Height;
                                newImage.OffsetX = imgElem.OffsetX;
                                newImage.OffsetY = imgElem.OffsetY;
                                newImage.Baseline = imgElem.Baseline;
                            }
                        }
                    }
                    else
                    {
                        // Для структурных элементов сначала вставляем заготовку
                        if (restored is FractionElement)
                        {
                            // A restored CompositeElement runs none of these inserts, so
                            // ReplaceLastElement acts on whatever element is last at that point.
                            line.InsertFraction();
                        }
                        else if (restored is PowerElement)
                        {
                            line.InsertPower();
                        }
                        else if (restored is SubscriptElement)
                        {
                            line.InsertSubscript();
                        }

                        // Теперь заменяем последний элемент на десериализованный
                        line.ReplaceLastElement(restored);
                    }
                }
            }
        }

        // Вспомогательный метод для десериализации элементов формулы
        private IFormulaElement RestoreElementFromSerializable(IFormulaElement source)
        {
            // Deep-copies a deserialized element tree, setting each Parent link on the new nodes.
            // It recurses through fraction parts, power and subscript bases and scripts, and
            // composite children. Types not listed return null, and callers drop them.
            if (source is TextElement textElem)
            {
                return new TextElement { Content = textElem.Content };
            }
            else if (source is FractionElement fracElem)
            {
                // Numerator and denominator are replaced only when the source parts are
                // CompositeElement; otherwise the parts made by the constructor stay.
                var fraction = new FractionElement();

                // Десериализуем числитель
                if (fracElem.Numerator is CompositeElement numCompositeElem)
                {
                    var compositeNum = new CompositeElement();
                    foreach (var child in numCompositeElem.Children)
                    {
                        var restored = RestoreElementFromSerializable(child);
                        if (restored != null)
                        {
                            restored.Parent = compositeNum;
                            compositeNum.Children.Add(restored);
                        }
                    }
                    fraction.Numerator = compositeNum;
                }

                // Десериализуем знаменатель
                if (fracElem.Denominator is CompositeElement denomCompositeElem)
                {
                    var compositeDenom = new CompositeElement();
                    foreach (var child in denomCompositeElem.Children)
                    {
                        var restored = RestoreElementFromSerializable(child);
                        if (restored != null)
                        {
                            restored.Parent = compositeDenom;
                            compositeDenom.Children.Add(restored);
                        }
                    }
                    fraction.Denominator = compositeDenom;
                }

                // Устанавливаем ссылки на родительские элементы
                fraction.Numerator.Parent = fraction;
                fraction.Denominator.Parent = fraction;

                return fraction;
            }
            else if (source is PowerElement powerElem)
            {
                var power = new PowerElement(false);

                // Десериализуем основание (Base)
                if (powerElem.Base != null)
                {
                    // The base goes through the full dispatcher, so it may be any element type,
                    // unlike the exponent, which must be a CompositeElement to be copied.
                    power.Base = RestoreElementFromSerializable(powerElem.Base);
                    power.Base.Parent = power;
                }

                // Десериализуем показатель степени (Super)
                if (powerElem.Super is CompositeElement superComposite)
                {
                    var compositeSuper = new CompositeElement();
                    foreach (var child in superComposite.Children)
                    {
                        var restored = RestoreElementFromSerializable(child);
                        if (restored != null)
                        {
                            restored.Parent = compositeSuper;
                            compositeSuper.Children.Add(restored);
                        }
                    }
                    power.Super = compositeSuper;
                    power.Super.Parent = power;
                }

                return power;
            }
            else if (source is SubscriptElement subElem)
            {
                var subscript = new SubscriptElement(false);

                // Десериализуем основание (Base)
                if (subElem.Base != null)
                {
                    subscript.Base = RestoreElementFromSerializable(subElem.Base);
                    subscript.Base.Parent = subscript;
                }

                // Десериализуем индекс (Sub)
                if (subElem.Sub is CompositeElement subComposite)
                {
                    var compositeSub = new CompositeElement();
                    foreach (var child in subComposite.Children)
                    {
                        var restored = RestoreElementFromSerializable(child);
                        if (restored != null)
                        {
                            restored.Parent = compositeSub;
                            compositeSub.Children.Add(restored);
                        }
                    }
                    subscript.Sub = compositeSub;
                    subscript.Sub.Parent = subscript;
                }

                return subscript;
            }
            else if (source is CompositeElement compositeElem)
            {
                // Десериализация композитного элемента (произвольного)
                var composite = new CompositeElement();
                foreach (var child in compositeElem.Children)
                {
                    var restored = RestoreElementFromSerializable(child);
                    if (restored != null)
                    {
                        restored.Parent = composite;
                        composite.Children.Add(restored);
                    }
                }
                return composite;
            }
            else if (source is ImageElement imageElem)
            {
                // The new element shares the base64 string and copies the size, offsets and
                // baseline.
                return new ImageElement
                {
                    ImageBase64 = imageElem.ImageBase64,
                    Width = imageElem.Width,
                    Height = imageElem.Height,
                    OffsetX = imageElem.OffsetX,
                    OffsetY = imageElem.OffsetY,
                    Baseline = imageElem.Baseline
                };
            }

            return null;
        }

        /// <summary>
        /// Получить текстовое представление формулы для предпросмотра
        /// </summary>
        public string GetFormulaPreview()
        {
            // Builds the text from the non-empty line roots placed in one composite. The result is
            // an empty string when every line is empty.
            var lines = new CompositeElement();
            foreach (var line in _formulaLines)
            {
                var root = line.GetRootElement();
                if (root != null && root.Children.Count > 0)
                    lines.Children.Add(root);
            }
            return lines.Children.Count > 0 ? lines.ToText() : "";
        }

        /// <summary>
        /// Обновить поле линейной записи текстом всех строк формулы.
        /// Пустые → "(пусто)".
        /// </summary>
        private void UpdateFormulaLineDisplay()
        {
            if (_formulaLineTextBox == null) return;
            string preview = GetFormulaPreview();
            // Blank or whitespace-only text shows the grey "(пусто)" marker instead.
            if (string.IsNullOrWhiteSpace(preview))
            {
                _formulaLineTextBox.Text = "(пусто)";
                _formulaLineTextBox.ForeColor = Color.Gray;
            }
            else
            {
                _formulaLineTextBox.Text = preview;
                _formulaLineTextBox.ForeColor = Color.White;
            }
        }

        // Сохранение текущей формулы в хранилище
        public string SaveCurrentFormulaToStorage(int pageNumber = -1, string formulaName = null)
        {
            // Не сохраняем во время загрузки из хранилища
            if (_isLoadingFromStorage) return null;

            // Returns the saved id, or null while loading, without storage or path, or when an
            // update fails. Unlike SaveToStorage, it passes a name and page number through.
            if (_formulaEditStorage == null || string.IsNullOrEmpty(_currentDocumentPath))
                return null;

            // Проверяем, редактируем ли мы существующую формулу
            if (!string.IsNullOrEmpty(_currentEditingFormulaId))
            {
                // Обновляем существующую
                bool success = _formulaEditStorage.UpdateFormula(
                    _currentEditingFormulaId,
                    _formulaLines,
                    formulaName,
                    pageNumber);
                return success ? _currentEditingFormulaId : null;
            }
            else
            {
                // Создаем новую
                string newId = _formulaEditStorage.AddFormula(_formulaLines, formulaName, pageNumber);
                // The new id is returned but not stored in _currentEditingFormulaId, so calling
                // this again adds another record.
                return newId;
            }
        }

        /// <summary>
        /// Collects the non-empty lines with their on-screen numbers and stops if none remain or
        /// any has unfilled parts. It then gathers free variables across all lines, asks for their
        /// values (cancelling stops the solve), solves every line, and shows one report with the
        /// result of each line.
        /// </summary>
        private void BtnSolve_Click(object sender, EventArgs e)
        {
            // 1) Все строки целиком
            var lines = new List<(int lineNumber, string latex)>();
            for (int i = 0; i < _formulaLines.Count; i++)
            {
                var root = _formulaLines[i].GetRootElement();
                if (root.Children.Count == 0) continue;
                string latex = root.ToText();
                if (string.IsNullOrWhiteSpace(latex)) continue;
                lines.Add((i + 1, latex));
            }

            if (lines.Count == 0)
            {
                CustomMessageBox.Show("Нет формул для решения.", "Решить", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 2) Проверка на незаполненные элементы
            if (lines.Any(l => FormulaSolverService.IsUnfilledFormula(l.latex)))
            {
                CustomMessageBox.Show(
                    "В формуле есть незаполненные элементы (обозначены «?»).\n" +
                    "Заполните основу степени/индекса перед решением.",
                    "Решить",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // 3) Свободные переменные
            var allExprs = lines.Select(l => l.latex).ToList();
            var freeVars = FormulaSolverService.CollectFreeVariables(allExprs);

            var values = new Dictionary<string, double>();
            if (freeVars.Count > 0)
            {
                string prompt = "Свободные переменные:\n" + string.Join(", ", freeVars);
                using (var dlg = new VariableInputDialog(freeVars, prompt))
                {
                    // The dialog is owned by the form containing this control. Any result other
                    // than OK abandons the solve.
                    if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

                    foreach (var kv in dlg.Values)
                        values[kv.Key] = kv.Value;
                }
            }

            // 4) Результаты по строкам
            var results = FormulaSolverService.SolveLines(allExprs, values);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Результаты по строкам:");
            sb.AppendLine();

            bool anyError = false;
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                // LineIndex points into the filtered list, which maps back to the on-screen
                // number. Example: LineIndex 0 in the case above prints "(2)".
                string num = lines[r.LineIndex].lineNumber.ToString();
                sb.AppendLine($"({num}) {r.Expression}");
                sb.AppendLine($"     → {r.Outcome}");
                sb.AppendLine();
                if (r.IsError) anyError = true;
            }

            // A single failing line switches both the title and the icon to the warning form.
            CustomMessageBox.Show(sb.ToString().TrimEnd(),
                anyError ? "Решение (есть ошибки)" : "Решение",
                MessageBoxButtons.OK,
                anyError ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>
        /// Drops every stacked edit panel, shows the lines container and rebuilds the breadcrumbs.
        /// Clearing _lastActiveTextBox stops symbols from going into a closed editor.
        /// </summary>
        private void CloseAllEditorsAndReturnToLines()
        {
            _lastActiveTextBox = null;
            while (_panelStack.Count > 0)
                _panelStack.Pop();
            _editAreaPanel.Controls.Clear();
            if (_linesContainer != null)
            {
                _editAreaPanel.Controls.Add(_linesContainer);
            }
            UpdateNavigation();
        }

        /// <summary>
        /// Maps the element type to a request with context, name, colour, path and owning line,
        /// then opens it through OnEditRequested. A null element or an unlisted type does nothing.
        /// The toolbar calls this with the line's last element, so a new element opens right away.
        /// </summary>
        private void OpenEditorForElement(IFormulaElement element, MainFormulaPanel line)
        {
            if (element == null) return;

            EditRequestEventArgs args = null;

            if (element is TextElement)
            {
                args = new EditRequestEventArgs
                {
                    Context = "text",
                    DisplayName = "Текст",
                    PanelColor = Color.FromArgb(200, 220, 255),
                    TargetElement = element,
                    Path = "основа/текст",
                    Tag = line
                };
            }
            else if (element is FractionElement)
            {
                args = new EditRequestEventArgs
                {
                    Context = "fraction",
                    DisplayName = "Дробь",
                    PanelColor = Color.FromArgb(220, 255, 220),
                    TargetElement = element,
                    Path = "основа/дробь",
                    Tag = line
                };
            }
            else if (element is PowerElement)
            {
                args = new EditRequestEventArgs
                {
                    Context = "power",
                    DisplayName = "Степень",
                    PanelColor = Color.FromArgb(255, 220, 255),
                    TargetElement = element,
                    Path = "основа/степень",
                    Tag = line
                };
            }
            else if (element is SubscriptElement)
            {
                args = new EditRequestEventArgs
                {
                    Context = "subscript",
                    DisplayName = "Нижний индекс",
                    PanelColor = Color.FromArgb(220, 220, 255),
                    TargetElement = element,
                    Path = "основа/индекс",
                    Tag = line
                };
            }
            else if (element is ImageElement)
            {
                args = new EditRequestEventArgs
                {
                    Context = "image",
                    DisplayName = "Изображение",
                    PanelColor = Color.FromArgb(174, 239, 174),
                    TargetElement = element,
                    Path = "основа/изображение",
                    Tag = line
                };
            }

            if (args != null)
            {
                OnEditRequested(this, args);
            }
        }

        // Внутренний хелпер: создаёт кнопку toolbar с единым стилем.
        // accent = true — красная акцентная кнопка.
        Button CreateToolbarButton(string textOrTooltip, Point location, Size size, bool accent = false, Image icon = null)
        {
            // With an icon, the button shows only the image and the caption becomes its tooltip.
            // Without one, the caption is the button text and no tooltip is set.
            var btn = new Button
            {
                Text = icon == null ? textOrTooltip : "",
                Location = location,
                Size = size,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                Image = icon,
                ImageAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0),
                Margin = new Padding(0),
                FlatAppearance = { BorderSize = 1 }
            };
            if (accent)
            {
                btn.BackColor = Color.FromArgb(212, 12, 12);
                btn.FlatAppearance.BorderColor = Color.FromArgb(150, 8, 8);
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(230, 30, 30);
                btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(180, 8, 8);
            }
            else
            {
                btn.BackColor = Color.FromArgb(128, 128, 128);
                btn.FlatAppearance.BorderColor = Color.FromArgb(90, 90, 90);
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(150, 150, 150);
                btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(100, 100, 100);
            }

            if (icon != null)
                _toolTip.SetToolTip(btn, textOrTooltip);

            return btn;
        }

        // Квадратная кнопка 34×34 с иконкой по центру (без растягивания).
        private Button CreateIconButton(string tooltip, Point location, bool accent = false, Image icon = null)
        {
            // The icon is a centred BackgroundImage, so it is not stretched. The tooltip is set
            // whether or not there is an icon.
            var btn = new Button
            {
                Location = location,
                Size = new Size(34, 34),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                Text = icon == null ? tooltip : "",
                Padding = new Padding(0),
                Margin = new Padding(0),
                TextAlign = ContentAlignment.MiddleCenter,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.FromArgb(90, 90, 90) }
            };

            if (icon != null)
            {
                btn.BackgroundImage = icon;
                btn.BackgroundImageLayout = ImageLayout.Center;
            }

            if (accent)
            {
                btn.BackColor = Color.FromArgb(212, 12, 12);
                btn.FlatAppearance.BorderColor = Color.FromArgb(150, 8, 8);
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(230, 30, 30);
                btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(180, 8, 8);
            }
            else
            {
                btn.BackColor = Color.FromArgb(128, 128, 128);
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(150, 150, 150);
                btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(100, 100, 100);
            }

            _toolTip.SetToolTip(btn, tooltip);
            return btn;
        }

        // Инициализация сплит-контейнера — вызывается из HandleCreated.
        // Panel1 получает не меньше Panel1MinSize (400), Panel2 — не меньше Panel2MinSize (200),
        // по умолчанию правой панели отводится около 320px.
        private void InitializeSplitContainer()
        {
            // Skipped while the container has no width yet. minRight and maxRight bound the
            // splitter distance, which is the left panel's width. Example: width 1200 and splitter
            // 8 give maxRight 992 and desired 872, so the distance is 872 and the right panel 320.
            if (_mainSplitContainer.Width <= 0)
                return;
            _mainSplitContainer.Panel1MinSize = 400;
            _mainSplitContainer.Panel2MinSize = 200;
            int minRight = 400;
            int maxRight = _mainSplitContainer.Width - _mainSplitContainer.SplitterWidth - 200;
            if (maxRight < minRight) maxRight = minRight;
            int desired = _mainSplitContainer.Width - _mainSplitContainer.SplitterWidth - 320;
            // When the container is too narrow, maxRight is raised to 400, so the distance never
            // drops below 400.
            _mainSplitContainer.SplitterDistance = Math.Max(minRight, Math.Min(desired, maxRight));
        }

        // Принудительное ограничение правой панели «мягким» лимитом ширины —
        // как только splitter слишком сильно уезжает, возвращаем его в пределы.
        private void EnforceRightPanelMaxWidth()
        {
            // Keeps the splitter distance between softMax and maxDist, so the right panel is at
            // least Panel2MinSize wide and at most about 700 px. Example: width 1200 gives maxDist
            // 992 and softMax 492; a distance of 300 is raised to 492, leaving a 700 px right
            // panel. Nothing happens while Panel2 is collapsed.
            if (_mainSplitContainer == null) return;
            if (_mainSplitContainer.Panel2Collapsed) return;
            if (_mainSplitContainer.Width <= 0) return;

            int minDist = _mainSplitContainer.Panel1MinSize;
            int maxDist = _mainSplitContainer.Width - _mainSplitContainer.SplitterWidth - _mainSplitContainer.Panel2MinSize;
            if (maxDist < minDist) return;

            // Мягкий максимум: правая панель не шире 700px.
            int softMax = _mainSplitContainer.Width - _mainSplitContainer.SplitterWidth - 700;
            // Example: width 1000 gives 1000 - 8 - 700 = 292, which is raised to the 400 minimum.
            if (softMax < minDist) softMax = minDist;
            if (softMax > maxDist) softMax = maxDist;

            int current = _mainSplitContainer.SplitterDistance;
            if (current < softMax)
            {
                _mainSplitContainer.SplitterDistance = softMax;
            }
            else if (current > maxDist)
            {
                _mainSplitContainer.SplitterDistance = maxDist;
            }
        }

        /// <summary>
        /// Returns an empty list instead of null when no document is attached.
        /// </summary>
        public List<FormulaRecord> GetAllStoredFormulas()
        {
            if (_formulaEditStorage == null)
                return new List<FormulaRecord>();
            return _formulaEditStorage.GetAllFormulas();
        }

        public List<FormulaRecord> GetStoredFormulasByPage(int pageNumber)
        {
            if (_formulaEditStorage == null)
                return new List<FormulaRecord>();
            return _formulaEditStorage.GetFormulasByPage(pageNumber);
        }

        /// <summary>
        /// Сбросить текущее состояние для создания новой формулы (не загружать из хранилища)
        /// </summary>
        public void ResetForNewFormula()
        {
            // Clearing the id before Reset makes the next save add a new record.
            _currentEditingFormulaId = null;
            Reset(); // Существующий метод, который очищает редактор
        }

        /// <summary>
        /// Получить ID текущей редактируемой формулы
        /// </summary>
        public string GetCurrentEditingFormulaId()
        {
            return _currentEditingFormulaId;
        }

        // Сохранение текущей формулы в хранилище
        public void SaveToStorage()
        {
            // The flag is cleared first, so a skipped save reads as success. A failed update sets
            // it; the add branch never does.
            _lastSaveFailed = false;
            // Не сохраняем, если мы в режиме загрузки или нет пути к документу
            if (_isLoadingFromStorage)
                return;

            if (_formulaEditStorage != null && !string.IsNullOrEmpty(_currentDocumentPath))
            {
                if (!string.IsNullOrEmpty(_currentEditingFormulaId))
                {
                    // Обновляем существующую формулу
                    _lastSaveFailed = !_formulaEditStorage.UpdateFormula(_currentEditingFormulaId, _formulaLines);
                }
                else
                {
                    // Создаем новую формулу
                    string newId = _formulaEditStorage.AddFormula(_formulaLines);
                    // Remembering the new id makes the next save update the same record instead of
                    // adding a duplicate.
                    if (!string.IsNullOrEmpty(newId))
                        _currentEditingFormulaId = newId;
                }
            }
        }

        /// <summary>
        /// Showing the list hides the palette and marks it off, opens Panel2 about 320 px wide (at
        /// least 200) and reloads the grid. Example: width 1200 gives room for 792, so the distance
        /// is 1200 - 8 - 320 = 872. Hiding collapses Panel2 and shows the palette again only if its
        /// flag is still set.
        /// </summary>
        private void ToggleFormulasPanel()
        {
            _isFormulasPanelVisible = !_isFormulasPanelVisible;

            if (_isFormulasPanelVisible)
            {
                _isRightPanelVisible = false;
                _rightSidePanel.Visible = false;
                _btnFunctions.BackColor = Color.FromArgb(128, 128, 128);

                _mainSplitContainer.Panel2Collapsed = false;
                _formulasListPanel.Visible = true;
                _rightSidePanel.Visible = false;

                // Math.Min(320, 400) is always 320, the target width of the list.
                var minPanel2Width = Math.Min(320, 400); // целевая ширина ≤ 320
                int maxSplitter = _mainSplitContainer.Panel1MinSize + _mainSplitContainer.SplitterWidth;
                int maxPossiblePanel2 = _mainSplitContainer.Width - maxSplitter;

                if (minPanel2Width > maxPossiblePanel2)
                    minPanel2Width = maxPossiblePanel2;
                // Если контейнер очень узкий — хотя бы 200
                if (minPanel2Width < 200)
                    minPanel2Width = 200;
                _mainSplitContainer.SplitterDistance = _mainSplitContainer.Width - _mainSplitContainer.SplitterWidth - minPanel2Width;

                _btnEditFormulas.BackColor = Color.FromArgb(212, 12, 12);
                LoadFormulasList();
            }
            else
            {
                // Opening the list cleared _isRightPanelVisible, so after a show-then-hide cycle
                // the palette stays hidden.
                _mainSplitContainer.Panel2Collapsed = true;
                _formulasListPanel.Visible = false;
                _btnEditFormulas.BackColor = Color.FromArgb(128, 128, 128);
                // Если панель символов считается включённой — показываем её снова
                if (_isRightPanelVisible)
                    _rightSidePanel.Visible = true;
            }
        }

        private void BtnEditFormulas_Click(object sender, EventArgs e)
        {
            // Переключаем панели
            ToggleFormulasPanel();
        }

        /// <summary>
        /// Fills the grid with one row per record. With no storage or no records, one message row
        /// with an empty id is added instead, and CellClick ignores that row because its id is
        /// empty.
        /// </summary>
        private void LoadFormulasList()
        {
            if (_formulaEditStorage == null)
            {
                _formulasGridView.Rows.Clear();
                _formulasGridView.Rows.Add("", "", "Нет открытого документа", "", "", "", "");
                return;
            }

            var formulas = _formulaEditStorage.GetAllFormulas();
            _formulasGridView.Rows.Clear();

            if (formulas == null || formulas.Count == 0)
            {
                _formulasGridView.Rows.Add("", "", "Нет сохраненных формул", "", "", "", "");
                return;
            }

            int index = 1;
            foreach (var formula in formulas)
            {
                // Pages are shown 1-based. Example: PageNumber 0 shows "1", and a negative page
                // shows "Не размещена".
                string pageInfo = formula.PageNumber >= 0 ? $"{formula.PageNumber + 1}" : "Не размещена";
                string preview = !string.IsNullOrEmpty(formula.PreviewText) ? formula.PreviewText : "(Image)";

                _formulasGridView.Rows.Add(
                    index.ToString(), formula.Id, formula.Name, pageInfo, preview, "Открыть", "Удалить"
                );
                index++;
            }
        }

        /// <summary>
        /// Header clicks (row -1) and rows with an empty id are ignored. Only the Open and Delete
        /// columns trigger an action.
        /// </summary>
        private void FormulasGridView_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;

            var row = _formulasGridView.Rows[e.RowIndex];
            string formulaId = row.Cells["Id"].Value?.ToString();

            if (string.IsNullOrEmpty(formulaId)) return;

            // Проверяем, на какую кнопку кликнули
            if (e.ColumnIndex == _formulasGridView.Columns["Open"].Index)
            {
                OpenFormulaForEditing(formulaId);
            }
            else if (e.ColumnIndex == _formulasGridView.Columns["Delete"].Index)
            {
                DeleteFormula(formulaId, row);
            }
        }

        /// <summary>
        /// Fetches the record first to get its name for the notice and title. On a successful load
        /// it closes the list, shows a tooltip and retitles the control; on failure it shows an
        /// error box.
        /// </summary>
        private void OpenFormulaForEditing(string formulaId)
        {
            if (_formulaEditStorage == null) return;

            var formula = _formulaEditStorage.GetFormula(formulaId);
            if (formula == null) return;

            if (LoadFormulaForEditing(formulaId))
            {
                // Скрываем панель
                ToggleFormulasPanel();

                // Показываем уведомление
                using (var tooltip = new ToolTip())
                {
                    // Places the notice 30 px above the Formulas button for 2000 ms.
                    tooltip.Show($"Формула '{formula.Name}' загружена", _btnEditFormulas, 0, -30, 2000);
                }

                // Меняем заголовок
                this.Text = $"Редактор формул - Редактирование: {formula.Name}";

                // Обновляем предпросмотр
                UpdatePreview();
                RelayoutLines();
            }
            else
            {
                CustomMessageBox.Show("Не удалось загрузить формулу", "Ошибка",
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks for confirmation, deletes from storage, raises FormulaDeleted, reloads the grid,
        /// and shows a short notice. Saying no leaves everything as it was.
        /// </summary>
        private void DeleteFormula(string formulaId, DataGridViewRow row)
        {
            if (_formulaEditStorage == null) return;
            var result = CustomMessageBox.Show($"Удалить формулу '{row.Cells["Name"].Value}'?\nЭто действие нельзя отменить.",
                                       "Подтверждение удаления",
                                       MessageBoxButtons.YesNo,
                                       MessageBoxIcon.Warning);

            if (result == DialogResult.Yes)
            {
                if (_formulaEditStorage.DeleteFormula(formulaId))
                {
                    // Вызываем событие удаления
                    FormulaDeleted?.Invoke(this, formulaId);

                    // Обновляем список
                    LoadFormulasList();

                    // Если удаляем текущую редактируемую формулу
                    if (_currentEditingFormulaId == formulaId)
                    {
                        // Forgetting the deleted id makes the next save add a new record instead
                        // of updating one that no longer exists.
                        _currentEditingFormulaId = null;
                        this.Text = "Редактор формул";
                    }

                    // Показываем уведомление
                    using (var tooltip = new ToolTip())
                    {
                        tooltip.Show($"Формула удалена", _btnEditFormulas, 0, -30, 1500);
                    }
                }
                else
                {
                    CustomMessageBox.Show("Не удалось удалить формулу", "Ошибка",
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Получить путь к текущему документу
        /// </summary>
        public string GetCurrentDocumentPath()
        {
            return _currentDocumentPath;
        }

        /// <summary>
        /// Sends the joined lines to the host without hiding the control. An empty or
        /// whitespace-only formula only shows an information box.
        /// </summary>
        private void BtnInsertToPage_Click(object sender, EventArgs e)
        {
            string latex = GetFullFormula();
            if (string.IsNullOrWhiteSpace(latex))
            {
                CustomMessageBox.Show("Формула пуста — нечего вставлять.", "Вставка на страницу",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Отдаём готовую формулу наружу для вставки на страницу
            InsertToPageRequested?.Invoke(this, latex);
        }
    }
}
