/*
 * A borderless, dark modal dialog that asks for free text and returns it through the static Show
 * method, or null when cancelled. The constructor builds a draggable header with a close button, a
 * bottom bar with OK and Cancel, and a content area holding a label and a multiline text box.
 * Resize handlers keep the buttons and box aligned as sizes change. Only the OK button stores
 * Result.
 */
using PelsaTor.Forms;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class ImagePromptDialog : Form
    {
        public string Result { get; private set; }

        /// <summary>
        /// Disposes the form after use. Returns the typed text, possibly empty, only for an OK
        /// result, and null for Cancel, the close button or Escape.
        /// </summary>
        public static string Show(string title, string prompt, string defaultValue = "")
        {
            using (var dialog = new ImagePromptDialog(title, prompt, defaultValue))
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.Result : null;
            }
        }

        /// <summary>
        /// Native calls used by the header's MouseDown handler to let the borderless form be
        /// dragged.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int Msg,
                                 IntPtr wParam, IntPtr lParam);

        private ImagePromptDialog(string title, string prompt, string defaultValue)
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Size = new Size(420, 200);
            this.MinimumSize = new Size(350, 160);
            this.MaximumSize = new Size(600, 300);

            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };
            var lblTitle = new Label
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
            // Setting DialogResult on a modal form closes it, so no Close call is needed.
            btnClose.Click += (s, e) => DialogResult = DialogResult.Cancel;
            header.Controls.Add(lblTitle);
            header.Controls.Add(btnClose);
            // Only a left press starts the move. Mouse capture is released first, then the message
            // is sent to the form's own handle so the window follows the drag.
            header.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
                }
            };
            // Docked controls are laid out in reverse order of adding, so the Fill content panel
            // is brought to the front below, letting header and bottom panel claim their edges first.
            this.Controls.Add(header);

            var bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(60, 60, 60)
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

            var btnCancel = new Button
            {
                Text = "Отмена",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Gray,
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            btnCancel.Click += (s, e) => DialogResult = DialogResult.Cancel;

            // Right-aligns OK 15 px from the edge with Cancel 10 px to its left. In a 420 px wide
            // panel, OK sits at x 315 and Cancel at x 215.
            bottomPanel.Resize += (s, e) =>
            {
                btnOk.Location = new Point(bottomPanel.Width - btnOk.Width - 15, 10);
                btnCancel.Location = new Point(btnOk.Left - btnCancel.Width - 10, 10);
            };

            // This first placement uses the panel's width before docking; the Resize handler moves
            // the buttons again once the docked width applies.
            btnOk.Location = new Point(bottomPanel.Width - btnOk.Width - 15, 10);
            btnCancel.Location = new Point(btnOk.Left - btnCancel.Width - 10, 10);
            bottomPanel.Controls.Add(btnOk);
            bottomPanel.Controls.Add(btnCancel);
            this.Controls.Add(bottomPanel);

            var contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(45, 45, 45),
                Padding = new Padding(15)
            };
            this.Controls.Add(contentPanel);
            contentPanel.BringToFront();

            var lblPrompt = new Label
            {
                Text = prompt,
                ForeColor = Color.White,
                Location = new Point(10, 15),
                AutoSize = true
            };
            contentPanel.Controls.Add(lblPrompt);

            // Because the box is multiline with AcceptsReturn, Enter inserts a new line here
            // instead of pressing the AcceptButton, so the text may span lines; Escape still
            // cancels.
            var txtInput = new TextBox
            {
                Location = new Point(10, 45),
                Width = contentPanel.Width - 20,
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Text = defaultValue,
                Multiline = true,
                Height = 50,
                AcceptsReturn = true
            };
            contentPanel.Controls.Add(txtInput);
            // Result is set only here, before DialogResult, so Show can read the text after the
            // dialog closes.
            btnOk.Click += (s, e) =>
            {
                Result = txtInput.Text;
                DialogResult = DialogResult.OK;
                Close();
            };

            // Keeps the close button 35 px from the right edge and the text box 20 px narrower
            // than the content panel. At a 420 px client width, the button sits at x 385, leaving
            // 5 px to the right of its 30 px width.
            this.Resize += (s, e) =>
            {
                btnClose.Location = new Point(this.ClientSize.Width - 35, 5);
                txtInput.Width = contentPanel.Width - 20;
            };
            btnClose.Location = new Point(this.ClientSize.Width - 35, 5);

            // Focus is set on Shown because the box cannot take focus before the form is visible.
            this.Shown += (s, e) => txtInput.Focus();

            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }
    }
}
