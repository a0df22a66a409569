/*
 * Borderless dialog whose checkboxes, all ticked at start, choose which cell style attributes to
 * copy; OK combines the ticked ones into SelectedAttributes, while the close and Cancel buttons
 * set DialogResult.Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelsaTor.Models;

namespace PelsaTor.Forms
{
    public class StyleCopyDialog : Form
    {
        private CheckBox chkAlignment;
        private CheckBox chkBgColor;
        private CheckBox chkTextColor;
        private CheckBox chkFont;
        private CheckBox chkFormat;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Set only by OK; otherwise it keeps its default value.
        /// </summary>
        public CellStyleAttributes SelectedAttributes { get; private set; }

        public StyleCopyDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Size = new Size(320, 350);
            MinimumSize = new Size(280, 300);

            // Title bar
            var titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };
            var titleLabel = new Label
            {
                Text = "Копирование стиля",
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
            btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            titleBar.Controls.Add(titleLabel);
            titleBar.Controls.Add(btnClose);

            titleBar.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
            };

            Controls.Add(titleBar);

            // Bottom panel with OK and Cancel buttons
            var bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            var btnOk = new Button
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
                SelectedAttributes = CellStyleAttributes.None;
                if (chkAlignment.Checked) SelectedAttributes |= CellStyleAttributes.Alignment;
                if (chkBgColor.Checked) SelectedAttributes |= CellStyleAttributes.BackgroundColor;
                if (chkTextColor.Checked) SelectedAttributes |= CellStyleAttributes.TextColor;
                if (chkFont.Checked) SelectedAttributes |= CellStyleAttributes.Font;
                if (chkFormat.Checked) SelectedAttributes |= CellStyleAttributes.Format;
                DialogResult = DialogResult.OK;
                Close();
            };

            var btnCancel = new Button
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
            Controls.Add(bottomPanel);

            // Panel containing checkboxes
            var fieldPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240),
                Padding = new Padding(15)
            };
            Controls.Add(fieldPanel);
            fieldPanel.BringToFront();

            // Instructions
            int yPos = 15;
            var lblInfo = new Label
            {
                Text = "Выберите атрибуты для копирования:",
                ForeColor = Color.Black,
                Location = new Point(10, yPos),
                Size = new Size(250, 25)
            };
            fieldPanel.Controls.Add(lblInfo);
            yPos += 35;

            // Checkboxes for attributes
            chkAlignment = new CheckBox
            {
                Text = "Выравнивание (горизонтальное/вертикальное)",
                ForeColor = Color.Black,
                Location = new Point(10, yPos),
                Size = new Size(250, 25),
                Checked = true
            };
            fieldPanel.Controls.Add(chkAlignment);
            yPos += 30;

            chkBgColor = new CheckBox
            {
                Text = "Цвет фона",
                ForeColor = Color.Black,
                Location = new Point(10, yPos),
                Size = new Size(200, 25),
                Checked = true
            };
            fieldPanel.Controls.Add(chkBgColor);
            yPos += 30;

            chkTextColor = new CheckBox
            {
                Text = "Цвет текста",
                ForeColor = Color.Black,
                Location = new Point(10, yPos),
                Size = new Size(200, 25),
                Checked = true
            };
            fieldPanel.Controls.Add(chkTextColor);
            yPos += 30;

            chkFont = new CheckBox
            {
                Text = "Шрифт (размер, жирный, курсив, подчёркивание)",
                ForeColor = Color.Black,
                Location = new Point(10, yPos),
                Size = new Size(300, 25),
                Checked = true
            };
            fieldPanel.Controls.Add(chkFont);
            yPos += 30;

            chkFormat = new CheckBox
            {
                Text = "Формат данных (числовой, дата, ФИО, время и т.д.)",
                ForeColor = Color.Black,
                Location = new Point(10, yPos),
                Size = new Size(300, 25),
                Checked = true
            };
            fieldPanel.Controls.Add(chkFormat);

            AcceptButton = btnOk;
            CancelButton = btnCancel;

            Resize += (s, e) => { btnClose.Location = new Point(ClientSize.Width - 35, 5); };
            btnClose.Location = new Point(ClientSize.Width - 35, 5);
        }
    }
}
