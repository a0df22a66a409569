/*
 * Shows a borderless modal editor for a cell's text, row height and font size. Show builds it from
 * point-based sizes and converts them to pixels at the given dpi for the spinners and the preview
 * box. It returns the three values after OK, or null on any cancel. UpdateCellSize resizes the
 * preview whenever either spinner changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace PelsaTor.Forms
{
    public class TextInputDialog : Form
    {
        public string InputText { get; private set; }

        // Для передачи данных наружу
        private float _resultHeightPoints;
        private float _resultFontSize;
        private float _cellWidthPoints;
        private float _dpi;

        private RichTextBox txtInput;
        private Button btnOk;
        private Button btnCancel;
        private NumericUpDown numHeightPx;
        private NumericUpDown numFontSize;
        private Label lblWidthInfo;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        // Обновлённый Show с дополнительными параметрами
        // cellWidthPoints – ширина ячейки в PDF-пунктах
        // currentRowHeightPoints – текущая высота ячейки в PDF-пунктах
        // currentFontSize – текущий размер шрифта
        // dpi – разрешение (обычно 96)
        public static (string text, float heightPoints, float fontSize)? Show(
            string title, string prompt, string defaultText,
            float cellWidthPoints, float currentRowHeightPoints, float currentFontSize,
            float dpi = 96f, int width = 550, int height = 480)
        {
            using (var dialog = new TextInputDialog(title, prompt, defaultText,
                cellWidthPoints, currentRowHeightPoints, currentFontSize, dpi, width, height))
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // The OK handler fills these fields and converts the height back to points: 48
                    // px at 96 dpi gives 48 × 72 / 96 = 36.
                    return (dialog.InputText, dialog._resultHeightPoints, dialog._resultFontSize);
                }
                return null;
            }
        }

        private TextInputDialog(string title, string prompt, string defaultText,
            float cellWidthPoints, float currentRowHeightPoints, float currentFontSize,
            float dpi, int width, int height)
        {
            _resultHeightPoints = currentRowHeightPoints;
            _resultFontSize = currentFontSize;
            _cellWidthPoints = cellWidthPoints;
            _dpi = dpi;
            InitializeComponent(title, prompt, defaultText, width, height);
        }

        /// <summary>
        /// The font spinner takes currentFontSize unclamped, so it must lie within 4–72. The row
        /// height is clamped to 10–300 px. Quick buttons set height to font px × 1.2 × lines + 8,
        /// kept within 20–300; font 12 at 96 dpi for two lines gives 16 × 1.2 × 2 + 8 = 46.4,
        /// rounded to 46.
        /// </summary>
        private void InitializeComponent(string title, string prompt, string defaultText,
            int width, int height)
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;
            this.ClientSize = new Size(width, height);
            this.MinimumSize = new Size(450, 400);

            var titlePanel = new Panel { Dock = DockStyle.Top, Height = 35, BackColor = Color.FromArgb(70, 70, 70) };
            var titleLabel = new Label
            {
                Text = title,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(10, 8),
                AutoSize = true
            };
            var btnClose = new Button
            {
                Text = "✖",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Size = new Size(30, 25),
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            titlePanel.Controls.Add(titleLabel);
            titlePanel.Controls.Add(btnClose);
            titlePanel.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
            };
            this.Controls.Add(titlePanel);

            var bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.FromArgb(70, 70, 70) };
            btnOk = new Button
            {
                Text = "OK",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Size = new Size(90, 30),
                FlatAppearance = { BorderSize = 1 }
            };
            btnOk.Click += (s, e) =>
            {
                InputText = txtInput.Text;
                _resultHeightPoints = ((float)numHeightPx.Value) * 72f / _dpi;
                _resultFontSize = (float)numFontSize.Value;
                DialogResult = DialogResult.OK;
                Close();
            };
            btnCancel = new Button
            {
                Text = "Отмена",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                Size = new Size(90, 30),
                FlatAppearance = { BorderSize = 1 }
            };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            bottomPanel.Resize += (s, e) =>
            {
                btnOk.Location = new Point(bottomPanel.Width - btnOk.Width - 15, 10);
                btnCancel.Location = new Point(btnOk.Left - btnCancel.Width - 10, 10);
            };
            btnOk.Location = new Point(bottomPanel.Width - btnOk.Width - 15, 10);
            btnCancel.Location = new Point(btnOk.Left - btnCancel.Width - 10, 10);
            bottomPanel.Controls.Add(btnOk);
            bottomPanel.Controls.Add(btnCancel);
            this.Controls.Add(bottomPanel);

            var contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240),
                Padding = new Padding(10)
            };
            this.Controls.Add(contentPanel);
            // Brought to the front so it is docked last and fills only the space between the
            // title bar and the button bar.
            contentPanel.BringToFront();

            var lblPrompt = new Label
            {
                Text = prompt,
                ForeColor = Color.Black,
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(10, 10)
            };
            contentPanel.Controls.Add(lblPrompt);

            // === Панель параметров раскладки (без горизонтальной прокрутки) ===
            var paramPanel = new Panel
            {
                BackColor = Color.FromArgb(230, 230, 230),
                Location = new Point(10, 40),
                Size = new Size(ClientSize.Width - 40, 75),
                Padding = new Padding(5)
            };
            // Информация о ширине
            float cellWidthPx = _cellWidthPoints / 72f * _dpi;
            float cellWidthMm = _cellWidthPoints / 72f * 25.4f;
            var lblWidth1 = new Label
            {
                Text = "Ширина:",
                ForeColor = Color.Black,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(5, 5)
            };
            lblWidthInfo = new Label
            {
                Text = $"{cellWidthPx:F0} px ({cellWidthMm:F1} мм)",
                ForeColor = Color.Black,
                Font = new Font("Segoe UI", 9),
                AutoSize = true,
                Location = new Point(70, 5)
            };
            paramPanel.Controls.Add(lblWidth1);
            paramPanel.Controls.Add(lblWidthInfo);

            // Высота
            var lblHeight = new Label
            {
                Text = "Высота (px):",
                ForeColor = Color.Black,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(5, 35)
            };
            float currentHeightPx = _resultHeightPoints / 72f * _dpi;
            numHeightPx = new NumericUpDown
            {
                Minimum = 10,
                Maximum = 300,
                // A row height outside the spinner's range is shown at the nearest limit.
                Value = (decimal)Math.Max(10f, Math.Min(300f, currentHeightPx)),
                Increment = 1,
                DecimalPlaces = 0,
                Width = 70,
                Location = new Point(100, 33),
                BackColor = Color.White,
                ForeColor = Color.Black
            };
            numHeightPx.ValueChanged += (s, e) => UpdateCellSize();
            paramPanel.Controls.Add(lblHeight);
            paramPanel.Controls.Add(numHeightPx);

            // Шрифт
            var lblFont = new Label
            {
                Text = "Шрифт:",
                ForeColor = Color.Black,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(200, 35)
            };
            numFontSize = new NumericUpDown
            {
                Minimum = 4,
                Maximum = 72,
                Value = (decimal)_resultFontSize,
                Increment = 1,
                Width = 60,
                Location = new Point(255, 33),
                BackColor = Color.White,
                ForeColor = Color.Black
            };
            numFontSize.ValueChanged += (s, e) => UpdateCellSize();
            paramPanel.Controls.Add(lblFont);
            paramPanel.Controls.Add(numFontSize);

            contentPanel.Controls.Add(paramPanel);

            // Быстрые кнопки
            var quickPanel = new Panel
            {
                Location = new Point(10, paramPanel.Bottom + 10),
                Size = new Size(ClientSize.Width - 40, 30),
                BackColor = Color.Transparent
            };
            Button MakeQuickButton(string text, int lines)
            {
                var btn = new Button
                {
                    Text = text,
                    Size = new Size(80, 28),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(200, 200, 200),
                    ForeColor = Color.Black,
                    FlatAppearance = { BorderSize = 1 }
                };
                btn.Click += (s, e) =>
                {
                    float req = ((float)numFontSize.Value) * _dpi / 72f * 1.2f * lines + 8f;
                    if (req < 20) req = 20;
                    if (req > (float)numHeightPx.Maximum) req = (float)numHeightPx.Maximum;
                    numHeightPx.Value = (decimal)Math.Round(req);
                };
                return btn;
            }
            var b1 = MakeQuickButton("", 1);
            var b2 = MakeQuickButton("", 2);
            var b3 = MakeQuickButton("", 3);
            int xOff = 5;
            b1.Location = new Point(xOff, 0); xOff += b1.Width + 5;
            b2.Location = new Point(xOff, 0); xOff += b2.Width + 5;
            b3.Location = new Point(xOff, 0);
            quickPanel.Controls.Add(b1);
            quickPanel.Controls.Add(b2);
            quickPanel.Controls.Add(b3);
            contentPanel.Controls.Add(quickPanel);

            // Начальный размер поля ввода
            float textHeightPx = currentHeightPx;
            // Панель-рамка для визуализации
            var borderPanel = new Panel
            {
                Location = new Point(10, quickPanel.Bottom + 10),
                Size = new Size((int)cellWidthPx + 4, (int)textHeightPx + 4),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            txtInput = new RichTextBox
            {
                Location = new Point(2, 2),
                Size = new Size((int)cellWidthPx, (int)textHeightPx),
                BackColor = Color.White,
                ForeColor = Color.Black,
                BorderStyle = BorderStyle.None,
                Multiline = true,
                WordWrap = true,
                ScrollBars = RichTextBoxScrollBars.None,
                Font = new Font("Arial", _resultFontSize, FontStyle.Regular),
                Text = defaultText,
                AcceptsTab = false
            };
            borderPanel.Controls.Add(txtInput);
            contentPanel.Controls.Add(borderPanel);

            txtInput.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return && !e.Control)
                {
                    int start = txtInput.SelectionStart;
                    txtInput.Text = txtInput.Text.Insert(start, Environment.NewLine);
                    txtInput.SelectionStart = start + Environment.NewLine.Length;
                    e.SuppressKeyPress = true;
                }
            };
            // Автофокус на текстовое поле
            Shown += (s, e) => { txtInput.Focus(); txtInput.SelectAll(); };
            UpdateCellSize();
            this.Resize += (s, e) =>
            {
                btnClose.Location = new Point(ClientSize.Width - 35, 5);
                paramPanel.Width = ClientSize.Width - 40;
                quickPanel.Width = ClientSize.Width - 40;
            };
            btnClose.Location = new Point(ClientSize.Width - 35, 5);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }
        /// <summary>
        /// Width stays at the cell width in pixels (144 points at 96 dpi is 192 px); only height
        /// and font follow the spinners, and the frame stays 4 px larger.
        /// </summary>
        private void UpdateCellSize()
        {
            float heightPx = (float)numHeightPx.Value;
            float fontSize = (float)numFontSize.Value;
            float cellWidthPx = _cellWidthPoints / 72f * _dpi;
            float cellHeightPx = heightPx;

            var borderPanel = txtInput?.Parent as Panel;
            if (borderPanel != null && txtInput != null)
            {
                borderPanel.Size = new Size((int)cellWidthPx + 4, (int)cellHeightPx + 4);
                txtInput.Size = new Size((int)cellWidthPx, (int)cellHeightPx);
                txtInput.Font = new Font("Arial", fontSize, FontStyle.Regular);
                borderPanel.Invalidate();
                txtInput.Invalidate();
            }
        }
    }
}
