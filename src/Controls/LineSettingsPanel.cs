/*
 * Configures a line's dash style, color and thickness in a side panel, previews it, and then
 * either starts line drawing in the viewer or rewrites an existing line annotation. The chosen
 * color lives in _selectedColor. Thickness is read from the numeric control by UpdatePreview,
 * which then repaints the preview, and the paint handler reads these values together with the
 * combo index. EnterEditMode loads an annotation into the controls and switches Apply to write
 * back into it. Apply, Delete and Reset then leave edit mode and raise EditCompleted. Viewer must
 * be assigned before Apply, Delete or Reset can affect a document.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PelsaTor.Forms;
using PelsaTor.Models;
using PdfSharp.Drawing;
using PelsaTor.Properties;

namespace PelsaTor.Controls
{
    public class LineSettingsPanel : Panel
    {
        private MainForm _mainForm;
        private ComboBox _cmbLineStyle;
        private Panel _colorPanel;
        private Panel _previewPanel;
        private NumericUpDown _numThickness;
        private Button _btnApply;
        private Button _btnDelete;
        private Button _btnReset;
        private PdfViewer _pdfViewer;
        private Annotation _editingAnnotation;
        private bool _isEditing;
        public event EventHandler EditCompleted;

        /// <summary>
        /// Write-only; while it is unset, Apply reports that no document is open and Delete removes
        /// nothing.
        /// </summary>
        public PdfViewer Viewer { set => _pdfViewer = value; }

        private Color _selectedColor = Color.Black;
        private float _selectedThickness = 2.0f;

        /// <summary>
        /// Each color gets a button whose Tag holds it, which is how color lookups find the
        /// matching button.
        /// </summary>
        private readonly Color[] _presetColors = new Color[]
        {
            Color.Black, Color.Red, Color.Blue, Color.Green, Color.Gold
        };

        public LineSettingsPanel(MainForm mainForm)
        {
            _mainForm = mainForm ?? throw new ArgumentNullException(nameof(mainForm));
            InitializeComponent();
        }

        /// <summary>
        /// Sections are stacked by accumulating yPos: the title sits at 10, preview at 45, style at
        /// 145, color at 225, thickness at 315, Apply at 395, and Delete/Reset at 435. Color
        /// buttons run across at x=5, 50, 95, 140 and 185, with the custom button at 230.
        /// </summary>
        private void InitializeComponent()
        {
            // Основные настройки панели
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Padding = new Padding(10);
            this.AutoScroll = true;

            int yPos = 10;

            // Заголовок
            Label lblTitle = new Label
            {
                Text = "НАСТРОЙКИ ЛИНИИ",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, yPos),
                Size = new Size(260, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblTitle);
            yPos += 35;

            // --- Предпросмотр первым ---
            GroupBox grpPreview = new GroupBox
            {
                Text = "Предпросмотр",
                ForeColor = Color.White,
                Location = new Point(10, yPos),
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
            grpPreview.Controls.Add(_previewPanel);
            this.Controls.Add(grpPreview);
            yPos += 100;

            // --- Стиль линии ---
            GroupBox grpStyle = new GroupBox
            {
                Text = "Стиль линии",
                ForeColor = Color.White,
                Location = new Point(10, yPos),
                Size = new Size(280, 70),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _cmbLineStyle = new ComboBox
            {
                Location = new Point(10, 25),
                Size = new Size(150, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White
            };
            _cmbLineStyle.Items.AddRange(new object[] { "Сплошная", "Пунктир", "Штрих-пунктир" });
            _cmbLineStyle.SelectedIndex = 0;
            _cmbLineStyle.SelectedIndexChanged += (s, e) => UpdatePreview();
            grpStyle.Controls.Add(_cmbLineStyle);
            this.Controls.Add(grpStyle);
            yPos += 80;

            // --- Цвет линии ---
            GroupBox grpColor = new GroupBox
            {
                Text = "Цвет линии",
                ForeColor = Color.White,
                Location = new Point(10, yPos),
                Size = new Size(280, 80),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _colorPanel = new Panel
            {
                Location = new Point(5, 25),
                Size = new Size(270, 40),
                BackColor = Color.Transparent
            };

            int xPos = 5;
            // 5 стандартных цветов с белой рамкой
            for (int i = 0; i < _presetColors.Length; i++)
            {
                Button btn = CreateColorButton(_presetColors[i], xPos, i);
                _colorPanel.Controls.Add(btn);
                xPos += 45;
            }

            // Кнопка пользовательского цвета
            Button btnOtherColor = new Button
            {
                Location = new Point(xPos, 0),
                Size = new Size(40, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 60, 60),
                FlatAppearance = { BorderSize = 1, BorderColor = Color.White }
            };
            try
            {
                Bitmap paletteImg = Properties.Resources.Palette;
                if (paletteImg != null)
                {
                    btnOtherColor.Image = paletteImg;
                    btnOtherColor.ImageAlign = ContentAlignment.MiddleCenter;
                }
                else
                {
                    btnOtherColor.Text = "...";
                }
            }
            catch
            {
                btnOtherColor.Text = "...";
            }
            btnOtherColor.Click += BtnOtherColor_Click;

            _colorPanel.Controls.Add(btnOtherColor);

            grpColor.Controls.Add(_colorPanel);
            this.Controls.Add(grpColor);
            yPos += 90;

            // --- Толщина (px) ---
            GroupBox grpThickness = new GroupBox
            {
                Text = "Толщина (px)",
                ForeColor = Color.White,
                Location = new Point(10, yPos),
                Size = new Size(280, 70),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _numThickness = new NumericUpDown
            {
                Location = new Point(10, 25),
                Size = new Size(60, 25),
                Minimum = 1,
                Maximum = 20,
                Value = 2,
                Increment = 1,
                BackColor = Color.White
            };

            _numThickness.ValueChanged += (s, e) => UpdatePreview();
            grpThickness.Controls.Add(_numThickness);
            this.Controls.Add(grpThickness);
            yPos += 80;

            // --- Кнопки ---
            _btnApply = new Button
            {
                Text = "Применить и рисовать линию",
                Location = new Point(10, yPos),
                Size = new Size(280, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            _btnApply.Click += BtnApply_Click;
            this.Controls.Add(_btnApply);

            yPos += 40;

            _btnDelete = new Button
            {
                Text = "Удалить",
                Location = new Point(10, yPos),
                Size = new Size(135, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Visible = false
            };
            _btnDelete.Click += BtnDelete_Click;
            this.Controls.Add(_btnDelete);

            _btnReset = new Button
            {
                Text = "Сброс",
                Location = new Point(155, yPos),
                Size = new Size(135, 30),
                BackColor = Color.FromArgb(80, 80, 80),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Visible = false
            };
            _btnReset.Click += BtnReset_Click;
            this.Controls.Add(_btnReset);

            yPos += 45;

            // Выделяем чёрную кнопку как выбранную по умолчанию
            Button blackButton = null;
            foreach (Control ctrl in _colorPanel.Controls)
            {
                if (ctrl is Button btn)
                {
                    if (btn.Tag is Color color && color == Color.Black)
                    {
                        blackButton = btn;
                        break;
                    }
                }
            }

            if (blackButton != null)
            {
                HighlightSelectedColorButton(blackButton);
            }
            else if (_colorPanel.Controls.Count > 0 && _colorPanel.Controls[0] is Button firstButton)
            {
                HighlightSelectedColorButton(firstButton);
            }

            // Обновляем предпросмотр
            UpdatePreview();
        }

        /// <summary>
        /// The click handler captures both the color and the button, so each button restores its
        /// own color and highlights itself.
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

            // Все кнопки цветов с одинарным кликом
            btn.Click += (s, e) =>
            {
                _selectedColor = color;
                UpdatePreview();
                HighlightSelectedColorButton(btn);
            };

            return btn;
        }

        /// <summary>
        /// Every button in the color row, including the custom one, is reset to a 1px white border
        /// before the selected one gets a 2px red border.
        /// </summary>
        private void HighlightSelectedColorButton(Button selectedBtn)
        {
            // Убираем выделение со всех кнопок
            foreach (Control ctrl in _colorPanel.Controls)
            {
                if (ctrl is Button btn)
                {
                    btn.FlatAppearance.BorderSize = 1;
                    btn.FlatAppearance.BorderColor = Color.White;
                }
            }

            // Выделяем выбранную кнопку красной рамкой
            if (selectedBtn != null)
            {
                selectedBtn.FlatAppearance.BorderSize = 2;
                selectedBtn.FlatAppearance.BorderColor = Color.Red;
            }
        }

        /// <summary>
        /// The custom button takes the chosen color as its background. It has no Tag, so
        /// HighlightSelectedColorByColor never matches it.
        /// </summary>
        private void BtnOtherColor_Click(object sender, EventArgs e)
        {
            using (var dlg = new CustomColorDialog(_selectedColor))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    _selectedColor = dlg.SelectedColor;
                    UpdatePreview();

                    // Выделяем кнопку "другой цвет"
                    if (sender is Button btn)
                    {
                        btn.BackColor = _selectedColor;
                        HighlightSelectedColorButton(btn);
                    }
                }
            }
        }

        private void UpdatePreview()
        {
            // The numeric control is the source of thickness; callers set _selectedColor before
            // calling this.
            _selectedThickness = (float)_numThickness.Value;
            _previewPanel?.Invalidate();
        }

        private void PreviewPanel_Paint(object sender, PaintEventArgs e)
        {
            if (_previewPanel == null) return;

            DashStyle dash = DashStyle.Solid;
            // With no selection (index -1), the preview keeps the solid style.
            switch (_cmbLineStyle.SelectedIndex)
            {
                case 0: dash = DashStyle.Solid; break;
                case 1: dash = DashStyle.Dash; break;
                case 2: dash = DashStyle.DashDot; break;
            }

            using (Pen pen = new Pen(_selectedColor, _selectedThickness))
            {
                pen.DashStyle = dash;
                // The line is drawn at integer half height. For the 55px-high panel that is y=27,
                // drawn from x=10 to x=250.
                float y = _previewPanel.Height / 2;
                e.Graphics.DrawLine(pen, 10, y, _previewPanel.Width - 10, y);
            }
        }

        private void BtnApply_Click(object sender, EventArgs e)
        {
            if (_pdfViewer == null)
            {
                CustomMessageBox.Show("Нет открытого документа.", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            DashStyle dashStyle;
            switch (_cmbLineStyle.SelectedIndex)
            {
                case 0: dashStyle = DashStyle.Solid; break;
                case 1: dashStyle = DashStyle.Dash; break;
                case 2: dashStyle = DashStyle.DashDot; break;
                default: dashStyle = DashStyle.Solid; break;
            }

            // Both the screen dash style and the PDF border dash style are written, so the
            // annotation looks the same on screen and in the saved file.
            if (_isEditing && _editingAnnotation != null)
            {
                _editingAnnotation.Color = _selectedColor;
                _editingAnnotation.LineWidth = (float)_numThickness.Value;
                _editingAnnotation.LineDashStyle = dashStyle;
                _editingAnnotation.PdfBorderDashStyle = ConvertToXDashStyle(dashStyle);

                _pdfViewer.SetModified(true);
                _pdfViewer.SaveAnnotations();
                _pdfViewer.RenderCurrentPage();
                // Edit mode is left only after saving and re-rendering, so EditCompleted listeners
                // see the updated page.
                ExitEditMode();
                EditCompleted?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // Активируем режим рисования
                _pdfViewer.ActivateLineMode(_selectedColor, (float)_numThickness.Value, dashStyle);
            }
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            if (_editingAnnotation == null) return;

            if (CustomMessageBox.Show("Вы уверены, что хотите удалить эту линию?",
                "Подтверждение удаления",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // If no viewer is set, the line is not removed, but edit mode is still left and the
            // event still fires.
            _pdfViewer?.RemoveAnnotationFromHistory(_editingAnnotation);
            ExitEditMode();
            EditCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Discards the edit without writing anything back; color and thickness remain in the
        /// controls.
        /// </summary>
        private void BtnReset_Click(object sender, EventArgs e)
        {
            ExitEditMode();
            EditCompleted?.Invoke(this, EventArgs.Empty);
        }

        public void EnterEditMode(Annotation annotation)
        {
            // Annotations that are not lines are ignored, and the panel stays as it was.
            if (annotation == null || annotation.Type != AnnotationType.Line) return;

            _isEditing = true;
            _editingAnnotation = annotation;

            _selectedColor = annotation.Color;
            _selectedThickness = annotation.LineWidth;
            // NumericUpDown throws if the value is outside 1–20, so LineWidth must lie in that
            // range. The assignment also raises ValueChanged, which refreshes the preview.
            _numThickness.Value = (decimal)_selectedThickness;

            // Устанавливаем стиль линии
            switch (annotation.LineDashStyle)
            {
                case DashStyle.Solid: _cmbLineStyle.SelectedIndex = 0; break;
                case DashStyle.Dash: _cmbLineStyle.SelectedIndex = 1; break;
                case DashStyle.DashDot: _cmbLineStyle.SelectedIndex = 2; break;
                default: _cmbLineStyle.SelectedIndex = 0; break;
            }

            HighlightSelectedColorByColor(_selectedColor);

            _btnApply.Text = "Применить изменения";
            _btnDelete.Visible = true;
            _btnReset.Visible = true;

            UpdatePreview();
        }

        /// <summary>
        /// Color equality also compares named-color identity, so black built from ARGB values does
        /// not match the Color.Black preset. In that case the fallback loop runs.
        /// </summary>
        private void HighlightSelectedColorByColor(Color color)
        {
            foreach (Control ctrl in _colorPanel.Controls)
            {
                if (ctrl is Button btn)
                {
                    if (btn.Tag is Color btnColor && btnColor == color)
                    {
                        HighlightSelectedColorButton(btn);
                        return;
                    }
                }
            }
            // Если не нашли точного совпадения, снимаем выделение со всех кнопок
            foreach (Control ctrl in _colorPanel.Controls)
            {
                if (ctrl is Button btn)
                {
                    btn.FlatAppearance.BorderSize = 1;
                }
            }
        }

        /// <summary>
        /// Only the mode, the button labels and the button visibility are reset; the style settings
        /// keep their current values.
        /// </summary>
        private void ExitEditMode()
        {
            _isEditing = false;
            _editingAnnotation = null;
            _btnDelete.Visible = false;
            _btnReset.Visible = false;
            _btnApply.Text = "Применить и рисовать линию";
        }

        /// <summary>
        /// Apply only passes Solid, Dash or DashDot here. Any style without a case, such as Custom,
        /// becomes Solid.
        /// </summary>
        private XDashStyle ConvertToXDashStyle(DashStyle dashStyle)
        {
            switch (dashStyle)
            {
                case DashStyle.Dash: return XDashStyle.Dash;
                case DashStyle.Dot: return XDashStyle.Dot;
                case DashStyle.DashDot: return XDashStyle.DashDot;
                case DashStyle.DashDotDot: return XDashStyle.DashDotDot;
                default: return XDashStyle.Solid;
            }
        }
    }
}
