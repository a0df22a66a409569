/*
 * A docked panel for pen settings: line thickness from 1 to 20 and a color from five presets or a
 * custom dialog, with a preview line repainted on every change. Normally, Apply raises
 * ApplyPenSettings with the chosen color and thickness. After EnterEditMode binds an existing pen
 * stroke, Apply writes the values back to it and has the viewer save and re-render, Delete removes
 * it after confirmation, and Reset leaves it unchanged. All three edit actions go through
 * ExitEditMode and then raise EditCompleted. Each viewer call is skipped while Viewer is
 * unassigned.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PelsaTor.Forms;
using PelsaTor.Models;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace PelsaTor.Controls
{
    public class PenSettingsPanel : UserControl
    {
        /// <summary>
        /// Raised only outside edit mode. In edit mode Apply changes the annotation directly
        /// instead.
        /// </summary>
        public event EventHandler<PenSettings> ApplyPenSettings;
        public event EventHandler EditCompleted;

        private PdfViewer _pdfViewer;
        private Panel _colorPanel;
        private NumericUpDown _numThickness;
        private Panel _previewLine;
        private Button _btnApply;

        /// <summary>
        /// Set together with _isEditing in EnterEditMode and cleared together in ExitEditMode.
        /// Apply needs both before it edits.
        /// </summary>
        private Annotation _editingAnnotation;
        private bool _isEditing = false;
        private Button _btnDelete;
        private Button _btnReset;

        // Палитра
        private readonly Color[] _presetColors = new Color[]
        {
            Color.Black,
            Color.Red,
            Color.Blue,
            Color.Green,
            Color.Gold
        };

        private Color _selectedColor = Color.Black;
        /// <summary>
        /// UpdatePreview overwrites this from _numThickness, so the numeric box is the real source
        /// of the thickness.
        /// </summary>
        private float _selectedThickness = 2.0f;

        /// <summary>
        /// UpdatePreview must run after InitializeComponent because it reads _numThickness. The
        /// Black preset is then outlined to match the initial _selectedColor.
        /// </summary>
        public PenSettingsPanel()
        {
            InitializeComponent();
            UpdatePreview();
            HighlightDefaultColor();
        }

        public PdfViewer Viewer { set => _pdfViewer = value; }

        /// <summary>
        /// Stacks the controls top to bottom, advancing y past each group. The final y sets
        /// MinimumSize: 10 + 35 + 100 + 80 + 90 + 45 + 45 = 405, giving 300 × 405. The custom-color
        /// button falls back to "..." when the palette image is missing or fails to load.
        /// </summary>
        private void InitializeComponent()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(60, 60, 60);
            AutoScroll = true;
            Padding = new Padding(10);

            int y = 10;

            var title = new Label
            {
                Text = "НАСТРОЙКИ КАРАНДАША",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(260, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(title);
            y += 35;

            var panelPreview = new GroupBox
            {
                Text = "Предпросмотр",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 90),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _previewLine = new Panel
            {
                Location = new Point(10, 20),
                Size = new Size(260, 55),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            _previewLine.Paint += PreviewLine_Paint;

            panelPreview.Controls.Add(_previewLine);
            Controls.Add(panelPreview);
            y += 100;

            var panelThickness = new GroupBox
            {
                Text = "Толщина линии",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 70),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            var lblThickness = new Label
            {
                Text = "Толщина (px):",
                ForeColor = Color.White,
                Location = new Point(10, 28),
                Size = new Size(100, 20),
                Font = new Font("Segoe UI", 10)
            };

            _numThickness = new NumericUpDown
            {
                Location = new Point(120, 26),
                Size = new Size(80, 20),
                Minimum = 1,
                Maximum = 20,
                DecimalPlaces = 0,
                Increment = 1,
                Value = 2,
                BackColor = Color.White
            };
            _numThickness.ValueChanged += (s, e) => UpdatePreview();

            panelThickness.Controls.Add(lblThickness);
            panelThickness.Controls.Add(_numThickness);
            Controls.Add(panelThickness);
            y += 80;

            var panelColor = new GroupBox
            {
                Text = "Цвет линии",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 80),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _colorPanel = new Panel
            {
                Location = new Point(5, 25),
                Size = new Size(270, 40),
                BackColor = Color.Transparent
            };

            int x = 5;
            for (int i = 0; i < _presetColors.Length; i++)
            {
                Button btn = CreateColorButton(_presetColors[i], x, i);
                _colorPanel.Controls.Add(btn);
                x += 45;
            }

            var btnOther = new Button
            {
                Location = new Point(x, 0),
                Size = new Size(40, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 60, 60),
                FlatAppearance = { BorderSize = 1, BorderColor = Color.White }
            };
            // Кнопка с картинкой палитры (если картинка есть в ресурсах)
            try
            {
                var pic = Properties.Resources.Palette;
                if (pic != null)
                {
                    btnOther.Image = pic;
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

            panelColor.Controls.Add(_colorPanel);
            Controls.Add(panelColor);
            y += 90;

            _btnApply = new Button
            {
                Text = "Применить и рисовать",
                Location = new Point(10, y),
                Size = new Size(280, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            _btnApply.Click += BtnApply_Click;
            Controls.Add(_btnApply);
            y += 45;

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

            MinimumSize = new Size(300, y);
        }

        /// <summary>
        /// Only PenStroke annotations enter edit mode; any other type or null is ignored.
        /// </summary>
        public void EnterEditMode(Annotation annotation)
        {
            if (annotation == null || annotation.Type != AnnotationType.PenStroke) return;

            _isEditing = true;
            _editingAnnotation = annotation;

            _selectedColor = annotation.Color;
            _selectedThickness = annotation.LineWidth;

            // NumericUpDown rejects values outside 1–20, so the annotation's LineWidth must lie in
            // that range. Setting Value triggers UpdatePreview through ValueChanged.
            _numThickness.Value = (decimal)_selectedThickness;

            HighlightSelectedColorByColor(_selectedColor);
            UpdatePreview();

            _btnApply.Text = "Применить изменения";
            _btnDelete.Visible = true;
            _btnReset.Visible = true;
        }

        /// <summary>
        /// Outlines the preset whose Tag equals the color. When nothing matches, it only resets
        /// border widths.
        /// </summary>
        private void HighlightSelectedColorByColor(Color color)
        {
            foreach (Control ctrl in _colorPanel.Controls)
            {
                if (ctrl is Button btn && btn.Tag is Color btnColor && btnColor == color)
                {
                    HighlightSelectedColorButton(btn);
                    return;
                }
            }
            foreach (Control ctrl in _colorPanel.Controls)
                if (ctrl is Button btn) btn.FlatAppearance.BorderSize = 1;
        }

        /// <summary>
        /// The color is stored in Tag so that HighlightSelectedColorByColor and
        /// HighlightDefaultColor can find this button by color.
        /// </summary>
        private Button CreateColorButton(Color color, int x, int index)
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
        /// The chosen color is shown on the "other" button itself. Because that button has no Tag,
        /// color lookups never select it.
        /// </summary>
        private void BtnOtherColor_Click(object sender, EventArgs e)
        {
            using (var dialog = new CustomColorDialog(_selectedColor))
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    _selectedColor = dialog.SelectedColor;
                    UpdatePreview();
                    if (sender is Button btn)
                    {
                        btn.BackColor = _selectedColor;
                        HighlightSelectedColorButton(btn);
                    }
                    else
                        foreach (Control ctrl in _colorPanel.Controls)
                            if (ctrl is Button b && b.Tag is Color)
                                b.FlatAppearance.BorderSize = 1;
                }
            }
        }

        /// <summary>
        /// Borders stay 1 pixel wide, so the red border color alone marks the selected button.
        /// </summary>
        private void HighlightSelectedColorButton(Button selectedBtn)
        {
            foreach (Control ctrl in _colorPanel.Controls)
                if (ctrl is Button b)
                {
                    b.FlatAppearance.BorderSize = 1;
                    b.FlatAppearance.BorderColor = Color.White;
                }
            if (selectedBtn != null)
            {
                selectedBtn.FlatAppearance.BorderSize = 1;
                selectedBtn.FlatAppearance.BorderColor = Color.Red;
            }
        }

        /// <summary>
        /// Falls back to the first button if no preset is black.
        /// </summary>
        private void HighlightDefaultColor()
        {
            Button defaultBtn = null;
            foreach (Control ctrl in _colorPanel.Controls)
            {
                if (ctrl is Button btn && btn.Tag is Color btnColor && btnColor == Color.Black)
                {
                    defaultBtn = btn;
                    break;
                }
            }

            if (defaultBtn != null)
                HighlightSelectedColorButton(defaultBtn);
            else if (_colorPanel.Controls.Count > 0 && _colorPanel.Controls[0] is Button firstBtn)
                HighlightSelectedColorButton(firstBtn);
        }

        private void UpdatePreview()
        {
            // Invalidate schedules PreviewLine_Paint, which draws with the updated thickness.
            _selectedThickness = (float)_numThickness.Value;
            _previewLine?.Invalidate();
        }

        private void PreviewLine_Paint(object sender, PaintEventArgs e)
        {
            if (!(sender is Panel panel)) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(_selectedColor, _selectedThickness))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                // A horizontal line across the vertical middle, inset 10 pixels from each side,
                // with round caps so wide lines look like the pen's stroke.
                int y = panel.Height / 2;
                e.Graphics.DrawLine(pen, 10, y, panel.Width - 10, y);
            }
        }

        private void BtnApply_Click(object sender, EventArgs e)
        {
            if (_isEditing && _editingAnnotation != null)
            {
                _editingAnnotation.Color = _selectedColor;
                _editingAnnotation.LineWidth = _selectedThickness;

                // The annotation is marked modified, saved and re-rendered before the edit state
                // is cleared. After that EditCompleted is raised.
                _pdfViewer?.SetModified(true);
                _pdfViewer?.SaveAnnotations();
                _pdfViewer?.RenderCurrentPage();

                ExitEditMode();

                EditCompleted?.Invoke(this, EventArgs.Empty);
                return;
            }

            var settings = new PenSettings
            {
                Color = _selectedColor,
                Thickness = _selectedThickness
            };
            ApplyPenSettings?.Invoke(this, settings);
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            if (_editingAnnotation == null) return;

            var result = CustomMessageBox.Show("Вы уверены, что хотите удалить эту аннотацию карандаша?",
                "Подтверждение удаления", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;

            // The stroke is removed through the viewer's history. Answering No leaves it
            // untouched.
            _pdfViewer?.RemoveAnnotationFromHistory(_editingAnnotation);

            ExitEditMode();

            EditCompleted?.Invoke(this, EventArgs.Empty);
        }

        private void BtnReset_Click(object sender, EventArgs e)
        {
            // Nothing is written to the annotation before Apply, so leaving edit mode discards any
            // unapplied changes.
            ExitEditMode();
            EditCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Restores the panel to normal pen mode and asks the viewer to reset its pen mode.
        /// </summary>
        private void ExitEditMode()
        {
            _isEditing = false;
            _editingAnnotation = null;
            _btnDelete.Visible = false;
            _btnReset.Visible = false;
            _btnApply.Text = "Применить и рисовать";
            _pdfViewer?.ResetPenMode();
        }
    }
}
