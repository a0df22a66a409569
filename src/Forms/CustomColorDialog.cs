/*
 * A borderless color picker that keeps several views of one RGB color in step: a preview swatch
 * with a hex label, preset buttons, and a paired number box and slider for each channel. Every
 * edit ends in UpdatePreview. OnFormClosing reads the swatch back into SelectedColor when the form
 * closes with OK.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelsaTor.Forms
{
    public class CustomColorDialog : Form
    {
        public Color SelectedColor { get; private set; } = Color.Black;

        private Panel _colorPreview;
        private FlowLayoutPanel _presetColorsPanel;
        private NumericUpDown _numR;
        private NumericUpDown _numG;
        private NumericUpDown _numB;
        private Label _lblHex;
        private Button _btnOK;
        private Button _btnCancel;
        private TrackBar _trackR;
        private TrackBar _trackG;
        private TrackBar _trackB;
        /// <summary>
        /// Set while one control of a channel pair copies its value to the other, so the
        /// ValueChanged raised by that copy does not copy back.
        /// </summary>
        private bool _updatingRGB = false;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        private readonly Color[] _presetColors = new[]
        {
            Color.Black, Color.White, Color.Red, Color.Green, Color.Blue,
            Color.Yellow, Color.Magenta, Color.Cyan, Color.Orange, Color.Purple,
            Color.Brown, Color.Pink, Color.Lime, Color.Teal, Color.Navy,
            Color.Teal, Color.SteelBlue, Color.RosyBrown, Color.Olive,
            Color.MediumPurple, Color.DarkSlateBlue, Color.DeepSkyBlue
        };

        public CustomColorDialog()
        {
            InitializeComponent();
            UpdatePreview(Color.Black);
        }

        /// <summary>
        /// this() builds the controls first. Setting a number box to a new value fires
        /// ValueChanged, which moves the slider and rebuilds SelectedColor as an opaque RGB color,
        /// so any alpha in initialColor is dropped.
        /// </summary>
        public CustomColorDialog(Color initialColor) : this()
        {
            SelectedColor = initialColor;
            UpdatePreview(initialColor);
            _numR.Value = initialColor.R;
            _numG.Value = initialColor.G;
            _numB.Value = initialColor.B;
        }

        /// <summary>
        /// Clicking the hex label pastes a color from the clipboard. A leading # is trimmed, an
        /// 8-digit value drops its first two digits, and a 3-digit value doubles each digit. So
        /// #80FF8800 and FF8800 both give R 255, G 136, B 0, and #FFF becomes FFFFFF.
        /// </summary>
        private void InitializeComponent()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(480, 480);
            this.MinimumSize = new Size(350, 400);
            this.BackColor = Color.FromArgb(156, 156, 156);

            Panel titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            Label lblTitle = new Label
            {
                Text = "Выбор цвета",
                Location = new Point(10, 8),
                Size = new Size(200, 20),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };

            Button btnClose = new Button
            {
                Text = "✖",
                Location = new Point(this.Width - 35, 5),
                Size = new Size(30, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) => DialogResult = DialogResult.Cancel;

            titleBar.Controls.Add(lblTitle);
            titleBar.Controls.Add(btnClose);

            titleBar.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
                }
            };

            Label lblSelected = new Label
            {
                Text = "Выбранный цвет:",
                Location = new Point(20, 50),
                Size = new Size(120, 25),
                ForeColor = Color.White
            };

            _colorPreview = new Panel
            {
                Location = new Point(150, 48),
                Size = new Size(100, 30),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.Black
            };

            Label lblPresets = new Label
            {
                Text = "Стандартные цвета:",
                Location = new Point(20, 95),
                Size = new Size(150, 25),
                ForeColor = Color.White
            };

            _presetColorsPanel = new FlowLayoutPanel
            {
                Location = new Point(20, 125),
                Size = new Size(440, 120),
                BackColor = Color.FromArgb(200, 200, 200),
                AutoScroll = true,
                WrapContents = true
            };

            foreach (var color in _presetColors)
            {
                Button colorBtn = new Button
                {
                    BackColor = color,
                    Size = new Size(42, 30),
                    FlatStyle = FlatStyle.Flat,
                    Tag = color
                };
                colorBtn.Click += (s, e) =>
                {
                    Color selected = (Color)((Button)s).Tag;
                    SelectedColor = selected;
                    UpdatePreview(selected);
                    _numR.Value = selected.R;
                    _numG.Value = selected.G;
                    _numB.Value = selected.B;
                };
                _presetColorsPanel.Controls.Add(colorBtn);
            }

            Label lblRed = new Label { Text = "R:", Location = new Point(20, 270), Size = new Size(20, 25), ForeColor = Color.White };
            Label lblGreen = new Label { Text = "G:", Location = new Point(20, 315), Size = new Size(20, 25), ForeColor = Color.White };
            Label lblBlue = new Label { Text = "B:", Location = new Point(20, 360), Size = new Size(20, 25), ForeColor = Color.White };

            _numR = new NumericUpDown
            {
                Location = new Point(50, 268),
                Size = new Size(60, 25),
                Minimum = 0,
                Maximum = 255,
                Value = 0
            };
            _numG = new NumericUpDown
            {
                Location = new Point(50, 313),
                Size = new Size(60, 25),
                Minimum = 0,
                Maximum = 255,
                Value = 0
            };
            _numB = new NumericUpDown
            {
                Location = new Point(50, 358),
                Size = new Size(60, 25),
                Minimum = 0,
                Maximum = 255,
                Value = 0
            };

            _trackR = CreateRGBSlider(265);
            _trackG = CreateRGBSlider(310);
            _trackB = CreateRGBSlider(355);

            _numR.ValueChanged += (s, e) => SyncFromNumeric(_numR, _trackR);
            _numG.ValueChanged += (s, e) => SyncFromNumeric(_numG, _trackG);
            _numB.ValueChanged += (s, e) => SyncFromNumeric(_numB, _trackB);

            _trackR.ValueChanged += (s, e) => SyncFromSlider(_trackR, _numR);
            _trackG.ValueChanged += (s, e) => SyncFromSlider(_trackG, _numG);
            _trackB.ValueChanged += (s, e) => SyncFromSlider(_trackB, _numB);

            Label lblHexLabel = new Label
            {
                Text = "HEX:",
                Location = new Point(270, 50),
                Size = new Size(40, 25),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _lblHex = new Label
            {
                Text = "#000000",
                Location = new Point(315, 50),
                Size = new Size(100, 25),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = ContentAlignment.MiddleCenter
            };
            _lblHex.Cursor = Cursors.Hand;
            _lblHex.MouseClick += (s, e) =>
            {
                if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Right)
                    return;

                // 1) Берём текст из буфера
                if (!Clipboard.ContainsText())
                {
                    CustomMessageBox.Show(
                        "В буфере обмена нет текста для вставки.",
                        "Информация",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                string raw = Clipboard.GetText().Trim();
                if (string.IsNullOrEmpty(raw))
                    return;

                // 2) Нормализуем "грязный" формат: #FF0000, FF0000, #FF000000, 3-символьный HEX
                string hex = raw.TrimStart('#').Trim();

                // Если вдруг 8-значный — берём последние 6 (RRGGBB), альфу через буфер задавать не умеем
                if (hex.Length == 8)
                    hex = hex.Substring(2);

                // 3-значный сокращённый формат (#FFF) → разворачиваем
                if (hex.Length == 3)
                    hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";

                if (hex.Length != 6 || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out int rgb))
                {
                    CustomMessageBox.Show(
                        "В буфере не HEX-код цвета.\nОжидается, например: #FF8800",
                        "Ошибка",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // 4) Разбираем R/G/B и применяем к диалогу (без альфы, чтобы осталась текущая прозрачность)
                int r = (rgb >> 16) & 0xFF;
                int g = (rgb >> 8) & 0xFF;
                int b = rgb & 0xFF;

                var color = Color.FromArgb(r, g, b);
                SelectedColor = color;
                UpdatePreview(color);
                _numR.Value = r;
                _numG.Value = g;
                _numB.Value = b;
            };

            var hexTooltip = new ToolTip();
            hexTooltip.SetToolTip(_lblHex, "Кликните, чтобы вставить HEX из буфера обмена");

            _btnOK = new Button
            {
                Text = "OK",
                Location = new Point(190, 410),
                Size = new Size(90, 35),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 },
                DialogResult = DialogResult.OK
            };

            _btnCancel = new Button
            {
                Text = "Отмена",
                Location = new Point(290, 410),
                Size = new Size(90, 35),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 },
                DialogResult = DialogResult.Cancel
            };

            this.Controls.AddRange(new Control[]
            {
                titleBar,
                lblSelected, _colorPreview, lblHexLabel, _lblHex,
                lblPresets, _presetColorsPanel,
                lblRed, _numR, _trackR,
                lblGreen, _numG, _trackG,
                lblBlue, _numB, _trackB,
                _btnOK, _btnCancel
            });

            this.Resize += (s, e) =>
            {
                btnClose.Location = new Point(this.Width - 35, 5);
            };
        }

        private void UpdatePreview(Color color)
        {
            _colorPreview.BackColor = color;
            _lblHex.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        private void UpdateFromRGB()
        {
            Color color = Color.FromArgb((int)_numR.Value, (int)_numG.Value, (int)_numB.Value);
            SelectedColor = color;
            UpdatePreview(color);
        }

        /// <summary>
        /// On OK the swatch is the source of truth, since every editing path sets it through
        /// UpdatePreview.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.OK)
            {
                SelectedColor = _colorPreview.BackColor;
            }
            base.OnFormClosing(e);
        }

        private TrackBar CreateRGBSlider(int top)
        {
            return new TrackBar
            {
                Location = new Point(120, top),
                Size = new Size(340, 30),
                Minimum = 0,
                Maximum = 255,
                TickFrequency = 16,
                SmallChange = 1,
                LargeChange = 8,
                TickStyle = TickStyle.None,
                BackColor = Color.FromArgb(156, 156, 156)
            };
        }

        /// <summary>
        /// Example: typing 200 into R sets the R slider, whose ValueChanged returns early because
        /// the flag is set. The flag is then cleared, and the color is rebuilt once.
        /// </summary>
        private void SyncFromNumeric(NumericUpDown num, TrackBar tb)
        {
            if (_updatingRGB) return;
            _updatingRGB = true;
            tb.Value = (int)num.Value;
            _updatingRGB = false;
            UpdateFromRGB();
        }

        private void SyncFromSlider(TrackBar tb, NumericUpDown num)
        {
            if (_updatingRGB) return;
            _updatingRGB = true;
            num.Value = tb.Value;
            _updatingRGB = false;
            UpdateFromRGB();
        }
    }
}
