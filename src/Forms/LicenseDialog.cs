/*
 * Shows the cached licence state in a borderless dialog and activates a key online. The status
 * line is built once, in the constructor, from LicenseCheck's cached status and the expiry date in
 * the cache. Activation trims the key and awaits the server. On success it writes the cache, sets
 * ActivationSucceeded and closes with OK; otherwise it shows the server's error and re-enables the
 * button.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PelsaTor.Helpers;
using PelsaTor.Services;

namespace PelsaTor.Forms
{
    /// <summary>
    /// Licence key entry: shows the cached licence state and activates a key online.
    /// </summary>
    public class LicenseDialog : Form
    {
        private TextBox txtKey;
        private Button btnActivate;
        private Label lblStatus;
        private Label lblMessage;

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// True once the server accepted a key and the cache was written.
        /// </summary>
        public bool ActivationSucceeded { get; private set; }

        public LicenseDialog()
        {
            InitializeComponent();
            // Read only here, so the text does not change while the dialog stays open.
            lblStatus.Text = GetStatusText();
        }

        private void InitializeComponent()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(60, 60, 60);
            ClientSize = new Size(440, 270);

            // ========== КРАСНАЯ ШАПКА ==========
            var titlePanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(212, 12, 12)
            };

            var lblTitle = new Label
            {
                Text = "Лицензия",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, 8),
                AutoSize = true
            };

            var btnClose = new Button
            {
                Text = "✖",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Size = new Size(40, 40),
                Location = new Point(ClientSize.Width - 42, 0),
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) => Close();

            titlePanel.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, 0x2, 0);
                }
            };

            titlePanel.Controls.Add(lblTitle);
            titlePanel.Controls.Add(btnClose);

            // ========== КОНТЕНТ ==========
            lblStatus = new Label
            {
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Location = new Point(20, 55)
            };

            var lblPrompt = new Label
            {
                Text = "Ключ лицензии:",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10),
                AutoSize = true,
                Location = new Point(20, 95)
            };

            txtKey = new TextBox
            {
                Location = new Point(20, 120),
                Size = new Size(400, 28),
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            lblMessage = new Label
            {
                ForeColor = Color.FromArgb(255, 120, 120),
                Font = new Font("Segoe UI", 9),
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Location = new Point(20, 155)
            };

            var buttonPanel = new Panel
            {
                BackColor = Color.FromArgb(45, 45, 45),
                Dock = DockStyle.Bottom,
                Height = 50
            };

            btnActivate = new Button
            {
                Text = "Активировать",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Size = new Size(120, 30),
                Location = new Point(95, 10),
                FlatAppearance = { BorderSize = 1 }
            };
            btnActivate.FlatAppearance.MouseOverBackColor = Color.FromArgb(212, 12, 12);
            btnActivate.Click += BtnActivate_Click;

            var btnCancel = new Button
            {
                Text = "Закрыть",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Size = new Size(120, 30),
                Location = new Point(225, 10),
                DialogResult = DialogResult.Cancel,
                FlatAppearance = { BorderSize = 1 }
            };
            btnCancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(80, 80, 80);

            buttonPanel.Controls.Add(btnActivate);
            buttonPanel.Controls.Add(btnCancel);

            Controls.Add(titlePanel);
            Controls.Add(lblStatus);
            Controls.Add(lblPrompt);
            Controls.Add(txtKey);
            Controls.Add(lblMessage);
            Controls.Add(buttonPanel);

            AcceptButton = btnActivate;
            CancelButton = btnCancel;
        }

        private static string GetStatusText()
        {
            var status = LicenseCheck.GetCachedStatus();
            if (status == LicenseStatus.Missing)
                return "Лицензия не активирована.";
            if (status == LicenseStatus.Corrupted)
                return "Данные лицензии повреждены. Введите ключ заново.";

            var cached = LicenseClient.LoadCache();
            // LicenseCheck already returns Corrupted when this date fails to parse, so any status
            // past this point has a parsed date.
            DateTime.TryParse(cached.ExpiresAt, out var exp);
            if (status == LicenseStatus.Expired)
                return $"Лицензия истекла {exp.ToLocalTime():dd.MM.yyyy}.";

            // The cast truncates, so 2.9 days left shows as 2.
            var daysLeft = (int)(exp - DateTime.UtcNow).TotalDays;
            return $"Лицензия действует до {exp.ToLocalTime():dd.MM.yyyy} (осталось {daysLeft} дн.).";
        }

        private async void BtnActivate_Click(object sender, EventArgs e)
        {
            string key = txtKey.Text.Trim();
            if (key.Length == 0)
            {
                lblMessage.Text = "Введите ключ лицензии.";
                return;
            }

            // Disabled during the await so a second click cannot start another request.
            btnActivate.Enabled = false;
            lblMessage.Text = "Проверка ключа...";

            var resp = await LicenseClient.ActivateAsync(key);

            if (resp.Valid)
            {
                // The cache is written before the disposal check, so a key the server accepted is
                // kept even if the dialog was closed meanwhile.
                LicenseClient.SaveCache(resp, key);
                ActivationSucceeded = true;
                if (IsDisposed) return;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            if (IsDisposed) return;
            lblMessage.Text = string.IsNullOrEmpty(resp.Error) ? "Ключ не принят сервером." : resp.Error;
            btnActivate.Enabled = true;
        }
    }
}
