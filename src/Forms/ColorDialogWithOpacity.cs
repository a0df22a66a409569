/*
 * Replaces the stock color dialog's run step with a borderless form that pairs a color picker with
 * an alpha slider. When ShowDialog reaches RunDialog, the form is built fresh, its controls are
 * stored in the fields so UpdatePreview can reach them, and the form is shown modally. Picking a
 * color opens CustomColorDialog and writes Color back at once, while moving the slider only
 * repaints the preview with that alpha. Opacity is copied from the slider only when OK closes the
 * form, and RunDialog reports true just in that case.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelsaTor.Forms
{
    public class ColorDialogWithOpacity : ColorDialog
    {
        /// <summary>
        /// Holds an alpha value from 0 to 255 (255 is opaque), not a percentage. It seeds the
        /// slider and is replaced by the slider's value on OK. A value outside 0..255 makes setting
        /// the slider's Value throw when the dialog is built.
        /// </summary>
        public int Opacity { get; set; } = 100;

        /// <summary>
        /// Assigned on each RunDialog call and read by UpdatePreview; they stay null until the
        /// first run builds the form.
        /// </summary>
        private TrackBar _trackBar;
        private Label _lblOpacity;
        private Panel _previewPanel;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        protected override bool RunDialog(IntPtr hwndOwner)
        {
            // The using block disposes the form and its child controls once ShowDialog returns, so
            // these fields then refer to disposed controls.
            using (Form form = new Form())
            {
                // Without a border there is no system caption, so the panel below serves as the
                // title bar and supplies the close button and dragging.
                form.FormBorderStyle = FormBorderStyle.None;
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(480, 280);
                form.MinimumSize = new Size(450, 250);
                form.BackColor = Color.FromArgb(156, 156, 156);

                Panel titleBar = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 35,
                    BackColor = Color.FromArgb(70, 70, 70)
                };

                Label lblTitle = new Label
                {
                    Text = "Выделение цветом",
                    Location = new Point(10, 8),
                    Size = new Size(200, 20),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold)
                };

                Button btnClose = new Button
                {
                    Text = "✖",
                    Location = new Point(form.Width - 35, 5),
                    Size = new Size(30, 25),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(212, 12, 12),
                    ForeColor = Color.White,
                    FlatAppearance = { BorderSize = 0 }
                };
                btnClose.Click += (s, e) =>
                {
                    form.DialogResult = DialogResult.Cancel;
                    form.Close();
                };

                titleBar.Controls.Add(lblTitle);
                titleBar.Controls.Add(btnClose);

                titleBar.MouseDown += (s, e) =>
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        // The panel holds mouse capture after the press; releasing it first lets
                        // the window act on the message sent next instead of the panel keeping the
                        // mouse.
                        ReleaseCapture();
                        SendMessage(form.Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
                    }
                };

                form.Controls.Add(titleBar);

                int yPos = 55;
                int margin = 20;

                Button btnSelectColor = new Button
                {
                    Text = "Выбрать цвет...",
                    Location = new Point(margin, yPos),
                    Size = new Size(150, 30),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(0, 120, 215),
                    ForeColor = Color.White,
                    FlatAppearance = { BorderSize = 0 }
                };
                btnSelectColor.Click += (s, e) =>
                {
                    // The picker opens on the current Color. On OK the choice is stored and the
                    // preview is repainted with the slider's current alpha; Cancel leaves both
                    // untouched.
                    using (var customDialog = new CustomColorDialog(this.Color))
                    {
                        if (customDialog.ShowDialog() == DialogResult.OK)
                        {
                            this.Color = customDialog.SelectedColor;
                            UpdatePreview();
                        }
                    }
                };
                form.Controls.Add(btnSelectColor);

                _previewPanel = new Panel
                {
                    Location = new Point(btnSelectColor.Right + 10, yPos),
                    Size = new Size(250, 50),
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = this.Color
                };
                form.Controls.Add(_previewPanel);

                yPos += 60;

                Label lblOpacityLabel = new Label
                {
                    Text = "Прозрачность:",
                    Location = new Point(margin, yPos),
                    Size = new Size(100, 25),
                    ForeColor = Color.White
                };
                form.Controls.Add(lblOpacityLabel);

                yPos += 30;

                // The range 0..255 matches the alpha argument of Color.FromArgb in UpdatePreview.
                // Only Scroll is handled, so the preview follows user drags and keys, not code
                // that sets Value.
                _trackBar = new TrackBar
                {
                    Location = new Point(margin, yPos),
                    Size = new Size(400, 45),
                    Minimum = 0,
                    Maximum = 255,
                    Value = this.Opacity,
                    TickFrequency = 25,
                    LargeChange = 25,
                    SmallChange = 5
                };
                _trackBar.Scroll += (s, e) => UpdatePreview();
                form.Controls.Add(_trackBar);

                _lblOpacity = new Label
                {
                    Text = this.Opacity.ToString(),
                    Location = new Point(_trackBar.Right + 10, yPos + 10),
                    Size = new Size(40, 25),
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(70, 70, 70),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                form.Controls.Add(_lblOpacity);

                yPos += 60;

                Button btnOK = new Button
                {
                    Text = "OK",
                    Size = new Size(90, 35),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(0, 120, 215),
                    ForeColor = Color.White,
                    FlatAppearance = { BorderSize = 0 },
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right
                };
                // Both buttons are placed from the client size, which equals the form size because
                // there is no border. For 480 x 280, OK starts at x = 480 - 90 - 100 = 290 and y =
                // 230.
                btnOK.Location = new Point(form.ClientSize.Width - btnOK.Width - 100, form.ClientSize.Height - 50);
                btnOK.Click += (s, e) =>
                {
                    // Opacity is written only here, so closing with Cancel or the ✖ button keeps
                    // the previous value.
                    this.Opacity = _trackBar.Value;
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                };
                form.Controls.Add(btnOK);

                Button btnCancel = new Button
                {
                    Text = "Отмена",
                    Size = new Size(90, 35),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(70, 70, 70),
                    ForeColor = Color.White,
                    FlatAppearance = { BorderSize = 0 },
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right
                };
                btnCancel.Location = new Point(form.ClientSize.Width - btnCancel.Width - 5, form.ClientSize.Height - 50);
                btnCancel.Click += (s, e) =>
                {
                    form.DialogResult = DialogResult.Cancel;
                    form.Close();
                };
                form.Controls.Add(btnCancel);

                // Brings the label and preview in line with the slider's starting value before the
                // form is shown.
                UpdatePreview();

                form.Resize += (sender, e) =>
                {
                    // Keeps the close button, OK/Cancel and the value label tied to the right or
                    // bottom edge, and stretches the slider and preview. At width 480 the slider
                    // is 480 - 80 = 400 wide.
                    btnClose.Location = new Point(form.ClientSize.Width - 35, 5);
                    btnOK.Location = new Point(form.ClientSize.Width - btnOK.Width - 160, form.ClientSize.Height - 50);
                    btnCancel.Location = new Point(form.ClientSize.Width - btnCancel.Width - 60, form.ClientSize.Height - 50);
                    _trackBar.Width = form.ClientSize.Width - 80;
                    _lblOpacity.Location = new Point(_trackBar.Right + 10, _lblOpacity.Top);
                    _previewPanel.Width = form.ClientSize.Width - (btnSelectColor.Right + 30);
                };

                // Blocks until a button sets DialogResult; the returned bool becomes the outer
                // dialog's OK or Cancel.
                return form.ShowDialog() == DialogResult.OK;
            }
        }

        /// <summary>
        /// Uses the slider value as the alpha of the current Color and shows the same number in the
        /// label; for example, 128 with red gives a half-transparent red. The null check makes this
        /// a no-op before the controls exist.
        /// </summary>
        private void UpdatePreview()
        {
            if (_previewPanel != null && _trackBar != null && _lblOpacity != null)
            {
                _previewPanel.BackColor = Color.FromArgb(_trackBar.Value, this.Color);
                _lblOpacity.Text = _trackBar.Value.ToString();
            }
        }
    }
}
