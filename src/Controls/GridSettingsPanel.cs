/*
 * Builds a side panel that edits the active PDF viewer's ruler and grid display: rulers on or off
 * and their units, grid visibility, grid spacing with its units, and grid colour. The main form's
 * CurrentPdfViewer is looked up on every change, so the panel acts on whichever viewer is active
 * at that moment. LoadCurrentSettings copies the viewer's state into the controls; control events
 * push changes back through ApplySpacing, ApplyColor or the ruler handlers. Spacing and ruler
 * units are also written to the viewer's settings object and saved.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelsaTor.Forms;
using PelsaTor.Models;
using PelsaTor.Properties;

namespace PelsaTor.Controls
{
    public class GridSettingsPanel : Panel
    {
        /// <summary>
        /// Source of CurrentPdfViewer; it is null-checked in the constructor, but the viewer it
        /// returns may be null and is checked before each use.
        /// </summary>
        private readonly Forms.MainForm _mainForm;
        private CheckBox _chkShowGrid;
        private NumericUpDown _numSpacing;
        private FlowLayoutPanel _colorPanel;
        private RadioButton _rbPixels;
        private RadioButton _rbCm;
        private GroupBox _spacingGroup;
        private FlowLayoutPanel _spacingPanel;
        /// <summary>
        /// Only the two visibility checkbox handlers check this flag; the unit, spacing and
        /// ruler-unit handlers still run while settings load.
        /// </summary>
        private bool _isLoadingSettings;  // защита от циклов при загрузке настроек

        // ── Линейки ─────────────────────────────────────────────
        private GroupBox _rulersGroup;
        private CheckBox _chkShowRulers;
        private RadioButton _rbRulerCm;
        private RadioButton _rbRulerPx;

        // 4 цвета + кнопка "другое"
        private readonly Color[] _presetColors = new[]
        {
            Color.Gray,
            Color.LightBlue,
            Color.LightGreen,
            Color.LightCoral
        };

        private Color _selectedColor = Color.Gray;

        public GridSettingsPanel(Forms.MainForm mainForm)
        {
            _mainForm = mainForm ?? throw new ArgumentNullException(nameof(mainForm));
            // Controls must exist before LoadCurrentSettings writes into them.
            InitializeComponent();
            // Подтягивает и линейки, и сетку из активного PdfViewer.
            LoadCurrentSettings();
        }

        private void InitializeComponent()
        {
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Padding = new Padding(10);
            this.AutoScroll = true;

            int y = 10;

            // Заголовок панели —по центру
            var lblTitle = new Label
            {
                Text = "НАСТРОЙКИ СЕТКИ",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(260, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblTitle);
            y += 35;

            // ── ЛИНЕЙКИ ─────────────────────────────────────────
            _rulersGroup = new GroupBox
            {
                Text = "ЛИНЕЙКИ",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 100),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _chkShowRulers = new CheckBox
            {
                Text = "Показывать линейки",
                ForeColor = Color.White,
                Location = new Point(10, 25),
                AutoSize = true
            };
            _chkShowRulers.CheckedChanged += (s, e) =>
            {
                if (_isLoadingSettings) return;
                var viewer = _mainForm.CurrentPdfViewer;
                if (viewer == null) return;
                if (_chkShowRulers.Checked != viewer.AreRulersVisible())
                    viewer.ToggleRulers();
            };

            var lblRulerUnit = new Label
            {
                Text = "Единицы:",
                ForeColor = Color.White,
                Location = new Point(10, 55),
                Size = new Size(60, 25)
            };

            _rbRulerCm = new RadioButton
            {
                Text = "сантиметры",
                Location = new Point(75, 55),
                AutoSize = true,
                ForeColor = Color.White
            };

            _rbRulerPx = new RadioButton
            {
                Text = "пиксели",
                Location = new Point(170, 55),
                AutoSize = true,
                ForeColor = Color.White
            };

            _rbRulerCm.CheckedChanged += OnRulerUnitChanged;
            _rbRulerPx.CheckedChanged += OnRulerUnitChanged;

            _rulersGroup.Controls.Add(_chkShowRulers);
            _rulersGroup.Controls.Add(lblRulerUnit);
            _rulersGroup.Controls.Add(_rbRulerCm);
            _rulersGroup.Controls.Add(_rbRulerPx);

            this.Controls.Add(_rulersGroup);
            y += 110;

            // ── СЕТКА ───────────────────────────────────────────
            _chkShowGrid = new CheckBox
            {
                Text = "Показывать сетку",
                ForeColor = Color.White,
                Location = new Point(10, y),
                AutoSize = true
            };
            _chkShowGrid.CheckedChanged += (s, e) =>
            {
                if (_isLoadingSettings) return;
                var viewer = _mainForm.CurrentPdfViewer;
                if (viewer != null && _chkShowGrid.Checked != viewer.IsGridVisible)
                {
                    viewer.ToggleGrid();
                }
            };
            this.Controls.Add(_chkShowGrid);
            y += 30;

            // Группа для шага сетки
            _spacingGroup = new GroupBox
            {
                Text = "Шаг сетки (px)",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 260),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            int innerY = 25;

            var lblUnit = new Label
            {
                Text = "Единицы:",
                ForeColor = Color.White,
                Location = new Point(5, innerY),
                Size = new Size(70, 25)
            };
            _rbPixels = new RadioButton
            {
                Text = "пиксели",
                Location = new Point(80, innerY),
                AutoSize = true,
                ForeColor = Color.White,
                Checked = true
            };
            _rbCm = new RadioButton
            {
                Text = "сантиметры",
                Location = new Point(160, innerY),
                AutoSize = true,
                ForeColor = Color.White
            };

            _rbPixels.CheckedChanged += (s, e) => { UpdateSpacingGroupTitle(); };
            _rbCm.CheckedChanged += (s, e) => { UpdateSpacingGroupTitle(); };

            _spacingGroup.Controls.Add(lblUnit);
            _spacingGroup.Controls.Add(_rbPixels);
            _spacingGroup.Controls.Add(_rbCm);
            innerY += 35;

            var lblSpacingCustom = new Label
            {
                Text = "Свой шаг:",
                ForeColor = Color.White,
                Location = new Point(5, innerY),
                Size = new Size(70, 25)
            };
            _numSpacing = new NumericUpDown
            {
                Location = new Point(115, innerY),
                Size = new Size(80, 25),
                Minimum = 1,
                Maximum = 100,
                Value = 10,
                Increment = 1,
                BackColor = Color.White
            };
            _numSpacing.ValueChanged += (s, e) => { ApplySpacing((float)_numSpacing.Value); };
            _spacingGroup.Controls.Add(lblSpacingCustom);
            _spacingGroup.Controls.Add(_numSpacing);
            innerY += 35;

            var lblPresets = new Label
            {
                Text = "Значения\nпо умолчанию:",
                ForeColor = Color.White,
                Location = new Point(5, innerY),
                Size = new Size(110, 55)
            };
            _spacingPanel = new FlowLayoutPanel
            {
                Location = new Point(115, innerY),
                Size = new Size(160, 140),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true
            };

            // Начальный пресет — в пикселах (перестраивается в RebuildPresetButtons при смене единиц)
            foreach (int preset in new[] { 2, 5, 10, 15, 20, 25, 30 })
            {
                var btn = new Button
                {
                    Text = preset.ToString(),
                    Size = new Size(40, 40),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(80, 80, 80),
                    ForeColor = Color.White,
                    Tag = preset
                };
                btn.Click += (s, e) =>
                {
                    if (s is Button b && b.Tag is int val)
                    {
                        _numSpacing.Value = val;
                        ApplySpacing(val);
                    }
                };
                _spacingPanel.Controls.Add(btn);
            }

            _spacingGroup.Controls.Add(lblPresets);
            _spacingGroup.Controls.Add(_spacingPanel);

            this.Controls.Add(_spacingGroup);
            y += 270;

            // Группа выбора цвета — 4 цвета + кнопка "другое"
            var colorGroup = new GroupBox
            {
                Text = "Цвет сетки",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 85),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            _colorPanel = new FlowLayoutPanel
            {
                Location = new Point(10, 20),
                Size = new Size(260, 60),
                FlowDirection = FlowDirection.LeftToRight
            };
            int ci = 0;
            foreach (Color color in _presetColors)
            {
                var btn = new Button
                {
                    Size = new Size(40, 40),
                    BackColor = color,
                    FlatStyle = FlatStyle.Flat,
                    FlatAppearance = { BorderSize = 1, BorderColor = Color.White },
                    Tag = color,
                    Name = $"colorBtn{ci++}"
                };
                btn.Click += (s, e) =>
                {
                    if (s is Button clickedBtn && clickedBtn.Tag is Color c)
                    {
                        _selectedColor = c;
                        HighlightSelectedColorButton(clickedBtn);
                        ApplyColor();
                    }
                };
                _colorPanel.Controls.Add(btn);
            }

            // Кнопка выбора цвета через палитру
            var btnOther = new Button
            {
                Size = new Size(45, 45),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 60, 60),
                Image = Resources.Palette,
                ImageAlign = ContentAlignment.MiddleCenter,
                Tag = "other"
            };
            btnOther.Margin = new Padding(15, 0, 0, 0);
            btnOther.Click += (s, e) =>
            {
                using (var dlg = new CustomColorDialog(_selectedColor))
                {
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        _selectedColor = dlg.SelectedColor;
                        btnOther.BackColor = _selectedColor;
                        HighlightSelectedColorButton(btnOther);
                        ApplyColor();
                    }
                }
            };
            _colorPanel.Controls.Add(btnOther);

            colorGroup.Controls.Add(_colorPanel);
            this.Controls.Add(colorGroup);

            // Обработчики переключения единиц измерения
            _rbPixels.CheckedChanged += OnUnitChanged;
            _rbCm.CheckedChanged += OnUnitChanged;
        }

        private void UpdateSpacingGroupTitle()
        {
            string unit = _rbPixels.Checked ? "px" : "см";
            _spacingGroup.Text = $"Шаг сетки ({unit})";
        }

        /// <summary>
        /// Загружает текущие настройки линеек и сетки из активного PdfViewer.
        /// </summary>
        public void LoadCurrentSettings()
        {
            var viewer = _mainForm.CurrentPdfViewer;
            if (viewer == null) return;

            var settings = viewer.GetSettings();
            if (settings == null) return;

            _isLoadingSettings = true;
            try
            {
                // ── Линейки ───────────────────────────────────────
                bool rulersVisible = viewer.AreRulersVisible();
                // Setting Checked may raise CheckedChanged, but the load flag stops that from
                // toggling the viewer back.
                _chkShowRulers.Checked = rulersVisible;
                _rbRulerCm.Checked = settings.RulerShowCentimeters;
                _rbRulerPx.Checked = !settings.RulerShowCentimeters;

                // ── Сетка ─────────────────────────────────────────
                bool gridVisible = viewer.IsGridVisible;
                _chkShowGrid.Checked = gridVisible;

                // GridSpacingIsCm tells how to read GridSpacing, so a stored 5 means 5 cm or 5 px.
                bool isCm = settings.GridSpacingIsCm;
                float val = settings.GridSpacing;

                // Сначала выставляем единицы
                if (isCm)
                {
                    // Units are set before the value because SyncNumericUpDownWithUnit changes
                    // Minimum, Maximum and DecimalPlaces; a value of 0.5 cm would be out of range
                    // while the pixel minimum of 1 is still in force.
                    _rbCm.Checked = true;
                }
                else
                {
                    _rbPixels.Checked = true;
                }

                // На случай, если RadioButton не сменился
                // (уже был в нужном состоянии) — всё равно синхронизируем и перестраиваем.
                SyncNumericUpDownWithUnit();
                // Assigning Value raises ValueChanged, which calls ApplySpacing and saves the
                // settings again.
                _numSpacing.Value = (decimal)val;
                UpdateSpacingGroupTitle();   // на случай если обработчик не сработал
                RebuildPresetButtons();
            }
            finally
            {
                _isLoadingSettings = false;
            }
        }

        private void ApplySpacing(float spacing)
        {
            var viewer = _mainForm.CurrentPdfViewer;
            if (viewer == null) return;

            // Units are read from the radio button at call time, so the same number means pixels
            // or centimetres depending on which one is checked.
            bool isCm = _rbCm.Checked;
            viewer.SetGridSpacing(spacing, isCm);
            var settings = viewer.GetSettings();
            if (settings != null)
            {
                // Сохраняем И значение, И единицы измерения —
                // иначе при следующем открытии файла значение 5см интерпретируется
                // как 5 пикселей.
                settings.GridSpacing = spacing;
                settings.GridSpacingIsCm = isCm;
                settings.Save();
            }
            // Обновляем сетку, если она видна
            if (viewer.IsGridVisible)
            {
                // Only a visible grid needs redrawing; a hidden one picks up the new spacing the
                // next time it is shown.
                viewer.RenderCurrentPage();
            }
        }

        private void ApplyColor()
        {
            var viewer = _mainForm.CurrentPdfViewer;
            if (viewer == null) return;

            viewer.SetGridColor(_selectedColor);
            if (viewer.IsGridVisible)
            {
                viewer.RenderCurrentPage();
            }
        }

        private void HighlightSelectedColorButton(Button selectedBtn)
        {
            // Сбрасываем выделение со всех кнопок цветов
            foreach (var btn in _colorPanel.Controls)
            {
                // The panel also holds the palette button, so it is reset along with the preset
                // swatches.
                if (btn is Button b)
                {
                    b.FlatAppearance.BorderSize = 1;
                    b.FlatAppearance.BorderColor = Color.White;
                }
            }

            // Выделяем выбранную кнопку
            selectedBtn.FlatAppearance.BorderSize = 1;
            // Border size stays 1, so only the red colour marks the selection.
            selectedBtn.FlatAppearance.BorderColor = Color.Red;
        }

        /// <summary>
        /// This is subscribed to both unit radio buttons, so one switch raises it twice: once for
        /// the button being unchecked and once for the one being checked.
        /// </summary>
        private void OnUnitChanged(object sender, EventArgs e)
        {
            // Обновляем заголовок группы в соответствии с выбранными единицами
            UpdateSpacingGroupTitle();
            SyncNumericUpDownWithUnit();
            // The number is kept across a unit change rather than converted; for example, 10 px
            // becomes 10 cm.
            float currentValue = (float)_numSpacing.Value;
            // Перестраиваем кнопки под новые единицы
            RebuildPresetButtons();
            // Применяем шаг (сохраняет в настройки и перерисовывает сетку)
            ApplySpacing(currentValue);
        }

        private void RebuildPresetButtons()
        {
            // Preset buttons are recreated so that their labels and Tag values match the current
            // units.
            _spacingPanel.Controls.Clear();
            float[] presets;
            if (_rbCm.Checked)
            {
                presets = new[] { 0.2f, 0.5f, 1f, 1.5f, 2f, 2.5f, 3f };
            }
            else
            {
                presets = new[] { 2f, 5f, 10f, 15f, 20f, 25f, 30f };
            }
            foreach (float preset in presets)
            {
                var btn = new Button
                {
                    Text = preset.ToString(),
                    Size = new Size(40, 40),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(80, 80, 80),
                    ForeColor = Color.White,
                    Tag = preset
                };
                btn.Click += (s, e) =>
                {
                    // Rebuilt buttons carry a float Tag, while the initial buttons carry an int
                    // Tag and have their own handler.
                    if (s is Button b && b.Tag is float val)
                    {
                        _numSpacing.Value = (decimal)val;
                        ApplySpacing(val);
                    }
                };
                _spacingPanel.Controls.Add(btn);
            }
        }

        private void SyncNumericUpDownWithUnit()
        {
            // Настройка NumericUpDown в соответствии с выбранными единицами
            if (_rbCm.Checked)
            {
                _numSpacing.Minimum = 0.1m;
                _numSpacing.Maximum = 100m;
                _numSpacing.DecimalPlaces = 1;
                _numSpacing.Increment = 0.1m;
                // The clamp keeps the value within the centimetre range of 0.1 to 100.
                _numSpacing.Value = Math.Max(0.1m, Math.Min(100m, _numSpacing.Value));
            }
            else
            {
                _numSpacing.Minimum = 1;
                _numSpacing.Maximum = 1000;
                _numSpacing.DecimalPlaces = 0;
                _numSpacing.Increment = 1;
                // Switching back to pixels with 0.5 cm gives Math.Max(1, 0.5), so the value
                // becomes 1.
                _numSpacing.Value = Math.Max(1, Math.Min(1000, _numSpacing.Value));
            }
        }

        // ── Линейки: обработчики ───────────────────────────────
        private void OnRulerUnitChanged(object sender, EventArgs e)
        {
            var viewer = _mainForm.CurrentPdfViewer;
            if (viewer == null) return;

            // If the viewer has no settings object, stored settings are loaded so the ruler-unit
            // choice can still be saved.
            var settings = viewer.GetSettings() ?? Models.Settings.Load();
            // This is raised for both ruler radio buttons; only the Cm button's state is read, so
            // either event stores the same result.
            settings.RulerShowCentimeters = _rbRulerCm.Checked;
            settings.Save();

            viewer.RefreshRulers();
        }
    }
}
