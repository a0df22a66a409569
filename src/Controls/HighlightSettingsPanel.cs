/*
 * Builds a scrollable side panel for choosing how highlights look: fill colour, fill opacity, and
 * an optional border with a toggle for each side. It also draws a live preview of the result.
 * Every setting change goes through UpdatePreview, which only invalidates the preview, so
 * PreviewPanel_Paint redraws from the current fields and controls. Normally Apply passes the
 * settings to the viewer and switches on highlight mode. After EnterEditMode, the same controls
 * are loaded from one existing highlight annotation, and Apply writes them back to that
 * annotation. Apply only shows an error until the Viewer property is set.
 */
using PelsaTor.Forms;
using PelsaTor.Models;
using PelsaTor.Properties;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class HighlightSettingsPanel : Panel
    {
        private MainForm _mainForm;
        private Panel _previewPanel;
        private Panel _fillColorPanel;
        private Panel _borderColorPanel;
        private NumericUpDown _numOpacity;
        private NumericUpDown _numBorderWidth;
        private CheckBox _chkUseBorder;
        private CheckBox _chkBorderLeft;
        private CheckBox _chkBorderRight;
        private CheckBox _chkBorderTop;
        private CheckBox _chkBorderBottom;
        private CheckBox _chkBorderAll;
        private Button _btnApply;
        private Button _btnDelete;
        private Button _btnReset;
        /// <summary>
        /// Re-entrancy guard shared by the "All" and per-side checkbox handlers. Without it,
        /// clearing one side would set All to false, and All's handler would then clear the other
        /// three sides.
        /// </summary>
        private bool _updating = false;

        private PdfViewer _pdfViewer;
        /// <summary>
        /// Set together with _isEditing by EnterEditMode and cleared by ExitEditMode. Apply only
        /// edits an annotation when both are set.
        /// </summary>
        private Models.Annotation _editingAnnotation;
        private bool _isEditing = false;
        /// <summary>
        /// Raised after an edit is applied, after a confirmed delete, and after Reset, each
        /// following ExitEditMode.
        /// </summary>
        public event EventHandler EditCompleted;
        public PdfViewer Viewer
        {
            set { _pdfViewer = value; }
        }

        private Color _fillColor = Color.Yellow;
        private Color _borderColor = Color.Red;
        /// <summary>
        /// Shared by the fill and border rows. The defaults Yellow and Red are in this list, which
        /// lets HighlightDefaultFillColor and HighlightDefaultBorderColor find a button to mark.
        /// </summary>
        private readonly Color[] _presetColors = { Color.Black, Color.Yellow, Color.Red, Color.Blue, Color.Green };

        public HighlightSettingsPanel(MainForm mainForm)
        {
            _mainForm = mainForm ?? throw new ArgumentNullException(nameof(mainForm));
            // Must run first, because every later call uses controls created here.
            InitializeComponent();
            UpdatePreview();
            HighlightDefaultFillColor();
            HighlightDefaultBorderColor();

            SetBorderControlsEnabled(false);
            SetAllSidesChecked(false);
        }
        /// <summary>
        /// Lays out the groups top to bottom by advancing yPos. Fill buttons sit at x = 5 + i*45
        /// (5, 50, 95, 140, 185), with the palette button at 230, so it ends exactly at the 270px
        /// panel edge. Border buttons start at 0 instead.
        /// </summary>
        private void InitializeComponent()
        {
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Padding = new Padding(10);
            this.AutoScroll = true;

            int yPos = 10;

            Label lblTitle = new Label
            {
                Text = "НАСТРОЙКИ ВЫДЕЛЕНИЯ",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, yPos),
                Size = new Size(260, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblTitle);
            yPos += 35;

            GroupBox grpPreview = new GroupBox
            {
                Text = "Предпросмотр",
                ForeColor = Color.White,
                Location = new Point(10, yPos),
                Size = new Size(280, 100),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            _previewPanel = new Panel
            {
                Location = new Point(10, 20),
                Size = new Size(260, 65),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            _previewPanel.Paint += PreviewPanel_Paint;
            grpPreview.Controls.Add(_previewPanel);
            this.Controls.Add(grpPreview);
            yPos += 110;

            GroupBox grpFillColor = new GroupBox
            {
                Text = "Цвет заливки",
                ForeColor = Color.White,
                Location = new Point(10, yPos),
                Size = new Size(280, 80),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _fillColorPanel = new Panel
            {
                Location = new Point(5, 22),
                Size = new Size(270, 45),
                BackColor = Color.Transparent
            };

            int btnSize = 40;
            int btnMargin = 5;
            int leftMargin = 5;

            for (int i = 0; i < _presetColors.Length; i++)
            {
                Button btn = CreateColorButton(_presetColors[i], leftMargin + i * (btnSize + btnMargin), 0, true);
                _fillColorPanel.Controls.Add(btn);
            }

            Button btnOtherFill = CreateOtherColorButton(true);
            btnOtherFill.Location = new Point(leftMargin + _presetColors.Length * (btnSize + btnMargin), 0);
            _fillColorPanel.Controls.Add(btnOtherFill);

            grpFillColor.Controls.Add(_fillColorPanel);
            this.Controls.Add(grpFillColor);
            yPos += 90;

            GroupBox grpOpacity = new GroupBox
            {
                Text = "Непрозрачность заливки (%)",
                ForeColor = Color.White,
                Location = new Point(10, yPos),
                Size = new Size(280, 60),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _numOpacity = new NumericUpDown
            {
                Location = new Point(10, 25),
                Size = new Size(70, 20),
                Minimum = 0,
                Maximum = 100,
                Value = 20,
                Increment = 5,
                BackColor = Color.White
            };
            _numOpacity.ValueChanged += (s, e) => UpdatePreview();
            grpOpacity.Controls.Add(_numOpacity);
            this.Controls.Add(grpOpacity);
            yPos += 65;

            GroupBox grpBorder = new GroupBox
            {
                Text = "Рамка",
                ForeColor = Color.White,
                Location = new Point(10, yPos),
                Size = new Size(280, 230),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _chkUseBorder = new CheckBox
            {
                Text = "Использовать рамку",
                Location = new Point(10, 20),
                AutoSize = true,
                ForeColor = Color.White,
                Checked = false
            };
            _chkUseBorder.CheckedChanged += (s, e) =>
            {
                SetBorderControlsEnabled(_chkUseBorder.Checked);
            };

            Label lblBorderColor = new Label
            {
                Text = "Цвет рамки:",
                Location = new Point(10, 50),
                Size = new Size(80, 25),
                ForeColor = Color.White
            };

            _borderColorPanel = new Panel
            {
                Location = new Point(10, 75),
                Size = new Size(270, 50),
                BackColor = Color.Transparent
            };

            for (int i = 0; i < _presetColors.Length; i++)
            {
                Button btn = CreateColorButton(_presetColors[i], i * (btnSize + btnMargin), 0, false);
                _borderColorPanel.Controls.Add(btn);
            }

            Button btnOtherBorder = CreateOtherColorButton(false);
            btnOtherBorder.Location = new Point(_presetColors.Length * (btnSize + btnMargin), 0);
            _borderColorPanel.Controls.Add(btnOtherBorder);

            Label lblBorderWidth = new Label
            {
                Text = "Толщина (px):",
                Location = new Point(10, 132),
                Size = new Size(80, 25),
                ForeColor = Color.White
            };

            _numBorderWidth = new NumericUpDown
            {
                Location = new Point(95, 130),
                Size = new Size(60, 25),
                Minimum = 1,
                Maximum = 10,
                Value = 3,
                Increment = 1,
                BackColor = Color.White
            };
            _numBorderWidth.ValueChanged += (s, e) => UpdatePreview();

            Label lblBorderSides = new Label
            {
                Text = "Стороны:",
                Location = new Point(10, 165),
                Size = new Size(60, 20),
                ForeColor = Color.White
            };

            _chkBorderLeft = new CheckBox
            {
                Text = "Левая",
                Location = new Point(70, 163),
                AutoSize = true,
                ForeColor = Color.White,
                Checked = false
            };

            _chkBorderRight = new CheckBox
            {
                Text = "Правая",
                Location = new Point(160, 163),
                AutoSize = true,
                ForeColor = Color.White,
                Checked = false
            };

            _chkBorderTop = new CheckBox
            {
                Text = "Верхняя",
                Location = new Point(70, 183),
                AutoSize = true,
                ForeColor = Color.White,
                Checked = false
            };

            _chkBorderBottom = new CheckBox
            {
                Text = "Нижняя",
                Location = new Point(160, 183),
                AutoSize = true,
                ForeColor = Color.White,
                Checked = false
            };

            _chkBorderAll = new CheckBox
            {
                Text = "Все",
                Location = new Point(70, 203),
                AutoSize = true,
                ForeColor = Color.White,
                Checked = false
            };

            _chkBorderAll.CheckedChanged += (s, e) =>
            {
                if (_updating) return;
                _updating = true;
                bool newState = _chkBorderAll.Checked;
                _chkBorderLeft.Checked = newState;
                _chkBorderRight.Checked = newState;
                _chkBorderTop.Checked = newState;
                _chkBorderBottom.Checked = newState;
                _updating = false;
                UpdatePreview();
            };

            foreach (var chk in new[] { _chkBorderLeft, _chkBorderRight, _chkBorderTop, _chkBorderBottom })
            {
                chk.CheckedChanged += (s, e) =>
                {
                    if (_updating) return;
                    bool allChecked = _chkBorderLeft.Checked && _chkBorderRight.Checked &&
                                      _chkBorderTop.Checked && _chkBorderBottom.Checked;
                    if (_chkBorderAll.Checked != allChecked)
                    {
                        _updating = true;
                        _chkBorderAll.Checked = allChecked;
                        _updating = false;
                    }
                    UpdatePreview();
                };
            }

            grpBorder.Controls.Add(_chkUseBorder);
            grpBorder.Controls.Add(lblBorderColor);
            grpBorder.Controls.Add(_borderColorPanel);
            grpBorder.Controls.Add(lblBorderWidth);
            grpBorder.Controls.Add(_numBorderWidth);
            grpBorder.Controls.Add(lblBorderSides);
            grpBorder.Controls.Add(_chkBorderLeft);
            grpBorder.Controls.Add(_chkBorderRight);
            grpBorder.Controls.Add(_chkBorderTop);
            grpBorder.Controls.Add(_chkBorderBottom);
            grpBorder.Controls.Add(_chkBorderAll);
            this.Controls.Add(grpBorder);
            yPos += 240;

            _btnApply = new Button
            {
                Text = "Применить и выделить",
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
        }

        /// <summary>
        /// Each button captures its own colour and row. A click stores that colour in the matching
        /// field, marks the button, and repaints the preview.
        /// </summary>
        private Button CreateColorButton(Color color, int x, int y, bool isFillColor)
        {
            Button btn = new Button
            {
                Location = new Point(x, y),
                Size = new Size(40, 40),
                BackColor = color,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.White }
            };
            btn.Click += (s, e) =>
            {
                if (isFillColor)
                {
                    _fillColor = color;
                    HighlightSelectedColorButton(_fillColorPanel, btn);
                }
                else
                {
                    _borderColor = color;
                    HighlightSelectedColorButton(_borderColorPanel, btn);
                }
                UpdatePreview();
            };
            return btn;
        }

        private Button CreateOtherColorButton(bool isFillColor)
        {
            Button btn = new Button
            {
                Size = new Size(40, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 60, 60),
                FlatAppearance = { BorderSize = 1, BorderColor = Color.White }
            };

            // If the Palette resource is missing or fails to load, the button shows "..." as text
            // instead.
            try
            {
                Bitmap bmp = global::PelsaTor.Properties.Resources.Palette;
                if (bmp != null)
                {
                    btn.Image = bmp;
                    btn.ImageAlign = ContentAlignment.MiddleCenter;
                }
                else
                {
                    btn.Text = "...";
                }
            }
            catch
            {
                btn.Text = "...";
            }

            btn.Click += (s, e) =>
            {
                // The dialog opens on the row's current colour.
                using (var dlg = new CustomColorDialog(isFillColor ? _fillColor : _borderColor))
                {
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        if (isFillColor)
                        {
                            _fillColor = dlg.SelectedColor;
                            // Recolouring this button lets HighlightSelectedColorByColor match a
                            // custom colour later.
                            btn.BackColor = _fillColor;
                            HighlightSelectedColorButton(_fillColorPanel, btn);
                        }
                        else
                        {
                            _borderColor = dlg.SelectedColor;
                            btn.BackColor = _borderColor;
                            HighlightSelectedColorButton(_borderColorPanel, btn);
                        }
                        UpdatePreview();
                    }
                }
            };

            return btn;
        }

        /// <summary>
        /// Resets every button in the panel to a 1px white border, then gives the chosen one a 2px
        /// red border. Passing null just clears all marks.
        /// </summary>
        private void HighlightSelectedColorButton(Panel panel, Button selected)
        {
            foreach (Control ctrl in panel.Controls)
            {
                if (ctrl is Button btn)
                {
                    btn.FlatAppearance.BorderSize = 1;
                    btn.FlatAppearance.BorderColor = Color.White;
                }
            }

            if (selected != null)
            {
                selected.FlatAppearance.BorderSize = 2;
                selected.FlatAppearance.BorderColor = Color.Red;
            }
        }

        private void HighlightDefaultFillColor()
        {
            foreach (Control ctrl in _fillColorPanel.Controls)
            {
                if (ctrl is Button btn && btn.BackColor == Color.Yellow)
                {
                    HighlightSelectedColorButton(_fillColorPanel, btn);
                    return;
                }
            }
        }

        private void HighlightDefaultBorderColor()
        {
            foreach (Control ctrl in _borderColorPanel.Controls)
            {
                if (ctrl is Button btn && btn.BackColor == Color.Red)
                {
                    HighlightSelectedColorButton(_borderColorPanel, btn);
                    return;
                }
            }
        }

        /// <summary>
        /// Enables the border colour row, the width box and all five side boxes together.
        /// </summary>
        private void SetBorderControlsEnabled(bool enabled)
        {
            _borderColorPanel.Enabled = enabled;
            foreach (Control ctrl in _borderColorPanel.Controls)
                ctrl.Enabled = enabled;

            _numBorderWidth.Enabled = enabled;
            _chkBorderLeft.Enabled = enabled;
            _chkBorderRight.Enabled = enabled;
            _chkBorderTop.Enabled = enabled;
            _chkBorderBottom.Enabled = enabled;
            _chkBorderAll.Enabled = enabled;

            if (!enabled)
            {
                // Turning the border off also unchecks every side, so re-enabling it starts with
                // no sides drawn.
                SetAllSidesChecked(false);
            }

            UpdatePreview();
        }

        private void SetAllSidesChecked(bool state)
        {
            _chkBorderLeft.Checked = state;
            _chkBorderRight.Checked = state;
            _chkBorderTop.Checked = state;
            _chkBorderBottom.Checked = state;
            // The side handlers have already synced All by this point, so this assignment usually
            // changes nothing.
            _chkBorderAll.Checked = state;
        }

        private void UpdatePreview()
        {
            _previewPanel?.Invalidate();
        }

        private void PreviewPanel_Paint(object sender, PaintEventArgs e)
        {
            if (_previewPanel == null) return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Opacity percent is mapped to alpha: 20% gives 0.2*255 = 51.
            using (Brush brush = new SolidBrush(Color.FromArgb((int)((float)_numOpacity.Value / 100.0f * 255), _fillColor)))
            {
                // With the 260x65 panel, this fills a 248x53 rectangle starting at (5,5).
                e.Graphics.FillRectangle(brush, 5, 5, _previewPanel.Width - 12, _previewPanel.Height - 12);
            }

            if (_chkUseBorder.Checked)
            {
                float left = 5;
                float top = 5;
                // Lines run from 5 to Width-8 and Height-8 (252 and 57 here), and the pen of the
                // chosen width is centred on each line.
                float right = _previewPanel.Width - 8;
                float bottom = _previewPanel.Height - 8;
                float width = (float)_numBorderWidth.Value;

                using (Pen pen = new Pen(_borderColor, width))
                {
                    if (_chkBorderLeft.Checked)
                        e.Graphics.DrawLine(pen, left, top, left, bottom);
                    if (_chkBorderRight.Checked)
                        e.Graphics.DrawLine(pen, right, top, right, bottom);
                    if (_chkBorderTop.Checked)
                        e.Graphics.DrawLine(pen, left, top, right, top);
                    if (_chkBorderBottom.Checked)
                        e.Graphics.DrawLine(pen, left, bottom, right, bottom);
                }
            }
        }

        private void BtnApply_Click(object sender, EventArgs e)
        {
            if (_pdfViewer == null)
            {
                CustomMessageBox.Show("Нет открытого документа.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (_isEditing && _editingAnnotation != null)
            {
                _editingAnnotation.Color = _fillColor;
                // Stores opacity on a 0-255 scale: 20% becomes 51.
                _editingAnnotation.Opacity = (int)((float)_numOpacity.Value / 100.0f * 255);
                _editingAnnotation.UseBorder = _chkUseBorder.Checked;
                _editingAnnotation.BorderColor = _borderColor;
                _editingAnnotation.BorderWidth = (float)_numBorderWidth.Value;
                _editingAnnotation.BorderLeft = _chkBorderLeft.Checked;
                _editingAnnotation.BorderRight = _chkBorderRight.Checked;
                _editingAnnotation.BorderTop = _chkBorderTop.Checked;
                _editingAnnotation.BorderBottom = _chkBorderBottom.Checked;

                // The annotation is marked modified, saved and re-rendered before edit mode ends,
                // so the page shows the change straight away.
                _pdfViewer.SetModified(true);
                _pdfViewer.SaveAnnotations();
                _pdfViewer.RenderCurrentPage();

                ExitEditMode();
                EditCompleted?.Invoke(this, EventArgs.Empty);
                return;
            }

            _pdfViewer.SetHighlightColor(_fillColor);
            // The viewer receives the percentage itself, e.g. 20, not the 0-255 value.
            _pdfViewer.SetHighlightOpacity((int)_numOpacity.Value);
            _pdfViewer.SetHighlightBorder(
                _chkUseBorder.Checked,
                _borderColor,
                (float)_numBorderWidth.Value,
                _chkBorderLeft.Checked,
                _chkBorderRight.Checked,
                _chkBorderTop.Checked,
                _chkBorderBottom.Checked
            );
            // Outside edit mode, Apply only configures the viewer for new highlights; no existing
            // annotation changes.
            _pdfViewer.ActivateHighlightMode();
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            if (_editingAnnotation == null) return;
            DialogResult result = CustomMessageBox.Show(
                "Вы уверены, что хотите удалить это выделение?",
                "Подтверждение удаления",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning
            );
            // Only an explicit Yes continues; any other answer leaves the annotation and edit mode
            // as they are.
            if (result != DialogResult.Yes) return;
            _pdfViewer?.RemoveAnnotationFromHistory(_editingAnnotation);
            ExitEditMode();
            EditCompleted?.Invoke(this, EventArgs.Empty);
        }

        private void BtnReset_Click(object sender, EventArgs e)
        {
            ExitEditMode();
            // The annotation is left untouched, and the controls keep the values loaded from it.
            EditCompleted?.Invoke(this, EventArgs.Empty);
        }

        public void EnterEditMode(Models.Annotation annotation)
        {
            // Null and non-highlight annotations are ignored, leaving the current mode as it is.
            if (annotation == null || annotation.Type != AnnotationType.Highlight) return;

            _isEditing = true;
            _editingAnnotation = annotation;

            _fillColor = annotation.Color;
            _borderColor = annotation.BorderColor;
            // Converts 0-255 back to percent, e.g. 51 becomes 20. NumericUpDown throws if the
            // value falls outside 0-100, and the same holds for a border width outside 1-10.
            _numOpacity.Value = (decimal)(annotation.Opacity / 255.0 * 100);
            _numBorderWidth.Value = (decimal)annotation.BorderWidth;
            _chkUseBorder.Checked = annotation.UseBorder;
            _chkBorderLeft.Checked = annotation.BorderLeft;
            _chkBorderRight.Checked = annotation.BorderRight;
            _chkBorderTop.Checked = annotation.BorderTop;
            _chkBorderBottom.Checked = annotation.BorderBottom;
            // The side handlers have already made All match the four sides, so this normally
            // raises no change and All's handler does not overwrite them.
            _chkBorderAll.Checked = annotation.BorderLeft && annotation.BorderRight && annotation.BorderTop && annotation.BorderBottom;

            HighlightSelectedColorByColor(_fillColorPanel, _fillColor);
            HighlightSelectedColorByColor(_borderColorPanel, _borderColor);

            // When the annotation has no border, this also clears the side boxes set above.
            SetBorderControlsEnabled(_chkUseBorder.Checked);

            _btnApply.Text = "Применить изменения";
            _btnDelete.Visible = true;
            _btnReset.Visible = true;

            UpdatePreview();
        }

        /// <summary>
        /// System.Drawing.Color equality also compares named-colour state, so an equal ARGB value
        /// built another way does not match a preset. If nothing matches, every border is thinned
        /// to 1px and border colours are left as they are.
        /// </summary>
        private void HighlightSelectedColorByColor(Panel panel, Color color)
        {
            foreach (Control ctrl in panel.Controls)
            {
                if (ctrl is Button btn && btn.BackColor == color)
                {
                    HighlightSelectedColorButton(panel, btn);
                    return;
                }
            }

            foreach (Control ctrl in panel.Controls)
            {
                if (ctrl is Button btn)
                {
                    btn.FlatAppearance.BorderSize = 1;
                }
            }
        }

        private void ExitEditMode()
        {
            _isEditing = false;
            _editingAnnotation = null;
            _btnDelete.Visible = false;
            _btnReset.Visible = false;
            _btnApply.Text = "Применить и выделить";

            // Control values stay as they were, so the next Apply reuses them.
            SetBorderControlsEnabled(_chkUseBorder.Checked);
        }
    }
}
