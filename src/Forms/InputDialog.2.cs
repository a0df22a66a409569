/*
 * Offers a static Show helper that opens a modal borderless prompt with one text box and returns
 * the entered text on OK, or null for any other result. The private constructor builds the
 * controls, OnFormClosing copies the text only for OK, and OnShown focuses the box and selects its
 * default text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Forms
{
    public class InputDialog : Form
    {
        private TextBox txtInput;
        private Button btnOk;
        private Button btnCancel;

        public string InputText { get; private set; }

        public static string Show(string title, string prompt, string defaultText = "")
        {
            using (var dlg = new InputDialog(title, prompt, defaultText))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                    return dlg.InputText;
            }
            return null;
        }

        private InputDialog(string title, string prompt, string defaultText)
        {
            InitializeComponent(title, prompt, defaultText);
        }

        private void InitializeComponent(string title, string prompt, string defaultText)
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Padding = new Padding(0);

            this.ClientSize = new Size(400, 180);

            Panel titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(212, 12, 12)
            };

            Label titleLabel = new Label
            {
                Text = title,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, 8),
                AutoSize = true
            };

            Button btnClose = new Button
            {
                Text = "✖",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Size = new Size(40, 40),
                FlatAppearance = { BorderSize = 0 }
            };

            btnClose.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };

            titleBar.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, 0xA1, 2, 0);
                }
            };

            titleBar.Controls.Add(titleLabel);
            titleBar.Controls.Add(btnClose);

            Label promptLabel = new Label
            {
                Text = prompt,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                AutoSize = true,
                MaximumSize = new Size(360, 0),
                Location = new Point(20, 55)
            };

            txtInput = new TextBox
            {
                Text = defaultText,
                Location = new Point(20, 85),
                Size = new Size(340, 28),
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            Panel buttonPanel = new Panel
            {
                BackColor = Color.FromArgb(45, 45, 45),
                Dock = DockStyle.Bottom,
                Height = 50
            };

            int btnWidth = 90;
            int btnHeight = 30;
            int spacing = 15;
            int totalWidth = btnWidth * 2 + spacing;

            btnOk = new Button
            {
                Text = "OK",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Size = new Size(btnWidth, btnHeight),
                DialogResult = DialogResult.OK,
                FlatAppearance = { BorderSize = 1 }
            };
            btnOk.FlatAppearance.MouseOverBackColor = Color.FromArgb(212, 12, 12);

            btnCancel = new Button
            {
                Text = "Отмена",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Size = new Size(btnWidth, btnHeight),
                DialogResult = DialogResult.Cancel,
                FlatAppearance = { BorderSize = 1 }
            };
            btnCancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(80, 80, 80);

            int startX = (buttonPanel.Width - totalWidth) / 2;
            if (startX < 10) startX = 10;
            btnOk.Location = new Point(startX, (buttonPanel.Height - btnHeight) / 2);
            btnCancel.Location = new Point(startX + btnWidth + spacing, (buttonPanel.Height - btnHeight) / 2);

            buttonPanel.Controls.Add(btnOk);
            buttonPanel.Controls.Add(btnCancel);

            this.Controls.Add(titleBar);
            this.Controls.Add(promptLabel);
            this.Controls.Add(txtInput);
            this.Controls.Add(buttonPanel);

            btnClose.Location = new Point(this.ClientSize.Width - btnClose.Width - 2, 0);

            this.Resize += (s, e) =>
            {
                btnClose.Location = new Point(this.ClientSize.Width - btnClose.Width - 2, 0);
                int newStartX = (buttonPanel.Width - totalWidth) / 2;
                if (newStartX < 10) newStartX = 10;
                btnOk.Location = new Point(newStartX, (buttonPanel.Height - btnHeight) / 2);
                btnCancel.Location = new Point(newStartX + btnWidth + spacing, (buttonPanel.Height - btnHeight) / 2);
            };

            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;

            ClientSize = new Size(400, titleBar.Height + 2 + txtInput.Bottom + 2 + buttonPanel.Height + 5);
        }

        /// <summary>
        /// Runs for OK, Cancel, the close button and Escape alike, and only an OK result copies the
        /// text, so InputText otherwise stays null.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.OK)
                InputText = txtInput.Text;
            base.OnFormClosing(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            txtInput.Focus();
            txtInput.SelectAll();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
    }
}
