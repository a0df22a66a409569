using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Forms
{
    /// <summary>
    /// Small borderless "please wait" window shown over the owner while a long operation runs.
    /// It is modeless: the caller closes it with CloseDialog.
    /// </summary>
    public class LoadingDialog : Form
    {
        private readonly Label _lblMessage;

        private LoadingDialog(string message)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(212, 12, 12);
            Padding = new Padding(2);
            ClientSize = new Size(320, 90);

            _lblMessage = new Label
            {
                Dock = DockStyle.Fill,
                Text = message,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(60, 60, 60),
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(_lblMessage);
        }

        /// <summary>
        /// Shows the window centred on the owner (on the screen when there is no owner) and
        /// paints it at once, so the message is visible even if the caller then blocks.
        /// </summary>
        public static LoadingDialog ShowLoading(Form owner, string message)
        {
            var dialog = new LoadingDialog(message);
            if (owner != null)
            {
                dialog.Location = new Point(
                    owner.Left + (owner.Width - dialog.Width) / 2,
                    owner.Top + (owner.Height - dialog.Height) / 2);
                dialog.Show(owner);
            }
            else
            {
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.Show();
            }
            dialog.Refresh();
            return dialog;
        }

        public void SetMessage(string message)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => SetMessage(message)));
                return;
            }
            _lblMessage.Text = message;
            _lblMessage.Refresh();
        }

        public void CloseDialog()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(CloseDialog));
                return;
            }
            Close();
        }
    }
}
