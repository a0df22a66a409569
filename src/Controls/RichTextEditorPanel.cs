/*
 * Edits text annotations for the PDF viewer passed to the constructor. For a new text it builds a
 * TextSettings and raises ApplyFormatting; after EnterEditMode it writes control changes straight
 * into the annotation being edited and re-renders the page. Control handlers share one pattern:
 * repaint the preview, stop if the SuppressApply counter is raised, otherwise format the
 * RichTextBox selection, re-read fragments and push panel-wide values to the annotation.
 * Programmatic loads (ResetToDefaults, LoadSettings, EnterEditMode, PrepareForNewText, selection
 * sync) run inside SuppressApplyScope so filling controls does not write back. _editingAnnotation
 * and _originalSnapshot are set together on entering edit mode and cleared together by apply,
 * delete and reset, and each of these three ends in SetEditMode(false) and EditCompleted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelsaTor.Forms;
using PelsaTor.Models;
using PelsaTor.Properties;
using PelsaTor.Services;

namespace PelsaTor.Controls
{
    public class RichTextEditorPanel : Panel
    {
        /// <summary>
        /// Three preset colors shared by the text, border and background rows; each preset button
        /// stores its color in Tag, which both the click handlers and UpdatePresetSelection read
        /// back.
        /// </summary>
        private readonly Color[] _presetColors = new[]
        {
            Color.FromArgb(128, 128, 128),
            Color.FromArgb(0, 0, 0),
            Color.FromArgb(212, 12, 12)
        };

        private PictureBox _previewPictureBox;
        private Panel _textContainer;
        private RichTextBox _txtEditText;
        private GroupBox _grpFont;
        private ComboBox _cmbFont;
        private NumericUpDown _numSize;
        private CheckBox _chkBold;
        private CheckBox _chkItalic;
        private CheckBox _chkUnderline;
        private Panel _colorPanel;
        private NumericUpDown _numCharSpacing;
        private NumericUpDown _numLineSpacing;
        private RadioButton _rbLeft;
        private RadioButton _rbCenter;
        private RadioButton _rbRight;
        /// <summary>
        /// Text color written to the annotation or TextSettings; kept in a field because the custom
        /// dialog can produce a color that no preset button holds.
        /// </summary>
        private Color _selectedColor = Color.Black;

        private GroupBox _borderGroup;
        private Panel _borderColorPanel;
        /// <summary>
        /// Border width and the four side flags mirror their controls. Change handlers copy control
        /// values into these fields, and ShowGroup and LoadSettings copy them back, so the preview
        /// painter reads the fields rather than controls on a possibly hidden tab.
        /// </summary>
        private decimal _borderWidth = 0;
        private bool _borderTop = false;
        private bool _borderBottom = false;
        private bool _borderLeft = false;
        private bool _borderRight = false;
        private NumericUpDown _numBorderWidth;
        private CheckBox _chkBorderTop;
        private CheckBox _chkBorderBottom;
        private CheckBox _chkBorderLeft;
        private CheckBox _chkBorderRight;

        private Panel _backgroundColorPanel;
        private CheckBox _chkUseBackground;
        private Color _selectedBorderColor = Color.Black;
        /// <summary>
        /// Transparent means no background in the preview, which paints a fill only when the
        /// checkbox is on and this color is not Transparent.
        /// </summary>
        private Color _selectedBackgroundColor = Color.Transparent;

        private GroupBox _idGroup;
        private TreeView _tvAnnotations;
        private Label _lblSelectedAnchor;
        /// <summary>
        /// Id of the annotation chosen as link target, copied to LinkDestination on apply; null
        /// means no anchor.
        /// </summary>
        private string _selectedAnchorId = null;
        /// <summary>
        /// Text and image annotations cached by the last LoadAnnotationsList; GetAnchorDisplayText
        /// looks ids up here, so its label reflects the list as of that load.
        /// </summary>
        private List<Annotation> _allAnnotations;

        private GroupBox _settingsGroup;
        private CheckBox _chkAutoWrap;
        private CheckBox _chkNumbering;

        private GroupBox _activeGroup;
        private Button _btnBack;
        private Button _btnForward;
        private Button _btnUp;
        private Button _btnSettings;
        private Button _btnApply;
        private Button _btnDelete;
        private Button _btnReset;
        private ToolTip _toolTip;

        private PdfViewer _pdfViewer;
        /// <summary>
        /// Annotation under edit; null means the panel is in new-text mode, and every method that
        /// writes to the page checks it first.
        /// </summary>
        private Annotation _editingAnnotation = null;
        /// <summary>
        /// Detached copy taken by EnterEditMode; BtnReset_Click writes it back to undo the live
        /// edits made since.
        /// </summary>
        private Annotation _originalSnapshot = null;

        /// <summary>
        /// Set while code replaces the editor's text, so TxtEditText_TextChanged and
        /// RefreshFragmentsFromEditor ignore that change instead of treating it as typing.
        /// </summary>
        private bool _isTextChangingProgrammatically = false;
        /// <summary>
        /// Re-entry guard for the mutual exclusion of the auto-wrap and numbering boxes;
        /// CheckboxSyncScope also raises it while controls are being loaded.
        /// </summary>
        private bool _suppressCheckboxSync = false;

        /// <summary>
        /// Nesting depth of SuppressApplyScope; any value above zero stops handlers from writing to
        /// the page.
        /// </summary>
        private int _suppressApplyCounter = 0;
        /// <summary>
        /// Alignment chosen by the radio buttons; painting and applying read this value rather than
        /// the buttons.
        /// </summary>
        private TextAlignment _currentAlignment;
        /// <summary>
        /// Font currently owned by the RichTextBox as its base font; replaced and disposed only
        /// through SetBaseEditorFont and Dispose.
        /// </summary>
        private Font _baseEditorFont;

        /// <summary>
        /// Points per screen pixel: 72 divided by the viewer's screen DPI, with 96 used when the
        /// DPI is missing or not positive, so 96 DPI gives 0.75 and 144 DPI gives 0.5.
        /// </summary>
        private float DisplayScale
        {
            get
            {
                float screenDpi = _pdfViewer?.GetSettings()?.GetScreenDPI() ?? 96f;
                if (screenDpi <= 0) screenDpi = 96f;
                return 72f / screenDpi;
            }
        }

        /// <summary>
        /// Raised with a filled TextSettings when a new text is applied; the subscriber places it
        /// on the page.
        /// </summary>
        public event EventHandler<TextSettings> ApplyFormatting;
        /// <summary>
        /// Raised when apply of an edited annotation, delete or reset ends an editing session,
        /// after the panel has left edit mode.
        /// </summary>
        public event EventHandler EditCompleted;

        private bool SuppressApply => _suppressApplyCounter > 0;

        /// <summary>
        /// Counter-based so scopes nest: with two open scopes the counter is 2, closing the inner
        /// one leaves 1 and handlers stay suppressed until the outer one closes. The decrement
        /// never goes below zero, and DisposableAction runs it at most once per scope.
        /// </summary>
        private IDisposable SuppressApplyScope()
        {
            _suppressApplyCounter++;
            return new DisposableAction(() =>
            {
                if (_suppressApplyCounter > 0) _suppressApplyCounter--;
            });
        }

        private float GetZoom()
        {
            // A missing viewer or a non-positive zoom counts as 1, so the size conversions never
            // divide by zero or flip sign.
            float zoom = _pdfViewer?.GetZoom() ?? 1f;
            return zoom <= 0 ? 1f : zoom;
        }
        /// <summary>
        /// Logical size times zoom times DisplayScale: 12 at zoom 1.5 and 96 DPI gives 12 × 1.5 ×
        /// 0.75 = 13.5.
        /// </summary>
        private float GetDisplayFontSize(float pdfSize)
        {
            return pdfSize * GetZoom() * DisplayScale;
        }

        /// <summary>
        /// Inverse of GetDisplayFontSize: 13.5 at zoom 1.5 and 96 DPI gives 13.5 / 1.5 / 0.75 = 12,
        /// so a run's font size maps back to the value shown in the size box.
        /// </summary>
        private float GetLogicalFontSize(float displaySize)
        {
            return displaySize / GetZoom() / DisplayScale;
        }

        /// <summary>
        /// The new font is stored and assigned before the old one is disposed, so the box never
        /// holds a disposed font; the panel takes ownership of each font passed in.
        /// </summary>
        private void SetBaseEditorFont(Font font)
        {
            var old = _baseEditorFont;
            _baseEditorFont = font;
            if (_txtEditText != null) _txtEditText.Font = font;
            old?.Dispose();
        }

        /// <summary>
        /// Sets Fragments on TextSettings through reflection, only when such a writable property
        /// exists; a missing property is a no-op and any failure while setting, such as a type
        /// mismatch, is swallowed.
        /// </summary>
        private static void TrySetFragments(TextSettings settings, object fragments)
        {
            if (settings == null || fragments == null) return;
            try
            {
                var type = typeof(TextSettings);
                var prop = type.GetProperty("Fragments");
                if (prop != null && prop.CanWrite)
                    prop.SetValue(settings, fragments);
            }
            catch 
            { 
                // Если свойство Fragments не поддерживается — игнорируем (обратная совместимость)
            }
        }

        public RichTextEditorPanel(PdfViewer pdfViewer)
        {
            // A viewer is required; since SetViewer ignores null, _pdfViewer stays non-null for
            // the panel's whole life.
            _pdfViewer = pdfViewer ?? throw new ArgumentNullException(nameof(pdfViewer));
            InitializeComponent();
            SetupEvents();

            // Defaults are loaded under suppression so their change events repaint but do not
            // reach the viewer.
            using (SuppressApplyScope())
            {
                ResetToDefaults();
            }

            // The font list and preview wait for a window handle; without one, the work is queued
            // with BeginInvoke from HandleCreated, which needs the handle that exists by then.
            if (IsHandleCreated)
            {
                LoadFonts();
                UpdatePreview();
            }
            else
            {
                HandleCreated += (s, e) =>
                {
                    BeginInvoke((Action)(() =>
                    {
                        LoadFonts();
                        UpdatePreview();
                    }));
                };
            }
        }

        /// <summary>
        /// Releases the tooltip and the base editor font, which the panel holds directly, before
        /// the base class disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _toolTip?.Dispose();
                _toolTip = null;
                _baseEditorFont?.Dispose();
                _baseEditorFont = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>Инициализация всех элементов интерфейса</summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(60, 60, 60);
            Padding = new Padding(10);
            AutoScroll = false;
            BorderStyle = BorderStyle.None;

            int y = 10;
            _toolTip = new ToolTip();

            // Заголовок
            Label lblTitle = new Label
            {
                Text = "РЕДАКТОР ТЕКСТА",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(260, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(lblTitle);
            y += 35;

            // ── Предварительный просмотр ──────────────────────────────────────
            GroupBox grpPreview = new GroupBox
            {
                Text = "Предварительный просмотр",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 190),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _previewPictureBox = new PictureBox
            {
                Location = new Point(0, 0),
                Size = new Size(276, 165),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            _previewPictureBox.Paint += PreviewPictureBox_Paint;

            _txtEditText = new RichTextBox
            {
                Multiline = true,
                WordWrap = false,
                ScrollBars = RichTextBoxScrollBars.Both,
                BackColor = Color.White,
                Visible = false,
                Location = new Point(0, 0),
                Size = new Size(276, 165),
                Font = new Font("Arial", 12, FontStyle.Regular)
            };

            _textContainer = new Panel
            {
                Location = new Point(2, 20),
                Size = new Size(276, 165),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            _textContainer.Controls.Add(_previewPictureBox);
            _textContainer.Controls.Add(_txtEditText);
            grpPreview.Controls.Add(_textContainer);
            Controls.Add(grpPreview);
            y += 195;

            // ── Группа: Настройки шрифта ──
            _grpFont = new GroupBox
            {
                Text = "Настройки шрифта",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 275),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            Label lblFont = new Label
            {
                Text = "Шрифт:",
                ForeColor = Color.White,
                Location = new Point(10, 20),
                Size = new Size(50, 20),
                Font = new Font("Segoe UI", 8)
            };
            _cmbFont = new ComboBox
            {
                Location = new Point(65, 18),
                Size = new Size(190, 21),
                DropDownStyle = ComboBoxStyle.DropDownList
            };

            Label lblSize = new Label
            {
                Text = "Размер:",
                ForeColor = Color.White,
                Location = new Point(10, 45),
                Size = new Size(50, 20),
                Font = new Font("Segoe UI", 8)
            };
            _numSize = new NumericUpDown
            {
                Location = new Point(65, 48),
                Size = new Size(60, 20),
                Minimum = 8,
                Maximum = 72,
                Value = 12
            };

            FlowLayoutPanel styleFlow = new FlowLayoutPanel
            {
                Location = new Point(10, 75),
                Size = new Size(275, 25),
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.Transparent
            };
            _chkBold = new CheckBox { Text = "Жирный", ForeColor = Color.White, AutoSize = true };
            _chkItalic = new CheckBox { Text = "Курсив", ForeColor = Color.White, AutoSize = true };
            _chkUnderline = new CheckBox { Text = "Подчерк", ForeColor = Color.White, AutoSize = true };
            styleFlow.Controls.AddRange(new Control[] { _chkBold, _chkItalic, _chkUnderline });

            _grpFont.Controls.AddRange(new Control[] { lblFont, _cmbFont, lblSize, _numSize, styleFlow });

            Panel separator1 = new Panel
            {
                BackColor = Color.LightGray,
                Location = new Point(20, 105),
                Size = new Size(240, 1)
            };
            _grpFont.Controls.Add(separator1);

            Label lblCharSpacing = new Label
            {
                Text = "Интервал знаков:",
                ForeColor = Color.White,
                Location = new Point(10, 115),
                Size = new Size(150, 20),
                Font = new Font("Segoe UI", 8)
            };
            _numCharSpacing = new NumericUpDown
            {
                Location = new Point(190, 115),
                Size = new Size(70, 20),
                Minimum = 0,
                Maximum = 20,
                DecimalPlaces = 1,
                Increment = 0.5m,
                Value = 0,
                BackColor = Color.White
            };
            _grpFont.Controls.Add(lblCharSpacing);
            _grpFont.Controls.Add(_numCharSpacing);

            Label lblLineSpacing = new Label
            {
                Text = "Интервал строк:",
                ForeColor = Color.White,
                Location = new Point(10, 145),
                Size = new Size(150, 20),
                Font = new Font("Segoe UI", 8)
            };
            _numLineSpacing = new NumericUpDown
            {
                Location = new Point(190, 145),
                Size = new Size(70, 20),
                Minimum = 80,
                Maximum = 300,
                DecimalPlaces = 1,
                Increment = 5,
                Value = 120,
                BackColor = Color.White
            };
            _grpFont.Controls.Add(lblLineSpacing);
            _grpFont.Controls.Add(_numLineSpacing);

            Panel separator3 = new Panel
            {
                BackColor = Color.LightGray,
                Location = new Point(20, 175),
                Size = new Size(240, 1)
            };
            _grpFont.Controls.Add(separator3);

            Label lblColor = new Label
            {
                Text = "Цвет текста:",
                ForeColor = Color.White,
                Location = new Point(10, 185),
                Size = new Size(100, 20),
                Font = new Font("Segoe UI", 8)
            };
            _colorPanel = new Panel
            {
                Location = new Point(120, 180),
                Size = new Size(150, 40),
                BackColor = Color.Transparent
            };

            int xPos = 5;
            for (int i = 0; i < _presetColors.Length; i++)
            {
                _colorPanel.Controls.Add(CreateColorButton(_presetColors[i], xPos, i));
                xPos += 30;
            }
            _colorPanel.Controls.Add(CreateOtherColorButton(xPos + 20, BtnOtherColor_Click));
            _grpFont.Controls.Add(lblColor);
            _grpFont.Controls.Add(_colorPanel);

            // ──────── Группа: Выравнивание ──
            GroupBox grpAlignment = new GroupBox
            {
                Text = "Выравнивание",
                ForeColor = Color.White,
                Location = new Point(10, 215),
                Size = new Size(260, 50),
                Font = new Font("Segoe UI", 8, FontStyle.Bold)
            };
            _rbLeft = new RadioButton { Text = "Слева", Location = new Point(10, 20), AutoSize = true, ForeColor = Color.White, Checked = true };
            _rbCenter = new RadioButton { Text = "Центр", Location = new Point(80, 20), AutoSize = true, ForeColor = Color.White };
            _rbRight = new RadioButton { Text = "Справа", Location = new Point(150, 20), AutoSize = true, ForeColor = Color.White };
            grpAlignment.Controls.AddRange(new Control[] { _rbLeft, _rbCenter, _rbRight });
            _grpFont.Controls.Add(grpAlignment);

            Controls.Add(_grpFont);

            // ── Группа: Рамка и Фон ────────────────────────────────────
            _borderGroup = new GroupBox
            {
                Text = "Дополнительные настройки",
                ForeColor = Color.White,
                Location = new Point(10, _grpFont.Location.Y),
                Size = new Size(280, 275),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Visible = false
            };
            Label lblBorderTitle = new Label
            {
                Text = "Рамка — Цвет и Толщина:",
                ForeColor = Color.White,
                Location = new Point(10, 20),
                Size = new Size(260, 20),
                Font = new Font("Segoe UI", 8)
            };
            _borderGroup.Controls.Add(lblBorderTitle);

            _borderColorPanel = new Panel
            {
                Location = new Point(10, 40),
                Size = new Size(160, 40),
                BackColor = Color.Transparent
            };
            int xBorderPos = 5;
            for (int i = 0; i < _presetColors.Length; i++)
            {
                _borderColorPanel.Controls.Add(CreateBorderColorButton(_presetColors[i], xBorderPos, i));
                xBorderPos += 30;
            }
            _borderColorPanel.Controls.Add(CreateOtherColorButton(xBorderPos + 20, BorderOtherColor_Click));
            _borderGroup.Controls.Add(_borderColorPanel);

            Label lblWidthUnit = new Label
            {
                Text = "Px:",
                ForeColor = Color.White,
                Location = new Point(170, 50),
                Size = new Size(30, 20),
                Font = new Font("Segoe UI", 11)
            };
            _numBorderWidth = new NumericUpDown
            {
                Location = new Point(200, 48),
                Size = new Size(60, 20),
                Minimum = 0,
                Maximum = 10,
                Value = _borderWidth,
                BackColor = Color.White
            };
            _borderGroup.Controls.Add(lblWidthUnit);
            _borderGroup.Controls.Add(_numBorderWidth);

            Label lblSides = new Label
            {
                Text = "Стороны рамки:",
                ForeColor = Color.White,
                Location = new Point(10, 80),
                Size = new Size(260, 20),
                Font = new Font("Segoe UI", 8)
            };
            _borderGroup.Controls.Add(lblSides);
            _chkBorderTop = new CheckBox { Text = "С верху", ForeColor = Color.White, Location = new Point(10, 100), Size = new Size(70, 20), FlatStyle = FlatStyle.Flat };
            _chkBorderBottom = new CheckBox { Text = "С низу", ForeColor = Color.White, Location = new Point(80, 100), Size = new Size(65, 20), FlatStyle = FlatStyle.Flat };
            _chkBorderLeft = new CheckBox { Text = "С лева", ForeColor = Color.White, Location = new Point(145, 100), Size = new Size(65, 20), FlatStyle = FlatStyle.Flat };
            _chkBorderRight = new CheckBox { Text = "С права", ForeColor = Color.White, Location = new Point(210, 100), Size = new Size(68, 20), FlatStyle = FlatStyle.Flat };
            _borderGroup.Controls.AddRange(new Control[] { _chkBorderTop, _chkBorderBottom, _chkBorderLeft, _chkBorderRight });

            Panel separatorBorder = new Panel
            {
                BackColor = Color.LightGray,
                Location = new Point(20, 125),
                Size = new Size(240, 1)
            };
            _borderGroup.Controls.Add(separatorBorder);

            Label lblBackgroundTitle = new Label
            {
                Text = "Цвет Фона:",
                ForeColor = Color.White,
                Location = new Point(10, 130),
                Size = new Size(100, 20),
                Font = new Font("Segoe UI", 8)
            };
            _borderGroup.Controls.Add(lblBackgroundTitle);

            _backgroundColorPanel = new Panel
            {
                Location = new Point(10, 145),
                Size = new Size(250, 35),
                BackColor = Color.Transparent
            };
            int xBgPos = 5;
            for (int i = 0; i < _presetColors.Length; i++)
            {
                _backgroundColorPanel.Controls.Add(CreateBackgroundColorButton(_presetColors[i], xBgPos, i));
                xBgPos += 30;
            }
            _backgroundColorPanel.Controls.Add(CreateOtherColorButton(xBgPos + 20, BackgroundOtherColor_Click));
            _borderGroup.Controls.Add(_backgroundColorPanel);

            _chkUseBackground = new CheckBox
            {
                Text = "Использовать фон",
                ForeColor = Color.White,
                Location = new Point(10, 180),
                Size = new Size(130, 20),
                FlatStyle = FlatStyle.Flat
            };
            _borderGroup.Controls.Add(_chkUseBackground);

            Panel separator2 = new Panel
            {
                BackColor = Color.LightGray,
                Location = new Point(20, 205),
                Size = new Size(240, 1)
            };
            _borderGroup.Controls.Add(separator2);
            Controls.Add(_borderGroup);

            // ── Группа: ID и якоря ──────────────────────────────────────
            _idGroup = new GroupBox
            {
                Text = "Нумерация и якоря",
                ForeColor = Color.White,
                Location = new Point(10, _grpFont.Location.Y),
                Size = new Size(280, 275),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Visible = false
            };
            _lblSelectedAnchor = new Label
            {
                Text = "Якорь: не выбран",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8),
                BackColor = Color.Transparent,
                Location = new Point(10, 15),
                Size = new Size(260, 30)
            };
            _idGroup.Controls.Add(_lblSelectedAnchor);
            Controls.Add(_idGroup);

            // ── Группа: Настройки программы ─────────────────────────
            _settingsGroup = new GroupBox
            {
                Text = "Настройки программы",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, _grpFont.Location.Y),
                Size = new Size(280, 275),
                Visible = false
            };

            int yS = 15;
            _chkAutoWrap = new CheckBox
            {
                Text = "Автоматический перенос строки",
                Location = new Point(10, yS),
                Size = new Size(260, 25),
                ForeColor = Color.White
            };
            _settingsGroup.Controls.Add(_chkAutoWrap);
            yS += 25;

            Label lblAutoWrapDesc = new Label
            {
                Text = "При отключении автоматического переноса,\nстроки переносятся только по клавише Enter,\nтекст может выйти за границы страницы.\nВы сами задаете интервалы.",
                Location = new Point(10, yS),
                AutoSize = true,
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 8, FontStyle.Italic)
            };
            _settingsGroup.Controls.Add(lblAutoWrapDesc);
            yS += lblAutoWrapDesc.Height + 5;

            Panel sepS = new Panel
            {
                BackColor = Color.LightGray,
                Location = new Point(10, yS),
                Size = new Size(260, 1)
            };
            _settingsGroup.Controls.Add(sepS);
            yS += 2;

            _chkNumbering = new CheckBox
            {
                Text = "Нумерация абзацев",
                Location = new Point(10, yS),
                Size = new Size(260, 25),
                ForeColor = Color.White
            };
            _settingsGroup.Controls.Add(_chkNumbering);
            yS += 25;

            Label lblNumberingDesc = new Label
            {
                Text = "Включив опцию, при нажатие на Shift+Enter\nнаписание текста перейдет на новую строку,\nбудет автоматически добавлен номер абзаца.",
                Location = new Point(10, yS),
                AutoSize = true,
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 8, FontStyle.Italic)
            };
            _settingsGroup.Controls.Add(lblNumberingDesc);
            yS += lblNumberingDesc.Height + 5;

            Panel sepS2 = new Panel
            {
                BackColor = Color.LightGray,
                Location = new Point(10, yS),
                Size = new Size(260, 1)
            };
            _settingsGroup.Controls.Add(sepS2);

            Controls.Add(_settingsGroup);
            y += 280;

            // ── Группа: Настройки (кнопки-вкладки) ─────────────────
            _activeGroup = new GroupBox
            {
                Text = "Настройки",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(280, 55),
                BackColor = Color.Transparent
            };

            _btnBack = CreateIconButton("format_font", "Настройки шрифта");
            _btnBack.Click += (s, e) => ShowGroup(_grpFont);

            _btnForward = CreateIconButton("cog", "Настройки фона и рамки");
            _btnForward.Click += (s, e) => ShowGroup(_borderGroup);

            _btnUp = CreateIconButton("anchor", "Нумерация и Якоря");
            _btnUp.Click += (s, e) => ShowGroup(_idGroup);

            _btnSettings = CreateIconButton("settings", "Настройки программы");
            _btnSettings.Click += (s, e) => ShowGroup(_settingsGroup);

            int xPos2 = 10;
            int yPos2 = 15;
            _btnBack.Location = new Point(xPos2, yPos2);
            xPos2 += 45;
            _btnForward.Location = new Point(xPos2, yPos2);
            xPos2 += 45;
            _btnUp.Location = new Point(xPos2, yPos2);
            xPos2 += 45;
            _btnSettings.Location = new Point(xPos2, yPos2);
            _activeGroup.Controls.AddRange(new Control[] { _btnBack, _btnForward, _btnUp, _btnSettings });
            Controls.Add(_activeGroup);
            y += _activeGroup.Height + 10;
            _btnApply = new Button
            {
                Text = "Применить и вставить текст",
                Location = new Point(10, y),
                Size = new Size(280, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            _btnApply.Click += BtnApply_Click;
            Controls.Add(_btnApply);
            y += 40;

            _btnDelete = new Button
            {
                Text = "Удалить",
                Location = new Point(10, y),
                Size = new Size(135, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Visible = false
            };
            _btnDelete.Click += BtnDelete_Click;
            Controls.Add(_btnDelete);

            _btnReset = new Button
            {
                Text = "Сброс",
                Location = new Point(155, y),
                Size = new Size(135, 30),
                BackColor = Color.FromArgb(80, 80, 80),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Visible = false
            };
            _btnReset.Click += BtnReset_Click;
            Controls.Add(_btnReset);

            y += 45;
            ShowGroup(_grpFont);
            MinimumSize = new Size(300, y + 10);
            LoadAnnotationsList();

            _txtEditText.TextChanged += TxtEditText_TextChanged;

            _pdfViewer?.SetTextExportMode(true);
            ResumeLayout(false);
        }

        // ── Фабрики UI-элементов ─────────────────────────────────────

        private Button CreateOtherColorButton(int x, EventHandler onClick)
        {
            // Builds the palette button that opens the custom color dialog; its Tag is the string
            // "other", so the loops that look for Color tags skip it and it never shows a
            // selection border. Without the Palette_min image it falls back to a text caption.
            Button btn = new Button
            {
                Location = new Point(x, 5),
                Size = new Size(25, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 60, 60)
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.Tag = "other";

            Bitmap img = Resources.Palette_min;
            if (img != null)
            {
                btn.Image = img;
                btn.ImageAlign = ContentAlignment.MiddleCenter;
            }
            else
            {
                btn.Text = "...";
                btn.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            }
            btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Tab button whose icon is looked up by resource name; if no Bitmap is found the button
        /// stays blank with only its tooltip. The caller sets Location and Click.
        /// </summary>
        private Button CreateIconButton(string resourceName, string tooltip)
        {
            Button btn = new Button
            {
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 60, 60),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Width = 35,
                Height = 35,
                Text = ""
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(70, 70, 70);
            _toolTip.SetToolTip(btn, tooltip);

            object resObj = Resources.ResourceManager.GetObject(resourceName);
            if (resObj is Bitmap iconBitmap)
            {
                btn.Image = iconBitmap;
                btn.ImageAlign = ContentAlignment.MiddleCenter;
            }

            return btn;
        }

        // ── Переключение вкладок ─────────────────────────────────────

        private void ShowGroup(GroupBox groupToShow)
        {
            // All four groups sit at the same location, so hiding the other three and showing one
            // acts as tab switching.
            _grpFont.Visible = false;
            _borderGroup.Visible = false;
            _idGroup.Visible = false;
            _settingsGroup.Visible = false;
            groupToShow.Visible = true;

            // The border tab is refreshed from the fields when shown. These writes are not inside
            // SuppressApplyScope, so a value that differs from its control raises the normal
            // change handler.
            if (groupToShow == _borderGroup)
            {
                _numBorderWidth.Value = Clamp(_borderWidth, _numBorderWidth.Minimum, _numBorderWidth.Maximum);
                UpdatePresetSelection(_borderColorPanel, _selectedBorderColor);
                UpdatePresetSelection(_backgroundColorPanel, _selectedBackgroundColor);
                _chkBorderTop.Checked = _borderTop;
                _chkBorderBottom.Checked = _borderBottom;
                _chkBorderLeft.Checked = _borderLeft;
                _chkBorderRight.Checked = _borderRight;
            }
            else if (groupToShow == _idGroup)
            {
                // The anchor tab rebuilds its tree each time it is shown so annotations added
                // since appear.
                LoadAnnotationsList();
            }
        }

        /// <summary>
        /// Limits a value to [min, max]: 100 with 8..72 gives 72 and 5 gives 8. NumericUpDown
        /// throws when Value is set outside its range, which is why loaded values pass through
        /// here.
        /// </summary>
        private static decimal Clamp(decimal value, decimal min, decimal max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        // ── Генераторы цветовых кнопок ───────────────────────────────

        private Button CreateColorButton(Color color, int xPosition, int index)
        {
            // Tag carries the color for the click handler and for selection matching; Name holds
            // the preset index.
            Button btn = new Button
            {
                Location = new Point(xPosition, 5),
                Size = new Size(25, 25),
                BackColor = color,
                FlatStyle = FlatStyle.Flat,
                Tag = color,
                Name = $"colorButton_{index}",
                FlatAppearance = { BorderColor = Color.FromArgb(100, 100, 100), BorderSize = 1 }
            };
            btn.Click += BtnPresetColor_Click;
            return btn;
        }

        private Button CreateBorderColorButton(Color color, int xPosition, int index)
        {
            // Same layout as the text presets, but wired to the border color handler.
            Button btn = new Button
            {
                Location = new Point(xPosition, 5),
                Size = new Size(25, 25),
                BackColor = color,
                FlatStyle = FlatStyle.Flat,
                Tag = color,
                Name = $"borderColorButton_{index}",
                FlatAppearance = { BorderColor = Color.FromArgb(100, 100, 100), BorderSize = 1 }
            };
            btn.Click += BorderPresetColor_Click;
            return btn;
        }

        private Button CreateBackgroundColorButton(Color color, int xPosition, int index)
        {
            // Same layout as the text presets, but wired to the background color handler.
            Button btn = new Button
            {
                Location = new Point(xPosition, 5),
                Size = new Size(25, 25),
                BackColor = color,
                FlatStyle = FlatStyle.Flat,
                Tag = color,
                Name = $"backgroundColorButton_{index}",
                FlatAppearance = { BorderColor = Color.FromArgb(100, 100, 100), BorderSize = 1 }
            };
            btn.Click += BackgroundPresetColor_Click;
            return btn;
        }

        /// <summary>
        /// Marks in red the preset whose color equals the target and grays the rest; a custom color
        /// matches none. == on Color also compares how the color was built, so a named color such
        /// as Color.Black does not match a preset made with FromArgb(0, 0, 0).
        /// </summary>
        private void UpdatePresetSelection(Panel panel, Color targetColor)
        {
            foreach (Control ctrl in panel.Controls)
            {
                if (ctrl is Button btn && btn.Tag is Color btnColor)
                {
                    btn.FlatAppearance.BorderSize = 1;
                    btn.FlatAppearance.BorderColor = (btnColor == targetColor)
                        ? Color.Red : Color.FromArgb(100, 100, 100);
                }
            }
        }

        /// <summary>
        /// Marks the clicked button directly instead of matching by color, after graying every
        /// Color-tagged button in the panel.
        /// </summary>
        private void UpdateColorPanelBorders(Panel panel, Button selectedBtn)
        {
            foreach (Control control in panel.Controls)
            {
                if (control is Button btn && btn.Tag is Color)
                {
                    btn.FlatAppearance.BorderSize = 1;
                    btn.FlatAppearance.BorderColor = Color.FromArgb(100, 100, 100);
                }
            }
            selectedBtn.FlatAppearance.BorderSize = 1;
            selectedBtn.FlatAppearance.BorderColor = Color.Red;
        }

        /// <summary>
        /// Grays every preset in the panel; used after a custom color is picked and on reset.
        /// </summary>
        private void ClearPanelBorders(Panel panel)
        {
            foreach (Control ctrl in panel.Controls)
            {
                if (ctrl is Button btn && btn.Tag is Color)
                {
                    btn.FlatAppearance.BorderSize = 1;
                    btn.FlatAppearance.BorderColor = Color.FromArgb(100, 100, 100);
                }
            }
        }

        // ── Обработчики цветовых кнопок ──────────────────────────────

        private void BtnPresetColor_Click(object sender, EventArgs e)
        {
            // With a selection, the color goes to the selected text as a run color; either way it
            // becomes the panel color. The order matters: the selection is recolored first so
            // RefreshFragmentsFromEditor captures it, and only then are the panel-wide values
            // written.
            if (sender is Button btn && btn.Tag is Color color)
            {
                _selectedColor = color;
                UpdateColorPanelBorders(_colorPanel, btn);

                if (_txtEditText.SelectionLength > 0)
                    ApplyColorToSelection(_selectedColor);

                RefreshFragmentsFromEditor();
                UpdatePreview();
                if (!SuppressApply) ApplyStyleToPageNoTextBox();
            }
        }

        private void BtnOtherColor_Click(object sender, EventArgs e)
        {
            // The dialog starts from the current color; cancelling leaves everything unchanged.
            using (CustomColorDialog customDialog = new CustomColorDialog(_selectedColor))
            {
                if (customDialog.ShowDialog(this) != DialogResult.OK) return;

                _selectedColor = customDialog.SelectedColor;
                // No preset stays highlighted because a custom color need not match any of them.
                ClearPanelBorders(_colorPanel);

                if (_txtEditText.SelectionLength > 0)
                    ApplyColorToSelection(_selectedColor);

                RefreshFragmentsFromEditor();
                UpdatePreview();
                if (!SuppressApply) ApplyStyleToPageNoTextBox();
            }
        }

        /// <summary>
        /// Border and background clicks call ApplyStyleToPage, which also restyles the editor when
        /// the annotation has no fragments.
        /// </summary>
        private void BorderPresetColor_Click(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.Tag is Color color)
            {
                _selectedBorderColor = color;
                UpdateColorPanelBorders(_borderColorPanel, btn);
                UpdatePreview();
                if (!SuppressApply) ApplyStyleToPage();
            }
        }

        private void BorderOtherColor_Click(object sender, EventArgs e)
        {
            using (CustomColorDialog customDialog = new CustomColorDialog(_selectedBorderColor))
            {
                if (customDialog.ShowDialog(this) != DialogResult.OK) return;

                _selectedBorderColor = customDialog.SelectedColor;
                ClearPanelBorders(_borderColorPanel);
                UpdatePreview();
                if (!SuppressApply) ApplyStyleToPage();
            }
        }

        private void BackgroundPresetColor_Click(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.Tag is Color color)
            {
                _selectedBackgroundColor = color;
                UpdateColorPanelBorders(_backgroundColorPanel, btn);
                UpdatePreview();
                if (!SuppressApply) ApplyStyleToPage();
            }
        }

        private void BackgroundOtherColor_Click(object sender, EventArgs e)
        {
            using (CustomColorDialog customDialog = new CustomColorDialog(_selectedBackgroundColor))
            {
                if (customDialog.ShowDialog(this) != DialogResult.OK) return;

                _selectedBackgroundColor = customDialog.SelectedColor;
                ClearPanelBorders(_backgroundColorPanel);
                UpdatePreview();
                if (!SuppressApply) ApplyStyleToPage();
            }
        }

        // ── События ─────────────────────────────────────────────────

        private void SetupEvents()
        {
            // Each style handler repaints the preview first, then stops under SuppressApply;
            // otherwise it formats the current selection, re-reads fragments from the editor and
            // writes the panel-wide values to the annotation.
            _cmbFont.SelectedIndexChanged += (s, e) =>
            {
                UpdatePreview();
                if (SuppressApply) return;

                // Without a selection only the panel-wide values change; with one, the selected
                // run gets the font and the display-scaled size.
                if (_txtEditText.SelectionLength > 0)
                    ApplyFontToSelection(_cmbFont.SelectedItem?.ToString() ?? "Arial", (float)_numSize.Value);

                RefreshFragmentsFromEditor();
                ApplyStyleToPageNoTextBox();
            };

            _numSize.ValueChanged += (s, e) =>
            {
                UpdatePreview();
                if (SuppressApply) return;

                if (_txtEditText.SelectionLength > 0)
                    ApplyFontToSelection(_cmbFont.SelectedItem?.ToString() ?? "Arial", (float)_numSize.Value);

                RefreshFragmentsFromEditor();
                ApplyStyleToPageNoTextBox();
            };

            _chkBold.CheckedChanged += (s, e) =>
            {
                UpdatePreview();
                if (SuppressApply) return;

                if (_txtEditText.SelectionLength > 0)
                    ApplyBoldToSelection(_chkBold.Checked);

                RefreshFragmentsFromEditor();
                ApplyStyleToPageNoTextBox();
            };

            _chkItalic.CheckedChanged += (s, e) =>
            {
                UpdatePreview();
                if (SuppressApply) return;

                if (_txtEditText.SelectionLength > 0)
                    ApplyItalicToSelection(_chkItalic.Checked);

                RefreshFragmentsFromEditor();
                ApplyStyleToPageNoTextBox();
            };


            _chkUnderline.CheckedChanged += (s, e) =>
            {
                UpdatePreview();
                if (SuppressApply) return;

                if (_txtEditText.SelectionLength > 0)
                    ApplyUnderlineToSelection(_chkUnderline.Checked);

                RefreshFragmentsFromEditor();
                ApplyStyleToPageNoTextBox();
            };

            // Radio buttons raise CheckedChanged on both the newly checked and the unchecked
            // button; OnAlignmentChanged ignores the unchecked one.
            _rbLeft.CheckedChanged += (s, e) => OnAlignmentChanged(_rbLeft, TextAlignment.Left);
            _rbCenter.CheckedChanged += (s, e) => OnAlignmentChanged(_rbCenter, TextAlignment.Center);
            _rbRight.CheckedChanged += (s, e) => OnAlignmentChanged(_rbRight, TextAlignment.Right);

            // Spacing, background and border changes have no per-selection form, so they go
            // through ApplyStyleToPage.
            _numCharSpacing.ValueChanged += (s, e) => 
            { 
                UpdatePreview(); 
                if (!SuppressApply) ApplyStyleToPage(); 
            };
            _numLineSpacing.ValueChanged += (s, e) => 
            { 
                UpdatePreview(); 
                if (!SuppressApply) ApplyStyleToPage(); 
            };
            _chkUseBackground.CheckedChanged += (s, e) => 
            { 
                UpdatePreview(); 
                if (!SuppressApply) ApplyStyleToPage(); 
            };
            _numBorderWidth.ValueChanged += (s, e) => 
            { 
                // The field is updated before the repaint because the preview reads the field, not
                // the control.
                _borderWidth = _numBorderWidth.Value; 
                UpdatePreview(); 
                if (!SuppressApply) ApplyStyleToPage(); 
            };
            _chkBorderTop.CheckedChanged += (s, e) => 
            { 
                _borderTop = _chkBorderTop.Checked; 
                UpdatePreview(); 
                if (!SuppressApply) ApplyStyleToPage(); 
            };
            _chkBorderBottom.CheckedChanged += (s, e) => 
            { 
                _borderBottom = _chkBorderBottom.Checked; 
                UpdatePreview(); 
                if (!SuppressApply) ApplyStyleToPage(); 
            };
            _chkBorderLeft.CheckedChanged += (s, e) => 
            { 
                _borderLeft = _chkBorderLeft.Checked; 
                UpdatePreview(); 
                if (!SuppressApply) ApplyStyleToPage(); 
            };
            _chkBorderRight.CheckedChanged += (s, e) => 
            { 
                _borderRight = _chkBorderRight.Checked; 
                UpdatePreview(); 
                if (!SuppressApply) ApplyStyleToPage(); 
            };
            // Both wrap boxes share one handler that keeps them from being on together.
            _chkAutoWrap.CheckedChanged += (s, e) => OnWrapModeChanged();
            _chkNumbering.CheckedChanged += (s, e) => OnWrapModeChanged();
            _txtEditText.SelectionChanged += TxtEditText_SelectionChanged;
        }

        /// <summary>
        /// Acts only for the button that became checked. While the editor is visible, a selection
        /// gets the alignment; with no selection the whole text does, then the caret moves to the
        /// end so the selection is empty again. Errors from the RichTextBox are swallowed and the
        /// preview and page are still updated.
        /// </summary>
        private void OnAlignmentChanged(RadioButton rb, TextAlignment alignment)
        {
            if (!rb.Checked) return;
            _currentAlignment = alignment;

            if (_txtEditText != null && _txtEditText.Visible)
            {
                var prev = _txtEditText.SelectionAlignment;
                try
                {
                    if (_txtEditText.SelectionLength > 0)
                    {
                        _txtEditText.SelectionAlignment = ToHorizontalAlignment(alignment);
                    }
                    else
                    {
                        // Без выделения применяем ко всему тексту без сдвига позиции
                        _txtEditText.SelectAll();
                        _txtEditText.SelectionAlignment = ToHorizontalAlignment(alignment);
                        _txtEditText.Select(_txtEditText.TextLength, 0);
                    }
                }
                catch { }
            }

            UpdatePreview();
            if (!SuppressApply) ApplyStyleToPage();
        }

        /// <summary>
        /// Maps the model alignment to the RichTextBox value; any value other than Center or Right
        /// becomes Left.
        /// </summary>
        private static HorizontalAlignment ToHorizontalAlignment(TextAlignment a)
        {
            switch (a)
            {
                case TextAlignment.Center: return HorizontalAlignment.Center;
                case TextAlignment.Right:  return HorizontalAlignment.Right;
                default:                   return HorizontalAlignment.Left;
            }
        }

        /// <summary>
        /// Keeps auto-wrap and numbering from both being on, then, when editing and not suppressed,
        /// rewrites the annotation's wrap flags, fragments and text lines and re-renders.
        /// </summary>
        private void OnWrapModeChanged()
        {
            // Treats the numbering box as the source when it has focus or is checked. Checking
            // numbering unchecks auto-wrap, and while numbering stays checked any change here
            // forces auto-wrap off; checking auto-wrap with numbering unchecked and unfocused
            // clears numbering.
            bool senderIsNumbering()
            {
                    return _chkNumbering.Focused || _chkNumbering.Checked;
            }
            // The guard makes the cascaded CheckedChanged from the writes below return at once; it
            // also makes this handler a no-op while CheckboxSyncScope is open, so loaded values
            // stay as given.
            if (_suppressCheckboxSync) return;
            _suppressCheckboxSync = true;

            try
            {
                if (senderIsNumbering())
                    _chkAutoWrap.Checked = false;
                else if (_chkAutoWrap.Checked)
                    _chkNumbering.Checked = false;
            }
            finally
            {
                _suppressCheckboxSync = false;
            }

            bool autoWrap = _chkAutoWrap.Checked;

            // Suppressed calls still get the exclusion above but leave the page untouched.
            if (SuppressApply) return;

            if (_editingAnnotation != null && _pdfViewer != null)
            {
                _editingAnnotation.AutoWrap = _chkAutoWrap.Checked;
                _editingAnnotation.NumberingEnabled = _chkNumbering.Checked;                      
                // Fragments are refreshed from the editor before UpdateAnnotationTextLines
                // recomputes lines with the new wrap flag; an empty result is stored as null.
                var newFragments = _pdfViewer.ExtractFragmentsFromRichTextBox(_txtEditText);             
                _editingAnnotation.Fragments = (newFragments != null && newFragments.Count > 0) ? newFragments : null;         
                _pdfViewer.UpdateAnnotationTextLines(_editingAnnotation, _chkAutoWrap.Checked);
                _pdfViewer.RenderCurrentPage();
            }     

            // Sent whenever not suppressed, with or without an annotation under edit.
            _pdfViewer?.SetTextEditorWordWrap(autoWrap);
        }

        /// <summary>
        /// Mirrors the selected run's format into the controls. It runs only with a non-empty
        /// selection and a single font (SelectionFont is null for mixed fonts), and inside
        /// SuppressApplyScope so the control writes repaint but do not reformat the text or the
        /// page.
        /// </summary>
        private void TxtEditText_SelectionChanged(object sender, EventArgs e)
        {
            if (_txtEditText == null || _txtEditText.SelectionLength == 0) return;
            var f = _txtEditText.SelectionFont;
            if (f == null) return;

            using (SuppressApplyScope())
            {
                _chkBold.Checked = (f.Style & FontStyle.Bold) != 0;
                _chkItalic.Checked = (f.Style & FontStyle.Italic) != 0;
                _chkUnderline.Checked = (f.Style & FontStyle.Underline) != 0;

                // The run's font is in display units; it is converted back and clamped to the
                // box's 8..72 range, so 13.5 at zoom 1.5 and 96 DPI becomes 12.
                float logicalFontSize = GetLogicalFontSize(f.Size);
                _numSize.Value = (decimal)Math.Max(
                    (float)_numSize.Minimum,
                    Math.Min((float)_numSize.Maximum, logicalFontSize));

                // A family missing from the list leaves the combo selection unchanged.
                if (!string.IsNullOrEmpty(f.FontFamily?.Name))
                {
                    int idx = _cmbFont.Items.IndexOf(f.FontFamily.Name);
                    if (idx >= 0) _cmbFont.SelectedIndex = idx;
                }

                var c = _txtEditText.SelectionColor;
                _selectedColor = c;
                UpdatePresetSelection(_colorPanel, c);

                // Alignment radios are set last; under suppression OnAlignmentChanged still stores
                // _currentAlignment and reapplies the same alignment to the selection.
                var align = _txtEditText.SelectionAlignment;
                if (align == HorizontalAlignment.Right) _rbRight.Checked = true;
                else if (align == HorizontalAlignment.Center) _rbCenter.Checked = true;
                else _rbLeft.Checked = true;
            }

            UpdatePreview();
        }

        /// <summary>
        /// Syncs user typing into the edited annotation: text, lines and fragments are copied,
        /// lines recomputed, then either the height (auto-wrap) or the bounds are refitted before
        /// the page is rendered and marked modified. Programmatic text loads and new-text mode skip
        /// all of it.
        /// </summary>
        private void TxtEditText_TextChanged(object sender, EventArgs e)
        {
            if (_isTextChangingProgrammatically) return;
            if (_editingAnnotation == null || _pdfViewer == null) return;

            var lines = _txtEditText.Lines;
            // Lines are joined with \n so Text and TextLines describe the same content.
            _editingAnnotation.Text = string.Join("\n", lines);
            _editingAnnotation.TextLines = lines.ToList();

            var fragments = _pdfViewer.ExtractFragmentsFromRichTextBox(_txtEditText);
            _editingAnnotation.Fragments = (fragments != null && fragments.Count > 0) ? fragments : null;

            bool autoWrap = _chkAutoWrap.Checked;
            _pdfViewer.UpdateAnnotationTextLines(_editingAnnotation, autoWrap);
            if (autoWrap)
                UpdateAnnotationHeight();
            else
                _pdfViewer.UpdateAnnotationBounds(_editingAnnotation);

            _pdfViewer.RenderCurrentPage();
            _pdfViewer.SetModified(true);
        }

        // ── Загрузка шрифтов ─────────────────────────────────────────

        private void LoadFonts()
        {
            // Fills the combo with ten fixed names, then adds installed families whose names begin
            // with Arial, Times or Courier and are not already listed, and selects the first
            // entry. If enumeration throws, Arial is added to whatever was already in the list.
            try
            {
                _cmbFont.Items.Clear();
                string[] commonFonts = { "Arial", "Times New Roman", "Courier New", "Verdana",
                                          "Tahoma", "Calibri", "Segoe UI", "Georgia",
                                          "Comic Sans MS", "Trebuchet MS" };
                foreach (string font in commonFonts)
                    _cmbFont.Items.Add(font);

                int added = 0;
                foreach (FontFamily family in FontFamily.Families)
                {
                    // The cap counts only added families, so on the normal path the list holds at
                    // most twenty entries.
                    if (added >= 10) break;
                    if (_cmbFont.Items.Contains(family.Name)) continue;
                    if (family.Name.StartsWith("Arial") ||
                        family.Name.StartsWith("Times") ||
                        family.Name.StartsWith("Courier"))
                    {
                        _cmbFont.Items.Add(family.Name);
                        added++;
                    }
                }
                // Selecting index 0 raises SelectedIndexChanged; outside edit mode its write to
                // the page returns early because no annotation is set.
                if (_cmbFont.Items.Count > 0) _cmbFont.SelectedIndex = 0;
            }
            catch (Exception)
            {
                _cmbFont.Items.Add("Arial");
                _cmbFont.SelectedIndex = 0;
            }
        }

        // ── Кнопка "Применить и вставить текст" ─────────────────────

        private void BtnApply_Click(object sender, EventArgs e)
        {
            // Routes to updating the edited annotation or creating a new text; any exception is
            // shown in a message box, and values already written before the throw stay in place.
            try
            {
                if (_editingAnnotation != null)
                    ApplyChangesToExistingAnnotation();
                else
                    ApplyAsNewText();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Ошибка применения настроек: " + ex.Message,
                                "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Writes every control value into the edited annotation, rebuilds its text, fragments and
        /// lines, refits its size, hands it to ReplaceAnnotation, then leaves edit mode and resets
        /// the panel before raising EditCompleted.
        /// </summary>
        private void ApplyChangesToExistingAnnotation()
        {
            var ann = _editingAnnotation;

            // Шрифт, цвет, начертание
            ann.FontName = _cmbFont.SelectedItem?.ToString() ?? "Arial";

            // Backward compat: FontSize = главный для аннотаций без фрагментов
            if (ann.Fragments == null || ann.Fragments.Count == 0)
                ann.FontSize = (float)_numSize.Value;

            ann.Color = _selectedColor;
            ann.FontBold = _chkBold.Checked;
            ann.FontItalic = _chkItalic.Checked;
            ann.FontUnderline = _chkUnderline.Checked;
            ann.CharacterSpacing = (float)_numCharSpacing.Value;
            // The box holds percent and the model a multiplier: 120 becomes 1.2.
            ann.LineSpacing = (float)_numLineSpacing.Value / 100f;
            ann.TextAlignment = _currentAlignment;

            ann.LinkDestination = _selectedAnchorId;
            ann.UseBackground = _chkUseBackground.Checked;
            ann.BackgroundColor = _selectedBackgroundColor;

            // A border exists only when the width is above zero; the side flags are stored even at
            // width 0.
            ann.UseBorder = _numBorderWidth.Value > 0;
            ann.BorderColor = _selectedBorderColor;
            ann.BorderWidth = (float)_numBorderWidth.Value;
            ann.BorderLeft = _chkBorderLeft.Checked;
            ann.BorderRight = _chkBorderRight.Checked;
            ann.BorderTop = _chkBorderTop.Checked;
            ann.BorderBottom = _chkBorderBottom.Checked;

            ann.NumberingEnabled = _chkNumbering.Checked;
            ann.AutoWrap = _chkAutoWrap.Checked;
            ann.Text = string.Join("\n", _txtEditText.Lines);
            ann.TextLines = _txtEditText.Lines.ToList();

            // Fragments are read after the text so both describe the same content; an empty list
            // is stored as null, which makes FontSize the single size on later panel-wide writes.
            var newFragments = _pdfViewer.ExtractFragmentsFromRichTextBox(_txtEditText);
            ann.Fragments = (newFragments != null && newFragments.Count > 0) ? newFragments : null;

            // Lines are recomputed first, then either the bounds (no wrap) or only the height
            // (auto-wrap, width kept) are refitted.
            _pdfViewer.UpdateAnnotationTextLines(ann, _chkAutoWrap.Checked);
            if (!_chkAutoWrap.Checked) _pdfViewer.UpdateAnnotationBounds(ann);
            else UpdateAnnotationHeight();

            _pdfViewer.ReplaceAnnotation(ann);

            // Edit state is cleared first; from here on the panel is in new-text mode and the
            // replaced annotation no longer receives control changes.
            _editingAnnotation = null;
            _originalSnapshot = null;
            SetEditMode(false);

            using (SuppressApplyScope()) { ResetToDefaults(); }

            EditCompleted?.Invoke(this, EventArgs.Empty);
        }        
        /// <summary>
        /// Packs the control values into a TextSettings, adds fragments when the editor has
        /// formatted runs, and raises ApplyFormatting. Afterwards the anchor and editor text are
        /// cleared while the style settings are kept for the next text, and focus returns to the
        /// editor.
        /// </summary>
        private void ApplyAsNewText()
        {
            var settings = new TextSettings
            {
                FontName = _cmbFont.SelectedItem?.ToString() ?? "Arial",
                FontSize = (float)_numSize.Value,
                Color = _selectedColor,
                Bold = _chkBold.Checked,
                Italic = _chkItalic.Checked,
                Underline = _chkUnderline.Checked,
                Text = string.Join("\n", _txtEditText.Lines),
                CharacterSpacing = (float)_numCharSpacing.Value,
                LineSpacing = (float)_numLineSpacing.Value / 100f,
                BackgroundColor = _selectedBackgroundColor,
                UseBorder = _numBorderWidth.Value > 0,
                BorderColor = _selectedBorderColor,
                BorderWidth = (float)_numBorderWidth.Value,
                BorderLeft = _chkBorderLeft.Checked,
                BorderRight = _chkBorderRight.Checked,
                BorderTop = _chkBorderTop.Checked,
                BorderBottom = _chkBorderBottom.Checked,
                UseBackground = _chkUseBackground.Checked,
                LinkDestination = _selectedAnchorId,
                Alignment = _currentAlignment,
                ExportAsGraphics = false,
                AutoWrap = _chkAutoWrap.Checked,
                NumberingEnabled = _chkNumbering.Checked
            };

            if (_pdfViewer != null)
            {
                // Fragments go through TrySetFragments so settings without a writable Fragments
                // property still work.
                var frags = _pdfViewer.ExtractFragmentsFromRichTextBox(_txtEditText);
                if (frags != null && frags.Count > 0)
                    TrySetFragments(settings, frags);
            }

            ApplyFormatting?.Invoke(this, settings);

            // The anchor belongs to one text, so it is cleared after each insert.
            _selectedAnchorId = null;
            if (_lblSelectedAnchor != null) _lblSelectedAnchor.Text = "Якорь: не выбран";
            if (_tvAnnotations != null) _tvAnnotations.SelectedNode = null;
            using (SuppressApplyScope())
            {
                // The flag keeps clearing the text from being treated as user typing.
                _isTextChangingProgrammatically = true;
                try
                {
                    _txtEditText.Text = "";
                }
                finally
                {
                    _isTextChangingProgrammatically = false;
                }
                _editingAnnotation = null;
            }

            _pdfViewer.Cursor = Cursors.IBeam;
            _txtEditText.Focus();
        }

        /// <summary>
        /// After confirmation, removes the edited annotation through its history entry when one
        /// exists, otherwise directly, saves when the viewer reports IsDikaProject, and ends the
        /// session as apply does.
        /// </summary>
        private void BtnDelete_Click(object sender, EventArgs e)
        {
            if (_editingAnnotation == null || _pdfViewer == null) return;

            var result = CustomMessageBox.Show(
                "Вы уверены, что хотите удалить эту текстовую аннотацию?",
                "Подтверждение удаления",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result != DialogResult.Yes) return;

            var annId = _editingAnnotation.Id;

            // Ищем действие AddTextAction в истории, чтобы использовать RemoveActionFromHistory
            var history = _pdfViewer.GetHistoryForPage(_pdfViewer.CurrentPage);
            // Finds the first AddTextAction on the current page whose annotation has the same Id;
            // -1 means none was found.
            int actionIndex = -1;
            for (int i = 0; i < history.Actions.Count; i++)
            {
                if (history.Actions[i] is AddTextAction ata && ata.Annotation?.Id == annId)
                {
                    actionIndex = i;
                    break;
                }
            }

            // With a matching action, removal goes through RemoveActionFromHistory on that index;
            // otherwise the annotation is removed directly.
            if (actionIndex >= 0)
            {
                _pdfViewer.RemoveActionFromHistory(_pdfViewer.CurrentPage, actionIndex);
            }
            else
            {
                // Прямое удаление без истории (редактируемой аннотации нет в истории напрямую)
                _pdfViewer.RemoveAnnotation(_editingAnnotation);
            }

            if (_pdfViewer.IsDikaProject)
                _pdfViewer.SaveCurrentToDika();

            // A deleted annotation cannot stay the selected link target.
            if (_selectedAnchorId == annId)
            {
                _selectedAnchorId = null;
                if (_lblSelectedAnchor != null) _lblSelectedAnchor.Text = "Якорь: не выбран";
                if (_tvAnnotations != null) _tvAnnotations.SelectedNode = null;
            }

            _editingAnnotation = null;
            _originalSnapshot = null;
            SetEditMode(false);
            using (SuppressApplyScope()) ResetToDefaults();

            EditCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Undoes live edits by copying the snapshot back into the same annotation object and
        /// replacing it on the page; without a snapshot it only leaves edit mode. Either way the
        /// panel returns to defaults with no anchor and raises EditCompleted.
        /// </summary>
        private void BtnReset_Click(object sender, EventArgs e)
        {
            if (_editingAnnotation != null && _originalSnapshot != null && _pdfViewer != null)
            {
                RestoreSnapshot(_editingAnnotation, _originalSnapshot);
                _pdfViewer.ReplaceAnnotation(_editingAnnotation);
                _pdfViewer.RenderCurrentPage();
            }

            _editingAnnotation = null;
            _originalSnapshot = null;

            SetEditMode(false);
            using (SuppressApplyScope()) ResetToDefaults();
            _selectedAnchorId = null;
            if (_lblSelectedAnchor != null) _lblSelectedAnchor.Text = "Якорь: не выбран";
            if (_tvAnnotations != null) _tvAnnotations.SelectedNode = null;
            _pdfViewer?.RenderCurrentPage();

            EditCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Copies style, border, flag and text fields from source to target; Id, PageNumber and
        /// Type are not written, so the target keeps its identity. The lists are copied into new
        /// lists, so later adds or removes on either side do not affect the other.
        /// </summary>
        private static void RestoreSnapshot(Annotation target, Annotation source)
        {
            target.FontName = source.FontName;
            target.FontSize = source.FontSize;
            target.Color = source.Color;
            target.FontBold = source.FontBold;
            target.FontItalic = source.FontItalic;
            target.FontUnderline = source.FontUnderline;
            target.CharacterSpacing = source.CharacterSpacing;
            target.LineSpacing = source.LineSpacing;
            target.TextAlignment = source.TextAlignment;
            target.LinkDestination = source.LinkDestination;
            target.UseBackground = source.UseBackground;
            target.BackgroundColor = source.BackgroundColor;
            target.UseBorder = source.UseBorder;
            target.BorderColor = source.BorderColor;
            target.BorderWidth = source.BorderWidth;
            target.BorderLeft = source.BorderLeft;
            target.BorderRight = source.BorderRight;
            target.BorderTop = source.BorderTop;
            target.BorderBottom = source.BorderBottom;
            target.NumberingEnabled = source.NumberingEnabled;
            target.AutoWrap = source.AutoWrap;
            target.Text = source.Text;
            target.TextLines = source.TextLines != null
                ? new List<string>(source.TextLines) : null;
            target.Fragments = source.Fragments != null
                ? new List<TextFragment>(source.Fragments) : null;
        }

        /// <summary>
        /// Builds a separate Annotation with the same identity and editable fields and its own
        /// TextLines and Fragments lists, so live edits to the original do not change it.
        /// </summary>
        private static Annotation CloneSnapshot(Annotation src)
        {
            return new Annotation
            {
                Id = src.Id,
                PageNumber = src.PageNumber,
                Type = src.Type,
                FontName = src.FontName,
                FontSize = src.FontSize,
                Color = src.Color,
                FontBold = src.FontBold,
                FontItalic = src.FontItalic,
                FontUnderline = src.FontUnderline,
                CharacterSpacing = src.CharacterSpacing,
                LineSpacing = src.LineSpacing,
                TextAlignment = src.TextAlignment,
                LinkDestination = src.LinkDestination,
                UseBackground = src.UseBackground,
                BackgroundColor = src.BackgroundColor,
                UseBorder = src.UseBorder,
                BorderColor = src.BorderColor,
                BorderWidth = src.BorderWidth,
                BorderLeft = src.BorderLeft,
                BorderRight = src.BorderRight,
                BorderTop = src.BorderTop,
                BorderBottom = src.BorderBottom,
                NumberingEnabled = src.NumberingEnabled,
                AutoWrap = src.AutoWrap,
                Text = src.Text,
                TextLines = src.TextLines != null ? new List<string>(src.TextLines) : null,
                Fragments = src.Fragments != null ? new List<TextFragment>(src.Fragments) : null
            };
        }

        /// <summary>
        /// Swaps the static preview for the RichTextBox and adjusts the buttons: Reset shows
        /// whenever editing, Delete only when an existing annotation is edited, and Apply's caption
        /// follows the mode.
        /// </summary>
        private void SetEditMode(bool isEditing)
        {
            if (_previewPictureBox != null) _previewPictureBox.Visible = !isEditing;
            if (_txtEditText != null) _txtEditText.Visible = isEditing;

            if (_btnDelete != null) _btnDelete.Visible = (isEditing && _editingAnnotation != null);
            if (_btnReset != null) _btnReset.Visible = isEditing;
            if (_btnApply != null) _btnApply.Text = isEditing ? "Применить изменения" : "Применить и вставить текст";

            // Leaving edit mode empties the hidden editor, as ApplyAsNewText does, so the edited
            // text and its format do not carry into the next new text.
            if (!isEditing && _txtEditText != null)
            {
                _isTextChangingProgrammatically = true;
                try { _txtEditText.Text = ""; }
                finally { _isTextChangingProgrammatically = false; }
            }
        }

        /// <summary>
        /// Starts a fresh new-text session: defaults, empty editor and no annotation, snapshot or
        /// anchor, all under suppression, then shows the editor. With no annotation set, Delete
        /// stays hidden and Reset only exits.
        /// </summary>
        public void PrepareForNewText()
        {
            using (SuppressApplyScope())
            {
                ResetToDefaults();
                _isTextChangingProgrammatically = true;
                try { _txtEditText.Text = ""; }
                finally { _isTextChangingProgrammatically = false; }
                _editingAnnotation = null;
                _originalSnapshot = null;
                _selectedAnchorId = null;
                if (_lblSelectedAnchor != null) _lblSelectedAnchor.Text = "Якорь: не выбран";
            }
            SetEditMode(true);
            _txtEditText.Focus();
        }

        /// <summary>
        /// Вход в режим редактирования существующей аннотации.
        /// </summary>
        public void EnterEditMode(Annotation annotation, TextSettings settings, string fullText)
        {
            if (annotation == null) throw new ArgumentNullException(nameof(annotation));

            // The annotation and its snapshot are set first; everything else runs suppressed, so
            // filling controls from settings does not write back to the annotation. Defaults are
            // applied before LoadSettings so values the settings leave unset, such as a font name
            // the list lacks, fall back to defaults.
            using (SuppressApplyScope())
            {
                _editingAnnotation = annotation;
                _originalSnapshot = CloneSnapshot(annotation);
                
                ResetToDefaults();
                LoadSettings(settings);

                //базовый шрифт редактора из аннотации
                SetBaseEditorFontFromAnnotation(annotation);

                _isTextChangingProgrammatically = true;
                try
                {
                    // Text comes from fragments when present, else from the stored TextLines when
                    // auto-wrap is on, else from fullText; the last two get one uniform style from
                    // the controls.
                    if (annotation.Fragments != null && annotation.Fragments.Count > 0)
                    {
                        _pdfViewer.LoadFragmentsIntoRichTextBox(_txtEditText, annotation);
                    }
                    else if (annotation.AutoWrap && annotation.TextLines != null && annotation.TextLines.Count > 0)
                    {
                        _txtEditText.Text = string.Join("\n", annotation.TextLines);
                        ApplyUniformStyleToRichTextBox();
                    }
                    else
                    {
                        _txtEditText.Text = fullText ?? string.Empty;
                        ApplyUniformStyleToRichTextBox();
                    }
                }
                finally
                {
                    _isTextChangingProgrammatically = false;
                }

                // The anchor is set again after LoadSettings so the annotation's own
                // LinkDestination takes precedence over the one in settings.
                _selectedAnchorId = annotation.LinkDestination;
                if (_lblSelectedAnchor != null)
                    _lblSelectedAnchor.Text = GetAnchorDisplayText(_selectedAnchorId);

                SelectNodeById(_selectedAnchorId);

                SetEditMode(true);
            }

            _txtEditText.Focus();
            // Only rendered: writing the controls back here would replace a font the list lacks
            // or a size outside its range, and mark the document modified, on merely opening.
            _pdfViewer?.RenderCurrentPage();
        }
        /// <summary>
        /// Builds the editor's base font from the annotation: a size of 0 or less becomes 12 and is
        /// scaled to display units (12 at zoom 1 and 96 DPI gives 9), style flags are combined, and
        /// an empty name becomes Arial.
        /// </summary>
        private void SetBaseEditorFontFromAnnotation(Annotation ann)
        {
            float pdfSize = ann.FontSize > 0 ? ann.FontSize : 12f;
            float displaySize = GetDisplayFontSize(pdfSize);

            var style = FontStyle.Regular;
            if (ann.FontBold)      style |= FontStyle.Bold;
            if (ann.FontItalic)    style |= FontStyle.Italic;
            if (ann.FontUnderline) style |= FontStyle.Underline;

            string fontName = string.IsNullOrEmpty(ann.FontName) ? "Arial" : ann.FontName;
            SetBaseEditorFont(new Font(fontName, displaySize, style));
        }
        /// <summary>Сброс панели к настройкам по умолчанию.</summary>
        public void ResetToDefaults()
        {
            // Both scopes stay open while controls are set, so neither the apply handlers nor the
            // wrap exclusion run; the preview repaint comes after they close. The anchor is
            // cleared here too.
            using (SuppressApplyScope())
            using (new CheckboxSyncScope(this))
            {
                if (_cmbFont.Items.Count > 0) _cmbFont.SelectedIndex = 0;
                _numSize.Value = 12;
                _chkBold.Checked = false;
                _chkItalic.Checked = false;
                _chkUnderline.Checked = false;
                _selectedColor = Color.Black;
                _numCharSpacing.Value = 0;
                _numLineSpacing.Value = 120;
                _selectedBorderColor = Color.Black;
                // The chained assignment sets the control and the field to the same 0.
                _borderWidth = _numBorderWidth.Value = 0;
                _selectedBackgroundColor = Color.Transparent;
                _chkUseBackground.Checked = false;
                _chkAutoWrap.Checked = false;
                _chkNumbering.Checked = false;
                _borderTop = _borderBottom = _borderLeft = _borderRight = false;
                _chkBorderTop.Checked = _chkBorderBottom.Checked = _chkBorderLeft.Checked = _chkBorderRight.Checked = false;
                _currentAlignment = TextAlignment.Left;
                _rbLeft.Checked = true; _rbCenter.Checked = false; _rbRight.Checked = false;

                _selectedAnchorId = null;
                if (_lblSelectedAnchor != null) _lblSelectedAnchor.Text = "Якорь: не выбран";
                if (_tvAnnotations != null) _tvAnnotations.SelectedNode = null;
                ClearPanelBorders(_colorPanel);
                ClearPanelBorders(_borderColorPanel);
                ClearPanelBorders(_backgroundColorPanel);
            }
            UpdatePreview();
        }

        /// <summary>Загрузить настройки из аннотации в UI-панель (без рекурсии).</summary>
        public void LoadSettings(TextSettings settings)
        {
            // Null settings leave the panel as it is.
            if (settings == null) return;

            using (SuppressApplyScope())
            using (new CheckboxSyncScope(this))
            {
                // A font name not in the list keeps the current selection.
                if (!string.IsNullOrEmpty(settings.FontName))
                {
                    int idx = _cmbFont.Items.IndexOf(settings.FontName);
                    if (idx >= 0) _cmbFont.SelectedIndex = idx;
                }
                // Every number is clamped to its control's range before assignment, so a size of
                // 100 becomes 72.
                _numSize.Value = Clamp((decimal)settings.FontSize, _numSize.Minimum, _numSize.Maximum);
                _chkBold.Checked = settings.Bold;
                _chkItalic.Checked = settings.Italic;
                _chkUnderline.Checked = settings.Underline;
                _selectedColor = settings.Color;
                UpdatePresetSelection(_colorPanel, _selectedColor);

                _numCharSpacing.Value = Clamp((decimal)settings.CharacterSpacing, _numCharSpacing.Minimum, _numCharSpacing.Maximum);
                // Multiplier to percent: 1.2 gives 120, while 0.5 gives 50 and is raised to the
                // minimum of 80.
                decimal lsDecimal = (decimal)(settings.LineSpacing * 100);
                _numLineSpacing.Value = Clamp(lsDecimal, _numLineSpacing.Minimum, _numLineSpacing.Maximum);

                _selectedBackgroundColor = settings.BackgroundColor;
                UpdatePresetSelection(_backgroundColorPanel, _selectedBackgroundColor);
                _chkUseBackground.Checked = settings.UseBackground;

                _selectedBorderColor = settings.BorderColor;
                // Width is clamped to 0..10 and kept in the field the preview reads.
                _borderWidth = Clamp((decimal)settings.BorderWidth, _numBorderWidth.Minimum, _numBorderWidth.Maximum);
                _numBorderWidth.Value = _borderWidth;
                _borderTop = settings.BorderTop;
                _borderBottom = settings.BorderBottom;
                _borderLeft = settings.BorderLeft;
                _borderRight = settings.BorderRight;
                _chkBorderTop.Checked = _borderTop;
                _chkBorderBottom.Checked = _borderBottom;
                _chkBorderLeft.Checked = _borderLeft;
                _chkBorderRight.Checked = _borderRight;
                UpdatePresetSelection(_borderColorPanel, _selectedBorderColor);

                _currentAlignment = settings.Alignment;
                // Values other than the three listed leave the radio buttons as they were while
                // _currentAlignment still takes the value.
                switch (settings.Alignment)
                {
                    case TextAlignment.Left:   _rbLeft.Checked = true;  break;
                    case TextAlignment.Center: _rbCenter.Checked = true; break;
                    case TextAlignment.Right:  _rbRight.Checked = true;  break;
                }

                // With the sync scope open, OnWrapModeChanged returns at once, so both boxes take
                // the stored values as given.
                _chkNumbering.Checked = settings.NumberingEnabled;
                _chkAutoWrap.Checked = settings.AutoWrap;

                _selectedAnchorId = settings.LinkDestination;
                if (_lblSelectedAnchor != null) _lblSelectedAnchor.Text = GetAnchorDisplayText(_selectedAnchorId);
                SelectNodeById(_selectedAnchorId);
            }
            UpdatePreview();
        }

        /// <summary>
        /// Replaces the viewer; null is ignored so the panel keeps the one it has.
        /// </summary>
        public void SetViewer(PdfViewer viewer)
        {
            if (viewer != null) _pdfViewer = viewer;
        }

        /// <summary>
        /// Only invalidates; the drawing happens in PreviewPictureBox_Paint on the next paint.
        /// </summary>
        private void UpdatePreview()
        {
            _previewPictureBox?.Invalidate();
        }

        // ── Рисование предпросмотра ──────────────────────────────────

        private void PreviewPictureBox_Paint(object sender, PaintEventArgs e)
        {
            // Draws the preview: background and border sides inside a rectangle inset by 5 pixels,
            // then the text line by line using the size box value directly, without zoom or DPI
            // scaling.
            Graphics g = e.Graphics;
            g.Clear(Color.White);

            Rectangle bounds = _previewPictureBox.ClientRectangle;
            var drawRect = new Rectangle(
                bounds.Left + 5, bounds.Top + 5,
                Math.Max(1, bounds.Width - 10), Math.Max(1, bounds.Height - 10));

            // The background is painted only when enabled and not Transparent.
            if (_chkUseBackground.Checked && _selectedBackgroundColor != Color.Transparent)
            {
                using (SolidBrush bgBrush = new SolidBrush(_selectedBackgroundColor))
                    g.FillRectangle(bgBrush, drawRect);
            }

            // Each enabled side is a line along the inset rectangle's edge, with the pen width
            // taken from the border width field; width 0 draws no border even with sides checked.
            if (_borderWidth > 0)
            {
                using (Pen borderPen = new Pen(_selectedBorderColor, (float)_borderWidth))
                {
                    if (_borderTop) g.DrawLine(borderPen, drawRect.Left, drawRect.Top, drawRect.Right, drawRect.Top);
                    if (_borderBottom) g.DrawLine(borderPen, drawRect.Left, drawRect.Bottom, drawRect.Right, drawRect.Bottom);
                    if (_borderLeft) g.DrawLine(borderPen, drawRect.Left, drawRect.Top, drawRect.Left, drawRect.Bottom);
                    if (_borderRight) g.DrawLine(borderPen, drawRect.Right, drawRect.Top, drawRect.Right, drawRect.Bottom);
                }
            }

            string fontName = _cmbFont.SelectedItem?.ToString() ?? "Arial";
            float fontSize = (float)_numSize.Value;
            var fontStyle = FontStyle.Regular;
            if (_chkBold.Checked) fontStyle |= FontStyle.Bold;
            if (_chkItalic.Checked) fontStyle |= FontStyle.Italic;
            if (_chkUnderline.Checked) fontStyle |= FontStyle.Underline;

            using (Font font = new Font(fontName, fontSize, fontStyle))
            using (SolidBrush textBrush = new SolidBrush(_selectedColor))
            {
                string text = GetPreviewText();
                float charSpacing = (float)_numCharSpacing.Value;
                float lineSpacingMult = (float)_numLineSpacing.Value / 100f;
                // The line step is the font height times the percent multiplier: a 20-pixel font
                // at 120 gives 24 pixels.
                float lineHeightPx = font.GetHeight(g) * lineSpacingMult;

                string[] lines = text.Split('\n');
                float x = drawRect.Left + 5;
                float maxWidth = drawRect.Width - 10;
                float y = drawRect.Top + 5;

                foreach (string line in lines)
                {
                    float lineWidth = 0;
                    // With no spacing the line is measured whole; otherwise each character's width
                    // plus the spacing is summed and the trailing gap removed, so three 10-pixel
                    // characters at spacing 2 give 10+2+10+2+10+2−2 = 34.
                    if (charSpacing == 0)
                    {
                        var size = g.MeasureString(line, font);
                        lineWidth = size.Width;
                    }
                    else
                    {
                        foreach (char ch in line)
                        {
                            SizeF size = g.MeasureString(ch.ToString(), font);
                            lineWidth = lineWidth + size.Width + charSpacing;
                        }
                        if (line.Length > 0) lineWidth -= charSpacing;
                    }

                    float drawX = x;
                    // Center and right offsets use the free width: with 250 available and a
                    // 34-wide line, center starts 108 to the right and right alignment 216.
                    if (_currentAlignment == TextAlignment.Center)
                        drawX = x + (maxWidth - lineWidth) / 2;
                    else if (_currentAlignment == TextAlignment.Right)
                        drawX = x + maxWidth - lineWidth;

                    if (charSpacing == 0)
                    {
                        g.DrawString(line, font, textBrush, drawX, y);
                    }
                    else
                    {
                        // Spaced text is drawn one character at a time, advancing by the measured
                        // width plus the spacing, the same step used when measuring.
                        float cx = drawX;
                        foreach (char ch in line)
                        {
                            string s = ch.ToString();
                            SizeF size = g.MeasureString(s, font);
                            g.DrawString(s, font, textBrush, cx, y);
                            cx += size.Width + charSpacing;
                        }
                    }
                    y += lineHeightPx;
                }
            }
        }

        /// <summary>
        /// Picks the preview text: the edited annotation's text, else the editor's text when it is
        /// visible, else a two-line sample.
        /// </summary>
        private string GetPreviewText()
        {
            // приоритет: редактируемая аннотация
            if (_editingAnnotation != null && !string.IsNullOrEmpty(_editingAnnotation.Text))
                return _editingAnnotation.Text;
            // иначе - текущий текст в редакторе
            if (_txtEditText != null && _txtEditText.Visible && !string.IsNullOrEmpty(_txtEditText.Text))
                return _txtEditText.Text;
            // заглушка
            return "Пример текста\nДве строки";
        }

        // ── Применение стилей к странице ─────────────────────────────

        private void ApplyStyleToPage()
        {
            // Writes the panel values to the annotation and then restyles the editor; does nothing
            // outside edit mode.
            if (_editingAnnotation == null || _pdfViewer == null) return;
            ApplyStyleToPageNoTextBox();
            ApplyStyleToTextBox();
        }
        /// <summary>
        /// Copies every panel-wide value into the edited annotation, border and background
        /// included, then marks the document modified and renders. FontSize is written only for
        /// annotations without fragments, where it is the single size.
        /// </summary>
        private void ApplyStyleToPageNoTextBox()
        {
            if (_editingAnnotation == null || _pdfViewer == null) return;

            _editingAnnotation.FontName = _cmbFont.SelectedItem?.ToString() ?? "Arial";

            // Для аннотаций без фрагментов FontSize — главный размер.
            // Для аннотаций с фрагментами не перезаписываем
            if (_editingAnnotation.Fragments == null || _editingAnnotation.Fragments.Count == 0)
                _editingAnnotation.FontSize = (float)_numSize.Value;
            _editingAnnotation.Color = _selectedColor;
            _editingAnnotation.FontBold = _chkBold.Checked;
            _editingAnnotation.FontItalic = _chkItalic.Checked;
            _editingAnnotation.FontUnderline = _chkUnderline.Checked;
            _editingAnnotation.CharacterSpacing = (float)_numCharSpacing.Value;
            _editingAnnotation.LineSpacing = (float)_numLineSpacing.Value / 100f;
            _editingAnnotation.TextAlignment = _currentAlignment;
            _editingAnnotation.LinkDestination = _selectedAnchorId;
            _editingAnnotation.NumberingEnabled = _chkNumbering.Checked;
            _editingAnnotation.AutoWrap = _chkAutoWrap.Checked;

            ApplyBorderAndBackgroundToPage();

            _pdfViewer.SetModified(true);
            _pdfViewer.RenderCurrentPage();
        }

        /// <summary>
        /// Border and background part of the write; UseBorder follows a width above zero.
        /// </summary>
        private void ApplyBorderAndBackgroundToPage()
        {
            if (_editingAnnotation == null) return;

            _editingAnnotation.BackgroundColor = _selectedBackgroundColor;
            _editingAnnotation.UseBorder = _numBorderWidth.Value > 0;
            _editingAnnotation.BorderColor = _selectedBorderColor;
            _editingAnnotation.BorderWidth = (float)_numBorderWidth.Value;
            _editingAnnotation.BorderLeft = _chkBorderLeft.Checked;
            _editingAnnotation.BorderRight = _chkBorderRight.Checked;
            _editingAnnotation.BorderTop = _chkBorderTop.Checked;
            _editingAnnotation.BorderBottom = _chkBorderBottom.Checked;
            _editingAnnotation.UseBackground = _chkUseBackground.Checked;
        }

        /// <summary>
        /// Sets a uniform base font and color on the editor from the controls, scaled to display
        /// size. Skipped when the annotation has fragments so the per-run formatting in the box is
        /// not overwritten.
        /// </summary>
        private void ApplyStyleToTextBox()
        {
            if (_txtEditText == null) return;

            if (_editingAnnotation?.Fragments != null && _editingAnnotation.Fragments.Count > 0)
                return;

            FontStyle style = FontStyle.Regular;
            if (_chkBold.Checked) style |= FontStyle.Bold;
            if (_chkItalic.Checked) style |= FontStyle.Italic;
            if (_chkUnderline.Checked) style |= FontStyle.Underline;

            string fontName = _cmbFont.SelectedItem?.ToString() ?? "Arial";
            float displaySize = GetDisplayFontSize((float)_numSize.Value);
            SetBaseEditorFont(new Font(fontName, displaySize, style));
            _txtEditText.ForeColor = _selectedColor;
        }

        /// <summary>
        /// Selects all text, applies font, color and alignment from the controls to it, then
        /// collapses the selection to the start; used right after plain text is loaded.
        /// </summary>
        private void ApplyUniformStyleToRichTextBox()
        {
            if (_txtEditText == null) return;

            FontStyle style = FontStyle.Regular;
            if (_chkBold.Checked) style |= FontStyle.Bold;
            if (_chkItalic.Checked) style |= FontStyle.Italic;
            if (_chkUnderline.Checked) style |= FontStyle.Underline;

            string fontName = _cmbFont.SelectedItem?.ToString() ?? "Arial";
            float displaySize = GetDisplayFontSize((float)_numSize.Value);
            _txtEditText.SelectAll();
            _txtEditText.SelectionFont = new Font(fontName, displaySize, style);
            _txtEditText.SelectionColor = _selectedColor;
            _txtEditText.SelectionAlignment = ToHorizontalAlignment(_currentAlignment);
            _txtEditText.Select(0, 0);
        }

        /// <summary>
        /// Adds or removes only the bold flag, keeping family, size and the other flags:
        /// Bold|Italic with set false becomes Italic. When the selection mixes fonts, SelectionFont
        /// is null and the box's base font is used, so the whole selection takes that font's family
        /// and size.
        /// </summary>
        private void ApplyBoldToSelection(bool set)
        {
            if (_txtEditText == null || _txtEditText.SelectionLength == 0) return;
            var f = _txtEditText.SelectionFont ?? _txtEditText.Font;
            if (f == null) return;
            var style = set ? (f.Style | FontStyle.Bold) : (f.Style & ~FontStyle.Bold);
            _txtEditText.SelectionFont = new Font(f.FontFamily, f.Size, style);
        }

        /// <summary>
        /// Same pattern as bold, for the italic flag.
        /// </summary>
        private void ApplyItalicToSelection(bool set)
        {
            if (_txtEditText == null || _txtEditText.SelectionLength == 0) return;
            var f = _txtEditText.SelectionFont ?? _txtEditText.Font;
            if (f == null) return;
            var style = set ? (f.Style | FontStyle.Italic) : (f.Style & ~FontStyle.Italic);
            _txtEditText.SelectionFont = new Font(f.FontFamily, f.Size, style);
        }

        /// <summary>
        /// Same pattern as bold, for the underline flag.
        /// </summary>
        private void ApplyUnderlineToSelection(bool set)
        {
            if (_txtEditText == null || _txtEditText.SelectionLength == 0) return;
            var f = _txtEditText.SelectionFont ?? _txtEditText.Font;
            if (f == null) return;
            var style = set ? (f.Style | FontStyle.Underline) : (f.Style & ~FontStyle.Underline);
            _txtEditText.SelectionFont = new Font(f.FontFamily, f.Size, style);
        }

        /// <summary>
        /// Color is applied only to a non-empty selection; callers handle the panel color.
        /// </summary>
        private void ApplyColorToSelection(Color color)
        {
            if (_txtEditText == null || _txtEditText.SelectionLength == 0) return;
            _txtEditText.SelectionColor = color;
        }

        /// <summary>
        /// pdfSize — логический размер (из числового контрола), т.е. это пересчитывается в displaySizePx.
        /// Если передать уже pixel-size, будет двойное умножение.
        /// </summary>
        private void ApplyFontToSelection(string fontName, float pdfSize)
        {
            if (_txtEditText == null || _txtEditText.SelectionLength == 0) return;
            // The existing font supplies only the style; family and converted size come from the
            // arguments, so a mixed selection ends with one family and size.
            var f = _txtEditText.SelectionFont ?? _txtEditText.Font;
            if (f == null) return;
            float displaySize = GetDisplayFontSize(pdfSize);
            _txtEditText.SelectionFont = new Font(fontName, displaySize, f.Style);
        }

        private void LoadAnnotationsList()
        {
            // Rebuilds the anchor tree from the document's text and image annotations; with no
            // document, the cache and tree keep their previous state.
            if (_pdfViewer?.GetDocument() == null) return;

            _allAnnotations = _pdfViewer.GetDocument().Annotations
                .Where(a => a.Type == AnnotationType.Text || a.Type == AnnotationType.Image)
                .ToList();

            // The old tree is removed and disposed and a fresh one is created rather than cleared.
            if (_tvAnnotations != null)
            {
                _idGroup.Controls.Remove(_tvAnnotations);
                _tvAnnotations.Dispose();
                _tvAnnotations = null;
            }

            _tvAnnotations = new TreeView
            {
                Location = new Point(10, 50),
                Size = new Size(260, 215),
                BackColor = Color.FromArgb(50, 50, 50),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 8),
                Indent = 15,
                ItemHeight = 20
            };
            _idGroup.Controls.Add(_tvAnnotations);
            _idGroup.PerformLayout();
            _tvAnnotations.AfterSelect += TvAnnotations_AfterSelect;

            // One node per page in ascending order, labeled with the page number plus one; page
            // nodes have a null Tag, so selecting one clears the anchor.
            foreach (var pageGroup in _allAnnotations.GroupBy(a => a.PageNumber).OrderBy(g => g.Key))
            {
                var pageNode = new TreeNode($"Страница {pageGroup.Key + 1}")
                {
                    Tag = null
                };

                foreach (var ann in pageGroup)
                {
                    // Node preview: empty text shows the first six Id characters; text over 30
                    // characters is cut to 27 plus "...", 30 in total.
                    string preview = string.IsNullOrEmpty(ann.Text)
                        ? SafeSubstring(ann.Id, 6)
                        : (ann.Text.Length > 30 ? ann.Text.Substring(0, 27) + "..." : ann.Text);

                    string displayName = $"{ann.Type} — {preview}";
                    pageNode.Nodes.Add(new TreeNode(displayName) { Tag = ann.Id });
                }

                _tvAnnotations.Nodes.Add(pageNode);
            }

            _tvAnnotations.ExpandAll();
            // The current anchor is reselected in the new tree.
            SelectNodeById(_selectedAnchorId);
        }

        /// <summary>
        /// Prefix of up to length characters; null or empty input gives an empty string.
        /// </summary>
        private static string SafeSubstring(string s, int length)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return s.Length > length ? s.Substring(0, length) : s;
        }

        /// <summary>
        /// Child nodes carry an annotation Id string and become the anchor; page nodes clear it.
        /// </summary>
        private void TvAnnotations_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Tag is string id)
            {
                _selectedAnchorId = id;
                if (_lblSelectedAnchor != null)
                    _lblSelectedAnchor.Text = GetAnchorDisplayText(id);
            }
            else
            {
                _selectedAnchorId = null;
                if (_lblSelectedAnchor != null) _lblSelectedAnchor.Text = "Якорь: не выбран";
            }
        }

        private void SelectNodeById(string id)
        {
            // Searches the page nodes' children only, selecting and scrolling to the first match;
            // a null or empty id, or no tree, does nothing, and without a match the current
            // selection is left as is.
            if (string.IsNullOrEmpty(id) || _tvAnnotations == null) return;

            foreach (TreeNode pageNode in _tvAnnotations.Nodes)
            {
                foreach (TreeNode childNode in pageNode.Nodes)
                {
                    if ((string)childNode.Tag == id)
                    {
                        _tvAnnotations.SelectedNode = childNode;
                        childNode.EnsureVisible();
                        return;
                    }
                }
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Reloads the anchor list every time the panel becomes visible.
            if (Visible) LoadAnnotationsList();
        }

        private string GetAnchorDisplayText(string anchorId)
        {
            // Label text for an anchor: an Id not in the cache shows its first 8 characters plus
            // "..."; a known one shows up to two lines of its text, each cut to 30 characters plus
            // "...", so "Title\nSecond line" shows both lines.
            if (string.IsNullOrEmpty(anchorId))
                return "Якорь: не выбран";

            var ann = _allAnnotations?.FirstOrDefault(a => a.Id == anchorId);
            if (ann == null) 
                return "Якорь: " + SafeSubstring(anchorId, 8) + "...";

            var lines = (ann.Text ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            string l1 = lines.Length > 0 ? lines[0] : "";
            string l2 = lines.Length > 1 ? lines[1] : "";

            if (l1.Length > 30) l1 = l1.Substring(0, 30) + "...";
            if (l2.Length > 30) l2 = l2.Substring(0, 30) + "...";

            string displayText = l1;
            if (!string.IsNullOrEmpty(l2))
                displayText += "\n" + l2;

            return "Якорь: " + displayText;
        }

        private void RefreshFragmentsFromEditor()
        {
            // Copies the editor's current text, lines and formatted runs into the edited
            // annotation and refits it as TextChanged does; the style handlers call it after
            // reformatting the selection.
            if (_editingAnnotation == null || _pdfViewer == null) return;
            if (_isTextChangingProgrammatically) return;

            _editingAnnotation.Text = string.Join("\n", _txtEditText.Lines);
            _editingAnnotation.TextLines = _txtEditText.Lines.ToList();

            var newFragments = _pdfViewer.ExtractFragmentsFromRichTextBox(_txtEditText);
            _editingAnnotation.Fragments = (newFragments != null && newFragments.Count > 0)
                ? newFragments : null;

            _pdfViewer.UpdateAnnotationTextLines(_editingAnnotation, _chkAutoWrap.Checked);
            if (!_chkAutoWrap.Checked)
                _pdfViewer.UpdateAnnotationBounds(_editingAnnotation);
            else
                UpdateAnnotationHeight();
            _pdfViewer.RenderCurrentPage();
        }

        private void UpdateAnnotationHeight()
        {
            // Auto-wrap sizing: keeps X, Y and width and sets the height the viewer computes; a
            // result of 0 or less leaves the bounds alone.
            if (_editingAnnotation == null || _pdfViewer == null) return;

            float requiredHeight = _pdfViewer.ComputeAnnotationHeight(_editingAnnotation);
            if (requiredHeight <= 0) return;

            _editingAnnotation.Bounds = new RectangleF(
                _editingAnnotation.Bounds.X,
                _editingAnnotation.Bounds.Y,
                _editingAnnotation.Bounds.Width,
                requiredHeight);
        }

        /// <summary>
        /// Runs its action on the first Dispose only; later calls do nothing, which limits each
        /// SuppressApplyScope to one decrement.
        /// </summary>
        private sealed class DisposableAction : IDisposable
        {
            private readonly Action _action;
            private bool _disposed;
            public DisposableAction(Action action) { _action = action; }
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _action?.Invoke();
            }
        }

        /// <summary>
        /// Raises _suppressCheckboxSync and restores the previous value on dispose, so nested
        /// scopes work: the inner dispose restores true and the outer one restores the original
        /// false.
        /// </summary>
        private sealed class CheckboxSyncScope : IDisposable
        {
            private readonly RichTextEditorPanel _owner;
            private readonly bool _prev;
            public CheckboxSyncScope(RichTextEditorPanel owner)
            {
                _owner = owner;
                _prev = owner._suppressCheckboxSync;
                owner._suppressCheckboxSync = true;
            }
            public void Dispose()
            {
                _owner._suppressCheckboxSync = _prev;
            }
        }
    }
}
