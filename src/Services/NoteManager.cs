/*
 * Handles note annotations on the viewer's picture box: it finds the note under the mouse, shows a
 * delayed tooltip for it, adds threaded replies and shows a dialog that lists a page's comments.
 * The document, current page, settings and zoom are read from the viewer on every access, so they
 * always follow the viewer's current state. The mouse-move handler stores the hovered note in a
 * field, and the timer tick later reads that field to build the tooltip. Replies are Note
 * annotations linked to their parent through ParentAnnotationId. Adding a reply needs an editor
 * set through UpdateEditor first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using PelsaTor.Controls;
using PelsaTor.Forms;
using PelsaTor.Models;
using PdfSharp.Pdf;
using CustomMessageBox = PelsaTor.Forms.CustomMessageBox;

namespace PelsaTor.Services
{
    public class NoteManager
    {
        private readonly PdfViewer _pdfViewer;
        private const int NOTE_ICON_SIZE = 20;
        /// <summary>
        /// Stays null until UpdateEditor is called, and AddReplyToComment refuses to add a reply
        /// while it is null.
        /// </summary>
        private PdfEditor _editor;
        /// <summary>
        /// Shared between the mouse-move handler and the timer tick: the handler sets it, and the
        /// tick reads it when the delay ends.
        /// </summary>
        private Annotation _currentNoteUnderMouse;
        /// <summary>
        /// One-shot delay of 500 ms between hovering over a new note and showing its tooltip; the
        /// tick handler stops it on every fire.
        /// </summary>
        private System.Windows.Forms.Timer _toolTipTimer;
        private ToolTip _noteToolTip;
        private PictureBox _pictureBox;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// These properties forward to the viewer on each read, so a document or page change in the
        /// viewer is seen here without any notification.
        /// </summary>
        private PdfDocumentModel Document => _pdfViewer.GetDocument();
        private int CurrentPage => _pdfViewer.CurrentPage;
        private Settings AppSettings => _pdfViewer.GetSettings();
        private float Zoom => _pdfViewer.GetZoom();

        public NoteManager(PdfViewer pdfViewer)
        {
            _pdfViewer = pdfViewer;
            _toolTipTimer = new System.Windows.Forms.Timer();
            _toolTipTimer.Interval = 500;
            _toolTipTimer.Tick += ToolTipTimer_Tick;

            _noteToolTip = new ToolTip();
            _noteToolTip.InitialDelay = 300;
            _noteToolTip.ReshowDelay = 100;
            _noteToolTip.AutoPopDelay = 10000;
            _noteToolTip.IsBalloon = false;
            _noteToolTip.ToolTipTitle = "Комментарий";
            _noteToolTip.ToolTipIcon = ToolTipIcon.Info;

            _pictureBox = _pdfViewer.GetPictureBox();
        }

        public void UpdateEditor(PdfEditor editor)
        {
            _editor = editor;
        }

        /// <summary>
        /// Meant to be wired to the picture box MouseMove event. The tooltip is hidden and the
        /// timer restarted only when the hovered note changes, so moving within one note's icon
        /// does not reset the delay.
        /// </summary>
        public void PictureBox_MouseMove_ShowNoteToolTip(object sender, MouseEventArgs e)
        {
            if (Document == null) return;

            // Mouse coordinates are divided by zoom to get page coordinates. For example, at zoom
            // 2, the point (220, 140) becomes (110, 70).
            PointF pdfPoint = new PointF(e.X / Zoom, e.Y / Zoom);

            Annotation noteUnderMouse = null;

            foreach (var annotation in Document.Annotations)
            {
                if (annotation.PageNumber == CurrentPage && annotation.Type == AnnotationType.Note)
                {
                    // The icon centre is taken as Bounds plus 7 on each axis, and a hit is any
                    // point within 15 units of it. With bounds at (100, 60), the centre is (107,
                    // 67); from (110, 70) the distance is about 4.24, so it is a hit.
                    double dx = pdfPoint.X - (annotation.Bounds.X + 7);
                    double dy = pdfPoint.Y - (annotation.Bounds.Y + 7);
                    double distance = Math.Sqrt(dx * dx + dy * dy);

                    // Notes with empty text are never treated as hovered, and the first matching
                    // note in list order wins.
                    if (distance < 15 && !string.IsNullOrEmpty(annotation.NoteText))
                    {
                        noteUnderMouse = annotation;
                        break;
                    }
                }
            }

            if (noteUnderMouse != _currentNoteUnderMouse)
            {
                _currentNoteUnderMouse = noteUnderMouse;
                // Hides any open tooltip whenever the hovered note changes, including when the
                // cursor leaves all notes.
                _noteToolTip.Hide(_pictureBox);

                if (noteUnderMouse != null)
                {
                    _toolTipTimer.Stop();
                    _toolTipTimer.Start();
                }
            }
        }

        private void ToolTipTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so the tooltip is shown once per hover rather than every 500 ms.
            _toolTipTimer.Stop();

            if (_currentNoteUnderMouse != null && !string.IsNullOrEmpty(_currentNoteUnderMouse.NoteText))
            {
                // Uses the cursor position at tick time, not at hover time, so the tooltip appears
                // next to where the mouse is now.
                Point clientPos = _pictureBox.PointToClient(Cursor.Position);
                // Counts only direct replies. Replies to replies are not included in this number.
                var replies = Document.Annotations.Count(a => a.ParentAnnotationId == _currentNoteUnderMouse.Id);

                string author = string.IsNullOrEmpty(_currentNoteUnderMouse.Author) ? "Пользователь" : _currentNoteUnderMouse.Author;
                string date = _currentNoteUnderMouse.CreatedAt.ToString("dd.MM.yyyy HH:mm");

                string displayText = _currentNoteUnderMouse.NoteText;
                // Only texts longer than 40 characters are wrapped, so texts of 36 to 40
                // characters stay on one line even though the wrap width is 35.
                if (displayText.Length > 40)
                {
                    displayText = InsertLineBreaks(displayText, 35);
                }

                string tooltipText = $"Автор: {author}\n{date}\n\n{displayText}";

                if (replies > 0)
                    tooltipText += $"\n\nЕсть - {replies} ответов.\nПравый клик для просмотра";
                else
                    tooltipText += "\n\nПравый клик для ответа";

                // Shown 15 pixels right of and below the cursor, and hidden after 5000 ms.
                _noteToolTip.Show(
                    tooltipText,
                    _pictureBox,
                    clientPos.X + 15,
                    clientPos.Y + 15,
                    5000
                );
            }
        }

        /// <summary>
        /// Walks the reply tree depth-first: each direct reply, sorted by CreatedAt, is followed at
        /// once by all of its own replies. The result lists every descendant but not the parent
        /// itself.
        /// </summary>
        public List<Annotation> GetAllReplies(Annotation parent)
        {
            var replies = new List<Annotation>();
            var directReplies = Document.Annotations
                .Where(a => a.ParentAnnotationId == parent.Id)
                .OrderBy(a => a.CreatedAt)
                .ToList();

            foreach (var reply in directReplies)
            {
                replies.Add(reply);
                replies.AddRange(GetAllReplies(reply));
            }

            return replies;
        }

        /// <summary>
        /// Returns two spaces for each ancestor of the reply. A top-level note gets an empty
        /// string, and if the parent id points to no annotation, the chain stops with two spaces.
        /// </summary>
        private string GetReplyPrefix(Annotation reply, int level = 0)
        {
            if (string.IsNullOrEmpty(reply.ParentAnnotationId))
                return "";

            var parent = Document.Annotations.FirstOrDefault(a => a.Id == reply.ParentAnnotationId);
            if (parent == null)
                return "  ";

            return "  " + GetReplyPrefix(parent, level + 1);
        }

        /// <summary>
        /// Cuts text into fixed-width chunks with no regard for word boundaries. AppendLine adds a
        /// newline after every chunk, including the last one. For example, 80 characters with a
        /// width of 35 give lines of 35, 35 and 10 characters.
        /// </summary>
        private string InsertLineBreaks(string text, int maxLineLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLineLength)
                return text;

            StringBuilder sb = new StringBuilder();
            int start = 0;

            while (start < text.Length)
            {
                int length = Math.Min(maxLineLength, text.Length - start);
                sb.AppendLine(text.Substring(start, length));
                start += length;
            }

            return sb.ToString();
        }

        public Settings GetSettings()
        {
            return AppSettings;
        }

        /// <summary>
        /// Makes four updates in order: the editor draws the note, the model gets the annotation,
        /// the history records the action, and then the JSON, history and modified flag are saved
        /// and the page redrawn.
        /// </summary>
        public void AddReplyToComment(Annotation parentComment, string replyText, string author)
        {
            if (_editor == null)
            {
                CustomMessageBox.Show("Сначала откройте документ", "Информация",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int existingRepliesCount = Document.Annotations.Count(a => a.ParentAnnotationId == parentComment.Id);
            // Each further reply is moved 5 units further from the parent so that reply icons do
            // not overlap. With 2 existing replies the offset is 10 + 2 * 5 = 20, so a parent at
            // (100, 200) gets its reply at (120, 220).
            float offset = 10 + existingRepliesCount * 5;
            PointF position = new PointF(parentComment.Bounds.X + offset, parentComment.Bounds.Y + offset);

            string flagPath = Path.Combine(Application.StartupPath, "Resources", "flag.png");

            // The editor draws the note at the offset position, and the stored reply's bounds are
            // moved from the parent's by the same offset.
            _editor.AddNote(CurrentPage, position, replyText, author, flagPath);

            // The offset is always a whole number here, so the int cast loses nothing and the
            // stored bounds match the drawn position.
            var replyBounds = parentComment.Bounds;
            replyBounds.Offset((int)offset, (int)offset);

            var replyAnnotation = new Annotation
            {
                PageNumber = CurrentPage,
                Bounds = replyBounds,
                Color = Color.FromArgb(100, 150, 200),
                Type = AnnotationType.Note,
                Text = flagPath,
                NoteText = replyText,
                Author = author,
                ParentAnnotationId = parentComment.Id,
                CreatedAt = DateTime.Now,
                Id = Guid.NewGuid().ToString()
            };

            Document.Annotations.Add(replyAnnotation);

            // Recomputed from the list after the new reply was added, so it counts this reply as
            // well, but only direct replies.
            parentComment.ReplyCount = Document.Annotations.Count(a => a.ParentAnnotationId == parentComment.Id);

            // The history action gets the same annotation instance that was added to the model.
            _pdfViewer.GetCurrentPageHistory().AddAction(new AddNoteAction(_pdfViewer, CurrentPage, position, flagPath, replyText, author, replyAnnotation));

            Document.SaveAnnotationsToJson();
            _pdfViewer.SaveHistory();
            _pdfViewer.SetModified(true);
            _pdfViewer.RefreshPage();
        }

        /// <summary>
        /// Counts top-level notes on the page plus their direct replies. Replies are counted by
        /// parent id alone, whatever page or type they have, and replies nested deeper are not
        /// counted.
        /// </summary>
        public int GetTotalCommentsCount(int pageNumber)
        {
            var allComments = Document.Annotations
                .Where(a => a.PageNumber == pageNumber && a.Type == AnnotationType.Note && string.IsNullOrEmpty(a.ParentAnnotationId))
                .ToList();

            int totalCount = allComments.Count;

            foreach (var parent in allComments)
            {
                var replies = Document.Annotations.Count(a => a.ParentAnnotationId == parent.Id);
                totalCount += replies;
            }

            return totalCount;
        }

        public void ShowCommentGroupsForm(int page)
        {
            Form groupForm = CreateCustomForm($"Комментарии - Страница {page + 1}", 600, 550);

            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                Location = new Point(10, 45),
                Size = new Size(580, 450),
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            Button btnClose = new Button
            {
                Text = "Закрыть",
                Location = new Point(235, 505),
                Size = new Size(100, 35),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(100, 100, 100),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) => groupForm.Close();

            groupForm.Controls.Add(panel);
            groupForm.Controls.Add(btnClose);

            // Sorted by CreatedAt, so groups and the replies inside each group appear oldest
            // first.
            var allComments = Document.Annotations
                .Where(a => a.PageNumber == page && a.Type == AnnotationType.Note)
                .OrderBy(a => a.CreatedAt)
                .ToList();

            // Each top-level note forms one group. Only direct replies that are themselves Note
            // annotations on this page are listed under it; deeper replies get no group and are
            // not shown.
            foreach (var group in allComments.Where(a => string.IsNullOrEmpty(a.ParentAnnotationId)).
                     Select(parent => new
                     {
                         Parent = parent,
                         Replies = allComments.Where(r => r.ParentAnnotationId == parent.Id).ToList()
                     }).ToList())
            {
                int textHeight = CalculateTextHeight(group.Parent.NoteText ?? "", 490, 8);
                int headerHeight = 28;
                int padding = 10;
                // The group panel starts with the header, the measured text and padding, and grows
                // by each reply's height below.
                int containerHeight = headerHeight + textHeight + padding;

                Panel groupPanel = new Panel
                {
                    Width = 540,
                    Height = containerHeight,
                    Margin = new Padding(5),
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = GetLightColor(group.Parent.Id),
                    AutoSize = false
                };

                Label lblHeader = new Label
                {
                    Text = $"{group.Parent.Author} - {group.Parent.CreatedAt:HH:mm dd.MM}",
                    Location = new Point(5, 5),
                    Width = 400,
                    Height = 22,
                    Font = new Font("Segoe UI", 9, FontStyle.Italic),
                    ForeColor = Color.Gray
                };

                Label lblContent = new Label
                {
                    Text = group.Parent.NoteText ?? "",
                    Location = new Point(5, 30),
                    Width = 490,
                    Height = textHeight,
                    Font = new Font("Segoe UI", 9),
                    AutoSize = false,
                    AutoEllipsis = false,
                    UseCompatibleTextRendering = true
                };

                groupPanel.Controls.Add(lblHeader);
                groupPanel.Controls.Add(lblContent);

                // The first reply goes 5 pixels below the parent's block, and each next reply goes
                // below the one before.
                int yPos = containerHeight + 5;

                foreach (var reply in group.Replies)
                {
                    int replyTextHeight = CalculateTextHeight(reply.NoteText ?? "", 490, 8f);
                    int replyContainerHeight = replyTextHeight + padding;

                    Label lblReply = new Label
                    {
                        Text = $"↳ {reply.Author}: {reply.NoteText}",
                        Location = new Point(15, yPos),
                        Width = 515,
                        Height = replyTextHeight,
                        Font = new Font("Segoe UI", 8),
                        ForeColor = Color.DimGray,
                        AutoSize = false,
                        AutoEllipsis = false,
                        UseCompatibleTextRendering = true
                    };

                    groupPanel.Controls.Add(lblReply);
                    groupPanel.Height += replyContainerHeight;
                    yPos += replyContainerHeight;
                }

                panel.Controls.Add(groupPanel);
            }

            // Shown modally, so this call does not return until the dialog is closed.
            groupForm.ShowDialog();
        }

        /// <summary>
        /// Measures wrapped text at the given width in the same font family used by the labels,
        /// adds 20 pixels and clamps the result to 35 to 350. For example, a measured height of
        /// 47.3 becomes 48 + 20 = 68; empty text gives 35 at once.
        /// </summary>
        private int CalculateTextHeight(string text, int maxWidth, float fontSize)
        {
            if (string.IsNullOrEmpty(text))
                return 35;

            // A Graphics object for the screen is used because no control has been laid out yet
            // when the height is needed.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            using (Font font = new Font("Segoe UI", fontSize))
            {
                StringFormat format = new StringFormat();
                format.Alignment = StringAlignment.Near;
                format.LineAlignment = StringAlignment.Near;
                format.Trimming = StringTrimming.Word;
                format.FormatFlags = StringFormatFlags.LineLimit;

                SizeF measured = g.MeasureString(text, font, maxWidth, format);

                int height = (int)Math.Ceiling(measured.Height) + 20;

                return Math.Max(35, Math.Min(350, height));
            }
        }

        /// <summary>
        /// Seeds the random generator with the id's hash code, so an id gives the same colour as
        /// long as GetHashCode returns the same value. Alpha 20 makes the colour a faint tint over
        /// the panel.
        /// </summary>
        private Color GetLightColor(string id)
        {
            Random rnd = new Random(id.GetHashCode());
            return Color.FromArgb(20,
                rnd.Next(100, 200),
                rnd.Next(100, 200),
                rnd.Next(100, 200));
        }

        /// <summary>
        /// Builds a borderless form with its own title bar and close button. The caller adds its
        /// content below the 35-pixel bar.
        /// </summary>
        private Form CreateCustomForm(string title, int width, int height)
        {
            Form form = new Form
            {
                Text = title,
                Size = new Size(width, height),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.None,
                BackColor = Color.FromArgb(156, 156, 156)
            };

            Panel titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };

            Label lblTitle = new Label
            {
                Text = title,
                Location = new Point(10, 8),
                Size = new Size(210, 20),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };

            Button btnClose = new Button
            {
                Text = "✖",
                Location = new Point(width - 35, 5),
                Size = new Size(30, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) => form.Close();

            titleBar.Controls.Add(lblTitle);
            titleBar.Controls.Add(btnClose);
            // A left press on the title bar releases mouse capture first and then sends the form
            // the message, so the bar no longer holds the mouse.
            titleBar.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(form.Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
                }
            };

            form.Controls.Add(titleBar);

            // Keeps the close button pinned 35 pixels from the right edge whenever the form
            // changes size.
            form.Resize += (s, e) =>
            {
                btnClose.Location = new Point(form.Width - 35, 5);
                lblTitle.Text = title;
            };

            return form;
        }
    }
}
