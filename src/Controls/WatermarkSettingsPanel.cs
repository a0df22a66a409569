/*
 * Lets the user set watermark text, color, opacity, font size, rotation and tiling for the main
 * form's current document, with a live preview. Control events call UpdatePreview, which copies
 * control values into the _selected fields and repaints the preview. Apply stores every setting in
 * the document metadata, saves it, then draws or removes watermarks on all pages. The show
 * checkbox saves only the visibility flag and redraws from the settings already stored in
 * metadata.
 */
using PelsaTor.Forms;
using PelsaTor.Models;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class WatermarkSettingsPanel : Panel
    {
        private MainForm _mainForm;
        private TextBox _txtWatermarkText;
        private Panel _colorPanel;
        private Panel _previewPanel;
        private NumericUpDown _numFontSize;
        private TrackBar _trackOpacity;
        private Label _lblOpacityValue;
        private NumericUpDown _numRotation;
        private CheckBox _chkTileMode;
        private Button _btnApply;
        private CheckBox _chkShowWatermark;

        /// <summary>
        /// Font size and rotation defaults are replaced by the controls' values, 12 and 0, in the
        /// UpdatePreview call that ends InitializeComponent. Opacity and tile mode instead set the
        /// starting state of their controls.
        /// </summary>
        private Color _selectedColor = Color.FromArgb(128, 128, 128);
        private float _selectedFontSize = 48;
        private int _selectedOpacity = 30;
        private float _selectedRotation = 5;
        private bool _tileMode = true;

        private readonly Color[] _presetColors = new Color[]
        {
            Color.Gray, Color.Red, Color.Blue, Color.Green, Color.Gold
        };

        public WatermarkSettingsPanel(MainForm mainForm)
        {
            _mainForm = mainForm ?? throw new ArgumentNullException(nameof(mainForm));
            InitializeComponent();
        }

        /// <summary>
        /// Blocks are stacked by advancing y. UpdatePreview reads every control, so the highlight
        /// reset and first preview update must stay at the very end, after all controls exist.
        /// </summary>
        private void InitializeComponent()
        {
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Padding = new Padding(10);
            this.AutoScroll = true;

            int y = 10;

            // === ЗАГОЛОВОК ===
            Label lblTitle = new Label
            {
                Text = "ВОДЯНОЙ ЗНАК",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(260, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblTitle);
            y += 35;

            // === ПРЕДПРОСМОТР ===
            GroupBox groupPreview = new GroupBox
            {
                Text = "Предпросмотр",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 90),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _previewPanel = new Panel
            {
                Location = new Point(10, 20),
                Size = new Size(260, 55),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            _previewPanel.Paint += PreviewPanel_Paint;
            groupPreview.Controls.Add(_previewPanel);
            this.Controls.Add(groupPreview);

            y += 100;

            // === ТЕКСТ ===
            GroupBox groupText = new GroupBox
            {
                Text = "Текст",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 70),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _txtWatermarkText = new TextBox
            {
                Location = new Point(10, 25),
                Size = new Size(260, 25),
                Text = "Водяной знак",
                BackColor = Color.White
            };
            _txtWatermarkText.TextChanged += (s, e) => UpdatePreview();
            groupText.Controls.Add(_txtWatermarkText);
            this.Controls.Add(groupText);

            y += 80;

            // === ЦВЕТ ===
            GroupBox groupColor = new GroupBox
            {
                Text = "Цвет",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 145),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _colorPanel = new Panel
            {
                Location = new Point(5, 25),
                Size = new Size(270, 40),
                BackColor = Color.Transparent
            };

            int currentX = 5;
            for (int i = 0; i < _presetColors.Length; i++)
            {
                Button colorBtn = CreateColorButton(_presetColors[i], currentX);
                _colorPanel.Controls.Add(colorBtn);
                currentX += 45;
            }

            // Кнопка выбора другого цвета с иконкой палитры
            Button btnOtherColor = new Button
            {
                Location = new Point(currentX, 0),
                Size = new Size(40, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 60, 60),
                FlatAppearance = { BorderSize = 1, BorderColor = Color.White }
            };

            try
            {
                var bmp = PelsaTor.Properties.Resources.Palette;
                if (bmp != null)
                {
                    btnOtherColor.Image = bmp;
                    btnOtherColor.ImageAlign = ContentAlignment.MiddleCenter;
                }
                else
                {
                    // Запасной вариант если картинка не найдена
                    btnOtherColor.Text = "...";
                }
            }
            catch
            {
                // Запасной вариант при ошибке
                btnOtherColor.Text = "...";
            }

            btnOtherColor.Click += BtnOtherColor_Click;
            _colorPanel.Controls.Add(btnOtherColor);

            Label lblOpacity = new Label
            {
                Text = "Прозрачность",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, 70),
                Size = new Size(160, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };

            _trackOpacity = new TrackBar
            {
                Location = new Point(10, 95),
                Size = new Size(200, 30),
                Minimum = 0,
                Maximum = 100,
                Value = _selectedOpacity,
                TickFrequency = 10
            };

            _lblOpacityValue = new Label
            {
                Text = $"{_trackOpacity.Value}%",
                Location = new Point(220, 95),
                Size = new Size(50, 20),
                ForeColor = Color.White
            };

            _trackOpacity.ValueChanged += (s, e) =>
            {
                _lblOpacityValue.Text = $"{_trackOpacity.Value}%";
                UpdatePreview();
            };

            groupColor.Controls.Add(lblOpacity);
            groupColor.Controls.Add(_trackOpacity);
            groupColor.Controls.Add(_lblOpacityValue);
            groupColor.Controls.Add(_colorPanel);
            this.Controls.Add(groupColor);

            y += 150;

            // === РАЗМЕР ШРИФТА ===
            GroupBox groupFontSize = new GroupBox
            {
                Text = "Размер шрифта",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 70),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _numFontSize = new NumericUpDown
            {
                Location = new Point(10, 25),
                Size = new Size(80, 25),
                Minimum = 8,
                Maximum = 72,
                Value = 12,
                DecimalPlaces = 1,
                Increment = 1,
                BackColor = Color.White
            };
            _numFontSize.ValueChanged += (s, e) => UpdatePreview();
            groupFontSize.Controls.Add(_numFontSize);
            this.Controls.Add(groupFontSize);

            y += 80;

            // === ПОВОРОТ ===
            GroupBox groupRotation = new GroupBox
            {
                Text = "Угол поворота",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 70),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _numRotation = new NumericUpDown
            {
                Location = new Point(10, 25),
                Size = new Size(80, 25),
                Minimum = -180,
                Maximum = 180,
                Value = 0,
                DecimalPlaces = 1,
                Increment = 5,
                BackColor = Color.White
            };
            _numRotation.ValueChanged += (s, e) => UpdatePreview();
            groupRotation.Controls.Add(_numRotation);
            this.Controls.Add(groupRotation);

            y += 80;

            // === ЗАПОЛНЯТЬ ВСЮ СТРАНИЦУ ===
            _chkTileMode = new CheckBox
            {
                Text = "Заполнять всю страницу",
                Location = new Point(10, y),
                Size = new Size(260, 30),
                ForeColor = Color.White,
                Checked = _tileMode,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            _chkTileMode.CheckedChanged += (s, e) => UpdatePreview();
            this.Controls.Add(_chkTileMode);

            y += 30;

            // === ПОКАЗАТЬ ВОДЯНОЙ ЗНАК ===
            _chkShowWatermark = new CheckBox
            {
                Text = "Показать водяной знак",
                Location = new Point(10, y),
                Size = new Size(260, 30),
                ForeColor = Color.White,
                Checked = false,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };

            _chkShowWatermark.CheckedChanged += (s, e) =>
            {
                bool isVisible = _chkShowWatermark.Checked;

                var pdfViewer = _mainForm.CurrentPdfViewer;
                if (pdfViewer == null) return;

                // Сохраняем в метаданные документа
                var metadata = pdfViewer.GetDocument().Metadata;
                metadata.IsWatermarkVisible = isVisible;
                metadata.Save(pdfViewer.GetCurrentDocumentPath());

                if (isVisible)
                {
                    // Показываем водяной знак с настройками из метаданных документа
                    pdfViewer.ApplyWatermarkToAllPagesInternal(
                        metadata.WatermarkText,
                        metadata.WatermarkColor,
                        metadata.WatermarkFontSize,
                        metadata.WatermarkOpacity,
                        metadata.WatermarkRotation,
                        metadata.WatermarkTileMode
                    );
                }
                else
                {
                    pdfViewer.RemoveAllWatermarks();
                }
            };

            this.Controls.Add(_chkShowWatermark);

            y += 40;

            // === КНОПКА ПРИМЕНИТЬ ===
            _btnApply = new Button
            {
                Text = "Применить ко всем страницам",
                Location = new Point(10, y),
                Size = new Size(280, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            _btnApply.Click += BtnApply_Click;
            this.Controls.Add(_btnApply);

            HighlightSelectedColorButton(null);
            UpdatePreview();
        }

        /// <summary>
        /// The click handler captures both this color and this button, so a click selects exactly
        /// that swatch and moves the red border onto it.
        /// </summary>
        private Button CreateColorButton(Color color, int x)
        {
            var btn = new Button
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
                _selectedColor = color;
                UpdatePreview();
                HighlightSelectedColorButton(btn);
            };
            return btn;
        }

        /// <summary>
        /// Resets every button in the color row to a white border, then marks the given one red;
        /// passing null leaves none marked.
        /// </summary>
        private void HighlightSelectedColorButton(Button selectedBtn)
        {
            foreach (var control in _colorPanel.Controls)
            {
                if (control is Button btn)
                {
                    btn.FlatAppearance.BorderSize = 1;
                    btn.FlatAppearance.BorderColor = Color.White;
                }
            }
            if (selectedBtn != null)
            {
                selectedBtn.FlatAppearance.BorderSize = 1;
                selectedBtn.FlatAppearance.BorderColor = Color.Red;
            }
        }

        /// <summary>
        /// On OK the chosen color becomes current and the custom button takes it as its background,
        /// so it then shows as the selected swatch; cancelling changes nothing.
        /// </summary>
        private void BtnOtherColor_Click(object sender, EventArgs e)
        {
            using (var colorDialog = new CustomColorDialog(_selectedColor))
            {
                if (colorDialog.ShowDialog() == DialogResult.OK)
                {
                    _selectedColor = colorDialog.SelectedColor;
                    UpdatePreview();
                    if (sender is Button btn)
                    {
                        btn.BackColor = _selectedColor;
                        HighlightSelectedColorButton(btn);
                    }
                }
            }
        }

        /// <summary>
        /// Text and color are not copied here: the paint handler reads the text box directly, and
        /// the swatch handlers set the color.
        /// </summary>
        private void UpdatePreview()
        {
            _selectedFontSize = (float)_numFontSize.Value;
            _selectedOpacity = _trackOpacity.Value;
            _selectedRotation = (float)_numRotation.Value;
            _tileMode = _chkTileMode.Checked;
            _previewPanel?.Invalidate();
        }

        private void PreviewPanel_Paint(object sender, PaintEventArgs e)
        {
            if (_previewPanel == null) return;

            string text = string.IsNullOrEmpty(_txtWatermarkText.Text) ? "Водяной знак" : _txtWatermarkText.Text;
            Color color = _selectedColor;
            // Opacity 0–100 is scaled to alpha 0–255 and truncated, e.g. 30 gives 76.5, so alpha
            // 76.
            Color watermarkColor = Color.FromArgb((int)(_selectedOpacity * 2.55), color);

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            // The preview uses half the chosen size, capped at 18, to fit the small panel: 12
            // gives 6, while 48 gives 24 and is capped to 18.
            float previewFontSize = Math.Min(_selectedFontSize / 2, 18);
            using (var font = new Font("Arial", previewFontSize, FontStyle.Regular))
            using (var brush = new SolidBrush(watermarkColor))
            {
                var textSize = e.Graphics.MeasureString(text, font);
                float centerX = _previewPanel.Width / 2;
                float centerY = _previewPanel.Height / 2;

                // Drawing at minus half the text size after translating centers the text on the
                // panel; restoring the state then undoes the translation and rotation.
                var state = e.Graphics.Save();
                e.Graphics.TranslateTransform(centerX, centerY);
                e.Graphics.RotateTransform(_selectedRotation);
                e.Graphics.DrawString(text, font, brush, -textSize.Width / 2, -textSize.Height / 2);
                e.Graphics.Restore(state);
            }
        }

        private void BtnApply_Click(object sender, EventArgs e)
        {
            var pdfViewer = _mainForm.CurrentPdfViewer;
            if (pdfViewer == null)
            {
                CustomMessageBox.Show("Нет открытого документа.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var doc = pdfViewer.GetDocument();

            // Сохраняем настройки в метаданные документа
            var metadata = pdfViewer.GetDocument().Metadata;
            metadata.WatermarkText = _txtWatermarkText.Text;
            metadata.WatermarkColor = _selectedColor;
            metadata.WatermarkFontSize = (float)_numFontSize.Value;
            metadata.WatermarkOpacity = _trackOpacity.Value;
            metadata.WatermarkRotation = (float)_numRotation.Value;
            metadata.WatermarkTileMode = _chkTileMode.Checked;
            metadata.IsWatermarkVisible = _chkShowWatermark.Checked;
            // The apply call below passes values read back from metadata, which at this point
            // equal the panel's values.
            metadata.Save(pdfViewer.GetCurrentDocumentPath());

            if (_chkShowWatermark.Checked)
            {
                // Применяем настройки из метаданных
                pdfViewer.ApplyWatermarkToAllPagesInternal(
                    metadata.WatermarkText,
                    metadata.WatermarkColor,
                    metadata.WatermarkFontSize,
                    metadata.WatermarkOpacity,
                    metadata.WatermarkRotation,
                    metadata.WatermarkTileMode
                );
            }
            else
            {
                pdfViewer.RemoveAllWatermarks();
            }

            doc.SaveAnnotationsToJson();

        }

        /// <summary>
        /// Copies the current document's stored watermark settings into the controls, doing nothing
        /// when there is no viewer or metadata; the controls' change handlers refresh the preview.
        /// </summary>
        public void LoadWatermarkSettings()
        {
            var pdfViewer = _mainForm.CurrentPdfViewer;
            if (pdfViewer == null) return;

            var metadata = pdfViewer.GetDocument()?.Metadata;
            if (metadata == null) return;

            _txtWatermarkText.Text = metadata.WatermarkText;
            _selectedColor = metadata.WatermarkColor;
            // NumericUpDown and TrackBar throw if a stored value lies outside their ranges: font
            // 8–72, opacity 0–100, rotation −180 to 180.
            _numFontSize.Value = (decimal)metadata.WatermarkFontSize;
            _trackOpacity.Value = metadata.WatermarkOpacity;
            _numRotation.Value = (decimal)metadata.WatermarkRotation;
            _chkTileMode.Checked = metadata.WatermarkTileMode;
            // If this changes the checkbox state, its CheckedChanged handler runs, saving the
            // visibility flag to the document path and applying or removing watermarks.
            _chkShowWatermark.Checked = metadata.IsWatermarkVisible;

            UpdatePreview();
        }
    }
}
