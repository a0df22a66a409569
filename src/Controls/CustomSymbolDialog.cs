/*
 * Provides a borderless modal form where the user builds a small custom symbol image, either by
 * drawing with the mouse on an enlarged canvas or by loading a picture from a file. Both paths
 * keep their working bitmaps at SCALE_FACTOR times the symbol's real size, so a 40×40 symbol is
 * edited on a 320×320 canvas. The draw tab paints strokes into _bitmap, and the panel's Paint
 * handler copies that bitmap to the screen and overlays the guide markers. The load tab turns the
 * chosen file into _loadBitmap. BtnSave_Click scales whichever source is active down to real size
 * and exposes it through CreatedSymbol with DialogResult OK.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using PelsaTor.Forms;

namespace PelsaTor.Controls
{
    /// <summary>
    /// _bitmap and _graphics are always replaced together by InitializeDrawingArea. The mouse and
    /// clear handlers use them directly, which works once the constructor has run.
    /// </summary>
    public class CustomSymbolDialog : Form
    {
        private Panel _drawingArea;
        private Bitmap _bitmap;
        private Graphics _graphics;
        private Point _lastPoint;
        private bool _isDrawing = false;
        private Button _btnClear, _btnSave, _btnCancel;
        private NumericUpDown _penSize;
        private ComboBox _penColor;
        private TextBox _txtName;
        private Panel _imagePreview;
        private Panel _sizeSelectorPanel;
        private Panel _titleBar;
        private Button _btnClose;
        private ComboBox _cmbSymbolType;
        /// <summary>
        /// Index of _cmbSymbolType: 0 gives a real height of 40 px and 1 gives 20 px.
        /// </summary>
        private int _symbolType;
        /// <summary>
        /// Canvas size in screen pixels, SCALE_FACTOR times the real symbol size. The starting
        /// width of 300 is not in _availableWidths, so the constructor's UpdateSymbolType call
        /// switches the canvas to 320.
        /// </summary>
        private int _currentWidth = 300;
        private int _currentHeight = 300;
        private const int SCALE_FACTOR = 8;

        /// <summary>
        /// Each value equals its key divided by SCALE_FACTOR, for example 480 / 8 = 60.
        /// </summary>
        private readonly Dictionary<int, int> _widthToRealSize = new Dictionary<int, int>
        {
            { 160, 20 },
            { 320, 40 },
            { 480, 60 },
            { 640, 80 },
            { 960, 120 }
        };

        /// <summary>
        /// Index i pairs with real width 20, 40, 60, 80 or 120 and with the radio-button x position
        /// built in InitializeComponent.
        /// </summary>
        private readonly int[] _availableWidths = { 160, 320, 480, 640, 960 };
        private RadioButton[] _sizeRadioButtons;
        private Color _currentColor = Color.Black;
        private int _currentPenSize = 2;
        private bool _showMarkers = true;
        /// <summary>
        /// Marker Y positions in canvas pixels. UpdateSymbolType recomputes them before the first
        /// paint.
        /// </summary>
        private int _topMarkerY;
        private int _baselineMarkerY = 240;
        private int _bottomMarkerY = 300;
        private Button _btnToggleMarkers;
        /// <summary>
        /// A non-null _lastLoadedImage holds a copy of the file image and is what makes
        /// BtnSave_Click use the load tab instead of the drawing.
        /// </summary>
        private Bitmap _lastLoadedImage = null;
        private Bitmap _loadBitmap = null;
        private RadioButton[] _loadSizeRadioButtons;
        private ComboBox _cmbLoadSymbolType;
        /// <summary>
        /// _loadWidth is in canvas units (for example 320), while _loadHeight is the real height
        /// (40 or 20). The code that uses them divides or multiplies by SCALE_FACTOR to match.
        /// </summary>
        private int _loadWidth = 320;
        private int _loadHeight = 40;

        /// <summary>
        /// Together with SendMessage, this lets the title-bar MouseDown handler post
        /// WM_NCLBUTTONDOWN with HTCAPTION, so the borderless form can be dragged by the panel.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Set only by BtnSave_Click, just before the form closes with DialogResult OK; it stays
        /// null after cancel or the close button.
        /// </summary>
        public CustomSymbol CreatedSymbol { get; private set; }

        /// <summary>
        /// InitializeComponent must run first, because UpdateSymbolType writes to _sizeRadioButtons
        /// and _drawingArea.
        /// </summary>
        public CustomSymbolDialog()
        {
            InitializeComponent();
            UpdateSymbolType();
        }

        /// <summary>
        /// Builds every control in code. Radio buttons get Checked before their CheckedChanged
        /// handlers are attached, so the initial selection calls no ChangeCanvasSize. Load-tab
        /// radios set _loadWidth from the canvas width and take the height from _cmbLoadSymbolType.
        /// The Resize handler keeps the close button and the tab control following the form width.
        /// </summary>
        private void InitializeComponent()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(1050, 680);
            this.BackColor = Color.FromArgb(71, 74, 81);
            this.MinimumSize = new Size(900, 600);

            _titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };
            Label titleLabel = new Label
            {
                Text = "Создать пользовательский символ",
                Location = new Point(10, 8),
                Size = new Size(250, 20),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            _btnClose = new Button
            {
                Text = "✖",
                Location = new Point(this.Width - 35, 5),
                Size = new Size(30, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 }
            };
            _btnClose.Click += (s, e) => this.Close();
            _titleBar.Controls.Add(titleLabel);
            _titleBar.Controls.Add(_btnClose);
            _titleBar.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
            };

            // Таб-контрол для выбора способа создания
            var tabControl = new TabControl
            {
                Location = new Point(10, 45),
                Width = this.Width - 30,
                Height = 470,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Font = new Font("Segoe UI", 9F)
            };

            // Таб 1: Рисование мышкой
            var tabDraw = new TabPage("Рисование мышкой");
            tabDraw.BackColor = Color.FromArgb(60, 65, 70);
            tabDraw.AutoScroll = true;

            // Таб 2: Загрузить из файла
            var tabUpload = new TabPage("Загрузить из файла");
            tabUpload.BackColor = Color.FromArgb(60, 65, 70);

            // Панель выбора размера
            _sizeSelectorPanel = new Panel
            {
                Location = new Point(10, 10),
                Size = new Size(1000, 80),
                BackColor = Color.FromArgb(55, 58, 64)
            };

            Label symbolTypeLabel = new Label
            {
                Text = "Тип символа:",
                Location = new Point(10, 10),
                Size = new Size(100, 25),
                ForeColor = Color.White
            };

            _cmbSymbolType = new ComboBox
            {
                Location = new Point(120, 10),
                Size = new Size(180, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(70, 70, 75),
                ForeColor = Color.White
            };
            _cmbSymbolType.Items.AddRange(new string[] { "Для дроби (высота 40px)", "Для строки (высота 20px)" });
            _cmbSymbolType.SelectedIndex = _symbolType;
            _cmbSymbolType.SelectedIndexChanged += (s, e) =>
            {
                _symbolType = _cmbSymbolType.SelectedIndex;
                UpdateSymbolType();
            };

            Label sizeLabel = new Label
            {
                Text = "Размер символа (ширина×высота):",
                Location = new Point(10, 45),
                Size = new Size(200, 25),
                ForeColor = Color.White
            };

            _sizeRadioButtons = new RadioButton[_availableWidths.Length];
            int[] realWidths = { 20, 40, 60, 80, 120 };
            int[] xPositions = { 220, 300, 380, 460, 540 };

            for (int i = 0; i < _availableWidths.Length; i++)
            {
                int width = _availableWidths[i];
                int realWidth = realWidths[i];
                int xPos = xPositions[i];
                _sizeRadioButtons[i] = new RadioButton
                {
                    Text = $"{realWidth}×{(_symbolType == 0 ? 40 : 20)}",
                    Location = new Point(xPos, 45),
                    Size = new Size(70, 25),
                    Tag = width,
                    ForeColor = Color.White,
                    Checked = (i == 1)
                };
                int index = i;
                _sizeRadioButtons[i].CheckedChanged += (s, e) =>
                {
                    if (_sizeRadioButtons[index].Checked)
                    {
                        ChangeCanvasSize(width);
                    }
                };
            }

            _sizeSelectorPanel.Controls.Add(symbolTypeLabel);
            _sizeSelectorPanel.Controls.Add(_cmbSymbolType);
            _sizeSelectorPanel.Controls.Add(sizeLabel);
            foreach (var rb in _sizeRadioButtons)
            {
                _sizeSelectorPanel.Controls.Add(rb);
            }

            _drawingArea = new Panel
            {
                Location = new Point(10, 100),
                Size = new Size(_currentWidth, _currentHeight),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Cross,
                AutoScroll = false
            };
            _drawingArea.MouseDown += DrawingArea_MouseDown;
            _drawingArea.MouseMove += DrawingArea_MouseMove;
            _drawingArea.MouseUp += DrawingArea_MouseUp;
            _drawingArea.Paint += DrawingArea_Paint;

            tabDraw.Controls.Add(_sizeSelectorPanel);
            tabDraw.Controls.Add(_drawingArea);

            // Панель для загрузки из файла
            var uploadPanel = new Panel
            {
                Location = new Point(10, 10),
                Size = new Size(1000, 80),
                BackColor = Color.FromArgb(55, 58, 64)
            };

            Label symbolTypeLabel2 = new Label
            {
                Text = "Тип символа:",
                Location = new Point(10, 10),
                Size = new Size(100, 25),
                ForeColor = Color.White
            };

            _cmbLoadSymbolType = new ComboBox
            {
                Location = new Point(120, 10),
                Size = new Size(180, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(70, 70, 75),
                ForeColor = Color.White,
                Name = "cmbLoadSymbolType"
            };
            _cmbLoadSymbolType.Items.AddRange(new string[] { "Для дроби (высота 40px)", "Для строки (высота 20px)" });
            _cmbLoadSymbolType.SelectedIndex = 0;

            Label loadSizeLabel = new Label
            {
                Text = "Размер символа (ширина×высота):",
                Location = new Point(10, 45),
                Size = new Size(200, 25),
                ForeColor = Color.White
            };

            _loadSizeRadioButtons = new RadioButton[_availableWidths.Length];
            for (int i = 0; i < _availableWidths.Length; i++)
            {
                int width = _availableWidths[i];
                int realWidth = realWidths[i];
                int xPos = xPositions[i];
                int height = (_cmbLoadSymbolType.SelectedIndex == 0) ? 40 : 20;

                _loadSizeRadioButtons[i] = new RadioButton
                {
                    Text = $"{realWidth}×{height}",
                    Location = new Point(xPos, 45),
                    Size = new Size(70, 25),
                    Tag = width,
                    ForeColor = Color.White,
                    Checked = (i == 1),
                    Name = $"loadSizeRb_{i}"
                };

                int index = i;
                _loadSizeRadioButtons[i].CheckedChanged += (s, e) =>
                {
                    if (_loadSizeRadioButtons[index].Checked)
                    {
                        _loadWidth = width;
                        _loadHeight = (_cmbLoadSymbolType.SelectedIndex == 0) ? 40 : 20;
                        if (_lastLoadedImage != null)
                        {
                            UpdateLoadedImagePreview();
                        }
                    }
                };
            }

            uploadPanel.Controls.Add(symbolTypeLabel2);
            uploadPanel.Controls.Add(_cmbLoadSymbolType);
            uploadPanel.Controls.Add(loadSizeLabel);
            foreach (var rb in _loadSizeRadioButtons)
            {
                uploadPanel.Controls.Add(rb);
            }

            _cmbLoadSymbolType.SelectedIndexChanged += (s, e) =>
            {
                int newHeight = (_cmbLoadSymbolType.SelectedIndex == 0) ? 40 : 20;
                for (int i = 0; i < _loadSizeRadioButtons.Length; i++)
                {
                    _loadSizeRadioButtons[i].Text = $"{realWidths[i]}×{newHeight}";
                    if (_loadSizeRadioButtons[i].Checked)
                    {
                        _loadHeight = newHeight;
                        if (_lastLoadedImage != null)
                        {
                            UpdateLoadedImagePreview();
                        }
                    }
                }
            };

            _imagePreview = new Panel
            {
                Location = new Point(10, 100),
                Size = new Size(350, 300),
                BackColor = Color.FromArgb(60, 65, 70),
                BorderStyle = BorderStyle.FixedSingle,
                AutoScroll = false
            };
            var previewLabel = new Label
            {
                Text = "Предпросмотр:",
                Location = new Point(10, 10),
                Size = new Size(100, 25),
                ForeColor = Color.White,
                BackColor = Color.Transparent
            };
            _imagePreview.Controls.Add(previewLabel);

            var btnUpload = new Button
            {
                Text = "Загрузить изображение",
                Location = new Point(380, 100),
                Size = new Size(150, 35),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 }
            };
            btnUpload.Click += BtnLoadImage_Click;

            // Кнопка для сброса предпросмотра
            var btnResetPreview = new Button
            {
                Text = "Загрузить новое изображение",
                Location = new Point(380, 150),
                Size = new Size(150, 35),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 }
            };
            btnResetPreview.Click += (s, e) =>
            {
                if (_loadSizeRadioButtons != null)
                {
                    foreach (var rb in _loadSizeRadioButtons)
                        rb.Enabled = true;
                }
                _lastLoadedImage?.Dispose();
                _lastLoadedImage = null;
                _imagePreview.Controls.Clear();
                var resetPreviewLabel = new Label
                {
                    Text = "Предпросмотр:",
                    Location = new Point(10, 10),
                    Size = new Size(100, 25),
                    ForeColor = Color.White,
                    BackColor = Color.Transparent
                };
                _imagePreview.Controls.Add(resetPreviewLabel);

                // Сбрасываем битмап загруженного изображения
                _loadBitmap?.Dispose();
                _loadBitmap = new Bitmap(_loadWidth, _loadHeight * SCALE_FACTOR);
                using (Graphics lg = Graphics.FromImage(_loadBitmap))
                {
                    lg.Clear(Color.White);
                }
                _drawingArea.Invalidate();

                CustomMessageBox.Show("Выберите новый размер и загрузите изображение заново", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            tabUpload.Controls.Add(btnResetPreview);
            tabUpload.Controls.Add(uploadPanel);
            tabUpload.Controls.Add(_imagePreview);
            tabUpload.Controls.Add(btnUpload);

            tabControl.TabPages.Add(tabDraw);
            tabControl.TabPages.Add(tabUpload);

            Panel bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 130,
                BackColor = Color.FromArgb(55, 58, 64),
                Padding = new Padding(10)
            };

            Label nameLabel = new Label
            {
                Text = "Название символа:",
                Location = new Point(10, 15),
                Size = new Size(120, 25),
                ForeColor = Color.White
            };

            _txtName = new TextBox
            {
                Location = new Point(140, 15),
                Size = new Size(200, 25),
                BackColor = Color.FromArgb(70, 70, 75),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            Label penSizeLabel = new Label
            {
                Text = "Размер кисти:",
                Location = new Point(370, 15),
                Size = new Size(90, 25),
                ForeColor = Color.White
            };

            _penSize = new NumericUpDown
            {
                Location = new Point(470, 15),
                Size = new Size(60, 25),
                Minimum = 1,
                Maximum = 20,
                Value = 2,
                BackColor = Color.FromArgb(70, 70, 75),
                ForeColor = Color.White
            };
            _penSize.ValueChanged += (s, e) => { _currentPenSize = (int)_penSize.Value; };

            Label colorLabel = new Label
            {
                Text = "Цвет:",
                Location = new Point(560, 15),
                Size = new Size(50, 25),
                ForeColor = Color.White
            };

            _penColor = new ComboBox
            {
                Location = new Point(610, 15),
                Size = new Size(100, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(70, 70, 75),
                ForeColor = Color.White
            };
            _penColor.Items.AddRange(new string[] { "Черный", "Красный", "Синий", "Зеленый" });
            _penColor.SelectedIndex = 0;
            _penColor.SelectedIndexChanged += (s, e) =>
            {
                switch (_penColor.SelectedIndex)
                {
                    case 0: _currentColor = Color.Black; break;
                    case 1: _currentColor = Color.Red; break;
                    case 2: _currentColor = Color.Blue; break;
                    case 3: _currentColor = Color.Green; break;
                }
                if (_showMarkers) RedrawMarkers();
            };

            _btnClear = new Button
            {
                Text = "Очистить холст",
                Location = new Point(730, 12),
                Size = new Size(100, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 }
            };
            _btnClear.Click += (s, e) => ClearDrawing();

            _btnToggleMarkers = new Button
            {
                Text = "Скрыть маркеры",
                Location = new Point(10, 60),
                Size = new Size(110, 30),
                BackColor = Color.FromArgb(100, 100, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 }
            };
            _btnToggleMarkers.Click += (s, e) => ToggleMarkers();

            _btnSave = new Button
            {
                Text = "Сохранить",
                Location = new Point(730, 55),
                Size = new Size(100, 40),
                BackColor = Color.FromArgb(0, 150, 100),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 }
            };
            _btnSave.Click += BtnSave_Click;

            _btnCancel = new Button
            {
                Text = "Отмена",
                Location = new Point(840, 55),
                Size = new Size(100, 40),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 }
            };
            _btnCancel.Click += (s, e) => this.Close();

            Label markerHintLabel = new Label
            {
                Text = "Красные линии: верх текста | baseline (основная линия) | низ текста",
                Location = new Point(130, 65),
                Size = new Size(450, 25),
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 8, FontStyle.Italic)
            };

            bottomPanel.Controls.AddRange(new Control[] {
                nameLabel, _txtName,
                penSizeLabel, _penSize,
                colorLabel, _penColor,
                _btnClear, _btnToggleMarkers,
                _btnSave, _btnCancel,
                markerHintLabel
            });

            this.Controls.Add(_titleBar);
            this.Controls.Add(tabControl);
            this.Controls.Add(bottomPanel);

            this.Resize += (s, e) =>
            {
                _btnClose.Location = new Point(this.Width - 35, 5);
                tabControl.Width = this.Width - 30;
            };
        }

        private void UpdateSymbolType()
        {
            int realHeight = (_symbolType == 0) ? 40 : 20;
            // Example: type 1 gives 20 × 8 = 160 canvas pixels high.
            _currentHeight = realHeight * SCALE_FACTOR;

            int[] realWidths = { 20, 40, 60, 80, 120 };
            for (int i = 0; i < _sizeRadioButtons.Length; i++)
            {
                _sizeRadioButtons[i].Text = $"{realWidths[i]}×{realHeight}";
            }

            // On a 320-pixel canvas this puts the lines at 10, 160 and 310.
            if (_symbolType == 0)
            {
                _topMarkerY = 10;
                _baselineMarkerY = (int)(_currentHeight * 0.5);
                _bottomMarkerY = _currentHeight - 10;
            }
            else
            {
                _topMarkerY = 10;
                _baselineMarkerY = (int)(_currentHeight * 0.5);
                _bottomMarkerY = _currentHeight - 10;
            }

            // Either branch allocates a blank bitmap at the new height, so switching type discards
            // the current drawing.
            if (!IsValidWidth(_currentWidth))
            {
                ChangeCanvasSize(320);
            }
            else
            {
                var oldBitmap = _bitmap;
                InitializeDrawingArea(_currentWidth, _currentHeight);
                _drawingArea.Size = new Size(_currentWidth, _currentHeight);
                _drawingArea.Invalidate();
                oldBitmap?.Dispose();
            }
        }

        /// <summary>
        /// Linear search over the five allowed widths.
        /// </summary>
        private bool IsValidWidth(int width)
        {
            foreach (int w in _availableWidths)
                if (w == width) return true;
            return false;
        }

        /// <summary>
        /// Returns early when the width is unchanged, so re-selecting the current size keeps the
        /// drawing. Any real change replaces the bitmap with a blank one at the current height.
        /// </summary>
        private void ChangeCanvasSize(int newWidth)
        {
            if (newWidth == _currentWidth) return;

            _currentWidth = newWidth;
            var oldBitmap = _bitmap;
            InitializeDrawingArea(_currentWidth, _currentHeight);
            _drawingArea.Size = new Size(_currentWidth, _currentHeight);
            _drawingArea.Location = new Point(10, 100);
            _drawingArea.Invalidate();
            oldBitmap?.Dispose();
        }

        /// <summary>
        /// Replaces both the bitmap and its Graphics, then draws a light grid into the bitmap every
        /// 20 pixels. A 320-wide canvas gets vertical lines at 0, 20, …, 320.
        /// </summary>
        private void InitializeDrawingArea(int width, int height)
        {
            _bitmap?.Dispose();
            _graphics?.Dispose();

            _bitmap = new Bitmap(width, height);
            _graphics = Graphics.FromImage(_bitmap);
            _graphics.Clear(Color.Transparent);
            _graphics.SmoothingMode = SmoothingMode.AntiAlias;

            int gridSize = 20;
            using (Pen gridPen = new Pen(Color.FromArgb(100, 200, 200, 200), 1))
            {
                for (int i = 0; i <= width; i += gridSize)
                    _graphics.DrawLine(gridPen, i, 0, i, height);
                for (int i = 0; i <= height; i += gridSize)
                    _graphics.DrawLine(gridPen, 0, i, width, i);
            }
        }

        private void ToggleMarkers()
        {
            // Markers are never drawn into _bitmap, so toggling only needs a repaint.
            _showMarkers = !_showMarkers;
            _btnToggleMarkers.Text = _showMarkers ? "Скрыть маркеры" : "Показать маркеры";
            _drawingArea.Invalidate();
        }

        /// <summary>
        /// Called after a pen colour change. Marker colours do not depend on the pen, so this only
        /// repaints.
        /// </summary>
        private void RedrawMarkers()
        {
            _drawingArea.Invalidate();
        }

        private void DrawMarkers(Graphics g)
        {
            // Draws on the Paint handler's Graphics and restores its state afterwards. The lines
            // therefore appear on screen only and never reach _bitmap or the saved symbol.
            if (!_showMarkers) return;
            var state = g.Save();

            using (Pen topPen = new Pen(Color.FromArgb(180, 255, 80, 80), 1))
            {
                topPen.DashStyle = DashStyle.Dash;
                g.DrawLine(topPen, 0, _topMarkerY, _bitmap.Width, _topMarkerY);
            }
            using (Pen basePen = new Pen(Color.FromArgb(220, 255, 0, 0), 2))
            {
                g.DrawLine(basePen, 0, _baselineMarkerY, _bitmap.Width, _baselineMarkerY);
            }
            using (Pen bottomPen = new Pen(Color.FromArgb(180, 255, 80, 80), 1))
            {
                bottomPen.DashStyle = DashStyle.Dash;
                g.DrawLine(bottomPen, 0, _bottomMarkerY, _bitmap.Width, _bottomMarkerY);
            }
            using (Font markerFont = new Font("Segoe UI", 7, FontStyle.Bold))
            using (Brush markerBrush = new SolidBrush(Color.FromArgb(200, 255, 80, 80)))
            {
                g.DrawString("Верх текста", markerFont, markerBrush, 5, _topMarkerY + 2);
                // The top label sits 2 pixels below its line, and the other two labels sit 12
                // pixels above theirs.
                g.DrawString("Baseline", markerFont, markerBrush, 5, _baselineMarkerY - 12);
                g.DrawString("Низ текста", markerFont, markerBrush, 5, _bottomMarkerY - 12);
            }
            using (Pen guidePen = new Pen(Color.FromArgb(150, 255, 100, 100), 1))
            {
                guidePen.DashStyle = DashStyle.Dot;
                // Dotted vertical guides at x = 2 and width − 3 join the top and bottom lines near
                // both edges.
                g.DrawLine(guidePen, 2, _topMarkerY, 2, _bottomMarkerY);
                g.DrawLine(guidePen, _bitmap.Width - 3, _topMarkerY, _bitmap.Width - 3, _bottomMarkerY);
            }
            g.Restore(state);
        }

        private void DrawingArea_MouseDown(object sender, MouseEventArgs e)
        {
            // Any mouse button starts a stroke at the press point.
            _isDrawing = true;
            _lastPoint = e.Location;
        }

        private void DrawingArea_MouseMove(object sender, MouseEventArgs e)
        {
            // Points outside the bitmap are skipped without updating _lastPoint, so a stroke that
            // leaves and re-enters joins the last inside point to the re-entry point.
            if (_isDrawing && e.Location.X >= 0 && e.Location.X < _bitmap.Width &&
                e.Location.Y >= 0 && e.Location.Y < _bitmap.Height)
            {
                using (Pen pen = new Pen(_currentColor, _currentPenSize))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    _graphics.DrawLine(pen, _lastPoint, e.Location);
                }
                _lastPoint = e.Location;
                // Invalidate leads to DrawingArea_Paint, which shows the updated bitmap.
                _drawingArea.Invalidate();
            }
        }

        private void DrawingArea_MouseUp(object sender, MouseEventArgs e)
        {
            _isDrawing = false;
        }

        private void DrawingArea_Paint(object sender, PaintEventArgs e)
        {
            if (_bitmap != null)
            {
                e.Graphics.DrawImage(_bitmap, 0, 0);
                DrawMarkers(e.Graphics);
            }
        }

        private void ClearDrawing()
        {
            // Fills white and redraws the same 20-pixel grid InitializeDrawingArea uses, keeping
            // the bitmap size.
            _graphics.Clear(Color.White);
            int gridSize = 20;
            using (Pen gridPen = new Pen(Color.FromArgb(100, 200, 200, 200), 1))
            {
                for (int i = 0; i <= _bitmap.Width; i += gridSize)
                    _graphics.DrawLine(gridPen, i, 0, i, _bitmap.Height);
                for (int i = 0; i <= _bitmap.Height; i += gridSize)
                    _graphics.DrawLine(gridPen, 0, i, _bitmap.Width, i);
            }
            _drawingArea.Invalidate();
        }

        private void BtnLoadImage_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // new Bitmap(img) makes an independent bitmap, so the file image can be
                        // disposed when the using block ends.
                        using (var img = Image.FromFile(ofd.FileName))
                        {
                            // Блокируем кнопки выбора размера, пока изображение загружено из файла
                            if (_loadSizeRadioButtons != null)
                            {
                                // The size radios stay disabled until the reset button re-enables
                                // them.
                                foreach (var rb in _loadSizeRadioButtons)
                                    rb.Enabled = false;
                            }

                            _lastLoadedImage?.Dispose();
                            _lastLoadedImage = new Bitmap(img);
                            UpdateLoadedImagePreview();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while opening or copying the file is reported here instead
                        // of propagating.
                        CustomMessageBox.Show("Ошибка: " + ex.Message, "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
        }

        private Image ResizeImageForPreview(Image image, int maxWidth, int maxHeight)
        {
            // Fits the image inside the box while keeping its aspect ratio. Example: 200×100 into
            // 350×300 gives min(1.75, 3) = 1.75, so the result is 350×175.
            double ratio = Math.Min((double)maxWidth / image.Width, (double)maxHeight / image.Height);
            int newWidth = (int)(image.Width * ratio);
            int newHeight = (int)(image.Height * ratio);
            // Very thin images can round to zero in one direction, so each side is kept at least 1
            // pixel.
            if (newWidth <= 0) newWidth = 1;
            if (newHeight <= 0) newHeight = 1;
            Bitmap resized = new Bitmap(newWidth, newHeight);
            using (Graphics g = Graphics.FromImage(resized))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, 0, 0, newWidth, newHeight);
            }
            return resized;
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // The name is used both as Name and as InsertText of the symbol.
            if (string.IsNullOrWhiteSpace(_txtName.Text))
            {
                CustomMessageBox.Show("Введите название символа", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_bitmap == null)
            {
                CustomMessageBox.Show("Нарисуйте или загрузите изображение", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int realWidth, realHeight;
            // A loaded image takes priority over the drawing. Its width comes from _loadWidth and
            // its height from the load-tab combo box.
            if (_lastLoadedImage != null)
            {
                realWidth = _loadWidth / SCALE_FACTOR;
                realHeight = (_cmbLoadSymbolType.SelectedIndex == 0) ? 40 : 20;
            }
            else
            {
                realWidth = _currentWidth / SCALE_FACTOR;
                realHeight = (_cmbSymbolType.SelectedIndex == 0) ? 40 : 20;
            }

            // Example: a 960-wide drawing canvas with type 1 gives 960 / 8 = 120 by 20, scaled
            // down from the 960×160 bitmap.
            Bitmap symbolBitmap = new Bitmap(realWidth, realHeight);
            using (Graphics g = Graphics.FromImage(symbolBitmap))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(_lastLoadedImage != null ? _loadBitmap : _bitmap, 0, 0, realWidth, realHeight);
            }

            CreatedSymbol = new CustomSymbol
            {
                Name = _txtName.Text,
                InsertText = _txtName.Text,
                Width = realWidth,
                Height = realHeight
            };
            CreatedSymbol.SetImage(symbolBitmap);
            symbolBitmap.Dispose();

            // DialogResult is set before Close, so the caller's ShowDialog returns OK.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Disposes the working bitmaps the form created when it closes.
            _graphics?.Dispose();
            _bitmap?.Dispose();
            _loadBitmap?.Dispose();
            base.OnFormClosed(e);
        }

        private void UpdateLoadedImagePreview()
        {
            // Only runs after a file has been loaded.
            if (_lastLoadedImage == null) return;

            // Clearing removes the previous PictureBox, so the label is recreated before the new
            // preview is added.
            _imagePreview.Controls.Clear();
            var previewLabel = new Label
            {
                Text = "Предпросмотр:",
                Location = new Point(10, 10),
                Size = new Size(100, 25),
                ForeColor = Color.White,
                BackColor = Color.Transparent
            };
            _imagePreview.Controls.Add(previewLabel);

            int sizeInSubPixels = _loadWidth;
            int heightInSubPixels = _loadHeight;

            // Example: _loadWidth 320 and _loadHeight 40 give a 40×40 image at real size, which
            // the preview shows zoomed on white.
            Bitmap scaledImage = new Bitmap(sizeInSubPixels / SCALE_FACTOR, heightInSubPixels);
            using (Graphics g = Graphics.FromImage(scaledImage))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(_lastLoadedImage, 0, 0, sizeInSubPixels / SCALE_FACTOR, heightInSubPixels);
            }

            PictureBox pictureBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                Image = scaledImage
            };
            _imagePreview.Controls.Add(pictureBox);

            _loadBitmap?.Dispose();
            // _loadBitmap is rebuilt at SCALE_FACTOR size, 320 × 40*8 = 320×320 in the same example.
            // BtnSave_Click then scales it back down to the same real size as the preview.
            _loadBitmap = new Bitmap(sizeInSubPixels, heightInSubPixels * SCALE_FACTOR);
            using (Graphics lg = Graphics.FromImage(_loadBitmap))
            {
                lg.Clear(Color.White);
                lg.DrawImage(scaledImage, 0, 0, sizeInSubPixels, heightInSubPixels * SCALE_FACTOR);
            }
            _drawingArea.Invalidate();
        }

    }
}
