/*
 * Borderless modal dialog, titled with the caller's action name, that asks whether to put 'Итого'
 * before a result. OK copies the checkbox (checked by default) into AddTotalLabel and returns OK;
 * Cancel and the close button return Cancel.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelsaTor.Forms
{
    public class AddTotalDialog : Form
    {
        private CheckBox chkAddTotal;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        public bool AddTotalLabel { get; private set; }

        public AddTotalDialog(string actionName)
        {
            InitializeComponent(actionName);
        }

        private void InitializeComponent(string actionName)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Size = new Size(300, 180);
            MinimumSize = new Size(250, 150);

            // Заголовок
            Panel titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            Label titleLabel = new Label
            {
                Text = actionName,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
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
            btnClose.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            titleBar.Controls.Add(titleLabel);
            titleBar.Controls.Add(btnClose);
            titleBar.MouseDown += delegate (object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
                }
            };
            Controls.Add(titleBar);

            // Нижняя панель с кнопками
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
            btnOk.Click += delegate { AddTotalLabel = chkAddTotal.Checked; DialogResult = DialogResult.OK; Close(); };

            Button btnCancel = new Button
            {
                Text = "Отмена",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            bottomPanel.Resize += delegate
            {
                btnOk.Location = new Point(bottomPanel.Width - btnOk.Width - 15, 10);
                btnCancel.Location = new Point(btnOk.Left - btnCancel.Width - 10, 10);
            };
            btnOk.Location = new Point(bottomPanel.Width - btnOk.Width - 15, 10);
            btnCancel.Location = new Point(btnOk.Left - btnCancel.Width - 10, 10);

            bottomPanel.Controls.Add(btnOk);
            bottomPanel.Controls.Add(btnCancel);
            Controls.Add(bottomPanel);

            // Содержимое
            Panel contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240),
                Padding = new Padding(15)
            };

            int yPos = 20;

            Label labelMessage = new Label
            {
                Text = "Добавить слово 'Итого' перед результатом?",
                ForeColor = Color.Black,
                Location = new Point(10, yPos),
                Size = new Size(250, 25)
            };
            contentPanel.Controls.Add(labelMessage);
            yPos += 30;

            chkAddTotal = new CheckBox
            {
                Text = "Добавить 'Итого'",
                ForeColor = Color.Black,
                Location = new Point(10, yPos),
                Size = new Size(200, 25),
                Checked = true
            };
            contentPanel.Controls.Add(chkAddTotal);

            Controls.Add(contentPanel);
            contentPanel.BringToFront();

            AcceptButton = btnOk;
            CancelButton = btnCancel;

            this.Resize += delegate { btnClose.Location = new Point(ClientSize.Width - 35, 5); };
            btnClose.Location = new Point(ClientSize.Width - 35, 5);
        }
    }
}
