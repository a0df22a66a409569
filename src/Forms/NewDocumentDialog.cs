/*
 * Borderless dialog that collects page size, orientation and page count for a new PDF. The combo
 * box indices are cast straight to PageSize and PageOrientation on every selection change and
 * again on OK, while PageCount reads the spinner directly.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelsaTor.Services;

namespace PelsaTor.Forms
{
    public class NewDocumentDialog : Form
    {
        private ComboBox _cmbPageSize;
        private ComboBox _cmbOrientation;
        private NumericUpDown _numPages;
        private Button _btnOK;
        private Button _btnCancel;

        /// <summary>
        /// These two calls let a left-drag on the custom title bar move the window, since the
        /// borderless form has no native caption.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        public PageSize SelectedPageSize { get; private set; }
        public PageOrientation SelectedOrientation { get; private set; }
        public int PageCount => (int)_numPages.Value;

        public NewDocumentDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(480, 300);
            MinimumSize = new Size(300, 240);
            BackColor = Color.FromArgb(156, 156, 156);

            var titleBar = new Panel { Dock = DockStyle.Top, Height = 35, BackColor = Color.FromArgb(70, 70, 70) };
            var lblTitle = new Label 
            { 
                Text = "Новый PDF документ", 
                Location = new Point(10, 8), 
                Size = new Size(200, 20), 
                ForeColor = Color.White, 
                Font = new Font("Segoe UI", 10f, FontStyle.Bold) 
            };
            var btnClose = new Button 
            { 
                Text = "✖", 
                Location = new Point(Width - 35, 5), 
                Size = new Size(30, 25), 
                FlatStyle = FlatStyle.Flat, 
                BackColor = Color.FromArgb(212, 12, 12), 
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 } 
            };
            btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
            titleBar.Controls.Add(lblTitle);
            titleBar.Controls.Add(btnClose);
            titleBar.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero); } };
            Controls.Add(titleBar);

            int y = 55;
            int labelW = 120;
            int comboW = 150;
            int xOffset = 20;

            var lblSize = new Label 
            { 
                Text = "Размер страницы:", 
                Location = new Point(xOffset, y), 
                Size = new Size(labelW, 25), 
                ForeColor = Color.White 
            };
            _cmbPageSize = new ComboBox 
            { 
                Location = new Point(xOffset + labelW + 5, y), 
                Size = new Size(comboW, 25), 
                DropDownStyle = ComboBoxStyle.DropDownList, 
                BackColor = Color.White 
            };
            _cmbPageSize.Items.AddRange(new object[] { "A4", "A5", "Letter", "Legal" });
            _cmbPageSize.SelectedIndex = 0;
            Controls.Add(lblSize);
            Controls.Add(_cmbPageSize);
            y += 40;

            var lblOrientation = new Label 
            { 
                Text = "Ориентация:", 
                Location = new Point(xOffset, y), 
                Size = new Size(labelW, 25), 
                ForeColor = Color.White 
            };
            _cmbOrientation = new ComboBox 
            { 
                Location = new Point(xOffset + labelW + 5, y), 
                Size = new Size(comboW, 25), 
                DropDownStyle = ComboBoxStyle.DropDownList, 
                BackColor = Color.White 
            };
            _cmbOrientation.Items.AddRange(new object[] { "Книжная", "Альбомная" });
            _cmbOrientation.SelectedIndex = 0;
            Controls.Add(lblOrientation);
            Controls.Add(_cmbOrientation);
            y += 40;

            var lblPages = new Label 
            { 
                Text = "Количество страниц:", 
                Location = new Point(xOffset, y), 
                Size = new Size(labelW, 25), 
                ForeColor = Color.White 
            };
            _numPages = new NumericUpDown 
            { 
                Location = new Point(xOffset + labelW + 5, y), 
                Size = new Size(80, 25), 
                Minimum = 1, 
                Maximum = 100, 
                Value = 1, 
                BackColor = Color.White 
            };
            Controls.Add(lblPages);
            Controls.Add(_numPages);
            y += 50;

            _btnOK = new Button 
            { 
                Text = "Создать", 
                Size = new Size(90, 35), 
                FlatStyle = FlatStyle.Flat, 
                BackColor = Color.FromArgb(0, 120, 215), 
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 },
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            _btnOK.Click += (s, e) => { UpdateSelectedValues(); DialogResult = DialogResult.OK; Close(); };
            _btnCancel = new Button 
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
            Controls.Add(_btnOK);
            Controls.Add(_btnCancel);
            _btnOK.Location = new Point(ClientSize.Width - _btnOK.Width - 100, ClientSize.Height - 50);
            _btnCancel.Location = new Point(ClientSize.Width - _btnCancel.Width - 5, ClientSize.Height - 50);

            Resize += (sender, e) =>
            {
                btnClose.Location = new Point(ClientSize.Width - 35, 5);
                _btnOK.Location = new Point(ClientSize.Width - _btnOK.Width - 160, ClientSize.Height - 50);
                _btnCancel.Location = new Point(ClientSize.Width - _btnCancel.Width - 60, ClientSize.Height - 50);
            };
            _cmbPageSize.SelectedIndexChanged += (s, e) => UpdateSelectedValues();
            _cmbOrientation.SelectedIndexChanged += (s, e) => UpdateSelectedValues();
            UpdateSelectedValues();
        }

        /// <summary>
        /// Combo item order must match enum order, so selecting "Letter" at index 2 yields
        /// (PageSize)2.
        /// </summary>
        private void UpdateSelectedValues()
        {
            SelectedPageSize = (PageSize)_cmbPageSize.SelectedIndex;
            SelectedOrientation = (PageOrientation)_cmbOrientation.SelectedIndex;
        }
    }
}
