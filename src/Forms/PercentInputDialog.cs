/*
 * Asks for a percentage and an optional unit label, showing the current cell value to two
 * decimals. OK copies the spinner value, the checkbox state and the trimmed unit text into the
 * public properties, and uses "руб." when the unit box is blank.
 */
#nullable disable
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Forms
{
    public class PercentInputDialog : Form
    {
        private NumericUpDown numPercent;
        private CheckBox chkAddUnit;
        private TextBox txtUnit;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        public double Percent { get; private set; }
        public bool AddUnit { get; private set; }
        public string Unit { get; private set; }

        public PercentInputDialog(double currentValue)
        {
            InitializeComponent(currentValue);
        }

        private void InitializeComponent(double currentValue)
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;
            this.Size = new Size(350, 250);
            this.MinimumSize = new Size(300, 200);

            Panel titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            Label titleLabel = new Label
            {
                Text = "Расчёт процента",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(10, 8),
                AutoSize = true
            };

            Button btnClose = new Button
            {
                Text = "✖",
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(212, 12, 12),
                Size = new Size(30, 25),
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            titleBar.Controls.Add(titleLabel);
            titleBar.Controls.Add(btnClose);

            titleBar.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
            };

            this.Controls.Add(titleBar);
            
            Panel bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            Button btnOk = new Button
            {
                Text = "OK",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            btnOk.Click += (s, e) =>
            {
                this.Percent = (double)numPercent.Value;
                this.AddUnit = chkAddUnit.Checked;
                this.Unit = txtUnit.Text.Trim();
                if (string.IsNullOrEmpty(this.Unit))
                    this.Unit = "руб.";
                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            Button btnCancel = new Button
            {
                Text = "Отмена",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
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

            Panel contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240),
                Padding = new Padding(15)
            };
            this.Controls.Add(contentPanel);
            contentPanel.BringToFront();

            int y = 15;
            Label lblCurrent = new Label
            {
                Text = $"Значение в ячейке: {currentValue:F2}",
                ForeColor = Color.Black,
                Location = new Point(10, y),
                Size = new Size(250, 25)
            };
            contentPanel.Controls.Add(lblCurrent);
            y += 35;

            Label lblPercent = new Label
            {
                Text = "Введите процент:",
                ForeColor = Color.Black,
                Location = new Point(10, y),
                Size = new Size(120, 25)
            };
            numPercent = new NumericUpDown
            {
                Location = new Point(140, y),
                Size = new Size(80, 25),
                Minimum = 0,
                Maximum = 1000,
                Value = 13,
                DecimalPlaces = 1,
                Increment = 0.5M,
                BackColor = Color.White,
                ForeColor = Color.Black
            };
            contentPanel.Controls.Add(lblPercent);
            contentPanel.Controls.Add(numPercent);
            y += 40;

            chkAddUnit = new CheckBox
            {
                Text = "Добавить единицу измерения",
                ForeColor = Color.Black,
                Location = new Point(10, y),
                Size = new Size(200, 25),
                Checked = true
            };
            contentPanel.Controls.Add(chkAddUnit);
            y += 30;

            Label lblUnit = new Label
            {
                Text = "Обозначение:",
                ForeColor = Color.Black,
                Location = new Point(10, y),
                Size = new Size(100, 25)
            };
            txtUnit = new TextBox
            {
                Location = new Point(120, y),
                Size = new Size(120, 25),
                Text = "руб.",
                BackColor = Color.White,
                ForeColor = Color.Black
            };
            contentPanel.Controls.Add(lblUnit);
            contentPanel.Controls.Add(txtUnit);

            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;

            this.Resize += (s, e) =>
            {
                btnClose.Location = new Point(this.ClientSize.Width - 35, 5);
            };
            btnClose.Location = new Point(this.ClientSize.Width - 35, 5);
        }
    }
}
