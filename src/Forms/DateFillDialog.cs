/*
 * Borderless dialog that collects a start date, day step, checked weekdays and a date format, and
 * copies them into its read-only properties only when OK is pressed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace PelsaTor.Forms
{
    public class DateFillDialog : Form
    {
                private Panel _titleBar;
        private Button _btnClose;
        private Panel _bottomPanel;
        private Panel _contentPanel;

        /// <summary>
        /// Together with SendMessage, this lets a left-button drag on the custom title bar move the
        /// window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
        
        private DateTimePicker dtpStart;
        private NumericUpDown numStep;
        /// <summary>
        /// Index 0 is Monday and index 6 is Sunday, matching the weekDays order in the OK handler.
        /// </summary>
        private CheckBox[] chkDays;
        private ComboBox cmbFormat;
        
        public DateTime StartDate { get; private set; }
        public int StepDays { get; private set; }
        /// <summary>
        /// Null until OK is pressed, and empty if no box is checked.
        /// </summary>
        public List<DayOfWeek> SelectedDays { get; private set; }
        public string DateFormat { get; private set; }
        
        public DateFillDialog()
        {
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;
            this.Size = new Size(450, 370);
            this.MinimumSize = new Size(400, 330);
            
            _titleBar = new Panel { Dock = DockStyle.Top, Height = 35, BackColor = Color.FromArgb(70, 70, 70) };
            var lblTitle = new Label { Text = "Заполнение датами", ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold), Location = new Point(10, 8), AutoSize = true };
            _btnClose = new Button { Text = "✖", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(212, 12, 12), ForeColor = Color.White, Size = new Size(30, 25), FlatAppearance = { BorderSize = 0 } };
            _btnClose.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            _titleBar.Controls.Add(lblTitle);
            _titleBar.Controls.Add(_btnClose);
            _titleBar.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(this.Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero); } };
            this.Controls.Add(_titleBar);
            
            _bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.FromArgb(70, 70, 70) };
            
            var btnOk = new Button { Text = "OK", Size = new Size(90, 30), FlatStyle = FlatStyle.Flat, 
                BackColor = Color.FromArgb(212, 12, 12), ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 } };
            btnOk.Click += (s, e) => {
                StartDate = dtpStart.Value;
                StepDays = (int)numStep.Value;
                SelectedDays = new List<DayOfWeek>();
                var weekDays = new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };
                for (int i = 0; i < 7; i++)
                    if (chkDays[i].Checked) SelectedDays.Add(weekDays[i]);
                DateFormat = cmbFormat.SelectedItem?.ToString() ?? "dd.MM.yyyy";
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            var btnCancel = new Button { Text = "Отмена", Size = new Size(90, 30), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128), ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 } };
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            _bottomPanel.Resize += (s, e) => { 
                btnOk.Location = new Point(_bottomPanel.Width - btnOk.Width - 15, 10); 
                btnCancel.Location = new Point(btnOk.Left - btnCancel.Width - 10, 10); 
            };
            btnOk.Location = new Point(_bottomPanel.Width - btnOk.Width - 15, 10);
            btnCancel.Location = new Point(btnOk.Left - btnCancel.Width - 10, 10);
            _bottomPanel.Controls.Add(btnOk);
            _bottomPanel.Controls.Add(btnCancel);
            this.Controls.Add(_bottomPanel);
            
            _contentPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(240, 240, 240), Padding = new Padding(15, 35, 15, 15) };
            this.Controls.Add(_contentPanel);
            int y = 45;
            int labelWidth = 110;
            int controlWidth = 180;
            
            var lblStart = new Label { Text = "Начальная дата:", ForeColor = Color.Black, Location = new Point(10, y), Size = new Size(labelWidth, 25) };
            dtpStart = new DateTimePicker { Location = new Point(labelWidth + 15, y), Size = new Size(controlWidth, 25), Value = DateTime.Today, Format = DateTimePickerFormat.Short };
            _contentPanel.Controls.Add(lblStart);
            _contentPanel.Controls.Add(dtpStart);
            y += 40;
            
            var lblStep = new Label { Text = "Шаг (дней):", ForeColor = Color.Black, Location = new Point(10, y), Size = new Size(labelWidth, 25) };
            numStep = new NumericUpDown { Location = new Point(labelWidth + 15, y), Size = new Size(80, 25), Minimum = 1, Maximum = 365, Value = 1, BackColor = Color.White, ForeColor = Color.Black };
            _contentPanel.Controls.Add(lblStep);
            _contentPanel.Controls.Add(numStep);
            y += 40;

            var lblDays = new Label { Text = "Дни недели:", ForeColor = Color.Black, Location = new Point(10, y), Size = new Size(labelWidth, 25) };
            _contentPanel.Controls.Add(lblDays);

            var pnlDays = new Panel { Location = new Point(labelWidth + 15, y), Size = new Size(300, 25), BackColor = Color.Transparent };
            chkDays = new CheckBox[7];
            var dayNames = new[] { "Пн", "Вт", "Ср", "Чт", "Пт", "Сб", "Вс" };
            int dayWidth = 40;
            for (int i = 0; i < 7; i++)
            {
                chkDays[i] = new CheckBox { Text = dayNames[i], Location = new Point(i * (dayWidth + 5), 0), Size = new Size(dayWidth, 25), ForeColor = Color.Black, Checked = i < 5 };
                pnlDays.Controls.Add(chkDays[i]);
            }
            _contentPanel.Controls.Add(pnlDays);
            y += 35;
            
            var btnWorkDays = new Button { Text = "Рабочие дни", Size = new Size(100, 25), Location = new Point(10, y), FlatStyle = FlatStyle.Flat, 
                BackColor = Color.FromArgb(200, 200, 200), ForeColor = Color.Black,
                FlatAppearance = { BorderSize = 1 } };
            btnWorkDays.Click += (s, e) => { for (int i = 0; i < 7; i++) chkDays[i].Checked = i < 5; };
            var btnAllDays = new Button { Text = "Все дни", Size = new Size(80, 25), Location = new Point(120, y), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(200, 200, 200), ForeColor = Color.Black,
                FlatAppearance = { BorderSize = 1 } };
            btnAllDays.Click += (s, e) => { for (int i = 0; i < 7; i++) chkDays[i].Checked = true; };
            _contentPanel.Controls.Add(btnWorkDays);
            _contentPanel.Controls.Add(btnAllDays);
            y += 40;
            
            var lblFormat = new Label { Text = "Формат даты:", ForeColor = Color.Black, Location = new Point(10, y), Size = new Size(labelWidth, 25) };
            cmbFormat = new ComboBox { Location = new Point(labelWidth + 15, y), Size = new Size(controlWidth, 25), DropDownStyle = ComboBoxStyle.DropDownList, 
                BackColor = Color.White, ForeColor = Color.Black, FlatStyle = FlatStyle.Flat };
            cmbFormat.Items.AddRange(new object[] { "dd.MM.yyyy", "yyyy-MM-dd", "dd MMM yyyy", "dd MMMM yyyy" });
            cmbFormat.SelectedIndex = 0;
            _contentPanel.Controls.Add(lblFormat);
            _contentPanel.Controls.Add(cmbFormat);

            this.Resize += (s, e) => { _btnClose.Location = new Point(this.ClientSize.Width - 35, 5); };
            _btnClose.Location = new Point(this.ClientSize.Width - 35, 5);
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }
    }
}
