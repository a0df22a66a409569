/*
 * Runs a side panel where the user marks one rectangle on the viewed PDF page, has its text
 * recognized, and places the result on the page as an editable text annotation. "Выделить" turns
 * on zone mode in an OcrZoneManager, and that manager's OcrZoneSelected event stores the rectangle
 * together with a temporary highlight. "Сканировать" crops the zone, recognizes its words, groups
 * them into lines and adds a Text annotation to the viewer's document. A preview paints that
 * annotation with the current font settings, and a click on the preview switches to a RichTextBox
 * whose edits flow back into the annotation. The font, spacing and background controls write
 * straight into the same annotation and redraw the page. "Сохранить" records the annotation in the
 * page history and keeps it, while "Сбросить" or a viewer switch removes an annotation that was
 * never saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelsaTor.Models;
using PelsaTor.Services;
using PelsaTor.Forms;
using PelsaTor.Properties;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Lays its controls out at fixed pixel positions in a single column about 300 px wide, and
    /// AutoScroll lets the panel scroll when it is docked into a shorter area.
    /// </summary>
    public class OcrZonePanel : Panel
    {
        /// <summary>
        /// _viewer is replaced only through SetViewer, and _ocrManager is rebuilt there at the same
        /// time, so the manager always wraps the current viewer.
        /// </summary>
        private PdfViewer _viewer;
        private OcrZoneManager _ocrManager;

        // Controls
        private ComboBox _cmbFont;
        private NumericUpDown _numSize;
        private CheckBox _chkBold, _chkItalic, _chkUnderline;
        /// <summary>
        /// _numLineSpacing holds a percentage between 80 and 300, and the annotation stores it
        /// divided by 100, so the default 120 becomes a 1.2 multiplier.
        /// </summary>
        private NumericUpDown _numCharSpacing, _numLineSpacing;
        /// <summary>
        /// The three action buttons follow a small state machine: before a scan, Scan, Select and
        /// Reset are on and Save is off; after a successful scan only Save and Reset are on; Save
        /// or Reset restores the first state.
        /// </summary>
        private Button _btnAddZone, _btnScanZones, _btnFinish;
        private Label _lblStatus;
        private GroupBox _pdfGroup;
        private Button _btnClearSelection;
        private CheckBox _chkKeepHighlight;
        private Panel _colorHighlightPanel;
        private Label _lblCharSpacing, _lblLineSpacing;
        private Panel _previewContainer;
        private PictureBox _previewPictureBox;
        /// <summary>
        /// The rich text box and the preview picture box occupy the same spot in _previewContainer
        /// and are shown one at a time, and the scrollbar handlers and updaters check Visible to
        /// decide which of them they drive.
        /// </summary>
        private RichTextBox _txtEditText;
        /// <summary>
        /// The custom bars sit in the group box beside the preview container, not inside it, and
        /// scroll the content either by moving the picture box or by sending scroll messages to the
        /// rich text box.
        /// </summary>
        private CustomVScrollBar _customVScroll;
        private CustomHScrollBar _customHScroll;

        private bool _isUpdating = false;
        /// <summary>
        /// Annotation created by the last successful scan; it is already in the document, and Reset
        /// removes it again unless Save ran first, which only drops this reference.
        /// </summary>
        private Annotation _currentAnnotation;

        // Состояние (только одна зона за раз)
        private RectangleF _currentZone;
        /// <summary>
        /// _currentZone is meaningful only while _hasZone is true; ClearZones resets the flag but
        /// leaves the rectangle as it was.
        /// </summary>
        private bool _hasZone;
        /// <summary>
        /// Standard Win32 scroll message ids and the thumb-track request code, used to scroll the
        /// rich text box to an absolute position.
        /// </summary>
        private const int WM_VSCROLL = 0x0115;
        private const int WM_HSCROLL = 0x0114;
        private const int SB_THUMBTRACK = 5;
        private const int VERTICAL_SCROLL_OFFSET = 8;
        private const int HORIZONTAL_SCROLL_OFFSET = 25;
        private const int VERTICAL_SCROLL_OFFSET_TOP = 30;
        private const int HORIZONTAL_SCROLL_OFFSET_LEFT = 15;
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        /// <summary>
        /// Temporary highlight over the current zone, kept so it can be removed when the zone is
        /// replaced or cleared.
        /// </summary>
        private Annotation _currentHighlight;

        /// <summary>
        /// Raised when the user chooses to edit existing text that the zone overlaps; the handler
        /// receives that overlapped annotation.
        /// </summary>
        public event EventHandler<EditTextEventArgs> RequestTextEditor;

        /// <summary>
        /// Background colour for the next scan and the current annotation; it starts as the first
        /// preset and changes through the swatches or the custom dialog.
        /// </summary>
        private Color _selectedHighlightColor = Color.White;
        /// <summary>
        /// Each preset becomes a 25 px swatch placed 30 px after the previous one, so four presets
        /// put the custom-colour button at x = 120.
        /// </summary>
        private readonly Color[] _presetHighlightColors = {
            Color.White,
            Color.FromArgb(128, 128, 128),   // тёмно-серый
            Color.FromArgb(0, 0, 0) ,// чёрный
            Color.FromArgb(212, 12, 12)   // красный
        };

        /// <summary>
        /// Order matters: the manager's event is hooked before any zone can be chosen,
        /// InitializeComponent creates the controls that SetupCustomScrollbars, LoadFonts and
        /// SetupEvents then use, and the preview click is wired only after the picture box exists.
        /// </summary>
        public OcrZonePanel(PdfViewer viewer)
        {
            _viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
            _ocrManager = new OcrZoneManager(_viewer);
            _ocrManager.OcrZoneSelected += OnOcrZoneSelected;

            InitializeComponent();

            SetupCustomScrollbars();
            LoadFonts();
            SetupEvents();

            _previewPictureBox.Click += (s, e) =>
            {
                StartEditMode();
            };

            _viewer.AnnotationPositionChanged += Viewer_AnnotationPositionChanged;
            _viewer?.SetTextExportMode(true);
        }

        /// <summary>
        /// Reacts only when the viewer's selected item is the annotation this panel is editing,
        /// matched by Id; the moved bounds are copied over, and the preview is re-measured and
        /// repainted.
        /// </summary>
        private void Viewer_AnnotationPositionChanged(object sender, EventArgs e)
        {
            if (_currentAnnotation != null && _viewer.SelectedItem != null
                && _viewer.SelectedItem.Id == _currentAnnotation.Id)
            {
                _currentAnnotation.Bounds = _viewer.SelectedItem.Bounds;
                UpdatePreviewPictureBoxSize();
                _previewPictureBox.Invalidate();
            }
        }

        /// <summary>
        /// Builds the whole UI with a running y offset for the outer controls and y2 inside the
        /// font group, each section adding its height plus a gap; for example, the title occupies y
        /// 10 to 45 and the preview group then adds 190.
        /// </summary>
        private void InitializeComponent()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(60, 60, 60);
            Padding = new Padding(10);
            AutoScroll = true;

            int y = 10;

            var lblTitle = new Label
            {
                Text = "Исправить/Заменить текст",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(280, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(lblTitle);

            y += 35;

            // Группа для окна предпросмотра
            var pdfGroup1 = new GroupBox
            {
                Text = "Редактирование текста",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(285, 185),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _previewContainer = new Panel
            {
                Location = new Point(5, 15),
                Size = new Size(260, 150),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AutoScroll = false
            };

            _previewPictureBox = new PictureBox
            {
                Location = new Point(0, 0),
                Size = _previewContainer.ClientSize,
                BackColor = Color.White,
                SizeMode = PictureBoxSizeMode.AutoSize,
                Visible = true
            };
            _previewPictureBox.Paint += PreviewPictureBox_Paint;

            _txtEditText = new RichTextBox
            {
                Multiline = true,
                WordWrap = false,
                ScrollBars = RichTextBoxScrollBars.None,
                BackColor = Color.White,
                Visible = false,
                Location = new Point(0, 0),
                Size = _previewContainer.Size
            };

            _previewContainer.Controls.Add(_previewPictureBox);
            _previewContainer.Controls.Add(_txtEditText);

            pdfGroup1.Controls.Add(_previewContainer);
            Controls.Add(pdfGroup1);

            y += 190;

            _btnAddZone = new Button
            {
                Text = "Выделить",
                Location = new Point(10, y),
                Size = new Size(90, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnAddZone.Click += (s, e) => 
            {
                ClearZones();
                _ocrManager.SetOcrZoneMode(true);
            };
            Controls.Add(_btnAddZone);

            _btnScanZones = new Button
            {
                Text = "Сканировать",
                Location = new Point(105, y),
                Size = new Size(90, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnScanZones.Click += BtnScanZones_Click;
            Controls.Add(_btnScanZones);

            _btnClearSelection = new Button
            {
                Text = "Сбросить",
                Location = new Point(200, y),
                Size = new Size(90, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnClearSelection.Click += (s, e) => { ClearZonesAndSelection(); };
            Controls.Add(_btnClearSelection);

            y += 40;

            _pdfGroup = new GroupBox
            {
                Text = "Настройки шрифта",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 265),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _lblStatus = new Label
            {
                Text = "Текст выделен",
                ForeColor = Color.White,
                Location = new Point(10, 20),
                AutoSize = true
            };
            _pdfGroup.Controls.Add(_lblStatus);

            int y2 = 50;
            var lblFont = new Label { Text = "Шрифт:", ForeColor = Color.White, Location = new Point(10, y2), AutoSize = true };
            _cmbFont = new ComboBox
            {
                Location = new Point(90, y2 - 3),
                Size = new Size(180, 22),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _pdfGroup.Controls.Add(lblFont);
            _pdfGroup.Controls.Add(_cmbFont);

            y2 += 30;
            var lblFontSize = new Label { Text = "Размер:", ForeColor = Color.White, Location = new Point(10, y2), AutoSize = true };
            _numSize = new NumericUpDown
            {
                Location = new Point(90, y2 - 3),
                Size = new Size(80, 20),
                Minimum = 8,
                Maximum = 72,
                Value = 12
            };
            _pdfGroup.Controls.Add(lblFontSize);
            _pdfGroup.Controls.Add(_numSize);

            y2 += 30;
            _chkBold = new CheckBox { Text = "Жирный", ForeColor = Color.White, Location = new Point(10, y2), AutoSize = true };
            _chkItalic = new CheckBox { Text = "Курсив", ForeColor = Color.White, Location = new Point(90, y2), AutoSize = true };
            _chkUnderline = new CheckBox { Text = "Подчёрк", ForeColor = Color.White, Location = new Point(170, y2), AutoSize = true };
            _pdfGroup.Controls.Add(_chkBold);
            _pdfGroup.Controls.Add(_chkItalic);
            _pdfGroup.Controls.Add(_chkUnderline);

            y2 += 30;
            _lblCharSpacing = new Label { Text = "Интервал знаков:", ForeColor = Color.White, Location = new Point(10, y2), AutoSize = true };
            _numCharSpacing = new NumericUpDown
            {
                Location = new Point(130, y2 - 3),
                Size = new Size(80, 20),
                Minimum = 0,
                Maximum = 20m,
                DecimalPlaces = 1,
                Increment = 0.5m,   // шаг 0.5
                Value = 0m
            };
            _pdfGroup.Controls.Add(_lblCharSpacing);
            _pdfGroup.Controls.Add(_numCharSpacing);

            y2 += 30;
            _lblLineSpacing = new Label { Text = "Интервал строк:", ForeColor = Color.White, Location = new Point(10, y2), AutoSize = true };
            _numLineSpacing = new NumericUpDown
            {
                Location = new Point(130, y2 - 3),
                Size = new Size(80, 20),
                Minimum = 80,
                Maximum = 300,
                DecimalPlaces = 1,
                Increment = 5m,     // шаг 5%
                Value = 120m
            };
            _pdfGroup.Controls.Add(_lblLineSpacing);
            _pdfGroup.Controls.Add(_numLineSpacing);

            y2 += 30;
            _chkKeepHighlight = new CheckBox
            {
                Text = "Добавить фон",
                ForeColor = Color.White,
                Location = new Point(10, y2),
                AutoSize = true,
                Checked = true
            };
            _chkKeepHighlight.CheckedChanged += ChkKeepHighlight_CheckedChanged;
            _pdfGroup.Controls.Add(_chkKeepHighlight);

            y2 += 25;
            var lblFillColor = new Label { Text = "Цвет фона:", ForeColor = Color.White, Location = new Point(10, y2), AutoSize = true };
            _pdfGroup.Controls.Add(lblFillColor);

            _colorHighlightPanel = new Panel
            {
                Location = new Point(110, y2 - 2),
                Size = new Size(155, 25),
                BackColor = Color.Transparent
            };

            int colorX = 0;
            foreach (var color in _presetHighlightColors)
            {
                var btn = CreateHighlightColorButton(color, colorX);
                _colorHighlightPanel.Controls.Add(btn);
                colorX += 30;
            }

            var btnOther = new Button
            {
                Location = new Point(colorX, 0),
                Size = new Size(25, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 60, 60),
                FlatAppearance = { BorderSize = 0 }
            };
            if (Properties.Resources.Palette_min != null)
            {
                btnOther.Image = Properties.Resources.Palette_min;
                btnOther.ImageAlign = ContentAlignment.MiddleCenter;
            }
            else
            {
                btnOther.Text = "...";
                btnOther.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            }
            btnOther.Click += BtnOtherHighlightColor_Click;
            _colorHighlightPanel.Controls.Add(btnOther);

            _pdfGroup.Controls.Add(_colorHighlightPanel);
            Controls.Add(_pdfGroup);

            y += _pdfGroup.Height + 10;

            _btnFinish = new Button
            {
                Text = "Сохранить",
                Location = new Point(10, y),
                Size = new Size(280, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };            
            _btnFinish.Click += BtnFinish_Click;
            Controls.Add(_btnFinish);
            _btnFinish.Enabled = false;
        }

        /// <summary>
        /// Creates one preset swatch whose Tag carries its colour; both the click handler and the
        /// border reset rely on that Tag, which is also what tells swatches apart from the
        /// custom-colour button, since that button has no Tag.
        /// </summary>
        private Button CreateHighlightColorButton(Color color, int x)
        {
            var btn = new Button
            {
                Location = new Point(x, 0),
                Size = new Size(25, 23),
                BackColor = color,
                FlatStyle = FlatStyle.Flat,
                Tag = color,   // сохраняем цвет
                FlatAppearance = { BorderColor = Color.FromArgb(100, 100, 100), BorderSize = 1 }
            };
            btn.Click += BtnHighlightPresetColor_Click;
            return btn;
        }

        /// <summary>
        /// Greys every swatch border and marks the clicked one red. When a scanned annotation
        /// exists and background is on, the colour is applied at once and page and preview are
        /// redrawn. With background off, only the stored choice changes, and it takes effect once
        /// the box is ticked again.
        /// </summary>
        private void BtnHighlightPresetColor_Click(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.Tag is Color color)
            {
                _selectedHighlightColor = color;
                // Снимаем выделение со всех кнопок цветов
                foreach (Control ctrl in _colorHighlightPanel.Controls)
                {
                    if (ctrl is Button b && b.Tag is Color)
                        b.FlatAppearance.BorderColor = Color.FromArgb(100, 100, 100);
                }
                // Выделяем выбранную
                btn.FlatAppearance.BorderColor = Color.Red;

                // Немедленно обновляем цвет фона у текущей аннотации, если фон включён
                if (_currentAnnotation != null && _chkKeepHighlight.Checked)
                {
                    _currentAnnotation.BackgroundColor = _selectedHighlightColor;
                    _viewer.RenderCurrentPage();
                    UpdatePreview();
                    UpdatePreviewPictureBoxSize();
                }
            }
        }

        /// <summary>
        /// The custom dialog opens on the current colour. On OK, all swatch borders are cleared
        /// because the choice may match none of them, and the annotation is updated under the same
        /// conditions as a preset click; Cancel changes nothing.
        /// </summary>
        private void BtnOtherHighlightColor_Click(object sender, EventArgs e)
        {
            using (var custom = new Forms.CustomColorDialog(_selectedHighlightColor))
            {
                if (custom.ShowDialog(this) == DialogResult.OK)
                {
                    _selectedHighlightColor = custom.SelectedColor;
                    // Снимаем выделение со всех кнопок цветов
                    foreach (Control ctrl in _colorHighlightPanel.Controls)
                    {
                        if (ctrl is Button b && b.Tag is Color)
                            b.FlatAppearance.BorderColor = Color.FromArgb(100, 100, 100);
                    }

                    // Немедленно обновляем цвет фона у текущей аннотации, если фон включён
                    if (_currentAnnotation != null && _chkKeepHighlight.Checked)
                    {
                        _currentAnnotation.BackgroundColor = _selectedHighlightColor;
                        _viewer.RenderCurrentPage();
                        UpdatePreview();
                        UpdatePreviewPictureBoxSize();
                    }
                }
            }
        }

        /// <summary>
        /// Creates both bars, parents them to the preview's group box so they can lie just outside
        /// the container, and wires every event that can change content or viewport size to the
        /// matching updater.
        /// </summary>
        private void SetupCustomScrollbars()
        {
            _customVScroll = new CustomVScrollBar
            {
                Width = 12,
                TrackColor = Color.FromArgb(240, 240, 240),
                ThumbColor = Color.FromArgb(160, 160, 160),
                ThumbHoverColor = Color.FromArgb(120, 120, 120),
                BorderColor = Color.FromArgb(180, 180, 180),
                SmallChange = 10,
                LargeChange = 50
            };

            _customHScroll = new CustomHScrollBar
            {
                Height = 12,
                TrackColor = Color.FromArgb(240, 240, 240),
                ThumbColor = Color.FromArgb(160, 160, 160),
                ThumbHoverColor = Color.FromArgb(120, 120, 120),
                BorderColor = Color.FromArgb(180, 180, 180),
                SmallChange = 10,
                LargeChange = 50
            };

            // If the container were not inside a GroupBox, the bars would be added to no parent,
            // and both updaters return early for the same reason.
            var pdfGroup = _previewContainer.Parent as GroupBox;
            if (pdfGroup != null)
            {
                pdfGroup.Controls.Add(_customVScroll);
                pdfGroup.Controls.Add(_customHScroll);
                _customVScroll.BringToFront();
                _customHScroll.BringToFront();
            }

            _customVScroll.ValueChanged += (s, e) =>
            {
                if (!_customVScroll.Visible) return;

                if (_previewPictureBox.Visible)
                {
                    // Scrolling the preview moves the picture box up by the bar value; for
                    // example, a value of 40 puts its top at -40, so content from row 40 downward
                    // is shown.
                    _previewPictureBox.Top = -_customVScroll.Value;
                }
                else if (_txtEditText.Visible)
                {
                    // The target position goes in the high word of wParam and SB_THUMBTRACK in the
                    // low word, so a value of 40 gives (40 << 16) | 5 = 2621445.
                    SendMessage(_txtEditText.Handle, WM_VSCROLL, (_customVScroll.Value << 16) | SB_THUMBTRACK, 0);
                }
            };

            _customHScroll.ValueChanged += (s, e) =>
            {
                if (!_customHScroll.Visible) return;

                if (_previewPictureBox.Visible)
                {
                    _previewPictureBox.Left = -_customHScroll.Value;
                }
                else if (_txtEditText.Visible)
                {
                    SendMessage(_txtEditText.Handle, WM_HSCROLL, (_customHScroll.Value << 16) | SB_THUMBTRACK, 0);
                }
            };

            // A change in the picture box size, in the rich text content, font or size, or in the
            // container or panel size recomputes the bars; each updater does nothing unless its
            // own control is the visible one.
            _previewPictureBox.SizeChanged += (s, e) => UpdateScrollbarsForPreview();
            _txtEditText.ContentsResized += (s, e) => UpdateScrollbarsForRichText();
            _txtEditText.TextChanged += (s, e) => UpdateScrollbarsForRichText();
            _txtEditText.FontChanged += (s, e) => UpdateScrollbarsForRichText();
            _txtEditText.ClientSizeChanged += (s, e) => UpdateScrollbarsForRichText();
            _previewContainer.Resize += (s, e) =>
            {
                UpdateScrollbarsForPreview();
                UpdateScrollbarsForRichText();
            };
            this.Resize += (s, e) =>
            {
                UpdateScrollbarsForPreview();
                UpdateScrollbarsForRichText();
            };
            // Each wheel event moves the bar by SmallChange (10), upward for a positive Delta, and
            // clamps the result to the bar's range; the size of Delta is not used, only its sign.
            _previewContainer.MouseWheel += (s, e) =>
            {
                if (_customVScroll.Visible && _previewPictureBox.Visible)
                {
                    int delta = e.Delta > 0 ? -_customVScroll.SmallChange : _customVScroll.SmallChange;
                    int newValue = _customVScroll.Value + delta;
                    newValue = Math.Max(_customVScroll.Minimum, Math.Min(_customVScroll.Maximum, newValue));
                    _customVScroll.Value = newValue;
                }
            };
            // Same wheel handling for the rich text box while it is in edit mode.
            _txtEditText.MouseWheel += (s, e) =>
            {
                if (_customVScroll.Visible && _txtEditText.Visible)
                {
                    int delta = e.Delta > 0 ? -_customVScroll.SmallChange : _customVScroll.SmallChange;
                    int newValue = _customVScroll.Value + delta;
                    newValue = Math.Max(_customVScroll.Minimum, Math.Min(_customVScroll.Maximum, newValue));
                    _customVScroll.Value = newValue;
                }
            };

            // Initial pass, so the bars start hidden or sized to the picture box as it is at
            // construction.
            UpdateScrollbarsForPreview();
        }

        /// <summary>
        /// Shows each bar only when the content is larger than the container's client area. The
        /// vertical bar is placed 5 px right of the container and the horizontal bar 5 px below it,
        /// both clamped into the group box, and each is shortened by the other's thickness when
        /// both are shown.
        /// </summary>
        private void UpdateScrollbarsForPreview()
        {
            if (_previewPictureBox == null || !_previewPictureBox.Visible) return;

            var pdfGroup = _previewContainer.Parent as GroupBox;
            if (pdfGroup == null) return;

            int visibleWidth = _previewContainer.ClientSize.Width;
            int visibleHeight = _previewContainer.ClientSize.Height;
            int contentWidth = _previewPictureBox.Width;
            int contentHeight = _previewPictureBox.Height;

            // For example, with a 150 px visible height, 300 px of content and no horizontal bar,
            // the viewport is 150 and Maximum becomes 300 - 150 = 150, so the largest value shows
            // the bottom edge of the content.
            bool needVertical = contentHeight > visibleHeight;
            bool needHorizontal = contentWidth > visibleWidth;

            int containerLeft = _previewContainer.Left;
            int containerTop = _previewContainer.Top;
            int vScrollWidth = _customVScroll.Width;
            int hScrollHeight = _customHScroll.Height;
            int parentWidth = pdfGroup.ClientSize.Width;
            int parentHeight = pdfGroup.ClientSize.Height;

            if (needVertical)
            {
                _customVScroll.Visible = true;
                int vX = containerLeft + visibleWidth + 5;
                if (vX + vScrollWidth > parentWidth) vX = parentWidth - vScrollWidth;
                int vY = containerTop;
                int vHeight = visibleHeight - (needHorizontal ? hScrollHeight : 0);
                if (vY + vHeight > parentHeight) vHeight = parentHeight - vY;
                _customVScroll.Location = new Point(vX, vY);
                _customVScroll.Height = vHeight;

                int viewport = visibleHeight - (needHorizontal ? hScrollHeight : 0);
                int maxScroll = contentHeight - viewport;
                if (maxScroll < 0) maxScroll = 0;
                _customVScroll.Maximum = maxScroll;
                _customVScroll.LargeChange = viewport;
                // Clamping Value to the new Maximum keeps it from pointing past the end when the
                // content shrinks.
                if (_customVScroll.Value > maxScroll) _customVScroll.Value = maxScroll;
            }
            else
            {
                _customVScroll.Visible = false;
            }

            if (needHorizontal)
            {
                _customHScroll.Visible = true;
                int hX = containerLeft;
                int hY = containerTop + visibleHeight + 5;
                if (hY + hScrollHeight > parentHeight) hY = parentHeight - hScrollHeight;
                int hWidth = visibleWidth - (needVertical ? vScrollWidth : 0);
                if (hX + hWidth > parentWidth) hWidth = parentWidth - hX;
                _customHScroll.Location = new Point(hX, hY);
                _customHScroll.Width = hWidth;

                int viewport = visibleWidth - (needVertical ? vScrollWidth : 0);
                int maxScroll = contentWidth - viewport;
                if (maxScroll < 0) maxScroll = 0;
                _customHScroll.Maximum = maxScroll;
                _customHScroll.LargeChange = viewport;
                if (_customHScroll.Value > maxScroll) _customHScroll.Value = maxScroll;
            }
            else
            {
                _customHScroll.Visible = false;
            }

            _customVScroll.Invalidate();
            _customHScroll.Invalidate();
        }

        /// <summary>
        /// Same layout rules as the preview updater, with three differences: content size comes
        /// from the rich text box's preferred size at its current width, the bars sit directly
        /// against the box with no 5 px gap, and a bar that is not needed is also reset to 0.
        /// </summary>
        private void UpdateScrollbarsForRichText()
        {
            if (_txtEditText == null || !_txtEditText.Visible) return;

            var pdfGroup = _previewContainer.Parent as GroupBox;
            if (pdfGroup == null) return;

            // Asks for the size the text needs at the current width with unlimited height; that
            // width and height are then compared with the visible area.
            Size preferredSize = _txtEditText.GetPreferredSize(new Size(_txtEditText.Width, Int32.MaxValue));
            int visibleWidth = _txtEditText.Width;
            int visibleHeight = _txtEditText.Height;
            int contentHeight = preferredSize.Height;
            int contentWidth = preferredSize.Width;

            bool needVertical = contentHeight > visibleHeight;
            bool needHorizontal = contentWidth > visibleWidth;

            int containerLeft = _previewContainer.Left + _txtEditText.Left;
            int containerTop = _previewContainer.Top + _txtEditText.Top;

            int vScrollWidth = _customVScroll.Width;
            int hScrollHeight = _customHScroll.Height;
            int parentWidth = pdfGroup.ClientSize.Width;
            int parentHeight = pdfGroup.ClientSize.Height;

            if (needVertical)
            {
                _customVScroll.Visible = true;
                int vX = containerLeft + visibleWidth;
                if (vX + vScrollWidth > parentWidth) vX = parentWidth - vScrollWidth;
                int vY = containerTop;
                int vHeight = visibleHeight - (needHorizontal ? hScrollHeight : 0);
                if (vY + vHeight > parentHeight) vHeight = parentHeight - vY;
                _customVScroll.Location = new Point(vX, vY);
                _customVScroll.Height = vHeight;

                int viewport = visibleHeight - (needHorizontal ? hScrollHeight : 0);
                int maxScroll = contentHeight - viewport;
                if (maxScroll < 0) maxScroll = 0;
                _customVScroll.Maximum = maxScroll;
                _customVScroll.LargeChange = viewport;
                if (_customVScroll.Value > maxScroll) _customVScroll.Value = maxScroll;
            }
            else
            {
                _customVScroll.Visible = false;
                _customVScroll.Value = 0;
            }

            if (needHorizontal)
            {
                _customHScroll.Visible = true;
                int hX = containerLeft;
                int hY = containerTop + visibleHeight;
                if (hY + hScrollHeight > parentHeight) hY = parentHeight - hScrollHeight;
                int hWidth = visibleWidth - (needVertical ? vScrollWidth : 0);
                if (hX + hWidth > parentWidth) hWidth = parentWidth - hX;
                _customHScroll.Location = new Point(hX, hY);
                _customHScroll.Width = hWidth;

                int viewport = visibleWidth - (needVertical ? vScrollWidth : 0);
                int maxScroll = contentWidth - viewport;
                if (maxScroll < 0) maxScroll = 0;
                _customHScroll.Maximum = maxScroll;
                _customHScroll.LargeChange = viewport;
                if (_customHScroll.Value > maxScroll) _customHScroll.Value = maxScroll;
            }
            else
            {
                _customHScroll.Visible = false;
                _customHScroll.Value = 0;
            }

            _customVScroll.Invalidate();
            _customHScroll.Invalidate();
        }


        /// <summary>
        /// Fills a fixed list of common font names and selects Arial. This runs before SetupEvents
        /// hooks SelectedIndexChanged, so the selection applies nothing yet.
        /// </summary>
        private void LoadFonts()
        {
            _cmbFont.Items.Clear();
            var standardFonts = new[] { "Arial", "Times New Roman", "Courier New", "Verdana",
                                        "Tahoma", "Calibri", "Segoe UI", "Georgia",
                                        "Comic Sans MS", "Trebuchet MS", "Microsoft Sans Serif" };
            _cmbFont.Items.AddRange(standardFonts);
            _cmbFont.SelectedIndex = 0;
        }

        /// <summary>
        /// Every font control writes straight into the current annotation, so none of them has any
        /// effect until a scan has created one.
        /// </summary>
        private void SetupEvents()
        {
            _cmbFont.SelectedIndexChanged += (s, e) => ApplyStyleToCurrentAnnotation();
            _numSize.ValueChanged += (s, e) => ApplyStyleToCurrentAnnotation();
            _chkBold.CheckedChanged += (s, e) => ApplyStyleToCurrentAnnotation();
            _chkItalic.CheckedChanged += (s, e) => ApplyStyleToCurrentAnnotation();
            _chkUnderline.CheckedChanged += (s, e) => ApplyStyleToCurrentAnnotation();
            _numCharSpacing.ValueChanged += (s, e) => ApplyStyleToCurrentAnnotation();
            _numLineSpacing.ValueChanged += (s, e) => ApplyStyleToCurrentAnnotation();
            _txtEditText.TextChanged += TxtEditText_TextChanged;
        }

        /// <summary>
        /// Copies the full style from the controls into the annotation on any single change, so the
        /// annotation always mirrors the controls. Text colour is always forced to black, and with
        /// background off the background becomes Transparent and UseBackground false. Page and
        /// preview are then redrawn and the preview is resized.
        /// </summary>
        private void ApplyStyleToCurrentAnnotation()
        {
            if (_currentAnnotation == null) return;

            _currentAnnotation.FontName = _cmbFont.SelectedItem?.ToString() ?? "Arial";
            _currentAnnotation.FontSize = (float)_numSize.Value;
            _currentAnnotation.FontBold = _chkBold.Checked;
            _currentAnnotation.FontItalic = _chkItalic.Checked;
            _currentAnnotation.FontUnderline = _chkUnderline.Checked;
            _currentAnnotation.CharacterSpacing = (float)_numCharSpacing.Value;
            // Percent to multiplier, so 150 becomes 1.5.
            _currentAnnotation.LineSpacing = (float)_numLineSpacing.Value / 100f;
            _currentAnnotation.Color = Color.Black;
            _currentAnnotation.BackgroundColor = _chkKeepHighlight.Checked ? _selectedHighlightColor : Color.Transparent;
            _currentAnnotation.UseBackground = _chkKeepHighlight.Checked;

            _viewer.RenderCurrentPage();
            UpdatePreview();
            UpdatePreviewPictureBoxSize();
        }

        /// <summary>
        /// Edits update both Text and TextLines, split on '\n' like the preview painter, then
        /// redraw the page and resize the preview. Setting the box's Text from code also runs this
        /// handler.
        /// </summary>
        private void TxtEditText_TextChanged(object sender, EventArgs e)
        {
            if (_currentAnnotation == null) return;
            string newText = _txtEditText.Text;
            _currentAnnotation.Text = newText;
            _currentAnnotation.TextLines = newText.Split('\n').ToList();
            _viewer.RenderCurrentPage();
            UpdatePreview();
            UpdatePreviewPictureBoxSize();
        }

        private void UpdatePreview()
        {
            _previewPictureBox?.Invalidate();
        }

        /// <summary>
        /// Sizes the picture box to the text as it will be painted: width is the widest line
        /// measured with character spacing, plus 10; height is line count times font height times
        /// LineSpacing, plus 10. For example, a 16 px font height, LineSpacing 1.2 and 3 lines give
        /// (int)(3 × 19.2) + 10 = 67 px.
        /// </summary>
        private void UpdatePreviewPictureBoxSize()
        {
            if (_currentAnnotation == null) return;

            using (Graphics g = _previewPictureBox.CreateGraphics())
            {
                FontStyle style = FontStyle.Regular;
                if (_currentAnnotation.FontBold) style |= FontStyle.Bold;
                if (_currentAnnotation.FontItalic) style |= FontStyle.Italic;
                if (_currentAnnotation.FontUnderline) style |= FontStyle.Underline;

                // The font is built from the annotation on every call and disposed right away, so
                // nothing here caches font state between changes.
                using (Font font = new Font(_currentAnnotation.FontName, _currentAnnotation.FontSize, style))
                {
                    float charSpacing = _currentAnnotation.CharacterSpacing;
                    float baseHeight = font.GetHeight(g);
                    float lineSpacing = baseHeight * _currentAnnotation.LineSpacing;

                    // Вычисляем максимальную ширину строки с учётом CharacterSpacing
                    string[] lines = _currentAnnotation.Text.Split('\n');
                    float maxWidth = 0;
                    foreach (var line in lines)
                    {
                        float lineWidth = MeasureStringWidth(g, line, font, charSpacing);
                        if (lineWidth > maxWidth) maxWidth = lineWidth;
                    }

                    int width = (int)maxWidth + 10;
                    int height = (int)(lines.Length * lineSpacing) + 10;
                    _previewPictureBox.Size = new Size(width, height);
                }
            }
            // Recomputed explicitly because the new size may now exceed or fit inside the
            // container.
            UpdateScrollbarsForPreview();
        }

        /// <summary>
        /// With spacing 0, the whole line is measured at once. Otherwise each character is measured
        /// alone and the spacing is added after every character, including the last; for example,
        /// widths 8 and 9 with spacing 2 give 8 + 2 + 9 + 2 = 21. Empty or null text measures 0.
        /// </summary>
        private float MeasureStringWidth(Graphics g, string text, Font font, float charSpacing)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            if (charSpacing == 0)
            {
                return g.MeasureString(text, font).Width;
            }
            else
            {
                float totalWidth = 0;
                foreach (char c in text)
                {
                    float charWidth = g.MeasureString(c.ToString(), font).Width;
                    totalWidth += charWidth + charSpacing;
                }
                return totalWidth;
            }
        }

        /// <summary>
        /// Paints the annotation the same way UpdatePreviewPictureBoxSize measures it: lines start
        /// at 5,5, each line moves down by font height times LineSpacing, and characters are drawn
        /// one by one with CharacterSpacing when that value is non-zero. With no annotation or
        /// empty text, grey instructions are drawn instead.
        /// </summary>
        private void PreviewPictureBox_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);

            if (_currentAnnotation == null || string.IsNullOrEmpty(_currentAnnotation.Text))
            {
                using (Font font = new Font("Segoe UI", 10))
                using (SolidBrush brush = new SolidBrush(Color.Gray))
                {
                    e.Graphics.DrawString("Выделите фрагмент текста\nНажмите: Сканировать\nВнесите исправления\nСохраните изменения", font, brush, 5, 5);
                }
                return;
            }

            FontStyle style = FontStyle.Regular;
            if (_currentAnnotation.FontBold) style |= FontStyle.Bold;
            if (_currentAnnotation.FontItalic) style |= FontStyle.Italic;
            if (_currentAnnotation.FontUnderline) style |= FontStyle.Underline;

            using (Font font = new Font(_currentAnnotation.FontName, _currentAnnotation.FontSize, style))
            using (Brush textBrush = new SolidBrush(_currentAnnotation.Color))
            {
                float charSpacing = _currentAnnotation.CharacterSpacing;
                float lineSpacing = font.GetHeight(e.Graphics) * _currentAnnotation.LineSpacing;
                string[] lines = _currentAnnotation.Text.Split('\n');
                float yPos = 5;

                foreach (string line in lines)
                {
                    if (charSpacing == 0)
                    {
                        e.Graphics.DrawString(line, font, textBrush, 5, yPos);
                    }
                    else
                    {
                        float x = 5;
                        foreach (char c in line)
                        {
                            string charStr = c.ToString();
                            var size = e.Graphics.MeasureString(charStr, font);
                            e.Graphics.DrawString(charStr, font, textBrush, x, yPos);
                            // The advance is the single character's measured width plus spacing,
                            // matching MeasureStringWidth, so the painted text fits the computed
                            // box width.
                            x += size.Width + charSpacing;
                        }
                    }
                    yPos += lineSpacing;
                }
            }
        }

        /// <summary>
        /// A click on the preview swaps it for the rich text box loaded with the annotation text;
        /// only a new scan or Reset shows the picture box again, and Save hides both. Without an
        /// annotation the click does nothing.
        /// </summary>
        private void StartEditMode()
        {
            if (_currentAnnotation == null) return;

            _previewPictureBox.Visible = false;
            _txtEditText.Visible = true;
            _txtEditText.Text = _currentAnnotation.Text;
            _txtEditText.Focus();
            UpdateScrollbarsForRichText();
        }

        /// <summary>
        /// Public entry point that recognizes the whole current page through the manager,
        /// separately from the zone workflow. It refuses when no pages are loaded, and when the
        /// page already has text annotations it highlights them while asking whether to continue.
        /// </summary>
        public async Task ScanFullPageAsync()
        {
            if (_viewer == null || _viewer.TotalPages == 0)
            {
                CustomMessageBox.Show("Сначала откройте или создайте PDF файл.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Проверка смешанного содержимого
            if (HasTextAnnotationsOnCurrentPage())
            {
                _ocrManager.AddTempHighlightsForTextAnnotations();
                var answer = CustomMessageBox.Show("На этой странице уже есть редактируемый текст.\nПродолжить?", "Смешанное содержимое", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // The highlights are removed before the answer is checked, so they disappear on
                // both Yes and No.
                _ocrManager.ClearAllTempHighlights();
                if (answer != DialogResult.Yes)
                    return;
            }

            var loading = LoadingDialog.ShowLoading(_viewer.FindForm(), "Распознавание текста...");
            try
            {
                await _ocrManager.ProcessOcrPageAsync();
            }
            finally
            {
                // Closing in finally keeps the loading dialog from staying open if recognition
                // throws.
                loading.CloseDialog();
            }
        }

        /// <summary>
        /// Runs the zone workflow: an overlap check that may hand off to the text editor, a guard
        /// for a missing zone, recognition with the buttons locked, and finally a text annotation
        /// built from the recognized lines with the current style. The overlap check returns false
        /// when there is no zone, so the missing-zone message still appears.
        /// </summary>
        private async void BtnScanZones_Click(object sender, EventArgs e)
        {
            if (CurrentZoneIntersectsExistingText())
            {
                var answer = CustomMessageBox.Show(
                    "Выделенная область пересекается с уже существующим текстом.\n" +
                    "Хотите отредактировать существующий текст или всё равно добавить новый?\n\n" +
                    "Да – редактировать существующий текст\n" +
                    "Нет – добавить новый текст поверх",
                    "Область занята",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (answer == DialogResult.Yes)
                {
                    // "Yes" discards the zone and hands the text it overlaps to the text editor
                    // tab instead of scanning.
                    var existing = _viewer.GetDocument().Annotations.First(a => a.PageNumber == _viewer.CurrentPage
                        && a.Type == AnnotationType.Text && a.Bounds.IntersectsWith(_currentZone));
                    ClearZonesAndSelection();
                    RequestTextEditor?.Invoke(this, new EditTextEventArgs(existing)); // просим переключиться на вкладку редактирования
                    return;
                }
            }

            if (!_hasZone)
            {
                CustomMessageBox.Show("Сначала выделите фрагмент кнопкой «Выделить».", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Zone mode is turned off before recognition, so no new zone can be drawn while this
            // one is being read.
            _ocrManager.SetOcrZoneMode(false);
            // Scan, select and reset stay off while recognition runs, so the zone cannot be
            // scanned twice, replaced or discarded before its result arrives.
            _btnScanZones.Enabled = _btnAddZone.Enabled = _btnClearSelection.Enabled = false;
            string recognizedText;
            try
            {
                recognizedText = await RecognizeZoneTextAsync(_currentZone);
            }
            finally
            {
                // Only Reset is unlocked here. Scan and Select stay off until
                // ClearZonesAndSelection (empty result or Reset) or Save turns them back on, and
                // if recognition throws, the exception leaves after Reset has been re-enabled.
                _btnClearSelection.Enabled = true;
            }
            // A blank result removes the zone and its highlight and restores the initial button
            // state.
            if (string.IsNullOrWhiteSpace(recognizedText))
            {
                CustomMessageBox.Show("Не удалось распознать текст в блоках.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ClearZonesAndSelection();
                return;
            }

            // Создаём аннотацию
            var bounds = _currentZone;
            // Takes the zone rectangle as its bounds and every style field from the controls,
            // using the same mapping as ApplyStyleToCurrentAnnotation, so later control changes
            // keep it consistent.
            var annotation = new Annotation
            {
                PageNumber = _viewer.CurrentPage,
                Bounds = bounds,
                Color = Color.Black,
                BackgroundColor = _chkKeepHighlight.Checked ? _selectedHighlightColor : Color.Transparent,
                FontName = _cmbFont.SelectedItem?.ToString() ?? "Arial",
                FontSize = (float)_numSize.Value,
                FontBold = _chkBold.Checked,
                FontItalic = _chkItalic.Checked,
                FontUnderline = _chkUnderline.Checked,
                CharacterSpacing = (float)_numCharSpacing.Value,
                LineSpacing = (float)_numLineSpacing.Value / 100f,
                Type = AnnotationType.Text,
                Text = recognizedText,
                TextLines = recognizedText.Split('\n').ToList(),
                ExportAsGraphics = true,
                UseBackground = _chkKeepHighlight.Checked
            };

            // Added to the document at once so the viewer shows it; it is not in the history until
            // Save, and Reset removes it again.
            _viewer.GetDocument()?.Annotations.Add(annotation);
            _viewer.SetModified(true);
            _viewer.RebuildSelectableList();
            _viewer.RenderCurrentPage();

            _currentAnnotation = annotation;
            _previewPictureBox.Visible = true;
            _txtEditText.Visible = false;
            // Setting the hidden box's Text runs TxtEditText_TextChanged, which writes the same
            // text back into the annotation and redraws once more.
            _txtEditText.Text = recognizedText;
            _btnFinish.Enabled = true;      // кнопка сохранения разблокирована
            _btnScanZones.Enabled = false;
            _btnAddZone.Enabled = false;
            UpdatePreview();
            UpdatePreviewPictureBoxSize();
        }

        /// <summary>
        /// Commits the scanned annotation: writes the annotations to JSON, records an AddTextAction
        /// in the page history, saves the history, and for project documents also writes the
        /// project. The reference is cleared before ClearZones runs, so this path leaves the
        /// annotation in the document; the panel then returns to its initial buttons with both
        /// preview views hidden.
        /// </summary>
        private void BtnFinish_Click(object sender, EventArgs e)
        {
            if (_currentAnnotation != null)
            {
                // Явное сохранение перед сбросом выделения
                _viewer.GetDocument()?.SaveAnnotationsToJson();
                _viewer.GetHistoryForPage(_currentAnnotation.PageNumber).AddAction(new AddTextAction(_viewer,
                    _currentAnnotation.PageNumber, _currentAnnotation.Bounds.Location, null, _currentAnnotation));
                _viewer.SaveHistoryToJson();
                _viewer.SetModified(true);
            }
            if (_viewer.IsDikaProject)
            {
                _viewer.SaveCurrentToDika();
            }
            _currentAnnotation = null;
            _previewPictureBox.Visible = false;
            _txtEditText.Visible = false;
            _previewPictureBox.Image = null;
            _previewPictureBox.Invalidate();
            _btnFinish.Enabled = false;
            _btnScanZones.Enabled = true;
            _btnAddZone.Enabled = true;
            _btnClearSelection.Enabled = true;
            ClearZones();
            _ocrManager.SetOcrZoneMode(false);
            _viewer.RebuildSelectableList();
            _viewer.RenderCurrentPage();
        }

        /// <summary>
        /// Crops the zone to a bitmap through the manager, runs OcrService on a thread-pool thread,
        /// and rebuilds the text by grouping words into lines. Returns an empty string when there
        /// is no bitmap or no words. The using block spans the await, so the bitmap is disposed
        /// only after recognition finishes.
        /// </summary>
        private async Task<string> RecognizeZoneTextAsync(RectangleF zone)
        {
            var ocrService = new OcrService();
            using (Bitmap bmp = _ocrManager.GetRegionBitmap(zone))
            {
                if (bmp == null) return "";
                var words = await Task.Run(() => ocrService.RecognizeImage(bmp));
                if (words == null || words.Count == 0) return "";

                // Сортировка по строкам и словам
                var sorted = words.OrderBy(w => w.Bounds.Y).ThenBy(w => w.Bounds.X).ToList();
                // Words sorted top to bottom and then left to right each join the first existing
                // line whose mean Y lies within 0.7 of that line's median word height; a word that
                // fits no line starts a new one.
                var lines = new List<List<OcrWord>>();
                foreach (var w in sorted)
                {
                    bool added = false;
                    foreach (var line in lines)
                    {
                        float lineY = line.Average(wd => wd.Bounds.Y);
                        // Element Count / 2 of the sorted heights is the median, the upper one for
                        // even counts. Example: words at Y 100 and 102 with heights 20 and 22 give
                        // a mean of 101 and a median of 22, so the limit is 15.4; a word at Y 110
                        // (distance 9) joins the line, while one at Y 125 (distance 24) starts a
                        // new line.
                        float lineHeight = line.Select(wd => wd.Bounds.Height).OrderBy(h => h).ElementAt(line.Count / 2);
                        if (Math.Abs(w.Bounds.Y - lineY) < lineHeight * 0.7f)
                        {
                            line.Add(w);
                            added = true;
                            break;
                        }
                    }
                    if (!added) lines.Add(new List<OcrWord> { w });
                }

                // Lines keep the order in which they were started, which follows the Y sort; words
                // inside each line are re-sorted by X because a word that joins later can lie left
                // of earlier ones.
                foreach (var line in lines)
                    line.Sort((a, b) => a.Bounds.X.CompareTo(b.Bounds.X));

                // Words are joined with single spaces and lines with '\n', the separator the rest
                // of the panel splits on.
                return string.Join("\n", lines.Select(line => string.Join(" ", line.Select(w => w.Text))));
            }
        }

        /// <summary>
        /// Handles a finished selection from the manager: the previous temporary highlight is
        /// removed first so only one zone is shown, then the rectangle is stored and a new
        /// highlight is added.
        /// </summary>
        private void OnOcrZoneSelected(object sender, RectangleF pdfRect)
        {
            // Удаляем предыдущее выделение (если было)
            if (_currentHighlight != null)
            {
                _ocrManager.RemoveTempHighlight(_currentHighlight);
            }

            _currentZone = pdfRect;
            _hasZone = true;
            _currentHighlight = _ocrManager.AddTempHighlight(pdfRect);

            UpdateStatus();
        }

        private void UpdateStatus()
        {
            _lblStatus.Text = _hasZone ? "Текст выделен" : "Текст не выделен";
        }

        /// <summary>
        /// Public so the host can drop the zone; it leaves zone mode and the current annotation as
        /// they are.
        /// </summary>
        public void ClearZones()
        {
            if (_currentHighlight != null)
            {
                _ocrManager.RemoveTempHighlight(_currentHighlight);
            }
            _hasZone = false;
            _currentHighlight = null;
            UpdateStatus();
        }

        /// <summary>
        /// Full reset used by the Reset button, an empty recognition, the overlap hand-off and
        /// ResetAll. It leaves zone mode, clears the zone, removes an unsaved annotation from the
        /// document (marking the document modified if it was there), and restores the initial
        /// buttons.
        /// </summary>
        private void ClearZonesAndSelection()
        {
            _ocrManager.SetOcrZoneMode(false);
            ClearZones();

            if (_currentAnnotation != null)
            {
                var doc = _viewer.GetDocument();
                if (doc != null && doc.Annotations.Contains(_currentAnnotation))
                {
                    doc.Annotations.Remove(_currentAnnotation);
                    _viewer.SetModified(true);
                }
                _currentAnnotation = null;
                _viewer.RenderCurrentPage();
            }

            _btnFinish.Enabled = false;
            _btnScanZones.Enabled = true;
            _btnAddZone.Enabled = true;
            _btnClearSelection.Enabled = true; // кнопка активна

            // Сбрасываем превью
            _previewPictureBox.Visible = true;
            _txtEditText.Visible = false;
            _previewPictureBox.Image = null;
            _previewPictureBox.Invalidate();

            _viewer.RebuildSelectableList();
        }

        /// <summary>
        /// Public full reset for the host; SetViewer also calls it against the old viewer before
        /// switching.
        /// </summary>
        public void ResetAll()
        {
            ClearZonesAndSelection();
            if (_currentAnnotation != null)
            {
                var doc = _viewer.GetDocument();
                if (doc != null && doc.Annotations.Contains(_currentAnnotation))
                {
                    doc.Annotations.Remove(_currentAnnotation);
                }
                _currentAnnotation = null;
                _viewer.RenderCurrentPage();
            }
        }

        /// <summary>
        /// Resets the panel against the old viewer first, then moves the position-changed
        /// subscription and builds a fresh manager bound to the new viewer. Passing the same viewer
        /// does nothing, and null throws.
        /// </summary>
        public void SetViewer(PdfViewer viewer)
        {
            if (viewer == null)
                throw new ArgumentNullException(nameof(viewer));
            if (_viewer == viewer) return;

            // Switching viewers discards the zone and any unsaved annotation, in the old viewer
            // that holds them.
            ResetAll();
            // Отписываемся от событий старого OCR-менеджера
            if (_ocrManager != null)
                _ocrManager.OcrZoneSelected -= OnOcrZoneSelected;
            _viewer.AnnotationPositionChanged -= Viewer_AnnotationPositionChanged;

            _viewer = viewer;
            _viewer.AnnotationPositionChanged += Viewer_AnnotationPositionChanged;
            _ocrManager = new OcrZoneManager(_viewer);
            _ocrManager.OcrZoneSelected += OnOcrZoneSelected;
        }

        /// <summary>
        /// Used by the full-page scan to warn when the current page already holds text annotations.
        /// </summary>
        private bool HasTextAnnotationsOnCurrentPage()
        {
            var doc = _viewer?.GetDocument();
            return doc != null && doc.Annotations.Any(a =>
                a.PageNumber == _viewer.CurrentPage && a.Type == AnnotationType.Text);
        }

        // Пересечение блоков
        private bool CurrentZoneIntersectsExistingText()
        {
            // No zone means no overlap, which lets BtnScanZones_Click fall through to its
            // missing-zone message. RectangleF.IntersectsWith compares strictly, so a zone that
            // only touches an annotation's edge does not count.
            if (!_hasZone) return false;
            var doc = _viewer?.GetDocument();
            if (doc == null) return false;
            var textAnnotations = doc.Annotations
                .Where(a => a.PageNumber == _viewer.CurrentPage && a.Type == AnnotationType.Text)
                .ToList();
            if (textAnnotations.Count == 0) return false;
            return textAnnotations.Any(ta => ta.Bounds.IntersectsWith(_currentZone));
        }

        /// <summary>
        /// Updates the current annotation's background colour and UseBackground together; with no
        /// annotation, the checkbox only affects the next scan.
        /// </summary>
        private void ChkKeepHighlight_CheckedChanged(object sender, EventArgs e)
        {
            if (_currentAnnotation != null)
            {
                _currentAnnotation.BackgroundColor = _chkKeepHighlight.Checked ? _selectedHighlightColor : Color.Transparent;
                _currentAnnotation.UseBackground = _chkKeepHighlight.Checked;
                _viewer.RenderCurrentPage();
                UpdatePreview();
                UpdatePreviewPictureBoxSize();
            }
        }
    }
}
