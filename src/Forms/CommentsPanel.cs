/*
 * A side-panel control that lets the user write a new comment, read an existing comment with its
 * reply thread, or reply to it. Three group boxes share one spot, and each Show method picks which
 * one is visible and fills its fields. Viewing loads the replies from the note manager and
 * measures each one's wrapped height. The replies are then painted by hand in a double-buffered
 * panel, scrolled by a scrollbar that sits on this control rather than inside the group box.
 * Adding a comment passes the text to the viewer's placement mode. Sending a reply goes through
 * the note manager, saves the annotations and returns to the view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelsaTor.Models;
using PelsaTor.Controls;
using PelsaTor.Services;

namespace PelsaTor.Forms
{
    /// <summary>
    /// Closing is never done here. The panel raises CloseRequested and leaves hiding it to whoever
    /// listens.
    /// </summary>
    public class CommentsPanel : UserControl
    {
        private PdfViewer _viewer;
        private NoteManager _noteManager;

        private PanelState _state;
        /// <summary>
        /// Set by ShowComment. ShowReply and BtnSendReply do nothing while it is null, and
        /// cancelling a reply goes back to it.
        /// </summary>
        private Annotation _currentAnnotation;

        private Panel _headerPanel;
        private GroupBox _groupNewComment;
        private GroupBox _groupViewComment;
        private GroupBox _groupReply;

        private TextBox _txtAuthor;
        private TextBox _txtComment;
        private Label _lblCounter;
        private CustomButton _btnAdd;
        private CustomButton _btnCancelNew;

        private Label _lblViewAuthor;
        private Label _lblViewDate;
        private TextBox _txtViewComment;
        private DoubleBufferedPanel _repliesPanel;
        private CustomVScrollBar _repliesScrollBar;

        /// <summary>
        /// _replyAnnotations and _replyHeights are parallel lists: index i in both refers to the
        /// same reply. LoadReplies rebuilds both together, and the paint code relies on their
        /// counts matching.
        /// </summary>
        private List<Annotation> _replyAnnotations = new List<Annotation>();
        /// <summary>
        /// Pixel offset into the reply list, copied from the scrollbar value in
        /// RepliesScroll_ValueChanged.
        /// </summary>
        private int _repliesScrollOffset = 0;
        private List<int> _replyHeights = new List<int>();
        /// <summary>
        /// Minimum drawn height of a reply, and also the pixel step for a scrollbar arrow or one
        /// mouse-wheel notch.
        /// </summary>
        private const int REPLY_ITEM_HEIGHT = 50;

        private CustomButton _btnReplyTo;
        private CustomButton _btnCloseView;

        private Label _lblReplyTo;
        private TextBox _txtReply;
        private Label _lblReplyCounter;
        private CustomButton _btnSendReply;
        private CustomButton _btnCancelReply;

        public event EventHandler CloseRequested;

        /// <summary>
        /// Both dependencies are required, and a null argument throws before any controls are
        /// built.
        /// </summary>
        public CommentsPanel(PdfViewer viewer, NoteManager noteManager)
        {
            _viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
            _noteManager = noteManager ?? throw new ArgumentNullException(nameof(noteManager));
            InitializeComponent();
        }

        /// <summary>
        /// The note manager is taken from the new viewer, so later reply lookups and saves go to
        /// that viewer's document. Nothing shown on screen is refreshed here.
        /// </summary>
        public void SetViewer(PdfViewer viewer)
        {
            _viewer = viewer ?? throw new ArgumentNullException(nameof(viewer));
            _noteManager = _viewer.GetNoteManager() ?? throw new InvalidOperationException("NoteManager is null");
        }

        /// <summary>
        /// All three groups sit at (10,45) and only their visibility tells them apart. The replies
        /// scrollbar is created inside BuildViewCommentGroup but added to this control afterwards,
        /// so that build call must run first. BringToFront keeps the scrollbar drawn above the view
        /// group it overlaps.
        /// </summary>
        private void InitializeComponent()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(60, 60, 60);
            Padding = new Padding(10);
            AutoScroll = false;

            _headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(60, 60, 60)
            };

            Label titleLabel = new Label
            {
                Text = "ДОБАВИТЬ КОММЕНТАРИЙ",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, 0),
                Size = new Size(280, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            _headerPanel.Controls.Add(titleLabel);
            Controls.Add(_headerPanel);

            _groupNewComment = new GroupBox
            {
                Text = "Новый комментарий",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, 45),
                Size = new Size(280, 330),
                Visible = true
            };
            BuildNewCommentGroup();
            Controls.Add(_groupNewComment);

            _groupViewComment = new GroupBox
            {
                Text = "Просмотр комментария",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, 45),
                Size = new Size(280, 610),
                Visible = false
            };
            BuildViewCommentGroup();
            Controls.Add(_groupViewComment);

            _groupReply = new GroupBox
            {
                Text = "Ответ на комментарий",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, 45),
                Size = new Size(280, 330),
                Visible = false
            };
            BuildReplyGroup();
            Controls.Add(_groupReply);

            Controls.Add(_repliesScrollBar);
            _repliesScrollBar.BringToFront();

            MinimumSize = new Size(300, 400);
        }

        private void BuildNewCommentGroup()
        {
            // Running vertical cursor. Each block adds its own height plus a gap, so moving one
            // control shifts everything below it.
            int y = 25;

            _groupNewComment.Controls.Add(new Label
            {
                Text = "Автор:",
                Location = new Point(10, y),
                ForeColor = Color.White,
                AutoSize = true
            });

            _txtAuthor = new TextBox
            {
                Location = new Point(100, y - 3),
                Width = 160,
                BackColor = Color.White
            };
            _groupNewComment.Controls.Add(_txtAuthor);
            y += 35;

            _groupNewComment.Controls.Add(new Label
            {
                Text = "Текст:",
                Location = new Point(10, y),
                ForeColor = Color.White,
                AutoSize = true
            });
            y += 25;

            // MaxLength 300 is the same limit the counter label shows and turns red at.
            _txtComment = new TextBox
            {
                Location = new Point(10, y),
                Size = new Size(260, 170),
                Multiline = true,
                MaxLength = 300,
                BackColor = Color.White
            };
            _groupNewComment.Controls.Add(_txtComment);

            // y + 175 places the counter just under the 170-pixel-tall text box.
            _lblCounter = new Label
            {
                Text = "0/300",
                Location = new Point(190, y + 175),
                ForeColor = Color.White,
                AutoSize = true
            };
            // TextLength reaching 300 means MaxLength is hit, so red tells the user that further
            // typing is ignored.
            _txtComment.TextChanged += (s, e) =>
            {
                _lblCounter.Text = $"{_txtComment.TextLength}/300";
                _lblCounter.ForeColor = _txtComment.TextLength >= 300 ? Color.Red : Color.White;
            };
            _groupNewComment.Controls.Add(_lblCounter);
            // 200 skips the text box (170) and the counter line below it, landing on the button
            // row.
            y += 200;

            _btnAdd = new CustomButton
            {
                Text = "Добавить",
                Location = new Point(10, y),
                Size = new Size(125, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                BorderSize = 1,
                BorderColor = Color.White
            };
            _btnAdd.Click += BtnAdd_Click;
            _groupNewComment.Controls.Add(_btnAdd);

            _btnCancelNew = new CustomButton
            {
                Text = "Отмена",
                Location = new Point(145, y),
                Size = new Size(125, 30),
                BackColor = Color.FromArgb(100, 100, 100),
                BorderSize = 1,
                BorderColor = Color.White
            };
            // Cancel leaves the typed text in place. ShowNewComment clears it the next time the
            // panel opens.
            _btnCancelNew.Click += (s, e) => { CloseRequested?.Invoke(this, EventArgs.Empty); };
            _groupNewComment.Controls.Add(_btnCancelNew);
        }

        private void BuildViewCommentGroup()
        {
            int y = 20;

            _groupViewComment.Controls.Add(new Label
            {
                Text = "Автор:",
                Location = new Point(10, y),
                ForeColor = Color.White,
                AutoSize = true
            });
            _lblViewAuthor = new Label
            {
                Location = new Point(80, y),
                ForeColor = Color.White,
                AutoSize = true
            };
            _groupViewComment.Controls.Add(_lblViewAuthor);
            y += 20;

            _groupViewComment.Controls.Add(new Label
            {
                Text = "Дата:",
                Location = new Point(10, y),
                ForeColor = Color.White,
                AutoSize = true
            });
            _lblViewDate = new Label
            {
                Location = new Point(80, y),
                ForeColor = Color.White,
                AutoSize = true
            };
            _groupViewComment.Controls.Add(_lblViewDate);
            y += 25;

            // The comment box is read-only and has no scrollbars, so text longer than 160 pixels
            // of height cannot be scrolled.
            _txtViewComment = new TextBox
            {
                Location = new Point(10, y),
                Size = new Size(260, 160),
                Multiline = true,
                ReadOnly = true,
                BackColor = Color.White,
                ScrollBars = ScrollBars.None
            };
            _groupViewComment.Controls.Add(_txtViewComment);
            y += 170;

            // Width 250 leaves a 216-pixel text width once LoadReplies subtracts 24 and 10, the
            // same margins the paint code uses.
            _repliesPanel = new DoubleBufferedPanel
            {
                Location = new Point(10, y),
                Size = new Size(250, 325),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            _repliesPanel.Paint += RepliesPanel_Paint;
            _groupViewComment.Controls.Add(_repliesPanel);

            // Not added to the group box. It is positioned in this control's coordinates by
            // PositionScrollBar, and one page (LargeChange) equals the panel's visible height.
            _repliesScrollBar = new CustomVScrollBar
            {
                Width = 12,
                TrackColor = Color.FromArgb(240, 240, 240),
                ThumbColor = Color.FromArgb(160, 160, 160),
                ThumbHoverColor = Color.FromArgb(120, 120, 120),
                BorderColor = Color.FromArgb(180, 180, 180),
                SmallChange = REPLY_ITEM_HEIGHT,
                LargeChange = _repliesPanel.Height,
                Visible = false
            };
            _repliesScrollBar.ValueChanged += RepliesScroll_ValueChanged;
            // 335 is the 325-pixel replies panel plus a 10-pixel gap before the buttons.
            y += 335;

            _btnReplyTo = new CustomButton
            {
                Text = "Ответить",
                Location = new Point(10, y),
                Size = new Size(125, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                BorderSize = 1,
                BorderColor = Color.White
            };
            _btnReplyTo.Click += (s, e) => { ShowReply(); };
            _groupViewComment.Controls.Add(_btnReplyTo);

            _btnCloseView = new CustomButton
            {
                Text = "Закрыть",
                Location = new Point(145, y),
                Size = new Size(125, 30),
                BackColor = Color.FromArgb(100, 100, 100),
                BorderSize = 1,
                BorderColor = Color.White
            };
            _btnCloseView.Click += (s, e) => { CloseRequested?.Invoke(this, EventArgs.Empty); };
            _groupViewComment.Controls.Add(_btnCloseView);
        }

        private void BuildReplyGroup()
        {
            // Filled in by ShowReply with the author and date of the comment being answered.
            _lblReplyTo = new Label
            {
                Location = new Point(10, 25),
                ForeColor = Color.White,
                AutoSize = true
            };
            _groupReply.Controls.Add(_lblReplyTo);

            _groupReply.Controls.Add(new Label
            {
                Text = "Ваш ответ:",
                Location = new Point(10, 60),
                ForeColor = Color.White,
                AutoSize = true
            });

            _txtReply = new TextBox
            {
                Location = new Point(10, 85),
                Size = new Size(260, 170),
                Multiline = true,
                MaxLength = 300,
                BackColor = Color.White
            };
            _groupReply.Controls.Add(_txtReply);

            _lblReplyCounter = new Label
            {
                Text = "0/300",
                Location = new Point(190, 260),
                ForeColor = Color.White,
                AutoSize = true
            };
            // Same counter logic as the new-comment box, with the same 300 limit as this box's
            // MaxLength.
            _txtReply.TextChanged += (s, e) =>
            {
                _lblReplyCounter.Text = $"{_txtReply.TextLength}/300";
                _lblReplyCounter.ForeColor = _txtReply.TextLength >= 300 ? Color.Red : Color.White;
            };
            _groupReply.Controls.Add(_lblReplyCounter);

            _btnSendReply = new CustomButton
            {
                Text = "Отправить",
                Location = new Point(10, 285),
                Size = new Size(125, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                BorderSize = 1,
                BorderColor = Color.White
            };
            _btnSendReply.Click += BtnSendReply_Click;
            _groupReply.Controls.Add(_btnSendReply);

            _btnCancelReply = new CustomButton
            {
                Text = "Отмена",
                Location = new Point(145, 285),
                Size = new Size(125, 30),
                BackColor = Color.FromArgb(100, 100, 100),
                BorderSize = 1,
                BorderColor = Color.White
            };
            // Re-showing the comment also reloads its replies and resets the reply scroll to the
            // top.
            _btnCancelReply.Click += (s, e) => { ShowComment(_currentAnnotation); };
            _groupReply.Controls.Add(_btnCancelReply);
        }

        /// <summary>
        /// The author box is refilled from the viewer's settings each time, so edits from a
        /// previous session do not carry over.
        /// </summary>
        public void ShowNewComment()
        {
            _state = PanelState.NewComment;
            _groupNewComment.Visible = true;
            _groupViewComment.Visible = false;
            _groupReply.Visible = false;
            _repliesScrollBar.Visible = false;

            _txtComment.Clear();
            _txtAuthor.Text = _viewer.GetSettings().DefaultAuthor;
            _lblCounter.Text = "0/300";
        }

        /// <summary>
        /// The annotation is dereferenced right away, so it must not be null. An empty author is
        /// shown with a fallback label, and the date uses day.month.year hour:minute.
        /// </summary>
        public void ShowComment(Annotation annotation)
        {
            _currentAnnotation = annotation;
            _state = PanelState.ViewComment;
            _groupNewComment.Visible = false;
            _groupViewComment.Visible = true;
            _groupReply.Visible = false;

            _lblViewAuthor.Text = string.IsNullOrEmpty(annotation.Author) ? "Пользователь" : annotation.Author;
            _lblViewDate.Text = annotation.CreatedAt.ToString("dd.MM.yyyy HH:mm");
            _txtViewComment.Text = annotation.NoteText ?? "";

            // Replies are loaded first so the scrollbar's Maximum and Visible are set before it is
            // positioned.
            LoadReplies();

            // The scrollbar is positioned later through BeginInvoke, so pending layout of the
            // just-shown group is done and the screen coordinates are current. BeginInvoke needs
            // this control's window handle to exist already.
            this.BeginInvoke((MethodInvoker)(() =>
            {
                PositionScrollBar();
                _repliesScrollBar.BringToFront();
                this.Focus();
            }));

            this.Focus();
        }

        public void ShowReply()
        {
            if (_currentAnnotation == null) return;

            _state = PanelState.ReplyToComment;
            _groupNewComment.Visible = false;
            _groupViewComment.Visible = false;
            _groupReply.Visible = true;

            _repliesScrollBar.Visible = false;

            // The author is used as is here, without the fallback that ShowComment applies to an
            // empty author.
            _lblReplyTo.Text = $"Ответ для: {_currentAnnotation.Author} ({_currentAnnotation.CreatedAt:dd.MM.yyyy HH:mm})";
            _txtReply.Clear();
            _lblReplyCounter.Text = "0/300";
            _txtReply.Focus();
        }

        /// <summary>
        /// Scroll is reset to 0 before the heights are measured. Example: heights 50, 80, 120 and
        /// 90 sum to 340, and with a 325-pixel panel maxScroll is 15, so the scrollbar appears. If
        /// the sum is 325 or less, maxScroll is 0 and the scrollbar is hidden.
        /// </summary>
        private void LoadReplies()
        {
            _replyAnnotations = _noteManager.GetAllReplies(_currentAnnotation);
            _repliesScrollOffset = 0;
            _repliesScrollBar.Value = 0;

            // The 24 and 10 match the paint code's item width (panel minus 24) and text inset
            // (item minus 10), so measured and drawn wrapping agree.
            int textWidth = (_repliesPanel.Width - 24 - 10);
            _replyHeights.Clear();

            foreach (var reply in _replyAnnotations)
            {
                int indentLevel = GetIndentLevel(reply);
                // Built exactly as in RepliesPanel_Paint, two spaces per nesting level. Any change
                // must be made in both places or the heights will not fit the drawn text.
                string displayLine = new string(' ', indentLevel * 2) + "↳ " + reply.Author + ": " + reply.NoteText;
                _replyHeights.Add(CalculateReplyHeight(displayLine, textWidth));
            }

            int totalContentHeight = _replyHeights.Sum();
            int visibleHeight = _repliesPanel.Height;
            int maxScroll = Math.Max(0, totalContentHeight - visibleHeight);

            _repliesScrollBar.Maximum = maxScroll;
            _repliesScrollBar.LargeChange = visibleHeight;
            _repliesScrollBar.SmallChange = REPLY_ITEM_HEIGHT;
            _repliesScrollBar.Visible = maxScroll > 0;

            _repliesPanel.Invalidate();
        }

        /// <summary>
        /// Measures the wrapped text at maxWidth with the same 9-point font used for drawing, then
        /// adds 18 pixels of padding with a floor of REPLY_ITEM_HEIGHT. Example: a measured 47.3
        /// becomes ceil 48 + 18 = 66, while a single line of about 15 becomes 33 and is raised to
        /// 50.
        /// </summary>
        private int CalculateReplyHeight(string text, int maxWidth)
        {
            if (string.IsNullOrEmpty(text)) return REPLY_ITEM_HEIGHT;
            using (Graphics g = _repliesPanel.CreateGraphics())
            {
                using (Font font = new Font("Segoe UI", 9))
                {
                    SizeF size = g.MeasureString(text, font, maxWidth);
                    return Math.Max(REPLY_ITEM_HEIGHT, (int)Math.Ceiling(size.Height) + 18);
                }
            }
        }

        /// <summary>
        /// The panel's location is relative to its group box, so it goes through screen coordinates
        /// to get this control's client coordinates. The scrollbar is placed 2 pixels right of the
        /// panel with the same top and height.
        /// </summary>
        private void PositionScrollBar()
        {
            Point panelScreen = _repliesPanel.Parent.PointToScreen(_repliesPanel.Location);
            Point panelInControl = this.PointToClient(panelScreen);
            _repliesScrollBar.Location = new Point(panelInControl.X + _repliesPanel.Width + 2, panelInControl.Y);
            _repliesScrollBar.Height = _repliesPanel.Height;
        }

        /// <summary>
        /// An empty list draws a centred gray message. Otherwise items are stacked from -offset:
        /// items entirely above the top are skipped, and drawing stops once an item would start
        /// below the bottom. Example: offset 60 and heights 50, 80 mean the first ends at -10 and
        /// is skipped, and the second is drawn from -10.
        /// </summary>
        private void RepliesPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            if (_replyAnnotations.Count == 0)
            {
                using (SolidBrush brush = new SolidBrush(Color.Gray))
                using (Font font = new Font("Segoe UI", 9, FontStyle.Italic))
                {
                    string msg = "Ответов нет";
                    SizeF size = g.MeasureString(msg, font);
                    float x = (_repliesPanel.Width - size.Width) / 2;
                    float y = (_repliesPanel.Height - size.Height) / 2;
                    g.DrawString(msg, font, brush, x, y);
                }
                return;
            }

            int currentY = -_repliesScrollOffset;
            for (int i = 0; i < _replyAnnotations.Count; i++)
            {
                int itemHeight = _replyHeights[i];
                if (currentY + itemHeight < 0)
                {
                    currentY += itemHeight;
                    continue;
                }
                if (currentY > _repliesPanel.Height)
                    break;

                Annotation reply = _replyAnnotations[i];
                // Height minus 2 leaves a 2 px gap between stacked items. The width is panel width
                // less 24; the text rectangle inside it, 10 px narrower, is what LoadReplies measures against.
                Rectangle itemRect = new Rectangle(5, currentY, _repliesPanel.Width - 24, itemHeight - 2);

                using (SolidBrush bg = new SolidBrush(Color.FromArgb(240, 240, 245)))
                    g.FillRectangle(bg, itemRect);
                g.DrawRectangle(Pens.LightGray, itemRect);

                int indentLevel = GetIndentLevel(reply);
                string displayLine = new string(' ', indentLevel * 2) + "↳ " + reply.Author + ": " + reply.NoteText;

                // Text is inset 5 pixels on each side and 2 pixels top and bottom inside the item
                // box.
                Rectangle textRect = new Rectangle(itemRect.X + 5, itemRect.Y + 2, itemRect.Width - 10, itemRect.Height - 4);
                using (SolidBrush brush = new SolidBrush(Color.Black))
                using (Font font = new Font("Segoe UI", 9))
                using (StringFormat sf = new StringFormat())
                {
                    sf.Trimming = StringTrimming.None;
                    // LineLimit draws only whole lines that fit, and NoClip lets glyphs extend
                    // past the rectangle's edge instead of being cut off.
                    sf.FormatFlags = StringFormatFlags.LineLimit | StringFormatFlags.NoClip;
                    g.DrawString(displayLine, font, brush, textRect, sf);
                }

                currentY += itemHeight;
            }
        }

        /// <summary>
        /// The scrollbar value is used directly as a pixel offset, followed by a full repaint of
        /// the replies panel.
        /// </summary>
        private void RepliesScroll_ValueChanged(object sender, EventArgs e)
        {
            _repliesScrollOffset = _repliesScrollBar.Value;
            _repliesPanel.Invalidate();
        }

        /// <summary>
        /// Wheel input reaches this control rather than the replies panel, so the panel's rectangle
        /// is rebuilt in client coordinates as in PositionScrollBar. Each notch moves 50 pixels
        /// whatever the delta size, clamped to between 0 and Maximum. Example: at value 15 with
        /// Maximum 15, scrolling down computes 65 and clamps it back to 15.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            Point panelScreen = _repliesPanel.Parent.PointToScreen(_repliesPanel.Location);
            Point panelInControl = this.PointToClient(panelScreen);
            Rectangle panelRect = new Rectangle(panelInControl, _repliesPanel.Size);

            if (_repliesScrollBar.Visible && panelRect.Contains(e.Location))
            {
                int scrollStep = e.Delta > 0 ? -REPLY_ITEM_HEIGHT : REPLY_ITEM_HEIGHT;
                int newValue = _repliesScrollBar.Value + scrollStep;
                newValue = Math.Max(0, Math.Min(newValue, _repliesScrollBar.Maximum));
                _repliesScrollBar.Value = newValue;
                return;
            }

            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Follows ParentAnnotationId through the document's annotations and counts each ancestor
        /// found. The walk stops at the first parent id with no match, so a dangling link counts
        /// only the levels found before it.
        /// </summary>
        private int GetIndentLevel(Annotation reply)
        {
            int level = 0;
            Annotation current = reply;
            while (!string.IsNullOrEmpty(current.ParentAnnotationId))
            {
                current = _viewer.GetDocument().Annotations.FirstOrDefault(a => a.Id == current.ParentAnnotationId);
                if (current == null) break;
                level++;
            }
            return level;
        }

        /// <summary>
        /// An empty author box falls back to the default author, but empty comment text keeps the
        /// panel open with a warning. The comment is not created here: the viewer enters placement
        /// mode with the text and author, and the panel asks to close.
        /// </summary>
        private void BtnAdd_Click(object sender, EventArgs e)
        {
            string author = string.IsNullOrWhiteSpace(_txtAuthor.Text) ? _viewer.GetSettings().DefaultAuthor : _txtAuthor.Text.Trim();
            string text = _txtComment.Text.Trim();
            if (string.IsNullOrEmpty(text))
            {
                CustomMessageBox.Show("Введите текст комментария.", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _viewer.EnterNotePlacementMode(text, author);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The reply is always credited to the settings' default author, not to the new-comment
        /// author box. It is saved to JSON and the document is marked modified only when the viewer
        /// has a document, then the view is refreshed so the new reply appears.
        /// </summary>
        private void BtnSendReply_Click(object sender, EventArgs e)
        {
            if (_currentAnnotation == null) return;
            string text = _txtReply.Text.Trim();
            if (string.IsNullOrEmpty(text))
            {
                CustomMessageBox.Show("Введите текст ответа.", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _noteManager.AddReplyToComment(_currentAnnotation, text, _viewer.GetSettings().DefaultAuthor);
            PdfDocumentModel doc = _viewer.GetDocument();
            if (doc != null)
            {
                doc.SaveAnnotationsToJson();
                _viewer.SetModified(true);
            }
            ShowComment(_currentAnnotation);
        }

        /// <summary>
        /// Double buffering avoids flicker, since every scroll step invalidates and fully repaints
        /// this panel.
        /// </summary>
        private class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel()
            {
                this.DoubleBuffered = true;
            }
        }

        private enum PanelState
        {
            NewComment,
            ViewComment,
            ReplyToComment
        }
    }
}
