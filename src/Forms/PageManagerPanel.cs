/*
 * Shows a side panel for reordering, trashing, restoring and permanently deleting pages of the
 * document open in a PdfViewer, working through a PageManager built over that viewer's document.
 * Two owner-drawn lists are painted row by row from _activePages and _deletedPages, using pixel
 * scroll offsets that custom scroll bars and the mouse wheel drive. The active list shows pages in
 * display order and the other shows trashed pages. Clicks toggle checkbox and radio selections
 * held in fields, and the buttons act on those selections through PageManager or the document
 * metadata. Most actions end in LoadPages, which rereads both lists and clears every selection;
 * the tabs switch lists, and UpdateLayout restacks the controls for the chosen mode.
 */
using PelsaTor.Controls;
using PelsaTor.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelsaTor.Forms
{
    /// <summary>
    /// Page values held here are zero-based real page indices of the PDF; every label adds one when
    /// showing them, and the jump box subtracts one from what the user types.
    /// </summary>
    public class PageManagerPanel : UserControl
    {
        /// <summary>
        /// Owner-drawn list of active pages; its rows are painted in ActivePagesPanel_Paint and are
        /// not child controls.
        /// </summary>
        private PageManagerPanel.DoubleBufferedPanel _activePagesPanel;
        private PageManagerPanel.DoubleBufferedPanel _trashPanel;
        /// <summary>
        /// The scroll bars are children of this control, not of the group boxes, and
        /// UpdateScrollbars places them beside their panels.
        /// </summary>
        private CustomVScrollBar _activeScrollBar;
        private CustomVScrollBar _trashScrollBar;
        /// <summary>
        /// Replaced in SetViewer together with the viewer. Page moves go through it, except
        /// reordering, which writes the metadata page order directly.
        /// </summary>
        private PageManager _pageManager;
        private PdfViewer _pdfViewer;
        /// <summary>
        /// Real page indices in display order, rebuilt from PageManager by LoadPages; row i of the
        /// active list shows _activePages[i].
        /// </summary>
        private List<int> _activePages = new List<int>();
        private List<int> _deletedPages = new List<int>();
        /// <summary>
        /// Pages ticked in the active list, kept in the order they were ticked; BtnPreview_Click
        /// opens the first of them.
        /// </summary>
        private List<int> _selectedMoveRealPages = new List<int>();
        /// <summary>
        /// Page chosen with the radio button as the insertion point for a move; -1 means none, and
        /// at most one page is the target.
        /// </summary>
        private int _targetRealPage = -1;
        private List<int> _selectedTrashPages = new List<int>();
        /// <summary>
        /// Scroll positions in pixels from the top of each list. UpdateScrollbars and OnMouseWheel
        /// keep each one between 0 and the list height minus the panel height.
        /// </summary>
        private int _activeScrollOffset = 0;
        private int _trashScrollOffset = 0;
        /// <summary>
        /// Row height in pixels. Painting, hit-testing, the scroll range and the wheel step all
        /// derive from it.
        /// </summary>
        private const int ITEM_HEIGHT = 24;
        private const int CHECKBOX_SIZE = 16;
        /// <summary>
        /// The checkbox and the radio are 16 px squares inset 4 px from the row top and from the
        /// left or right edge. The click handlers rebuild the same rectangles, so drawing and
        /// hit-testing must change together.
        /// </summary>
        private const int CHECKBOX_MARGIN = 4;
        private Button _btnMoveSelected;
        private Button _btnToTrash;
        private Button _btnRestore;
        private TextBox _txtJumpToPage;
        private Button _btnJump;
        private Button _btnActiveTab;
        private Button _btnTrashTab;
        private GroupBox _activeGroup;
        private GroupBox _trashGroup;
        private Panel _jumpPanel;
        private Button _btnPreview;
        private Button _btnPermanentlyDelete;
        /// <summary>
        /// Lists permanently deleted pages and is shown only when there are any; UpdateLayout never
        /// moves it from y 550.
        /// </summary>
        private Label _lblPermanentlyDeletedInfo;
        /// <summary>
        /// Set while UpdateScrollbars assigns scroll bar values, so the ValueChanged handlers
        /// ignore those assignments and do not write them back into the offsets or repaint.
        /// </summary>
        private bool _isUpdatingActiveScroll = false;
        private bool _isUpdatingTrashScroll = false;
        /// <summary>
        /// Starts as Active, the enum's first value, which matches the tab colors and group
        /// visibility set in InitializeComponent.
        /// </summary>
        private PageManagerPanel.Mode _currentMode;

        /// <summary>
        /// ReleaseCapture and SendMessage are used only by the preview window's title panel.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Throws ArgumentNullException for a null viewer and InvalidOperationException for a
        /// viewer with no document. The calls run in a set order: InitializeComponent creates the
        /// panels and SetupCustomScrollbars reads their heights. UpdateLayout positions everything
        /// and calls UpdateScrollbars, which needs the bars, and LoadPages fills the lists.
        /// ValidateAllPages runs before anything reads the manager's page lists.
        /// </summary>
        public PageManagerPanel(PdfViewer viewer)
        {
            this._pdfViewer = viewer != null ? viewer : throw new ArgumentNullException("viewer");
            Models.PdfDocumentModel document = viewer.GetDocument();
            if (document == null)
                throw new InvalidOperationException("Документ не загружен.");
            this._pageManager = new PageManager(document);
            this._pageManager.ValidateAllPages();
            this.InitializeComponent();
            this.SetupCustomScrollbars();
            this.UpdateLayout();
            this.LoadPages();
            // Any PageManager change reloads both lists, which also clears every selection and
            // scroll offset.
            this._pageManager.PagesChanged += (s, e) => this.LoadPages();
            this._pageManager.PageOrderChanged += (s, e) =>
            {
                this._pdfViewer.NotifyThumbnailsChanged();
                this._pdfViewer.RenderCurrentPage();
            };
            // Keeps the jump box showing the viewer's current page as a one-based number, but
            // leaves it alone while the box has focus so the user's typing is not overwritten.
            this._pdfViewer.PageChanged += (EventHandler<int>)((s, page) =>
            {
                if (this._txtJumpToPage == null || this._txtJumpToPage.Focused)
                    return;
                this._txtJumpToPage.Text = (page + 1).ToString();
            });
        }

        /// <summary>
        /// Builds all child controls at fixed positions; UpdateLayout later moves the groups and
        /// buttons, so their positions here are only initial. The jump box takes digits and
        /// backspace from the keyboard, and text that does not parse to a number of at least 1 gets
        /// an error box. The jump handler turns the one-based entry into an index. An active page
        /// is shown directly, and a trashed page is restored and shown only after a Yes answer. Any
        /// other number is reported as absent.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Padding = new Padding(10);
            this.AutoScroll = false;
            this.BorderStyle = BorderStyle.None;

            Label lblTitle = new Label()
            {
                Text = "УПРАВЛЕНИЕ СТРАНИЦАМИ",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Location = new Point(10, 55),
                Size = new Size(280, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblTitle);

            this._jumpPanel = new Panel()
            {
                Location = new Point(10, 80),
                Size = new Size(280, 35),
                BackColor = Color.FromArgb(60, 60, 60)
            };

            Label lblGoTo = new Label()
            {
                Text = "Страница:",
                Location = new Point(5, 8),
                AutoSize = true,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12f, FontStyle.Italic)
            };

            this._txtJumpToPage = new TextBox()
            {
                Location = new Point(135, 10),
                Size = new Size(60, 45),
                TextAlign = HorizontalAlignment.Center,
                MaxLength = 5
            };
            this._txtJumpToPage.KeyPress += (s, ev) =>
            {
                if (!char.IsDigit(ev.KeyChar) && ev.KeyChar != '\b')
                    ev.Handled = true;
            };

            this._btnJump = new CustomButton()
            {
                Text = "Перейти",
                Location = new Point(205, 4),
                Size = new Size(75, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                BorderSize = 1,
                BorderColor = Color.White
            };
            this._btnJump.Click += (s, e) =>
            {
                if (this._pdfViewer == null)
                    return;
                int pageNumber;
                if (!int.TryParse(this._txtJumpToPage.Text, out pageNumber) || pageNumber < 1)
                {
                    CustomMessageBox.Show("Неверный номер страницы.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
                int pageIndex = pageNumber - 1;
                if (this._pageManager.GetPagesInOrder().Contains(pageIndex))
                {
                    this._pdfViewer.GoToPage(pageIndex);
                }
                else
                {
                    if (this._pageManager.IsPageDeleted(pageIndex))
                    {
                        if (CustomMessageBox.Show($"Страница {pageNumber} находится в корзине. Восстановить её и перейти?", "Восстановление страницы", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                            return;
                        this._pageManager.RestoreFromTrash(pageIndex);
                        this.LoadPages();
                        this._pdfViewer.NotifyThumbnailsChanged();
                        this._pdfViewer.GoToPage(pageIndex);
                        this._pdfViewer.RenderCurrentPage();
                    }
                    else
                        CustomMessageBox.Show($"Страница {pageNumber} не существует в документе.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            };
            this._jumpPanel.Controls.Add(lblGoTo);
            this._jumpPanel.Controls.Add(this._txtJumpToPage);
            this._jumpPanel.Controls.Add(this._btnJump);
            this.Controls.Add(this._jumpPanel);

            this._btnActiveTab = new CustomButton()
            {
                Text = "В документе",
                Size = new Size(135, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                BorderSize = 1,
                BorderColor = Color.White,
                Location = new Point(10, 125)
            };
            this._btnActiveTab.Click += (s, e) => this.SwitchMode(PageManagerPanel.Mode.Active);

            this._btnTrashTab = new CustomButton()
            {
                Text = "В корзине",
                Size = new Size(135, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                BorderSize = 1,
                BorderColor = Color.White,
                Location = new Point(155, 125)
            };
            this._btnTrashTab.Click += (s, e) => this.SwitchMode(PageManagerPanel.Mode.Trash);
            this.Controls.Add(this._btnActiveTab);
            this.Controls.Add(this._btnTrashTab);

            this._activeGroup = new GroupBox()
            {
                Text = "Активные страницы",
                ForeColor = Color.White,
                Location = new Point(10, 165),
                Size = new Size(280, 455),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Visible = true
            };

            this._activePagesPanel = new PageManagerPanel.DoubleBufferedPanel()
            {
                Location = new Point(5, 20),
                Size = new Size(250, 425),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            this._activePagesPanel.Paint += new PaintEventHandler(this.ActivePagesPanel_Paint);
            this._activePagesPanel.MouseClick += new MouseEventHandler(this.ActivePagesPanel_MouseClick);
            this._activeGroup.Controls.Add(this._activePagesPanel);
            this.Controls.Add(this._activeGroup);

            this._trashGroup = new GroupBox()
            {
                Text = "Корзина",
                ForeColor = Color.White,
                Location = new Point(10, 165),
                Size = new Size(280, 340),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Visible = false
            };
            this._trashPanel = new PageManagerPanel.DoubleBufferedPanel()
            {
                Location = new Point(5, 20),
                Size = new Size(250, 315),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            this._trashPanel.Paint += new PaintEventHandler(this.TrashPanel_Paint);
            this._trashPanel.MouseClick += new MouseEventHandler(this.TrashPanel_MouseClick);
            this._trashGroup.Controls.Add(this._trashPanel);
            this.Controls.Add(this._trashGroup);

            this._btnMoveSelected = new CustomButton()
            {
                Text = "Переставить",
                Size = new Size(137, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                BorderSize = 1,
                BorderColor = Color.White,
                Location = new Point(10, 495)
            };
            this._btnMoveSelected.Click += new EventHandler(this.BtnMoveSelected_Click);

            this._btnToTrash = new CustomButton()
            {
                Text = "В корзину",
                Size = new Size(137, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                BorderSize = 1,
                BorderColor = Color.White,
                Location = new Point(153, 495)
            };
            this._btnToTrash.Click += new EventHandler(this.BtnToTrash_Click);

            this._btnRestore = new CustomButton()
            {
                Text = "Восстановить",
                Size = new Size(137, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                BorderSize = 1,
                BorderColor = Color.White,
                Location = new Point(10, 495),
                Visible = false
            };
            this._btnRestore.Click += new EventHandler(this.BtnRestore_Click);

            this._btnPermanentlyDelete = new CustomButton()
            {
                Text = "Удалить",
                Size = new Size(137, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                BorderSize = 1,
                BorderColor = Color.White,
                Visible = false
            };
            this._btnPermanentlyDelete.Click += new EventHandler(this.BtnPermanentlyDelete_Click);

            this._btnPreview = new CustomButton()
            {
                Text = "Просмотреть",
                Size = new Size(280, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                BorderSize = 1,
                BorderColor = Color.White,
                Visible = false
            };
            this._btnPreview.Click += new EventHandler(this.BtnPreview_Click);

            this._lblPermanentlyDeletedInfo = new Label()
            {
                Text = "",
                AutoSize = true,
                ForeColor = Color.FromArgb(128, 128, 128),
                Font = new Font("Segoe UI", 8f, FontStyle.Italic),
                Location = new Point(10, 550),
                Visible = false
            };
            this._lblPermanentlyDeletedInfo.MaximumSize = new Size(260, 0);
            this.Controls.Add(this._lblPermanentlyDeletedInfo);

            this.Controls.Add(this._btnMoveSelected);
            this.Controls.Add(this._btnToTrash);
            this.Controls.Add(this._btnRestore);
            this.Controls.Add(this._btnPermanentlyDelete);
            this.Controls.Add(this._btnPreview);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Creates one bar per list with a 24 px small step and a large step equal to the panel
        /// height; UpdateScrollbars sets their ranges and positions later.
        /// </summary>
        private void SetupCustomScrollbars()
        {
            this._activeScrollBar = new CustomVScrollBar()
            {
                Width = 12,
                TrackColor = Color.FromArgb(240, 240, 240),
                ThumbColor = Color.FromArgb(160, 160, 160),
                ThumbHoverColor = Color.FromArgb(120, 120, 120),
                BorderColor = Color.FromArgb(180, 180, 180),
                SmallChange = ITEM_HEIGHT,
                LargeChange = this._activePagesPanel.Height
            };
            this._activeScrollBar.ValueChanged += new EventHandler(this.ActiveScroll_ValueChanged);
            this.Controls.Add(this._activeScrollBar);
            // Each bar lands inside its group box's bounds, for example at x 267 in a group
            // spanning 10 to 290, so it is brought in front of the group.
            this._activeScrollBar.BringToFront();

            this._trashScrollBar = new CustomVScrollBar()
            {
                Width = 12,
                TrackColor = Color.FromArgb(240, 240, 240),
                ThumbColor = Color.FromArgb(160, 160, 160),
                ThumbHoverColor = Color.FromArgb(120, 120, 120),
                BorderColor = Color.FromArgb(180, 180, 180),
                SmallChange = ITEM_HEIGHT,
                LargeChange = this._trashPanel.Height
            };
            this._trashScrollBar.ValueChanged += new EventHandler(this.TrashScroll_ValueChanged);
            this.Controls.Add(this._trashScrollBar);
            this._trashScrollBar.BringToFront();
        }

        /// <summary>
        /// Stacks controls from the top: the jump panel at 80, the tabs at 125, the visible group
        /// at 165, the two action buttons 10 px under the group, and the preview button 40 px below
        /// those. In Active mode the 455 px group puts the buttons at 630 and the preview at 670,
        /// so the minimum height is 670 + 30 + 5 + 10 = 715. In Trash mode the 340 px group gives
        /// buttons at 515 and a minimum of 600. It ends with UpdateScrollbars because the bars
        /// follow the visible panel.
        /// </summary>
        private void UpdateLayout()
        {
            int jumpTop = 80;
            this._jumpPanel.Location = new Point(10, jumpTop);
            this._jumpPanel.Visible = true;
            int tabsTop = jumpTop + 45;
            this._btnActiveTab.Location = new Point(10, tabsTop);
            this._btnTrashTab.Location = new Point(155, tabsTop);
            int top = tabsTop + 40;
            if (this._currentMode == PageManagerPanel.Mode.Active)
            {
                this._activeGroup.Location = new Point(10, top);
                this._activeGroup.Visible = true;
                this._trashGroup.Visible = false;
                top += this._activeGroup.Height + 10;
            }
            else
            {
                this._trashGroup.Location = new Point(10, top);
                this._trashGroup.Visible = true;
                this._activeGroup.Visible = false;
                top += this._trashGroup.Height + 10;
            }
            if (this._currentMode == PageManagerPanel.Mode.Active)
            {
                this._btnMoveSelected.Location = new Point(10, top);
                this._btnToTrash.Location = new Point(153, top);
                this._btnMoveSelected.Visible = true;
                this._btnToTrash.Visible = true;
                this._btnRestore.Visible = false;
                this._btnPermanentlyDelete.Visible = false;
                int y = top + 40;
                this._btnPreview.Location = new Point(10, y);
                this._btnPreview.Visible = this._selectedMoveRealPages.Count > 0 || this._targetRealPage != -1;
                top = y + this._btnPreview.Height + 5;
            }
            else
            {
                this._btnMoveSelected.Visible = false;
                this._btnToTrash.Visible = false;
                this._btnRestore.Location = new Point(10, top);
                this._btnPermanentlyDelete.Location = new Point(153, top);
                this._btnRestore.Visible = true;
                this._btnPermanentlyDelete.Visible = true;
                int y = top + 40;
                this._btnPreview.Location = new Point(10, y);
                this._btnPreview.Visible = false;
                top = y + this._btnPreview.Height + 5;
            }
            this.MinimumSize = new Size(300, top + 10);
            this.UpdateScrollbars();
        }

        /// <summary>
        /// Does nothing when the mode is unchanged. Otherwise it swaps the highlighted tab color,
        /// lays out for the new mode and drops every selection in both lists, so no selection
        /// carries over between tabs. UpdateButtons then sets the button states for the new mode.
        /// </summary>
        private void SwitchMode(PageManagerPanel.Mode newMode)
        {
            if (this._currentMode == newMode) return;
            this._currentMode = newMode;
            this._selectedMoveRealPages.Clear();
            this._targetRealPage = -1;
            if (newMode == PageManagerPanel.Mode.Active)
            {
                this._btnActiveTab.BackColor = Color.FromArgb(212, 12, 12);
                this._btnTrashTab.BackColor = Color.FromArgb(70, 70, 70);
            }
            else
            {
                this._btnActiveTab.BackColor = Color.FromArgb(70, 70, 70);
                this._btnTrashTab.BackColor = Color.FromArgb(212, 12, 12);
            }
            this.UpdateLayout();
            this._activePagesPanel.Invalidate();
            this._trashPanel.Invalidate();
            this._selectedMoveRealPages.Clear();
            this._targetRealPage = -1;
            this._selectedTrashPages.Clear();
            this.UpdateButtons();
        }

        /// <summary>
        /// Returns early until both list panels exist. For each list the range is the content
        /// height minus the panel height, floored at 0: 30 active pages give 720 px, and a 425 px
        /// panel leaves a maximum of 295. A bar shows only when its list overflows and its mode is
        /// current. An offset beyond the new maximum, as after a list shrinks, is pulled back to
        /// it.
        /// </summary>
        private void UpdateScrollbars()
        {
            if (this._activePagesPanel == null || this._trashPanel == null)
                return;

            // Обновление полосы прокрутки для активных страниц
            int totalActiveHeight = this._activePages.Count * ITEM_HEIGHT;
            int activePanelHeight = this._activePagesPanel.Height;
            int maxActiveValue = Math.Max(0, totalActiveHeight - activePanelHeight);

            this._isUpdatingActiveScroll = true;

            this._activeScrollBar.Maximum = maxActiveValue;
            this._activeScrollBar.LargeChange = activePanelHeight;
            this._activeScrollBar.SmallChange = ITEM_HEIGHT;
            this._activeScrollBar.Visible = maxActiveValue > 0 && this._currentMode == PageManagerPanel.Mode.Active;

            // Устанавливаем полосу прокрутки рядом с панелью (экранные координаты → клиентские)
            Point activePanelScreen = _activePagesPanel.Parent.PointToScreen(_activePagesPanel.Location);
            // The panel's location is relative to its group box, so it is taken to screen
            // coordinates and back into this control's; the bar then sits 2 px right of the panel
            // at the same top and height.
            Point activePanelClient = this.PointToClient(activePanelScreen);
            _activeScrollBar.Location = new Point(activePanelClient.X + _activePagesPanel.Width + 2, activePanelClient.Y);
            _activeScrollBar.Height = _activePagesPanel.Height;

            int activeValue = Math.Min(_activeScrollOffset, maxActiveValue);
            if (_activeScrollOffset > maxActiveValue)
                _activeScrollOffset = maxActiveValue;
            this._activeScrollBar.Value = activeValue;

            this._isUpdatingActiveScroll = false;

            // Обновление полосы прокрутки для корзины
            int totalTrashHeight = this._deletedPages.Count * ITEM_HEIGHT;
            int trashPanelHeight = this._trashPanel.Height;
            int maxTrashValue = Math.Max(0, totalTrashHeight - trashPanelHeight);

            this._isUpdatingTrashScroll = true;

            this._trashScrollBar.Maximum = maxTrashValue;
            this._trashScrollBar.LargeChange = trashPanelHeight;
            this._trashScrollBar.SmallChange = ITEM_HEIGHT;
            this._trashScrollBar.Visible = maxTrashValue > 0 && this._currentMode == PageManagerPanel.Mode.Trash;

            Point trashPanelScreen = _trashPanel.Parent.PointToScreen(_trashPanel.Location);
            Point trashPanelClient = this.PointToClient(trashPanelScreen);
            _trashScrollBar.Location = new Point(trashPanelClient.X + _trashPanel.Width + 2, trashPanelClient.Y);
            _trashScrollBar.Height = _trashPanel.Height;

            int trashValue = Math.Min(_trashScrollOffset, maxTrashValue);
            if (_trashScrollOffset > maxTrashValue)
                _trashScrollOffset = maxTrashValue;
            this._trashScrollBar.Value = trashValue;

            this._isUpdatingTrashScroll = false;
        }

        /// <summary>
        /// Skips values set by UpdateScrollbars; any other bar movement becomes the new offset and
        /// repaints the list.
        /// </summary>
        private void ActiveScroll_ValueChanged(object sender, EventArgs e)
        {
            if (this._isUpdatingActiveScroll) return;
            this._activeScrollOffset = this._activeScrollBar.Value;
            this._activePagesPanel.Invalidate();
        }

        private void TrashScroll_ValueChanged(object sender, EventArgs e)
        {
            if (this._isUpdatingTrashScroll) return;
            this._trashScrollOffset = this._trashScrollBar.Value;
            this._trashPanel.Invalidate();
        }

        /// <summary>
        /// Wheel events are handled for the whole control: the pointer is tested against each list
        /// panel, and only a list whose bar is visible is scrolled. Each notch moves one 24 px row,
        /// up for a positive Delta and down otherwise, clamped to 0..Maximum. A pointer outside
        /// both lists, or over a list that does not overflow, passes the event to the base class.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            Point activePanelScreen = _activePagesPanel.Parent.PointToScreen(_activePagesPanel.Location);
            Point activePanelClient = this.PointToClient(activePanelScreen);
            // Wheel coordinates are in this control's space, so the panel bounds are converted the
            // same way as in UpdateScrollbars before the test.
            Rectangle activePanelRect = new Rectangle(activePanelClient, _activePagesPanel.Size);

            if (_activeScrollBar.Visible && activePanelRect.Contains(e.Location))
            {
                // Прокрутка для активных страниц
                int wheelAmount = (e.Delta > 0 ? -1 : 1) * ITEM_HEIGHT;
                int newScrollValue = _activeScrollOffset + wheelAmount;
                newScrollValue = Math.Max(0, Math.Min(newScrollValue, _activeScrollBar.Maximum));

                _activeScrollOffset = newScrollValue;
                _activeScrollBar.Value = newScrollValue;
                _activePagesPanel.Invalidate();
                return;
            }

            Point trashPanelScreen = _trashPanel.Parent.PointToScreen(_trashPanel.Location);
            Point trashPanelClient = this.PointToClient(trashPanelScreen);
            Rectangle trashPanelRect = new Rectangle(trashPanelClient, _trashPanel.Size);

            if (_trashScrollBar.Visible && trashPanelRect.Contains(e.Location))
            {
                // Прокрутка для корзины
                int wheelAmount = (e.Delta > 0 ? -1 : 1) * ITEM_HEIGHT;
                int newScrollValue = _trashScrollOffset + wheelAmount;
                newScrollValue = Math.Max(0, Math.Min(newScrollValue, _trashScrollBar.Maximum));

                _trashScrollOffset = newScrollValue;
                _trashScrollBar.Value = newScrollValue;
                _trashPanel.Invalidate();
                return;
            }

            // Передаём событие родителю для общей прокрутки
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Draws only rows that can be visible. With offset 50 and a 425 px panel, the first row is
        /// 50 / 24 = 2, drawn at 48 - 50 = -2 so its top is clipped. The last row is 2 + 17 + 1 =
        /// 20, or the final page if there are fewer. An empty list gives a last row of -1, so
        /// nothing is drawn.
        /// </summary>
        private void ActivePagesPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
            int firstRow = Math.Max(0, this._activeScrollOffset / ITEM_HEIGHT);
            int lastRow = Math.Min(this._activePages.Count - 1, firstRow + this._activePagesPanel.Height / ITEM_HEIGHT + 1);
            for (int index = firstRow; index <= lastRow; ++index)
            {
                int activePage = this._activePages[index];
                int top = index * ITEM_HEIGHT - this._activeScrollOffset;
                Rectangle rect = new Rectangle(0, top, this._activePagesPanel.Width, ITEM_HEIGHT);
                bool isMoveSelected = this._selectedMoveRealPages.Contains(activePage);
                bool isTarget = this._targetRealPage == activePage;
                Color rowColor = Color.White;
                // A page can be both ticked and the target; the green target color then wins over
                // the blue.
                if (isTarget)
                    rowColor = Color.LightGreen;
                else if (isMoveSelected)
                    rowColor = Color.LightBlue;
                using (SolidBrush solidBrush = new SolidBrush(rowColor))
                    graphics.FillRectangle(solidBrush, rect);
                int x1 = CHECKBOX_MARGIN;
                int y1 = top + CHECKBOX_MARGIN;
                Rectangle checkBoxRect = new Rectangle(x1, y1, CHECKBOX_SIZE, CHECKBOX_SIZE);
                ControlPaint.DrawCheckBox(graphics, checkBoxRect, isMoveSelected ? ButtonState.Checked : ButtonState.Normal);
                int x2 = this._activePagesPanel.Width - CHECKBOX_SIZE - CHECKBOX_MARGIN;
                Rectangle radioRect = new Rectangle(x2, y1, CHECKBOX_SIZE, CHECKBOX_SIZE);
                ControlPaint.DrawRadioButton(graphics, radioRect, isTarget ? ButtonState.Checked : ButtonState.Normal);
                string label = $"Страница {activePage + 1}";
                // The text starts right of the checkbox and stops 24 px from the right edge,
                // leaving the radio's 16 px plus its 4 px margins. It is trimmed with an ellipsis
                // on a single line.
                Rectangle layoutRectangle = new Rectangle(x1 + CHECKBOX_SIZE + CHECKBOX_MARGIN, top + 2, this._activePagesPanel.Width - (x1 + CHECKBOX_SIZE + CHECKBOX_MARGIN) - 24, 20);
                using (SolidBrush solidBrush = new SolidBrush(SystemColors.ControlText))
                {
                    StringFormat format = new StringFormat()
                    {
                        Trimming = StringTrimming.EllipsisCharacter,
                        FormatFlags = StringFormatFlags.NoWrap
                    };
                    using (format)
                        graphics.DrawString(label, this.Font, solidBrush, layoutRectangle, format);
                }
            }
        }

        /// <summary>
        /// Maps a click to a row by adding the scroll offset and dividing by 24, so y 10 at offset
        /// 50 lands on row 2; clicks below the last row are ignored. The checkbox and radio
        /// rectangles repeat the paint geometry, and clicks elsewhere on the row do nothing. A
        /// checkbox click toggles the page in the move selection.
        /// </summary>
        private void ActivePagesPanel_MouseClick(object sender, MouseEventArgs e)
        {
            int index = (e.Y + this._activeScrollOffset) / ITEM_HEIGHT;
            if (index < 0 || index >= this._activePages.Count)
                return;
            int activePage = this._activePages[index];
            int boxTop = index * ITEM_HEIGHT - this._activeScrollOffset + CHECKBOX_MARGIN;
            Rectangle checkBoxRect = new Rectangle(CHECKBOX_MARGIN, boxTop, CHECKBOX_SIZE, CHECKBOX_SIZE);
            Rectangle radioRect = new Rectangle(this._activePagesPanel.Width - CHECKBOX_SIZE - CHECKBOX_MARGIN, boxTop, CHECKBOX_SIZE, CHECKBOX_SIZE);
            if (checkBoxRect.Contains(e.Location))
            {
                if (this._selectedMoveRealPages.Contains(activePage))
                    this._selectedMoveRealPages.Remove(activePage);
                else
                    this._selectedMoveRealPages.Add(activePage);
                this._activePagesPanel.Invalidate();
                this.UpdateButtons();
            }
            else
            {
                if (!radioRect.Contains(e.Location))
                    return;
                // Clicking the current target clears it; clicking another page's radio makes that
                // page the only target.
                this._targetRealPage = this._targetRealPage == activePage ? -1 : activePage;
                this._activePagesPanel.Invalidate();
                this.UpdateButtons();
            }
        }

        /// <summary>
        /// Uses the same visible-row drawing as the active list, over _deletedPages and
        /// _trashScrollOffset, with only a checkbox and text reaching to 4 px from the right edge.
        /// </summary>
        private void TrashPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
            int firstRow = Math.Max(0, this._trashScrollOffset / ITEM_HEIGHT);
            int lastRow = Math.Min(this._deletedPages.Count - 1, firstRow + this._trashPanel.Height / ITEM_HEIGHT + 1);
            for (int index = firstRow; index <= lastRow; ++index)
            {
                int deletedPage = this._deletedPages[index];
                int top = index * ITEM_HEIGHT - this._trashScrollOffset;
                Rectangle rect = new Rectangle(0, top, this._trashPanel.Width, ITEM_HEIGHT);
                bool isSelected = this._selectedTrashPages.Contains(deletedPage);
                using (SolidBrush solidBrush = new SolidBrush(isSelected ? Color.LightBlue : Color.White))
                    graphics.FillRectangle(solidBrush, rect);
                int x = CHECKBOX_MARGIN;
                int y = top + CHECKBOX_MARGIN;
                Rectangle checkBoxRect = new Rectangle(x, y, CHECKBOX_SIZE, CHECKBOX_SIZE);
                ControlPaint.DrawCheckBox(graphics, checkBoxRect, isSelected ? ButtonState.Checked : ButtonState.Normal);
                string label = $"Страница {deletedPage + 1}";
                Rectangle layoutRectangle = new Rectangle(x + CHECKBOX_SIZE + CHECKBOX_MARGIN, top + 2, this._trashPanel.Width - (x + CHECKBOX_SIZE + CHECKBOX_MARGIN) - CHECKBOX_MARGIN, 20);
                using (SolidBrush solidBrush = new SolidBrush(SystemColors.ControlText))
                {
                    StringFormat format = new StringFormat()
                    {
                        Trimming = StringTrimming.EllipsisCharacter,
                        FormatFlags = StringFormatFlags.NoWrap
                    };
                    using (format)
                        graphics.DrawString(label, this.Font, solidBrush, layoutRectangle, format);
                }
            }
        }

        /// <summary>
        /// Uses the same row mapping as the active list; only a click on the checkbox counts,
        /// adding or removing the page from the trash selection.
        /// </summary>
        private void TrashPanel_MouseClick(object sender, MouseEventArgs e)
        {
            int index = (e.Y + this._trashScrollOffset) / ITEM_HEIGHT;
            if (index < 0 || index >= this._deletedPages.Count)
                return;
            int deletedPage = this._deletedPages[index];
            int boxTop = index * ITEM_HEIGHT - this._trashScrollOffset + CHECKBOX_MARGIN;
            Rectangle checkBoxRect = new Rectangle(CHECKBOX_MARGIN, boxTop, CHECKBOX_SIZE, CHECKBOX_SIZE);
            if (!checkBoxRect.Contains(e.Location))
                return;
            if (this._selectedTrashPages.Contains(deletedPage))
                this._selectedTrashPages.Remove(deletedPage);
            else
                this._selectedTrashPages.Add(deletedPage);
            this._trashPanel.Invalidate();
            this.UpdateButtons();
        }

        /// <summary>
        /// Requires ticked pages and a target that is not itself ticked. A ticked target would be
        /// missing from the shortened order.
        /// </summary>
        private void BtnMoveSelected_Click(object sender, EventArgs e)
        {
            if (this._selectedMoveRealPages.Count == 0 || this._targetRealPage == -1)
            {
                CustomMessageBox.Show("Выберите страницы для перемещения и целевую страницу.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else if (this._selectedMoveRealPages.Contains(this._targetRealPage))
            {
                CustomMessageBox.Show("Целевая страница не может быть в списке перемещаемых.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            else
            {
                // The order is rebuilt without the moved pages first, so the target's index is
                // taken in the shortened newOrder. The block then lands directly after the target,
                // whether it came from above or below.
                List<int> newOrder = this._activePages.Where(p => !this._selectedMoveRealPages.Contains(p)).ToList();
                int index = newOrder.IndexOf(this._targetRealPage);
                // The target is also looked up in the current active newOrder, which can differ from
                // the displayed selection after a reload.
                if (index == -1)
                {
                    CustomMessageBox.Show("Целевая страница не найдена.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                else
                {
                    // Moved pages are sorted by their current display position, so they keep their
                    // relative order whatever order they were ticked in.
                    List<int> movedPages = this._selectedMoveRealPages.OrderBy(p => this._activePages.IndexOf(p)).ToList();
                    // For example, active 0,1,2,3,4 with 1 and 2 moved after 4: the shortened newOrder
                    // 0,3,4 gives index 2, and inserting at 3 yields 0,3,4,1,2.
                    newOrder.InsertRange(index + 1, movedPages);
                    this._activePages = newOrder;
                    Models.PdfDocumentModel document = this._pdfViewer.GetDocument();
                    if (document != null)
                    {
                        // The new order is stored in the document metadata and saved to the
                        // document's file path, and PageManager is notified. LoadPages afterwards
                        // reads the order back from PageManager.
                        document.Metadata.PageOrder = newOrder;
                        document.Metadata.Save(document.FilePath);
                        this._pageManager.NotifyPagesUpdated();
                    }
                    this._selectedMoveRealPages.Clear();
                    this._targetRealPage = -1;
                    this.LoadPages();
                    this._pdfViewer.NotifyThumbnailsChanged();
                    this._pdfViewer.RenderCurrentPage();
                }
            }
        }

        /// <summary>
        /// After a Yes confirmation, trashes each ticked page, then reloads the lists and refreshes
        /// the viewer's thumbnails and current page. If the viewer was on a page that is now
        /// trashed, LoadPages moves it to the first active page.
        /// </summary>
        private void BtnToTrash_Click(object sender, EventArgs e)
        {
            if (this._selectedMoveRealPages.Count == 0)
                CustomMessageBox.Show("Выберите страницы для перемещения в корзину.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            else if (CustomMessageBox.Show($"Переместить {this._selectedMoveRealPages.Count} страниц в корзину?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
            }
            else
            {
                // Pages go to the trash starting from the one lowest in the displayed list and
                // working upward.
                foreach (int page in this._selectedMoveRealPages.OrderByDescending(p => this._activePages.IndexOf(p)).ToList())
                    this._pageManager.MoveToTrash(page);
                this._selectedMoveRealPages.Clear();
                this._targetRealPage = -1;
                this.LoadPages();
                this._pdfViewer.NotifyThumbnailsChanged();
                this._pdfViewer.RenderCurrentPage();
                this._pdfViewer.Refresh();
            }
        }

        /// <summary>
        /// Restores the ticked trash pages in descending page-number order without asking for
        /// confirmation, then reloads and refreshes the viewer.
        /// </summary>
        private void BtnRestore_Click(object sender, EventArgs e)
        {
            if (this._selectedTrashPages.Count == 0)
            {
                CustomMessageBox.Show("Выберите страницы для восстановления.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                foreach (int page in this._selectedTrashPages.OrderByDescending(p => p).ToList())
                    this._pageManager.RestoreFromTrash(page);
                this._selectedTrashPages.Clear();
                this.LoadPages();
                this._pdfViewer.NotifyThumbnailsChanged();
                this._pdfViewer.RenderCurrentPage();
                this._pdfViewer.Refresh();
            }
        }

        /// <summary>
        /// Opens a separate, non-modal, borderless window showing the first ticked page at the same
        /// real page index. Reports an error when the physical PDF path is empty or the file is
        /// missing. Zoom steps by 0.1, and zooming out stops at 0.2.
        /// </summary>
        private void BtnPreview_Click(object sender, EventArgs e)
        {
            if (this._selectedMoveRealPages.Count == 0)
                return;
            // First is the earliest-ticked page that is still ticked, because later ticks are
            // appended to the list.
            int pageIndex = this._selectedMoveRealPages.First();
            string physicalPdfPath = this._pdfViewer.GetPhysicalPdfPath();
            if (string.IsNullOrEmpty(physicalPdfPath) || !File.Exists(physicalPdfPath))
            {
                CustomMessageBox.Show("Не удалось найти PDF-файл документа.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            else
            {
                Form form = new Form()
                {
                    FormBorderStyle = FormBorderStyle.None,
                    Size = new Size(860, 700),
                    BackColor = Color.FromArgb(60, 60, 60),
                    StartPosition = FormStartPosition.CenterScreen,
                    Text = $"Просмотр страницы {pageIndex + 1}"
                };
                Panel panel1 = new Panel()
                {
                    Dock = DockStyle.Top,
                    Height = 35,
                    BackColor = Color.FromArgb(70, 70, 70)
                };
                Label label = new Label()
                {
                    Text = $"Просмотр страницы {pageIndex + 1}",
                    Location = new Point(10, 8),
                    Size = new Size(200, 20),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold)
                };
                Button btnClose = new Button()
                {
                    Text = "✖",
                    Location = new Point(form.Width - 35, 5),
                    Size = new Size(30, 25),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(212, 12, 12),
                    ForeColor = Color.White,
                    FlatAppearance = { BorderSize = 0 }
                };
                btnClose.Click += new EventHandler((s, ev) => form.Close());
                panel1.Controls.Add(label);
                panel1.Controls.Add(btnClose);
                // A left press on the title panel releases mouse capture and sends a message to
                // the preview form's handle; other buttons are ignored.
                panel1.MouseDown += (s, ev) =>
                {
                    if (ev.Button != MouseButtons.Left)
                        return;
                    PageManagerPanel.ReleaseCapture();
                    PageManagerPanel.SendMessage(form.Handle, 161, (IntPtr)2, IntPtr.Zero);
                };
                Panel panel2 = new Panel()
                {
                    Dock = DockStyle.Bottom,
                    Height = 40,
                    BackColor = Color.FromArgb(50, 50, 50)
                };
                Button button1 = new Button()
                {
                    Text = "Увеличить",
                    Location = new Point(10, 5),
                    Size = new Size(90, 30),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(128, 128, 128),
                    ForeColor = Color.White
                };
                Button button2 = new Button()
                {
                    Text = "Уменьшить",
                    Location = new Point(110, 5),
                    Size = new Size(90, 30),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(128, 128, 128),
                    ForeColor = Color.White
                };
                panel2.Controls.Add(button1);
                panel2.Controls.Add(button2);
                // The preview uses its own PdfViewer instance, opened on the file path and not on
                // the main viewer's document model.
                PdfViewer viewer = new PdfViewer();
                viewer.LoadDocument(physicalPdfPath, null);
                viewer.GoToPage(pageIndex);
                viewer.Dock = DockStyle.Fill;
                button1.Click += (s, ev) => viewer.SetZoom(viewer.GetZoom() + 0.1f);
                button2.Click += (s, ev) => viewer.SetZoom(Math.Max(0.2f, viewer.GetZoom() - 0.1f));
                // The viewer is added first because WinForms docks controls from the end of the
                // collection backward. The top and bottom panels therefore take their space before
                // the Fill viewer gets the rest.
                form.Controls.Add(viewer);
                form.Controls.Add(panel2);
                form.Controls.Add(panel1);
                // Keeps the close button 35 px from the right edge as the form resizes.
                form.Resize += (s, ev) => btnClose.Location = new Point(form.Width - 35, 5);
                form.Show();
            }
        }

        /// <summary>
        /// After a warning confirmation, permanently deletes the ticked trash pages in descending
        /// page-number order, then reloads. LoadPages then shows every permanently deleted page in
        /// the grey info label.
        /// </summary>
        private void BtnPermanentlyDelete_Click(object sender, EventArgs e)
        {
            if (this._selectedTrashPages.Count == 0)
                CustomMessageBox.Show("Выберите страницы для безвозвратного удаления.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            else if (CustomMessageBox.Show($"Удалить {this._selectedTrashPages.Count} страниц безвозвратно?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
            {
            }
            else
            {
                foreach (int page in this._selectedTrashPages.OrderByDescending(p => p).ToList())
                    this._pageManager.PermanentlyDeletePage(page);
                this._selectedTrashPages.Clear();
                this.LoadPages();
                this._pdfViewer.NotifyThumbnailsChanged();
                this._pdfViewer.RenderCurrentPage();
            }
        }

        /// <summary>
        /// Sets button states from the current mode's selections. In Active mode, moving needs
        /// ticked pages and a target, and trashing and preview need ticked pages. In Trash mode,
        /// the active-list buttons and preview are hidden, and restore and delete need ticked trash
        /// pages.
        /// </summary>
        private void UpdateButtons()
        {
            if (this._currentMode == PageManagerPanel.Mode.Active)
            {
                bool hasSelection = this._selectedMoveRealPages.Count > 0;
                bool hasTarget = this._targetRealPage != -1;
                this._btnMoveSelected.Enabled = hasSelection && hasTarget;
                this._btnToTrash.Enabled = hasSelection;
                this._btnPreview.Visible = hasSelection;
            }
            else
            {
                bool hasTrashSelection = this._selectedTrashPages.Count > 0;
                this._btnMoveSelected.Visible = false;
                this._btnToTrash.Visible = false;
                this._btnRestore.Visible = true;
                this._btnPermanentlyDelete.Visible = true;
                this._btnRestore.Enabled = hasTrashSelection;
                this._btnPermanentlyDelete.Enabled = hasTrashSelection;
                this._btnPreview.Visible = false;
            }
        }

        /// <summary>
        /// Rereads the active order, the trashed pages and the permanently deleted pages from
        /// PageManager, then resets the panel. Selections are cleared, both lists return to the
        /// top, scroll ranges are recomputed, the lists are repainted and the buttons updated. It
        /// returns without work when no viewer or manager is set.
        /// </summary>
        public void LoadPages()
        {
            if (this._pdfViewer == null || this._pageManager == null)
                return;
            List<int> pagesInOrder = this._pageManager.GetPagesInOrder();
            // When pages remain but the viewer's current page is not among them, as after trashing
            // it, the viewer moves to the first active page. An empty active list leaves the
            // viewer where it is.
            if (pagesInOrder.Count > 0 && !pagesInOrder.Contains(this._pdfViewer.CurrentPage))
                this._pdfViewer.GoToPage(pagesInOrder[0]);
            List<int> permanentlyDeletedPages = this._pageManager.GetPermanentlyDeletedPages();
            if (permanentlyDeletedPages.Count > 0)
            {
                // Page numbers appear one-based, in the order PageManager returns them.
                this._lblPermanentlyDeletedInfo.Text = "Навсегда удалены страницы: " + string.Join(", ", permanentlyDeletedPages.Select(p => (p + 1).ToString()));
                this._lblPermanentlyDeletedInfo.Visible = true;
            }
            else
                this._lblPermanentlyDeletedInfo.Visible = false;
            // The lists are copied with ToList, so editing them here leaves the lists returned by
            // PageManager untouched.
            this._activePages = pagesInOrder.ToList();
            this._deletedPages = this._pageManager.GetDeletedPages().ToList();
            this._selectedMoveRealPages.Clear();
            this._targetRealPage = -1;
            this._selectedTrashPages.Clear();
            // Both offsets go back to 0, so every reload scrolls both lists to the top.
            this._activeScrollOffset = 0;
            this._trashScrollOffset = 0;
            this.UpdateScrollbars();
            this._activePagesPanel.Invalidate();
            this._trashPanel.Invalidate();
            this.UpdateButtons();
        }

        /// <summary>
        /// Does nothing when given the same viewer. For a viewer with a document it builds a fresh
        /// PageManager, validates its pages, subscribes to its events and reloads. For a null
        /// viewer, or one with no document, both lists are emptied and the control is repainted.
        /// </summary>
        public void SetViewer(PdfViewer viewer)
        {
            if (this._pdfViewer == viewer)
                return;
            if (this._pageManager != null)
            {
                this._pageManager.PagesChanged -= (s, e) => this.LoadPages();
                this._pageManager.PageOrderChanged -= (s, e) =>
                {
                    this._pdfViewer.NotifyThumbnailsChanged();
                    this._pdfViewer.RenderCurrentPage();
                };
            }
            this._pdfViewer = viewer;
            Models.PdfDocumentModel document = viewer?.GetDocument();
            if (document != null)
            {
                this._pageManager = new PageManager(document);
                this._pageManager.ValidateAllPages();
                this._pageManager.PagesChanged += (s, e) => this.LoadPages();
                this._pageManager.PageOrderChanged += (s, e) =>
                {
                    this._pdfViewer.NotifyThumbnailsChanged();
                    this._pdfViewer.RenderCurrentPage();
                };
                this.LoadPages();
            }
            else
            {
                this._activePages.Clear();
                this._deletedPages.Clear();
                this.Invalidate();
            }
        }

        /// <summary>
        /// Selects which list the panel shows; Active is the default value.
        /// </summary>
        private enum Mode
        {
            Active,
            Trash
        }

        /// <summary>
        /// Panel with DoubleBuffered switched on. The property is protected, so a plain Panel
        /// cannot set it from outside, and the owner-drawn lists paint through an off-screen
        /// buffer.
        /// </summary>
        private class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel() => this.DoubleBuffered = true;
        }
    }
}
