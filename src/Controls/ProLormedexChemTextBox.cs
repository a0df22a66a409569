/*
 * Hosts a Windows Forms editor for multi-line chemical formulas. Each line is a
 * MainChemFormulaPanel kept in _formulaLines and wrapped in a panel inside _linesContainer, and
 * insertions or content changes end in UpdatePreview, which redraws all non-empty line roots. An
 * edit request swaps the edit area for a nested edit panel and pushes the displaced one onto
 * _panelStack, which UpdateNavigation shows as breadcrumbs and GoBack or NavigateToPanel unwinds.
 * The right side of the split container shows either the symbol panel or the saved-formulas grid.
 * A ChemFormulaEditStorage bound to the document path saves and loads lines, and
 * _currentEditingFormulaId decides between update and add.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PelsaTor.Controls {
    // Основной класс редактора
    public class ProLormedexChemTextBox : UserControl {
        private Panel _topPanel;
        private Panel _previewPanel;
        private Panel _editAreaPanel;
        private Panel _navigationPanel;
        private Button _btnSubscript, _btnSuperscript, _btnFunctions;
        private Panel _rightSidePanel;
        private MathSymbolsPanel _mathSymbolsPanel;
        private SplitContainer _mainSplitContainer;
        /// <summary>
        /// Panels displaced by nested edit requests, most recent on top. The lines container is
        /// never pushed, so an empty stack tells GoBack to show the lines again. Enumeration and
        /// ToList run top-first, which NavigateToPanel relies on.
        /// </summary>
        private Stack<EditPanelInfo> _panelStack = new Stack<EditPanelInfo>();
        /// <summary>
        /// Background colours by key. UpdateNavigation indexes "main" without a check, so
        /// InitializeColors must run before the first UpdateNavigation call.
        /// </summary>
        private Dictionary<string, Color> _panelColors = new Dictionary<string, Color>();
        private bool _isRightPanelVisible = true;
        /// <summary>
        /// Text box that last received focus inside an edit panel, recorded by the Enter handlers
        /// from SetupTextBoxTrackingRecursive. InsertMathSymbol sends string symbols here while it
        /// is visible and enabled. GoBack and LoadFormulaForEditing set it to null.
        /// </summary>
        private TextBox _lastActiveTextBox;
        //Добавленное  для переключения картинок кнопок
        private Image _mathIconActive;
        private Image _mathIconInactive;
        /// <summary>
        /// Formula lines in display order, kept in step with the wrapper panels in _linesContainer.
        /// AddNewFormulaLine appends to both, a delete button removes from both, and Reset and
        /// LoadFormulaForEditing clear both, so line i belongs to wrapper i.
        /// </summary>
        private List<MainChemFormulaPanel> _formulaLines = new List<MainChemFormulaPanel>();
        private Panel _linesContainer;
        private Button _btnNewLine;
        /// <summary>
        /// Target of the text, subscript and superscript buttons, which fall back to the last line
        /// when it is null. Symbol insertion from the side panel does not read it and uses the last
        /// line or the last focused text box.
        /// </summary>
        private MainChemFormulaPanel _selectedLine;
        private ChemFormulaEditStorage _chemFormulaEditStorage;
        private string _currentDocumentPath;
        /// <summary>
        /// Id of the stored record being edited. When set, saves update that record; when null, the
        /// next save adds a new one. A new document path, ResetForNewFormula and deleting that
        /// record clear it.
        /// </summary>
        private string _currentEditingFormulaId;
        /// <summary>
        /// True only while LoadFormulaForEditing rebuilds the lines. Both save methods return early
        /// while it is set, so partly rebuilt lines are never written back.
        /// </summary>
        private bool _isLoadingFromStorage = false;
        /// <summary>
        /// Outcome of the last SaveToStorage call, read by the Save button right after it calls
        /// that method. Each call resets it to false, and it becomes true when UpdateFormula
        /// returns false.
        /// </summary>
        private bool _lastSaveFailed = false;
        private Button _btnEditFormulas;
        private Panel _formulasListPanel;
        private DataGridView _formulasGridView;
        /// <summary>
        /// Whether the saved-formulas grid occupies the right pane. The two toggle handlers never
        /// leave it and _isRightPanelVisible both true, because opening either one marks the other
        /// hidden.
        /// </summary>
        private bool _isFormulasPanelVisible = false;
        //Для смены изображения кнопки формул
        private Image _formulasIconActive;
        private Image _formulasIconInactive;
        private bool _isImageEditorOpen = false;
        /// <summary>
        /// Raised by the Apply button with the newline-joined text from GetFullFormula, just before
        /// the control hides itself.
        /// </summary>
        public event EventHandler<string> FormulaApplied;

        /// <summary>
        /// Builds the controls, then starts with one empty, selected line. InitializeComponent has
        /// to run before anything that touches _linesContainer, _btnFunctions or the preview and
        /// navigation panels, because it creates them.
        /// </summary>
        public ProLormedexChemTextBox() {
            InitializeColors();
            InitializeComponent();

            // Keeps each line wrapper 20 px narrower than the container whenever the container is
            // resized.
            _linesContainer.Resize += (s, e) =>
            {
                RelayoutLines();
            };
            // The first line added is selected automatically, because _formulaLines then has
            // exactly one entry.
            AddNewFormulaLine();

            //Добавлено для смены картинок кнопки функций
            _mathIconActive = Properties.Resources.math_active;
            _mathIconInactive = Properties.Resources.math_inactive;

            if (_mathIconInactive != null) {
                _btnFunctions.Image = _mathIconInactive;
                _btnFunctions.Text = "";
            }

            // On every resize, the close buttons of edit panels are repositioned and the preview
            // is rebuilt so that its container matches the new width.
            this.Resize += (s, e) =>
            {
                AdjustPanelWidths();
                UpdatePreview();
            };

            UpdatePreview();
            UpdateNavigation();
        }

        /// <summary>
        /// Only the "main" entry is read in this class, by UpdateNavigation for the root breadcrumb
        /// button.
        /// </summary>
        private void InitializeColors() {
            _panelColors["main"] = Color.White;
            _panelColors["subscript"] = Color.FromArgb(220, 220, 255);
            _panelColors["superscript"] = Color.FromArgb(255, 220, 220);
        }

        /// <summary>
        /// Creates the whole control tree between SuspendLayout and ResumeLayout. Docked children
        /// are added fill-first and the top panel last, because Windows Forms docks in reverse
        /// z-order. The top bar ends up on top, then the preview, then the navigation bar, and the
        /// split container fills the rest. The right pane starts collapsed and holds both the
        /// symbol panel and the formulas list, with Visible choosing which one shows. Apply and
        /// Cancel are moved on the top panel's resize, because its width here is still the default.
        /// Save calls SaveToStorage and checks _lastSaveFailed before flashing the button for 500
        /// ms and changing Text for 2 s.
        /// </summary>
        private void InitializeComponent() {
            this.SuspendLayout();
            this.Size = new Size(1200, 700);
            this.BackColor = Color.White;
            this.BorderStyle = BorderStyle.FixedSingle;

            // Верхняя панель с кнопками 
            _topPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(70, 70, 70),
                Padding = new Padding(5)
            };
            //Добавлено для кнопки функций с картинками
            _btnFunctions = new Button
            {
                Text = "",

                Location = new Point(15, 0),
                Size = new Size(39, 39),

                BackColor = Color.FromArgb(100, 100, 150),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = {
                    BorderSize = 0,
                    MouseDownBackColor = Color.Transparent,
                    MouseOverBackColor = Color.Transparent
                },

                ImageAlign = ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = false,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            _btnFunctions.Click += BtnFunctions_Click;

            ToolTip basicFormPanelFunctionsTip = new ToolTip();
            basicFormPanelFunctionsTip.SetToolTip(_btnFunctions, "Показать/скрыть панель символов");

            // Кнопка "Редактировать"
            _btnEditFormulas = new Button
            {
                Text = "",

                Location = new Point(60, 0),
                Size = new Size(39, 39),

                BackColor = Color.FromArgb(100, 100, 150),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = {
                    BorderSize = 0,
                    MouseDownBackColor = Color.Transparent,
                    MouseOverBackColor = Color.Transparent
                },

                ImageAlign = ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = false,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            _btnEditFormulas.Click += BtnEditFormulas_Click;

            //Добавлено для подгрузки изображения
            _formulasIconActive = Properties.Resources.formulas_active;
            _formulasIconInactive = Properties.Resources.formulas_inactive;

            if (_formulasIconInactive != null) {
                _btnEditFormulas.Image = _formulasIconInactive;
                _btnEditFormulas.Text = "";
            }
            ToolTip formulaListFunctionsTip = new ToolTip();
            formulaListFunctionsTip.SetToolTip(_btnEditFormulas, "Список сохраненных формул");

            _topPanel.Controls.Add(_btnEditFormulas);

            Button btnApply = new Button
            {
                Text = "V Применить",
                Location = new Point(_topPanel.Width - 190, 5),
                Size = new Size(90, 30),
                BackColor = Color.FromArgb(0, 150, 100),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnApply.Click += (s, e) =>
            {
                FormulaApplied?.Invoke(this, GetFullFormula());
                this.Visible = false;
            };

            Button btnCancel = new Button
            {
                Text = "X Отмена",
                Location = new Point(_topPanel.Width - 95, 5),
                Size = new Size(80, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnCancel.Click += (s, e) => this.Visible = false;

            _topPanel.Controls.AddRange(new Control[] { _btnFunctions, _btnEditFormulas, btnApply, btnCancel });

            _topPanel.Resize += (s, e) =>
            {
                btnApply.Location = new Point(_topPanel.Width - 190, 5);
                btnCancel.Location = new Point(_topPanel.Width - 95, 5);
            };

            // Панель предпросмотра
            _previewPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 250,
                BackColor = Color.FromArgb(240, 240, 255),
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(5),
                AutoScroll = true
            };

            Label previewLabel = new Label
            {
                Text = "ПРОСМОТР:",
                Location = new Point(5, 5),
                Size = new Size(100, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            _previewPanel.Controls.Add(previewLabel);

            // Панель навигации
            _navigationPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(220, 220, 220),
                BorderStyle = BorderStyle.FixedSingle
            };

            // Основной контейнер с разделенными панелями
            _mainSplitContainer = new CustomSplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterWidth = 8,
                SplitterDistance = this.Width - 280,
                BackColor = Color.FromArgb(240, 240, 240)
            };

            // Панель списка формул

            _formulasListPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(55, 55, 60),
                Padding = new Padding(5),
                Visible = false
            };

            Panel titlePanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            Label lblTitle = new Label
            {
                Text = "СОХРАНЕННЫЕ ФОРМУЛЫ",
                Location = new Point(10, 10),
                Size = new Size(200, 25),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };

            Button btnClose = new Button
            {
                Text = "×",
                Location = new Point(_formulasListPanel.Width - 35, 5),
                Size = new Size(30, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 14, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnClose.Click += (s, e) => ToggleFormulasPanel();

            titlePanel.Controls.Add(lblTitle);
            titlePanel.Controls.Add(btnClose);

            // Грид для формул
            _formulasGridView = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.FromArgb(55, 55, 60),
                ForeColor = Color.White,
                GridColor = Color.FromArgb(80, 80, 90),
                BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ReadOnly = true
            };

            _formulasGridView.DefaultCellStyle.BackColor = Color.FromArgb(60, 60, 70);
            _formulasGridView.DefaultCellStyle.ForeColor = Color.White;
            _formulasGridView.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0, 120, 215);
            _formulasGridView.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(45, 45, 55);
            _formulasGridView.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _formulasGridView.ColumnHeadersHeight = 35;
            _formulasGridView.RowTemplate.Height = 35;

            var columnNumber = new DataGridViewTextBoxColumn
            {
                Name = "Number",
                HeaderText = "№",
                FillWeight = 10
            };

            var columnId = new DataGridViewTextBoxColumn
            {
                Name = "Id",
                HeaderText = "ID",
                Visible = false
            };

            var columnName = new DataGridViewTextBoxColumn
            {
                Name = "Name",
                HeaderText = "Название",
                FillWeight = 25
            };

            var columnPage = new DataGridViewTextBoxColumn
            {
                Name = "Page",
                HeaderText = "Страница",
                FillWeight = 10
            };

            var columnPreview = new DataGridViewTextBoxColumn
            {
                Name = "Preview",
                HeaderText = "Предпросмотр",
                FillWeight = 35
            };

            var columnOpen = new DataGridViewButtonColumn
            {
                Name = "Open",
                HeaderText = "",
                Text = "Открыть",
                UseColumnTextForButtonValue = true,
                FillWeight = 10
            };

            var columnDelete = new DataGridViewButtonColumn
            {
                Name = "Delete",
                HeaderText = "",
                Text = "Удалить",
                UseColumnTextForButtonValue = true,
                FillWeight = 10
            };

            _formulasGridView.Columns.AddRange(new DataGridViewColumn[]
            {
            columnNumber, columnId, columnName, columnPage, columnPreview, columnOpen, columnDelete
            });

            _formulasGridView.CellClick += FormulasGridView_CellClick;

            Panel bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            Button btnRefresh = new Button
            {
                Text = "Обновить список",
                Location = new Point(10, 10),
                Size = new Size(120, 30),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnRefresh.Click += (s, e) => LoadFormulasList();

            bottomPanel.Controls.Add(btnRefresh);

            _formulasListPanel.Controls.Add(_formulasGridView);
            _formulasListPanel.Controls.Add(bottomPanel);
            _formulasListPanel.Controls.Add(titlePanel);

            // Панель редактирования
            Panel editorPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240),
                Padding = new Padding(0)
            };

            // Заголовок редактора с кнопками добавления
            Panel editorHeaderPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(220, 220, 220),
                Padding = new Padding(5)
            };

            Label editorLabel = new Label
            {
                Text = "РЕДАКТОР:",
                Location = new Point(5, 10),
                Size = new Size(100, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            Button btnText = new Button
            {
                Text = "abc Текст",
                Location = new Point(120, 5),
                Size = new Size(80, 30),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnText.Click += (s, e) =>
            {
                if (_selectedLine != null)
                {
                    _selectedLine.InsertText();
                    UpdatePreview();
                }
                else if (_formulaLines.Count > 0)
                {
                    _formulaLines.Last().InsertText();
                    UpdatePreview();
                }
            };

            _btnSubscript = new Button
            {
                Text = "Xn Нижний индекс",
                Location = new Point(205, 5),
                Size = new Size(100, 30),
                BackColor = Color.FromArgb(100, 100, 200),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnSubscript.Click += (s, e) =>
            {
                if (_selectedLine != null)
                {
                    _selectedLine.InsertSubscript();
                    UpdatePreview();
                }
                else if (_formulaLines.Count > 0)
                {
                    _formulaLines.Last().InsertSubscript();
                    UpdatePreview();
                }
            };

            _btnSuperscript = new Button
            {
                Text = "Xⁿ Верхний индекс",
                Location = new Point(310, 5),
                Size = new Size(100, 30),
                BackColor = Color.FromArgb(200, 100, 0),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnSuperscript.Click += (s, e) =>
            {
                if (_selectedLine != null)
                {
                    _selectedLine.InsertSuperscript();
                    UpdatePreview();
                }
                else if (_formulaLines.Count > 0)
                {
                    _formulaLines.Last().InsertSuperscript();
                    UpdatePreview();
                }
            };

            _btnNewLine = new Button
            {
                Text = "↵ Новая строка",
                Location = new Point(420, 5),
                Size = new Size(90, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnNewLine.Click += (s, e) =>
            {
                AddNewFormulaLine();
            };
            editorHeaderPanel.Controls.Add(_btnNewLine);

            Button btnSaveFormula = new Button
            {
                Text = "Сохранить",
                Location = new Point(editorHeaderPanel.Width - 180, 5),
                Size = new Size(80, 30),
                BackColor = Color.FromArgb(0, 150, 100),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            btnSaveFormula.Click += (s, e) =>
            {
                // Сохраняем формулу в хранилище
                SaveToStorage();
                if (_lastSaveFailed) {
                    Forms.CustomMessageBox.Show("Не удалось сохранить формулу", "Ошибка",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Получаем оригинальный цвет кнопки
                Color originalColor = btnSaveFormula.BackColor;

                // Временно меняем цвет кнопки для обратной связи
                btnSaveFormula.BackColor = Color.FromArgb(0, 200, 100);

                // Запускаем таймер для возврата цвета
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 500;
                timer.Tick += (timerSender, timerE) =>
                {
                    btnSaveFormula.BackColor = originalColor;
                    timer.Stop();
                    timer.Dispose();
                };
                timer.Start();

                // Обновляем заголовок
                this.Text = $"Редактор химических формул - Сохранено в {DateTime.Now:HH:mm:ss}";

                // Таймер для возврата заголовка
                System.Windows.Forms.Timer resetTitleTimer = new System.Windows.Forms.Timer();
                resetTitleTimer.Interval = 2000;
                resetTitleTimer.Tick += (timerSender, timerE) =>
                {
                    this.Text = "Редактор химических формул";
                    resetTitleTimer.Stop();
                    resetTitleTimer.Dispose();
                };
                resetTitleTimer.Start();
            };

            editorHeaderPanel.Controls.Add(btnSaveFormula);

            Button btnBack = new Button
            {
                Text = "← Назад",
                Location = new Point(editorHeaderPanel.Width - 90, 5),
                Size = new Size(80, 30),
                BackColor = Color.FromArgb(100, 100, 100),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnBack.Click += (s, e) => GoBack();

            editorHeaderPanel.Controls.AddRange(new Control[] { editorLabel, btnText, _btnSubscript, _btnSuperscript, btnSaveFormula, btnBack });

            editorHeaderPanel.Resize += (s, e) =>
            {
                btnBack.Location = new Point(editorHeaderPanel.Width - 90, 5);
            };
            // Область редактирования (сюда будут вкладываться панели редактирования)
            _editAreaPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240),
                AutoScroll = true,
                Padding = new Padding(10, 20, 10, 10)
            };

            _linesContainer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240),
                AutoScroll = true,
                Padding = new Padding(0)
            };

            _editAreaPanel.Controls.Add(_linesContainer);

            editorPanel.Controls.Add(_editAreaPanel);
            editorPanel.Controls.Add(editorHeaderPanel);

            _mainSplitContainer.Panel1.Controls.Add(editorPanel);

            // Правая панель с кнопками математических символов
            _rightSidePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(55, 55, 60),
                Padding = new Padding(0)
            };

            _mathSymbolsPanel = new MathSymbolsPanel(InsertMathSymbol);
            _mathSymbolsPanel.Dock = DockStyle.Fill;

            _rightSidePanel.Controls.Add(_mathSymbolsPanel);

            Panel combinedRightPanel = new Panel
            {
                Dock = DockStyle.Fill
            };
            combinedRightPanel.Controls.Add(_rightSidePanel);
            combinedRightPanel.Controls.Add(_formulasListPanel);

            _mainSplitContainer.Panel2.Controls.Add(combinedRightPanel);

            _rightSidePanel.Dock = DockStyle.Fill;
            _formulasListPanel.Dock = DockStyle.Fill;

            _mainSplitContainer.Panel2Collapsed = true;
            _isRightPanelVisible = false;

            this.Controls.Add(_mainSplitContainer);
            this.Controls.Add(_navigationPanel);
            this.Controls.Add(_previewPanel);
            this.Controls.Add(_topPanel);

            this.ResumeLayout();
        }
        /// <summary>
        /// Runs on every resize of this control. For each panel directly inside _editAreaPanel, it
        /// moves the "×" buttons to 35 px from that panel's right edge. CreateEditPanel's own
        /// resize handler uses the same offset.
        /// </summary>
        private void AdjustPanelWidths() {
            // Корректировка расположения кнопок
            foreach (Control control in _topPanel.Controls) {
                if (control is Button btn) {
                    if (btn.Text == "✓ Применить" || btn.Text == "✗ Отмена") {
                        if (btn.Text == "✓ Применить") {
                            btn.Location = new Point(_topPanel.Width - 190, 5);
                        }
                        else if (btn.Text == "✗ Отмена") {
                            btn.Location = new Point(_topPanel.Width - 95, 5);
                        }
                    }
                }
            }

            // Также обновляем расположение кнопок закрытия в панелях редактирования
            if (_editAreaPanel.Controls.Count > 0) {
                // Only the direct children of each such panel are scanned, so buttons nested
                // deeper, for example inside an editor control, are not moved.
                foreach (Control control in _editAreaPanel.Controls) {
                    if (control is Panel panel) {
                        foreach (Control child in panel.Controls) {
                            if (child is Button btn && btn.Text == "×") {
                                btn.Location = new Point(panel.Width - 35, 5);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens an edit panel for the requested element in place of whatever the edit area shows.
        /// A displaced edit panel is pushed with its Tag-derived name and path and its colour. The
        /// lines container is not pushed, so the first request from a line saves nothing, while a
        /// nested request from a subscript editor pushes the subscript panel. Controls.Clear
        /// detaches the old panel without disposing it, so GoBack and the breadcrumbs can put the
        /// same instance back.
        /// </summary>
        private void OnEditRequested(object sender, ChemEditRequestEventArgs e) {
            //Сохр текущ панель в стэке
            if (_editAreaPanel.Controls.Count > 0 && _editAreaPanel.Controls[0] != _linesContainer) {
                var currentControl = _editAreaPanel.Controls[0];

                if (currentControl is Panel currentPanel) {
                    string displayName = GetPanelDisplayName(currentPanel);
                    Color panelColor = currentPanel.BackColor;
                    string path = GetPanelPath(currentPanel);

                    _panelStack.Push(new EditPanelInfo
                    {
                        Panel = currentPanel,
                        DisplayName = displayName,
                        Color = panelColor,
                        Path = path
                    });
                }
            }

            Panel editPanel = CreateEditPanel(e);
            _editAreaPanel.Controls.Clear();

            editPanel.Dock = DockStyle.Fill;
            editPanel.Margin = new Padding(0);

            _editAreaPanel.Controls.Add(editPanel);

            // Rebuilt after the swap so that the new stack entry gets its breadcrumb.
            UpdateNavigation();
        }

        /// <summary>
        /// Supplies the breadcrumb text. Panels opened from a formula line carry that
        /// MainChemFormulaPanel as Tag rather than a string, so their breadcrumb reads "Редактор".
        /// A string Tag is shown as it is.
        /// </summary>
        private string GetPanelDisplayName(Panel panel) {
            if (panel.Tag is string tag) {
                return tag;
            }
            return "Редактор";
        }

        /// <summary>
        /// Follows the same Tag rule as the display name, with "unknown" as the fallback.
        /// </summary>
        private string GetPanelPath(Panel panel) {
            if (panel.Tag is string tag) {
                return tag;
            }
            return "unknown";
        }
        /// <summary>
        /// Builds the panel for one edit request: a title, a close button that calls GoBack, and an
        /// editor chosen by the request. Tag starts as Path, or DisplayName when Path is null, and
        /// is replaced by e.Tag when that is set. Every editor gets OnChildContentChanged so its
        /// edits refresh the preview. The subscript and superscript editors also get
        /// OnChildEditRequested, which re-enters OnEditRequested and nests further panels on the
        /// same stack.
        /// </summary>
        private Panel CreateEditPanel(ChemEditRequestEventArgs e) {
            Panel editPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = e.PanelColor,
                BorderStyle = BorderStyle.FixedSingle,
                AutoScroll = true,
                Padding = new Padding(10),
                Tag = e.Path ?? e.DisplayName
            };

            // Сохраняем ссылку на элемент, если она есть
            if (e.Tag != null) {
                editPanel.Tag = e.Tag;
            }

            Label titleLabel = new Label
            {
                Text = "Редактирование: " + e.DisplayName,
                Location = new Point(10, 10),
                Size = new Size(300, 25),
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(50, 50, 50)
            };
            editPanel.Controls.Add(titleLabel);

            // Starts 65 px from the right edge of the panel's initial width. The resize handler
            // below and AdjustPanelWidths later move it to 35 px.
            Button btnClose = new Button
            {
                Text = "×",
                Location = new Point(editPanel.Width - 65, 5),
                Size = new Size(30, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 14, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnClose.Click += (s, ev) => GoBack();
            editPanel.Controls.Add(btnClose);

            UserControl editor = null;

            // Context is tested first and the display name only as a fallback. The branches run in
            // order, so the first match wins. With no match, the panel holds only its title and
            // close button.
            if (e.Context == "subscript" || e.DisplayName.Contains("Нижний индекс")) {
                editor = new ChemSubscriptEditorControl(e.TargetElement as ChemSubscriptElement,
                    OnChildContentChanged, OnChildEditRequested);
            }
            else if (e.Context == "superscript" || e.DisplayName.Contains("Верхний индекс")) {
                editor = new ChemSuperscriptEditorControl(e.TargetElement as ChemSuperscriptElement,
                    OnChildContentChanged, OnChildEditRequested);
            }
            else if (e.Context == "text" || e.DisplayName.Contains("Текст")) {
                editor = new ChemTextEditorControl(e.TargetElement as ChemTextElement, OnChildContentChanged);
            }
            else if (e.Context == "image" || e.DisplayName.Contains("Изображение")) {
                //Изменили для кнопки формул отдельно
                _isImageEditorOpen = true;

                editor = new ChemImageEditorControl(e.TargetElement as ChemImageElement, OnChildContentChanged);
            }
            // Placed under the 45 px title strip, 40 px narrower than the panel, and anchored left
            // and right so it stretches.
            if (editor != null) {
                editor.Location = new Point(10, 45);
                editor.Width = editPanel.Width - 40;
                editor.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                editPanel.Controls.Add(editor);

                // The Enter handlers are attached at the next idle moment rather than immediately.
                SetupTextBoxTracking(editor);
            }

            if (editor != null) {
                // Width is also set explicitly on resize, so the editor stays exactly 40 px
                // narrower than the panel.
                editPanel.Resize += (s, ev) =>
                {
                    if (editor!=null) {
                        editor.Width = editPanel.Width - 40;
                    }
                    btnClose.Location = new Point(editPanel.Width - 35, 5);
                };
            }
            return editPanel;
        }
        /// <summary>
        /// Child editors raise nested requests through this, so they share the one panel stack with
        /// line-level requests.
        /// </summary>
        private void OnChildEditRequested(object sender, ChemEditRequestEventArgs e) {
            OnEditRequested(sender, e);
        }
        /// <summary>
        /// Any content change in an open editor rebuilds the whole preview.
        /// </summary>
        private void OnChildContentChanged(object sender, EventArgs e) {
            UpdatePreview();
        }

        /// <summary>
        /// Leaves the current edit panel and shows the top stack entry, or the lines container when
        /// the stack is empty. Example: lines → subscript panel (stack empty) → nested superscript
        /// panel (stack holds the subscript panel). The first GoBack shows the subscript panel and
        /// empties the stack, and the second shows the lines. String symbols go to the last line
        /// until a text box is entered again.
        /// </summary>
        private void GoBack() {
            _isImageEditorOpen = false;
            _lastActiveTextBox = null;

            if (_panelStack.Count > 0) {
                var prevPanelInfo = _panelStack.Pop();

                _editAreaPanel.Controls.Clear();
                _editAreaPanel.Controls.Add(prevPanelInfo.Panel);
                UpdateNavigation();
            }
            else {
                _editAreaPanel.Controls.Clear();
                if (_linesContainer != null) {
                    _editAreaPanel.Controls.Add(_linesContainer);
                }
                UpdateNavigation();
            }
        }

        /// <summary>
        /// Rebuilds the breadcrumb bar from scratch: a root "Строки" button, then one button per
        /// stack entry, top first, so the nearest displaced panel sits next to the root. The panel
        /// currently shown has no button. Buttons are 24 px tall and sit at y = (40 − 24) / 2 = 8.
        /// The root takes 60 px plus a 5 px gap, so entries start at x = 75, 210, 345.
        /// </summary>
        private void UpdateNavigation() {
            _navigationPanel.Controls.Clear();

            int x = 10;
            int y = (_navigationPanel.Height - 24) / 2;

            Button btnMain = new Button
            {
                Text = "Строки",
                Location = new Point(x, y),
                Size = new Size(60, 24),
                BackColor = _panelColors["main"],
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9)
            };
            // Jumps straight back to the lines and drops every stacked panel.
            btnMain.Click += (s, e) =>
            {
                _panelStack.Clear();
                _editAreaPanel.Controls.Clear();
                _editAreaPanel.Controls.Add(_linesContainer);
                UpdateNavigation();
            };
            _navigationPanel.Controls.Add(btnMain);
            x += 65;

            foreach (var panelInfo in _panelStack) {
                Button btnInfo = new Button
                {
                    Text = panelInfo.DisplayName ?? "",
                    Location = new Point(x, y),
                    Size = new Size(130, 24),
                    BackColor = panelInfo.Color,
                    FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Tag = panelInfo
                };
                btnInfo.Click += (s, e) =>
                {
                    NavigateToPanel(btnInfo.Tag as EditPanelInfo);
                };
                _navigationPanel.Controls.Add(btnInfo);
                x += 135;
            }
        }
        /// <summary>
        /// Shows a stacked panel and discards it together with every entry above it. ToList lists
        /// the stack top-first, so popping index + 1 entries removes exactly those. Example: with
        /// the stack top-first [C, B, A], clicking B (index 1) pops C and B, shows B, and keeps A
        /// as its breadcrumb. An entry no longer on the stack gives index −1, and only the
        /// breadcrumbs are rebuilt.
        /// </summary>
        private void NavigateToPanel(EditPanelInfo target) {
            int index = _panelStack.ToList().IndexOf(target);
            if (index >= 0) {
                for (int i = 0; i <= index; i++) {
                    _panelStack.Pop();
                }

                _editAreaPanel.Controls.Clear();
                _editAreaPanel.Controls.Add(target.Panel);
            }
            UpdateNavigation();
        }

        /// <summary>
        /// Rebuilds the preview from scratch on every call. Child 0 is the "ПРОСМОТР:" label added
        /// first in InitializeComponent and is kept. Every later child is removed and disposed, so
        /// each rebuild frees the previous preview's controls. A new container then gets one
        /// preview control over a composite whose children are the non-empty line roots. With no
        /// such line, the container stays empty.
        /// </summary>
        private void UpdatePreview() {
            while (_previewPanel.Controls.Count > 1) {
                Control removed = _previewPanel.Controls[1];
                _previewPanel.Controls.RemoveAt(1);
                removed.Dispose();
            }

            Panel previewContainer = new Panel
            {
                Location = new Point(5, 30),
                Size = new Size(_previewPanel.Width - 30, _previewPanel.Height - 40),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AutoScroll = true
            };

            ChemCompositeElement wholeExpression = new ChemCompositeElement();
            foreach (var line in _formulaLines) {
                var rootElement = line.GetRootElement();
                if (rootElement != null && rootElement.Children.Count > 0) {
                    wholeExpression.Children.Add(rootElement);
                }
            }

            if (wholeExpression.Children.Count > 0) {
                var visualPreview = new ChemFormulaPreviewControl(wholeExpression, scale: 1.0f);
                visualPreview.Size = new Size(previewContainer.Width - 20, 200);
                previewContainer.Controls.Add(visualPreview);

                visualPreview.Location = new Point(10, 10);

                using (Graphics g = visualPreview.CreateGraphics()) {
                    int totalHeight = 0;
                    foreach (var child in wholeExpression.Children) {
                        Size childSize = MeasureElementForPreview(child, g);
                        totalHeight += childSize.Height + 10;
                    }
                    visualPreview.Height = Math.Max(200, totalHeight + 40);
                    // The scroll extent reaches 20 px past the preview's bottom. At height 360 and
                    // top 10, that is 390.
                    previewContainer.AutoScrollMinSize = new Size(0, visualPreview.Bottom + 20);
                }
            }
            _previewPanel.Controls.Add(previewContainer);
        }

        /// <summary>
        /// Rough size estimate that UpdatePreview uses for height. Text is measured in Arial 14.
        /// Subscripts and superscripts put base and index side by side, summing widths and taking
        /// the taller height. A composite reports a fixed width of 100 with its tallest child's
        /// height. Anything else, including images and null, counts as 20 × 20. Example: base "H"
        /// with a composite subscript gives the width of "H" plus 100.
        /// </summary>
        private Size MeasureElementForPreview(IChemFormulaElement element, Graphics g) {
            if (element is ChemTextElement textElem) {
                using (Font font = new Font("Arial", 14)) {
                    SizeF size = g.MeasureString(textElem.Content, font);
                    return size.ToSize();
                }
            }
            else if (element is ChemSuperscriptElement sup) {
                Size baseSize = MeasureElementForPreview(sup.Base, g);
                Size supSize = MeasureElementForPreview(sup.Super, g);
                return new Size(baseSize.Width + supSize.Width, Math.Max(baseSize.Height, supSize.Height));
            }
            else if (element is ChemSubscriptElement sub) {
                Size baseSize = MeasureElementForPreview(sub.Base, g);
                Size subSize = MeasureElementForPreview(sub.Sub, g);
                return new Size(baseSize.Width + subSize.Width, Math.Max(baseSize.Height, subSize.Height));
            }
            else if (element is ChemCompositeElement comp) {
                int totalHeight = 0;
                foreach (var child in comp.Children) {
                    Size childSize = MeasureElementForPreview(child, g);
                    totalHeight = Math.Max(totalHeight, childSize.Height);
                }
                return new Size(100, totalHeight);
            }
            return new Size(20, 20);
        }
        /// <summary>
        /// Builds the text passed to FormulaApplied: each line's ToText, skipping empty results,
        /// joined with "\n". Example: lines yielding "A", "" and "B" give "A\nB", so blank lines
        /// vanish.
        /// </summary>
        private string GetFullFormula() {
            List<string> lines = new List<string>();
            foreach (var line in _formulaLines) {
                var rootElement = line.GetRootElement();
                string text = rootElement?.ToText() ?? "";
                if (!string.IsNullOrEmpty(text)) {
                    lines.Add(text);
                }
            }
            return string.Join("\n", lines);
        }
        /// <summary>
        /// Clears the stack and the lines and starts over with one empty line. AddNewFormulaLine
        /// selects it because the count is back to 1, which replaces the old _selectedLine. The
        /// edit area's contents and the editing id are left as they are.
        /// </summary>
        public void Reset() {
            _panelStack.Clear();
            _linesContainer.Controls.Clear();
            _formulaLines.Clear();
            AddNewFormulaLine();
            UpdatePreview();
            UpdateNavigation();
        }

        /// <summary>
        /// Toggles the symbol panel in the shared right pane. Showing it first hides the formulas
        /// list and resets that button, since both occupy Panel2. Hiding it collapses Panel2
        /// entirely.
        /// </summary>
        private void BtnFunctions_Click(object sender, EventArgs e) {
            _isRightPanelVisible = !_isRightPanelVisible;

            if (_isRightPanelVisible) {
                if (_isFormulasPanelVisible) {
                    _isFormulasPanelVisible = false;
                    _formulasListPanel.Visible = false;
                    _btnEditFormulas.BackColor = Color.FromArgb(100, 100, 150);

                    if (_formulasIconInactive != null) {
                        _btnEditFormulas.Image = _formulasIconInactive;
                    }
                }

                _mainSplitContainer.Panel2Collapsed = false;
                _rightSidePanel.Visible = true;
                _btnFunctions.BackColor = Color.FromArgb(150, 150, 200);

                _btnFunctions.Image = _mathIconActive;
            }
            else {
                _mainSplitContainer.Panel2Collapsed = true;
                _rightSidePanel.Visible = false;
                _btnFunctions.BackColor = Color.FromArgb(100, 100, 150);

                _btnFunctions.Image = _mathIconInactive;
            }
        }

        /// <summary>
        /// Binds storage to a document. A null or empty path detaches storage, which turns saves
        /// into no-ops and makes the list show "Нет открытого документа". The same path again
        /// returns early and keeps the editing id. A new path creates fresh storage, forgets the
        /// editing id and closes the formulas list, whose rows came from the old storage. The lines
        /// are kept.
        /// </summary>
        public void SetDocumentPath(string documentPath) {
            if (string.IsNullOrEmpty(documentPath)) {
                _currentDocumentPath = null;
                _chemFormulaEditStorage = null;
                return;
            }

            if (_currentDocumentPath == documentPath) {
                return;
            }

            _currentDocumentPath = documentPath;
            _chemFormulaEditStorage = new ChemFormulaEditStorage(documentPath);
            _currentEditingFormulaId = null;

            if (_isFormulasPanelVisible) {
                ToggleFormulasPanel();
            }
        }

        /// <summary>
        /// Callback from the symbol panel. If an image editor is anywhere in the current edit
        /// panel, a CustomSymbol replaces its image. Otherwise a CustomSymbol with an image, or a
        /// plain Image, is inserted into the last line. A string goes into the last focused text
        /// box if it is still visible and enabled, else into the last line. Other data is ignored,
        /// as are line insertions when no line exists.
        /// </summary>
        private void InsertMathSymbol(object symbolData) {
            if (_editAreaPanel.Controls.Count > 0) {
                var imageEditor = FindImageEditor(_editAreaPanel.Controls[0]);
                if (imageEditor != null) {
                    if (symbolData is CustomSymbol customSymbol) {
                        imageEditor.SetNewImageFromSymbol(customSymbol);
                        return;
                    }
                }
            }

            //Обработка CustomSymbol - основа на картинке, индексы - текст
            if (symbolData is CustomSymbol symbol) {
                var lastLine = _formulaLines.LastOrDefault();
                if (lastLine != null && symbol.GetImage() != null) {
                    lastLine.InsertImage(symbol.GetImage());
                    UpdatePreview();
                }
            }
            //Обработка чистого изображения
            else if (symbolData is Image image) {
                var lastLine = _formulaLines.LastOrDefault();
                if (lastLine != null) {
                    lastLine.InsertImage(image);
                    UpdatePreview();
                }
            }
            //Обработка обычного текста (включая индексы)
            else if (symbolData is string symbolText) {
                if (_lastActiveTextBox != null && _lastActiveTextBox.Visible && _lastActiveTextBox.Enabled) {
                    InsertSymbolIntoTextBox(_lastActiveTextBox, symbolText);
                    UpdatePreview();
                }
                else {
                    var lastLine = _formulaLines.LastOrDefault();
                    if (lastLine != null) {
                        lastLine.InsertSymbol(symbolText);
                        UpdatePreview();
                    }
                }
            }
        }
        /// <summary>
        /// Depth-first search that returns the first image editor in control order, or null.
        /// </summary>
        private ChemImageEditorControl FindImageEditor(Control parent) {
            foreach (Control control in parent.Controls) {
                if (control is ChemImageEditorControl editor) {
                    return editor;
                }
                if (control.HasChildren) {
                    var found = FindImageEditor(control);
                    if (found != null) {
                        return found;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Inserts at the caret and leaves the caret after the symbol. Example: text "H2", caret 1
        /// and symbol "→" give "H→2" with the caret at 2. The four prompt strings count as empty,
        /// so the symbol replaces the prompt and the text colour returns to WindowText. Setting
        /// Text resets the selection, so the caret is restored explicitly.
        /// </summary>
        private void InsertSymbolIntoTextBox(TextBox textBox, string symbol) {
            int cursorPos = textBox.SelectionStart;
            string currentText = textBox.Text;

            if (currentText == "введите основу..." || currentText == "введите текст..." ||
                currentText == "введите основу" || currentText == "введите текст") {
                currentText = "";
                cursorPos = 0;
                textBox.Text = "";
                textBox.ForeColor = SystemColors.WindowText;
            }

            string newText = currentText.Insert(cursorPos, symbol);
            textBox.Text = newText;

            textBox.SelectionStart = cursorPos + symbol.Length;
            textBox.SelectionLength = 0;
            textBox.Focus();

            // The new text is copied into the element behind a placeholder control, so the model
            // and the preview rebuilt next both see it.
            if (textBox.Parent is ChemPlaceholderTextControl placeholderControl) {
                var element = placeholderControl.GetElement();
                if (element != null) {
                    element.Content = textBox.Text;
                }
            }

            textBox.Refresh();
        }

        /// <summary>
        /// Attaches focus tracking once, on the next Application.Idle. The handler unsubscribes
        /// itself before walking the tree, so each call walks it a single time.
        /// </summary>
        private void SetupTextBoxTracking(Control parent) {
            EventHandler idleHandler = null;
            idleHandler = (sender, e) =>
            {
                Application.Idle -= idleHandler;
                SetupTextBoxTrackingRecursive(parent);
            };
            Application.Idle += idleHandler;
        }

        /// <summary>
        /// Every TextBox in the tree gets an Enter handler that records it. The placeholder and
        /// text editor branches also hook their first direct TextBox, and the recursion reaches
        /// that same box again, so it may get two handlers that store the same reference.
        /// </summary>
        private void SetupTextBoxTrackingRecursive(Control parent) {
            foreach (Control control in parent.Controls) {
                if (control is TextBox textBox) {
                    textBox.Enter += (s, e) =>
                    {
                        _lastActiveTextBox = textBox;
                    };
                }

                if (control is ChemPlaceholderTextControl placeholderControl) {
                    var textBoxInPlaceholder = placeholderControl.Controls.OfType<TextBox>().FirstOrDefault();
                    if (textBoxInPlaceholder != null) {
                        textBoxInPlaceholder.Enter += (s, e) =>
                        {
                            _lastActiveTextBox = textBoxInPlaceholder;
                        };
                    }
                }

                if (control is ChemTextEditorControl editorControl) {
                    var textBoxInEditor = editorControl.Controls.OfType<TextBox>().FirstOrDefault();
                    if (textBoxInEditor != null) {
                        textBoxInEditor.Enter += (s, e) =>
                        {
                            _lastActiveTextBox = textBoxInEditor;
                        };
                    }
                }

                if (control.HasChildren) {
                    SetupTextBoxTrackingRecursive(control);
                }
            }
        }
        /// <summary>
        /// Appends one line: an 80 px grey wrapper holding the formula panel, with a number label
        /// and a delete button in the right-hand strip. The line and its wrapper are added to
        /// _formulaLines and _linesContainer together, and RelayoutLines at the end sets their
        /// final positions. Only the first line is selected automatically.
        /// </summary>
        private void AddNewFormulaLine() {
            Panel lineWrapper = new Panel
            {
                Height = 80,
                Width = _linesContainer.Width - 20,
                Location = new Point(10, _linesContainer.Controls.Count * 85),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.LightGray,
                Cursor = Cursors.Hand
            };

            MainChemFormulaPanel newLine = new MainChemFormulaPanel();
            newLine.Location = new Point(0, 0);
            // The formula panel leaves the right 80 px of the wrapper free for the label and
            // delete button. Clicking that strip selects the line.
            newLine.Size = new Size(lineWrapper.Width - 80, lineWrapper.Height);
            newLine.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            newLine.BackColor = Color.White;
            newLine.OnEditRequested += (s, e) =>
            {
                // The request is tagged with its line before it is forwarded, so the edit panel
                // built for it carries the line as Tag.
                e.Tag = newLine;
                OnEditRequested(s, e);
            };
            newLine.ContentChanged += (s, e) =>
            {
                UpdatePreview();
            };

            // Only clicks on the wrapper itself select the line; clicks on the formula panel are
            // not raised on its parent.
            lineWrapper.Click += (s, e) => SelectLine(newLine);

            // Numbered from the count before adding, so the third line reads "3". UpdateNumbers
            // renumbers after deletions.
            Label lineNumber = new Label
            {
                Text = $"{_formulaLines.Count + 1}",
                Size = new Size(30, 25),
                Location = new Point(lineWrapper.Width - 45, 10),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.FromArgb(70, 70, 70),
                TextAlign = ContentAlignment.MiddleCenter,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            Button btnDelete = new Button
            {
                Text = "X",
                Size = new Size(24, 24),
                Location = new Point(lineWrapper.Width - 43, 40),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // Removes the line from both lists and clears the selection if this line was selected,
            // then renumbers and moves the remaining lines up. Deleting the only line leaves none,
            // and the toolbar buttons and line insertions then do nothing.
            btnDelete.Click += (s, e) =>
            {
                _formulaLines.Remove(newLine);
                _linesContainer.Controls.Remove(lineWrapper);

                if (_selectedLine == newLine) {
                    _selectedLine = null;
                }

                UpdateNumbers();
                RelayoutLines();
                UpdatePreview();
            };

            lineWrapper.Controls.Add(newLine);
            lineWrapper.Controls.Add(lineNumber);
            lineWrapper.Controls.Add(btnDelete);

            _formulaLines.Add(newLine);
            _linesContainer.Controls.Add(lineWrapper);

            // The label and button are brought above the formula panel so it cannot cover them.
            btnDelete.BringToFront();
            lineNumber.BringToFront();

            if (_formulaLines.Count == 1) {
                SelectLine(newLine);
            }

            RelayoutLines();
        }
        /// <summary>
        /// Stacks wrappers in container order from y = 10 with 10 px gaps, so 80 px wrappers sit at
        /// 10, 100 and 190. It also resizes each formula panel, recolours it by selection, and
        /// re-places the first label and first button, which are the number and the delete button.
        /// </summary>
        private void RelayoutLines() {
            int y = 10;
            foreach (Control lineWrapper in _linesContainer.Controls) {
                lineWrapper.Location = new Point(10, y);
                lineWrapper.Width = _linesContainer.Width - 20;

                var formulaLine = lineWrapper.Controls.OfType<MainChemFormulaPanel>().FirstOrDefault();
                if (formulaLine != null) {
                    formulaLine.Size = new Size(lineWrapper.Width - 80, lineWrapper.Height);
                    if (_selectedLine == formulaLine) {
                        formulaLine.BackColor = Color.FromArgb(200, 220, 255);
                    }
                    else {
                        formulaLine.BackColor = Color.White;
                    }
                }

                var numberLabel = lineWrapper.Controls.OfType<Label>().FirstOrDefault();
                if (numberLabel != null) {
                    numberLabel.Location = new Point(lineWrapper.Width - 45, 10);
                }

                var deleteBtn = lineWrapper.Controls.OfType<Button>().FirstOrDefault();
                if (deleteBtn != null) {
                    deleteBtn.Location = new Point(lineWrapper.Width - 43, 40);
                    deleteBtn.BringToFront();
                }

                y += lineWrapper.Height + 10;
            }
        }

        /// <summary>
        /// Moves the highlight. The old line returns to white and its wrapper to light grey, then
        /// the new line and its wrapper are tinted. Each wrapper is found as the container holding
        /// the line. Callers always pass a line created by AddNewFormulaLine.
        /// </summary>
        private void SelectLine(MainChemFormulaPanel line) {
            if (_selectedLine != null) {
                _selectedLine.BackColor = Color.White;
                foreach (Control container in _linesContainer.Controls) {
                    if (container.Controls.Contains(_selectedLine)) {
                        container.BackColor = Color.LightGray;
                        break;
                    }
                }
            }

            _selectedLine = line;
            _selectedLine.BackColor = Color.FromArgb(200, 220, 255);

            foreach (Control container in _linesContainer.Controls) {
                if (container.Controls.Contains(_selectedLine)) {
                    container.BackColor = Color.FromArgb(180, 200, 230);
                    break;
                }
            }
        }

        private void UpdateNumbers() {
            int number = 1;
            foreach (Control control in _linesContainer.Controls) {
                Label numberLabel = control.Controls.OfType<Label>().FirstOrDefault();
                if (numberLabel != null) {
                    numberLabel.Text = number.ToString();
                }
                number++;
            }
        }
        /// <summary>
        /// Serializes the roots of non-empty lines as a JSON array. TypeNameHandling.Auto writes
        /// $type wherever an object's runtime type differs from its declared type, so the element
        /// subtypes can be read back. ReferenceLoopHandling.Ignore skips references that loop back
        /// to an object already being written. With no non-empty line, the result is an empty
        /// string rather than "[]".
        /// </summary>
        public string GetFormulaJson() {
            ChemCompositeElement fullFormula = new ChemCompositeElement();

            foreach (var line in _formulaLines) {
                var rootElement = line.GetRootElement();
                if (rootElement != null && rootElement.Children.Count > 0) {
                    fullFormula.Children.Add(rootElement);
                }
            }

            if (fullFormula.Children.Count > 0) {
                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    TypeNameHandling = TypeNameHandling.Auto,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                };
                return JsonConvert.SerializeObject(fullFormula.Children, settings);
            }
            return "";
        }
        /// <summary>
        /// Runs the default constructor first, then binds storage directly without
        /// SetDocumentPath's checks.
        /// </summary>
        public ProLormedexChemTextBox(string documentPath) : this() {
            _currentDocumentPath = documentPath;
            _chemFormulaEditStorage = new ChemFormulaEditStorage(documentPath);
        }

        /// <summary>
        /// Replaces the lines with a stored record. Without storage or with an unknown id, it
        /// returns false and changes nothing. Otherwise it sets the editing id, returns the edit
        /// area to the lines and rebuilds one line per stored line. The flag set here blocks saves
        /// until the finally block clears it, even if restoring throws.
        /// </summary>
        public bool LoadFormulaForEditing(string formulaId) {
            if (_chemFormulaEditStorage == null) {
                return false;
            }

            var record = _chemFormulaEditStorage.GetFormula(formulaId);
            if (record == null) {
                return false;
            }

            _currentEditingFormulaId = formulaId;
            _isLoadingFromStorage = true;

            try {
                // Edit panels of the replaced lines are closed, so none is left editing them.
                _lastActiveTextBox = null;
                _panelStack.Clear();
                _editAreaPanel.Controls.Clear();
                _editAreaPanel.Controls.Add(_linesContainer);
                UpdateNavigation();
                // Очищаем текущий редактор
                _linesContainer.Controls.Clear();
                _formulaLines.Clear();

                // Загружаем формулы из хранилища
                foreach (var serializableLine in record.FormulaLines) {
                    // A line is added even when its stored entry is null or does not convert to a
                    // composite, so the line count matches the record and such lines stay empty.
                    // The first line added is selected, because the list was just cleared.
                    AddNewFormulaLine();
                    var line = _formulaLines.LastOrDefault();
                    if (line != null && serializableLine != null) {
                        // Восстанавливаем элементы из сериализованного представления
                        if (serializableLine.ToIChemFormulaElement() is ChemCompositeElement composite) {
                            RestoreElementsToLine(line, composite);
                        }
                    }
                }

                // Если формул нет, создаем пустую строку
                if (_formulaLines.Count == 0) {
                    AddNewFormulaLine();
                }

                RelayoutLines();
                UpdatePreview();
                return true;
            }
            finally {
                _isLoadingFromStorage = false;
            }
        }

        /// <summary>
        /// Replays a stored line through the line's own insert methods instead of assigning its
        /// tree. Text becomes one InsertSymbol call with the whole content. An image is inserted,
        /// and its size, offsets and baseline are copied onto the last root child when that child
        /// is an image. An image that yields null is dropped, and elements that restore to null are
        /// skipped.
        /// </summary>
        private void RestoreElementsToLine(MainChemFormulaPanel line, ChemCompositeElement composite) {
            foreach (var child in composite.Children) {
                // Рекурсивно обрабатываем дочерние элементы
                var restoredElement = RestoreElementFromSerializable(child);
                if (restoredElement != null) {
                    if (restoredElement is ChemTextElement textElem) {
                        line.InsertSymbol(textElem.Content);
                    }
                    else if (restoredElement is ChemImageElement imgElem) {
                        var image = imgElem.GetImage();
                        if (image != null) {
                            line.InsertImage(image);

                            // Восстанавливаем параметры изображения
                            var lastImage = line.GetRootElement().Children.LastOrDefault() as ChemImageElement;
                            if (lastImage != null) {
                                lastImage.Width = imgElem.Width;
                                lastImage.Height = imgElem.Height;
                                lastImage.OffsetX = imgElem.OffsetX;
                                lastImage.OffsetY = imgElem.OffsetY;
                                lastImage.Baseline = imgElem.Baseline;
                            }
                        }
                    }
                    else {
                        // Создаем пустой индекс нужного вида
                        if (restoredElement is ChemSuperscriptElement) {
                            // An empty index of the matching kind is inserted first, so
                            // ReplaceLastElement swaps that fresh slot for the rebuilt tree.
                            line.InsertSuperscript();
                        }
                        else if (restoredElement is ChemSubscriptElement) {
                            line.InsertSubscript();
                        }
                        // Заменяем последний элемент сохраненным
                        line.ReplaceLastElement(restoredElement);
                    }
                }
            }
        }
        /// <summary>
        /// Deep-copies a deserialized element into new objects and sets each restored child's
        /// Parent. Text keeps Content, and images keep their base64 data and geometry. Composites
        /// keep only children that restore to non-null. A superscript or subscript gets its index
        /// rebuilt only when that index is a composite; otherwise the new element keeps whatever
        /// its constructor set. Unknown types return null, which callers skip.
        /// </summary>
        private IChemFormulaElement RestoreElementFromSerializable(IChemFormulaElement source) {
            if (source is ChemTextElement textElem) {
                return new ChemTextElement { Content = textElem.Content };
            }
            else if (source is ChemSuperscriptElement sup) {
                var newSup = new ChemSuperscriptElement(false);

                // Восстанавливаем Base
                if (sup.Base != null) {
                    newSup.Base = RestoreElementFromSerializable(sup.Base);
                    newSup.Base.Parent = newSup;
                }

                // Восстанавливаем Super
                if (sup.Super is ChemCompositeElement superComposite) {
                    var newSuperComposite = new ChemCompositeElement();
                    foreach (var superChild in superComposite.Children) {
                        var superRestored = RestoreElementFromSerializable(superChild);
                        if (superRestored != null) {
                            superRestored.Parent = newSuperComposite;
                            newSuperComposite.Children.Add(superRestored);
                        }
                    }
                    newSup.Super = newSuperComposite;
                    newSup.Super.Parent = newSup;
                }

                return newSup;
            }
            else if (source is ChemSubscriptElement sub) {
                var newSub = new ChemSubscriptElement(false);

                // Восстанавливаем Base
                if (sub.Base != null) {
                    newSub.Base = RestoreElementFromSerializable(sub.Base);
                    newSub.Base.Parent = newSub;
                }

                // Восстанавливаем Sub
                if (sub.Sub is ChemCompositeElement subComposite) {
                    var newSubComposite = new ChemCompositeElement();
                    foreach (var subChild in subComposite.Children) {
                        var subRestored = RestoreElementFromSerializable(subChild);
                        if (subRestored != null) {
                            subRestored.Parent = newSubComposite;
                            newSubComposite.Children.Add(subRestored);
                        }
                    }
                    newSub.Sub = newSubComposite;
                    newSub.Sub.Parent = newSub;
                }

                return newSub;
            }
            else if (source is ChemCompositeElement composite) {
                var newComposite = new ChemCompositeElement();
                foreach (var child in composite.Children) {
                    var restored = RestoreElementFromSerializable(child);
                    if (restored != null) {
                        restored.Parent = newComposite;
                        newComposite.Children.Add(restored);
                    }
                }
                return newComposite;
            }
            else if (source is ChemImageElement imgElem) {
                return new ChemImageElement
                {
                    ImageBase64 = imgElem.ImageBase64,
                    Width = imgElem.Width,
                    Height = imgElem.Height,
                    OffsetX = imgElem.OffsetX,
                    OffsetY = imgElem.OffsetY,
                    Baseline = imgElem.Baseline
                };
            }
            return null;
        }
        /// <summary>
        /// Uses the same non-empty line roots as UpdatePreview but converts them with
        /// ChemCompositeElement.ToText, which decides how lines are separated, unlike
        /// GetFullFormula's newline join. Returns an empty string when no line has content.
        /// </summary>
        public string GetFormulaPreview() {
            ChemCompositeElement wholeExpression = new ChemCompositeElement();
            foreach (var line in _formulaLines) {
                var rootElement = line.GetRootElement();
                if (rootElement != null && rootElement.Children.Count > 0) {
                    wholeExpression.Children.Add(rootElement);
                }
            }

            if (wholeExpression.Children.Count > 0) {
                return wholeExpression.ToText();
            }
            return "";
        }
        /// <summary>
        /// Returns the id written, or null while loading, when no storage or document is bound, or
        /// when the update fails. Unlike SaveToStorage, it returns a newly added id without
        /// remembering it, so calling again adds another record. Page numbers are zero-based, with
        /// −1 meaning not placed, as LoadFormulasList displays them.
        /// </summary>
        public string SaveCurrentFormulaToStorage(int pageNumber = -1, string formulaName = null) {
            if (_isLoadingFromStorage) {
                return null;
            }

            if (_chemFormulaEditStorage == null || string.IsNullOrEmpty(_currentDocumentPath)) {
                return null;
            }

            if (!string.IsNullOrEmpty(_currentEditingFormulaId)) {
                // Обновляем существующую формулу
                if (_chemFormulaEditStorage.UpdateFormula(_currentEditingFormulaId,
                    _formulaLines, formulaName, pageNumber)) {
                    return _currentEditingFormulaId;
                }
                return null;
            }
            else {
                // Добавляем новую формулу
                return _chemFormulaEditStorage.AddFormula(_formulaLines, formulaName, pageNumber);
            }
        }

        /// <summary>
        /// Returns an empty list rather than null when no storage is bound; GetStoredFormulasByPage
        /// does the same.
        /// </summary>
        public List<ChemFormulaRecord> GetAllStoredFormulas() {
            if (_chemFormulaEditStorage == null) {
                return new List<ChemFormulaRecord>();
            }
            return _chemFormulaEditStorage.GetAllFormulas();
        }

        public List<ChemFormulaRecord> GetStoredFormulasByPage(int pageNumber) {
            if (_chemFormulaEditStorage == null) {
                return new List<ChemFormulaRecord>();
            }
            return _chemFormulaEditStorage.GetFormulasByPage(pageNumber);
        }

        /// <summary>
        /// Forgets the edited record before clearing, so the next save adds a new one.
        /// </summary>
        public void ResetForNewFormula() {
            _currentEditingFormulaId = null;
            Reset();
        }

        public string GetCurrentEditingFormulaId() {
            return _currentEditingFormulaId;
        }
        /// <summary>
        /// Adds or updates depending on _currentEditingFormulaId, with no name and page −1. The
        /// failure flag is cleared first, so a skipped save (during loading or without storage)
        /// counts as success. After an add, the new id is kept, so the first Save adds a record and
        /// each later Save updates it.
        /// </summary>
        public void SaveToStorage() {
            _lastSaveFailed = false;
            if (_isLoadingFromStorage) {
                return;
            }

            if (_chemFormulaEditStorage != null && !string.IsNullOrEmpty(_currentDocumentPath)) {
                if (!string.IsNullOrEmpty(_currentEditingFormulaId)) {
                    _lastSaveFailed = !_chemFormulaEditStorage.UpdateFormula(_currentEditingFormulaId, _formulaLines, null, -1);
                }
                else {
                    string id = _chemFormulaEditStorage.AddFormula(_formulaLines, null, -1);
                    if (!string.IsNullOrEmpty(id)) {
                        _currentEditingFormulaId = id;
                    }
                }
            }
        }
        /// <summary>
        /// Flips the formulas list in the shared right pane. Opening it hides the symbol panel,
        /// marks it hidden, expands Panel2 and reloads the grid, so the list is current each time
        /// it opens. Closing it collapses Panel2.
        /// </summary>
        private void ToggleFormulasPanel() {
            _isFormulasPanelVisible = !_isFormulasPanelVisible;

            if (_isFormulasPanelVisible) {
                // Закрываем правую панель
                _isRightPanelVisible = false;
                _rightSidePanel.Visible = false;
                _btnFunctions.BackColor = Color.FromArgb(100, 100, 150);

                //Скрытие иконки функции
                if (_mathIconInactive != null) {
                    _btnFunctions.Image = _mathIconInactive;
                }

                _mainSplitContainer.Panel2Collapsed = false;
                _formulasListPanel.Visible = true;
                _rightSidePanel.Visible = false;
                _btnEditFormulas.BackColor = Color.FromArgb(150, 150, 200);

                //Меняем иконку на активную
                if (_formulasIconActive != null) {
                    _btnEditFormulas.Image = _formulasIconActive;
                    _btnEditFormulas.Text = ""; // Убираем текст
                }

                LoadFormulasList();
            }
            else {
                _mainSplitContainer.Panel2Collapsed = true;
                _formulasListPanel.Visible = false;
                _btnEditFormulas.BackColor = Color.FromArgb(100, 100, 150);

                //Возвращаем иконку 
                if (_formulasIconInactive != null) {
                    _btnEditFormulas.Image = _formulasIconInactive;
                    _btnEditFormulas.Text = ""; // Убираем текст если скрыт
                }

                // Восстанавливаем правую панель
                if (_isRightPanelVisible) {
                    _rightSidePanel.Visible = true;
                }
            }
        }
        private void BtnEditFormulas_Click(object sender, EventArgs e) {
            ToggleFormulasPanel();
        }

        /// <summary>
        /// Refills the grid from storage. The message rows for no document or no formulas leave the
        /// hidden Id cell empty, so clicks on them are ignored. Rows are numbered from 1 and pages
        /// are shown one-based: PageNumber 0 appears as "1" and a negative number as "Не
        /// размещена". With UseColumnTextForButtonValue set, the buttons display their column Text.
        /// </summary>
        private void LoadFormulasList() {
            if (_chemFormulaEditStorage == null) {
                _formulasGridView.Rows.Clear();
                _formulasGridView.Rows.Add("", "", "Нет открытого документа", "", "", "", "");
                return;
            }

            var formulas = _chemFormulaEditStorage.GetAllFormulas();
            _formulasGridView.Rows.Clear();

            if (formulas == null || formulas.Count == 0) {
                _formulasGridView.Rows.Add("", "", "Нет сохраненных формул", "", "", "", "");
                return;
            }

            int number = 1;
            foreach (var formula in formulas) {
                string pageText = formula.PageNumber >= 0 ? (formula.PageNumber + 1).ToString() : "Не размещена";
                string previewText = !string.IsNullOrEmpty(formula.PreviewText) ? formula.PreviewText : "(пустая формула)";

                _formulasGridView.Rows.Add(
                    number.ToString(),
                    formula.Id,
                    formula.Name,
                    pageText,
                    previewText,
                    "✏ Открыть",
                    "🗑 Удалить"
                );
                number++;
            }
        }

        /// <summary>
        /// Header clicks have row index −1 and are ignored, as are rows with an empty Id. The
        /// action is chosen by comparing the clicked column with the Open and Delete columns,
        /// looked up by name.
        /// </summary>
        private void FormulasGridView_CellClick(object sender, DataGridViewCellEventArgs e) {
            if (e.RowIndex < 0) {
                return;
            }

            var row = _formulasGridView.Rows[e.RowIndex];
            string formulaId = row.Cells["Id"].Value?.ToString();

            if (string.IsNullOrEmpty(formulaId)) {
                return;
            }

            if (e.ColumnIndex == _formulasGridView.Columns["Open"].Index) {
                OpenFormulaForEditing(formulaId);
            }
            else if (e.ColumnIndex == _formulasGridView.Columns["Delete"].Index) {
                DeleteFormula(formulaId, row);
            }
        }

        /// <summary>
        /// Fetches the record first to get its name for the tooltip and Text, then loads it. On
        /// success, the formulas list is closed by toggling; it is open here because the click came
        /// from its grid.
        /// </summary>
        private void OpenFormulaForEditing(string formulaId) {
            if (_chemFormulaEditStorage == null) return;

            var record = _chemFormulaEditStorage.GetFormula(formulaId);
            if (record == null) return;

            if (LoadFormulaForEditing(formulaId)) {
                ToggleFormulasPanel();

                using (ToolTip toolTip = new ToolTip()) {
                    toolTip.Show($"Формула '{record.Name}' загружена",
                        _btnEditFormulas, 0, -30, 2000);
                }

                this.Text = $"Редактор химических формул - Редактирование: {record.Name}";
                UpdatePreview();
                RelayoutLines();
            }
            else {
                Forms.CustomMessageBox.Show("Не удалось загрузить формулу", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks for confirmation, then deletes the record and reloads the grid. If the deleted
        /// record was the one being edited, its id is dropped, so the next save adds a new record;
        /// the lines in the editor stay. A failed delete shows an error.
        /// </summary>
        private void DeleteFormula(string formulaId, DataGridViewRow row) {
            if (_chemFormulaEditStorage == null) return;
            if (Forms.CustomMessageBox.Show($"Удалить формулу '{row.Cells["Name"].Value}'?\nЭто действие нельзя отменить.",
                "Подтверждение удаления", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) {

                if (_chemFormulaEditStorage.DeleteFormula(formulaId)) {
                    LoadFormulasList();

                    if (_currentEditingFormulaId == formulaId) {
                        _currentEditingFormulaId = null;
                        this.Text = "Редактор химических формул";
                    }

                    using (ToolTip toolTip = new ToolTip()) {
                        toolTip.Show("Формула удалена", _btnEditFormulas, 0, -30, 1500);
                    }
                }
                else {
                    Forms.CustomMessageBox.Show("Не удалось удалить формулу", "Ошибка",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        public string GetCurrentDocumentPath() {
            return _currentDocumentPath;
        }
    }
}
