/*
 * Modal, borderless dialog that edits one annotation's protection-from-editing flag. The
 * constructor rejects a null annotation, then BuildUi seeds the checkbox from the annotation and
 * shows its type. IsProtected reports the checkbox state. The caller checks DialogResult to decide
 * whether to write that value back. LayoutBottomButtons keeps Cancel right-aligned with OK to its
 * left and runs once at build time and again on each resize of the bottom panel.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PelsaTor.Models;

namespace PelsaTor.Forms
{
    public class AnnotationProtectionDialog : Form
    {
        private Panel _titleBar;
        private CheckBox _chkProtected;
        private Button _btnOk;
        private Button _btnCancel;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Reads the checkbox live, so it reflects what the user left ticked whichever button
        /// closed the dialog. Use it only when DialogResult is OK.
        /// </summary>
        public bool IsProtected { get { return _chkProtected.Checked; } }

        public AnnotationProtectionDialog(Annotation ann)
        {
            // Checked before BuildUi because BuildUi reads ann.Type and
            // ann.IsProtectedFromEditing.
            if (ann == null)
            {
                throw new ArgumentNullException("ann");
            }

            BuildUi(ann);
        }

        private void BuildUi(Annotation ann)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Size = new Size(400, 220);
            MinimumSize = new Size(400, 220);

            // Заголовок
            _titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };
            Label lblTitle = new Label
            {
                Text = "Защита аннотации",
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
            // Setting Cancel explicitly makes the title-bar close button report the same result as
            // the Cancel button.
            btnClose.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            _titleBar.Controls.Add(lblTitle);
            _titleBar.Controls.Add(btnClose);
            _titleBar.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    // WM_NCLBUTTONDOWN with HTCAPTION makes Windows move the window as if its
                    // caption were dragged. The mouse capture is released first so the move can
                    // start.
                    SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
                }
            };

            // Нижняя панель с кнопками
            Panel bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(70, 70, 70)
            };
            // Because DialogResult is set on the button, a click closes the modal dialog with OK
            // and no Click handler is needed. The same holds for Cancel below.
            _btnOk = new Button
            {
                Text = "OK",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 },
                DialogResult = DialogResult.OK
            };
            _btnCancel = new Button
            {
                Text = "Отмена",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(100, 100, 100),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 },
                DialogResult = DialogResult.Cancel
            };
            bottomPanel.Controls.Add(_btnOk);
            bottomPanel.Controls.Add(_btnCancel);

            bottomPanel.Resize += delegate
            {
                // Re-runs the layout on every resize of the bottom panel, including the resize
                // from docking, so the buttons follow the right edge.
                LayoutBottomButtons(bottomPanel);
            };
            LayoutBottomButtons(bottomPanel);

            // Содержимое
            Panel contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240),
                Padding = new Padding(15)
            };

            Label lblInfo = new Label
            {
                Location = new Point(15, 15),
                Size = new Size(360, 20),
                ForeColor = Color.FromArgb(120, 120, 120),
                Font = new Font("Segoe UI", 8f, FontStyle.Italic),
                Text = string.Format("Тип: {0}", ann.Type)
            };

            // Starts from the annotation's current flag, so pressing OK without touching it keeps
            // the value unchanged.
            _chkProtected = new CheckBox
            {
                Text = "Запретить редактирование в PDF",
                Location = new Point(15, 45),
                Size = new Size(360, 25),
                ForeColor = Color.FromArgb(40, 40, 40),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Checked = ann.IsProtectedFromEditing
            };

            Label lblDesc = new Label
            {
                Text = "При экспорте добавляется флаг Locked.\nРедактирование возможно после снятия запрета.",
                Location = new Point(15, 80),
                Size = new Size(360, 40),
                ForeColor = Color.FromArgb(120, 120, 120),
                Font = new Font("Segoe UI", 8f, FontStyle.Italic)
            };

            contentPanel.Controls.Add(lblInfo);
            contentPanel.Controls.Add(_chkProtected);
            contentPanel.Controls.Add(lblDesc);

            // The Fill panel is added first so it sits at the front of the z-order and is docked
            // last. It then takes only the space left between the title and bottom bars.
            Controls.Add(contentPanel);
            Controls.Add(bottomPanel);
            Controls.Add(_titleBar);

            // btnClose is not anchored, so it is kept 35 px from the title bar's right edge on
            // each form resize.
            this.Resize += delegate { btnClose.Location = new Point(_titleBar.ClientSize.Width - 35, 5); };
            btnClose.Location = new Point(_titleBar.ClientSize.Width - 35, 5);

            // Enter selects OK and Esc selects Cancel, each closing the dialog with that button's
            // DialogResult.
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;
        }

        /// <summary>
        /// Places Cancel 15 px from the right edge and OK 10 px to its left, on the same row. For a
        /// 400 px panel: Cancel X = 400 - 90 - 15 = 295, and OK X = 295 - 90 - 10 = 195.
        /// </summary>
        private void LayoutBottomButtons(Panel bottomPanel)
        {
            _btnCancel.Location = new Point(bottomPanel.ClientSize.Width - _btnCancel.Width - 15, 10);
            _btnOk.Location = new Point(_btnCancel.Left - _btnOk.Width - 10, _btnCancel.Top);
        }
    }
}
