/*
 * Modal, borderless prompt for the password of a protected PDF, reached only through the static
 * Prompt method because the constructor is private. The user can drag the red title panel to move
 * the window. OK and Enter close it with OK. Cancel, Escape and the close button close it with
 * Cancel. Prompt reads the text box only for OK and disposes the dialog afterwards.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelsaTor.Forms
{
    public class PasswordPromptDialog : Form
    {
        /// <summary>
        /// Read by Prompt after ShowDialog returns, while the form is not yet disposed.
        /// </summary>
        private TextBox txtPassword;

        /// <summary>
        /// Together with ReleaseCapture, used by the title panel's MouseDown handler so the
        /// borderless window can still be dragged.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// Asks for the password of a protected PDF. Cancel or the close button return null.
        /// </summary>
        public static string Prompt(IWin32Window owner, string fileName)
        {
            // The password is read inside the using block, before the form and its text box are
            // disposed.
            using (var dialog = new PasswordPromptDialog(fileName))
            {
                // OK comes from btnOk's DialogResult, which also fires on Enter through
                // AcceptButton.
                if (dialog.ShowDialog(owner) == DialogResult.OK)
                    return dialog.txtPassword.Text;
                // Reached for Cancel, Escape and the close button alike.
                return null;
            }
        }

        private PasswordPromptDialog(string fileName)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(60, 60, 60);
            // Must be set before btnClose is built, since its position is taken from this width:
            // 400 − 42 = 358.
            ClientSize = new Size(400, 200);

            // ========== КРАСНАЯ ШАПКА ==========
            var titlePanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(212, 12, 12)
            };

            var lblTitle = new Label
            {
                Text = "Защищённый документ",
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
            // The result is set explicitly because this button carries no DialogResult of its own.
            btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            // Only the left button starts a drag; other buttons are ignored.
            titlePanel.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    // Capture is released first so the message sent next is handled by the window
                    // rather than by the panel that holds the mouse.
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, 0x2, 0);
                }
            };

            titlePanel.Controls.Add(lblTitle);
            titlePanel.Controls.Add(btnClose);

            // ========== КОНТЕНТ ==========
            var lblPrompt = new Label
            {
                Text = $"Документ «{fileName}» защищён паролем.\nВведите пароль:",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10),
                AutoSize = true,
                MaximumSize = new Size(360, 0),
                Location = new Point(20, 55)
            };

            // The typed password is masked with the system password character.
            txtPassword = new TextBox
            {
                Location = new Point(20, 100),
                Size = new Size(360, 28),
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                UseSystemPasswordChar = true
            };

            var buttonPanel = new Panel
            {
                BackColor = Color.FromArgb(45, 45, 45),
                Dock = DockStyle.Bottom,
                Height = 50
            };

            // With DialogResult set, a click closes the modal form without a handler. The two
            // 90-pixel buttons (102–192 and 207–297) sit centred around x≈200, half of the
            // 400-pixel width.
            var btnOk = new Button
            {
                Text = "OK",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Size = new Size(90, 30),
                Location = new Point(102, 10),
                DialogResult = DialogResult.OK,
                FlatAppearance = { BorderSize = 1 }
            };

            var btnCancel = new Button
            {
                Text = "Отмена",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Size = new Size(90, 30),
                Location = new Point(207, 10),
                DialogResult = DialogResult.Cancel,
                FlatAppearance = { BorderSize = 1 }
            };

            buttonPanel.Controls.Add(btnOk);
            buttonPanel.Controls.Add(btnCancel);

            // Only the title panel and the button panel are docked; the label and the text box
            // keep their fixed positions.
            Controls.Add(titlePanel);
            Controls.Add(lblPrompt);
            Controls.Add(txtPassword);
            Controls.Add(buttonPanel);

            // Enter presses OK and Escape presses Cancel from anywhere in the dialog.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Done in OnShown rather than the constructor so the focus lands once the window is
            // visible and typing goes straight into the box.
            txtPassword.Focus();
        }
    }
}
