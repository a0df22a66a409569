/*
 * Shows the OCR text recognised for one PDF page in an editable box sized like that page, and
 * writes the result back in one of three ways. The constructor splits the text into lines, builds
 * the window and the page-sized editor, then loads the text, in that order. While the user edits,
 * the code flags any line wider than the page. The user may also cut the text into separate
 * blocks. GetEffectiveBlocks feeds those blocks, or the whole text, to one of three writers: a new
 * page, a replacement of the source page, or a standalone PDF file.
 */
using PelsaTor.Controls;
using PelsaTor.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PelsaTor.Forms
{
    public class OcrTextViewer : Form
    {
        // API для перемещения окна
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        /// <summary>
        /// The title-bar MouseDown handler calls ReleaseCapture and then SendMessage on the form
        /// handle, so dragging the title bar moves this borderless window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        private readonly PdfViewer _viewer;
        private readonly int _sourcePage;
        /// <summary>
        /// Keeps the recognised text as lines, split once in the constructor; SetText joins them
        /// back into the editor.
        /// </summary>
        private readonly string[] _originalLines;
        /// <summary>
        /// Fixed screen resolution used to turn PDF points into pixels; 72 points make one inch.
        /// </summary>
        private readonly float _screenDpi = 96f;
        /// <summary>
        /// The page size in points falls back to these values when the document metadata has no
        /// size for the source page.
        /// </summary>
        private float _pageWidthPoints = 595f;
        private float _pageHeightPoints = 842f;

        private RichTextBox _richTextBox;
        private Panel _contentPanel;
        private Panel _scrollablePanel;
        private CustomVScrollBar _vScrollBar;

        /// <summary>
        /// Page size in pixels at _screenDpi. The content panel takes this size, so the editor has
        /// the on-screen width of the real page.
        /// </summary>
        private float _basePageWidthPx;
        private float _basePageHeightPx;

        private Panel _titleBar;
        /// <summary>
        /// Space above and below the page inside the scrollable area; UpdateScrollBar counts both
        /// margins in the scroll range.
        /// </summary>
        private const int CONTENT_TOP_MARGIN = 40;
        private const int CONTENT_BOTTOM_MARGIN = 40;
        /// <summary>
        /// Holds the result of the last overflow check, so CheckOverflow changes colours only when
        /// the state flips.
        /// </summary>
        private bool _isOverflow = false;
        private Panel _overflowIndicator;
        /// <summary>
        /// Split mode is toggled by the split button. _blocks collects the selected pieces, and
        /// _textBeforeSplit lets a cancel restore the editor text.
        /// </summary>
        private bool _splitMode = false;
        private List<string> _blocks = new List<string>();
        private string _textBeforeSplit = string.Empty;

        public OcrTextViewer(PdfViewer viewer, int pageNumber, string recognizedText)
        {
            _viewer = viewer;
            _sourcePage = pageNumber;
            // "\r\n" is listed before "\n", so a Windows line break is taken whole and leaves no
            // stray \r. A null text gives an empty array, which becomes an empty editor.
            _originalLines = recognizedText?.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None) ?? new string[0];
            // The order matters. CreateScrollableArea needs the pixel size from CalculatePageSize.
            // SetText needs the RichTextBox, and setting the text raises TextChanged, which runs
            // CheckOverflow. UpdateScrollBar needs both panels to exist.
            InitializeComponent();
            CalculatePageSize();
            CreateScrollableArea();
            SetText();
            UpdateScrollBar();
        }

        /// <summary>
        /// Builds the title bar and the bottom button row, and wires the split workflow. "Split"
        /// saves the text and shows the add and finish buttons. "Add block" moves the current
        /// selection into _blocks and removes it from the editor; an empty selection only shows a
        /// message. "Finish" appends the trimmed rest as a last block and shows all blocks under
        /// numbered headers. Pressing the split button again before finishing restores the saved
        /// text and clears _blocks.
        /// </summary>
        private void InitializeComponent()
        {
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.FromArgb(60, 60, 60);
            StartPosition = FormStartPosition.CenterParent;
            AutoScroll = false;
            MinimumSize = new Size(830, 600);

            _titleBar = new Panel { Dock = DockStyle.Top, Height = 35, BackColor = Color.FromArgb(70, 70, 70) };
            var lblTitle = new Label
            {
                Text = $"Проверьте полученный текст - страницы {_sourcePage + 1}",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(10, 8),
                AutoSize = true
            };
            var btnClose = new Button
            {
                Text = "✖",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Size = new Size(30, 25),
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) => Close();
            _titleBar.Controls.Add(lblTitle);
            _titleBar.Controls.Add(btnClose);

            _titleBar.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, new IntPtr(0x2), IntPtr.Zero);
                }
            };

            Controls.Add(_titleBar);
            var buttonPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 35,
                Padding = new Padding(5),
                BackColor = Color.FromArgb(60, 60, 60)
            };

            var btnInsertAsNew = new Button
            {
                Text = "На новую",
                Size = new Size(130, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White
            };
            var btnReplaceCurrent = new Button
            {
                Text = "На текущую",
                Size = new Size(130, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White
            };
            var btnExport = new Button
            {
                Text = "Новый PDF",
                Size = new Size(130, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White
            };
            var btnSplitBlocks = new Button
            {
                Text = "Разделить",
                Size = new Size(130, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White
            };
            var btnAddBlock = new Button
            {
                Text = "Добавить блок",
                Size = new Size(130, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                Visible = false
            };
            var btnFinishSplit = new Button
            {
                Text = "Завершить",
                Size = new Size(130, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                Visible = false
            };

            btnInsertAsNew.Click += (s, e) => InsertAsNewPage();
            btnReplaceCurrent.Click += (s, e) => ReplaceCurrentPage();
            btnExport.Click += (s, e) => ExportToFile();

            btnSplitBlocks.Click += (s, e) =>
            {
                _splitMode = !_splitMode;
                if (_splitMode)
                {
                    _textBeforeSplit = _richTextBox.Text;
                    _blocks.Clear();
                    btnSplitBlocks.Text = "Отменить";
                    btnAddBlock.Visible = true;
                    btnFinishSplit.Visible = true;
                    _richTextBox.BackColor = Color.FromArgb(255, 255, 230); // лёгкий желтоватый фон
                }
                else
                {
                    _richTextBox.Text = _textBeforeSplit;
                    _blocks.Clear();
                    btnSplitBlocks.Text = "Разделить";
                    btnAddBlock.Visible = false;
                    btnFinishSplit.Visible = false;
                    _richTextBox.BackColor = Color.White;
                }
            };

            btnAddBlock.Click += (s, e) =>
            {
                if (!_splitMode || string.IsNullOrEmpty(_richTextBox.SelectedText))
                {
                    CustomMessageBox.Show("Выделите текст для блока.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string block = _richTextBox.SelectedText;
                _blocks.Add(block);
                // удаляем выделенный текст из RichTextBox
                int start = _richTextBox.SelectionStart;
                int len = _richTextBox.SelectionLength;
                _richTextBox.Text = _richTextBox.Text.Remove(start, len);
                _richTextBox.SelectionStart = Math.Min(start, _richTextBox.TextLength);
            };

            btnFinishSplit.Click += (s, e) =>
            {
                if (!_splitMode)
                    return;
                string remaining = _richTextBox.Text.Trim();
                if (!string.IsNullOrEmpty(remaining))
                    _blocks.Add(remaining);
                _splitMode = false;
                btnSplitBlocks.Text = "Разделить";
                btnAddBlock.Visible = false;
                btnFinishSplit.Visible = false;
                _richTextBox.BackColor = Color.White;
                _richTextBox.Text = string.Join(Environment.NewLine, _blocks.Select((b, i) => $"=== Блок {i + 1} ===\r\n{b}"));
            };

            int x = 7;
            btnInsertAsNew.Location = new Point(x, 2);
            x += 137;
            btnReplaceCurrent.Location = new Point(x, 2);
            x += 137;
            btnExport.Location = new Point(x, 2);
            x += 137;
            btnSplitBlocks.Location = new Point(x, 2);
            x += 137;
            btnAddBlock.Location = new Point(x, 2);
            x += 137;
            btnFinishSplit.Location = new Point(x, 2);

            buttonPanel.Controls.AddRange(new Control[]
            {
                btnInsertAsNew, btnReplaceCurrent, btnExport,
                btnSplitBlocks, btnAddBlock, btnFinishSplit
            });
            Controls.Add(buttonPanel);
            Resize += (s, e) =>
            {
                btnClose.Location = new Point(ClientSize.Width - 35, 5);
                UpdateScrollBar();
            };
            btnClose.Location = new Point(ClientSize.Width - 35, 5);
        }

        /// <summary>
        /// When no document or metadata is present, the fallback size is used. For example, 595 ×
        /// 842 points at 96/72 gives 793.3 × 1122.7 pixels.
        /// </summary>
        private void CalculatePageSize()
        {
            var pageSize = _viewer.GetDocument()?.Metadata?.GetPageSize(_sourcePage);
            if (pageSize != null)
            {
                _pageWidthPoints = pageSize.Width;
                _pageHeightPoints = pageSize.Height;
            }
            _basePageWidthPx = _pageWidthPoints * (_screenDpi / 72f);
            _basePageHeightPx = _pageHeightPoints * (_screenDpi / 72f);
        }

        private void CreateScrollableArea()
        {
            // The outer panel is docked to fill the form and does its own scrolling: AutoScroll is
            // off, and the custom scroll bar moves the content panel instead.
            _scrollablePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                AutoScroll = false
            };
            Controls.Add(_scrollablePanel);
            // The content panel is cast down to whole pixels, so 793.3 × 1122.7 becomes 793 ×
            // 1122. It sits 20 px from the left and CONTENT_TOP_MARGIN from the top.
            _contentPanel = new Panel
            {
                BackColor = Color.White,
                Size = new Size((int)_basePageWidthPx, (int)_basePageHeightPx),
                Location = new Point(20, CONTENT_TOP_MARGIN)
            };
            _contentPanel.Paint += (s, e) =>
            {
                if (_isOverflow)
                {
                    using (var pen = new Pen(Color.Red, 2))
                    {
                        e.Graphics.DrawLine(pen, _contentPanel.Width - 5, 0, _contentPanel.Width - 5, _contentPanel.Height);
                    }
                }
            };
            // WordWrap is off, so long lines stay long and CheckOverflow can measure them against
            // the page width. The box's own scroll bars are off because the outer panel scrolls.
            _richTextBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                WordWrap = false,
                ScrollBars = RichTextBoxScrollBars.None,
                BackColor = Color.White,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 10)
            };
            _richTextBox.TextChanged += (s, e) => CheckOverflow();
            _contentPanel.Controls.Add(_richTextBox);
            // A second red marker, 2 px wide, is laid over the editor; CheckOverflow sets its
            // visibility, height and position.
            _overflowIndicator = new Panel
            {
                Width = 2,
                BackColor = Color.Red,
                Visible = false
            };
            _contentPanel.Controls.Add(_overflowIndicator);
            _overflowIndicator.BringToFront();
            _vScrollBar = new CustomVScrollBar
            {
                Width = 12,
                TrackColor = Color.FromArgb(240, 240, 240),
                ThumbColor = Color.FromArgb(160, 160, 160),
                ThumbHoverColor = Color.FromArgb(120, 120, 120),
                BorderColor = Color.FromArgb(180, 180, 180),
                SmallChange = 20,
                LargeChange = _scrollablePanel.Height
            };
            // Scrolling moves the page up by the scroll value. Value 0 puts the page top at 40;
            // value 300 puts it at -260.
            _vScrollBar.ValueChanged += (s, e) => { _contentPanel.Top = CONTENT_TOP_MARGIN - _vScrollBar.Value; };
            // The same handler serves the outer panel, the page panel and the editor, so the wheel
            // scrolls wherever the pointer is. The handler does nothing while the bar is hidden or
            // has no range.
            void OnMouseWheelLocal(object sender, MouseEventArgs e)
            {
                if (_vScrollBar.Visible && _vScrollBar.Maximum > 0)
                {
                    // Wheel up (positive Delta) lowers the value by SmallChange. The result is
                    // clamped to 0..Maximum, so from value 10 one wheel-up step gives 0, not -10.
                    int delta = e.Delta > 0 ? -_vScrollBar.SmallChange : _vScrollBar.SmallChange;
                    int newValue = _vScrollBar.Value + delta;
                    newValue = Math.Max(0, Math.Min(newValue, _vScrollBar.Maximum));
                    _vScrollBar.Value = newValue;
                }
            }
            _scrollablePanel.Controls.Add(_vScrollBar);
            _scrollablePanel.Controls.Add(_contentPanel);
            _scrollablePanel.MouseWheel += OnMouseWheelLocal;
            _contentPanel.MouseWheel += OnMouseWheelLocal;
            _richTextBox.MouseWheel += OnMouseWheelLocal;
            // A click on the empty area takes focus away from other controls, but only when the
            // editor is not being edited, so an active edit keeps focus.
            _scrollablePanel.MouseClick += (s, e) =>
            {
                if (!_richTextBox.Focused)
                {
                    _scrollablePanel.Focus();
                }
            };
            _richTextBox.MouseClick += (s, e) =>
            {
                _richTextBox.Focus();
            };
        }

        /// <summary>
        /// Sets the scroll range so the page and both margins can be scrolled fully into view. With
        /// a page of 1122 px and a viewport of 530 px, the range is 1122 + 80 - 530 = 672. When the
        /// range is 0, the bar is hidden.
        /// </summary>
        private void UpdateScrollBar()
        {
            // Resize can fire before CreateScrollableArea has run, so the method returns while the
            // controls do not exist yet.
            if (_scrollablePanel == null || _vScrollBar == null)
                return;
            int viewportHeight = _scrollablePanel.ClientSize.Height;
            int contentTotalHeight = _contentPanel.Height + (CONTENT_TOP_MARGIN * 2);
            int scrollRange = Math.Max(0, contentTotalHeight - viewportHeight);
            _vScrollBar.Maximum = scrollRange;
            _vScrollBar.LargeChange = viewportHeight;
            _vScrollBar.SmallChange = 20;
            _vScrollBar.Visible = scrollRange > 0;
            // This lowers the value when a bigger window shrinks the range. Setting the value
            // moves the page through the ValueChanged handler.
            if (_vScrollBar.Value > scrollRange)
                _vScrollBar.Value = scrollRange;
            // The bar goes 5 px to the right of the page. If that would pass the panel edge, it is
            // pinned 2 px inside it. For example, with a panel 800 px wide and a page right edge
            // of 813, 818 + 12 > 800, so the bar goes at 786.
            int scrollBarLeft = _contentPanel.Right + 5;
            if (scrollBarLeft + _vScrollBar.Width > _scrollablePanel.ClientSize.Width)
                scrollBarLeft = _scrollablePanel.ClientSize.Width - _vScrollBar.Width - 2;
            _vScrollBar.Location = new Point(scrollBarLeft, 2);
            _vScrollBar.Height = viewportHeight - 4;
            _vScrollBar.BringToFront();
        }

        /// <summary>
        /// Measures each non-empty editor line with the editor's font. Overflow is any line wider
        /// than the page width minus 10 px, so 783 px for a 793-px page. The check stops at the
        /// first such line.
        /// </summary>
        private void CheckOverflow()
        {
            if (_richTextBox == null || _contentPanel == null)
                return;
            int pageWidth = _contentPanel.Width;
            if (pageWidth <= 0) return;
            bool hasOverflow = false;
            using (Graphics g = _richTextBox.CreateGraphics())
            {
                foreach (string line in _richTextBox.Lines)
                {
                    if (string.IsNullOrEmpty(line)) continue;
                    SizeF size = g.MeasureString(line, _richTextBox.Font);
                    if (size.Width > pageWidth - 10)
                    {
                        hasOverflow = true;
                        break;
                    }
                }
            }
            // Colours change only when the state flips. When overflow is cleared, the page panel
            // is also reset to white.
            if (hasOverflow != _isOverflow)
            {
                _isOverflow = hasOverflow;
                if (_isOverflow)
                {
                    _richTextBox.BackColor = System.Drawing.Color.FromArgb(255, 253, 221, 230);
                }
                else
                {
                    _richTextBox.BackColor = System.Drawing.Color.White;
                    _contentPanel.BackColor = System.Drawing.Color.White;
                }
            }
            // The marker's visibility follows the flag on every call. Its size and position are
            // refreshed only while overflow holds.
            if (_overflowIndicator != null)
            {
                _overflowIndicator.Visible = _isOverflow;
                if (_isOverflow)
                {
                    _overflowIndicator.Height = _contentPanel.Height;
                    _overflowIndicator.Location = new System.Drawing.Point(_contentPanel.Width - 4, 0);
                }
            }
        }

        /// <summary>
        /// A form resize also re-runs the overflow check after the scroll bar update.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateScrollBar();
            CheckOverflow();
        }

        private void SetText()
        {
            // Lines are joined with the system line break, so the editor shows the text as it was
            // split in the constructor.
            _richTextBox.Text = string.Join(Environment.NewLine, _originalLines);
        }

        /// <summary>
        /// With no collected blocks, the whole trimmed editor text is a single block. Otherwise the
        /// live _blocks list is returned, and the editor text is not read. The writers skip blank
        /// blocks, and each of them stops if every block is blank.
        /// </summary>
        private List<string> GetEffectiveBlocks()
        {
            if (_blocks.Count == 0)
                return new List<string> { _richTextBox.Text.Trim() };
            return _blocks;
        }

        private void InsertAsNewPage()
        {
            List<string> blocks = GetEffectiveBlocks();
            if (blocks.Count == 0 || blocks.All(string.IsNullOrWhiteSpace))
                return;
            PdfDocumentModel doc = _viewer.GetDocument();
            if (doc == null)
                return;
            // TotalPages is read before AddNewPage. AddNewPage receives the last existing index
            // (newPageIndex - 1); the annotations and GoToPage then use newPageIndex as the new
            // page's number.
            int newPageIndex = doc.TotalPages;
            _viewer.AddNewPage(newPageIndex - 1);
            // The width is looked up after the page is added. If there is no size for it, the
            // width falls back to 595 points.
            float width = 595f;
            PageSizeInfo psize = doc.Metadata?.GetPageSize(newPageIndex);
            if (psize != null) { width = psize.Width; float _ = psize.Height; }
            TextSettings textSettings = new TextSettings { Color = Color.Black, FontName = "Times-Roman", FontSize = 9f, Bold = false, Italic = false, Underline = false, CharacterSpacing = 0f, Alignment = TextAlignment.Left, LineSpacing = 1.2f };
            // Blocks are stacked down the page from 20 points. Each block is lines × 9 × 1.2 + 10
            // high and is followed by a 10-point gap. A three-line block is 42.4 high, so the next
            // one starts at 72.4.
            float top = 20f;
            foreach (string block in blocks)
            {
                if (string.IsNullOrWhiteSpace(block)) continue;
                string[] lines = block.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                string combinedText = string.Join(Environment.NewLine, lines);
                float height = (lines.Length * textSettings.FontSize * textSettings.LineSpacing) + 10f;
                // Each block becomes one text annotation 10 points from the left edge and width -
                // 14 wide. It keeps both the joined text and the separate lines.
                Annotation annotation = new Annotation
                {
                    PageNumber = newPageIndex,
                    Bounds = new RectangleF(10, top, width - 14, height),
                    Color = textSettings.Color,
                    Text = combinedText,
                    Type = AnnotationType.Text,
                    FontName = textSettings.FontName,
                    FontSize = textSettings.FontSize,
                    FontBold = textSettings.Bold,
                    FontItalic = textSettings.Italic,
                    FontUnderline = textSettings.Underline,
                    CharacterSpacing = textSettings.CharacterSpacing,
                    TextAlignment = textSettings.Alignment,
                    LineSpacing = textSettings.LineSpacing,
                    TextLines = lines.ToList()
                };
                doc.Annotations.Add(annotation);
                top += height + 10f;
            }
            // The annotations are saved and the document is marked modified before the viewer
            // switches to the new page and rebuilds and redraws, so the new annotations are
            // included in the redraw.
            doc.SaveAnnotationsToJson();
            _viewer.SetModified(true);
            _viewer.GoToPage(newPageIndex);
            _viewer.RebuildSelectableList();
            _viewer.RenderCurrentPage();
            CustomMessageBox.Show("Текст вставлен на новую страницу.", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }

        private void ReplaceCurrentPage()
        {
            List<string> blocks = GetEffectiveBlocks();
            if (blocks.Count == 0 || blocks.All(string.IsNullOrWhiteSpace))
                return;
            PdfDocumentModel doc = _viewer.GetDocument();
            if (doc == null)
                return;
            // The whole source page is covered, using the metadata size or the fallback size.
            float width = 595f, height = 842f;
            PageSizeInfo psize = doc.Metadata?.GetPageSize(_sourcePage);
            if (psize != null) { width = psize.Width; height = psize.Height; }
            // The ToList copy lets the code remove items from the collection it is searching. Only
            // the page's non-background annotations are removed here.
            foreach (Annotation ann in doc.Annotations.Where(a => a.PageNumber == _sourcePage && !a.IsBackground).ToList())
                doc.Annotations.Remove(ann);
            // Only the first background annotation of the page is removed before a new one is
            // added.
            Annotation existingBg = doc.Annotations.FirstOrDefault(a => a.PageNumber == _sourcePage && a.IsBackground);
            if (existingBg != null)
                doc.Annotations.Remove(existingBg);
            // A white, fully opaque highlight is drawn over the whole page and marked
            // IsBackground. It covers the old page content under the new text.
            Annotation bgRect = new Annotation
            {
                PageNumber = _sourcePage,
                Bounds = new RectangleF(0, 0, width, height),
                Color = Color.White,
                Opacity = 255,
                Type = AnnotationType.Highlight,
                CreatedAt = DateTime.Now,
                IsBackground = true
            };
            doc.Annotations.Add(bgRect);
            TextSettings textSettings = new TextSettings { Color = Color.Black, FontName = "Times-Roman", FontSize = 9f, Bold = false, Italic = false, Underline = false, CharacterSpacing = 0f, Alignment = TextAlignment.Left, LineSpacing = 1.2f };
            float top = 20f;
            foreach (string block in blocks)
            {
                if (string.IsNullOrWhiteSpace(block)) continue;
                string[] lines = block.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                string combinedText = string.Join(Environment.NewLine, lines);
                float blockHeight = (lines.Length * textSettings.FontSize * textSettings.LineSpacing) + 10f;
                // The replacement text has a 20-point margin on both sides, so it is width - 40
                // wide. It uses the same vertical stacking as the insert on a new page.
                Annotation annotation = new Annotation
                {
                    PageNumber = _sourcePage,
                    Bounds = new RectangleF(20, top, width - 40, blockHeight),
                    Color = textSettings.Color,
                    Text = combinedText,
                    Type = AnnotationType.Text,
                    FontName = textSettings.FontName,
                    FontSize = textSettings.FontSize,
                    FontBold = textSettings.Bold,
                    FontItalic = textSettings.Italic,
                    FontUnderline = textSettings.Underline,
                    CharacterSpacing = textSettings.CharacterSpacing,
                    TextAlignment = textSettings.Alignment,
                    LineSpacing = textSettings.LineSpacing,
                    TextLines = lines.ToList()
                };
                doc.Annotations.Add(annotation);
                top += blockHeight + 10f;
            }
            doc.SaveAnnotationsToJson();
            _viewer.SetModified(true);
            _viewer.RebuildSelectableList();
            _viewer.RenderCurrentPage();
            CustomMessageBox.Show("Текст заменён.", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }

        /// <summary>
        /// Builds a one-page PDF in the user's Documents folder, in a PelsaTor subfolder. The file
        /// name joins the project base name with the 1-based page number. Any exception is shown to
        /// the user, and the form then stays open.
        /// </summary>
        private void ExportToFile()
        {
            try
            {
                string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PelsaTor");
                System.IO.Directory.CreateDirectory(folder);
                string baseName = _viewer.GetProjectBaseName();
                string fileName = $"{baseName}_страница_{(_sourcePage + 1)}.pdf";
                string outputPath = System.IO.Path.Combine(folder, fileName);
                // An existing file is overwritten only after the user answers Yes. This question
                // comes before the check for text to export.
                if (System.IO.File.Exists(outputPath))
                {
                    var result = CustomMessageBox.Show(
                        $"Файл {fileName} уже существует. Перезаписать?",
                        "Подтверждение",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);
                    if (result != DialogResult.Yes)
                        return;
                }
                List<string> blocks = GetEffectiveBlocks();
                if (blocks.Count == 0 || blocks.All(string.IsNullOrWhiteSpace))
                {
                    CustomMessageBox.Show("Нет текста для экспорта.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The exported page always uses the fixed 595 × 842-point size and is filled
                // white, whatever size the source page has.
                using (PdfSharp.Pdf.PdfDocument doc = new PdfSharp.Pdf.PdfDocument())
                {
                    PdfSharp.Pdf.PdfPage page = doc.AddPage();
                    page.Width = PdfSharp.Drawing.XUnit.FromPoint(595);
                    page.Height = PdfSharp.Drawing.XUnit.FromPoint(842);
                    using (PdfSharp.Drawing.XGraphics g = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
                    {
                        g.DrawRectangle(
                            new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColors.White),
                            0, 0, page.Width, page.Height);
                    }
                    float fontSize = 9f;
                    float lineSpacing = fontSize * 1.2f;
                    float currentTop = 20f;
                    float marginLeft = 20f;
                    float marginRight = 20f;
                    float blockSpacing = 10f;
                    foreach (string block in blocks)
                    {
                        if (string.IsNullOrWhiteSpace(block))
                            continue;
                        string[] lines = block.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                        // In the export, a block is lines × 10.8 high, with no extra padding,
                        // unlike the in-document annotations.
                        float blockHeight = lines.Length * lineSpacing;
                        string combinedText = string.Join("\n", lines);
                        // Each block is written as a raw FreeText annotation dictionary, with the
                        // text in /Contents and a new GUID in /NM.
                        PdfSharp.Pdf.PdfDictionary freeText = new PdfSharp.Pdf.PdfDictionary();
                        freeText.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/Annot");
                        freeText.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/FreeText");
                        freeText.Elements["/Contents"] = new PdfSharp.Pdf.PdfString(combinedText);
                        freeText.Elements["/T"] = new PdfSharp.Pdf.PdfString("OCR");
                        freeText.Elements["/NM"] = new PdfSharp.Pdf.PdfString(Guid.NewGuid().ToString());
                        freeText.Elements["/F"] = new PdfSharp.Pdf.PdfInteger(4);
                        double x = marginLeft;
                        // PDF coordinates start at the bottom of the page, so the top-based offset
                        // is flipped. A three-line block at top 20 is 32.4 high, which gives y =
                        // 842 - 52.4 = 789.6 and /Rect [20, 789.6, 575, 822].
                        double y = page.Height.Point - (currentTop + blockHeight);
                        double w = page.Width.Point - marginLeft - marginRight;
                        double h = blockHeight;
                        PdfSharp.Pdf.PdfArray rect = new PdfSharp.Pdf.PdfArray();
                        rect.Elements.Add(new PdfSharp.Pdf.PdfReal(x));
                        rect.Elements.Add(new PdfSharp.Pdf.PdfReal(y));
                        rect.Elements.Add(new PdfSharp.Pdf.PdfReal(x + w));
                        rect.Elements.Add(new PdfSharp.Pdf.PdfReal(y + h));
                        freeText.Elements["/Rect"] = rect;
                        // The default appearance sets Times-Roman at fontSize and a black fill
                        // colour.
                        string da = $"/Times-Roman {fontSize} Tf 0 0 0 rg";
                        freeText.Elements["/DA"] = new PdfSharp.Pdf.PdfString(da);
                        // The dictionary is registered as an indirect object, so the page's
                        // /Annots array can hold a reference to it. The array is created on first
                        // use.
                        doc.Internals.AddObject(freeText);
                        PdfSharp.Pdf.PdfArray annots = page.Elements.GetArray("/Annots");
                        if (annots == null)
                        {
                            annots = new PdfSharp.Pdf.PdfArray();
                            page.Elements["/Annots"] = annots;
                        }
                        annots.Elements.Add(PdfSharp.Pdf.Advanced.PdfInternals.GetReference(freeText));
                        currentTop += blockHeight + blockSpacing;
                    }
                    doc.Save(outputPath);
                }
                CustomMessageBox.Show($"PDF сохранён:\n{outputPath}", "Экспорт выполнен", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ошибка при экспорте: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
