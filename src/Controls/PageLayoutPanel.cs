/*
 * Edits the current page's layout (margins, an optional grid division and an on/off switch) and
 * the document-wide page numbering, keeping the controls and the viewer's document metadata in
 * step. Settings are read from the metadata into a working copy plus a baseline snapshot. Control
 * events compare the controls against the baseline to decide which Apply buttons are enabled.
 * Applying writes a new settings object to the metadata, saves the layouts, pushes an undo action
 * onto the current page's history and makes that object the new baseline. Page changes and
 * SetViewer reload everything, and numbering is saved separately from the layouts.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelsaTor;
using PelsaTor.Models;

namespace PelsaTor.Controls
{
    public class PageLayoutPanel : UserControl
    {
        /// <summary>
        /// Source of the document, current page and page history; its PageChanged event is
        /// subscribed in SetupEvents and moved by SetViewer.
        /// </summary>
        private PdfViewer _pdfViewer;
        /// <summary>
        /// Working copy of the current page's layout. Each Apply method takes the settings it does
        /// not edit from here, and ApplyEnableState changes its IsEnabled in place.
        /// </summary>
        private PageLayoutSettings _currentSettings;
        /// <summary>
        /// Baseline for change detection and the before state handed to undo actions, refreshed
        /// after every load and apply. The apply methods call Clone on it, so they need a load to
        /// have run with a document open.
        /// </summary>
        private PageLayoutSettings _originalSettings;
        
        #region Элементы управления

        
        private GroupBox _grpMargins;
        private NumericUpDown _numLeft, _numRight, _numTop, _numBottom;
        private Button _btnMarginsApply, _btnMarginsReset;
        /// <summary>
        /// Shows the message from ValidateMarginsAndUpdate, and is empty when the margins pass.
        /// </summary>
        private Label _lblError;
        
        
        /// <summary>
        /// Each direction has a checkbox and a count in 2..10; the count is enabled only while its
        /// box is checked.
        /// </summary>
        private GroupBox _grpDivision;
        private CheckBox _chkDivideVertical, _chkDivideHorizontal;
        private NumericUpDown _numVerticalCount, _numHorizontalCount;
        private Button _btnDivisionApply, _btnDivisionReset;
        /// <summary>
        /// Shows the cell count kept current by UpdateGridInfo.
        /// </summary>
        private Label _lblGridInfo;
        
        
        /// <summary>
        /// Turns layout on or off for the current page; its handler stores the flag at once,
        /// without an Apply click.
        /// </summary>
        private CheckBox _chkEnableLayout;
        private Button _btnApplyToAll;
        
        
        private GroupBox _grpError;
        private GroupBox _grpNumbering;
        private CheckBox _chkEnableNumbering;
        private ComboBox _cmbFormat;
        private RadioButton _rbTop, _rbBottom, _rbLeft, _rbCenter, _rbRight;
        private Button _btnNumberingApply;
        /// <summary>
        /// Baseline for the numbering block, compared field by field in
        /// UpdateNumberingButtonsState.
        /// </summary>
        private PageNumberingSettings _originalNumberingSettings;
        #endregion

        /// <summary>
        /// A null viewer throws ArgumentNullException. The order matters: controls must exist
        /// before SetupEvents wires them, and the load runs last so the controls it fills already
        /// have the handlers that set the buttons' state.
        /// </summary>
        public PageLayoutPanel(PdfViewer pdfViewer)
        {
            _pdfViewer = pdfViewer ?? throw new ArgumentNullException(nameof(pdfViewer));
            InitializeComponent();
            SetupEvents();
            LoadCurrentPageSettings();
        }

        /// <summary>
        /// Builds the controls top to bottom at absolute positions. The local y holds the next free
        /// vertical offset and grows by each block's height plus a gap; for example, the margin
        /// group sits at y = 65, is 120 tall, and y then advances by 130. Every Apply and Reset
        /// button starts disabled. The format items are composite format strings with {0}, and the
        /// chosen item's text is what gets stored.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.AutoScroll = true;
            this.Padding = new Padding(10);
            
            int y = 10;
            
            var lblHeader = new Label
            {
                Text = "РАЗМЕТКА СТРАНИЦЫ",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(260, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblHeader);
            y += 30;
            
            _chkEnableLayout = new CheckBox
            {
                Text = "Включить разметку для этой страницы",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(260, 25),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(_chkEnableLayout);
            y += 25;
            
            _grpMargins = new GroupBox        
            {
                Text = "Ограничения страницы (отступы в px)",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 120),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            
            _numLeft = CreateNumeric(90, 20);
            _numRight = CreateNumeric(220, 20);
            _numTop = CreateNumeric(90, 50);
            _numBottom = CreateNumeric(220, 50);
            
            _grpMargins.Controls.AddRange(new Control[] {
                CreateLabel("Слева:", 10, 22), _numLeft,
                CreateLabel("Справа:", 140, 22), _numRight,
                CreateLabel("Сверху:", 10, 52), _numTop,
                CreateLabel("Снизу:", 140, 52), _numBottom
            });
            
            _btnMarginsApply = new CustomButton
            {
                Text = "Применить",
                Location = new Point(5, 80),
                Size = new Size(130, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                BorderColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            _btnMarginsApply.FlatAppearance.BorderSize = 1;
            
            _btnMarginsReset = new CustomButton
            {
                Text = "Сбросить",
                Location = new Point(145, 80),
                Size = new Size(130, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                BorderColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            _btnMarginsReset.FlatAppearance.BorderSize = 1;
            
            _grpMargins.Controls.Add(_btnMarginsApply);
            _grpMargins.Controls.Add(_btnMarginsReset);
            this.Controls.Add(_grpMargins);
            y += 130;
        
            _grpDivision = new GroupBox
            {
                Text = "Деление страницы",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 140),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            
            _chkDivideVertical = new CheckBox
            {
                Text = "По вертикали:",
                ForeColor = Color.White,
                Location = new Point(10, 20),
                Size = new Size(160, 20)
            };
            
            _numVerticalCount = new NumericUpDown
            {
                Location = new Point(180, 18),
                Size = new Size(50, 20),
                Minimum = 2,
                Maximum = 10,
                Value = 2,
                Enabled = false
            };
            
            _chkDivideHorizontal = new CheckBox
            {
                Text = "По горизонтали:",
                ForeColor = Color.White,
                Location = new Point(10, 50),
                Size = new Size(160, 20)
            };
            
            _numHorizontalCount = new NumericUpDown
            {
                Location = new Point(180, 48),
                Size = new Size(50, 20),
                Minimum = 2,
                Maximum = 10,
                Value = 2,
                Enabled = false
            };
            
            _btnDivisionApply = new CustomButton
            {
                Text = "Применить",
                Location = new Point(5, 80),
                Size = new Size(130, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                BorderColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            _btnDivisionApply.FlatAppearance.BorderSize = 1;
            
            _btnDivisionReset = new CustomButton
            {
                Text = "Сбросить",
                Location = new Point(145, 80),
                Size = new Size(130, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                BorderColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            _btnDivisionReset.FlatAppearance.BorderSize = 1;
            
            _lblGridInfo = new Label
            {
                ForeColor = Color.FromArgb(200, 200, 200),
                Location = new Point(10, 115),
                Size = new Size(240, 20),
                Text = "Всего ячеек: 1",
                Font = new Font("Segoe UI", 10)
            };
            
            _grpDivision.Controls.AddRange(new Control[] {
                _chkDivideVertical, _numVerticalCount,
                _chkDivideHorizontal, _numHorizontalCount,
                _btnDivisionApply, _btnDivisionReset, _lblGridInfo
            });
            this.Controls.Add(_grpDivision);
            y += 150;
            
        
            _btnApplyToAll = new CustomButton
            {
                Text = "Применить разметку ко всем страницам",
                Location = new Point(10, y),
                Size = new Size(280, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                BorderColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            _btnApplyToAll.FlatAppearance.BorderSize = 1;
            this.Controls.Add(_btnApplyToAll);
            y += 40;
            
            _grpNumbering = new GroupBox
            {
                Text = "Нумерация страниц",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 190), 
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            
        
            _chkEnableNumbering = new CheckBox
            {
                Text = "Включить нумерацию",
                ForeColor = Color.White,
                Location = new Point(10, 20),
                Size = new Size(200, 20)
            };
            
        
            var lblFormat = new Label
            {
                Text = "Формат:",
                ForeColor = Color.White,
                Location = new Point(10, 50),
                Size = new Size(60, 18),
                Font = new Font("Segoe UI", 8)
            };
        
            _cmbFormat = new ComboBox
            {
                Location = new Point(80, 45),
                Size = new Size(170, 20),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _cmbFormat.Items.AddRange(new object[] { 
                "Страница {0}", 
                "- {0} -",
                "{0}"
            });
            
         
            var lblPosition = new Label
            {
                Text = "Расположение на странице:",
                ForeColor = Color.White,
                Location = new Point(10, 78),
                Size = new Size(250, 18),
                Font = new Font("Segoe UI", 8)
            };
            
         
            _rbTop = new RadioButton
            {
                Text = "Сверху",
                ForeColor = Color.White,
                Location = new Point(10, 2),
                Size = new Size(70, 18),
                AutoSize = true
            };
            
            _rbBottom = new RadioButton
            {
                Text = "Снизу",
                ForeColor = Color.White,
                Location = new Point(90, 2),
                Size = new Size(70, 18),
                Checked = true,
                AutoSize = true
            };
            
            _rbLeft = new RadioButton
            {
                Text = "Слева",
                ForeColor = Color.White,
                Location = new Point(10, 125),
                Size = new Size(60, 18),
                AutoSize = true
            };
            
            _rbCenter = new RadioButton
            {
                Text = "Центр",
                ForeColor = Color.White,
                Location = new Point(80, 125),
                Size = new Size(60, 18),
                Checked = true,
                AutoSize = true
            };
            
            _rbRight = new RadioButton
            {
                Text = "Справа",
                ForeColor = Color.White,
                Location = new Point(150, 125),
                Size = new Size(70, 18),
                AutoSize = true
            };
            
            _btnNumberingApply = new CustomButton
            {
                Text = "Применить нумерацию",
                Location = new Point(10, 150),
                Size = new Size(260, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                BorderColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            _btnNumberingApply.FlatAppearance.BorderSize = 1;

            // Сверху/Снизу is chosen apart from Слева/Центр/Справа, so the pair has its own
            // container.
            var pnlVertical = new Panel { Location = new Point(0, 98), Size = new Size(270, 22) };
            pnlVertical.Controls.AddRange(new Control[] { _rbTop, _rbBottom });
            
            _grpNumbering.Controls.AddRange(new Control[] {
                _chkEnableNumbering,
                lblFormat,
                _cmbFormat,
                lblPosition,
                pnlVertical,
                _rbLeft, _rbCenter, _rbRight,
                _btnNumberingApply
            });
            this.Controls.Add(_grpNumbering);
            y += _grpNumbering.Height + 10;
        
            _grpError = new GroupBox
            {
                Text = "Сообщение об ошибке",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 60),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            
            _lblError = new Label
            {
                ForeColor = Color.FromArgb(255, 100, 100),
                Location = new Point(10, 20),
                Size = new Size(260, 35),
                Text = "Без ошибок",
                Font = new Font("Segoe UI", 8)
            };
            
            _grpError.Controls.Add(_lblError);
            this.Controls.Add(_grpError);
            
            this.ResumeLayout();
        }
        
        /// <summary>
        /// Fixed 60x20 caption used beside the margin inputs.
        /// </summary>
        private Label CreateLabel(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                ForeColor = Color.White,
                Location = new Point(x, y),
                Size = new Size(60, 20),
                Font = new Font("Segoe UI", 9)
            };
        }
        
        /// <summary>
        /// Margin input taking values from 0 to 500, starting at 0.
        /// </summary>
        private NumericUpDown CreateNumeric(int x, int y)
        {
            return new NumericUpDown
            {
                Location = new Point(x, y),
                Size = new Size(50, 20),
                Minimum = 0,
                Maximum = 500,
                Value = 0,
                Font = new Font("Segoe UI", 9)
            };
        }
        
        /// <summary>
        /// Wires each control to the method that recomputes button states or applies settings, and
        /// subscribes to the viewer's page changes.
        /// </summary>
        private void SetupEvents()
        {
            
            // Each margin change revalidates against the page size and enables Apply only for a
            // valid set that differs from the baseline.
            _numLeft.ValueChanged += (s, e) => ValidateMarginsAndUpdate();
            _numRight.ValueChanged += (s, e) => ValidateMarginsAndUpdate();
            _numTop.ValueChanged += (s, e) => ValidateMarginsAndUpdate();
            _numBottom.ValueChanged += (s, e) => ValidateMarginsAndUpdate();
            
            _btnMarginsApply.Click += (s, e) => ApplyMarginsSettings();
            _btnMarginsReset.Click += (s, e) => ResetMarginsToDefaults();
            
        
            // Unchecking disables the count but keeps its value; UpdateGridInfo then counts that
            // direction as 1.
            _chkDivideVertical.CheckedChanged += (s, e) => {
                _numVerticalCount.Enabled = _chkDivideVertical.Checked;
                UpdateGridInfo();
                UpdateDivisionButtonsState();
            };
            
            _chkDivideHorizontal.CheckedChanged += (s, e) => {
                _numHorizontalCount.Enabled = _chkDivideHorizontal.Checked;
                UpdateGridInfo();
                UpdateDivisionButtonsState();
            };
            
            _numVerticalCount.ValueChanged += (s, e) => {
                UpdateGridInfo();
                UpdateDivisionButtonsState();
            };
            
            _numHorizontalCount.ValueChanged += (s, e) => {
                UpdateGridInfo();
                UpdateDivisionButtonsState();
            };
            
            _btnDivisionApply.Click += (s, e) => ApplyDivisionSettings();
            _btnDivisionReset.Click += (s, e) => ResetDivisionToDefaults();
            
            // Every numbering control reruns the same comparison against the numbering baseline.
            _chkEnableNumbering.CheckedChanged += (s, e) => UpdateNumberingButtonsState();
            _cmbFormat.SelectedIndexChanged += (s, e) => UpdateNumberingButtonsState();
            _rbTop.CheckedChanged += (s, e) => UpdateNumberingButtonsState();
            _rbBottom.CheckedChanged += (s, e) => UpdateNumberingButtonsState();
            _rbLeft.CheckedChanged += (s, e) => UpdateNumberingButtonsState();
            _rbCenter.CheckedChanged += (s, e) => UpdateNumberingButtonsState();
            _rbRight.CheckedChanged += (s, e) => UpdateNumberingButtonsState();
    
            
            _btnNumberingApply.Click += (s, e) => ApplyNumberingSettings();
            
            // Turning layout off disables both groups and forces all four of their buttons off,
            // while turning it on recomputes them. In both cases ApplyEnableState then stores the
            // flag and records a toggle action immediately.
            _chkEnableLayout.CheckedChanged += (s, e) => {
                bool isEnabled = _chkEnableLayout.Checked;
                
                _grpMargins.Enabled = isEnabled;
                _grpDivision.Enabled = isEnabled;
                _btnApplyToAll.Enabled = isEnabled;
                
                if (isEnabled)
                {
                    ValidateMarginsAndUpdate();
                    UpdateDivisionButtonsState();
                }
                else
                {
                    _btnMarginsApply.Enabled = false;
                    _btnMarginsReset.Enabled = false;
                    _btnDivisionApply.Enabled = false;
                    _btnDivisionReset.Enabled = false;
                }
                
                ApplyEnableState();
            };
            
            _btnApplyToAll.Click += (s, e) => ApplyToAllPages();
            
            _pdfViewer.PageChanged += OnPageChanged;
        }
        
        /// <summary>
        /// The page argument is unused; the reload reads the viewer's CurrentPage.
        /// </summary>
        private void OnPageChanged(object sender, int page)
        {
            LoadCurrentPageSettings();
        }
        
        #region Методы обновления состояния кнопок
        
        /// <summary>
        /// With no document, or with layout off, only Apply is disabled and Reset is left as it
        /// was. Otherwise Validate checks the four margins against the page's size, or against 595
        /// by 842 when the metadata gives none. A passing set clears the error label, and Apply
        /// also needs a difference from the baseline.
        /// </summary>
        private void ValidateMarginsAndUpdate()
        {
            if (_pdfViewer?.GetDocument() == null || !_chkEnableLayout.Checked)
            {
                _btnMarginsApply.Enabled = false;
                return;
            }
            
            float pageWidth = 595, pageHeight = 842;
            var pageSize = _pdfViewer.GetDocument().Metadata.GetPageSize(_pdfViewer.CurrentPage);
            if (pageSize != null)
            {
                pageWidth = pageSize.Width;
                pageHeight = pageSize.Height;
            }
            
            var testSettings = new PageLayoutSettings
            {
                LeftMargin = (float)_numLeft.Value,
                RightMargin = (float)_numRight.Value,
                TopMargin = (float)_numTop.Value,
                BottomMargin = (float)_numBottom.Value
            };
            
            bool isValid = testSettings.Validate(pageWidth, pageHeight, out string errorMessage);
            _lblError.Text = isValid ? "" : errorMessage;
            
            _btnMarginsApply.Enabled = isValid && HasMarginsChanges();
            _btnMarginsReset.Enabled = _chkEnableLayout.Checked;
        }
        
        /// <summary>
        /// True when there is no baseline or any margin differs. For example, a baseline left
        /// margin of 10 with the field at 10 is no change, but the field at 12 is. The decimal
        /// field values are cast to float and compared exactly.
        /// </summary>
        private bool HasMarginsChanges()
        {
            if (_originalSettings == null) return true;
            return _originalSettings.LeftMargin != (float)_numLeft.Value ||
                   _originalSettings.RightMargin != (float)_numRight.Value ||
                   _originalSettings.TopMargin != (float)_numTop.Value ||
                   _originalSettings.BottomMargin != (float)_numBottom.Value;
        }
        
        /// <summary>
        /// Division has no validation, so any changed combination can be applied, and Reset stays
        /// available while layout is on.
        /// </summary>
        private void UpdateDivisionButtonsState()
        {
            if (!_chkEnableLayout.Checked)
            {
                _btnDivisionApply.Enabled = false;
                _btnDivisionReset.Enabled = false;
                return;
            }
            
            _btnDivisionApply.Enabled = HasDivisionChanges();
            _btnDivisionReset.Enabled = true;
        }
        
        /// <summary>
        /// True with no baseline, or when either checkbox or either count differs from the
        /// baseline.
        /// </summary>
        private bool HasDivisionChanges()
        {
            if (_originalSettings == null) return true;
            return _originalSettings.DivideVertical != _chkDivideVertical.Checked ||
                   _originalSettings.DivideHorizontal != _chkDivideHorizontal.Checked ||
                   _originalSettings.VerticalDivisions != (int)_numVerticalCount.Value ||
                   _originalSettings.HorizontalDivisions != (int)_numHorizontalCount.Value;
        }
        
        /// <summary>
        /// An unchecked direction counts as 1. For example, vertical checked at 3 with horizontal
        /// unchecked gives 3 * 1 = 3 cells, and both checked at 3 and 4 give 12.
        /// </summary>
        private void UpdateGridInfo()
        {
            int vertical = _chkDivideVertical.Checked ? (int)_numVerticalCount.Value : 1;
            int horizontal = _chkDivideHorizontal.Checked ? (int)_numHorizontalCount.Value : 1;
            _lblGridInfo.Text = $"Всего ячеек: {vertical * horizontal}";
        }
        
        #endregion
        
        #region Методы применения настроек
        
        /// <summary>
        /// False when there is no document or the margins fail validation; nothing is stored then.
        /// </summary>
        private bool ApplyMarginsSettings()
        {
            // Builds a full settings object: margins from the fields, division and counts from
            // _currentSettings (false and 2 when there is none), and the enable flag from the
            // checkbox. It validates again because ResetMarginsToDefaults and ApplyToAllPages call
            // it without the button's check, and it returns false before storing anything.
            if (_pdfViewer?.GetDocument() == null) return false;
            
            int pageNumber = _pdfViewer.CurrentPage;
            var document = _pdfViewer.GetDocument();
            // The snapshot is taken before any write, so the undo action holds the state from
            // before this apply.
            var oldSettings = _originalSettings.Clone();
            
            var newSettings = new PageLayoutSettings
            {
                PageNumber = pageNumber,
                LeftMargin = (float)_numLeft.Value,
                RightMargin = (float)_numRight.Value,
                TopMargin = (float)_numTop.Value,
                BottomMargin = (float)_numBottom.Value,
                DivideVertical = _currentSettings?.DivideVertical ?? false,
                DivideHorizontal = _currentSettings?.DivideHorizontal ?? false,
                VerticalDivisions = _currentSettings?.VerticalDivisions ?? 2,
                HorizontalDivisions = _currentSettings?.HorizontalDivisions ?? 2,
                IsEnabled = _chkEnableLayout.Checked
            };
            
            float pageWidth = 595, pageHeight = 842;
            var pageSize = document.Metadata.GetPageSize(pageNumber);
            if (pageSize != null)
            {
                pageWidth = pageSize.Width;
                pageHeight = pageSize.Height;
            }
            
            if (!newSettings.Validate(pageWidth, pageHeight, out string errorMessage))
            {
                Forms.CustomMessageBox.Show(errorMessage, "Ошибка валидации", 
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            
            // Stores, saves, then records undo. Resetting the baseline to the applied settings
            // keeps Apply disabled until the next edit.
            document.Metadata.SetPageLayout(pageNumber, newSettings);
            document.Metadata.SaveAllPageLayouts();
            
            var action = new ChangeLayoutAction(_pdfViewer, pageNumber, oldSettings, newSettings);
            _pdfViewer.GetCurrentPageHistory().AddAction(action);
            _currentSettings = newSettings;
            _originalSettings = newSettings.Clone();
            
            _pdfViewer.SetModified(true);
            _pdfViewer.RefreshPage();
            _btnMarginsApply.Enabled = false;
            return true;
        }
        
        /// <summary>
        /// Counterpart of ApplyMarginsSettings for the grid: checkboxes and counts come from the
        /// controls, and margins are kept from _currentSettings (0 when there is none). With no
        /// validation step, it stores and records an action whenever a document is open.
        /// </summary>
        private void ApplyDivisionSettings()
        {
            if (_pdfViewer?.GetDocument() == null) return;
            
            int pageNumber = _pdfViewer.CurrentPage;
            var document = _pdfViewer.GetDocument();
            var oldSettings = _originalSettings.Clone();
            
            var newSettings = new PageLayoutSettings
            {
                PageNumber = pageNumber,
                LeftMargin = _currentSettings?.LeftMargin ?? 0,
                RightMargin = _currentSettings?.RightMargin ?? 0,
                TopMargin = _currentSettings?.TopMargin ?? 0,
                BottomMargin = _currentSettings?.BottomMargin ?? 0,
                DivideVertical = _chkDivideVertical.Checked,
                DivideHorizontal = _chkDivideHorizontal.Checked,
                VerticalDivisions = (int)_numVerticalCount.Value,
                HorizontalDivisions = (int)_numHorizontalCount.Value,
                IsEnabled = _chkEnableLayout.Checked
            };
            
            document.Metadata.SetPageLayout(pageNumber, newSettings);
            document.Metadata.SaveAllPageLayouts();
            
            var action = new ChangeLayoutAction(_pdfViewer, pageNumber, oldSettings, newSettings);
            _pdfViewer.GetCurrentPageHistory().AddAction(action);
            _currentSettings = newSettings;
            _originalSettings = newSettings.Clone();
            
            _pdfViewer.SetModified(true);
            _pdfViewer.RefreshPage();
            _btnDivisionApply.Enabled = false;
        }
        
        /// <summary>
        /// Returns early while no layout has been loaded, because there is nothing to hold the
        /// flag. Otherwise it writes the checkbox state into the working copy, stores it, and
        /// records a ToggleLayoutAction with the previous snapshot.
        /// </summary>
        private void ApplyEnableState()
        {
            if (_pdfViewer?.GetDocument() == null || _currentSettings == null) return;
            
            int pageNumber = _pdfViewer.CurrentPage;
            var document = _pdfViewer.GetDocument();
            var oldSettings = _originalSettings.Clone();
            
            _currentSettings.IsEnabled = _chkEnableLayout.Checked;
            document.Metadata.SetPageLayout(pageNumber, _currentSettings);
            document.Metadata.SaveAllPageLayouts();
            
            var action = new ToggleLayoutAction(_pdfViewer, pageNumber, oldSettings, _chkEnableLayout.Checked);
            _pdfViewer.GetCurrentPageHistory().AddAction(action);
            _originalSettings = _currentSettings.Clone();
            
            // A page change sets the box to the stored state, which is no change to the document.
            if (oldSettings.IsEnabled != _chkEnableLayout.Checked)
                _pdfViewer.SetModified(true);
            _pdfViewer.RefreshPage();
        }
        
        /// <summary>
        /// Zeroing each field triggers revalidation. The result is then applied straight away
        /// rather than waiting for the Apply button, which records an undo action.
        /// </summary>
        private void ResetMarginsToDefaults()
        {
            _numLeft.Value = 0;
            _numRight.Value = 0;
            _numTop.Value = 0;
            _numBottom.Value = 0;
            ApplyMarginsSettings();
        }
        
        /// <summary>
        /// Unchecking both boxes disables the counts through their handlers. The counts return to
        /// 2, the lowest allowed value, and the result is applied immediately.
        /// </summary>
        private void ResetDivisionToDefaults()
        {
            _chkDivideVertical.Checked = false;
            _chkDivideHorizontal.Checked = false;
            _numVerticalCount.Value = 2;
            _numHorizontalCount.Value = 2;
            ApplyDivisionSettings();
        }
        
        /// <summary>
        /// Both copies come from the stored layout before any control is touched. The handlers that
        /// fire while UpdateUIFromSettings fills the controls therefore compare against this page
        /// and leave Apply disabled. Numbering is reloaded as well, though it is document-wide.
        /// </summary>
        private void LoadCurrentPageSettings()
        {
            if (_pdfViewer?.GetDocument() == null) return;
            
            int pageNumber = _pdfViewer.CurrentPage;
            var document = _pdfViewer.GetDocument();
            
            _currentSettings = document.Metadata.GetPageLayout(pageNumber).Clone();
            _originalSettings = _currentSettings.Clone();
            
            UpdateUIFromSettings();
            LoadNumberingSettings();
        }
        
        /// <summary>
        /// Setting the enable checkbox first fires its handler whenever the value differs, which
        /// reaches ApplyEnableState. Stored margins must lie within 0..500 and counts within 2..10,
        /// because NumericUpDown throws ArgumentOutOfRangeException for a Value outside its range.
        /// </summary>
        private void UpdateUIFromSettings()
        {
            _chkEnableLayout.Checked = _currentSettings.IsEnabled;
            
            _numLeft.Value = (decimal)_currentSettings.LeftMargin;
            _numRight.Value = (decimal)_currentSettings.RightMargin;
            _numTop.Value = (decimal)_currentSettings.TopMargin;
            _numBottom.Value = (decimal)_currentSettings.BottomMargin;
            
            _chkDivideVertical.Checked = _currentSettings.DivideVertical;
            _numVerticalCount.Value = _currentSettings.VerticalDivisions;
            _numVerticalCount.Enabled = _currentSettings.IsEnabled && _currentSettings.DivideVertical;
            
            _chkDivideHorizontal.Checked = _currentSettings.DivideHorizontal;
            _numHorizontalCount.Value = _currentSettings.HorizontalDivisions;
            _numHorizontalCount.Enabled = _currentSettings.IsEnabled && _currentSettings.DivideHorizontal;
            
            _grpMargins.Enabled = _currentSettings.IsEnabled;
            _grpDivision.Enabled = _currentSettings.IsEnabled;
            _btnApplyToAll.Enabled = _currentSettings.IsEnabled;
            
            // Both Apply buttons start off because the controls now match the baseline. The
            // closing ValidateMarginsAndUpdate recomputes the margin Apply button and the error
            // text from the loaded values.
            _btnMarginsApply.Enabled = false;
            _btnMarginsReset.Enabled = _currentSettings.IsEnabled;
            _btnDivisionApply.Enabled = false;
            _btnDivisionReset.Enabled = _currentSettings.IsEnabled;
            
            UpdateGridInfo();
            ValidateMarginsAndUpdate();
        }
        
        /// <summary>
        /// After confirmation, the current page is applied through both Apply methods, each
        /// recording its own undo action. A failed margin validation stops before any other page is
        /// touched. The loop treats pages as 0 to TotalPages - 1 and skips CurrentPage. Each other
        /// page gets its own clone with PageNumber rewritten and no history entry, and layouts are
        /// saved once after the loop.
        /// </summary>
        private void ApplyToAllPages()
        {
            if (_pdfViewer?.GetDocument() == null) return;
            
            var result = Forms.CustomMessageBox.Show(
                "Применить текущие настройки разметки ко всем страницам?",
                "Подтверждение",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            
            if (result != DialogResult.Yes) return;
            
            int currentPage = _pdfViewer.CurrentPage;
            var document = _pdfViewer.GetDocument();
            
            // Margins that fail validation stop here, so no page gets the old ones.
            if (!ApplyMarginsSettings()) return;
            ApplyDivisionSettings();
            
            var settingsToApply = _currentSettings.Clone();
            
            for (int i = 0; i < document.TotalPages; i++)
            {
                if (i != currentPage)
                {
                    var pageSettings = settingsToApply.Clone();
                    pageSettings.PageNumber = i;
                    document.Metadata.SetPageLayout(i, pageSettings);
                }
            }
            
            document.Metadata.SaveAllPageLayouts();
            _pdfViewer.RefreshPage();
            
            Forms.CustomMessageBox.Show($"Настройки применены ко всем {document.TotalPages} страницам",
                "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        
        /// <summary>
        /// A null argument is ignored. The handler moves from the old viewer to the new one, so
        /// only the new viewer's page changes reload the panel, and the panel reloads at once.
        /// </summary>
        public void SetViewer(PdfViewer viewer)
        {
            if (viewer == null) return;
            
            if (_pdfViewer != null)
            {
                _pdfViewer.PageChanged -= OnPageChanged;
            }
            
            _pdfViewer = viewer;
            _pdfViewer.PageChanged += OnPageChanged;
            LoadCurrentPageSettings();
        }
        
        /// <summary>
        /// Reads the document-wide numbering block, creating a default one and storing it in the
        /// metadata when it is absent. Setting the controls fires UpdateNumberingButtonsState
        /// against the previous baseline, so the baseline is replaced and Apply forced off only
        /// after every control is set. A null or unknown format selects the first item.
        /// </summary>
        private void LoadNumberingSettings()
        {
            var document = _pdfViewer?.GetDocument();
            if (document == null) return;
            
            var settings = document.Metadata.PageNumbering;
            if (settings == null)
            {
                settings = new PageNumberingSettings();
                document.Metadata.PageNumbering = settings;
            }
            
            _chkEnableNumbering.Checked = settings.Enabled;
            int formatIndex = _cmbFormat.Items.IndexOf(settings.Format ?? "Страница {0}");
            _cmbFormat.SelectedIndex = formatIndex >= 0 ? formatIndex : 0;
            _rbTop.Checked = (settings.VerticalPosition == VerticalPosition.Top);
            _rbBottom.Checked = !_rbTop.Checked;
            // If Alignment is none of the three, no button is checked, and
            // GetCurrentNumberingSettings then reads the group as Center.
            _rbLeft.Checked = (settings.Alignment == TextAlignment.Left);
            _rbCenter.Checked = (settings.Alignment == TextAlignment.Center);
            _rbRight.Checked = (settings.Alignment == TextAlignment.Right);
            
            _originalNumberingSettings = settings.Clone();
            _btnNumberingApply.Enabled = false;
            _grpNumbering.Enabled = true;
        }
        
        /// <summary>
        /// Compares only the four fields the panel edits; with no baseline yet, Apply is simply
        /// enabled.
        /// </summary>
        private void UpdateNumberingButtonsState()
        {
            if (_pdfViewer?.GetDocument() == null) return;
            if (_originalNumberingSettings == null)
            {
                _btnNumberingApply.Enabled = true;
                return;
            }
            
            bool hasChanges = false;
            var current = GetCurrentNumberingSettings();
            
            hasChanges |= _originalNumberingSettings.Enabled != current.Enabled;
            hasChanges |= _originalNumberingSettings.Format != current.Format;
            hasChanges |= _originalNumberingSettings.VerticalPosition != current.VerticalPosition;
            hasChanges |= _originalNumberingSettings.Alignment != current.Alignment;
            
            _btnNumberingApply.Enabled = hasChanges;
        }
        
        /// <summary>
        /// Left takes precedence over Right, and Center is the fallback. Font size, font name,
        /// color and background are fixed here, so applying replaces whatever values the metadata
        /// held for them.
        /// </summary>
        private PageNumberingSettings GetCurrentNumberingSettings()
        {
            return new PageNumberingSettings
            {
                Enabled = _chkEnableNumbering.Checked,
                Format = _cmbFormat.SelectedItem?.ToString() ?? "Страница {0}",
                VerticalPosition = _rbTop.Checked ? VerticalPosition.Top : VerticalPosition.Bottom,
                Alignment = _rbLeft.Checked ? TextAlignment.Left :
                            _rbRight.Checked ? TextAlignment.Right : TextAlignment.Center,
                FontSize = 12f,
                FontName = "Arial",
                Color = Color.Black,
                UseBackground = false,
                BackgroundColor = Color.Transparent
            };
        }
        
        /// <summary>
        /// The block is written to the metadata and saved through Metadata.Save to the document's
        /// FilePath, not through SaveAllPageLayouts, and no undo action is recorded. Thumbnails are
        /// notified too, since, as the confirmation text says, numbering covers all pages.
        /// </summary>
        private void ApplyNumberingSettings()
        {
            var document = _pdfViewer?.GetDocument();
            if (document == null) return;
            
            var settings = GetCurrentNumberingSettings();
            document.Metadata.PageNumbering = settings;
            document.Metadata.Save(document.FilePath);
            
            _originalNumberingSettings = settings.Clone();
            _btnNumberingApply.Enabled = false;
            
            _pdfViewer.SetModified(true);
            _pdfViewer.RefreshPage();
            _pdfViewer.NotifyThumbnailsChanged();
            
            Forms.CustomMessageBox.Show("Нумерация применена ко всем страницам", "Успех",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        #endregion
    }
}
