/*
 * Builds a side panel for placing a picture on the open PDF page or editing one already placed,
 * and keeps its size, unit, border and caption inputs in step. An image arrives by file dialog,
 * drag-and-drop or an existing annotation, and is held twice: decoded in _currentImage for size
 * and preview, raw in _currentImageData for storage. The size boxes show pixels or millimetres,
 * converted through the viewer's screen DPI, and with the aspect lock on, a change to one box
 * recomputes the other. BtnInsert_Click either starts a placement in the viewer or, in edit mode,
 * writes the settings back into the annotation. ExitEditMode then resets the panel, and
 * EditCompleted tells the owner.
 */
using PelsaTor.Forms;
using PelsaTor.Models;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Fills its parent (Dock Fill) and scrolls; every child control is built in code by
    /// InitializeComponent.
    /// </summary>
    public class ImageSettingsPanel : Panel
    {
        /// <summary>
        /// Source of CurrentPdfViewer, which insertion and ScreenDpi read; null is rejected in the
        /// constructor.
        /// </summary>
        private readonly MainForm _mainForm;
        // The open viewer's screen DPI, or 96 while no document is open.
        private float ScreenDpi => _mainForm.CurrentPdfViewer?.GetSettings()?.GetScreenDPI() ?? 96f;
        private PictureBox _previewBox;
        private Button _btnSelectImage;
        private RadioButton _rbOriginalSize, _rbCustomSize;
        private NumericUpDown _numWidth, _numHeight;
        private Panel _colorPanel;
        private CheckBox _chkBorder;
        /// <summary>
        /// Starts as Black to match the preset the constructor highlights; changed by the preset
        /// buttons, the palette dialog and EnterEditMode.
        /// </summary>
        private Color _borderColor = Color.Black;
        /// <summary>
        /// Each entry becomes a 40 px square button, 45 px apart, tagged with its colour so it can
        /// be found again by colour.
        /// </summary>
        private readonly Color[] _presetColors = new Color[]
      { Color.Black, Color.Red, Color.Blue, Color.Green, Color.Gold };
        private Button _btnConv;
        private Button _btnInsert;
        private CheckBox _chkKeepAspect;
        private NumericUpDown _numBorderWidth;
        private RadioButton _rbPixels;
        private RadioButton _rbMillimeters;
        /// <summary>
        /// Raw file bytes kept beside the decoded image; these are what reach the viewer and the
        /// annotation, while _currentImage only serves size and preview.
        /// </summary>
        private byte[] _currentImageData;
        private string _currentImagePath;
        /// <summary>
        /// Owned by this panel and disposed whenever it is replaced or cleared.
        /// </summary>
        private Image _currentImage;
        /// <summary>
        /// Guard for OnWidthChanged and OnHeightChanged: while one of them writes the other box,
        /// the ValueChanged this raises returns early instead of writing back.
        /// </summary>
        private bool _updating = false;
        private TextBox _txtCaption;
        /// <summary>
        /// Trimmed caption text, empty while the placeholder is shown.
        /// </summary>
        private string _caption;
        private Label lblWidth;
        private Label lblHeight;
        /// <summary>
        /// Set from outside through Viewer; used for the DPI in EnterEditMode and for deletion,
        /// while insertion uses _mainForm.CurrentPdfViewer.
        /// </summary>
        private PdfViewer _pdfViewer;
        private Annotation _editingAnnotation;
        /// <summary>
        /// True between EnterEditMode and ExitEditMode; switches BtnInsert_Click from starting a
        /// placement to updating _editingAnnotation.
        /// </summary>
        private bool _isEditing = false;
        private Button _btnDelete;
        private Button _btnReset;

        /// <summary>
        /// Raised after an edit is applied, deleted or reset, once the panel has already left edit
        /// mode.
        /// </summary>
        public event EventHandler EditCompleted;
        /// <summary>
        /// Guard for ApplyAspectLive, separate from _updating, so the TextChanged it causes on the
        /// other box does not bounce back.
        /// </summary>
        private bool _aspectUpdateInProgress;
        public PdfViewer Viewer
        {
            set { _pdfViewer = value; }
        }

        /// <summary>
        /// Builds the controls, marks the Black preset as selected to match _borderColor, then
        /// wires the handlers. They are attached after InitializeComponent has set initial values
        /// such as Value 100 and Checked, so those assignments raise none of the handlers wired
        /// here.
        /// </summary>
        public ImageSettingsPanel(MainForm mainForm)
        {
            _mainForm = mainForm ?? throw new ArgumentNullException(nameof(mainForm));
            InitializeComponent();
            foreach (Control ctrl in _colorPanel.Controls)
            {
                if (ctrl is Button btn && btn.Tag is Color c && c == Color.Black)
                {
                    HighlightSelectedColorButton(btn);
                    break;
                }
            }           
            EnableCustomSize(false);
            _numWidth.ValueChanged += OnWidthChanged;
            _numHeight.ValueChanged += OnHeightChanged;
            _chkBorder.CheckedChanged += (s, e) => EnableBorderControls(_chkBorder.Checked);
            _rbOriginalSize.CheckedChanged += OnOriginalSizeChanged;
            _rbCustomSize.CheckedChanged += OnCustomSizeChanged;
            _rbPixels.CheckedChanged += OnUnitChanged;
            _rbMillimeters.CheckedChanged += OnUnitChanged;
        }

        /// <summary>
        /// Lays controls out top-down, advancing currentY by each group's height plus a gap. The
        /// caption box shows a light-grey placeholder: Enter clears it, Leave restores it when the
        /// box is blank, and TextChanged maps it to an empty _caption. The width and height boxes
        /// get TextChanged handlers calling ApplyAspectLive, which reads the typed text rather than
        /// Value. Delete and Reset start hidden and only appear in edit mode.
        /// </summary>
        private void InitializeComponent()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(60, 60, 60);
            Padding = new Padding(10);
            AutoScroll = true;

            int currentY = 10;

            Label lblTitle = new Label
            {
                Text = "ВСТАВКА ИЗОБРАЖЕНИЯ",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, System.Drawing.FontStyle.Bold),
                Location = new Point(10, currentY),
                Size = new Size(260, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(lblTitle);
            currentY += 35;

            GroupBox grpPreview = new GroupBox
            {
                Text = "Предпросмотр",
                ForeColor = Color.White,
                Location = new Point(10, currentY),
                Size = new Size(280, 205),
                Font = new Font("Segoe UI", 9, System.Drawing.FontStyle.Bold)
            };

            _previewBox = new PictureBox
            {
                Location = new Point(10, 20),
                Size = new Size(260, 150),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            _previewBox.Text = "";
            _previewBox.Paint += (sender, e) =>
            {
                if (_previewBox.Image == null)
                {
                    TextRenderer.DrawText(e.Graphics,
                        "-перетащите изображение\nили выберите-",
                        _previewBox.Font,
                        _previewBox.ClientRectangle,
                        Color.Gray,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                }
            };
            _previewBox.AllowDrop = true;
            _previewBox.DragEnter += PreviewBox_DragEnter;
            _previewBox.DragDrop += PreviewBox_DragDrop;
            _txtCaption = new TextBox
            {
                Location = new Point(10, 175),
                Size = new Size(260, 25),
                Text = "Добавьте подпись (необязательно)",
                ForeColor = Color.LightGray,
                BackColor = Color.FromArgb(60, 60, 60)
            };
            _txtCaption.TextChanged += (s, e) =>
            {
                string input = _txtCaption.Text;
                if (input == "Добавьте подпись (необязательно)")
                {
                    _caption = "";
                    return;
                }
                _caption = input.Trim();
            };
            _txtCaption.Enter += (s, e) =>
            {
                if (_txtCaption.Text == "Добавьте подпись (необязательно)")
                {
                    _txtCaption.Text = "";
                    _txtCaption.ForeColor = Color.White;
                }
            };
            _txtCaption.Leave += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtCaption.Text))
                {
                    _txtCaption.Text = "Добавьте подпись (необязательно)";
                    _txtCaption.ForeColor = Color.LightGray;
                }
            };
            grpPreview.Controls.Add(_txtCaption);
            grpPreview.Controls.Add(_previewBox);
            Controls.Add(grpPreview);
            currentY += 215;

            _btnSelectImage = new Button
            {
                Text = "Выбрать",
                Location = new Point(10, currentY),
                Size = new Size(137, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White
            };

            _btnSelectImage.Click += BtnSelectImage_Click;
            Controls.Add(_btnSelectImage);

            _btnInsert = new Button
            {
                Text = "Добавить",
                Location = new Point(153, currentY),
                Size = new Size(137, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            _btnInsert.Click += BtnInsert_Click;
            Controls.Add(_btnInsert);
            currentY += 35;

            GroupBox grpSize = new GroupBox
            {
                Text = "Размер",
                ForeColor = Color.White,
                Location = new Point(10, currentY),
                Size = new Size(280, 105),
                Font = new Font("Segoe UI", 9, System.Drawing.FontStyle.Bold)
            };

            _rbOriginalSize = new RadioButton
            {
                Text = "Оригинальный",
                Location = new Point(10, 25),
                AutoSize = true,
                ForeColor = Color.White,
                Checked = true
            };

            _rbCustomSize = new RadioButton
            {
                Text = "Масштабировать",
                Location = new Point(140, 25),
                AutoSize = true,
                ForeColor = Color.White
            };

            _chkKeepAspect = new CheckBox
            {
                Text = "Сохранять пропорции",
                Location = new Point(10, 80),
                AutoSize = true,
                ForeColor = Color.White,
                Enabled = false
            };

            lblWidth = new Label
            {
                Text = "Ширина:",
                Location = new Point(10, 52),
                Size = new Size(60, 20),
                ForeColor = Color.White
            };

            _numWidth = new NumericUpDown
            {
                Location = new Point(80, 52), 
                Size = new Size(50, 20),
                Minimum = 1,
                Maximum = 10000,
                Value = 100,
                Increment = 10,
                BackColor = Color.White,
                Enabled = false
            };
            _numWidth.TextChanged += (s, e) => ApplyAspectLive(true);
            lblHeight = new Label
            {
                Text = "Высота:",
                Location = new Point(140, 52),
                Size = new Size(60, 20),
                ForeColor = Color.White
            };

            _numHeight = new NumericUpDown
            {
                Location = new Point(210, 52),  
                Size = new Size(50, 20),
                Minimum = 1,
                Maximum = 10000,
                Value = 100,
                Increment = 10,
                BackColor = Color.White,
                Enabled = false
            };
            _numHeight.TextChanged += (s, e) => ApplyAspectLive(false);
            grpSize.Controls.Add(_rbOriginalSize);
            grpSize.Controls.Add(_rbCustomSize);
            grpSize.Controls.Add(_chkKeepAspect);
            grpSize.Controls.Add(lblWidth);
            grpSize.Controls.Add(_numWidth);
            grpSize.Controls.Add(lblHeight);
            grpSize.Controls.Add(_numHeight);
            Controls.Add(grpSize);
            currentY += 110;

            GroupBox grpUnits = new GroupBox
            {
                Text = "Единицы",
                ForeColor = Color.White,
                Location = new Point(10, currentY),
                Size = new Size(280, 85),
                Font = new Font("Segoe UI", 9, System.Drawing.FontStyle.Bold)
            };

            Label lblNote = new Label
            {
                Text = "После изменения единиц измерения\nразмер сбрасывается в оригинальный",             
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 7, System.Drawing.FontStyle.Bold),               
                Location = new Point(10, 15),
                Size = new Size(260, 35),
                TextAlign = ContentAlignment.MiddleCenter
            };

            _rbPixels = new RadioButton
            {
                Text = "Px",
                Location = new Point(10, 50),
                AutoSize = true,
                ForeColor = Color.White,
                Checked = true
            };

            _rbMillimeters = new RadioButton
            {
                Text = "mm",
                Location = new Point(60, 50),
                AutoSize = true,
                ForeColor = Color.White,
            };
            _btnConv = new Button
            {
                Text = "Конвертер Px ↔ mm",
                Location = new Point(120, 50),
                Size = new Size(150, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White
            };
            _btnConv.Click += (s, e) =>
            {
                using (CustomConverterDialog dlg = new CustomConverterDialog(() =>
                {
                    return ScreenDpi;
                }))
                {
                    dlg.ShowDialog(this);
                }
            };

            grpUnits.Controls.Add(lblNote);
            grpUnits.Controls.Add(_btnConv);
            grpUnits.Controls.Add(_rbPixels);
            grpUnits.Controls.Add(_rbMillimeters);
            Controls.Add(grpUnits);
            currentY += 90;

            GroupBox grpBorder = new GroupBox
            {
                Text = "Добавить рамку",
                ForeColor = Color.White,
                Location = new Point(10, currentY),
                Size = new Size(280, 115),
                Font = new Font("Segoe UI", 9, System.Drawing.FontStyle.Bold)
            };

            _chkBorder = new CheckBox
            {
                Text = "Включить",
                Location = new Point(10, 25),
                AutoSize = true,
                ForeColor = Color.White
            };
            Label lblColor = new Label { Text = "Цвет рамки:", Location = new Point(10, 45), Size = new Size(80, 20), ForeColor = Color.White };

            _colorPanel = new Panel { Location = new Point(5, 65), Size = new Size(270, 40), BackColor = Color.Transparent };
            int startX = 5;
            foreach (Color c in _presetColors)
            {
                Button btn = CreateColorButton(c, startX);
                _colorPanel.Controls.Add(btn);
                startX += 45;
            }
            Button btnOther = new Button
            {
                Location = new Point(startX, 0),
                Size = new Size(40, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 60, 60),
                FlatAppearance = { BorderSize = 1, BorderColor = Color.White }
            };
            try
            {
                Bitmap paletteImage = Properties.Resources.Palette;
                if (paletteImage != null)
                {
                    btnOther.Image = paletteImage;
                    btnOther.ImageAlign = ContentAlignment.MiddleCenter;
                }
                else
                {
                    btnOther.Text = "...";
                }
            }
            catch
            {
                btnOther.Text = "...";
            }

            btnOther.Click += BtnOtherColor_Click;
            _colorPanel.Controls.Add(btnOther);

            grpBorder.Controls.Add(lblColor);
            grpBorder.Controls.Add(_colorPanel);

            Label lblWidthBorder = new Label
            {
                Text = "Толщина (px):",
                Location = new Point(100, 25),
                Size = new Size(90, 20),
                ForeColor = Color.White
            };

            _numBorderWidth = new NumericUpDown
            {
                Location = new Point(200, 23),
                Size = new Size(60, 25),
                Minimum = 0,
                Maximum = 20,
                Value = 1,
                Increment = 1,
                BackColor = Color.White,
                Enabled = false
            };
            grpBorder.Controls.Add(_chkBorder);
            grpBorder.Controls.Add(lblColor);
            grpBorder.Controls.Add(lblWidthBorder);
            grpBorder.Controls.Add(_numBorderWidth);
            Controls.Add(grpBorder);
            currentY += 125;

            _btnDelete = new Button
            {
                Text = "Удалить",
                Location = new Point(10, currentY),
                Size = new Size(137, 30),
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
                Location = new Point(153, currentY),
                Size = new Size(137, 30),
                BackColor = Color.FromArgb(80, 80, 80),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Visible = false
            };
            _btnReset.Click += BtnReset_Click;
            Controls.Add(_btnReset);
            currentY += 45;
        }

        /// <summary>
        /// Each preset button keeps its colour in Tag and, when clicked, makes that colour the
        /// border colour and highlights itself.
        /// </summary>
        private Button CreateColorButton(Color color, int x)
        {
            Button btn = new Button
            {
                Location = new Point(x, 0),
                Size = new Size(40, 40),
                BackColor = color,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.White },
                Tag = color
            };
            btn.Click += (s, e) =>
            {
                _borderColor = color;
                HighlightSelectedColorButton(btn);
            };
            return btn;
        }

        /// <summary>
        /// Resets every button in _colorPanel, the palette button included, to a 1 px white border,
        /// then gives the chosen one a 2 px red border, so at most one looks selected; null just
        /// clears the highlight.
        /// </summary>
        private void HighlightSelectedColorButton(Button selectedBtn)
        {
            if (_colorPanel == null) return;

            foreach (Control ctrl in _colorPanel.Controls)
            {
                if (ctrl is Button btn)
                {
                    btn.FlatAppearance.BorderSize = 1;
                    btn.FlatAppearance.BorderColor = Color.White;
                }
            }

            if (selectedBtn != null)
            {
                selectedBtn.FlatAppearance.BorderSize = 2;
                selectedBtn.FlatAppearance.BorderColor = Color.Red;
            }
        }

        /// <summary>
        /// Opens the colour dialog seeded with the current colour. On OK the palette button takes
        /// the chosen colour as its background and is highlighted. Its Tag is never set, so
        /// HighlightSelectedColorByColor cannot match it later.
        /// </summary>
        private void BtnOtherColor_Click(object sender, EventArgs e)
        {
            using (CustomColorDialog colorDlg = new CustomColorDialog(_borderColor))
            {
                if (colorDlg.ShowDialog() == DialogResult.OK)
                {
                    _borderColor = colorDlg.SelectedColor;
                    Button btn = sender as Button;
                    if (btn != null)
                    {
                        btn.BackColor = _borderColor;
                        HighlightSelectedColorButton(btn);
                    }
                }
            }
        }

        /// <summary>
        /// The aspect checkbox is switched together with the boxes because locking only applies in
        /// custom size mode.
        /// </summary>
        private void EnableCustomSize(bool enabled)
        {
            _numWidth.Enabled = enabled;
            _numHeight.Enabled = enabled;
            _chkKeepAspect.Enabled = enabled;
        }

        /// <summary>
        /// The colour buttons stay enabled; only the thickness box follows the checkbox.
        /// </summary>
        private void EnableBorderControls(bool enabled)
        {
            _numBorderWidth.Enabled = enabled;
        }

        /// <summary>
        /// CheckedChanged fires on both checking and unchecking; only the checking side acts,
        /// refilling the boxes with the image's own size.
        /// </summary>
        private void OnOriginalSizeChanged(object sender, EventArgs e)
        {
            if (_rbOriginalSize.Checked && _currentImage != null)
            {
                SetSizeFromImage();
            }
        }

        /// <summary>
        /// Runs on both check and uncheck, so it also disables the boxes when Original is chosen;
        /// entering custom mode starts the boxes from the image's full size.
        /// </summary>
        private void OnCustomSizeChanged(object sender, EventArgs e)
        {
            EnableCustomSize(_rbCustomSize.Checked);
            if (_rbCustomSize.Checked && _currentImage != null)
            {
                RefreshSizeFromImage();
            }
        }

        /// <summary>
        /// Relabels the boxes and sets one decimal place with 0.5 steps for millimetres, or whole
        /// numbers in steps of 10 for pixels. With an image loaded, both boxes are refilled with
        /// the full image size in the new unit, whatever the size mode, which discards a custom
        /// size. Both radio buttons raise this, so it runs twice per switch.
        /// </summary>
        private void OnUnitChanged(object sender, EventArgs e)
        {
            string unitStr = _rbPixels.Checked ? "px" : "мм";
            lblWidth.Text = $"Ширина ({unitStr}):";
            lblHeight.Text = $"Высота ({unitStr}):";

            if (_rbMillimeters.Checked)
            {
                _numWidth.DecimalPlaces = 1;
                _numHeight.DecimalPlaces = 1;
                _numWidth.Increment = 0.5m;
                _numHeight.Increment = 0.5m;
            }
            else
            {
                _numWidth.DecimalPlaces = 0;
                _numHeight.DecimalPlaces = 0;
                _numWidth.Increment = 10;
                _numHeight.Increment = 10;
            }

            if (_currentImage != null)
            {
                RefreshSizeFromImage();
            }
        }

        /// <summary>
        /// Fills the boxes with the image size in the current unit and shows the image in the
        /// preview. Millimetres are pixels / DPI × 25.4: an 800 px wide image at 96 DPI gives 800 /
        /// 96 × 25.4 ≈ 211.67 mm.
        /// </summary>
        private void SetSizeFromImage()
        {
            if (_currentImage == null) return;
            float dpi = ScreenDpi;

            if (_rbPixels.Checked)
            {
                _numWidth.Value = _currentImage.Width;
                _numHeight.Value = _currentImage.Height;
            }
            else
            {
                _numWidth.Value = (decimal)(_currentImage.Width / dpi * 25.4);
                _numHeight.Value = (decimal)(_currentImage.Height / dpi * 25.4);
            }

            _previewBox.Image = _currentImage;
        }

        /// <summary>
        /// Same conversion as SetSizeFromImage, without touching the preview.
        /// </summary>
        private void RefreshSizeFromImage()
        {
            if (_currentImage == null) return;
            float dpi = ScreenDpi;

            if (_rbPixels.Checked)
            {
                _numWidth.Value = _currentImage.Width;
                _numHeight.Value = _currentImage.Height;
            }
            else
            {
                _numWidth.Value = (decimal)(_currentImage.Width / dpi * 25.4);
                _numHeight.Value = (decimal)(_currentImage.Height / dpi * 25.4);
            }
        }

        /// <summary>
        /// With custom size and the aspect lock on, derives the height from the width using the
        /// image's width/height ratio. In pixels the result is truncated: width 400 on an 800×600
        /// image gives 400 / 1.333 = 300. In millimetres the width becomes pixels, the height is
        /// computed and truncated to whole pixels, then converted back: 100 mm at 96 DPI is ≈377.95
        /// px, height 283 px, ≈74.88 mm. Results are clamped into the box's range, since an
        /// out-of-range Value throws.
        /// </summary>
        private void OnWidthChanged(object sender, EventArgs e)
        {
            if (_updating) return;
            // Set before writing _numHeight, whose ValueChanged runs OnHeightChanged; that call
            // sees the flag and leaves the width alone.
            _updating = true;

            if (_rbCustomSize.Checked && _chkKeepAspect.Checked && _currentImage != null)
            {
                float aspect = (float)_currentImage.Width / _currentImage.Height;
                if (_rbPixels.Checked)
                {
                    int newHeight = (int)((float)_numWidth.Value / aspect);
                    _numHeight.Value = Math.Max(_numHeight.Minimum, Math.Min(newHeight, _numHeight.Maximum));
                }
                else
                {
                    float dpi = ScreenDpi;
                    float pxWidth = (float)_numWidth.Value / 25.4f * dpi;
                    int pxHeight = (int)(pxWidth / aspect);
                    float newHeightMm = pxHeight / dpi * 25.4f;
                    _numHeight.Value = Math.Max(_numHeight.Minimum, Math.Min((decimal)newHeightMm, _numHeight.Maximum));
                }
            }

            _updating = false;
        }

        /// <summary>
        /// Mirror of OnWidthChanged: width = height × ratio, truncated, so a height of 300 px on
        /// 800×600 gives 400 px.
        /// </summary>
        private void OnHeightChanged(object sender, EventArgs e)
        {
            if (_updating) return;
            _updating = true;

            if (_rbCustomSize.Checked && _chkKeepAspect.Checked && _currentImage != null)
            {
                float aspect = (float)_currentImage.Width / _currentImage.Height;
                if (_rbPixels.Checked)
                {
                    int newWidth = (int)((float)_numHeight.Value * aspect);
                    _numWidth.Value = Math.Max(_numWidth.Minimum, Math.Min(newWidth, _numWidth.Maximum));
                }
                else
                {
                    float dpi = ScreenDpi;
                    float pxHeight = (float)_numHeight.Value / 25.4f * dpi;
                    int pxWidth = (int)(pxHeight * aspect);
                    float newWidthMm = pxWidth / dpi * 25.4f;
                    _numWidth.Value = Math.Max(_numWidth.Minimum, Math.Min((decimal)newWidthMm, _numWidth.Maximum));
                }
            }

            _updating = false;
        }

        /// <summary>
        /// Decodes the file for size and preview, and separately reads its bytes for storage. The
        /// preview is pointed at the new image before the old one is disposed, so the PictureBox
        /// never paints a disposed image. Image.FromFile keeps the file open for as long as the
        /// image lives. If decoding fails, a message is shown and the previous image stays.
        /// </summary>
        private void LoadImage(string path)
        {
            try
            {
                Image img = Image.FromFile(path);
                _previewBox.Image = img;
                _currentImage?.Dispose();
                _currentImage = img;
                _currentImagePath = path;
                _currentImageData = File.ReadAllBytes(path);
               
                // The boxes are refilled in either mode; SetSizeFromImage also refreshes the
                // preview.
                if (_rbOriginalSize.Checked)
                    SetSizeFromImage();
                else
                    RefreshSizeFromImage();

                _previewBox.Image = img;
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Не удалось загрузить изображение: " + ex.Message, "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Starts browsing in the folder of the last image if that file still exists, else in the
        /// user's Pictures folder. An image is loaded only when the dialog returns OK and its
        /// OpenFileMode is true.
        /// </summary>
        private void BtnSelectImage_Click(object sender, EventArgs e)
        {
            string initialPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (!string.IsNullOrEmpty(_currentImagePath) && File.Exists(_currentImagePath))
            {
                initialPath = Path.GetDirectoryName(_currentImagePath);
            }
            using (var folderDlg = new CustomFolderBrowserDialog(initialPath))
            {
                folderDlg.Mode = CustomFolderBrowserMode.SingleSelect;
                folderDlg.AllowedFileExtensions = new string[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp" };
                folderDlg.ShowPreviewPanel = true;
                if (folderDlg.ShowDialog(this) == DialogResult.OK && folderDlg.OpenFileMode)
                {
                    LoadImage(folderDlg.SelectedPath);
                }
            }
        }

        /// <summary>
        /// Offers a copy only for file drops; any other data keeps no effect, so it cannot be
        /// dropped.
        /// </summary>
        private void PreviewBox_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Only the first dropped file is used, and its lower-cased extension must be .png, .jpg,
        /// .jpeg, .bmp or .gif.
        /// </summary>
        private void PreviewBox_DragDrop(object sender, DragEventArgs e)
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0)
            {
                string ext = Path.GetExtension(files[0]).ToLower();
                if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif")
                    LoadImage(files[0]);
                else
                    CustomMessageBox.Show("Пожалуйста, перетащите файл изображения.", "Ошибка",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Needs an open viewer. In edit mode the box values become pixels and then PDF points (72
        /// per inch), keeping the annotation's X and Y: 192 px at 96 DPI gives 192 / 96 × 72 = 144
        /// pt, and in millimetres the DPI cancels, so 50.8 mm is 144 pt. Otherwise a chosen file is
        /// required, and path, pixel size, border and bytes go to ActivateImageMode, which leaves
        /// placement to the viewer.
        /// </summary>
        private void BtnInsert_Click(object sender, EventArgs e)
        {
            PdfViewer viewer = _mainForm.CurrentPdfViewer;
            if (viewer == null)
            {
                CustomMessageBox.Show("Нет открытого документа.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (_isEditing && _editingAnnotation != null)
            {
                float dpi = viewer.GetSettings().GetScreenDPI();
                float newWidthPx, newHeightPx;

                if (_rbPixels.Checked)
                {
                    newWidthPx = (float)_numWidth.Value;
                    newHeightPx = (float)_numHeight.Value;
                }
                else
                {
                    newWidthPx = (float)_numWidth.Value / 25.4f * dpi;
                    newHeightPx = (float)_numHeight.Value / 25.4f * dpi;
                }

                float newWidthPt = newWidthPx / dpi * 72f;
                float newHeightPt = newHeightPx / dpi * 72f;

                _editingAnnotation.Bounds = new RectangleF(
                    _editingAnnotation.Bounds.X,
                    _editingAnnotation.Bounds.Y,
                    newWidthPt,
                    newHeightPt
                );

                _editingAnnotation.UseBorder = _chkBorder.Checked;
                _editingAnnotation.BorderColor = _borderColor;
                _editingAnnotation.BorderWidth = (float)_numBorderWidth.Value;
                // Uses _caption rather than the box text, so the placeholder is stored as empty.
                _editingAnnotation.Text = _caption;
                // EnterEditMode fills the bytes from the annotation, so applying without choosing
                // a new file writes the same picture back.
                if (_currentImageData != null)
                    _editingAnnotation.ImageData = _currentImageData;

                // All values are copied into the annotation before ExitEditMode, which resets the
                // boxes and clears the image.
                viewer.SetModified(true);
                viewer.SaveAnnotations();
                viewer.RenderCurrentPage();
                ExitEditMode();
                EditCompleted?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (string.IsNullOrEmpty(_currentImagePath))
            {
                CustomMessageBox.Show("Выберите изображение.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            float insertWidth, insertHeight;
            // In Original mode the image's own pixel size is used and the boxes are ignored.
            if (_rbOriginalSize.Checked && _currentImage != null)
            {
                insertWidth = _currentImage.Width;
                insertHeight = _currentImage.Height;
            }
            else if (_rbPixels.Checked)
            {
                insertWidth = (float)_numWidth.Value;
                insertHeight = (float)_numHeight.Value;
            }
            else
            {
                float dpi = viewer.GetSettings().GetScreenDPI();
                insertWidth = (float)_numWidth.Value / 25.4f * dpi;
                insertHeight = (float)_numHeight.Value / 25.4f * dpi;
            }

            // An unchecked border is passed with width 0 as well as the false flag.
            float borderWidth = _chkBorder.Checked ? (float)_numBorderWidth.Value : 0;

            viewer.ActivateImageMode(_currentImagePath, insertWidth, insertHeight,
                _chkBorder.Checked, _borderColor, borderWidth, _currentImageData);
            // Set after ActivateImageMode; the panel itself is not cleared here, and
            // ClearAfterInsert does that when called.
            viewer.PendingImageCaption = _caption;
        }

        /// <summary>
        /// Highlights the preset whose Tag equals the colour. Without a match, as for a custom
        /// colour, only each button's border width is reset to 1, so no button stands out as
        /// thicker.
        /// </summary>
        private void HighlightSelectedColorByColor(Color color)
        {
            foreach (Control ctrl in _colorPanel.Controls)
            {
                if (ctrl is Button btn && btn.Tag is Color c && c == color)
                {
                    HighlightSelectedColorButton(btn);
                    return;
                }
            }
            foreach (Control ctrl in _colorPanel.Controls)
            {
                if (ctrl is Button btn)
                    btn.FlatAppearance.BorderSize = 1;
            }
        }
        /// <summary>
        /// Loads an image annotation into the panel; null and other annotation types are ignored.
        /// The bytes are decoded into an independent Bitmap. The size boxes are set in pixels from
        /// the annotation's Bounds (points × DPI / 72, so 144 pt at 96 DPI is 192 px), and border,
        /// colour and caption follow the annotation. The insert button is relabelled for applying,
        /// and Delete and Reset appear.
        /// </summary>
        public void EnterEditMode(Annotation annotation)
        {
            if (annotation == null || annotation.Type != AnnotationType.Image)
                return;

            _isEditing = true;
            _editingAnnotation = annotation;
            if (annotation.ImageData != null && annotation.ImageData.Length > 0)
            {
                // Image.FromStream needs its stream to stay open for the image's lifetime, so a
                // copy that does not depend on the stream is kept for preview and size reading.
                using (MemoryStream ms = new MemoryStream(annotation.ImageData))
                using (Image loaded = Image.FromStream(ms))
                {
                    _currentImage?.Dispose();
                    _currentImage = new Bitmap(loaded);
                    // The annotation's own array is kept, so the bytes are written back unchanged
                    // unless a new file is loaded.
                    _currentImageData = annotation.ImageData;
                    _previewBox.Image = _currentImage;
                }
            }

            // DPI comes from the viewer given through Viewer, falling back to 96 when none is set.
            float dpi = _pdfViewer?.GetSettings()?.GetScreenDPI() ?? 96f;
            float currentWidthPx = annotation.Bounds.Width / 72f * dpi;
            float currentHeightPx = annotation.Bounds.Height / 72f * dpi;

            // Switching to pixels raises OnUnitChanged. With an image loaded, it overwrites the
            // boxes with the image's own pixel size, so the values computed from Bounds are set
            // afterwards.
            _rbPixels.Checked = true;

        
            _chkBorder.Checked = annotation.UseBorder;
            _borderColor = annotation.BorderColor;
            // Negative widths become 0, the box's minimum.
            _numBorderWidth.Value = Math.Max(0, (decimal)annotation.BorderWidth);
            if (!string.IsNullOrEmpty(annotation.Text))
            {
                _txtCaption.Text = annotation.Text;
                _txtCaption.ForeColor = Color.White;
                _caption = annotation.Text;
            }
            else
            {
                _txtCaption.Text = "Добавьте подпись (необязательно)";
                _txtCaption.ForeColor = Color.LightGray;
                _caption = "";
            }
            HighlightSelectedColorByColor(_borderColor);

            // Checking Original can raise OnOriginalSizeChanged, which fills the boxes with the
            // image's own size. The Bounds values are therefore assigned after it, and Math.Max
            // keeps them at or above the minimum of 1.
            _rbOriginalSize.Checked = true;
            _numWidth.Value = Math.Max(1, (decimal)currentWidthPx);
            _numHeight.Value = Math.Max(1, (decimal)currentHeightPx);
            EnableCustomSize(false);
            EnableBorderControls(_chkBorder.Checked);
            _btnInsert.Text = "Применить изменения";
            _btnDelete.Visible = true;
            _btnReset.Visible = true;
        }

        /// <summary>
        /// Ends edit mode and resets the panel through ClearImageData; ClearAfterInsert also comes
        /// through here after a plain insert.
        /// </summary>
        private void ExitEditMode()
        {
            _isEditing = false;
            _editingAnnotation = null;
            _btnDelete.Visible = false;
            _btnReset.Visible = false;
            _btnInsert.Text = "Добавить";
            ClearImageData();
        }

        /// <summary>
        /// Asks for confirmation. On Yes the annotation is removed through the viewer set via
        /// Viewer, the panel leaves edit mode and EditCompleted is raised. With no viewer set, only
        /// the panel is reset.
        /// </summary>
        private void BtnDelete_Click(object sender, EventArgs e)
        {
            if (_editingAnnotation == null) return;
            if (CustomMessageBox.Show("Удалить изображение?", "Подтверждение",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                _pdfViewer?.RemoveAnnotationFromHistory(_editingAnnotation);
                ExitEditMode();
                EditCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Abandons the edit without touching the annotation.
        /// </summary>
        private void BtnReset_Click(object sender, EventArgs e)
        {
            ExitEditMode();
            EditCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The image is cleared before Original is checked, so the OnOriginalSizeChanged raised by
        /// that check finds no image and leaves the 100 × 100 defaults in place. The unit and the
        /// border colour are not reset.
        /// </summary>
        private void ClearImageData()
        {
            _currentImage?.Dispose();
            _currentImage = null;
            _currentImagePath = null;
            _currentImageData = null;
            _previewBox.Image = null;
            _previewBox.Invalidate();
            _txtCaption.Text = "Добавьте подпись (необязательно)";
            _txtCaption.ForeColor = Color.LightGray;
            _caption = "";
            _numWidth.Value = 100;
            _numHeight.Value = 100;
            _rbOriginalSize.Checked = true;
            _chkBorder.Checked = false;
            _numBorderWidth.Value = 1;
            EnableCustomSize(false);
            EnableBorderControls(false);
        }

        /// <summary>
        /// Public entry for the owner after a placement finishes; it leaves edit mode, which also
        /// clears the image.
        /// </summary>
        public void ClearAfterInsert()
        {
            ExitEditMode();
        }
        /// <summary>
        /// Aspect locking driven by typed text: the source box's Text is parsed, and unparsable,
        /// zero or negative input is ignored. Pixels round to the nearest whole number and stay at
        /// least 1: width 401 on 800×600 gives 401 / 1.333 ≈ 300.75, so 301. Millimetres convert
        /// through the DPI without pixel truncation.
        /// </summary>
        private void ApplyAspectLive(bool fromWidth)
        {
            if (_aspectUpdateInProgress)
                return;

            if (!_rbCustomSize.Checked || !_chkKeepAspect.Checked)
                return;

            if (_currentImage == null)
                return;

            var src = fromWidth ? _numWidth : _numHeight;
            var dst = fromWidth ? _numHeight : _numWidth;
            decimal newVal;
            if (!decimal.TryParse(src.Text, out newVal))
                return;

            if (newVal <= 0)
                return;

            float aspect = (float)_currentImage.Width / _currentImage.Height;
            // Stops the reverse TextChanged. Assigning dst.Value also raises dst's ValueChanged,
            // which runs OnWidthChanged or OnHeightChanged under their own _updating guard.
            _aspectUpdateInProgress = true;
            try
            {
                if (_rbPixels.Checked)
                {
                    if (fromWidth)
                    {
                        int h = (int)Math.Round((float)newVal / aspect);
                        if (h < 1) h = 1;
                        // Only the upper bound needs clamping here, as h is already at least 1.
                        dst.Value = Math.Min(h, (int)dst.Maximum);
                    }
                    else
                    {
                        int w = (int)Math.Round((float)newVal * aspect);
                        if (w < 1) w = 1;
                        dst.Value = Math.Min(w, (int)dst.Maximum);
                    }
                }
                else
                {
                    float dpi = ScreenDpi;
                    if (fromWidth)
                    {
                        float newWidthPx = (float)newVal / 25.4f * dpi;  
                        float newHeightPx = newWidthPx / aspect;      
                        float newHeightMm = newHeightPx / dpi * 25.4f;
                        // Both bounds are clamped, since a millimetre result outside
                        // Minimum..Maximum would throw when assigned.
                        dst.Value = Math.Max(dst.Minimum, Math.Min((decimal)newHeightMm, dst.Maximum));
                    }
                    else
                    {
                        float newHeightPx = (float)newVal / 25.4f * dpi;
                        float newWidthPx = newHeightPx * aspect;
                        float newWidthMm = newWidthPx / dpi * 25.4f;
                        dst.Value = Math.Max(dst.Minimum, Math.Min((decimal)newWidthMm, dst.Maximum));
                    }
                }
            }
            finally
            {
                // Reset in finally, so an exception from a Value assignment cannot leave live
                // updates switched off.
                _aspectUpdateInProgress = false;
            }
        }
    }
}
