using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor.Forms
{
    public class CustomMessageBox : Form
    {
        public static DialogResult Show(string message, string title = "Информация", 
            MessageBoxButtons buttons = MessageBoxButtons.OK, 
            MessageBoxIcon icon = MessageBoxIcon.Information)
        {
            // The using block disposes the form as soon as ShowDialog returns the pressed button's
            // result; the header's close button yields Cancel.
            using (var form = new CustomMessageBox(message, title, buttons, icon))
            {
                return form.ShowDialog();
            }
        }

        private CustomMessageBox(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            InitializeComponent(message, title, buttons, icon);
        }

        /// <summary>
        /// Width is max(400, min(500, text width + 100), buttons width + 40); for example three
        /// buttons take 3*90 + 2*15 = 300, so 400 wins and they start at (400 - 300) / 2 = 50.
        /// Enter triggers the first button, while Escape maps to the last one only for OKCancel and
        /// YesNoCancel.
        /// </summary>
        private void InitializeComponent(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Padding = new Padding(0);

            // Панель заголовка
            var headerPanel = new Panel 
            { 
                Dock = DockStyle.Top, 
                Height = 40, 
                BackColor = Color.FromArgb(212, 12, 12) // Красный
            };

            var lblTitle = new Label 
            { 
                Text = title, 
                ForeColor = Color.White, 
                Font = new Font("Segoe UI", 12, FontStyle.Bold), 
                Location = new Point(10, 8), 
                AutoSize = true, 
                TextAlign = ContentAlignment.MiddleLeft
            };

            var btnClose = new Button 
            { 
                Text = "✖", 
                FlatStyle = FlatStyle.Flat, 
                BackColor = Color.Transparent, 
                ForeColor = Color.White, 
                Font = new Font("Segoe UI", 12, FontStyle.Bold), 
                Location = new Point(0, 0), 
                Size = new Size(40, 40),
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) => { Close(); };

            headerPanel.MouseDown += (s, e) => 
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, 0xA1, 0x2, 0);
                }
            };

            headerPanel.Controls.Add(lblTitle);
            headerPanel.Controls.Add(btnClose);

            // Иконка и сообщение
            var pictureBox = new PictureBox
            {
                Location = new Point(20, 60),
                Size = new Size(48, 48),
                Image = GetIconImage(icon),
                SizeMode = PictureBoxSizeMode.Zoom
            };

            var lblMessage = new Label
            {
                Text = message,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                AutoSize = true, // Включаем автоматический размер
                MaximumSize = new Size(400, 0), // Ограничиваем только максимальную ширину
                Location = new Point(80, 60),
                TextAlign = ContentAlignment.MiddleLeft
            };

            this.Controls.Add(headerPanel);
            this.Controls.Add(pictureBox);
            this.Controls.Add(lblMessage);

            // Панель кнопок
            var buttonPanel = new Panel
            {
                BackColor = Color.FromArgb(45, 45, 45),
                Dock = DockStyle.Bottom,
                Height = 70
            };

            int btnWidth = 90;
            int btnHeight = 35;
            int spacing = 15;

            Button[] btns = null;
            DialogResult[] results = null;
            string[] texts = null;

            switch (buttons)
            {
                case MessageBoxButtons.OK:
                    texts = new[] { "OK" };
                    results = new[] { DialogResult.OK };
                    break;
                case MessageBoxButtons.OKCancel:
                    texts = new[] { "OK", "Отмена" };
                    results = new[] { DialogResult.OK, DialogResult.Cancel };
                    break;
                case MessageBoxButtons.YesNo:
                    texts = new[] { "Да", "Нет" };
                    results = new[] { DialogResult.Yes, DialogResult.No };
                    break;
                case MessageBoxButtons.YesNoCancel:
                    texts = new[] { "Да", "Нет", "Отмена" };
                    results = new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                    break;
                default:
                    texts = new[] { "OK" };
                    results = new[] { DialogResult.OK };
                    break;
            }

            btns = new Button[texts.Length];
            
            // Рассчитываем ширину, необходимую для всех кнопок
            int totalButtonsWidth = texts.Length * btnWidth + (texts.Length - 1) * spacing;

            for (int i = 0; i < texts.Length; i++)
            {
                var btn = new Button
                {
                    Text = texts[i],
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(128, 128, 128),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9, FontStyle.Bold),
                    Size = new Size(btnWidth, btnHeight),
                    DialogResult = results[i],
                    FlatAppearance = { BorderSize = 0 }
                };

                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(212, 12, 12);
                btns[i] = btn;
            }

            // Центрируем кнопки в панели
            int left = (buttonPanel.Width - totalButtonsWidth) / 2;
            if (left < 10) left = 10; // Минимальный отступ

            for (int i = 0; i < btns.Length; i++)
            {
                btns[i].Location = new Point(left + i * (btnWidth + spacing), (buttonPanel.Height - btnHeight) / 2);
                buttonPanel.Controls.Add(btns[i]);
            }

            this.Controls.Add(buttonPanel);

            // Вычисляем высоту формы через более точный расчет
            using (Graphics g = this.CreateGraphics())
            {
                SizeF initialMessageSize = g.MeasureString(message, lblMessage.Font, 400);
                int messageHeight = (int)Math.Ceiling(initialMessageSize.Height);
                
                // Минимальная высота текста
                int minMessageHeight = 30;
                if (messageHeight < minMessageHeight) messageHeight = minMessageHeight;
                
                // Рассчитываем нужную ширину формы
                int maxMessageWidth = Math.Min(500, (int)initialMessageSize.Width + 100); // ширина + отступы
                int requiredWidth = Math.Max(Math.Max(400, maxMessageWidth), totalButtonsWidth + 40); 
                
                // Обновляем ширину панели кнопок и формы
                buttonPanel.Width = requiredWidth;
                this.Width = requiredWidth;
                
                // Обновляем позиции кнопок
                left = (buttonPanel.Width - totalButtonsWidth) / 2;
                if (left < 10) left = 10;
                
                for (int i = 0; i < btns.Length; i++)
                {
                    btns[i].Location = new Point(left + i * (btnWidth + spacing), (buttonPanel.Height - btnHeight) / 2);
                }
                
                // Рассчитываем общую высоту формы
                int iconBottom = pictureBox.Top + pictureBox.Height;
                int messageBottom = lblMessage.Top + messageHeight;
                int contentBottom = Math.Max(iconBottom, messageBottom) + 20;

                this.Height = headerPanel.Height + contentBottom + buttonPanel.Height + 5;
                
                // Устанавливаем минимальную высоту
                this.MinimumSize = new Size(400, this.Height);
            }

            // Позиционируем кнопку закрытия
            btnClose.Location = new Point(this.Width - btnClose.Width - 2 , 0);
            
            // Событие изменения размера формы
            this.Resize += (s, e) =>
            {
                btnClose.Location = new Point(this.Width - btnClose.Width - 2, 0);
                
                // Пересчитываем позиции кнопок при изменении размера формы
                totalButtonsWidth = btns.Length * btnWidth + (btns.Length - 1) * spacing;
                left = (buttonPanel.Width - totalButtonsWidth) / 2;
                if (left < 10) left = 10;
                
                for (int i = 0; i < btns.Length; i++)
                {
                    btns[i].Location = new Point(left + i * (btnWidth + spacing), (buttonPanel.Height - btnHeight) / 2);
                }
            };

            if (btns.Length > 0)
            {
                this.AcceptButton = btns[0];
                if (buttons == MessageBoxButtons.OKCancel || buttons == MessageBoxButtons.YesNoCancel)
                    this.CancelButton = btns[btns.Length - 1];
            }
        }

        /// <summary>
        /// Any other value, including None, falls back to the Information icon.
        /// </summary>
        private Image GetIconImage(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Error:
                    return SystemIcons.Error.ToBitmap();
                case MessageBoxIcon.Warning:
                    return SystemIcons.Warning.ToBitmap();
                case MessageBoxIcon.Question:
                    return SystemIcons.Question.ToBitmap();
                default:
                    return SystemIcons.Information.ToBitmap();
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
    }
}
