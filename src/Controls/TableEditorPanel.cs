/*
 * Provides a docked Windows Forms editor for a TableData model. The user sets the table's size,
 * colours, font and total width, edits cell text in a grid preview, and applies the result, which
 * is handed to the host through TableDataApplied. _currentTableData is the one shared model:
 * nearly every action changes it and then calls UpdateDataGridView, which discards and rebuilds
 * the grid and then rebuilds the row and column buttons that replace the hidden grid headers.
 * Sizes are stored in points and converted to pixels with the viewer's screen DPI and the preview
 * zoom, and the width trackbar is the source of the table's total width. Public helpers for
 * sorting, sums, fills, search and replace, transposing and CSV each change the same model and
 * refresh the grid, and templates are saved as JSON files in a per-user folder. EnterEditMode
 * switches to updating an existing annotation's table, and ResetToDefault returns to inserting a
 * fresh 5×3 table.
 */
using PelsaTor.Forms;
using PelsaTor.Helpers;
using PelsaTor.Models;
using PelsaTor.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TableData = PelsaTor.Models.TableData;

namespace PelsaTor.Controls
{
    /// <summary>
    /// A plain Panel, so the host docks it and shows it by setting Visible; the Cancel and delete
    /// buttons hide it themselves by setting Visible to false.
    /// </summary>
    public class TableEditorPanel : Panel
    {
        /// <summary>
        /// Source of the page size and the screen DPI. It stays null until SetViewer runs, and
        /// until then an 842-point maximum and 96 DPI are used.
        /// </summary>
        private PdfViewer _viewer;
        private NumericUpDown numRows, numCols;
        private DataGridView dgvTable;
        private Button btnResize;
        private Button btnApply, btnCancel;
        private GroupBox gbPreview;
        private CheckBox chkShowHeader;
        private Button btnBorderColor, btnBgColor, btnTextColor;
        /// <summary>
        /// The one model that every handler reads and writes. EnterEditMode, LoadTableData and
        /// ResetToDefault replace it wholesale, so code must not keep a reference to it across
        /// those calls.
        /// </summary>
        private TableData _currentTableData;
        private NumericUpDown numFontSize;
        private bool _isEditing = false;
        /// <summary>
        /// Id of the annotation being updated while in edit mode, and null while inserting; the
        /// delete button does nothing while it is null or empty.
        /// </summary>
        private string _editingTableId = null;
        /// <summary>
        /// Set after the user drags a grid column border. BtnApply_Click then reads the widths back
        /// from the grid instead of rescaling them to the trackbar total.
        /// </summary>
        private bool _manualColumnWidthChanged = false;
        /// <summary>
        /// Raised for the length of UpdateDataGridView, so the ColumnWidthChanged events fired
        /// while columns are rebuilt are not taken for user drags.
        /// </summary>
        private bool _updatingDataGridView = false;
        /// <summary>
        /// Total table width in points that the column widths are scaled to. UpdateScaleLabels
        /// overwrites it with the integer trackbar value, so a total of 301.6 becomes 301.
        /// </summary>
        private float _currentTotalWidthPoints = 300f;

        /// <summary>
        /// Scales only the on-screen grid (fonts, widths and heights); it is divided back out
        /// whenever pixel sizes are converted back to points.
        /// </summary>
        private float _previewZoom = 1.0f;
        private const float ZOOM_STEP = 0.1f;
        private const float ZOOM_MIN = 0.3f;
        private const float ZOOM_MAX = 3.0f;
        /// <summary>
        /// Shows the zoom as a whole percentage; UpdateZoomLabel keeps it in step with
        /// _previewZoom.
        /// </summary>
        private Label _lblZoom;

        private TableLayoutPanel _tableLayout;
        private Panel _colNavPanel, _rowNavPanel;
        private FlowLayoutPanel _colButtonPanel, _rowButtonPanel;
        private Button _btnGoToCell;
        /// <summary>
        /// Row and column indices are set separately by the row and column buttons, or together by
        /// a cell click, with -1 meaning none. Together they name the cell used by the go-to and
        /// cell-settings buttons.
        /// </summary>
        private int _selectedRowIndex = -1;
        private int _selectedColIndex = -1;

        private bool _isModified = false;

        private NumericUpDown numInsertRow, numInsertCol;
        private NumericUpDown numDeleteRow, numDeleteCol;
        private Button btnInsertRow, btnInsertCol, btnDeleteRow, btnDeleteCol;

        /// <summary>
        /// Trackbar in whole points whose value sets the table's total width; its ValueChanged
        /// handler rescales the columns and rebuilds the grid.
        /// </summary>
        private TrackBar _widthTrackBar;
        private Panel _scalePanelPx;
        private Panel _scalePanelMm;
        private Label _lblWidthPx;
        private Label _lblWidthMm;
        /// <summary>
        /// Trackbar maximum in points: the longer side of the current page, so a table can span a
        /// landscape page.
        /// </summary>
        private float _maxWidthPoints;
        private GroupBox gbTable, gbTemplates;
        private GroupBox _switchGroup;
        private ToolTip _toolTip;
        private ListBox _lstTemplates;
        private TextBox _txtTemplateName;

        private ContextMenuStrip _contextMenu;
        /// <summary>
        /// Raised by Cancel after the panel has been reset to insert mode.
        /// </summary>
        public event EventHandler EditingCancelled;

        /// <summary>
        /// The argument is the panel's own _currentTableData instance, not a copy.
        /// </summary>
        public event EventHandler<TableData> TableDataApplied;
        /// <summary>
        /// Carries the id of the annotation being edited; the panel itself removes nothing.
        /// </summary>
        public event EventHandler<string> TableDeletionRequested;

        public TableEditorPanel()
        {
            // Set before InitializeControls because the trackbar's Maximum and TickFrequency are
            // read from it while the controls are built.
            _maxWidthPoints = 842f;
            InitializeControls();
        }

        public void SetViewer(PdfViewer viewer)
        {
            _viewer = viewer;
            // The maximum is recomputed first, so the trackbar Value set afterwards lies inside
            // the new range.
            UpdateMaxWidth();
            UpdateWidthControls();
        }

        private void UpdateMaxWidth()
        {
            // Uses the page the viewer currently shows. With no viewer, no document or no page
            // size, the maximum falls back to 842 points.
            if (_viewer != null && _viewer.GetDocument() != null)
            {
                var pageSize = _viewer.GetDocument().Metadata.GetPageSize(_viewer.CurrentPage);
                if (pageSize != null)
                {
                    // Takes the longer side so the same limit applies in portrait and landscape; a
                    // 595×842 page and an 842×595 page both give 842.
                    _maxWidthPoints = Math.Max(pageSize.Width, pageSize.Height);
                }
                else
                {
                    _maxWidthPoints = 842f;
                }
            }
            else
            {
                _maxWidthPoints = 842f;
            }

            if (_widthTrackBar != null)
            {
                // Maximum is set before Value, and Value is clamped to it, because a TrackBar
                // throws when Value lies outside its range. Ticks are a twentieth of the range,
                // 842/20 = 42 points, and never less than 1.
                _widthTrackBar.Maximum = (int)_maxWidthPoints;
                _widthTrackBar.TickFrequency = Math.Max(1, (int)_maxWidthPoints / 20);
                // When this changes Value, ValueChanged runs UpdateScaleLabels, which rescales the
                // columns to the clamped total.
                _widthTrackBar.Value = (int)Math.Min(_currentTotalWidthPoints, _maxWidthPoints);
            }
            // The rulers are redrawn because their end values come from _maxWidthPoints.
            _scalePanelPx?.Invalidate();
            _scalePanelMm?.Invalidate();
        }

        private void UpdateWidthControls()
        {
            // Returns early if the trackbar has not been created yet.
            if (_widthTrackBar == null) return;
            // If Value changes, ValueChanged already runs UpdateScaleLabels once. The explicit
            // call below refreshes the labels even when Value stayed the same.
            _widthTrackBar.Value = (int)Math.Min(_currentTotalWidthPoints, _maxWidthPoints);
            UpdateScaleLabels();
        }

        private void UpdateScaleLabels()
        {
            // The trackbar value is the source of truth for the total width. At 96 DPI, 300 points
            // gives 300/72*96 = 400 px and 300/72*25.4 ≈ 105.8 mm.
            float widthPoints = _widthTrackBar.Value;
            float dpi = GetDpi();
            float widthPx = widthPoints / 72f * dpi;
            float widthMm = widthPoints / 72f * 25.4f;

            // F0 and F1 format with the current culture, so the millimetre value uses that
            // culture's decimal separator.
            _lblWidthPx.Text = $"{widthPx:F0} px";
            _lblWidthMm.Text = $"{widthMm:F1} мм";

            // Storing the integer trackbar value here drops any fractional total before the
            // columns are rescaled to it.
            _currentTotalWidthPoints = widthPoints;
            // The order matters: widths are rescaled to the new total before the grid rebuild
            // converts them to pixels.
            UpdateColumnWidthsFromTotalWidth();
            UpdateDataGridView();
            _scalePanelPx?.Invalidate();
            _scalePanelMm?.Invalidate();
        }

        private float GetDpi()
        {
            // Screen DPI comes from the viewer's settings; 96 is used when there is no viewer or
            // no settings object.
            if (_viewer != null && _viewer.GetSettings() != null)
                return _viewer.GetSettings().GetScreenDPI();
            return 96f;
        }



        /// <summary>
        /// Builds every control once. The three group boxes share one position and only one is
        /// visible at a time, switched by the mode buttons. Everything is placed at absolute
        /// coordinates down a running y offset.
        /// </summary>
        private void InitializeControls()
        {
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Padding = new Padding(10);
            // AutoScroll lets this fixed-height layout scroll when the host gives the panel less
            // height than it needs.
            this.AutoScroll = true;

            int currY = 10;

            Label lblTitle = new Label
            {
                Text = "РЕДАКТОР ТАБЛИЦ",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, currY),
                Size = new Size(280, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblTitle);

            currY += 35;

            // The default model is 5 rows and 3 columns, black on white, with a header row and
            // 10-point text. The spinners created below are set to the same values by hand.
            _currentTableData = new TableData
            {
                RowCount = 5,
                ColumnCount = 3,
                BorderColor = Color.Black,
                CellBackgroundColor = Color.White,
                TextColor = Color.Black,
                ShowHeader = true,
                FontSize = 10
            };
            _currentTableData.InitializeCells();

            // The field starts at 300, so each of the 3 columns gets 300/3 = 100 points.
            float totalWidth = _currentTotalWidthPoints > 0 ? _currentTotalWidthPoints : 300f;
            _currentTableData.ColumnWidths = new float[_currentTableData.ColumnCount];
            for (int i = 0; i < _currentTableData.ColumnCount; i++)
            {
                _currentTableData.ColumnWidths[i] = totalWidth / _currentTableData.ColumnCount;
            }

            int leftMargin = 10;
            int y = currY;
            int groupWidth = 280;
            int groupHeight = 480;


            // Settings group holding size, insert and delete, header flag, colours, font size and
            // width. It is the visible group at start.
            gbTable = new GroupBox
            {
                Text = "Настройки таблицы",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(leftMargin, y),
                Size = new Size(groupWidth, groupHeight),
                BackColor = Color.Transparent,
                Visible = true
            };

            int rowY = 25;
            var lblRows = new Label { Text = "Строк:", ForeColor = Color.White, Location = new Point(10, rowY), Size = new Size(50, 20) };
            // The spinner ranges cap a resize at 50 rows and 20 columns. Tables loaded from
            // elsewhere can be larger, which is why they are written into these spinners with
            // Math.Min.
            numRows = new NumericUpDown { Location = new Point(60, rowY - 2), Size = new Size(60, 24), Minimum = 1, Maximum = 50, Value = 5 };
            var lblCols = new Label { Text = "Столбцов:", ForeColor = Color.White, Location = new Point(135, rowY), Size = new Size(70, 20) };
            numCols = new NumericUpDown { Location = new Point(210, rowY - 2), Size = new Size(60, 24), Minimum = 1, Maximum = 20, Value = 3 };
            gbTable.Controls.AddRange(new Control[] { lblRows, numRows, lblCols, numCols });
            rowY += 30;

            // Resize rebuilds the model at the spinner sizes. Edit mode disables it and
            // ResetToDefault enables it again.
            btnResize = new Button { Text = "Применить", Location = new Point(10, rowY), Size = new Size(260, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(128, 128, 128), ForeColor = Color.White, Cursor = Cursors.Hand };
            btnResize.Click += BtnResize_Click;
            gbTable.Controls.Add(btnResize);
            rowY += 40;

            var lblInsRow = new Label { Text = $"Строка:", ForeColor = Color.White, Location = new Point(10, rowY + 3), Size = new Size(60, 20) };
            // A 1-based position; insert adds a row before it. Its maximum follows the row count
            // after each insert or delete.
            numInsertRow = new NumericUpDown { Location = new Point(80, rowY + 2), Size = new Size(50, 24), Minimum = 1, Maximum = 50, Value = 1 };
            btnInsertRow = new Button
            {
                Text = "+",
                Location = new Point(140, rowY - 2),
                Size = new Size(30, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(80, 80, 80),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = true
            };
            btnInsertRow.Click += BtnInsertRow_Click;
            gbTable.Controls.AddRange(new Control[] { lblInsRow, numInsertRow, btnInsertRow });

            // A 1-based row to delete; the delete handler ignores positions outside the table.
            numDeleteRow = new NumericUpDown { Location = new Point(180, rowY + 2), Size = new Size(50, 24), Minimum = 1, Maximum = 50, Value = 1 };
            btnDeleteRow = new Button
            {
                Text = "-",
                Location = new Point(240, rowY - 2),
                Size = new Size(30, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(200, 50, 50),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = true
            };
            btnDeleteRow.Click += BtnDeleteRow_Click;
            gbTable.Controls.AddRange(new Control[] { numDeleteRow, btnDeleteRow });
            rowY += 40;

            var lblInsCol = new Label { Text = $"Столбец:", ForeColor = Color.White, Location = new Point(10, rowY + 3), Size = new Size(60, 20) };
            // A 1-based column position; insert adds a column before it.
            numInsertCol = new NumericUpDown { Location = new Point(80, rowY + 2), Size = new Size(50, 24), Minimum = 1, Maximum = 20, Value = 1 };
            btnInsertCol = new Button
            {
                Text = "+",
                Location = new Point(140, rowY - 2),
                Size = new Size(30, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(80, 80, 80),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = true
            };
            btnInsertCol.Click += BtnInsertCol_Click;
            gbTable.Controls.AddRange(new Control[] { lblInsCol, numInsertCol, btnInsertCol });

            // A 1-based column to delete.
            numDeleteCol = new NumericUpDown { Location = new Point(180, rowY + 2), Size = new Size(50, 24), Minimum = 1, Maximum = 20, Value = 1 };
            btnDeleteCol = new Button
            {
                Text = "-",
                Location = new Point(240, rowY - 2),
                Size = new Size(30, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(200, 50, 50),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = true
            };
            btnDeleteCol.Click += BtnDeleteCol_Click;
            gbTable.Controls.AddRange(new Control[] { numDeleteCol, btnDeleteCol });
            rowY += 30;

            var lblDelimiter = new Label
            {
                Text = "──────────────",
                ForeColor = Color.Gray,
                Location = new Point(10, rowY),
                Size = new Size(260, 15),
                TextAlign = ContentAlignment.MiddleCenter
            };
            gbTable.Controls.Add(lblDelimiter);
            rowY += 15;

            chkShowHeader = new CheckBox { Text = "Первая строка – заголовок", Location = new Point(10, rowY), Size = new Size(200, 20), ForeColor = Color.White, Checked = true };
            // Writes the flag into whichever model is current when the event fires, then rebuilds
            // the grid.
            chkShowHeader.CheckedChanged += (s, e) => { _currentTableData.ShowHeader = chkShowHeader.Checked; UpdateDataGridView(); };
            gbTable.Controls.Add(chkShowHeader);
            rowY += 25;

            btnBorderColor = new Button
            {
                Text = "Цвет рамки",
                Location = new Point(10, rowY),
                Size = new Size(126, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Black,
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
            // Each colour button shows its own colour. The lambda stores the picked colour in the
            // matching model property only when the dialog returns OK.
            btnBorderColor.Click += (s, e) => PickColor(btnBorderColor, c => _currentTableData.BorderColor = c);
            gbTable.Controls.Add(btnBorderColor);

            btnBgColor = new Button
            {
                Text = "Фон ячеек",
                Location = new Point(144, rowY),
                Size = new Size(126, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.Black,
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
            btnBgColor.Click += (s, e) => PickColor(btnBgColor, c => _currentTableData.CellBackgroundColor = c);
            gbTable.Controls.Add(btnBgColor);
            rowY += 40;

            btnTextColor = new Button
            {
                Text = "Цвет текста",
                Location = new Point(10, rowY),
                Size = new Size(126, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Black,
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
            btnTextColor.Click += (s, e) => PickColor(btnTextColor, c => _currentTableData.TextColor = c);
            gbTable.Controls.Add(btnTextColor);

            var lblFontSize = new Label { Text = "Шрифт:", ForeColor = Color.White, Location = new Point(144, rowY + 5), Size = new Size(55, 20) };
            gbTable.Controls.Add(lblFontSize);
            numFontSize = new NumericUpDown
            {
                Location = new Point(210, rowY + 2),
                Size = new Size(60, 24),
                Minimum = 4,
                Maximum = 72,
                Value = (decimal)_currentTableData.FontSize,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(45, 45, 45),
                Increment = 1
            };
            // Changes the table-wide font size, which the grid rebuild then scales by the preview
            // zoom. Values set in code (edit mode, templates, reset) also arrive here when they
            // differ from the current one.
            numFontSize.ValueChanged += (s, e) =>
            {
                _currentTableData.FontSize = (float)numFontSize.Value;
                UpdateDataGridView();
            };
            gbTable.Controls.Add(numFontSize);
            rowY += 35;

            var lblDelimiter2 = new Label
            {
                Text = "──────────────",
                ForeColor = Color.Gray,
                Location = new Point(10, rowY),
                Size = new Size(260, 15),
                TextAlign = ContentAlignment.MiddleCenter
            };
            gbTable.Controls.Add(lblDelimiter2);
            rowY += 15;

            // The handler is attached after construction, so the initial Value of 300 raises no
            // event.
            _widthTrackBar = new TrackBar
            {
                Location = new Point(10, rowY),
                Size = new Size(260, 20),
                Minimum = 0,
                Maximum = (int)_maxWidthPoints,
                Value = (int)_currentTotalWidthPoints,
                TickFrequency = Math.Max(1, (int)_maxWidthPoints / 20),
                BackColor = Color.FromArgb(60, 60, 60),
                ForeColor = Color.White
            };
            // Every change of value rescales all columns and rebuilds the grid through
            // UpdateScaleLabels.
            _widthTrackBar.ValueChanged += (s, e) => UpdateScaleLabels();
            gbTable.Controls.Add(_widthTrackBar);
            rowY += 40;

            var lblWidth = new Label
            {
                Text = "Ширина:",
                ForeColor = Color.White,
                Location = new Point(10, rowY),
                Size = new Size(80, 20),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            gbTable.Controls.Add(lblWidth);

            // The pixel and millimetre labels are filled by UpdateScaleLabels; the texts set here
            // show only until its first run at the end of setup.
            _lblWidthPx = new Label
            {
                Text = "0 px",
                ForeColor = Color.White,
                Location = new Point(110, rowY),
                Size = new Size(60, 20),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            gbTable.Controls.Add(_lblWidthPx);

            _lblWidthMm = new Label
            {
                Text = "0,0 мм",
                ForeColor = Color.White,
                Location = new Point(190, rowY),
                Size = new Size(60, 20),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            gbTable.Controls.Add(_lblWidthMm);
            rowY += 30;

            // Two ruler panels, one in pixels and one in millimetres, painted by DrawScale and
            // invalidated whenever the width or the maximum changes.
            _scalePanelPx = new Panel
            {
                Location = new Point(5, rowY),
                Size = new Size(270, 40),
                BackColor = Color.FromArgb(45, 45, 45)
            };
            _scalePanelPx.Paint += (s, e) => DrawScale(e.Graphics, _scalePanelPx.ClientRectangle, true);
            gbTable.Controls.Add(_scalePanelPx);
            rowY += 45;

            _scalePanelMm = new Panel
            {
                Location = new Point(5, rowY + 10),
                Size = new Size(270, 40),
                BackColor = Color.FromArgb(45, 45, 45)
            };
            _scalePanelMm.Paint += (s, e) => DrawScale(e.Graphics, _scalePanelMm.ClientRectangle, false);
            gbTable.Controls.Add(_scalePanelMm);
            rowY += 45;

            // The unit captions are positioned from rowY after both rulers have advanced it, so
            // their offsets count back from that point.
            Label pxLabel = new Label { Text = "Px", ForeColor = Color.White, Location = new Point(10, rowY - 45 - 5), Size = new Size(30, 15), Font = new Font("Segoe UI", 8, FontStyle.Italic) };
            gbTable.Controls.Add(pxLabel);
            Label mmLabel = new Label { Text = "мм", ForeColor = Color.White, Location = new Point(10, rowY + 5), Size = new Size(30, 15), Font = new Font("Segoe UI", 8, FontStyle.Italic) };
            gbTable.Controls.Add(mmLabel);

            // Content group: the grid preview with its own row and column navigation. It stays
            // hidden until its mode button is pressed or edit mode starts.
            gbPreview = new GroupBox
            {
                Text = "Содержимое таблицы",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(leftMargin, y),
                Size = new Size(groupWidth, groupHeight),
                BackColor = Color.Transparent,
                Visible = false
            };

            // A 2×2 layout holding the corner button, the column letters, the row numbers and the
            // grid. The 32-pixel first column fits the 30-pixel row buttons, and the 24-pixel
            // first row fits the 20-pixel column buttons.
            _tableLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = Color.Transparent,
                Padding = new Padding(0),
                Margin = new Padding(0),
                CellBorderStyle = TableLayoutPanelCellBorderStyle.None
            };

            _tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 32));
            _tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            _tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));

            _tableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var cornerPanel = new Panel
            {
                BackColor = Color.White,
                Dock = DockStyle.Fill
            };

            // The corner button jumps to the cell named by the selected row and column.
            _btnGoToCell = new Button
            {
                Text = "➡",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 },
                Font = new Font("Segoe UI", 7)
            };
            _btnGoToCell.Click += BtnGoToCell_Click;
            cornerPanel.Controls.Add(_btnGoToCell);

            _tableLayout.Controls.Add(cornerPanel, 0, 0);

            _colNavPanel = new Panel
            {
                BackColor = Color.FromArgb(70, 70, 70),
                Dock = DockStyle.Fill,
                AutoScroll = false,
                Padding = new Padding(0)
            };

            // Column buttons run left to right inside a non-scrolling panel. SyncNavScroll moves
            // this inner panel by the grid's horizontal offset so it behaves like a scrolled
            // header.
            _colButtonPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,

                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            _colNavPanel.Controls.Add(_colButtonPanel);
            _tableLayout.Controls.Add(_colNavPanel, 1, 0);


            _rowNavPanel = new Panel
            {
                BackColor = Color.FromArgb(70, 70, 70),
                Dock = DockStyle.Fill,
                AutoScroll = false,
                Padding = new Padding(0)
            };

            // Row buttons stack top-down and are shifted by the grid's vertical offset in the same
            // way.
            _rowButtonPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.Transparent,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            _rowNavPanel.Controls.Add(_rowButtonPanel);
            _tableLayout.Controls.Add(_rowNavPanel, 0, 1);

            // The built-in headers are hidden because the navigation panels replace them. Column
            // auto-sizing is off so widths always come from the model's points.
            dgvTable = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersWidth = 4,
                ColumnHeadersHeight = 4,
                Padding = new Padding(0),
                Margin = new Padding(0),
                GridColor = Color.Gray,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                ColumnHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.White,
                    ForeColor = Color.Black,
                    Font = new Font("Arial", 10),
                    SelectionBackColor = Color.FromArgb(255, 200, 255)
                }
            };
            // Only width changes made outside a rebuild count as manual.
            dgvTable.ColumnWidthChanged += (s, e) =>
            {
                if (!_updatingDataGridView)
                    _manualColumnWidthChanged = true;
            };
            dgvTable.CellDoubleClick += DgvTable_CellDoubleClick;
            // Typed edits go straight into the model, but only for cells that exist there, since
            // the grid can have cells that the model's lists lack.
            dgvTable.CellEndEdit += (s, e) =>
            {
                if (e.RowIndex < _currentTableData.Cells.Count && e.ColumnIndex < _currentTableData.Cells[e.RowIndex].Count)
                    _currentTableData.Cells[e.RowIndex][e.ColumnIndex] = dgvTable.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "";
            };

            dgvTable.CellClick += DgvTable_CellClick;
            dgvTable.CellFormatting += DgvTable_CellFormatting;
            // Scrolling the grid moves the navigation panels so they stay aligned with it.
            dgvTable.Scroll += (s, e) => SyncNavScroll();
            _tableLayout.Controls.Add(dgvTable, 1, 1);

            // Right-click menu that copies the selection, or the whole grid, as text and as HTML.
            _contextMenu = new ContextMenuStrip();
            var copyItem = new ToolStripMenuItem("Копировать");
            copyItem.Click += (s, e) => CopySelectedCells();
            _contextMenu.Items.Add(copyItem);
            var copyAllItem = new ToolStripMenuItem("Копировать всё");
            copyAllItem.Click += (s, e) => CopyAllTable();
            _contextMenu.Items.Add(copyAllItem);
            dgvTable.MouseClick += DgvTable_MouseClick;

            gbPreview.Controls.Add(_tableLayout);

            // First build of the navigation buttons. The UpdateDataGridView call at the end of
            // setup rebuilds them from the real grid sizes.
            UpdateNavigationButtons();

            var toolPanel = new Panel
            {
                Dock = DockStyle.Top,

                Height = 30,

                BackColor = Color.FromArgb(70, 70, 70)
            };

            // toolPanel.Width is read before the panel is docked and laid out, so these absolute
            // positions use its initial width. The zoom controls are docked left instead.
            Button btnSearch = new Button
            {
                Image = Resources.icon_table_search,
                ImageAlign = ContentAlignment.MiddleCenter,
                Size = new Size(30, 30),
                Location = new Point(toolPanel.Width - 70, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 70, 70),
                FlatAppearance = { BorderSize = 0 },
            };
            btnSearch.Click += (s, e) =>
            {
                // The search dialog receives this panel, is shown modally and is disposed when it
                // closes.
                using (var dlg = new SearchReplaceDialog(this))
                {
                    dlg.ShowDialog();
                }
            };

            Button btnCellStyle = new Button
            {
                Image = Resources.icon_settings,
                ImageAlign = ContentAlignment.MiddleCenter,
                Size = new Size(30, 30),
                Location = new Point(toolPanel.Width - 35, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 70, 70),
                FlatAppearance = { BorderSize = 0 },
            };
            btnCellStyle.Click += BtnCellSettings_Click;

            Button btnTranspose = new Button
            {
                Image = Resources.icon_transpose,
                ImageAlign = ContentAlignment.MiddleCenter,
                Size = new Size(30, 30),
                Location = new Point(toolPanel.Width, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 70, 70),
                FlatAppearance = { BorderSize = 0 }
            };
            // After confirmation the model's rows and columns, widths and heights, and style keys
            // are swapped, then the grid and buttons are rebuilt.
            btnTranspose.Click += (s, e) =>
            {
                if (CustomMessageBox.Show("Транспонирование поменяет строки и столбцы местами. Возможно потребуется заново настроить размеры строк и столбцов. Продолжить?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    TransposeTable();
                    UpdateDataGridView();
                    UpdateNavigationButtons();
                }
            };

            Button btnClearData = new Button
            {
                Image = Resources.icon_clear_data,
                ImageAlign = ContentAlignment.MiddleCenter,
                Size = new Size(30, 30),
                Location = new Point(toolPanel.Width + 45, -2),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 70, 70),
                FlatAppearance = { BorderSize = 0 },
            };
            btnClearData.Click += (s, e) =>
            {
                if (CustomMessageBox.Show("Очистить все данные в текущей таблице (ячейки)?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // Clears the text only; sizes and styles are kept.
                    ClearTableData();
                    UpdateDataGridView();
                    UpdateNavigationButtons();
                }
            };

            Button btnZoomOut = new Button
            {
                Text = "−",
                Dock = DockStyle.Left,
                Width = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                FlatAppearance = { BorderSize = 1 }
            };
            btnZoomOut.Click += (s, e) =>
            {
                // The limit is checked before each step, so zoom moves in 0.1 steps from 1.0 and
                // no step is taken once it is at or past the limit.
                if (_previewZoom > ZOOM_MIN)
                {
                    _previewZoom -= ZOOM_STEP;
                    UpdateZoomLabel();
                    UpdateDataGridView();
                }
            };

            Button btnZoomIn = new Button
            {
                Text = "+",
                Dock = DockStyle.Left,
                Width = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                FlatAppearance = { BorderSize = 1 }
            };
            btnZoomIn.Click += (s, e) =>
            {
                if (_previewZoom < ZOOM_MAX)
                {
                    _previewZoom += ZOOM_STEP;
                    UpdateZoomLabel();
                    UpdateDataGridView();
                }
            };

            // Starts at 100%; UpdateZoomLabel rewrites it after each zoom step.
            _lblZoom = new Label
            {
                Text = "100%",
                Dock = DockStyle.Left,
                Width = 60,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
            };

            toolPanel.Controls.Add(btnZoomOut);
            toolPanel.Controls.Add(_lblZoom);
            toolPanel.Controls.Add(btnZoomIn);
            toolPanel.Controls.Add(btnSearch);
            toolPanel.Controls.Add(btnCellStyle);
            toolPanel.Controls.Add(btnTranspose);
            toolPanel.Controls.Add(btnClearData);
            gbPreview.Controls.Add(toolPanel);

            // Templates group: saved JSON templates plus CSV export and import.
            gbTemplates = new GroupBox
            {
                Text = "Шаблоны",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(leftMargin, y),
                Size = new Size(groupWidth, groupHeight),
                BackColor = Color.Transparent,
                Visible = false
            };


            var pnlTemplateContent = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                BackColor = Color.Transparent
            };

            var lblSaved = new Label { Text = "Сохранённые шаблоны:", ForeColor = Color.White, Location = new Point(5, 5), Size = new Size(200, 20) };
            // The list holds template names without the .json extension; LoadTemplateList refills
            // it from disk.
            var lstTemplates = new ListBox { Location = new Point(5, 30), Size = new Size(265, 320), BackColor = Color.FromArgb(45, 45, 45), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            _lstTemplates = lstTemplates;

            var lblName = new Label { Text = "Имя:", ForeColor = Color.White, Location = new Point(5, 360), Size = new Size(40, 20) };
            var txtName = new TextBox { Location = new Point(55, 355), Size = new Size(215, 22), BackColor = Color.FromArgb(45, 45, 45), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            _txtTemplateName = txtName;

            var btnSave = new Button { Text = "Сохранить", Location = new Point(5, 385), Size = new Size(85, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(128, 128, 128), ForeColor = Color.White };
            btnSave.Click += BtnSaveTemplate_Click;

            var btnLoad = new Button { Text = "Загрузить", Location = new Point(95, 385), Size = new Size(85, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(128, 128, 128), ForeColor = Color.White };
            btnLoad.Click += BtnLoadTemplate_Click;

            var btnDelete = new Button { Text = "Удалить", Location = new Point(185, 385), Size = new Size(85, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(212, 12, 12), ForeColor = Color.White };
            btnDelete.Click += BtnDeleteTemplate_Click;

            var btnExport = new Button { Text = "Экспорт CSV", Location = new Point(5, 425), Size = new Size(130, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(128, 128, 128), ForeColor = Color.White };
            // Export asks for a folder (or a file, whose folder is then used), then a file name,
            // confirms any overwrite and writes the file.
            btnExport.Click += (s, e) =>
            {
                using (var folderDlg = new CustomFolderBrowserDialog(Environment.GetFolderPath(Environment.SpecialFolder.Personal)))
                {
                    folderDlg.Mode = CustomFolderBrowserMode.SingleSelect;
                    folderDlg.AllowedFileExtensions = new[] { ".csv" };
                    folderDlg.ShowPreviewPanel = false;
                    if (folderDlg.ShowDialog(this) != DialogResult.OK)
                        return;

                    // OpenFileMode means the dialog returned a file rather than a folder, so that
                    // file's directory is used.
                    string folderPath = folderDlg.OpenFileMode
                        ? Path.GetDirectoryName(folderDlg.SelectedPath)
                        : folderDlg.SelectedPath;

                    // The default name is "table". ".csv" is added when the name does not already
                    // end with it in any letter case, so "data.CSV" is kept as typed.
                    string fileName = InputDialog.Show("Экспорт в CSV", "Введите имя файла (без расширения):", "table");
                    if (string.IsNullOrWhiteSpace(fileName))
                        return;

                    if (!fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                        fileName += ".csv";

                    string fullPath = Path.Combine(folderPath, fileName);
                    if (File.Exists(fullPath))
                    {
                        if (CustomMessageBox.Show("Файл уже существует. Перезаписать?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                            return;
                    }

                    ExportToCsv(fullPath);
                }
            };

            var btnImport = new Button { Text = "Импорт CSV", Location = new Point(140, 425), Size = new Size(130, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(128, 128, 128), ForeColor = Color.White };
            // Import needs an actual file. A selection that is only a folder returns without a
            // message.
            btnImport.Click += (s, e) =>
            {
                using (var fileDlg = new CustomFolderBrowserDialog(Environment.GetFolderPath(Environment.SpecialFolder.Personal)))
                {
                    fileDlg.Mode = CustomFolderBrowserMode.SingleSelect;
                    fileDlg.AllowedFileExtensions = new[] { ".csv" };
                    fileDlg.ShowPreviewPanel = false;
                    if (fileDlg.ShowDialog(this) != DialogResult.OK)
                        return;

                    if (!fileDlg.OpenFileMode)
                        return;

                    ImportFromCsv(fileDlg.SelectedPath);
                }
            };

            pnlTemplateContent.Controls.Add(lblSaved);
            pnlTemplateContent.Controls.Add(_lstTemplates);
            pnlTemplateContent.Controls.Add(lblName);
            pnlTemplateContent.Controls.Add(_txtTemplateName);
            pnlTemplateContent.Controls.Add(btnSave);
            pnlTemplateContent.Controls.Add(btnLoad);
            pnlTemplateContent.Controls.Add(btnDelete);
            pnlTemplateContent.Controls.Add(btnExport);
            pnlTemplateContent.Controls.Add(btnImport);

            gbTemplates.Controls.Add(pnlTemplateContent);

            // All three groups are added at the same position; ShowGroup decides which one is
            // visible.
            this.Controls.Add(gbTable);
            this.Controls.Add(gbPreview);
            this.Controls.Add(gbTemplates);

            // The mode buttons sit 5 pixels below the shared group area.
            y = y + groupHeight + 5;

            _switchGroup = new GroupBox
            {
                Text = "Режимы",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(leftMargin, y),
                Size = new Size(280, 55),
                BackColor = Color.Transparent
            };

            _toolTip = new ToolTip();

            Button btnSwitchPreview = CreateIconButton("table_content", "Содержимое таблицы");
            btnSwitchPreview.Click += (s, e) => ShowGroup(gbPreview);

            Button btnSwitchTable = CreateIconButton("table_settings", "Настройки таблицы");
            // Showing the settings also refreshes the width labels, which rescales the columns and
            // rebuilds the grid through UpdateScaleLabels.
            btnSwitchTable.Click += (s, e) => { ShowGroup(gbTable); UpdateScaleLabels(); };

            Button btnSwitchTemplates = CreateIconButton("table_templates", "Шаблоны");
            // The template list is read from disk again each time this group is shown.
            btnSwitchTemplates.Click += (s, e) => { ShowGroup(gbTemplates); LoadTemplateList(); };

            int btnWidth = 35;
            int spacing = 5;
            int totalButtonsWidth = (btnWidth * 3) + (spacing * 2);
            // Centres three 35-pixel buttons with 5-pixel gaps: the total is 115, so they start at
            // (280 − 115) / 2 = 82.
            int startX = (_switchGroup.Width - totalButtonsWidth) / 2;
            int btnY = 14;
            btnSwitchPreview.Location = new Point(startX, btnY);
            btnSwitchTable.Location = new Point(startX + btnWidth + spacing, btnY);
            btnSwitchTemplates.Location = new Point(startX + 2 * (btnWidth + spacing), btnY);

            _switchGroup.Controls.AddRange(new Control[] { btnSwitchPreview, btnSwitchTable, btnSwitchTemplates });
            this.Controls.Add(_switchGroup);

            y = _switchGroup.Bottom + 10;
            btnApply = new Button
            {
                Text = "Вставить таблицу",
                Location = new Point(10, y),
                Size = new Size(135, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // Apply copies grid edits and widths into the model and raises TableDataApplied.
            btnApply.Click += BtnApply_Click;
            this.Controls.Add(btnApply);

            btnCancel = new Button
            {
                Text = "Отмена",
                Location = new Point(155, y),
                Size = new Size(135, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnCancel.Click += (s, e) =>
            {
                this.Visible = false;
            };
            // This handler resets the model to defaults before raising EditingCancelled and hiding
            // the panel.
            btnCancel.Click += (s, e) =>
            {
                ResetToDefault();

                EditingCancelled?.Invoke(this, EventArgs.Empty);
                this.Visible = false;
            };
            this.Controls.Add(btnCancel);

            var btnResetSettings = new Button
            {
                Text = "Сбросить настройки",
                Location = new Point(10, y + 35),
                Size = new Size(280, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(80, 80, 80),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
            // Resets styling and width only; the cell text is kept.
            btnResetSettings.Click += (s, e) =>
            {
                if (CustomMessageBox.Show("Сбросить настройки стилей таблицы\nк начальному состоянию?\nВсе введённые данные будут сохранены.\nПосле сброса обновите таблицу", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    ResetSettingsOnly();
                }
            };
            this.Controls.Add(btnResetSettings);


            var btnDeleteTable = new Button
            {
                Text = "Удалить таблицу",
                Location = new Point(10, y + 70),
                Size = new Size(280, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // Delete works only while an existing table is being edited. After the request is
            // raised, the panel returns to insert mode and hides.
            btnDeleteTable.Click += (s, e) =>
            {
                if (!string.IsNullOrEmpty(_editingTableId))
                {
                    if (CustomMessageBox.Show("Удалить таблицу?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        TableDeletionRequested?.Invoke(this, _editingTableId);
                        ResetToDefault();
                        this.Visible = false;
                    }
                }
            };
            this.Controls.Add(btnDeleteTable);

            // Final setup order: width bounds, then labels and widths (which also build the grid),
            // the template list, and the zoom label followed by one more rebuild at 100%.
            UpdateMaxWidth();
            UpdateScaleLabels();
            LoadTemplateList();

            _previewZoom = 1.0f;
            UpdateZoomLabel();
            UpdateDataGridView();
        }

        /// <summary>
        /// Looks up an image resource by name. If none is found, the button shows the tooltip's
        /// first letter, so the tooltip must not be empty.
        /// </summary>
        private Button CreateIconButton(string resourceName, string tooltip)
        {
            var btn = new Button
            {
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 60, 60),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(70, 70, 70) },
                Cursor = Cursors.Hand,
                Width = 35,
                Height = 35,
                Text = ""
            };
            _toolTip.SetToolTip(btn, tooltip);

            object resourceObj = Properties.Resources.ResourceManager.GetObject(resourceName);
            if (resourceObj is Bitmap bitmap)
            {
                btn.Image = bitmap;
                btn.ImageAlign = ContentAlignment.MiddleCenter;
            }
            else
            {
                btn.Text = tooltip.Substring(0, 1);
                btn.TextAlign = ContentAlignment.MiddleCenter;
                btn.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            }

            return btn;
        }


        /// <summary>
        /// Hides all three groups and then shows the requested one, so exactly one of them is
        /// visible afterwards.
        /// </summary>
        private void ShowGroup(GroupBox groupToShow)
        {

            gbTable.Visible = false;
            gbPreview.Visible = false;
            gbTemplates.Visible = false;


            groupToShow.Visible = true;

        }

        /// <summary>
        /// Draws a ruler from 0 to the page maximum, in pixels or in millimetres, with the current
        /// width shown as a red marker. The ruler starts 10 pixels in from the left edge.
        /// </summary>
        private void DrawScale(Graphics g, Rectangle rect, bool isPixels)
        {
            g.Clear(Color.FromArgb(45, 45, 45));

            float dpi = GetDpi();
            float maxPoints = _maxWidthPoints;
            float currentPoints = _widthTrackBar.Value;
            // Uses the same conversions as the labels: an 842-point maximum at 96 DPI is about
            // 1122.7 px or 297.0 mm.
            float maxPx = maxPoints / 72f * dpi;
            float currentPx = currentPoints / 72f * dpi;
            float maxMm = maxPoints / 72f * 25.4f;
            float currentMm = currentPoints / 72f * 25.4f;

            float minValue, maxValue, currentValue;
            string unit;

            if (isPixels)
            {
                minValue = 0;
                maxValue = maxPx;
                currentValue = currentPx;
                unit = " px";
            }
            else
            {
                minValue = 0;
                maxValue = maxMm;
                currentValue = currentMm;
                unit = " мм";
            }

            using (Pen linePen = new Pen(Color.Gray, 1))
            {
                g.DrawLine(linePen, rect.X + 10, rect.Y + 20, rect.Width - 10, rect.Y + 20);
            }

            // Ten intervals give 11 ticks. Ticks 0, 5 and 10 are long and labelled; for the
            // 842-point example the labels read 0, 561 and 1123 px.
            int tickCount = 10;
            for (int i = 0; i <= tickCount; i++)
            {

                float tickValue = minValue + i * (maxValue - minValue) / tickCount;
                int px = (int)(rect.X + 10 + (float)i / tickCount * (rect.Width - 20));

                int tickHeight = (i % 5 == 0) ? 6 : 3;
                using (Pen tickPen = new Pen(Color.LightGray, 1))
                {
                    g.DrawLine(tickPen, px, rect.Y + 20 - tickHeight, px, rect.Y + 20 + tickHeight);
                }
                if (i % 5 == 0)
                {
                    string label = tickValue.ToString("F0") + unit;
                    using (Font labelFont = new Font("Segoe UI", 7))
                    using (Brush labelBrush = new SolidBrush(Color.LightGray))
                    {
                        SizeF textSize = g.MeasureString(label, labelFont);
                        g.DrawString(label, labelFont, labelBrush, px - textSize.Width / 2, rect.Y + 26);
                    }
                }
            }

            // The marker is drawn only when the current value lies inside the ruler's range.
            if (currentValue >= minValue && currentValue <= maxValue)
            {

                // Fraction of the range: 300 of 842 points puts the marker about 36% of the way
                // along.
                float relative = (currentValue - minValue) / (maxValue - minValue);
                int markerX = (int)(rect.X + 10 + (rect.Width - 20) * relative);
                using (Pen markerPen = new Pen(Color.Red, 2))
                {
                    g.DrawLine(markerPen, markerX, rect.Y + 10, markerX, rect.Y + 30);
                }
                using (Brush markerBrush = new SolidBrush(Color.Red))
                {
                    Point[] triangle = new Point[]
                    {
                new Point(markerX, rect.Y + 8),
                new Point(markerX - 5, rect.Y + 16),
                new Point(markerX + 5, rect.Y + 16)
                    };
                    g.FillPolygon(markerBrush, triangle);
                }
            }
        }
        /// <summary>
        /// The dialog opens on the button's current colour. On OK the button takes the colour, its
        /// text turns white when brightness is below 0.5 and black otherwise, and setColor stores
        /// the colour in the model.
        /// </summary>
        private void PickColor(Button btn, Action<Color> setColor)
        {
            using (var dlg = new CustomColorDialog(btn.BackColor))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    Color c = dlg.SelectedColor;
                    btn.BackColor = c;
                    btn.ForeColor = c.GetBrightness() < 0.5 ? Color.White : Color.Black;
                    setColor(c);
                }
            }
        }

        /// <summary>
        /// Sets the new counts, calls InitializeCells for them, and gives every column an equal
        /// share of the current total, so 300 points over 4 columns is 75 each.
        /// </summary>
        private void BtnResize_Click(object sender, EventArgs e)
        {
            _currentTableData.RowCount = (int)numRows.Value;
            _currentTableData.ColumnCount = (int)numCols.Value;
            _currentTableData.InitializeCells();

            _currentTableData.ColumnWidths = new float[_currentTableData.ColumnCount];
            for (int i = 0; i < _currentTableData.ColumnCount; i++)
            {
                _currentTableData.ColumnWidths[i] = _currentTotalWidthPoints / _currentTableData.ColumnCount;
            }

            UpdateDataGridView();
            UpdateNavigationButtons();
        }

        /// <summary>
        /// Keeps the column proportions while matching the target total: [100, 100, 100] with a
        /// total of 450 gives a ratio of 1.5 and [150, 150, 150]. A missing or wrong-length array
        /// is replaced by equal shares instead.
        /// </summary>
        private void UpdateColumnWidthsFromTotalWidth()
        {
            // With no columns there is nothing to scale, and no division by zero.
            if (_currentTableData.ColumnCount == 0) return;

            if (_currentTableData.ColumnWidths == null || _currentTableData.ColumnWidths.Length != _currentTableData.ColumnCount)
            {
                _currentTableData.ColumnWidths = new float[_currentTableData.ColumnCount];
                for (int i = 0; i < _currentTableData.ColumnCount; i++)
                    _currentTableData.ColumnWidths[i] = _currentTotalWidthPoints / _currentTableData.ColumnCount;
                return;
            }

            float currentTotal = _currentTableData.ColumnWidths.Sum();
            // An all-zero array gives a ratio of 1, so the zeros stay zero instead of causing a
            // division by zero.
            if (currentTotal == 0)
                currentTotal = _currentTotalWidthPoints;

            float ratio = _currentTotalWidthPoints / currentTotal;

            for (int i = 0; i < _currentTableData.ColumnWidths.Length; i++)
            {
                _currentTableData.ColumnWidths[i] *= ratio;
            }
        }

        /// <summary>
        /// Throws away all grid columns and rows and rebuilds them from the model, converting
        /// points to pixels with DPI and zoom. A value or size held only by the grid is lost, so
        /// edits must reach the model before this runs.
        /// </summary>
        private void UpdateDataGridView()
        {
            // The flag is cleared in finally so that a failure part-way through does not leave
            // later user drags ignored.
            _updatingDataGridView = true;
            try
            {
                dgvTable.Columns.Clear();
                dgvTable.Rows.Clear();

                float dpi = GetDpi();

                float zoom = _previewZoom;

                // The preview font scales with zoom, with a floor of 1 point; 10 pt at 120%
                // becomes 12 pt.
                float scaledFontSize = _currentTableData.FontSize * zoom;
                if (scaledFontSize < 1) scaledFontSize = 1;

                FontStyle dgvFontStyle = FontStyle.Regular;
                if (_currentTableData.FontBold) dgvFontStyle |= FontStyle.Bold;
                if (_currentTableData.FontItalic) dgvFontStyle |= FontStyle.Italic;
                if (_currentTableData.FontUnderline) dgvFontStyle |= FontStyle.Underline;

                // One font is shared by all columns; cells with their own style get a separate
                // font below.
                Font dgvCellFont = new Font(_currentTableData.FontName ?? "Arial", scaledFontSize, dgvFontStyle);

                for (int col = 0; col < _currentTableData.ColumnCount; col++)
                {
                    // Missing widths fall back to 80 points. At 96 DPI and 120% zoom, 100 points
                    // gives 100/72*96*1.2 = 160 px; anything below 5 px is raised to 5.
                    float widthPoints = (_currentTableData.ColumnWidths != null && col < _currentTableData.ColumnWidths.Length)
                        ? _currentTableData.ColumnWidths[col] : 80;
                    int widthPx = (int)(widthPoints / 72f * dpi * zoom);
                    if (widthPx < 5) widthPx = 5;
                    var column = new DataGridViewTextBoxColumn
                    {
                        HeaderText = "",
                        AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                        Width = widthPx
                    };
                    column.DefaultCellStyle.Font = dgvCellFont;
                    column.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                    dgvTable.Columns.Add(column);
                }

                for (int row = 0; row < _currentTableData.RowCount; row++)
                {
                    var dgvRow = new DataGridViewRow();
                    // CreateCells makes one cell per current grid column, so the columns must be
                    // added before the rows.
                    dgvRow.CreateCells(dgvTable);
                    for (int col = 0; col < _currentTableData.ColumnCount; col++)
                    {
                        // Model rows or entries that are missing show as empty text.
                        if (row < _currentTableData.Cells.Count && col < _currentTableData.Cells[row].Count)
                            dgvRow.Cells[col].Value = _currentTableData.Cells[row][col];
                        else
                            dgvRow.Cells[col].Value = "";

                        // Style keys are zero-based "row_col", so "0_2" is the first row's third
                        // column. Formatting, style copying, SetCellFormat and transposing all use
                        // this same key form.
                        string key = $"{row}_{col}";
                        if (_currentTableData.CellStyles.TryGetValue(key, out var style))
                        {
                            if (style.HorizontalAlignment == TextAlignment.Left)
                                dgvRow.Cells[col].Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
                            else if (style.HorizontalAlignment == TextAlignment.Center)
                                dgvRow.Cells[col].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                            else if (style.HorizontalAlignment == TextAlignment.Right)
                                dgvRow.Cells[col].Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                            if (style.VerticalAlignment == VerticalAlignment.Top)
                                dgvRow.Cells[col].Style.Alignment = DataGridViewContentAlignment.TopCenter;
                            else if (style.VerticalAlignment == VerticalAlignment.Bottom)
                                dgvRow.Cells[col].Style.Alignment = DataGridViewContentAlignment.BottomCenter;
                            // Background and text colours apply only when the style sets them;
                            // otherwise the grid defaults show.
                            if (style.BackgroundColor.HasValue)
                                dgvRow.Cells[col].Style.BackColor = style.BackgroundColor.Value;
                            if (style.TextColor.HasValue)
                                dgvRow.Cells[col].Style.ForeColor = style.TextColor.Value;
                            // A style's font size, bold and italic fall back to the table values
                            // when unset, and the size is scaled by zoom like the shared font.
                            float cellFontSize = style.FontSize ?? _currentTableData.FontSize;
                            FontStyle cellFontStyle = FontStyle.Regular;
                            if (style.Bold ?? _currentTableData.FontBold) cellFontStyle |= FontStyle.Bold;
                            if (style.Italic ?? _currentTableData.FontItalic) cellFontStyle |= FontStyle.Italic;
                            dgvRow.Cells[col].Style.Font = new Font(_currentTableData.FontName ?? "Arial", cellFontSize * zoom, cellFontStyle);
                            // A non-empty comment becomes the cell's tooltip.
                            if (!string.IsNullOrEmpty(style.Comment))
                                dgvRow.Cells[col].ToolTipText = style.Comment;
                        }
                        dgvRow.Cells[col].Style.WrapMode = DataGridViewTriState.True;
                    }
                    dgvTable.Rows.Add(dgvRow);

                    // Row height comes from RowHeights when that array covers the row, else from
                    // the single RowHeight. It is converted like the widths, with a 5 px minimum.
                    float rowHeightPoints = (_currentTableData.RowHeights != null && row < _currentTableData.RowHeights.Length)
                        ? _currentTableData.RowHeights[row] : _currentTableData.RowHeight;
                    int rowHeightPx = (int)(rowHeightPoints / 72f * dpi * zoom);
                    if (rowHeightPx < 5) rowHeightPx = 5;
                    dgvTable.Rows[row].Height = rowHeightPx;
                }

                // With auto row sizing off, later rebuilds keep the heights set from the model
                // instead of resizing rows to their content.
                dgvTable.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;

                dgvTable.Invalidate();
                // Rebuilds the navigation buttons so their sizes follow the new grid rows and
                // columns.
                UpdateNavigationButtons();

                // Aligns the navigation panels now and again after queued messages are handled,
                // once the grid has laid out its rows. BeginInvoke needs a window handle, hence
                // the check.
                SyncNavScroll();
                if (this.IsHandleCreated)
                    this.BeginInvoke((Action)(() => SyncNavScroll()));
            }
            finally
            {
                _updatingDataGridView = false;
            }
        }

        private void UpdateZoomLabel()
        {
            if (_lblZoom != null)
            {
                // A zoom of 1.0 shows as 100% and 1.2 as 120%.
                _lblZoom.Text = $"{_previewZoom * 100:F0}%";
            }
        }

        /// <summary>
        /// Grid values are copied into the model first, because the rebuild further down would
        /// discard anything held only by the grid.
        /// </summary>
        private void BtnApply_Click(object sender, EventArgs e)
        {
            for (int row = 0; row < dgvTable.Rows.Count; row++)
            {
                for (int col = 0; col < dgvTable.Columns.Count; col++)
                {
                    if (row < _currentTableData.Cells.Count && col < _currentTableData.Cells[row].Count)
                    {
                        _currentTableData.Cells[row][col] = dgvTable.Rows[row].Cells[col].Value?.ToString() ?? "";
                    }
                }
            }

            // The first grid row's height becomes RowHeight in points with the zoom removed: 32 px
            // at 96 DPI and zoom 1 gives 32*72/96 = 24.
            if (dgvTable.Rows.Count > 0)
                _currentTableData.RowHeight = (int)Math.Round(dgvTable.Rows[0].Height * 72f / (GetDpi() * _previewZoom));

            // After a manual column drag the grid widths win: they are read back, their sum
            // becomes the total, and the trackbar follows. Setting the trackbar can run
            // UpdateScaleLabels, which rescales to the integer value (301.6 becomes 301) or to the
            // page maximum when the sum is larger.
            if (_manualColumnWidthChanged)
            {
                SyncColumnWidthsFromDataGridView();
                _currentTotalWidthPoints = _currentTableData.ColumnWidths.Sum();
                _widthTrackBar.Value = (int)Math.Min(_currentTotalWidthPoints, _maxWidthPoints);
                UpdateScaleLabels();
                _manualColumnWidthChanged = false;
            }
            else
            {
                // Without a drag, the widths are scaled to the trackbar total and the grid is
                // rebuilt from them.
                UpdateColumnWidthsFromTotalWidth();
                UpdateDataGridView();
            }

            // Raised after the model holds the grid's text and final widths.
            TableDataApplied?.Invoke(this, _currentTableData);
        }

        /// <summary>
        /// Opens a larger text dialog for one cell, seeded with its text, width, height and the
        /// table font size. The dialog returns new text, row height and font size, or null on
        /// cancel.
        /// </summary>
        private void DgvTable_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            string currentText = dgvTable.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "";
            // Width and height fall back to 80 points and RowHeight, as in the grid build.
            float currentWidth = (_currentTableData.ColumnWidths != null && e.ColumnIndex < _currentTableData.ColumnWidths.Length)
                ? _currentTableData.ColumnWidths[e.ColumnIndex]
                : 80;
            float currentHeight = (_currentTableData.RowHeights != null && e.RowIndex < _currentTableData.RowHeights.Length)
                ? _currentTableData.RowHeights[e.RowIndex]
                : _currentTableData.RowHeight;
            float currentFontSize = _currentTableData.FontSize;
            float dpi = GetDpi();

            var result = TextInputDialog.Show(
                "Редактирование ячейки",
                $"Введите текст для ячейки [{e.RowIndex + 1}, {e.ColumnIndex + 1}]:",
                currentText,
                currentWidth,
                currentHeight,
                currentFontSize,
                dpi,
                550, 450
            );

            if (result == null) return;

            string newText = result.Value.Item1;
            float newHeight = result.Value.Item2;
            float newFontSize = result.Value.Item3;

            // The text goes into both the grid and the model, into the model only when the cell
            // exists there.
            dgvTable.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = newText;
            if (_currentTableData.Cells.Count > e.RowIndex && _currentTableData.Cells[e.RowIndex].Count > e.ColumnIndex)
                _currentTableData.Cells[e.RowIndex][e.ColumnIndex] = newText;

            // A changed height first turns the single RowHeight into a per-row array of that
            // value, so only this row differs: 5 rows at 20 with row 3 set to 40 gives [20, 20,
            // 40, 20, 20].
            if (Math.Abs(newHeight - currentHeight) > 0.01f)
            {
                if (_currentTableData.RowHeights == null || _currentTableData.RowHeights.Length != _currentTableData.RowCount)
                {
                    _currentTableData.RowHeights = new float[_currentTableData.RowCount];
                    for (int i = 0; i < _currentTableData.RowCount; i++)
                        _currentTableData.RowHeights[i] = _currentTableData.RowHeight;
                }
                _currentTableData.RowHeights[e.RowIndex] = newHeight;
            }

            // Font size is table-wide, so changing it for one cell changes every cell. Setting the
            // spinner runs its handler, which stores the same size and rebuilds the grid.
            if (Math.Abs(newFontSize - currentFontSize) > 0.01f)
            {
                _currentTableData.FontSize = newFontSize;

                FontStyle newStyle = FontStyle.Regular;
                if (_currentTableData.FontBold) newStyle |= FontStyle.Bold;
                if (_currentTableData.FontItalic) newStyle |= FontStyle.Italic;
                if (_currentTableData.FontUnderline) newStyle |= FontStyle.Underline;
                dgvTable.DefaultCellStyle.Font = new Font(_currentTableData.FontName ?? "Arial", _currentTableData.FontSize, newStyle);
                numFontSize.Value = (decimal)_currentTableData.FontSize;
            }

            // The final rebuild shows the new text, height and font.
            UpdateDataGridView();
        }

        /// <summary>
        /// Switches to updating an existing annotation's table: the apply button is relabelled,
        /// resizing is disabled, the controls take the annotation's values, and the model becomes a
        /// copy of its table, so edits stay local until applied.
        /// </summary>
        public void EnterEditMode(Annotation annotation)
        {
            if (annotation == null || annotation.TableData == null) return;

            TableData data = annotation.TableData;
            _isEditing = true;
            btnApply.Text = "Обновить таблицу";
            _editingTableId = annotation.Id;

            btnResize.Enabled = false;
            btnResize.BackColor = Color.FromArgb(80, 80, 80);

            // These control changes run their handlers against the model that is still current,
            // before it is replaced below. The spinners are capped at their maximums while the
            // model keeps the real counts.
            numRows.Value = Math.Min(data.RowCount, numRows.Maximum);
            numCols.Value = Math.Min(data.ColumnCount, numCols.Maximum);
            chkShowHeader.Checked = data.ShowHeader;
            numFontSize.Value = (decimal)data.FontSize;
            btnBorderColor.BackColor = data.BorderColor;
            btnBgColor.BackColor = data.CellBackgroundColor;
            btnTextColor.BackColor = data.TextColor;

            // Cells get new row lists and the sizes get new arrays, so list and array edits do not
            // reach the annotation. CellStyles is a new dictionary holding the same entries.
            _currentTableData = new TableData
            {
                RowCount = data.RowCount,
                ColumnCount = data.ColumnCount,
                BorderColor = data.BorderColor,
                CellBackgroundColor = data.CellBackgroundColor,
                TextColor = data.TextColor,
                ShowHeader = data.ShowHeader,
                FontSize = data.FontSize,
                FontName = data.FontName,
                FontBold = data.FontBold,
                FontItalic = data.FontItalic,
                FontUnderline = data.FontUnderline,
                TextAlignment = data.TextAlignment,
                BorderWidth = data.BorderWidth,

                Cells = data.Cells.Select(row => row.ToList()).ToList(),

                ColumnWidths = data.ColumnWidths?.ToArray(),
                RowHeights = data.RowHeights?.ToArray(),
                CellStyles = data.CellStyles != null ? new Dictionary<string, CellStyle>(data.CellStyles) : new Dictionary<string, CellStyle>()
            };

            // The total width is the sum of the stored widths, or 80 points per column when there
            // are none, so 4 columns give 320.
            _currentTotalWidthPoints = _currentTableData.ColumnWidths != null ? _currentTableData.ColumnWidths.Sum() : _currentTableData.ColumnCount * 80;
            _widthTrackBar.Maximum = (int)_maxWidthPoints;
            // Clamped like other paths, because a stored total wider than the page would make
            // the TrackBar throw.
            _widthTrackBar.Value = (int)Math.Min(_currentTotalWidthPoints, _maxWidthPoints);

            // The insert and delete spinners are capped at the table's current counts.
            numInsertRow.Maximum = _currentTableData.RowCount;
            numDeleteRow.Maximum = _currentTableData.RowCount;
            numInsertCol.Maximum = _currentTableData.ColumnCount;
            numDeleteCol.Maximum = _currentTableData.ColumnCount;

            // Labels, column scaling and the grid are refreshed from the copied data, then the
            // content view is shown.
            UpdateScaleLabels();
            UpdateDataGridView();
            UpdateNavigationButtons();

            ShowGroup(gbPreview);

            // Cleared last so a drag made on the previous table does not change how Apply reads
            // the widths.
            _manualColumnWidthChanged = false;
        }

        /// <summary>
        /// Returns to inserting a new default 5×3 table: the editing id is cleared, resize is
        /// enabled, and the total is 300 points with 100 points per column.
        /// </summary>
        private void ResetToDefault()
        {
            _isEditing = false;
            btnApply.Text = "Вставить таблицу";
            _editingTableId = null;

            btnResize.Enabled = true;
            btnResize.BackColor = Color.FromArgb(128, 128, 128);

            _currentTableData = new TableData
            {
                RowCount = 5,
                ColumnCount = 3,
                BorderColor = Color.Black,
                CellBackgroundColor = Color.White,
                TextColor = Color.Black,
                ShowHeader = true,
                FontSize = 10
            };
            _currentTableData.InitializeCells();

            float totalWidth = 300f;
            _currentTableData.ColumnWidths = new float[_currentTableData.ColumnCount];
            for (int i = 0; i < _currentTableData.ColumnCount; i++)
            {
                _currentTableData.ColumnWidths[i] = totalWidth / _currentTableData.ColumnCount;
            }
            _currentTotalWidthPoints = totalWidth;
            // Setting Value runs UpdateScaleLabels when it changes; the calls below refresh
            // everything either way.
            _widthTrackBar.Value = (int)totalWidth;

            UpdateScaleLabels();
            UpdateDataGridView();
            UpdateNavigationButtons();
        }

        /// <summary>
        /// Reads pixel widths back into points with DPI and zoom removed: 160 px at 96 DPI and 120%
        /// zoom is 160*72/(96*1.2) = 100 points. A wrong-length array is replaced first.
        /// </summary>
        private void SyncColumnWidthsFromDataGridView()
        {
            if (dgvTable == null || dgvTable.Columns.Count == 0) return;

            if (_currentTableData.ColumnWidths == null || _currentTableData.ColumnWidths.Length != dgvTable.Columns.Count)
            {
                _currentTableData.ColumnWidths = new float[dgvTable.Columns.Count];
            }

            float dpi = GetDpi();
            float zoom = _previewZoom;

            for (int i = 0; i < dgvTable.Columns.Count; i++)
            {
                float newWidthPoints = dgvTable.Columns[i].Width * 72f / (dpi * zoom);
                _currentTableData.ColumnWidths[i] = newWidthPoints;
            }
        }

        private void BtnInsertRow_Click(object sender, EventArgs e)
        {
            if (_currentTableData == null) return;
            // The 1-based spinner value becomes a 0-based insert index, clamped to 0..RowCount.
            int insertPos = (int)numInsertRow.Value - 1;
            if (insertPos < 0) insertPos = 0;
            if (insertPos > _currentTableData.RowCount) insertPos = _currentTableData.RowCount;

            // The new row's entries are null strings, which the grid shows as empty.
            _currentTableData.Cells.Insert(insertPos, new List<string>(new string[_currentTableData.ColumnCount]));
            _currentTableData.RowCount++;

            // When RowHeights exists, it gets the default RowHeight at the same index so heights
            // stay lined up with rows. When it is absent, every row already uses RowHeight.
            if (_currentTableData.RowHeights != null)
            {
                var heights = new List<float>(_currentTableData.RowHeights);
                heights.Insert(insertPos, _currentTableData.RowHeight);
                _currentTableData.RowHeights = heights.ToArray();
            }

            UpdateDataGridView();
            UpdateNavigationButtons();

            // The spinner limits follow the new count; lowering a maximum also lowers a Value that
            // was above it.
            numInsertRow.Maximum = _currentTableData.RowCount;
            numDeleteRow.Maximum = _currentTableData.RowCount;
        }

        private void BtnDeleteRow_Click(object sender, EventArgs e)
        {
            // At least one row is always kept, and a position outside the table does nothing.
            if (_currentTableData == null || _currentTableData.RowCount <= 1) return;
            int deletePos = (int)numDeleteRow.Value - 1;
            if (deletePos < 0 || deletePos >= _currentTableData.RowCount) return;

            _currentTableData.Cells.RemoveAt(deletePos);
            _currentTableData.RowCount--;

            // The matching height is removed too, so the heights after it keep their rows.
            if (_currentTableData.RowHeights != null)
            {
                var heights = new List<float>(_currentTableData.RowHeights);
                heights.RemoveAt(deletePos);
                _currentTableData.RowHeights = heights.ToArray();
            }

            UpdateDataGridView();
            UpdateNavigationButtons();

            numInsertRow.Maximum = _currentTableData.RowCount;
            numDeleteRow.Maximum = _currentTableData.RowCount;
        }

        private void BtnInsertCol_Click(object sender, EventArgs e)
        {
            if (_currentTableData == null) return;
            // Same clamping as for rows, to 0..ColumnCount.
            int insertPos = (int)numInsertCol.Value - 1;
            if (insertPos < 0) insertPos = 0;
            if (insertPos > _currentTableData.ColumnCount) insertPos = _currentTableData.ColumnCount;

            // Every model row gets an empty entry at the position, so all rows keep the same
            // length.
            foreach (var row in _currentTableData.Cells)
                row.Insert(insertPos, "");
            _currentTableData.ColumnCount++;

            // The new column is 80 points wide, so the total grows by 80 until the next trackbar
            // change rescales all columns.
            if (_currentTableData.ColumnWidths != null)
            {
                var widths = new List<float>(_currentTableData.ColumnWidths);
                widths.Insert(insertPos, 80);
                _currentTableData.ColumnWidths = widths.ToArray();
            }

            UpdateDataGridView();
            UpdateNavigationButtons();

            numInsertCol.Maximum = _currentTableData.ColumnCount;
            numDeleteCol.Maximum = _currentTableData.ColumnCount;
        }

        private void BtnDeleteCol_Click(object sender, EventArgs e)
        {
            // At least one column is always kept.
            if (_currentTableData == null || _currentTableData.ColumnCount <= 1) return;
            int deletePos = (int)numDeleteCol.Value - 1;
            if (deletePos < 0 || deletePos >= _currentTableData.ColumnCount) return;

            foreach (var row in _currentTableData.Cells)
                row.RemoveAt(deletePos);
            _currentTableData.ColumnCount--;

            if (_currentTableData.ColumnWidths != null)
            {
                var widths = new List<float>(_currentTableData.ColumnWidths);
                widths.RemoveAt(deletePos);
                _currentTableData.ColumnWidths = widths.ToArray();
            }

            UpdateDataGridView();
            UpdateNavigationButtons();

            numInsertCol.Maximum = _currentTableData.ColumnCount;
            numDeleteCol.Maximum = _currentTableData.ColumnCount;
        }

        /// <summary>
        /// Rebuilds the row-number and column-letter buttons to match the grid. Their heights and
        /// widths copy the grid rows and columns (22 px where the grid has fewer, never below 14);
        /// selected ones are light blue and the rest red.
        /// </summary>
        private void UpdateNavigationButtons()
        {
            if (_rowButtonPanel == null || _colButtonPanel == null)
                return;

            // The old buttons are taken out and each is disposed together with the font it was
            // given, since every button gets its own Font object.
            var oldNavButtons = _rowButtonPanel.Controls.Cast<Control>().Concat(_colButtonPanel.Controls.Cast<Control>()).ToList();
            _rowButtonPanel.Controls.Clear();
            _colButtonPanel.Controls.Clear();
            foreach (Control oldButton in oldNavButtons)
            {
                Font oldFont = oldButton.Font;
                oldButton.Dispose();
                oldFont.Dispose();
            }

            for (int i = 0; i < _currentTableData.RowCount; i++)
            {
                int rowIndex = i;
                int rowHeight = i < dgvTable.Rows.Count ? dgvTable.Rows[i].Height : 22;

                if (rowHeight < 14) rowHeight = 14;

                var btn = new Button
                {
                    Text = (i + 1).ToString(),
                    Width = 30,
                    Height = rowHeight,
                    Margin = new Padding(0),
                    Padding = new Padding(0),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = rowIndex == _selectedRowIndex ? Color.LightBlue : Color.FromArgb(212, 12, 12),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 7),
                    TextAlign = ContentAlignment.TopCenter,
                    FlatAppearance = { BorderSize = 0 }
                };
                // Each handler captures its own copy of the index, so every button selects its own
                // row.
                btn.Click += (s, e) => SelectRow(rowIndex);
                _rowButtonPanel.Controls.Add(btn);
            }
            for (int i = 0; i < _currentTableData.ColumnCount; i++)
            {
                int colIndex = i;
                string letter = GetColumnLetter(i);
                int colWidth = i < dgvTable.Columns.Count ? dgvTable.Columns[i].Width : 22;

                if (colWidth < 14) colWidth = 14;

                var btn = new Button
                {
                    Text = letter,
                    Width = colWidth,
                    Height = 20,
                    Margin = new Padding(0),
                    Padding = new Padding(0),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = colIndex == _selectedColIndex ? Color.LightBlue : Color.FromArgb(212, 12, 12),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 7),
                    TextAlign = ContentAlignment.MiddleLeft,
                    FlatAppearance = { BorderSize = 0 }
                };
                btn.Click += (s, e) => SelectColumn(colIndex);
                _colButtonPanel.Controls.Add(btn);
            }

            int totalHeight = 0;
            foreach (Control ctrl in _rowButtonPanel.Controls)
                totalHeight += ctrl.Height + ctrl.Margin.Vertical;
            // The inner panels are sized to the full run of buttons, but never smaller than the
            // visible area, so SyncNavScroll can slide them like headers.
            _rowButtonPanel.Size = new Size(_rowNavPanel.ClientSize.Width, Math.Max(totalHeight, _rowNavPanel.ClientSize.Height));

            int totalWidth = 0;
            foreach (Control ctrl in _colButtonPanel.Controls)
                totalWidth += ctrl.Width + ctrl.Margin.Horizontal;
            _colButtonPanel.Size = new Size(Math.Max(totalWidth, _colNavPanel.ClientSize.Width), _colNavPanel.ClientSize.Height);

            SyncNavScroll();

            if (this.IsHandleCreated)
                this.BeginInvoke((Action)(() => SyncNavScroll()));
        }

        /// <summary>
        /// Moves the inner button panels by the grid's negative scroll offsets: with the grid
        /// scrolled 120 px right, the column panel sits at x = −120. Location is set only when it
        /// changes.
        /// </summary>
        private void SyncNavScroll()
        {
            if (dgvTable == null) return;

            int hOffset = dgvTable.HorizontalScrollingOffset;
            int vOffset = dgvTable.VerticalScrollingOffset;

            if (_colButtonPanel != null)
            {
                var newLoc = new Point(-hOffset, 0);
                if (_colButtonPanel.Location != newLoc)
                    _colButtonPanel.Location = newLoc;
            }

            if (_rowButtonPanel != null)
            {
                var newLoc = new Point(0, -vOffset);
                if (_rowButtonPanel.Location != newLoc)
                    _rowButtonPanel.Location = newLoc;
            }
        }

        /// <summary>
        /// Spreadsheet-style letters from a zero-based index: 0 is A and 25 is Z. For 26, 26 % 26
        /// gives A, then 26/26 − 1 = 0 gives the leading A, so AA; 701 gives ZZ.
        /// </summary>
        private string GetColumnLetter(int index)
        {
            string name = "";
            while (index >= 0)
            {
                name = (char)('A' + (index % 26)) + name;
                index = index / 26 - 1;
            }
            return name;
        }

        /// <summary>
        /// Selects every cell of the row, records it as the selected row and scrolls it to the top.
        /// The selected column is left as it was, so a row button and a column button together name
        /// one cell.
        /// </summary>
        private void SelectRow(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= dgvTable.Rows.Count) return;

            _selectedRowIndex = rowIndex;

            dgvTable.ClearSelection();
            foreach (DataGridViewColumn col in dgvTable.Columns)
            {
                dgvTable.Rows[rowIndex].Cells[col.Index].Selected = true;
            }

            dgvTable.FirstDisplayedScrollingRowIndex = rowIndex;
            // Rebuilding the buttons recolours the selected one.
            UpdateNavigationButtons();
        }

        private void SelectColumn(int colIndex)
        {
            if (colIndex < 0 || colIndex >= dgvTable.Columns.Count) return;

            _selectedColIndex = colIndex;

            dgvTable.ClearSelection();
            foreach (DataGridViewRow row in dgvTable.Rows)
            {
                row.Cells[colIndex].Selected = true;
            }

            // Any exception from scrolling the column into view is ignored, so the selection still
            // stands.
            try { dgvTable.FirstDisplayedScrollingColumnIndex = colIndex; } catch { }
            UpdateNavigationButtons();
        }

        /// <summary>
        /// Needs both a selected row and a selected column; makes that cell current and scrolls it
        /// into view.
        /// </summary>
        private void BtnGoToCell_Click(object sender, EventArgs e)
        {
            if (_selectedRowIndex >= 0 && _selectedColIndex >= 0)
            {
                dgvTable.ClearSelection();
                DataGridViewCell cell = dgvTable.Rows[_selectedRowIndex].Cells[_selectedColIndex];
                cell.Selected = true;
                dgvTable.CurrentCell = cell;
                dgvTable.FirstDisplayedScrollingRowIndex = _selectedRowIndex;
                try { dgvTable.FirstDisplayedScrollingColumnIndex = _selectedColIndex; } catch { }
            }
        }

        /// <summary>
        /// Opens the cell-settings dialog on the live model for the selected cell. On OK the grid
        /// and the buttons are rebuilt from the model.
        /// </summary>
        private void BtnCellSettings_Click(object sender, EventArgs e)
        {
            if (_selectedRowIndex < 0 || _selectedColIndex < 0)
            {
                CustomMessageBox.Show("Сначала выберите ячейку с помощью навигации (цифры/буквы).", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dlg = new CellSettingsDialog(_currentTableData, _selectedRowIndex, _selectedColIndex, this))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    UpdateDataGridView();
                    UpdateNavigationButtons();
                }
            }
        }

        /// <summary>
        /// Returns the live model, not a copy.
        /// </summary>
        public TableData GetCurrentTableData()
        {
            return _currentTableData;
        }

        /// <summary>
        /// Adopts the given object itself as the model, where EnterEditMode makes a copy. Null is
        /// ignored, and the editing state and the insert and delete spinner limits are left as they
        /// were.
        /// </summary>
        public void LoadTableData(TableData data)
        {
            if (data == null)
                return;

            _currentTableData = data;

            numRows.Value = Math.Min(data.RowCount, numRows.Maximum);
            numCols.Value = Math.Min(data.ColumnCount, numCols.Maximum);
            chkShowHeader.Checked = data.ShowHeader;
            numFontSize.Value = (decimal)data.FontSize;
            btnBorderColor.BackColor = data.BorderColor;
            btnBgColor.BackColor = data.CellBackgroundColor;
            btnTextColor.BackColor = data.TextColor;

            // Total width is worked out as in EnterEditMode: the sum of the widths, or 80 points
            // per column.
            _currentTotalWidthPoints = data.ColumnWidths != null ? data.ColumnWidths.Sum() : data.ColumnCount * 80;
            // Clamped to the trackbar range, because a template wider than the page maximum
            // would make this throw.
            _widthTrackBar.Value = (int)Math.Min(_currentTotalWidthPoints, _maxWidthPoints);

            // Rescales the widths to the clamped total and rebuilds the grid.
            UpdateScaleLabels();
            UpdateDataGridView();
        }

        /// <summary>
        /// Empties every cell's text and leaves sizes and styles. Cells must hold at least RowCount
        /// rows of ColumnCount entries, because the indexing here is unguarded.
        /// </summary>
        public void ClearTableData()
        {
            if (_currentTableData == null) return;

            for (int row = 0; row < _currentTableData.RowCount; row++)
            {
                for (int col = 0; col < _currentTableData.ColumnCount; col++)
                {
                    _currentTableData.Cells[row][col] = "";
                }
            }

            UpdateDataGridView();
        }

        /// <summary>
        /// Templates live per user under LocalApplicationData\PelsaTor\Templates, one JSON file per
        /// template, named after the template.
        /// </summary>
        private string TemplatesFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelsaTor", "Templates");
            }
        }

        /// <summary>
        /// Lists the *.json files in the templates folder by name without extension, in the order
        /// Directory.GetFiles returns them, and selects the first. A missing folder gives an empty
        /// list.
        /// </summary>
        private void LoadTemplateList()
        {
            if (_lstTemplates == null) return;
            _lstTemplates.Items.Clear();

            if (!Directory.Exists(TemplatesFolder))
                return;

            var files = Directory.GetFiles(TemplatesFolder, "*.json");
            foreach (var file in files)
            {
                string name = Path.GetFileNameWithoutExtension(file);
                _lstTemplates.Items.Add(name);
            }

            if (_lstTemplates.Items.Count > 0)
                _lstTemplates.SelectedIndex = 0;
        }

        /// <summary>
        /// The trimmed name becomes the file name. The folder is created if missing, and an
        /// existing file needs confirmation. The live model is written as indented JSON with
        /// Json.NET; an error is shown and stops before the success message and the list refresh.
        /// </summary>
        private void BtnSaveTemplate_Click(object sender, EventArgs e)
        {
            string name = _txtTemplateName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                CustomMessageBox.Show("Введите имя шаблона.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                Directory.CreateDirectory(TemplatesFolder);
                string filePath = Path.Combine(TemplatesFolder, name + ".json");

                if (File.Exists(filePath))
                {
                    if (CustomMessageBox.Show("Шаблон с таким именем уже существует. Перезаписать?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                }

                var tableData = GetCurrentTableData();
                string json = JsonConvert.SerializeObject(tableData, Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ошибка сохранения шаблона: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            CustomMessageBox.Show("Шаблон сохранён.", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
            LoadTemplateList();
        }

        /// <summary>
        /// Reads the selected template's file, deserialises it into TableData and hands it to
        /// LoadTableData. Read and parse errors are shown in a message.
        /// </summary>
        private void BtnLoadTemplate_Click(object sender, EventArgs e)
        {
            if (_lstTemplates.SelectedItem == null)
            {
                CustomMessageBox.Show("Выберите шаблон из списка.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string name = _lstTemplates.SelectedItem.ToString();
            string filePath = Path.Combine(TemplatesFolder, name + ".json");
            if (!File.Exists(filePath))
            {
                CustomMessageBox.Show("Файл шаблона не найден.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                string json = File.ReadAllText(filePath);
                var tableData = JsonConvert.DeserializeObject<TableData>(json);
                LoadTableData(tableData);
                CustomMessageBox.Show("Шаблон загружен.", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ошибка загрузки шаблона: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Deletes the selected template after confirmation, then rereads the list and clears the
        /// name box. A file that is already gone returns silently.
        /// </summary>
        private void BtnDeleteTemplate_Click(object sender, EventArgs e)
        {
            if (_lstTemplates.SelectedItem == null)
            {
                CustomMessageBox.Show("Выберите шаблон для удаления.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string name = _lstTemplates.SelectedItem.ToString();
            string filePath = Path.Combine(TemplatesFolder, name + ".json");
            if (!File.Exists(filePath)) return;

            if (CustomMessageBox.Show($"Удалить шаблон '{name}'?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                File.Delete(filePath);
                LoadTemplateList();
                _txtTemplateName.Clear();
            }
        }

        private void BtnClearData_Click(object sender, EventArgs e)
        {
            if (CustomMessageBox.Show("Очистить все данные в текущей таблице (ячейки)?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                ClearTableData();
                CustomMessageBox.Show("Данные очищены.", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// A cell click sets both selected indices at once, so the go-to and settings buttons use
        /// that cell. Clicks with a negative index, outside the cells, are ignored.
        /// </summary>
        private void DgvTable_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            _selectedRowIndex = e.RowIndex;
            _selectedColIndex = e.ColumnIndex;

            dgvTable.ClearSelection();
            dgvTable.Rows[e.RowIndex].Cells[e.ColumnIndex].Selected = true;
            dgvTable.CurrentCell = dgvTable.Rows[e.RowIndex].Cells[e.ColumnIndex];

            UpdateNavigationButtons();

        }

        /// <summary>
        /// Changes only the displayed text of cells whose style has a format. The model string is
        /// untouched, so export, search and the sums all see the raw text.
        /// </summary>
        private void DgvTable_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string key = $"{e.RowIndex}_{e.ColumnIndex}";
            if (_currentTableData.CellStyles != null && _currentTableData.CellStyles.TryGetValue(key, out var style))
            {
                string value = e.Value?.ToString();
                // Dates are parsed as Russian-culture text and shown with the style's format,
                // dd.MM.yyyy by default. Text that fails to parse is shown unchanged.
                if (style.Format == "Дата" && DateTime.TryParse(value, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out var date))
                {
                    string formatted = date.ToString(style.DateFormat ?? "dd.MM.yyyy");
                    e.Value = formatted;
                    e.FormattingApplied = true;
                }
                else if (style.Format == "Ф.И.О.")
                {
                    string pdfValue = e.Value?.ToString();
                    if (!string.IsNullOrEmpty(pdfValue))
                    {
                        // The name order strings are compared exactly. Orders starting with "Авто"
                        // parse the name through FIOHelper; only the exact "Авто (Фамилия Имя
                        // Отчество)" keeps the surname first, and any other such order puts it
                        // last.
                        string order = style.FIOOrder?.Trim() ?? "Фамилия Имя Отчество";
                        string resultFIO = pdfValue;

                        if (order.StartsWith("Авто"))
                        {
                            if (FIOHelper.TryParseFIO(resultFIO, out string lastName, out string firstName, out string middleName))
                            {
                                if (order == "Авто (Фамилия Имя Отчество)")
                                    resultFIO = $"{lastName} {firstName} {middleName}".Trim();
                                else
                                    resultFIO = $"{firstName} {middleName} {lastName}".Trim();
                            }
                        }
                        else
                        {
                            // Other orders split the text on spaces, need at least three parts and
                            // take the first as the surname, so "A B C" with "Имя Отчество
                            // Фамилия" shows "B C A". Parts past the third are dropped; with fewer
                            // than three, the text shows as it is.
                            string[] parts = resultFIO.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 3)
                            {
                                if (order == "Фамилия Имя Отчество")
                                    resultFIO = $"{parts[0]} {parts[1]} {parts[2]}";
                                else if (order == "Имя Отчество Фамилия")
                                    resultFIO = $"{parts[1]} {parts[2]} {parts[0]}";
                                else if (order == "Имя Фамилия Отчество")
                                    resultFIO = $"{parts[1]} {parts[0]} {parts[2]}";
                            }
                        }
                        e.Value = resultFIO;
                        e.FormattingApplied = true;
                    }

                }
                else if (style.Format == "Время" && DateTime.TryParse(value, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out var time))
                {
                    // Time is shown with the style's format, HH:mm:ss by default, written with the
                    // invariant culture.
                    string formatted = time.ToString(style.TimeFormat ?? "HH:mm:ss", CultureInfo.InvariantCulture);
                    e.Value = formatted;
                    e.FormattingApplied = true;
                }
            }
        }

        /// <summary>
        /// Writes 1, 2, 3 and so on down the column, skipping the header row: with the header on
        /// and 5 rows, rows 2 to 5 get 1 to 4.
        /// </summary>
        public void NumberColumn(int colIndex)
        {
            if (colIndex < 0 || colIndex >= _currentTableData.ColumnCount) return;
            int startRow = _currentTableData.ShowHeader ? 1 : 0;
            for (int row = startRow; row < _currentTableData.RowCount; row++)
            {
                if (row < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[row].Count)
                    _currentTableData.Cells[row][colIndex] = (row - startRow + 1).ToString();
            }
            UpdateDataGridView();
            _isModified = true;
        }
        /// <summary>
        /// Sorts the data rows by one column, with the header row kept first, and rebuilds Cells in
        /// the new order, moving each row's height with it. Styles are keyed by position, so they
        /// stay where they are instead of following the rows.
        /// </summary>
        public void SortColumn(int colIndex, bool ascending, bool isDate = false)
        {
            if (colIndex < 0 || colIndex >= _currentTableData.ColumnCount) return;
            if (_currentTableData.RowCount <= 1) return;

            int startRow = _currentTableData.ShowHeader ? 1 : 0;
            if (startRow >= _currentTableData.RowCount) return;

            // Heights are turned into a full per-row array first so they can be reordered along
            // with the rows.
            if (_currentTableData.RowHeights == null || _currentTableData.RowHeights.Length != _currentTableData.RowCount)
            {
                _currentTableData.RowHeights = new float[_currentTableData.RowCount];
                for (int i = 0; i < _currentTableData.RowCount; i++)
                    _currentTableData.RowHeights[i] = _currentTableData.RowHeight;
            }

            // Holds the indices of data rows only; the header, when shown, is row 0 and is put
            // back first below. List.Sort is not stable, so rows with equal keys may change their
            // relative order.
            List<int> indices = Enumerable.Range(startRow, _currentTableData.RowCount - startRow).ToList();
            // Unless isDate forces date order, the first non-empty value decides: a number under
            // the invariant culture gives numeric order, otherwise a Russian-culture date gives
            // date order, otherwise text order.
            bool useDateSort = isDate;
            if (!useDateSort)
            {
                string firstValue = "";
                for (int i = startRow; i < _currentTableData.RowCount; i++)
                {
                    if (i < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[i].Count)
                    {
                        var val = _currentTableData.Cells[i][colIndex]?.Trim();
                        if (!string.IsNullOrEmpty(val))
                        {
                            firstValue = val;
                            break;
                        }
                    }
                }

                // NumberStyles.Any with the invariant culture treats a comma as a group separator,
                // so "1,5" reads as 15 while "1.5" reads as 1.5.
                if (!string.IsNullOrEmpty(firstValue) && double.TryParse(firstValue, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
                {
                    useDateSort = false;
                }
                else if (!string.IsNullOrEmpty(firstValue) && DateTime.TryParse(firstValue, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out _))
                {
                    useDateSort = true;
                }
                else
                {
                    useDateSort = false;
                }
            }

            if (useDateSort)
            {
                // In date order, unparsable cells sort before the dates when ascending and after
                // them when descending; two unparsable cells compare equal.
                indices.Sort((i1, i2) =>
                {
                    string v1 = i1 < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[i1].Count ? _currentTableData.Cells[i1][colIndex] : "";
                    string v2 = i2 < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[i2].Count ? _currentTableData.Cells[i2][colIndex] : "";
                    bool ok1 = DateTime.TryParse(v1, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out var d1);
                    bool ok2 = DateTime.TryParse(v2, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out var d2);
                    if (!ok1 && !ok2) return 0;
                    if (!ok1) return ascending ? -1 : 1;
                    if (!ok2) return ascending ? 1 : -1;
                    return ascending ? d1.CompareTo(d2) : d2.CompareTo(d1);
                });
            }
            else
            {
                // Numeric order is used only when the first non-empty value parses as a number.
                // Later cells that do not parse go to the front when ascending and to the back
                // when descending.
                string firstVal = indices.Select(i => i < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[i].Count ? _currentTableData.Cells[i][colIndex] : "").FirstOrDefault(v => !string.IsNullOrEmpty(v));
                if (!string.IsNullOrEmpty(firstVal) && double.TryParse(firstVal, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
                {
                    indices.Sort((i1, i2) =>
                    {
                        string v1 = i1 < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[i1].Count ? _currentTableData.Cells[i1][colIndex] : "";
                        string v2 = i2 < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[i2].Count ? _currentTableData.Cells[i2][colIndex] : "";
                        bool ok1 = double.TryParse(v1, NumberStyles.Any, CultureInfo.InvariantCulture, out double d1);
                        bool ok2 = double.TryParse(v2, NumberStyles.Any, CultureInfo.InvariantCulture, out double d2);
                        if (!ok1 && !ok2) return 0;
                        if (!ok1) return ascending ? -1 : 1;
                        if (!ok2) return ascending ? 1 : -1;
                        return ascending ? d1.CompareTo(d2) : d2.CompareTo(d1);
                    });
                }
                else
                {
                    // Text order compares case-insensitively in the current culture, with empty
                    // cells first when ascending.
                    indices.Sort((i1, i2) =>
                    {
                        string v1 = i1 < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[i1].Count ? _currentTableData.Cells[i1][colIndex] : "";
                        string v2 = i2 < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[i2].Count ? _currentTableData.Cells[i2][colIndex] : "";
                        if (string.IsNullOrEmpty(v1) && string.IsNullOrEmpty(v2)) return 0;
                        if (string.IsNullOrEmpty(v1)) return ascending ? -1 : 1;
                        if (string.IsNullOrEmpty(v2)) return ascending ? 1 : -1;
                        return ascending ? string.Compare(v1, v2, StringComparison.CurrentCultureIgnoreCase) : string.Compare(v2, v1, StringComparison.CurrentCultureIgnoreCase);
                    });
                }
            }

            // The existing row lists are moved into the new order, not copied.
            var newCells = new List<List<string>>();
            var newHeights = new List<float>();
            if (_currentTableData.ShowHeader)
            {
                newCells.Add(_currentTableData.Cells[0]);
                newHeights.Add(_currentTableData.RowHeights[0]);
            }
            foreach (int idx in indices)
            {
                newCells.Add(_currentTableData.Cells[idx]);
                newHeights.Add(_currentTableData.RowHeights[idx]);
            }
            _currentTableData.Cells = newCells;
            _currentTableData.RowHeights = newHeights.ToArray();
            if (_currentTableData.RowHeights.Length != _currentTableData.RowCount)
            {
                _currentTableData.RowHeights = new float[_currentTableData.RowCount];
                for (int i = 0; i < _currentTableData.RowCount; i++)
                    _currentTableData.RowHeights[i] = _currentTableData.RowHeight;
            }

            UpdateDataGridView();
            _isModified = true;
        }
        /// <summary>
        /// Copies the style of the column's first row (key 0_col) to every row of the column,
        /// creating styles where missing. Nothing happens when that first cell has no style, and
        /// the comment is not copied.
        /// </summary>
        public void ApplyCellStyleToColumn(int colIndex)
        {
            if (colIndex < 0 || colIndex >= _currentTableData.ColumnCount) return;
            string styleKey = $"0_{colIndex}";
            if (!_currentTableData.CellStyles.TryGetValue(styleKey, out var styleSource))
                return;
            for (int row = 0; row < _currentTableData.RowCount; row++)
            {
                string key = $"{row}_{colIndex}";
                if (!_currentTableData.CellStyles.ContainsKey(key))
                    _currentTableData.CellStyles[key] = new CellStyle();
                var targetStyle = _currentTableData.CellStyles[key];
                targetStyle.HorizontalAlignment = styleSource.HorizontalAlignment;
                targetStyle.VerticalAlignment = styleSource.VerticalAlignment;
                targetStyle.BackgroundColor = styleSource.BackgroundColor;
                targetStyle.TextColor = styleSource.TextColor;
                targetStyle.FontSize = styleSource.FontSize;
                targetStyle.Bold = styleSource.Bold;
                targetStyle.Italic = styleSource.Italic;
                targetStyle.Format = styleSource.Format;
                targetStyle.DateFormat = styleSource.DateFormat;
                targetStyle.FIOOrder = styleSource.FIOOrder;
                targetStyle.TimeFormat = styleSource.TimeFormat;
                targetStyle.Decimals = styleSource.Decimals;
            }
            UpdateDataGridView();
            _isModified = true;
        }
        /// <summary>
        /// Empties the data cells of one column; the header row is kept when shown.
        /// </summary>
        public void ClearColumnData(int colIndex)
        {
            if (colIndex < 0 || colIndex >= _currentTableData.ColumnCount) return;
            int startRow = _currentTableData.ShowHeader ? 1 : 0;
            for (int row = startRow; row < _currentTableData.RowCount; row++)
            {
                if (row < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[row].Count)
                    _currentTableData.Cells[row][colIndex] = "";
            }
            UpdateDataGridView();
            _isModified = true;
        }
        /// <summary>
        /// Sorts data rows by TimeSpan under the invariant culture, so "9:05" comes before "10:00",
        /// unlike text order. Unparsable cells go first when ascending and last when descending;
        /// rows and heights move together as in SortColumn.
        /// </summary>
        public void SortColumnByTime(int colIndex, bool ascending)
        {
            if (colIndex < 0 || colIndex >= _currentTableData.ColumnCount)
                return;
            if (_currentTableData.RowCount <= 1)
                return;
            int startRow = _currentTableData.ShowHeader ? 1 : 0;
            if (startRow >= _currentTableData.RowCount)
                return;
            if (_currentTableData.RowHeights == null || _currentTableData.RowHeights.Length != _currentTableData.RowCount)
            {
                _currentTableData.RowHeights = new float[_currentTableData.RowCount];
                for (int i = 0; i < _currentTableData.RowCount; i++)
                    _currentTableData.RowHeights[i] = _currentTableData.RowHeight;
            }

            List<int> indices = Enumerable.Range(startRow, _currentTableData.RowCount - startRow).ToList();
            indices.Sort((i1, i2) =>
            {
                string v1 = i1 < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[i1].Count ? _currentTableData.Cells[i1][colIndex] : "";
                string v2 = i2 < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[i2].Count ? _currentTableData.Cells[i2][colIndex] : "";
                bool ok1 = TimeSpan.TryParse(v1, CultureInfo.InvariantCulture, out var t1);
                bool ok2 = TimeSpan.TryParse(v2, CultureInfo.InvariantCulture, out var t2);
                if (!ok1 && !ok2) return 0;
                if (!ok1) return ascending ? -1 : 1;
                if (!ok2) return ascending ? 1 : -1;
                return ascending ? t1.CompareTo(t2) : t2.CompareTo(t1);
            });

            var newCells = new List<List<string>>();
            var newHeights = new List<float>();
            if (_currentTableData.ShowHeader)
            {
                newCells.Add(_currentTableData.Cells[0]);
                newHeights.Add(_currentTableData.RowHeights[0]);
            }
            foreach (int idx in indices)
            {
                newCells.Add(_currentTableData.Cells[idx]);
                newHeights.Add(_currentTableData.RowHeights[idx]);
            }
            _currentTableData.Cells = newCells;
            _currentTableData.RowHeights = newHeights.ToArray();

            UpdateDataGridView();
            _isModified = true;
        }
        /// <summary>
        /// Fills data rows with dates from startDate, stepping stepDays and moving each date
        /// forward to the next allowed weekday. An empty allowedDays list allows every weekday,
        /// and a negative step moves backwards.
        /// </summary>
        public void FillColumnWithDates(int colIndex, DateTime startDate, int stepDays, List<DayOfWeek> allowedDays, string dateFormat)
        {
            // Example: starting on a Friday with step 1 and Monday to Friday allowed gives Friday,
            // then Saturday moved on to Monday, then Tuesday. The step is added to the moved date,
            // and the header row is skipped when shown. allowedDays must not be null.
            if (colIndex < 0 || colIndex >= _currentTableData.ColumnCount) return;
            int startRow = _currentTableData.ShowHeader ? 1 : 0;
            if (startRow >= _currentTableData.RowCount) return;
            int totalRows = _currentTableData.RowCount - startRow;
            if (totalRows <= 0) return;

            DateTime currentDate = startDate;
            int dayCount = 0;
            for (int row = startRow; row < _currentTableData.RowCount; row++)
            {
                // With a non-empty list this loop stops within six steps, since one of the allowed
                // weekdays comes round within a week.
                while (allowedDays.Count > 0 && !allowedDays.Contains(currentDate.DayOfWeek))
                {
                    currentDate = currentDate.AddDays(1);
                }
                if (row < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[row].Count)
                    _currentTableData.Cells[row][colIndex] = currentDate.ToString(dateFormat);
                currentDate = currentDate.AddDays(stepDays);
                dayCount++;
            }
            UpdateDataGridView();
            _isModified = true;
        }

        /// <summary>
        /// Keeps only digits, dots, commas and minus signs, then parses with the current culture
        /// and, failing that, the invariant one; empty or unparsable text counts as 0. "12 345.50
        /// USD" becomes "12345.50", and if a comma-decimal culture rejects that, the invariant pass
        /// gives 12345.5.
        /// </summary>
        private double TryParseNumber(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            string cleaned = System.Text.RegularExpressions.Regex.Replace(text, @"[^0-9.,\-]", "");
            if (string.IsNullOrEmpty(cleaned)) return 0;
            if (double.TryParse(cleaned, NumberStyles.Any, CultureInfo.CurrentCulture, out double result))
                return result;
            if (double.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return result;
            return 0;
        }

        /// <summary>
        /// Adds the parsed values of all cells left of the target in the same row and writes the
        /// total with at most two decimals: "10" and "5.25" give 15.25. The cell is then marked
        /// with the Число format and 2 decimals.
        /// </summary>
        public void SumLeft(int rowIndex, int colIndex)
        {
            if (rowIndex < 0 || rowIndex >= _currentTableData.RowCount || colIndex < 0 || colIndex >= _currentTableData.ColumnCount)
                return;
            double sum = 0;
            for (int j = 0; j < colIndex; j++)
            {
                string val = (rowIndex < _currentTableData.Cells.Count && j < _currentTableData.Cells[rowIndex].Count)
                    ? _currentTableData.Cells[rowIndex][j] : "";
                sum += TryParseNumber(val);
            }
            // The target cell's own old value is not part of the sum, and "0.##" drops trailing
            // zeros, so 15.00 is written as 15.
            _currentTableData.Cells[rowIndex][colIndex] = sum.ToString("0.##");
            SetCellFormat(rowIndex, colIndex, "Число", 2);
            UpdateDataGridView();
            _isModified = true;
        }

        /// <summary>
        /// Works like SumLeft, but over the cells to the right of the target.
        /// </summary>
        public void SumRight(int rowIndex, int colIndex)
        {
            if (rowIndex < 0 || rowIndex >= _currentTableData.RowCount || colIndex < 0 || colIndex >= _currentTableData.ColumnCount)
                return;
            double sum = 0;
            for (int j = colIndex + 1; j < _currentTableData.ColumnCount; j++)
            {
                string val = (rowIndex < _currentTableData.Cells.Count && j < _currentTableData.Cells[rowIndex].Count)
                    ? _currentTableData.Cells[rowIndex][j] : "";
                sum += TryParseNumber(val);
            }
            _currentTableData.Cells[rowIndex][colIndex] = sum.ToString("0.##");
            SetCellFormat(rowIndex, colIndex, "Число", 2);
            UpdateDataGridView();
            _isModified = true;
        }

        /// <summary>
        /// Subtracts the sum of the cells to the left from the sum to the right: left 3 and right 4
        /// and 6 give 10 − 3 = 7.
        /// </summary>
        public void Difference(int rowIndex, int colIndex)
        {
            if (rowIndex < 0 || rowIndex >= _currentTableData.RowCount || colIndex < 0 || colIndex >= _currentTableData.ColumnCount)
                return;
            double leftSum = 0;
            for (int j = 0; j < colIndex; j++)
            {
                string val = (rowIndex < _currentTableData.Cells.Count && j < _currentTableData.Cells[rowIndex].Count) ? _currentTableData.Cells[rowIndex][j] : "";
                leftSum += TryParseNumber(val);
            }
            double rightSum = 0;
            for (int j = colIndex + 1; j < _currentTableData.ColumnCount; j++)
            {
                string val = (rowIndex < _currentTableData.Cells.Count && j < _currentTableData.Cells[rowIndex].Count) ? _currentTableData.Cells[rowIndex][j] : "";
                rightSum += TryParseNumber(val);
            }
            double diff = rightSum - leftSum;
            _currentTableData.Cells[rowIndex][colIndex] = diff.ToString("0.##");
            SetCellFormat(rowIndex, colIndex, "Число", 2);
            UpdateDataGridView();
            _isModified = true;
        }

        /// <summary>
        /// Replaces the cell with its share of the row total, the cell itself included: [20, 30,
        /// 50] at the third cell gives 50/100 and "50%". A zero total leaves the cell unchanged.
        /// </summary>
        public void Percentage(int rowIndex, int colIndex)
        {
            if (rowIndex < 0 || rowIndex >= _currentTableData.RowCount || colIndex < 0 || colIndex >= _currentTableData.ColumnCount)
                return;
            double total = 0;
            for (int j = 0; j < _currentTableData.ColumnCount; j++)
            {
                string val = (rowIndex < _currentTableData.Cells.Count && j < _currentTableData.Cells[rowIndex].Count) ? _currentTableData.Cells[rowIndex][j] : "";
                total += TryParseNumber(val);
            }
            if (total == 0) return;
            double current = TryParseNumber(_currentTableData.Cells[rowIndex][colIndex]);
            double percent = current / total * 100;
            _currentTableData.Cells[rowIndex][colIndex] = percent.ToString("0.##") + "%";
            SetCellFormat(rowIndex, colIndex, "Процентный", 2);
            UpdateDataGridView();
            _isModified = true;
        }
        /// <summary>
        /// Creates the cell's style when missing and sets only the format and decimals, keeping its
        /// other settings.
        /// </summary>
        private void SetCellFormat(int rowIndex, int colIndex, string format, int decimals)
        {
            string key = $"{rowIndex}_{colIndex}";
            if (!_currentTableData.CellStyles.ContainsKey(key))
                _currentTableData.CellStyles[key] = new CellStyle();
            var style = _currentTableData.CellStyles[key];
            style.Format = format;
            style.Decimals = decimals;
        }

        /// <summary>
        /// Writes "percent% - result unit", where result = current * percent / 100; e.g. 200 and 15
        /// gives "15% - 30.00". The value is parsed by current culture first, then invariant;
        /// unparsable text counts as 0.
        /// </summary>
        public void ApplyPercentage(int rowIndex, int colIndex, double percent, bool addUnit, string unit)
        {
            if (rowIndex < 0 || rowIndex >= _currentTableData.RowCount || colIndex < 0 || colIndex >= _currentTableData.ColumnCount)
                return;
            string currentText = _currentTableData.Cells[rowIndex][colIndex];
            double current = 0;

            // The percent is shown with no decimals (12.4 becomes 12%) and the result with two.
            // The format becomes Текст so the written string is kept as text.
            if (!double.TryParse(currentText, out current))
                double.TryParse(currentText, NumberStyles.Any, CultureInfo.InvariantCulture, out current);

            double result = current * (percent / 100.0);
            string text;
            if (addUnit && !string.IsNullOrEmpty(unit))
                text = $"{percent:F0}% - {result:F2} {unit}";
            else
                text = $"{percent:F0}% - {result:F2}";
            _currentTableData.Cells[rowIndex][colIndex] = text;
            SetCellFormat(rowIndex, colIndex, "Текст", 0);
            UpdateDataGridView();
            _isModified = true;
        }

        /// <summary>
        /// Returns an empty string for positions beyond the model's lists; the indices must not be
        /// negative.
        /// </summary>
        public string GetCellValue(int row, int col)
        {
            if (row < _currentTableData.Cells.Count && col < _currentTableData.Cells[row].Count)
                return _currentTableData.Cells[row][col];
            return "";
        }

        /// <summary>
        /// Sums the parsed values from startRow up to, but not including, endRow.
        /// </summary>
        private double SumColumnRange(int colIndex, int startRow, int endRow)
        {
            double sum = 0;
            for (int i = startRow; i < endRow; i++)
            {
                if (i < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[i].Count)
                {
                    string val = _currentTableData.Cells[i][colIndex];
                    sum += TryParseNumber(val);
                }
            }
            return sum;
        }

        /// <summary>
        /// Totals the rows above the target in the same column, header row included: "5" and "7"
        /// above give "12", or "Итого: 12" with the label. The format becomes Текст so the label
        /// stays as text.
        /// </summary>
        public void SumUp(int rowIndex, int colIndex, bool addTotalLabel)
        {
            if (rowIndex < 0 || rowIndex >= _currentTableData.RowCount || colIndex < 0 || colIndex >= _currentTableData.ColumnCount)
                return;
            int startRow = 0;
            int endRow = rowIndex;
            double sum = SumColumnRange(colIndex, startRow, endRow);
            string result = sum.ToString("0.##");
            if (addTotalLabel)
                result = "Итого: " + result;

            _currentTableData.Cells[rowIndex][colIndex] = result;
            SetCellFormat(rowIndex, colIndex, "Текст", 0);
            UpdateDataGridView();
            _isModified = true;
        }

        /// <summary>
        /// Works like SumUp, but over the rows below the target down to the end of the table.
        /// </summary>
        public void SumDown(int rowIndex, int colIndex, bool addTotalLabel)
        {
            if (rowIndex < 0 || rowIndex >= _currentTableData.RowCount || colIndex < 0 || colIndex >= _currentTableData.ColumnCount)
                return;
            int startRow = rowIndex + 1;
            int endRow = _currentTableData.RowCount;
            double sum = SumColumnRange(colIndex, startRow, endRow);
            string result = sum.ToString("0.##");
            if (addTotalLabel)
                result = "Итого: " + result;

            _currentTableData.Cells[rowIndex][colIndex] = result;
            SetCellFormat(rowIndex, colIndex, "Текст", 0);
            UpdateDataGridView();
            _isModified = true;
        }
        /// <summary>
        /// Copies chosen parts of one cell's style to the other cells in its row, grouped by flag:
        /// alignment (both axes), background, text colour, font (size, bold, italic) and format
        /// (type, decimals, date, name order, time). The source cell must already have a style.
        /// </summary>
        public void ApplyCellStyleToRow(int rowIndex, int colIndex, CellStyleAttributes attributes)
        {
            if (rowIndex < 0 || rowIndex >= _currentTableData.RowCount || colIndex < 0 || colIndex >= _currentTableData.ColumnCount)
                return;

            string styleKey = $"{rowIndex}_{colIndex}";
            if (!_currentTableData.CellStyles.TryGetValue(styleKey, out var styleSource))
                return;

            for (int col = 0; col < _currentTableData.ColumnCount; col++)
            {
                // The source cell is skipped; it already holds these values.
                if (col == colIndex) continue;

                string key = $"{rowIndex}_{col}";
                if (!_currentTableData.CellStyles.ContainsKey(key))
                    _currentTableData.CellStyles[key] = new CellStyle();

                var targetStyle = _currentTableData.CellStyles[key];
                if ((attributes & CellStyleAttributes.Alignment) != 0)
                {
                    targetStyle.HorizontalAlignment = styleSource.HorizontalAlignment;
                    targetStyle.VerticalAlignment = styleSource.VerticalAlignment;
                }
                if ((attributes & CellStyleAttributes.BackgroundColor) != 0)
                    targetStyle.BackgroundColor = styleSource.BackgroundColor;
                if ((attributes & CellStyleAttributes.TextColor) != 0)
                    targetStyle.TextColor = styleSource.TextColor;
                if ((attributes & CellStyleAttributes.Font) != 0)
                {
                    targetStyle.FontSize = styleSource.FontSize;
                    targetStyle.Bold = styleSource.Bold;
                    targetStyle.Italic = styleSource.Italic;
                }
                if ((attributes & CellStyleAttributes.Format) != 0)
                {
                    targetStyle.Format = styleSource.Format;
                    targetStyle.Decimals = styleSource.Decimals;
                    targetStyle.DateFormat = styleSource.DateFormat;
                    targetStyle.FIOOrder = styleSource.FIOOrder;
                    targetStyle.TimeFormat = styleSource.TimeFormat;
                }
            }
            UpdateDataGridView();
            _isModified = true;
        }

        /// <summary>
        /// Empties one row's text; a header row is cleared too if it is the one chosen.
        /// </summary>
        public void ClearRow(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _currentTableData.RowCount)
                return;
            for (int col = 0; col < _currentTableData.ColumnCount; col++)
            {
                if (rowIndex < _currentTableData.Cells.Count && col < _currentTableData.Cells[rowIndex].Count)
                    _currentTableData.Cells[rowIndex][col] = "";
            }
            UpdateDataGridView();
            _isModified = true;
        }
        /// <summary>
        /// Groups data rows by exact, case-sensitive cell text, with empty text counted as a value,
        /// and lets the user choose in a dialog which duplicate rows to delete.
        /// </summary>
        public void RemoveDuplicates(int colIndex)
        {
            if (colIndex < 0 || colIndex >= _currentTableData.ColumnCount)
                return;

            int startRow = _currentTableData.ShowHeader ? 1 : 0;
            if (startRow >= _currentTableData.RowCount)
                return;

            var valueToRows = new Dictionary<string, List<int>>();
            for (int row = startRow; row < _currentTableData.RowCount; row++)
            {
                string val = (row < _currentTableData.Cells.Count && colIndex < _currentTableData.Cells[row].Count)
                    ? _currentTableData.Cells[row][colIndex] ?? ""
                    : "";
                if (!valueToRows.ContainsKey(val))
                    valueToRows[val] = new List<int>();
                valueToRows[val].Add(row);
            }

            var duplicates = valueToRows.Where(kvp => kvp.Value.Count > 1).ToList();
            if (duplicates.Count == 0)
            {
                CustomMessageBox.Show("Дубликатов в выбранном столбце не найдено.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var rowToValueMap = new Dictionary<int, string>();
            // Each row in a duplicate group is labelled with its value and the group size, so
            // three rows holding "x" are each labelled "x (всего 3 совпадений)".
            foreach (var dup in duplicates)
                foreach (int row in dup.Value)
                    rowToValueMap[row] = $"{dup.Key} (всего {dup.Value.Count} совпадений)";

            using (var dlg = new DuplicateRemovalDialog(rowToValueMap, $"столбец {colIndex + 1}"))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // Rows are removed from the highest index down so earlier removals do not
                    // shift rows still to be removed: rows 2 and 5 go as 5, then 2.
                    var rowsToDelete = dlg.RowsToDelete.OrderByDescending(r => r).ToList();
                    if (rowsToDelete.Count == 0) return;

                    foreach (int row in rowsToDelete)
                    {
                        if (row < _currentTableData.Cells.Count)
                            _currentTableData.Cells.RemoveAt(row);
                        if (_currentTableData.RowHeights != null && row < _currentTableData.RowHeights.Length)
                        {
                            var heights = _currentTableData.RowHeights.ToList();
                            heights.RemoveAt(row);
                            _currentTableData.RowHeights = heights.ToArray();
                        }
                    }
                    // The count follows the cells, and a height array that no longer matches is
                    // rebuilt at the default height. Styles keep their old positions.
                    _currentTableData.RowCount = _currentTableData.Cells.Count;

                    if (_currentTableData.RowHeights == null || _currentTableData.RowHeights.Length != _currentTableData.RowCount)
                    {
                        _currentTableData.RowHeights = new float[_currentTableData.RowCount];
                        for (int i = 0; i < _currentTableData.RowCount; i++)
                            _currentTableData.RowHeights[i] = _currentTableData.RowHeight;
                    }

                    UpdateDataGridView();
                    _isModified = true;
                    CustomMessageBox.Show($"Удалено {rowsToDelete.Count} строк.", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }
        /// <summary>
        /// Swaps rows and columns, so a 2×3 table becomes 3×2. Old row heights become column widths
        /// and old column widths become row heights, both in points. Tables with only one row or
        /// one column are left unchanged.
        /// </summary>
        public void TransposeTable()
        {
            if (_currentTableData == null ||
                _currentTableData.RowCount <= 1 ||
                _currentTableData.ColumnCount <= 1)
            {
                return;
            }

            int oldRows = _currentTableData.RowCount;
            int oldCols = _currentTableData.ColumnCount;

            var newCells = new List<List<string>>();
            for (int newRow = 0; newRow < oldCols; newRow++)
            {
                var rowList = new List<string>();
                for (int newCol = 0; newCol < oldRows; newCol++)
                {
                    // Reading [newCol][newRow] from the old cells is the transpose; missing
                    // entries become empty.
                    string value = (newCol < _currentTableData.Cells.Count && newRow < _currentTableData.Cells[newCol].Count)
                        ? _currentTableData.Cells[newCol][newRow]
                        : "";
                    rowList.Add(value);
                }
                newCells.Add(rowList);
            }
            _currentTableData.Cells = newCells;

            int newRowCount = oldCols;
            int newColCount = oldRows;

            float[] oldColumnWidths = _currentTableData.ColumnWidths?.ToArray() ?? new float[oldCols];
            float[] oldRowHeights = _currentTableData.RowHeights?.ToArray() ?? new float[oldRows];

            _currentTableData.ColumnWidths = new float[newColCount];
            for (int i = 0; i < newColCount; i++)
            {
                // A missing old height falls back to RowHeight, and a missing old width falls back
                // to 80 points.
                _currentTableData.ColumnWidths[i] = (i < oldRowHeights.Length) ? oldRowHeights[i] : _currentTableData.RowHeight;
            }

            _currentTableData.RowHeights = new float[newRowCount];
            for (int i = 0; i < newRowCount; i++)
            {
                _currentTableData.RowHeights[i] = (i < oldColumnWidths.Length) ? oldColumnWidths[i] : 80f;
            }

            _currentTableData.RowCount = newRowCount;
            _currentTableData.ColumnCount = newColCount;

            var newCellStyles = new Dictionary<string, CellStyle>();
            foreach (var kvp in _currentTableData.CellStyles)
            {
                string oldKey = kvp.Key;
                var style = kvp.Value;
                var parts = oldKey.Split('_');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], out int oldRowIdx) &&
                    int.TryParse(parts[1], out int oldColIdx))
                {
                    // Style keys are swapped the same way, "r_c" to "c_r"; keys not in that form
                    // are kept as they are.
                    string newKey = $"{oldColIdx}_{oldRowIdx}";
                    newCellStyles[newKey] = style;
                }
                else
                {
                    newCellStyles[oldKey] = style;
                }
            }
            _currentTableData.CellStyles = newCellStyles;

            // The selection is cleared because the old indices no longer name the same cells.
            _selectedRowIndex = -1;
            _selectedColIndex = -1;

            UpdateDataGridView();
            UpdateNavigationButtons();

            _isModified = true;
        }
        /// <summary>
        /// Writes RowCount lines of ColumnCount fields separated by semicolons, overwriting the
        /// file in UTF-8 (Encoding.UTF8 writes a byte-order mark). Errors are reported in a message
        /// box.
        /// </summary>
        public void ExportToCsv(string filePath)
        {
            try
            {
                using (var writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8))
                {
                    for (int row = 0; row < _currentTableData.RowCount; row++)
                    {
                        var cells = new List<string>();
                        for (int col = 0; col < _currentTableData.ColumnCount; col++)
                        {
                            string val = (row < _currentTableData.Cells.Count && col < _currentTableData.Cells[row].Count)
                                ? _currentTableData.Cells[row][col] ?? "" : "";

                            // A field holding a semicolon, a quote or a line feed is wrapped in
                            // quotes with inner quotes doubled, so a"b;c is written as "a""b;c".
                            if (val.Contains(";") || val.Contains("\"") || val.Contains("\n"))
                                val = "\"" + val.Replace("\"", "\"\"") + "\"";
                            cells.Add(val);
                        }
                        writer.WriteLine(string.Join(";", cells));
                    }
                }
                CustomMessageBox.Show("Таблица успешно экспортирована в CSV.", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ошибка экспорта: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Replaces the model's cells with the file's rows. The first line sets the column count;
        /// shorter later lines are padded with empty fields and longer ones are cut. Styles are
        /// cleared, columns get 80 points and rows the default height, and the width trackbar is
        /// left alone.
        /// </summary>
        public void ImportFromCsv(string filePath)
        {
            try
            {
                var lines = File.ReadAllLines(filePath, System.Text.Encoding.UTF8);
                // Thrown messages are caught below and shown in the error box.
                if (lines.Length == 0)
                    throw new Exception("Файл пуст.");

                var newCells = new List<List<string>>();
                int maxCols = 0;
                foreach (var line in lines)
                {
                    var cells = ParseCsvLine(line);
                    if (cells.Count == 0) continue;

                    if (maxCols == 0)
                        maxCols = cells.Count;
                    else if (cells.Count != maxCols)
                    {
                        while (cells.Count < maxCols) cells.Add("");
                        if (cells.Count > maxCols)
                            cells = cells.Take(maxCols).ToList();
                    }
                    newCells.Add(cells);
                }

                if (newCells.Count == 0)
                    throw new Exception("Не удалось распознать данные.");

                _currentTableData.Cells = newCells;
                _currentTableData.RowCount = newCells.Count;
                _currentTableData.ColumnCount = maxCols;
                _currentTableData.CellStyles.Clear();
                _currentTableData.ColumnWidths = new float[maxCols];
                for (int i = 0; i < maxCols; i++)
                    _currentTableData.ColumnWidths[i] = 80;
                _currentTableData.RowHeights = new float[_currentTableData.RowCount];
                for (int i = 0; i < _currentTableData.RowCount; i++)
                    _currentTableData.RowHeights[i] = _currentTableData.RowHeight;

                // numRows and numCols have maximums of 50 and 20; a larger CSV shows the maximum
                // in the spinners while keeping all imported rows and columns.
                numRows.Value = Math.Min(_currentTableData.RowCount, numRows.Maximum);
                numCols.Value = Math.Min(_currentTableData.ColumnCount, numCols.Maximum);
                UpdateDataGridView();
                UpdateNavigationButtons();
                _isModified = true;

                CustomMessageBox.Show("Таблица успешно импортирована из CSV.", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ошибка импорта: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Splits one line on semicolons outside quotes. A quote opens or closes quoting, and a
        /// doubled quote inside quotes is a literal quote: a;"b;c";"d""e" yields a, b;c and d"e.
        /// </summary>
        private List<string> ParseCsvLine(string line)
        {
            var result = new List<string>();
            bool inQuotes = false;
            string current = "";
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            current += "\"";
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        current += c;
                    }
                }
                else
                {
                    if (c == '"')
                    {
                        inQuotes = true;
                    }
                    else if (c == ';')
                    {
                        result.Add(current);
                        current = "";
                    }
                    else
                    {
                        current += c;
                    }
                }
            }
            // The last field is always added, so "a;" gives "a" and an empty field, and an empty
            // line gives one empty field.
            result.Add(current);
            return result;
        }
        /// <summary>
        /// Returns matching cells as zero-based (row, col) pairs plus 1-based labels for display.
        /// Plain mode finds the text anywhere in a cell; whole-word mode splits the cell on spaces
        /// and , . ; ! ? and needs a word equal to the search text. Comparison is ordinal, ignoring
        /// case unless asked not to.
        /// </summary>
        public void PerformSearch(string searchText, bool caseSensitive, bool wholeWord,
                 out List<(int, int)> found, out List<string> display)
        {
            found = new List<(int, int)>();
            display = new List<string>();
            if (string.IsNullOrEmpty(searchText)) return;
            var comparisonType = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            for (int row = 0; row < _currentTableData.RowCount; row++)
            {
                for (int col = 0; col < _currentTableData.ColumnCount; col++)
                {
                    string cellVal = (row < _currentTableData.Cells.Count && col < _currentTableData.Cells[row].Count)
                        ? _currentTableData.Cells[row][col] : "";
                    // Empty cells never match.
                    if (string.IsNullOrEmpty(cellVal)) continue;
                    bool match = false;
                    if (wholeWord)
                    {
                        string[] words = cellVal.Split(new[] { ' ', ',', '.', ';', '!', '?' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string w in words)
                            if (w.Equals(searchText, comparisonType)) { match = true; break; }
                    }
                    else
                    {
                        match = cellVal.IndexOf(searchText, comparisonType) >= 0;
                    }
                    if (match)
                    {
                        found.Add((row, col));
                        display.Add($"Строка {row + 1}, столбец {col + 1}: '{cellVal}'");
                    }
                }
            }
        }

        /// <summary>
        /// Replaces each listed cell's text. With replaceEntireRow, the whole row is set from a
        /// semicolon list: each value is trimmed, "*" keeps the old value, and columns past the
        /// list are emptied, so with 3 columns "x;*" gives x, unchanged, empty.
        /// </summary>
        public void PerformReplace(List<(int row, int col)> cells, string replaceText, bool replaceEntireRow)
        {
            if (cells == null || cells.Count == 0) return;
            foreach (var (row, col) in cells)
            {
                if (row < _currentTableData.Cells.Count && col < _currentTableData.Cells[row].Count)
                {
                    if (replaceEntireRow)
                    {
                        string[] newValues = replaceText.Split(new[] { ';' }, StringSplitOptions.None);
                        for (int c = 0; c < _currentTableData.ColumnCount; c++)
                        {
                            if (c < newValues.Length)
                            {
                                string val = newValues[c].Trim();
                                if (val != "*") _currentTableData.Cells[row][c] = val;
                            }
                            else
                            {
                                _currentTableData.Cells[row][c] = "";
                            }
                        }
                    }
                    else
                    {
                        _currentTableData.Cells[row][col] = replaceText;
                    }
                }
            }
            UpdateDataGridView();
            _isModified = true;
        }
        /// <summary>
        /// On right-click the hit cell is selected only when nothing else is selected, so an
        /// existing selection is kept for copying. The menu opens wherever the click was.
        /// </summary>
        private void DgvTable_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                DataGridView.HitTestInfo hit = dgvTable.HitTest(e.X, e.Y);
                if (hit.RowIndex >= 0 && hit.ColumnIndex >= 0)
                {
                    if (dgvTable.SelectedCells.Count == 0)
                    {
                        dgvTable.CurrentCell = dgvTable[hit.ColumnIndex, hit.RowIndex];
                        dgvTable[hit.ColumnIndex, hit.RowIndex].Selected = true;
                    }
                }
                _contextMenu.Show(dgvTable, e.Location);
            }
        }

        /// <summary>
        /// Copies the bounding rectangle of the selection, so unselected cells inside it are
        /// included. Values come from the grid's cell values, not from the formatted display.
        /// </summary>
        private void CopySelectedCells()
        {
            if (dgvTable.SelectedCells.Count == 0)
            {
                CustomMessageBox.Show("Не выделено ни одной ячейки для копирования.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Starting the minimums at int.MaxValue and the maximums at int.MinValue lets the
            // first cell set all four.
            int minRow = int.MaxValue, maxRow = int.MinValue;
            int minCol = int.MaxValue, maxCol = int.MinValue;
            foreach (DataGridViewCell cell in dgvTable.SelectedCells)
            {
                if (cell.RowIndex < minRow) minRow = cell.RowIndex;
                if (cell.RowIndex > maxRow) maxRow = cell.RowIndex;
                if (cell.ColumnIndex < minCol) minCol = cell.ColumnIndex;
                if (cell.ColumnIndex > maxCol) maxCol = cell.ColumnIndex;
            }

            var selectionData = new List<List<string>>();
            for (int r = minRow; r <= maxRow; r++)
            {
                var rowList = new List<string>();
                for (int c = minCol; c <= maxCol; c++)
                {
                    string val = dgvTable.Rows[r].Cells[c].Value?.ToString() ?? "";
                    rowList.Add(val);
                }
                selectionData.Add(rowList);
            }

            var sbText = new StringBuilder();
            foreach (var row in selectionData)
            {
                sbText.AppendLine(string.Join("\t", row));
            }

            var sbHtml = new StringBuilder();
            sbHtml.AppendLine("<table border=\"1\" cellpadding=\"2\" cellspacing=\"0\">");
            foreach (var row in selectionData)
            {
                sbHtml.AppendLine("  <tr>");
                foreach (var cellVal in row)
                {
                    // Values are escaped before going into the HTML table so markup characters in
                    // cell text stay literal.
                    sbHtml.AppendLine($"    <td>{System.Security.SecurityElement.Escape(cellVal)}</td>");
                }
                sbHtml.AppendLine("  </tr>");
            }
            sbHtml.AppendLine("</table>");

            var dataObj = new DataObject();
            dataObj.SetText(sbText.ToString(), TextDataFormat.Text);
            dataObj.SetText(sbText.ToString(), TextDataFormat.UnicodeText);
            dataObj.SetData(DataFormats.Html, sbHtml.ToString());

            // The clipboard gets both tab-separated text and HTML; passing true keeps the data on
            // the clipboard after the application exits.
            Clipboard.SetDataObject(dataObj, true);
            // selectionData has at least one row here, since an empty selection returned earlier.
            CustomMessageBox.Show($"Скопировано {selectionData.Count} строк, {selectionData[0].Count} столбцов.", "Копирование", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Selects everything, copies it, then clears the selection, so any earlier selection is
        /// lost.
        /// </summary>
        private void CopyAllTable()
        {
            dgvTable.SelectAll();
            CopySelectedCells();
            dgvTable.ClearSelection();
        }

        /// <summary>
        /// Puts the colours, font size, header flag and border width back to their defaults and the
        /// total width back to 300 points. Text, styles and column proportions are kept: widths
        /// [150, 450] become [75, 225].
        /// </summary>
        private void ResetSettingsOnly()
        {
            _currentTableData.BorderColor = Color.Black;
            _currentTableData.CellBackgroundColor = Color.White;
            _currentTableData.TextColor = Color.Black;
            _currentTableData.FontSize = 10;
            _currentTableData.ShowHeader = true;
            _currentTableData.BorderWidth = 1;

            _currentTotalWidthPoints = 300f;
            // Setting Value may already rescale through UpdateScaleLabels, in which case the calls
            // below find a ratio of 1.
            _widthTrackBar.Value = (int)Math.Min(_currentTotalWidthPoints, _maxWidthPoints);
            UpdateColumnWidthsFromTotalWidth();
            UpdateScaleLabels();

            btnBorderColor.BackColor = _currentTableData.BorderColor;
            btnBgColor.BackColor = _currentTableData.CellBackgroundColor;
            btnTextColor.BackColor = _currentTableData.TextColor;
            // These control updates run their own handlers, which write the same values back and
            // rebuild the grid.
            numFontSize.Value = (decimal)_currentTableData.FontSize;
            chkShowHeader.Checked = true;
            UpdateDataGridView();
        }
    }
}
