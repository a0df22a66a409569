/*
 * Builds and shows a borderless "About" window with its own dark title bar, a bottom bar and a
 * content area in between. ShowAboutDialog is the only entry point from outside: it creates the
 * dialog, shows it modally and disposes it when it returns. The constructor builds three docked
 * panels and wires the drag, close and link handlers. Controls that are not anchored are placed
 * once at construction and again on each resize. GetVersionString supplies the version text shown
 * in the content area.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PelsaTor.Properties;

namespace PelsaTor.Forms
{
    // Окно "О программе" без системных полей окна.
    public class AboutDialog : Form
    {
        /// <summary>
        /// Used both as the visible link text and as the target opened on click, so changing it
        /// changes both.
        /// </summary>
        private const string WebsiteUrl = "https://pdf-editor.example";

        /// <summary>
        /// ReleaseCapture and SendMessage work as a pair in the title bar's MouseDown handler to
        /// let the user drag the borderless window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The using block disposes the form and its controls as soon as the modal loop ends. With
        /// a null owner the dialog is shown without an explicit owner.
        /// </summary>
        public static void ShowAboutDialog(IWin32Window owner)
        {
            using (AboutDialog dialog = new AboutDialog())
            {
                if (owner != null)
                {
                    dialog.ShowDialog(owner);
                }
                else
                {
                    dialog.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Private, so outside code can get an instance only through ShowAboutDialog, which also
        /// guarantees disposal.
        /// </summary>
        private AboutDialog()
        {
            // вид окна
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Size = new Size(500, 420);
            MinimumSize = new Size(460, 380);

            // заголовок
            Panel titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            Label titleLabel = new Label
            {
                Text = "О программе",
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
            btnClose.Click += delegate { Close(); };

            titleBar.Controls.Add(titleLabel);
            titleBar.Controls.Add(btnClose);
            // Only clicks on the panel background start a drag. Clicks on titleLabel or btnClose
            // go to those controls and do not reach this handler.
            titleBar.MouseDown += delegate (object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    // Sends WM_NCLBUTTONDOWN with HTCAPTION, so Windows handles the press as a
                    // drag of the caption. ReleaseCapture comes first because the panel captured
                    // the mouse on MouseDown, and the move would not start while it holds it.
                    SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
                }
            };

            // нижняя панель
            Panel bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            Button btnOk = new Button
            {
                Text = "OK",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            btnOk.Click += delegate { Close(); };
            bottomPanel.Controls.Add(btnOk);

            // Keeps OK 15 px from the right edge. For a 500 px panel, X = 500 - 90 - 15 = 395. Y =
            // 10 centres the 30 px button in the 50 px bar.
            bottomPanel.Resize += delegate { btnOk.Location = new Point(bottomPanel.ClientSize.Width - btnOk.Width - 15, 10); };
            btnOk.Location = new Point(bottomPanel.ClientSize.Width - btnOk.Width - 15, 10);

            // содержимое
            Panel contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240)
            };

            // contentPanel still has its default width here because docking has not run, so this X
            // is only provisional; the logo is re-centred after docking and on every form resize.
            PictureBox logo = new PictureBox
            {
                Size = new Size(64, 64),
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point((contentPanel.Width - 64) / 2, 25)
            };
            try
            {
                // If the resource cannot be loaded, the exception is swallowed and the logo stays
                // empty, so the dialog still opens. The size argument makes Icon pick the image in
                // the resource closest to 64x64.
                logo.Image = new Icon(Resources.Valsalia_ico, new Size(64, 64)).ToBitmap();
            }
            catch
            {
            }

            Label appName = new Label
            {
                Text = "PelsaTor",
                ForeColor = Color.FromArgb(40, 40, 40),
                Font = new Font("Segoe UI", 20f, FontStyle.Bold),
                Location = new Point(0, 100),
                Size = new Size(contentPanel.Width, 38),
                TextAlign = ContentAlignment.MiddleCenter,
                Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right)
            };

            // The version is read once, when the dialog is built.
            Label versionLabel = new Label
            {
                Text = "Версия " + GetVersionString(),
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 10f),
                Location = new Point(0, 142),
                Size = new Size(contentPanel.Width, 25),
                TextAlign = ContentAlignment.MiddleCenter,
                Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right)
            };

            Label descLabel = new Label
            {
                Text = "Редактор PDF-документов с поддержкой аннотаций,\nформул, таблиц и работы с нейросетевыми моделями.",
                ForeColor = Color.FromArgb(60, 60, 60),
                Font = new Font("Segoe UI", 10f),
                Location = new Point(20, 185),
                Size = new Size(contentPanel.Width - 40, 50),
                TextAlign = ContentAlignment.MiddleCenter,
                Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right)
            };

            LinkLabel linkLabel = new LinkLabel
            {
                Text = WebsiteUrl,
                Font = new Font("Segoe UI", 10f),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(212, 12, 12),
                Location = new Point(0, 250),
                Size = new Size(contentPanel.Width, 25),
                TextAlign = ContentAlignment.MiddleCenter,
                Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right)
            };
            linkLabel.LinkClicked += delegate
            {
                // Any failure to open the link, such as no registered handler, is ignored
                // silently.
                try { System.Diagnostics.Process.Start(WebsiteUrl); } catch { }
            };

            LinkLabel noticesLabel = new LinkLabel
            {
                Text = "Лицензии сторонних библиотек",
                Font = new Font("Segoe UI", 9f),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(212, 12, 12),
                Location = new Point(0, 275),
                Size = new Size(contentPanel.Width, 22),
                TextAlign = ContentAlignment.MiddleCenter,
                Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right)
            };
            noticesLabel.LinkClicked += delegate
            {
                // Resolves the notices file next to the executing assembly rather than the working
                // directory, so it is found however the program was started.
                string baseDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string path = System.IO.Path.Combine(baseDir, "Resources", "THIRD-PARTY-NOTICES.txt");
                if (System.IO.File.Exists(path))
                {
                    // Failures to launch the viewer are swallowed. Only a missing file is
                    // reported, and that message includes the full path that was checked.
                    try { System.Diagnostics.Process.Start("notepad.exe", path); } catch { }
                }
                else
                {
                    CustomMessageBox.Show("Файл лицензий не найден: " + path, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            // The year comes from the local clock each time the dialog is built.
            Label copyrightLabel = new Label
            {
                Text = string.Format("© {0} LormeDex. Все права защищены.", DateTime.Now.Year),
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8f),
                Location = new Point(0, 300),
                Size = new Size(contentPanel.Width, 20),
                TextAlign = ContentAlignment.MiddleCenter,
                Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right)
            };

            contentPanel.Controls.Add(logo);
            contentPanel.Controls.Add(appName);
            contentPanel.Controls.Add(versionLabel);
            contentPanel.Controls.Add(descLabel);
            contentPanel.Controls.Add(linkLabel);
            contentPanel.Controls.Add(copyrightLabel);
            contentPanel.Controls.Add(noticesLabel);

            // WinForms docks in reverse z-order. Adding contentPanel first puts it at the front,
            // so it is docked last and fills only the space left by the bottom and title bars.
            // Changing this order would let the Fill panel cover the other bars.
            Controls.Add(contentPanel);
            Controls.Add(bottomPanel);
            Controls.Add(titleBar);

            // Neither btnClose nor the logo is anchored, so both are recomputed here. For a 500 px
            // client width: btnClose X = 500 - 35 = 465, and logo X = (500 - 64) / 2 = 218.
            Resize += delegate
            {
                btnClose.Location = new Point(titleBar.ClientSize.Width - 35, 5);
                logo.Location = new Point((contentPanel.ClientSize.Width - logo.Width) / 2, 25);
            };
            btnClose.Location = new Point(titleBar.ClientSize.Width - 35, 5);
            logo.Location = new Point((contentPanel.ClientSize.Width - logo.Width) / 2, 25);

            // Enter clicks OK and Esc clicks the title-bar close button. Both handlers just call
            // Close.
            AcceptButton = btnOk;
            CancelButton = btnClose;
        }

        private static string GetVersionString()
        {
            try
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                return version == null ? "1.0.0" : string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
            catch
            {
                return "1.0.0";
            }
        }
    }
}
