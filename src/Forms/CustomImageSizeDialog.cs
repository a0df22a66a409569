/*
 * Borderless dialog that asks for an image width and height, each kept within 10–500 by its spin
 * box, and returns them as floats once OK is pressed. A left-button press on the dark header
 * releases mouse capture and sends message 0xA1 with wParam 2, so Windows drags the window as
 * though its title bar were grabbed.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelsaTor.Forms
{
    public class CustomImageSizeDialog : Form
    {
        private NumericUpDown numWidth;
        private NumericUpDown numHeight;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Set only by the OK handler, so both stay 0 when the dialog is cancelled or closed.
        /// </summary>
        public float ImageWidth { get; private set; }
        public float ImageHeight { get; private set; }

        /// <summary>
        /// Defaults outside 10–500 make the NumericUpDown Value assignment throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public CustomImageSizeDialog(decimal defaultWidth = 100, decimal defaultHeight = 100)
        {
            InitializeComponent(defaultWidth, defaultHeight);
        }

        private void InitializeComponent(decimal defaultWidth, decimal defaultHeight)
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(350, 220);
            this.MinimumSize = new Size(480, 300);
            this.BackColor = Color.FromArgb(156, 156, 156);

            // Панель заголовка
            var headerPanel = new Panel 
            { 
                Dock = DockStyle.Top, 
                Height = 35, 
                BackColor = Color.FromArgb(70, 70, 70)
            };

            var lblTitle = new Label 
            { 
                Text = "Размер изображения", 
                Location = new Point(10, 8), 
                Size = new Size(200, 20), 
                ForeColor = Color.White, 
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };

            var btnClose = new Button 
            { 
                Text = "✖", 
                Location = new Point(this.Width - 35, 5), 
                Size = new Size(30, 25), 
                FlatStyle = FlatStyle.Flat, 
                BackColor = Color.FromArgb(212, 12, 12), 
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

            headerPanel.Controls.Add(lblTitle);
            headerPanel.Controls.Add(btnClose);
            headerPanel.MouseDown += (s, e) => {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
            };
            this.Controls.Add(headerPanel);

            int y = 55;
            int firstLabelX = 20;
            int labelWidth = 80;
            
            var lblWidth = new Label 
            { 
                Text = "Ширина (px):", 
                Location = new Point(firstLabelX, y), 
                Size = new Size(labelWidth, 25), 
                ForeColor = Color.White
            };
            
            numWidth = new NumericUpDown 
            { 
                Location = new Point(firstLabelX + labelWidth + 5, y), 
                Size = new Size(80, 25), 
                Minimum = 10, 
                Maximum = 500, 
                Value = defaultWidth,
                BackColor = Color.White
            };
            
            this.Controls.Add(lblWidth);
            this.Controls.Add(numWidth);
            
            y += 40;
            
            var lblHeight = new Label 
            { 
                Text = "Высота (px):", 
                Location = new Point(firstLabelX, y), 
                Size = new Size(labelWidth, 25), 
                ForeColor = Color.White
            };
            
            numHeight = new NumericUpDown 
            { 
                Location = new Point(firstLabelX + labelWidth + 5, y), 
                Size = new Size(80, 25), 
                Minimum = 10, 
                Maximum = 500, 
                Value = defaultHeight,
                BackColor = Color.White
            };
            
            this.Controls.Add(lblHeight);
            this.Controls.Add(numHeight);

            // Кнопки
            var btnOK = new Button 
            { 
                Text = "OK", 
                Size = new Size(90, 35), 
                FlatStyle = FlatStyle.Flat, 
                BackColor = Color.FromArgb(0, 120, 215), 
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 },
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };

            var btnCancel = new Button 
            { 
                Text = "Отмена", 
                Size = new Size(90, 35), 
                FlatStyle = FlatStyle.Flat, 
                BackColor = Color.FromArgb(70, 70, 70), 
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 },
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                DialogResult = DialogResult.Cancel
            };

            btnOK.Click += (s, e) =>
            {
                ImageWidth = (float)numWidth.Value;
                ImageHeight = (float)numHeight.Value;
                DialogResult = DialogResult.OK;
                Close();
            };

            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);

            // Добавляем отступ снизу для кнопок
            btnOK.Location = new Point(ClientSize.Width - btnOK.Width - 100, ClientSize.Height - 50);
            btnCancel.Location = new Point(ClientSize.Width - btnCancel.Width - 5, ClientSize.Height - 50);
            
            // Обработчик изменения размера
            this.Resize += (sender, e) =>
            {
                btnClose.Location = new Point(ClientSize.Width - 35, 5);
                btnOK.Location = new Point(ClientSize.Width - btnOK.Width - 160, ClientSize.Height - 50);
                btnCancel.Location = new Point(ClientSize.Width - btnCancel.Width - 60, ClientSize.Height - 50);
            };
        }
    }
}
