/*
 * Lets the user pick a font size in points between 6 and 96 and shows sample text at that size
 * converted to screen pixels. The constructor builds the controls, clamps the incoming size into
 * the spinner's range and draws the first preview, and after that every spinner change redraws the
 * preview through UpdatePreview. SelectedSizePt keeps the caller's value until the OK button
 * copies the spinner into it, so any other way of closing returns the original size. The window
 * has no system border, so a custom title bar, docked panels and resize handlers provide the frame
 * and keep the buttons on the right.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelsaTor.Forms
{
    public class FontSizeDialog : Form
    {
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        private Panel _titleBar;
        private NumericUpDown _numSize;
        private Panel _previewPanel;
        private Label _lblPreview;
        private Button _btnOk;
        private Button _btnCancel;

        public float SelectedSizePt { get; private set; }

        public FontSizeDialog(float currentSizePt)
        {
            // Starts as the caller's size, unclamped, so closing without OK hands back exactly
            // what was passed in.
            SelectedSizePt = currentSizePt;
            BuildUi();
            // NumericUpDown rejects values outside Minimum..Maximum, so the size is clamped first:
            // 120 becomes 96 and 3 becomes 6.
            _numSize.Value = (decimal)Math.Max((float)_numSize.Minimum, Math.Min((float)_numSize.Maximum, currentSizePt));
            // Called explicitly because assigning a Value the spinner already holds, such as 6
            // once Minimum is applied, raises no ValueChanged.
            UpdatePreview();
        }

        private void BuildUi()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Size = new Size(320, 340);
            MinimumSize = new Size(320, 340);

            // Собственная шапка вместо стандартной границы окна
            _titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };
            Label titleLabel = new Label
            {
                Text = "Размер шрифта",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(10, 8),
                AutoSize = true
            };
            Button btnClose = new Button
            {
                Text = "✖",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Size = new Size(30, 25),
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            _titleBar.Controls.Add(titleLabel);
            _titleBar.Controls.Add(btnClose);
            _titleBar.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
            };

            // Панель кнопок внизу
            Panel bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(70, 70, 70)
            };
            _btnOk = new Button
            {
                Text = "OK",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            _btnOk.Click += (s, e) =>
            {
                // Only this path copies the spinner into SelectedSizePt, while the close button
                // and Cancel leave it untouched.
                SelectedSizePt = (float)_numSize.Value;
                DialogResult = DialogResult.OK;
                Close();
            };
            _btnCancel = new Button
            {
                Text = "Отмена",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(100, 100, 100),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            bottomPanel.Controls.Add(_btnOk);
            bottomPanel.Controls.Add(_btnCancel);
            bottomPanel.Resize += (s, e) => LayoutBottomButtons(bottomPanel);
            LayoutBottomButtons(bottomPanel);

            // Основное содержимое
            Panel contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240),
                Padding = new Padding(15)
            };

            GroupBox groupSize = new GroupBox
            {
                Text = "Размер",
                ForeColor = Color.FromArgb(40, 40, 40),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(15, 15),
                Size = new Size(275, 55)
            };
            Label lblSize = new Label
            {
                Text = "Размер (pt):",
                Location = new Point(15, 25),
                AutoSize = true,
                ForeColor = Color.FromArgb(60, 60, 60),
                Font = new Font("Segoe UI", 9)
            };
            // Sizes run from 6 to 96 in half-point steps shown with one decimal place, and these
            // bounds are what the constructor clamps against.
            _numSize = new NumericUpDown
            {
                Location = new Point(110, 22),
                Width = 80,
                Minimum = 6,
                Maximum = 96,
                DecimalPlaces = 1,
                Increment = 0.5M,
                Font = new Font("Segoe UI", 10),
                BackColor = Color.White
            };
            _numSize.ValueChanged += (s, e) => UpdatePreview();
            groupSize.Controls.Add(lblSize);
            groupSize.Controls.Add(_numSize);

            GroupBox groupPreview = new GroupBox
            {
                Text = "Предпросмотр",
                ForeColor = Color.FromArgb(40, 40, 40),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(15, 80),
                Size = new Size(275, 160)
            };
            _previewPanel = new Panel
            {
                Location = new Point(10, 22),
                Size = new Size(255, 130),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AutoScroll = true
            };
            _lblPreview = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Aa Бб Вв",
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(40, 40, 40)
            };
            _previewPanel.Controls.Add(_lblPreview);
            groupPreview.Controls.Add(_previewPanel);

            contentPanel.Controls.Add(groupSize);
            contentPanel.Controls.Add(groupPreview);

            // The Fill panel goes in first so that the Bottom and Top panels added after it are
            // docked ahead of it, leaving it only the space between them.
            Controls.Add(contentPanel);
            Controls.Add(bottomPanel);
            Controls.Add(_titleBar);

            // Кнопка закрытия поправляется при изменении размера окна
            Resize += (s, e) => btnClose.Location = new Point(_titleBar.ClientSize.Width - 35, 5);
            // Positioned once now and again on each form resize, keeping the button 35 pixels in
            // from the title bar's right edge.
            btnClose.Location = new Point(_titleBar.ClientSize.Width - 35, 5);

            // Enter and Escape trigger the click handlers of the OK and Cancel buttons.
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;
        }

        private void LayoutBottomButtons(Panel bottomPanel)
        {
            // Cancel sits 15 pixels from the right edge and must be placed first because OK's
            // position is taken from its Left: a 320-pixel panel puts Cancel at 215 and OK at 115.
            _btnCancel.Location = new Point(bottomPanel.ClientSize.Width - _btnCancel.Width - 15, 10);
            _btnOk.Location = new Point(_btnCancel.Left - _btnOk.Width - 10, _btnCancel.Top);
        }

        /// <summary>
        /// Пересчитывает размер шрифта предпросмотра по DPI экрана (в пределах 4–120).
        /// </summary>
        private void UpdatePreview()
        {
            // Skips the work when the preview label has not been created yet.
            if (_lblPreview == null) return;
            float pt = (float)_numSize.Value;
            float dpiY = _lblPreview.CreateGraphics().DpiY;
            // Points are converted to pixels at 72 points per inch: 12 pt at 96 DPI gives 16 px,
            // and at 144 DPI it gives 24 px.
            float previewPx = pt * dpiY / 72f;
            // The pixel size is kept within 4..120, so large sizes stop growing in the preview: 96
            // pt at 96 DPI is 128 px and is drawn at 120.
            if (previewPx < 4) previewPx = 4;
            if (previewPx > 120) previewPx = 120;
            // GraphicsUnit.Pixel makes the font use the computed pixel size as it is, instead of
            // treating it as points again.
            _lblPreview.Font = new Font("Segoe UI", previewPx, FontStyle.Regular, GraphicsUnit.Pixel);
        }
    }
}
