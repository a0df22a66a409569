/*
 * A borderless dialog that converts between millimetres and pixels using a DPI supplied by the
 * caller, or 96 when none is given. Convert works from whichever field is non-zero, checking
 * millimetres first, and Reset zeroes both fields.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelsaTor.Forms
{
    public class CustomConverterDialog : Form
    {
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        private readonly Func<float> _getScreenDpi;

        private NumericUpDown _numConvMM;
        private NumericUpDown _numConvPx;
        private Button _btnConvert;
        private Button _btnReset;

        public CustomConverterDialog(Func<float> getScreenDpi)
        {
            // The DPI is read again on each Convert click, so later DPI changes are picked up.
            _getScreenDpi = getScreenDpi ?? (() => 96f);
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(400, 230);
            this.MinimumSize = new Size(350, 230);
            this.BackColor = Color.FromArgb(156, 156, 156);

            Panel titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            Label lblTitle = new Label
            {
                Text = "Конвертер Px ↔ mm",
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

            GroupBox grpConv = new GroupBox
            {
                Text = "Конвертер мм ↔ пиксели",
                ForeColor = Color.White,
                Location = new Point(20, 40),
                Size = new Size(360, 170),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            Label lblMM = new Label
            {
                Text = "мм:",
                Location = new Point(15, 30),
                Size = new Size(30, 20),
                ForeColor = Color.White
            };
            _numConvMM = new NumericUpDown
            {
                Location = new Point(50, 28),
                Size = new Size(100, 20),
                Minimum = 0,
                Maximum = 10000,
                DecimalPlaces = 1,
                Increment = 0.5m,
                BackColor = Color.White
            };

            Label lblPx = new Label
            {
                Text = "px:",
                Location = new Point(180, 30),
                Size = new Size(30, 20),
                ForeColor = Color.White
            };
            _numConvPx = new NumericUpDown
            {
                Location = new Point(215, 28),
                Size = new Size(100, 20),
                Minimum = 0,
                Maximum = 100000,
                DecimalPlaces = 0,
                Increment = 10,
                BackColor = Color.White
            };

            _btnConvert = new Button
            {
                Text = "Конвертировать",
                Location = new Point(15, 70),
                Size = new Size(330, 35),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            _btnConvert.Click += BtnConvert_Click;

            _btnReset = new Button
            {
                Text = "Сброс",
                Location = new Point(15, 115),
                Size = new Size(330, 35),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 }
            };
            _btnReset.Click += BtnReset_Click;

            grpConv.Controls.Add(lblMM);
            grpConv.Controls.Add(_numConvMM);
            grpConv.Controls.Add(lblPx);
            grpConv.Controls.Add(_numConvPx);
            grpConv.Controls.Add(_btnConvert);
            grpConv.Controls.Add(_btnReset);

            this.Controls.Add(titleBar);
            this.Controls.Add(grpConv);

            this.Resize += (s, e) =>
            {
                btnClose.Location = new Point(this.Width - 35, 5);
            };
        }

        private void BtnConvert_Click(object sender, EventArgs e)
        {
            float dpi = _getScreenDpi();

            // Millimetres win when both fields are set. For example, 10 mm at 96 DPI gives 10 /
            // 25.4 * 96 ≈ 37.8, which rounds to 38 px.
            if (_numConvMM.Value != 0)
            {
                float px = (float)_numConvMM.Value / 25.4f * dpi;
                // A result above 100000 is capped at the field's Maximum.
                _numConvPx.Value = Math.Min(_numConvPx.Maximum, (decimal)Math.Round(px, 0));
            }
            else if (_numConvPx.Value != 0)
            {
                // The reverse direction rounds to the field's one decimal place: 100 px at 96 DPI
                // gives about 26.46, shown as 26.5 mm.
                float mm = (float)_numConvPx.Value / dpi * 25.4f;
                _numConvMM.Value = Math.Min(_numConvMM.Maximum, (decimal)Math.Round(mm, 1));
            }
            else
            {
                CustomMessageBox.Show(
                    "Введите значение в одно из полей (мм или px).",
                    "Конвертер",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        private void BtnReset_Click(object sender, EventArgs e)
        {
            _numConvMM.Value = 0;
            _numConvPx.Value = 0;
        }
    }
}
