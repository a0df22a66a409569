/*
 * A WinForms side panel shows a thumbnail of the viewer's current page, lets the user step through
 * pages or jump to one, and inserts a new page after a chosen one. It subscribes to the viewer's
 * ThumbnailsChanged and PageChanged events, and its handlers re-read everything from the viewer
 * rather than caching it. RefreshThumbnail updates the image, page box, note count and Prev/Next
 * buttons, and UpdatePageList rebuilds the "after page" combo. Navigation keeps apart a page's
 * global index and its position in the list returned by GetPagesInOrder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PelsaTor.Forms;
using PelsaTor.Services;

namespace PelsaTor.Controls
{
    public class ThumbnailsPanel : Panel
    {
        private PdfViewer _pdfViewer;
        private PictureBox _thumbnailBox;
        private Panel _navigationPanel;
        private Button _btnPrev, _btnNext;
        private TextBox _txtPageNumber;
        private Button _btnGo;
        private GroupBox _grpThumbs;
        private GroupBox _grpThumbsAfter;

        private ComboBox _cmbAfter;
        private ComboBox _cmbOrientation;
        private Button _btnAddPage;

        private const int THUMB_WIDTH = 255;
        private const int THUMB_HEIGHT = 255;

        private Label _lblCommentCount;

        /// <summary>
        /// Subscriptions and initial filling happen only when a viewer is given; with null the
        /// controls stay empty until SetViewer supplies one.
        /// </summary>
        public ThumbnailsPanel(PdfViewer viewer)
        {
            _pdfViewer = viewer;
            InitializeComponent();

            if (_pdfViewer != null)
            {
                _pdfViewer.ThumbnailsChanged += PdfViewer_ThumbnailsChanged;
                _pdfViewer.PageChanged += PdfViewer_PageChanged;

                if (_pdfViewer.TotalPages > 0)
                {
                    RefreshThumbnail();
                    UpdatePageList();
                    if (_cmbAfter.Items.Count > 0) _cmbAfter.SelectedIndex = 0;
                }
                else
                {
                    _thumbnailBox.Image = null;
                    _cmbAfter.Items.Clear();
                }
            }
        }

        private void PdfViewer_ThumbnailsChanged(object sender, EventArgs e)
        {
            RefreshThumbnail();
            UpdatePageList();
        }

        /// <summary>
        /// The page argument is ignored, because RefreshThumbnail reads CurrentPage from the viewer
        /// itself.
        /// </summary>
        private void PdfViewer_PageChanged(object sender, int page)
        {
            RefreshThumbnail();
        }

        /// <summary>
        /// Controls are placed at fixed coordinates, with currentY collecting top offsets: the
        /// title sits at 10, the thumbnail group at 45, the add-page group at 45+355+10=410 and the
        /// add button at 410+95=505. AutoScroll is off, so anything below the panel's visible
        /// height cannot be scrolled into view.
        /// </summary>
        private void InitializeComponent()
        {
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Padding = new Padding(10);
            this.AutoScroll = false;


            int currentY = 10;
            var titleLabel = new Label
            {
                Text = "СТРАНИЦЫ ДОКУМЕНТА",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, currentY),
                Size = new Size(280, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(titleLabel);

            currentY += 35;

            _grpThumbs = new GroupBox
            {
                Text = "Миниатюра страницы",
                ForeColor = Color.White,
                Location = new Point(10, currentY),
                Size = new System.Drawing.Size(280, 355),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(_grpThumbs);


            _thumbnailBox = new PictureBox
            {
                Width = THUMB_WIDTH,
                Height = THUMB_HEIGHT,
                SizeMode = PictureBoxSizeMode.CenterImage,
                BackColor = Color.FromArgb(50, 50, 50),
                Cursor = Cursors.Hand,
                Location = new Point(12, 20)
            };
            _thumbnailBox.MouseClick += ThumbnailBox_MouseClick;
            _grpThumbs.Controls.Add(_thumbnailBox);

            _lblCommentCount = new Label
            {
                Location = new Point(12, 280),
                Size = new Size(256, 20),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                BackColor = Color.Transparent
            };
            _grpThumbs.Controls.Add(_lblCommentCount);

            _navigationPanel = new Panel
            {
                Location = new Point(12, 305),
                Size = new Size(256, 50),
                BackColor = Color.Transparent
            };

            _btnPrev = new IconButton
            {
                Location = new Point(0, 0),
                Size = new Size(40, 40),
                BackColor = Color.FromArgb(60, 60, 60),
                FlatAppearance = { BorderSize = 1, BorderColor = System.Drawing.Color.White },

                NormalImage = Properties.Resources.PrevIcon,
            };
            _btnPrev.Click += (s, e) => NavigateRelative(-1);

            _btnNext = new IconButton
            {
                Location = new Point(216, 0),
                Size = new Size(40, 40),
                BackColor = Color.FromArgb(60, 60, 60),
                FlatAppearance = { BorderSize = 1, BorderColor = System.Drawing.Color.White },

                NormalImage = Properties.Resources.NextIcon,
            };
            _btnNext.Click += (s, e) => NavigateRelative(1);

            _txtPageNumber = new TextBox
            {
                Location = new Point(48, 5),
                Size = new Size(60, 25),
                TextAlign = HorizontalAlignment.Center,
                MaxLength = 5,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            _txtPageNumber.KeyPress += (s, e) => {
                if (!char.IsDigit(e.KeyChar) && e.KeyChar != (char)Keys.Back)
                    e.Handled = true;
            };
            _txtPageNumber.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Return)
                    NavigateToInputPage();
            };

            _btnGo = new IconButton
            {
                Location = new Point(116, 0),
                Size = new Size(40, 40),
                BackColor = Color.FromArgb(60, 60, 60),
                FlatAppearance = { BorderSize = 1, BorderColor = System.Drawing.Color.White },

                NormalImage = Properties.Resources.Transition,
            };
            _btnGo.Click += (s, e) => NavigateToInputPage();

            _navigationPanel.Controls.Add(_btnPrev);
            _navigationPanel.Controls.Add(_txtPageNumber);
            _navigationPanel.Controls.Add(_btnGo);
            _navigationPanel.Controls.Add(_btnNext);
            _grpThumbs.Controls.Add(_navigationPanel);

            currentY += _grpThumbs.Height + 10;


            _grpThumbsAfter = new GroupBox
            {
                Text = "Добавить страницу",
                ForeColor = Color.White,
                Location = new Point(10, currentY),
                Size = new System.Drawing.Size(280, 85),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            Label lblAfter = new Label { Text = "После страницы:", ForeColor = Color.White, Location = new Point(10, 20), Size = new Size(110, 20), Font = new Font("Segoe UI", 9) };
            _grpThumbsAfter.Controls.Add(lblAfter);

            _cmbAfter = new ComboBox { Location = new Point(130, 20), Size = new Size(130, 25), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.White };
            _grpThumbsAfter.Controls.Add(_cmbAfter);

            Label lblOrient = new Label { Text = "Ориентация:", ForeColor = Color.White, Location = new Point(10, 50), Size = new Size(80, 20), Font = new Font("Segoe UI", 9) };
            _grpThumbsAfter.Controls.Add(lblOrient);

            _cmbOrientation = new ComboBox { Location = new Point(130, 50), Size = new Size(130, 25), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.White };
            _cmbOrientation.Items.AddRange(new object[] { "Книжная", "Альбомная" });
            _cmbOrientation.SelectedIndex = 0;
            _grpThumbsAfter.Controls.Add(_cmbOrientation);

            this.Controls.Add(_grpThumbsAfter);

            currentY += 95;


            _btnAddPage = new Button
            {
                Text = "Добавить",
                Location = new Point(10, currentY),
                Size = new Size(280, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 },
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            _btnAddPage.Click += BtnAddPage_Click;
            this.Controls.Add(_btnAddPage);
        }

        /// <summary>
        /// The typed number is a 1-based global page number, so "3" becomes index 2. The key filter
        /// lets only digits and Backspace through, but an empty box still fails TryParse and
        /// reaches the error message.
        /// </summary>
        private void NavigateToInputPage()
        {
            if (_pdfViewer == null) return;
            if (!int.TryParse(_txtPageNumber.Text, out int userIndex) || userIndex < 1)
            {
                CustomMessageBox.Show("Введите корректный номер страницы.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            int targetIndex = userIndex - 1;
            var activePages = _pdfViewer.GetPagesInOrder();

            if (activePages.Contains(targetIndex))
            {
                _pdfViewer.GoToPage(targetIndex);
            }
            else
            {
                // With no document, the page counts as not deleted and the "does not exist"
                // message is shown.
                bool isDeleted = _pdfViewer.GetDocument()?.IsPageDeleted(targetIndex) ?? false;
                if (isDeleted)
                {
                    if (CustomMessageBox.Show($"Страница {userIndex} в корзине. Восстановить и перейти?",
                        "Восстановление", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        var noteManager = _pdfViewer.GetNoteManager();
                        _pdfViewer.RestorePageFromHistory(targetIndex);
                        _pdfViewer.GoToPage(targetIndex);
                    }
                }
                else
                {
                    CustomMessageBox.Show($"Страница {userIndex} не существует.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// The method steps by position in the ordered list, not by global index. With order [0, 3,
        /// 1] and current page 3, delta +1 moves to global page 1. Nothing happens if the current
        /// page is not in the list or the step would leave it.
        /// </summary>
        private void NavigateRelative(int delta)
        {
            if (_pdfViewer == null) return;
            var activePages = _pdfViewer.GetPagesInOrder();
            if (activePages.Count == 0) return;

            int currentGlobalIdx = _pdfViewer.CurrentPage;
            int currentListPos = activePages.IndexOf(currentGlobalIdx);
            if (currentListPos < 0) return;

            int nextListPos = currentListPos + delta;
            if (nextListPos >= 0 && nextListPos < activePages.Count)
            {
                _pdfViewer.GoToPage(activePages[nextListPos]);
            }
        }

        private void ThumbnailBox_MouseClick(object sender, MouseEventArgs e)
        {
            // Правый клик открывает группы комментариев для ТЕКУЩЕЙ страницы
            if (e.Button == MouseButtons.Right && _pdfViewer != null)
            {
                int currentPage = _pdfViewer.CurrentPage;

                _pdfViewer.GetNoteManager().ShowCommentGroupsForm(currentPage);
            }
        }

        /// <summary>
        /// The page box shows the global number, not the list position. With three pages and the
        /// current one at position 2, Prev is enabled and Next is disabled.
        /// </summary>
        public void RefreshThumbnail()
        {
            if (_pdfViewer == null || _pdfViewer.TotalPages == 0)
            {
                _thumbnailBox.Image = null;
                _txtPageNumber.Text = "";
                return;
            }

            var pagesInOrder = _pdfViewer.GetPagesInOrder();
            int globalIndex = _pdfViewer.CurrentPage;
            int listPosition = pagesInOrder.IndexOf(globalIndex);

            _txtPageNumber.Text = (globalIndex + 1).ToString();
            _thumbnailBox.Image = _pdfViewer.GetThumbnailForPage(globalIndex);

            // If the note manager is missing, the count falls back to 0 and the label is cleared.
            int count = _pdfViewer?.GetNoteManager()?.GetTotalCommentsCount(globalIndex) ?? 0;
            _lblCommentCount.Text = count > 0 ? $"Заметок: {count}" : "";

            _btnPrev.Enabled = listPosition > 0;
            _btnNext.Enabled = listPosition < pagesInOrder.Count - 1;
        }

        /// <summary>
        /// The combo's selected index maps to a position in GetPagesInOrder, because UpdatePageList
        /// adds items in that same order. Orientation index 1 means Landscape, and anything else
        /// means Portrait.
        /// </summary>
        private void BtnAddPage_Click(object sender, EventArgs e)
        {
            if (_pdfViewer == null || _pdfViewer.TotalPages == 0) return;

            if (_cmbAfter.SelectedIndex < 0) return;

            var pagesInOrder = _pdfViewer.GetPagesInOrder();
            int afterPosition = _cmbAfter.SelectedIndex;
            int afterGlobalIndex = pagesInOrder[afterPosition];
            PageOrientation orientation = (_cmbOrientation.SelectedIndex == 1)
                ? PageOrientation.Landscape
                : PageOrientation.Portrait;

            _pdfViewer.AddNewPage(afterGlobalIndex, orientation);

            UpdatePageList();

            if (_cmbAfter.Items.Count > 0)
                _cmbAfter.SelectedIndex = 0;
        }

        /// <summary>
        /// The old viewer's handlers are removed first, so its events no longer update this panel
        /// after the switch.
        /// </summary>
        public void SetViewer(PdfViewer newViewer)
        {
            if (_pdfViewer != null)
            {
                _pdfViewer.ThumbnailsChanged -= PdfViewer_ThumbnailsChanged;
                _pdfViewer.PageChanged -= PdfViewer_PageChanged;
            }

            _pdfViewer = newViewer;

            if (_pdfViewer != null)
            {
                _pdfViewer.ThumbnailsChanged += PdfViewer_ThumbnailsChanged;
                _pdfViewer.PageChanged += PdfViewer_PageChanged;

                if (_pdfViewer.TotalPages > 0)
                {
                    RefreshThumbnail();
                    UpdatePageList();
                    if (_cmbAfter.Items.Count > 0) _cmbAfter.SelectedIndex = 0;
                }
                else
                {
                    _thumbnailBox.Image = null;
                    _cmbAfter.Items.Clear();
                }
            }
            else
            {
                _thumbnailBox.Image = null;
                _cmbAfter.Items.Clear();
            }
        }

        /// <summary>
        /// Labels show global numbers in list order, so a reordered document can read "Страница 1,
        /// Страница 4, Страница 2". Items.Clear resets SelectedIndex to -1, so a rebuild always
        /// ends with the first entry selected.
        /// </summary>
        private void UpdatePageList()
        {
            if (_pdfViewer == null || _pdfViewer.TotalPages == 0)
            {
                _cmbAfter.Items.Clear();
                return;
            }

            var pagesInOrder = _pdfViewer.GetPagesInOrder();
            _cmbAfter.Items.Clear();
            foreach (int globalIndex in pagesInOrder)
            {
                _cmbAfter.Items.Add($"Страница {globalIndex + 1}");
            }

            if (_cmbAfter.Items.Count > 0 && _cmbAfter.SelectedIndex == -1)
                _cmbAfter.SelectedIndex = 0;
        }
    }
}
