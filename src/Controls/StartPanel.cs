/*
 * Builds a fixed-layout start panel from top to bottom. It holds file actions, a page-orientation
 * picker, five option groups that share one rectangle, a row of icon buttons that switches between
 * those groups, and an exit button. File, print, export and exit actions do no work here; they
 * only raise events for a subscriber to handle. Zoom, magnifier and monitor saving act on the
 * PdfViewer passed to SetPdfViewer, and do nothing until one is set. Viewer events keep the zoom
 * slider and magnifier caption in step with the viewer. Each button-visibility checkbox writes its
 * flag into Settings and saves at once, then raises SettingsChanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelsaTor.Models;
using PelsaTor.Services;
using PelsaTor.Forms;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Plain Panel subclass whose whole layout is built in the constructor with absolute
    /// coordinates, so moving or resizing one element means adjusting the running y offsets that
    /// follow it.
    /// </summary>
    public class StartPanel : Panel
    {
        /// <summary>
        /// The five groups from _scaleGroup to _saveGroup are placed at the same location with the
        /// same 280 by 350 size, and ShowGroup makes exactly one of them visible at a time.
        /// </summary>
        private GroupBox _scaleGroup;
        private GroupBox _authorGroup;      
        private GroupBox _buttonGroup;
        private GroupBox _monitorGroup;
        private GroupBox _saveGroup;
        /// <summary>
        /// Holds the row of icon buttons below the shared rectangle; ShowGroup never changes its
        /// visibility, so it stays on screen whichever option group is active.
        /// </summary>
        private GroupBox _activeGroup;
        private ComboBox _orientationCombo;
        /// <summary>
        /// Despite their names, these buttons open groups: _btnBack shows the scale group,
        /// _btnForward the button-visibility group, _btnUp the personalization group, _btnRefresh
        /// the monitor group and _btnSave the save group; _btnAbout opens the about dialog.
        /// </summary>
        private Button _btnBack, _btnForward, _btnUp, _btnRefresh, _btnSave;
        private ToolTip _toolTip;
        /// <summary>
        /// Stays null until SetPdfViewer is called, so every handler that touches the viewer checks
        /// it first and silently does nothing without it.
        /// </summary>
        private PdfViewer _pdfViewer;
        /// <summary>
        /// The caption of this button doubles as the magnifier state: the click handler compares it
        /// with "Лупа" to choose between starting magnifier mode and resetting its zoom.
        /// </summary>
        private Button _btnMagnifier;
        
        private Button _btnExplorerField, _btnNewProjectField,
               _btnPrintField, _btnExportPdfField, _btnAbout;

        /// <summary>
        /// Each event is raised with EventArgs.Empty from a single button click and the ?. invoke
        /// means a click with no subscriber is simply ignored; the panel itself opens, prints,
        /// exports or exits nothing.
        /// </summary>
        public event EventHandler OpenFileExplorerRequested, NewProjectRequested,
                             PrintRequested, ExportToPdfRequested, ExitRequested;
        /// <summary>
        /// Raised once per checkbox change after the matching Settings flag has been saved, so a
        /// subscriber can reread the settings and refresh its toolbar.
        /// </summary>
        public event EventHandler SettingsChanged;
        /// <summary>
        /// Monitor calibration inputs: diagonal 10–55 in half-inch steps, width 800–7680 and height
        /// 600–4320 in steps of 100.
        /// </summary>
        private NumericUpDown numDiagonal, numWidth, numHeight;
        /// <summary>
        /// One checkbox per Show…Button flag in Settings; HookCheckBox ties each to its setter and
        /// LoadButtonSettings copies the stored values back into them.
        /// </summary>
        private CheckBox chkRichText, chkPageLayout, chkPen, chkGrid, chkThumbnails,
                        chkShape, chkLine, chkHighlight, chkImage, chkHistory,
                        chkComments, chkOcr, chkFullPageOcr, chkOcrZone,
                        chkWatermark, chkMerge, chkSplit, chkChatAI, chkTable, chkFormula, chkChemFormula;

        // Элементы для группы параметров шифрования
        private CheckBox _encryptCheckBox;
        /// <summary>
        /// The two password boxes are filled in by the constructor from locals, and the public
        /// properties below read them during export.
        /// </summary>
        private TextBox _encryptPasswordBox;
        private TextBox _encryptConfirmBox;
        /// <summary>
        /// Falls back to false only if the checkbox reference is still unset; after construction it
        /// mirrors the checkbox directly.
        /// </summary>
        public bool IsEncryptionEnabled => _encryptCheckBox?.Checked ?? false;
        public string EncryptionPassword => _encryptPasswordBox?.Text ?? "";
        /// <summary>
        /// Compares the two fields as plain strings, so two empty fields also count as confirmed;
        /// it does not look at whether encryption is turned on.
        /// </summary>
        public bool IsPasswordConfirmed => _encryptPasswordBox?.Text == _encryptConfirmBox?.Text;

        /// <summary>
        /// Fixed clipping area inside the button-visibility group; the taller inner panel slides up
        /// and down inside it instead of using AutoScroll.
        /// </summary>
        private Panel _checkBoxContainer;      
        /// <summary>
        /// Taller than its container and moved by setting a negative Top, which is how the checkbox
        /// list is scrolled.
        /// </summary>
        private Panel _checkBoxInnerPanel; 
        /// <summary>
        /// The two arrow buttons scroll the list by 80 pixels per click and are enabled or disabled
        /// by UpdateCheckScrollButtons according to the current offset.
        /// </summary>
        private Button _btnCheckScrollUp;      
        private Button _btnCheckScrollDown;

        // Слайдер произвольного масштаба
        private TrackBar _trackOpacity;        // слайдер (50-300)
        /// <summary>
        /// Shows the slider value followed by a percent sign, which is the zoom percentage relative
        /// to 1.4 as 100%.
        /// </summary>
        private Label _lblOpacityValue;        // числовое значение
        /// <summary>
        /// Only used as the slider's starting value; 100 corresponds to a zoom of 1.4 through the
        /// 0.014 factor.
        /// </summary>
        private int _selectedOpacity = 100;    // запомненное значение
        /// <summary>
        /// Set while UpdateZoomSlider moves the slider from code, so TrackOpacity_ValueChanged
        /// skips pushing that value back into the viewer.
        /// </summary>
        private bool _updatingZoom = false; 

        /// <summary>
        /// Builds every child control once; groups created later in the constructor sit at the same
        /// coordinates, and the final visibility flags decide which one is seen first (the scale
        /// group).
        /// </summary>
        public StartPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(60, 60, 60);
            Padding = new Padding(10);
            AutoScroll = false;
            _toolTip = new ToolTip();

            // Running vertical position for the top-level controls: 10 for the header, 40 for the
            // open button, 80 for the new-project button, 120 for orientation, then 190 where the
            // shared group rectangle starts.
            int y = 10;

            Label headerLabel = new Label
            {
                Text = "ГЛАВНАЯ",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(280, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(headerLabel);
            // Each top-level element advances y by its height plus a gap, so inserting a control
            // here shifts everything below.
            y += 30;

            _btnExplorerField = new Button
            {
                Text = "Выбрать и открыть файл",
                Location = new Point(10, y),
                Size = new Size(280, 30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(128, 128, 128),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnExplorerField.FlatAppearance.BorderSize = 1;
            // The button only forwards the click as OpenFileExplorerRequested; choosing and
            // opening the file is left to the subscriber.
            _btnExplorerField.Click += (s, e) => OpenFileExplorerRequested?.Invoke(this, EventArgs.Empty);
            Controls.Add(_btnExplorerField);
            y += 40;

            _btnNewProjectField = new Button
            {
                Text = "Создать новый проект",
                Location = new Point(10, y),
                Size = new Size(280, 30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(212, 12, 12),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnNewProjectField.FlatAppearance.BorderSize = 1;
            // Raises NewProjectRequested; the page orientation chosen below is exposed through
            // SelectedPageOrientation for whoever creates the project.
            _btnNewProjectField.Click += (s, e) => NewProjectRequested?.Invoke(this, EventArgs.Empty);
            Controls.Add(_btnNewProjectField);
            y += 40;

            // Orientation group is 60 pixels tall at y 120, so the shared group rectangle begins
            // at 120 + 60 + 10 = 190.
            var orientationGroup = new GroupBox
            {
                Text = "Ориентация страницы",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(280, 60),
                BackColor = Color.Transparent
            };
            this.Controls.Add(orientationGroup);

            _orientationCombo = new ComboBox
            {
                Location = new Point(10, 25),
                Size = new Size(260, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White,
                ForeColor = Color.Black
            };
            // Item order matters: index 0 maps to portrait and index 1 to landscape in
            // SelectedPageOrientation.
            _orientationCombo.Items.AddRange(new object[] { "Книжная", "Альбомная" });
            // Portrait is preselected, and DropDownList style prevents typing, so the index can
            // only be 0 or 1 once set.
            _orientationCombo.SelectedIndex = 0;
            orientationGroup.Controls.Add(_orientationCombo);

            // Advances y past the orientation group to 190 for the shared rectangle.
            y += orientationGroup.Height + 10;

            // Группа масштабирования
            int scaleGroupTop = y;
            int scaleGroupWidth = 280;
            int groupHeight = 350;

            _scaleGroup = new GroupBox
            {
                Text = "Масштаб",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, scaleGroupTop),
                Size = new Size(scaleGroupWidth, groupHeight),
                BackColor = Color.Transparent,
                Visible = true
            };
            Controls.Add(_scaleGroup);

            // Vertical position inside the scale group, measured from the group's own top edge.
            int innerY = 20;

            Label subLabel = new Label
            {
                Text = "Выберите масштаб:",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                Location = new Point(10, innerY),
                Size = new Size(260, 20)
            };
            _scaleGroup.Controls.Add(subLabel);
            innerY += 25;

            // Zoom values treat 1.4 as 100%, so each caption is the value divided by 1.4: 0.7 is
            // 50%, 1.05 is 75%, 1.75 is 125%, 2.1 is 150% and 2.8 is 200%. All entries share one
            // anonymous type, which lets the array be inferred; the real-size entry keeps a value
            // only for uniformity and uses its own handler.
            var zoomButtonsInfo = new[]
           {
                new { Text = "Масштаб 50%", Value = 0.7f, Action = ZoomAction.SetZoom },
                new { Text = "Масштаб 75%", Value = 1.05f, Action = ZoomAction.SetZoom },

                // Размер (1:1)
                new { Text = "Размер (1:1)", Value = 1.4f, Action = ZoomAction.RealSize },

                new { Text = "Масштаб 125%", Value = 1.75f, Action = ZoomAction.SetZoom },
                new { Text = "Масштаб 150%", Value = 2.1f, Action = ZoomAction.SetZoom },
                new { Text = "Масштаб 200%", Value = 2.8f, Action = ZoomAction.SetZoom }
            };

            int columns = 2;
            // With a 280-pixel group and two columns, each button is (280 - 30) / 2 = 125 pixels
            // wide, leaving a 10-pixel margin, a 10-pixel gap and 10 pixels on the right.
            int buttonWidth = (scaleGroupWidth - 30) / columns;
            int buttonHeight = 30;
            int spacingX = 10;
            int spacingY = 5;
            int leftMargin = 10;
            int currentX = leftMargin;
            int currentY = innerY;
            int column = 0;

            // Lays the buttons out left to right in two columns: x is 10 or 145, and y starts at
            // 45 and grows by 35 per row, giving rows at 45, 80 and 115 for six buttons.
            foreach (var info in zoomButtonsInfo)
            {
                Button btn = new Button
                {
                    Text = info.Text,
                    Location = new Point(currentX, currentY),
                    Size = new Size(buttonWidth, buttonHeight),
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.White,
                    Cursor = Cursors.Hand
                };
                btn.FlatAppearance.BorderSize = 1;

                // The real-size button is styled red and bold and calls SetZoomToRealSize, which
                // depends on the monitor calibration rather than a fixed factor, so it gets no
                // Tag.
                if (info.Action == ZoomAction.RealSize)
                {
                    btn.BackColor = Color.FromArgb(212, 12, 12);
                    btn.Font = new Font("Segoe UI", 9, FontStyle.Bold);
                    btn.Click += (s, e) => _pdfViewer?.SetZoomToRealSize();
                }
                else
                {
                    btn.BackColor = Color.FromArgb(80, 80, 80);
                    btn.Font = new Font("Segoe UI", 9, FontStyle.Regular);
                    // The float is boxed into Tag and unboxed again in ZoomButton_Click; storing
                    // any other type would make that handler ignore the click.
                    btn.Tag = info.Value;
                    btn.Click += ZoomButton_Click;
                }

                _scaleGroup.Controls.Add(btn);

                // After the second column the position wraps to the left margin and down one row;
                // otherwise it moves right by width plus gap.
                column++;
                if (column == columns)
                {
                    column = 0;
                    currentX = leftMargin;
                    currentY += buttonHeight + spacingY;
                }
                else
                {
                    currentX += buttonWidth + spacingX;
                }
            }

            // If the last row was full the loop has already moved down, so nothing is added; an
            // odd button count leaves a partial row that still needs its height. With six buttons
            // column ends at 0 and innerY becomes 150.
            innerY = currentY + (column == 0 ? 0 : buttonHeight + spacingY);

            Label separator = new Label
            {
                Text = "──────────────",
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(10, innerY),
                Size = new Size(260, 20)
            };
            _scaleGroup.Controls.Add(separator);
            innerY += 20;

            Label customZoomLabel = new Label
            {
                Text = "Произвольный масштаб",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, innerY),
                Size = new Size(260, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Slider range 50–300 maps to zoom 0.7–4.2 through the 0.014 factor; the starting
            // value 100 gives 1.4.
            _trackOpacity = new TrackBar
            {
                Location = new Point(10, innerY + 35),
                Size = new Size(220, 30),
                Minimum = 50,
                Maximum = 300,
                Value = _selectedOpacity,
                TickFrequency = 10,
                BackColor = Color.FromArgb(60, 60, 60)
            };

            _lblOpacityValue = new Label
            {
                Text = $"{_trackOpacity.Value}%",
                Location = new Point(230, innerY + 35),
                Size = new Size(50, 20),
                ForeColor = Color.White
            };

            // Subscribed after Value is set in the initializer, so building the slider does not
            // trigger a zoom change on a viewer.
            _trackOpacity.ValueChanged += TrackOpacity_ValueChanged;

            _scaleGroup.Controls.Add(customZoomLabel);
            _scaleGroup.Controls.Add(_trackOpacity);
            _scaleGroup.Controls.Add(_lblOpacityValue);

            // Skips the label and slider rows: the magnifier button lands at y 250 and ends at
            // 280, inside the 350-pixel group.
            innerY += 80;

            // Кнопка "Лупа"
            Button btnMagnifier = new Button
            {
                Text = "Лупа",
                Location = new Point(10, innerY),
                Size = new Size(260, buttonHeight),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(128, 128, 128),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Tag = "magnifier"
            };
            btnMagnifier.FlatAppearance.BorderSize = 1;
            // Before a viewer is attached the click does nothing; afterwards the caption, updated
            // by OnMagnifierZoomCompleted and OnMagnifierZoomReset, decides the action.
            btnMagnifier.Click += (s, e) =>
            {
                if (_pdfViewer == null) return;

                // Any caption other than "Лупа", which the completion handler sets to "Сбросить",
                // means a magnified view is active and the click resets it.
                if (btnMagnifier.Text == "Лупа")
                {
                    // Включаем режим лупы – пользователь теперь выбирает область
                    _pdfViewer.StartMagnifierMode();
                }
                else
                {
                    // Сбрасываем масштаб лупы
                    _pdfViewer.ResetMagnifierZoom();
                }
            };
            _scaleGroup.Controls.Add(btnMagnifier);

            // сохраняем ссылку, чтобы потом менять текст кнопки
            _btnMagnifier = btnMagnifier;

            // Группа видимости кнопок
            _buttonGroup = new GroupBox
            {
                Text = "Отображение кнопок",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, scaleGroupTop),
                Size = new Size(scaleGroupWidth, groupHeight),
                BackColor = Color.Transparent,
                Visible = false
            };
            // The scroll arrows are positioned from the group's client width, so they are
            // repositioned whenever the group is resized.
            _buttonGroup.Resize += (s, e) => AdjustButtonGroupLayout();
            this.Controls.Add(_buttonGroup);

            // Its width leaves 80 pixels on the right for the two scroll arrows, and the right
            // anchor keeps that gap when the group widens.
            Label buttonNoteLabel = new Label
            {
                Text = "Включите отображение нужных\nкнопок на верхней панели",
                ForeColor = Color.Red, // Красный текст выделяется на сером фоне
                Font = new Font("Segoe UI", 9, FontStyle.Italic),
                BackColor = Color.FromArgb(60, 60, 60), // Фон как у родительской панели
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(4, 20),
                Size = new Size(_buttonGroup.ClientSize.Width - 80, 30), // оставляем место для кнопок справа
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _buttonGroup.Controls.Add(buttonNoteLabel);

            // Created without a location; AdjustButtonGroupLayout places both arrows at the top
            // right of the group.
            _btnCheckScrollUp = new Button
            {
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,          // белые стрелки
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(70, 70, 70) },
                Cursor = Cursors.Hand,
                Size = new Size(24, 24),
                Text = "▲",
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            _btnCheckScrollDown = new Button
            {
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(70, 70, 70) },
                Cursor = Cursors.Hand,
                Size = new Size(24, 24),
                Text = "▼",
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Добавляем подсказки
            _toolTip.SetToolTip(_btnCheckScrollUp, "Прокрутить вверх");
            _toolTip.SetToolTip(_btnCheckScrollDown, "Прокрутить вниз");

            _buttonGroup.Controls.Add(_btnCheckScrollUp);
            _buttonGroup.Controls.Add(_btnCheckScrollDown);

            // Sits at y 45 with height 20, so its Bottom of 65 is where the clipping container
            // starts.
            Label separator2 = new Label
            {
                Text = "──────────────",
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(10, 45),
                Size = new Size(280, 20)
            };
            _buttonGroup.Controls.Add(separator2);

            // Контейнер для чекбоксов (область, которая будет обрезаться)
            _checkBoxContainer = new Panel
            {
                Location = new Point(0, separator2.Bottom),
                Size = new Size(_buttonGroup.ClientSize.Width, _buttonGroup.ClientSize.Height - buttonNoteLabel.Height),
                BackColor = Color.Transparent,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // Scrolling is done by moving the inner panel's Top in ScrollCheckBoxPanel, so the
            // built-in scrollbars must stay off.
            _checkBoxContainer.AutoScroll = false;   // мы будем двигать вручную
            _buttonGroup.Controls.Add(_checkBoxContainer);

            // Внутренняя панель с чекбоксами (высота будет больше контейнера)
            _checkBoxInnerPanel = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(_checkBoxContainer.Width, 1000), // временная большая высота
                BackColor = Color.Transparent
            };
            // Starts at Top 0, the fully scrolled-up position; ScrollCheckBoxPanel only ever moves
            // it between 0 and a negative limit.
            _checkBoxContainer.Controls.Add(_checkBoxInnerPanel);

            // Wheel input goes through the same clamped scroll routine as the arrow buttons, at 20
            // pixels per notch instead of 80.
            _checkBoxContainer.MouseWheel += CheckBoxContainer_MouseWheel;
            // A negative delta raises Top toward 0 (scroll up) and a positive delta lowers it
            // (scroll down).
            _btnCheckScrollUp.Click += (s, e) => ScrollCheckBoxPanel(-80);
            _btnCheckScrollDown.Click += (s, e) => ScrollCheckBoxPanel(80);

            // Running y inside the inner panel: each checkbox row adds spacing (20) and each
            // section header adds 28, or 46 for the two-line header.
            int chkY = 5;
            int spacing = 20;

            // ---- Аннотации ----
            Label secAnnot = new Label
            {
                Text = "Аннотации",
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, chkY),
                Size = new Size(240, 18),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _checkBoxInnerPanel.Controls.Add(secAnnot);
            // The one-pixel gray panel serves as a rule line under the section caption, 22 pixels
            // below the header's y.
            Panel divAnnot = new Panel
            {
                BackColor = Color.Gray,
                Location = new Point(10, chkY + 22),
                Size = new Size(240, 1)
            };
            _checkBoxInnerPanel.Controls.Add(divAnnot);
            // Seven annotation checkboxes follow from y 33, so the next section begins at 33 + 7 ×
            // 20 = 173.
            chkY += 28;

            chkPen = new CheckBox { Text = "Карандаш", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkPen);
            chkY += spacing;

            chkShape = new CheckBox { Text = "Фигуры", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkShape);
            chkY += spacing;

            chkLine = new CheckBox { Text = "Линия", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkLine);
            chkY += spacing;

            chkHighlight = new CheckBox { Text = "Выделение", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkHighlight);
            chkY += spacing;

            chkImage = new CheckBox { Text = "Изображения", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkImage);
            chkY += spacing;

            chkComments = new CheckBox { Text = "Комментарии", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkComments);
            chkY += spacing;

            chkWatermark = new CheckBox { Text = "Водяной знак", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkWatermark);
            chkY += spacing;

            // ---- Работа с текстом ----
            Label secText = new Label
            {
                Text = "Работа с текстом",
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, chkY + 4),
                Size = new Size(240, 18),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _checkBoxInnerPanel.Controls.Add(secText);
            Panel divText = new Panel
            {
                BackColor = Color.Gray,
                Location = new Point(10, chkY + 22),
                Size = new Size(240, 1)
            };
            _checkBoxInnerPanel.Controls.Add(divText);
            // Four text checkboxes run from y 201, ending at 281 for the next header.
            chkY += 28;

            chkRichText = new CheckBox { Text = "Редактор текста", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkRichText);
            chkY += spacing;

            chkOcr = new CheckBox { Text = "Поиск текста на странице", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkOcr);
            chkY += spacing;

            chkFullPageOcr = new CheckBox { Text = "Сканирование текста на всей странице", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkFullPageOcr);
            chkY += spacing;

            chkOcrZone = new CheckBox { Text = "Исправление/Замена текста", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkOcrZone);
            chkY += spacing;

            // ---- Разметка ----
            Label secNav = new Label
            {
                Text = "Разметка, масштабирование\nИстория и порядок страниц",
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, chkY + 4),
                Size = new Size(240, 36),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _checkBoxInnerPanel.Controls.Add(secNav);
            Panel divNav = new Panel
            {
                BackColor = Color.Gray,
                Location = new Point(10, chkY + 40),
                Size = new Size(240, 1)
            };
            _checkBoxInnerPanel.Controls.Add(divNav);
            // Layout rows start at 327 and four of them bring chkY to 407.
            chkY += 46;

            chkPageLayout = new CheckBox { Text = "Колонтитулы", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkPageLayout);
            chkY += spacing;

            chkGrid = new CheckBox { Text = "Сетка", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkGrid);
            chkY += spacing;

            chkThumbnails = new CheckBox { Text = "Страницы документа", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkThumbnails);
            chkY += spacing;

            chkHistory = new CheckBox { Text = "История действий", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkHistory);
            chkY += spacing;

            // ---- PDF-операции ----
            Label secPdf = new Label
            {
                Text = "Работа с документами PDF",
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, chkY + 4),
                Size = new Size(240, 18),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _checkBoxInnerPanel.Controls.Add(secPdf);
            Panel divPdf = new Panel
            {
                BackColor = Color.Gray,
                Location = new Point(10, chkY + 22),
                Size = new Size(240, 1)
            };
            _checkBoxInnerPanel.Controls.Add(divPdf);
            // The PDF section rows start at 435; merge and split bring chkY to 475.
            chkY += 28;

            chkMerge = new CheckBox { Text = "Объединить PDF", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkMerge);
            chkY += spacing;

            chkSplit = new CheckBox { Text = "Разбить PDF", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkSplit);
            chkY += spacing;

            // ---- Редакторы ----
            Label secAI = new Label
            {
                Text = "Редакторы",
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, chkY + 4),
                Size = new Size(240, 18),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _checkBoxInnerPanel.Controls.Add(secAI);
            Panel divAI = new Panel
            {
                BackColor = Color.Gray,
                Location = new Point(10, chkY + 22),
                Size = new Size(240, 1)
            };
            _checkBoxInnerPanel.Controls.Add(divAI);
            // Editor rows start at 503; the last checkbox is placed at 563 and chkY is not
            // advanced after it.
            chkY += 28;

            chkChatAI = new CheckBox { Text = "Чат AI", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkChatAI);
            chkY += spacing;

            chkTable = new CheckBox { Text = "Таблицы", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkTable);
            chkY += spacing;

            chkFormula = new CheckBox { Text = "М.Ф. Не доступны, в работе", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkFormula);
            chkY += spacing;

            chkChemFormula = new CheckBox { Text = "Х.Ф. Не доступны, в работе", Location = new Point(10, chkY), Size = new Size(240, 18), ForeColor = Color.White };
            _checkBoxInnerPanel.Controls.Add(chkChemFormula);

            // Устанавливаем реальную высоту внутренней панели по последнему элементу
            _checkBoxInnerPanel.Height = chkY + 65;

            // By now the inner panel height has been set to 563 + 65 = 628, so the arrow positions
            // and their enabled state can be computed for the first time.
            AdjustButtonGroupLayout();
            UpdateCheckScrollButtons();


            // HookCheckBox is a local function declared at the end of the constructor; C# allows
            // calling it here before its declaration. Each call pairs a checkbox with the Settings
            // property it controls.
            HookCheckBox(chkRichText, (s, v) => s.ShowRichTextEditor = v);
            HookCheckBox(chkPageLayout, (s, v) => s.ShowPageLayoutButton = v);
            HookCheckBox(chkPen, (s, v) => s.ShowPenButton = v);
            HookCheckBox(chkGrid, (s, v) => s.ShowGridButton = v);
            HookCheckBox(chkThumbnails, (s, v) => s.ShowThumbnailsButton = v);
            HookCheckBox(chkShape, (s, v) => s.ShowShapeButton = v);
            HookCheckBox(chkLine, (s, v) => s.ShowLineButton = v);
            HookCheckBox(chkHighlight, (s, v) => s.ShowHighlightButton = v);
            HookCheckBox(chkImage, (s, v) => s.ShowImageButton = v);
            HookCheckBox(chkHistory, (s, v) => s.ShowHistoryButton = v);
            HookCheckBox(chkComments, (s, v) => s.ShowCommentsButton = v);
            HookCheckBox(chkOcr, (s, v) => s.ShowOcrButton = v);
            HookCheckBox(chkFullPageOcr, (s, v) => s.ShowFullPageOcrButton = v);
            HookCheckBox(chkOcrZone, (s, v) => s.ShowOcrZoneButton = v);
            HookCheckBox(chkWatermark, (s, v) => s.ShowWatermarkButton = v);
            HookCheckBox(chkMerge, (s, v) => s.ShowMergeButton = v);
            HookCheckBox(chkSplit, (s, v) => s.ShowSplitButton = v);
            HookCheckBox(chkChatAI, (s, v) => s.ShowChatAIButton = v);
            HookCheckBox(chkTable, (s, v) => s.ShowTableButton = v);
            HookCheckBox(chkFormula, (s, v) => s.ShowFormulaButton = v);
            HookCheckBox(chkChemFormula, (s, v) => s.ShowChemFormulaButton = v);


            // параметры личности и шифрования
            _authorGroup = new GroupBox
            {
                Text = "Персонализация документа",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, scaleGroupTop),
                Size = new Size(scaleGroupWidth, groupHeight),
                BackColor = Color.Transparent,
                Visible = false
            };
            // Visible only through the person icon; its checkbox and two password fields feed
            // IsEncryptionEnabled, EncryptionPassword and IsPasswordConfirmed.
            this.Controls.Add(_authorGroup);

            int authY = 25;

            // Unchecked at start, so the password boxes below begin disabled and empty.
            CheckBox chkEncryptPdf = new CheckBox
            {
                Text = "Шифровать PDF при экспорте",
                Location = new Point(10, authY),
                Size = new Size(260, 25),
                ForeColor = Color.White,
                Checked = false
            };
            _authorGroup.Controls.Add(chkEncryptPdf);

            authY += 30;

            Label lblPassword = new Label
            {
                Text = "Пароль для открытия:",
                Location = new Point(10, authY),
                Size = new Size(150, 25),
                ForeColor = Color.White
            };
            _authorGroup.Controls.Add(lblPassword);

            // Masked with asterisks and disabled until encryption is checked; the confirm box
            // below follows the same rule.
            TextBox txtPassword = new TextBox
            {
                Location = new Point(160, authY),
                Size = new Size(110, 25),
                PasswordChar = '*',
                Enabled = false
            };
            _authorGroup.Controls.Add(txtPassword);

            authY += 30;

            Label lblConfirmPassword = new Label
            {
                Text = "Подтверждение:",
                Location = new Point(10, authY),
                Size = new Size(150, 25),
                ForeColor = Color.White
            };
            _authorGroup.Controls.Add(lblConfirmPassword);

            TextBox txtConfirmPassword = new TextBox
            {
                Location = new Point(160, authY),
                Size = new Size(110, 25),
                PasswordChar = '*',
                Enabled = false
            };
            _authorGroup.Controls.Add(txtConfirmPassword);

            authY += 35;

            Label lblNote = new Label
            {
                Text = "Будет использовано AES-128 шифрование.\nПароль потребуется для открытия PDF.",
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 8, FontStyle.Italic),
                Location = new Point(10, authY),
                Size = new Size(260, 40)
            };
            _authorGroup.Controls.Add(lblNote);

            // Keeps the fields in step with the checkbox: checking enables both boxes, unchecking
            // disables and empties them so an old password is not reused when encryption is turned
            // on again.
            chkEncryptPdf.CheckedChanged += (s, e) =>
            {
                bool enabled = chkEncryptPdf.Checked;
                txtPassword.Enabled = enabled;
                txtConfirmPassword.Enabled = enabled;

                // При отключении очищаем поля
                if (!enabled)
                {
                    txtPassword.Text = "";
                    txtConfirmPassword.Text = "";
                }
            };

            // Сохраняем ссылки для использования при экспорте
            _encryptCheckBox = chkEncryptPdf;
            // Stored in fields so the public encryption properties can read the current text when
            // an export runs.
            _encryptPasswordBox = txtPassword;
            _encryptConfirmBox = txtConfirmPassword;

            // Группа настройки монитора
            _monitorGroup = new GroupBox
            {
                Text = "Калибровка монитора",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, scaleGroupTop),
                Size = new Size(scaleGroupWidth, groupHeight),
                BackColor = Color.Transparent,
                Visible = false
            };
            // Calibration values are filled in by LoadMonitorSettings each time ShowGroup displays
            // this group, not at construction.
            Controls.Add(_monitorGroup);

            int monY = 20;
            Label lblDiagonal = new Label { Text = "Диагональ экрана (дюймы):", ForeColor = Color.White, Location = new Point(10, monY), Size = new Size(180, 25) };
            _monitorGroup.Controls.Add(lblDiagonal);
            // Assigning a Value outside 10–55 throws, so any diagonal written here, including the
            // 24-inch fallback, must lie in that range.
            numDiagonal = new NumericUpDown
            {
                Location = new Point(200, monY),
                Size = new Size(70, 25),
                Minimum = 10,
                Maximum = 55,
                DecimalPlaces = 1,
                Increment = 0.5M,
                TextAlign = HorizontalAlignment.Center,
                BackColor = Color.White,
                ForeColor = Color.Black
            };
            _monitorGroup.Controls.Add(numDiagonal);
            monY += 35;

            Label lblResolution = new Label { Text = "Разрешение экрана:", ForeColor = Color.White, Location = new Point(10, monY), Size = new Size(160, 25) };
            _monitorGroup.Controls.Add(lblResolution);
            Label lblX = new Label { Text = "X", ForeColor = Color.White, Location = new Point(175, monY), Size = new Size(15, 25), TextAlign = ContentAlignment.MiddleCenter };
            _monitorGroup.Controls.Add(lblX);
            // NumericUpDown throws when Value is outside Minimum–Maximum, so the primary screen's
            // size is clamped to 800–7680 by 600–4320 wherever it is shown.
            numWidth = new NumericUpDown
            {
                Location = new Point(200, monY),
                Size = new Size(70, 25),
                Minimum = 800,
                Maximum = 7680,
                Increment = 100,
                TextAlign = HorizontalAlignment.Center,
                BackColor = Color.White,
                ForeColor = Color.Black
            };
            // Width and height sit on separate rows labelled X and Y, both at x 200, so the label
            // column stays aligned with the diagonal input.
            _monitorGroup.Controls.Add(numWidth);
            monY += 35;
            Label lblY = new Label { Text = "Y", ForeColor = Color.White, Location = new Point(175, monY), Size = new Size(15, 25), TextAlign = ContentAlignment.MiddleCenter };
            _monitorGroup.Controls.Add(lblY);
            numHeight = new NumericUpDown
            {
                Location = new Point(200, monY),
                Size = new Size(70, 25),
                Minimum = 600,
                Maximum = 4320,
                Increment = 100,
                TextAlign = HorizontalAlignment.Center,
                BackColor = Color.White,
                ForeColor = Color.Black
            };
            _monitorGroup.Controls.Add(numHeight);

            monY += 40;
            Button btnImportScreen = new Button
            {
                Text = "Определить разрешение",
                Location = new Point(10, monY),
                Size = new Size(170, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            btnImportScreen.FlatAppearance.BorderSize = 1;
            // Fills width and height from the primary screen's bounds, clamped to each control's
            // range; a 1920 by 1080 screen is used as is, while a width of 640 would become 800.
            // The diagonal is left for the user.
            btnImportScreen.Click += (s, e) =>
            {
                var primary = Screen.PrimaryScreen;
                numWidth.Value = Math.Max(numWidth.Minimum, Math.Min(numWidth.Maximum, primary.Bounds.Width));
                numHeight.Value = Math.Max(numHeight.Minimum, Math.Min(numHeight.Maximum, primary.Bounds.Height));

                // The message reports the clamped values now in the controls, which can differ
                // from the real screen size when it falls outside the ranges.
                CustomMessageBox.Show(
                    $"Разрешение определено: {numWidth.Value} x {numHeight.Value}\n\n" +
                    "Диагональ экрана введите вручную (обычно указана на корпусе монитора)",
                    "Информация",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information
                );
            };
            _monitorGroup.Controls.Add(btnImportScreen);

            monY += 45;
            Label lblMonitorNote = new Label
            {
                Text = "Диагональ монитора нужно ввести вручную (обычно указана на корпусе монитора). Нажмите \"Определить разрешение\" и сохраните. Если у вас два монитора, то сохраняются параметры основного. Калибровка дает точные позиции элементов при работе с документом.",
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 8, FontStyle.Italic),
                Location = new Point(10, monY),
                Size = new Size(260, 70),
                TextAlign = ContentAlignment.TopLeft
            };
            _monitorGroup.Controls.Add(lblMonitorNote);

            monY += 100;
            Button btnSave = new Button
            {
                Text = "Сохранить",
                Location = new Point(10, monY),
                Size = new Size(128, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderSize = 1;
            // Writes all three calibration values into the viewer's settings object and saves it;
            // with no viewer attached the click does nothing and nothing is saved.
            btnSave.Click += (s, e) =>
            {
                if (_pdfViewer == null) return;
                var settings = _pdfViewer.GetSettings();
                // Decimal values from NumericUpDown are cast to the float and int types Settings
                // stores; width and height have no decimal places, so the int casts lose nothing.
                settings.ScreenDiagonal = (float)numDiagonal.Value;
                settings.ScreenWidthPx = (int)numWidth.Value;
                settings.ScreenHeightPx = (int)numHeight.Value;
                settings.Save();
                CustomMessageBox.Show("Настройки монитора сохранены.\nТеперь масштаб 'Реальный размер' будет точным.", "Успех",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Information);
                // After saving, the panel returns to the scale group, where the real-size button
                // uses the new calibration.
                ShowGroup(_scaleGroup);
            };
            _monitorGroup.Controls.Add(btnSave);

            Button btnCancel = new Button
            {
                Text = "Отмена",
                Location = new Point(142, monY),
                Size = new Size(128, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(120, 120, 120),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderSize = 1;
            // Cancel only switches groups; edits are not reverted here but are overwritten from
            // settings by LoadMonitorSettings the next time this group is shown.
            btnCancel.Click += (s, e) => ShowGroup(_scaleGroup);
            _monitorGroup.Controls.Add(btnCancel);

            // Группа сохранения
            _saveGroup = new GroupBox
            {
                Text = "Сохранить  как ...",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, scaleGroupTop),
                Size = new Size(scaleGroupWidth, groupHeight),
                BackColor = Color.Transparent,
                Visible = false
            };
            // Holds the print and export buttons, whose enabled state and images are managed by
            // SetPdfOutputEnabled.
            Controls.Add(_saveGroup);

            // Uses the colored printer resource by default; SetPdfOutputEnabled swaps in a gray
            // image when output is disabled.
            _btnPrintField = new Button
            {
                Text = "Печать документа",
                Location = new Point(10, 20),
                Size = new Size(260, 30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(128, 128, 128),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand,

                Image = PelsaTor.Properties.Resources.printer,
                ImageAlign = ContentAlignment.MiddleLeft,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(5, 0, 0, 0)
            };
            _btnPrintField.FlatAppearance.BorderSize = 1;
            // Raises PrintRequested; printing itself is done by the subscriber.
            _btnPrintField.Click += (s, e) => PrintRequested?.Invoke(this, EventArgs.Empty);
            _saveGroup.Controls.Add(_btnPrintField);

            _btnExportPdfField = new Button
            {
                Text = "Сохранить в формате PDF",
                Location = new Point(10, 60),
                Size = new Size(260, 30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(128, 128, 128),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand,

                Image = PelsaTor.Properties.Resources.export_pdf,
                ImageAlign = ContentAlignment.MiddleLeft,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(5, 0, 0, 0)
            };
            _btnExportPdfField.FlatAppearance.BorderSize = 1;
            // Raises ExportToPdfRequested; the subscriber can read the encryption properties of
            // this panel during export.
            _btnExportPdfField.Click += (s, e) => ExportToPdfRequested?.Invoke(this, EventArgs.Empty);
            _saveGroup.Controls.Add(_btnExportPdfField);

            // Places the icon row just below the shared group rectangle: 190 + 350 + 10 = 550.
            y = scaleGroupTop + groupHeight + 10;

            // кнопки с иконками
            _activeGroup = new GroupBox
            {
                Text = "Настройки",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(280, 55),
                BackColor = Color.Transparent
            };

            // Each icon button is 35 pixels square with a tooltip; the string is the resource name
            // looked up by CreateIconButton.
            _btnBack = CreateIconButton("scale", "Масштаб");
            _btnBack.Click += (s, e) => ShowGroup(_scaleGroup);

            _btnSave = CreateIconButton("save", "Сохранить  как ...");
            _btnSave.Click += (s, e) => ShowGroup(_saveGroup);

            _btnForward = CreateIconButton("button_cursor", "Видимость кнопок");
            _btnForward.Click += (s, e) => ShowGroup(_buttonGroup);

            _btnUp = CreateIconButton("person", "Персонализация документа");
            _btnUp.Click += (s, e) => ShowGroup(_authorGroup);

            _btnRefresh = CreateIconButton("monitor", "Калибровка монитора");
            _btnRefresh.Click += (s, e) => ShowGroup(_monitorGroup);

            _btnAbout = CreateIconButton("information", "О программе");
            // FindForm supplies the owning form, or null if the panel is not yet on a form.
            _btnAbout.Click += (s, e) => AboutDialog.ShowAboutDialog(this.FindForm());

            // Размещаем иконки
            int iconX = 10;
            int iconY = 15;
            // Icons are spaced 45 pixels apart, so the six buttons start at x 10, 55, 100, 145,
            // 190 and 235, the last ending at 270 inside the 280-wide group.
            _btnBack.Location = new Point(iconX, iconY); iconX += 45;
            _btnSave.Location = new Point(iconX, iconY); iconX += 45;
            _btnForward.Location = new Point(iconX, iconY); iconX += 45;
            _btnUp.Location = new Point(iconX, iconY); iconX += 45;
            _btnRefresh.Location = new Point(iconX, iconY); iconX += 45;
            _btnAbout.Location = new Point(iconX, iconY);

            // The order of this array is only the order in the Controls collection; visual order
            // comes from the locations set above.
            _activeGroup.Controls.AddRange(new Control[] { _btnBack, _btnSave, _btnForward, _btnUp, _btnRefresh, _btnAbout });
            Controls.Add(_activeGroup);

            // The exit button follows the 55-pixel icon row at y 550 + 55 + 10 = 615.
            y += _activeGroup.Height + 10;


            Button btnExit = new Button
            {
                Text = "Выход",
                Location = new Point(10, y),
                Size = new Size(280, 30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(212, 12, 12),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Image = PelsaTor.Properties.Resources.exit,
                ImageAlign = ContentAlignment.MiddleLeft,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(5, 0, 0, 0)
            };
            btnExit.FlatAppearance.BorderSize = 1;
            // Raises ExitRequested; closing the application is left to the subscriber.
            btnExit.Click += (s, e) => ExitRequested?.Invoke(this, EventArgs.Empty);
            Controls.Add(btnExit);


            // Subscribes a checkbox so every change reads the current settings, applies the single
            // flag through setter, saves, and raises SettingsChanged. Because CheckedChanged also
            // fires when code assigns Checked, LoadButtonSettings triggers a save and a
            // SettingsChanged for every box whose stored value differs from its current state.
            void HookCheckBox(CheckBox chk, Action<Settings, bool> setter)
            {
                chk.CheckedChanged += (s, e) =>
                {
                    // Prefers the viewer's settings object so it sees unsaved in-memory changes;
                    // without a viewer it loads a fresh copy from storage on every toggle.
                    Settings settings = _pdfViewer?.GetSettings() ?? Settings.Load();
                    setter(settings, chk.Checked);
                    settings.Save();
                    SettingsChanged?.Invoke(this, EventArgs.Empty);   // уведомить MainForm
                };
            }
        }
        /// <summary>
        /// Returns Landscape only for index 1; index 0, or no selection, yields Portrait.
        /// </summary>
        public PageOrientation SelectedPageOrientation
        {
            get
            {
                if (_orientationCombo == null) return PageOrientation.Portrait;
                return _orientationCombo.SelectedIndex == 1
                    ? PageOrientation.Landscape
                    : PageOrientation.Portrait;
            }
        }

        /// <summary>
        /// Hides all five option groups and then shows the requested one, so exactly one is visible
        /// afterwards; the icon row and the other top-level controls are left untouched.
        /// </summary>
        private void ShowGroup(GroupBox groupToShow)
        {
            _scaleGroup.Visible = false;
            _buttonGroup.Visible = false;
            _authorGroup.Visible = false;
            _monitorGroup.Visible = false;
            _saveGroup.Visible = false;
            groupToShow.Visible = true;

            // The button-visibility group is refreshed from settings and its scroll arrows are
            // repositioned and re-enabled each time it appears, and the monitor group reloads its
            // calibration values.
            if (groupToShow == _buttonGroup)
            {
                LoadButtonSettings();
                AdjustButtonGroupLayout();
                UpdateCheckScrollButtons();
            }
            else if (groupToShow == _monitorGroup)
            {
                LoadMonitorSettings();
            }
            
        }

        /// <summary>
        /// Copies each Show… flag into its checkbox using the same source rule as HookCheckBox: the
        /// viewer's settings if present, otherwise a fresh load.
        /// </summary>
        private void LoadButtonSettings()
        {
            var settings = _pdfViewer?.GetSettings() ?? Settings.Load();
            chkRichText.Checked = settings.ShowRichTextEditor;
            chkPageLayout.Checked = settings.ShowPageLayoutButton;
            chkPen.Checked = settings.ShowPenButton;
            chkGrid.Checked = settings.ShowGridButton;
            chkThumbnails.Checked = settings.ShowThumbnailsButton;
            chkShape.Checked = settings.ShowShapeButton;
            chkLine.Checked = settings.ShowLineButton;
            chkHighlight.Checked = settings.ShowHighlightButton;
            chkImage.Checked = settings.ShowImageButton;
            chkHistory.Checked = settings.ShowHistoryButton;
            chkComments.Checked = settings.ShowCommentsButton;
            chkOcr.Checked = settings.ShowOcrButton;
            chkFullPageOcr.Checked = settings.ShowFullPageOcrButton;
            chkOcrZone.Checked = settings.ShowOcrZoneButton;
            chkWatermark.Checked = settings.ShowWatermarkButton;
            chkMerge.Checked = settings.ShowMergeButton;
            chkSplit.Checked = settings.ShowSplitButton;
            chkChatAI.Checked = settings.ShowChatAIButton;
            chkTable.Checked = settings.ShowTableButton;
            chkFormula.Checked = settings.ShowFormulaButton;
            chkChemFormula.Checked = settings.ShowChemFormulaButton;
        }

        /// <summary>
        /// Builds a borderless 35-pixel square button with the panel's background color and a
        /// tooltip, and loads its icon by resource name.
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

            // GetObject returns null for an unknown name, and the as cast yields null for a
            // non-bitmap resource; in either case the button stays blank but still shows its
            // tooltip.
            var icon = PelsaTor.Properties.Resources.ResourceManager.GetObject(resourceName) as Bitmap;
            if (icon != null)
            {
                btn.Image = icon;
                btn.ImageAlign = ContentAlignment.MiddleCenter;
            }

            return btn;
        }

        /// <summary>
        /// Acts only when the sender is a button whose Tag holds a float and a viewer is attached;
        /// the real-size button never reaches here because it has its own handler.
        /// </summary>
        private void ZoomButton_Click(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.Tag is float zoom && _pdfViewer != null)
            {
                _pdfViewer.SetZoom(zoom);
            }
        }

        /// <summary>
        /// Moves the four event subscriptions from the old viewer to the new one, so passing the
        /// same viewer again does not double-subscribe and passing null detaches the panel. The
        /// slider is then synced to the new viewer's zoom.
        /// </summary>
        public void SetPdfViewer(PdfViewer viewer)
        {
            // Отписываемся от предыдущего вьювера
            if (_pdfViewer != null)
            {
                _pdfViewer.ZoomChanged -= PdfViewer_ZoomChanged;
                _pdfViewer.DocumentLoaded -= PdfViewer_DocumentLoaded;

                _pdfViewer.MagnifierZoomCompleted -= OnMagnifierZoomCompleted;
                _pdfViewer.MagnifierZoomReset -= OnMagnifierZoomReset;
            }

            _pdfViewer = viewer;

            // Подписываемся на новый
            if (_pdfViewer != null)
            {
                _pdfViewer.ZoomChanged += PdfViewer_ZoomChanged;
                _pdfViewer.DocumentLoaded += PdfViewer_DocumentLoaded;

                _pdfViewer.MagnifierZoomCompleted += OnMagnifierZoomCompleted;
                _pdfViewer.MagnifierZoomReset += OnMagnifierZoomReset;
            }

            // With a null viewer this returns at once and the slider keeps its last position.
            UpdateZoomSlider();
        }

        /// <summary>
        /// Raised by the viewer when a magnifier zoom finishes; the new caption makes the next
        /// click reset instead of start.
        /// </summary>
        private void OnMagnifierZoomCompleted(object sender, EventArgs e)
        {
            if (_btnMagnifier != null)
                _btnMagnifier.Text = "Сбросить";
        }

        /// <summary>
        /// Restores the caption that makes the next click start magnifier mode again.
        /// </summary>
        private void OnMagnifierZoomReset(object sender, EventArgs e)
        {
            if (_btnMagnifier != null)
                _btnMagnifier.Text = "Лупа";
        }

        /// <summary>
        /// Fills the calibration inputs from settings, using 24 inches when no positive diagonal is
        /// stored and the clamped primary-screen size when either stored dimension is not positive.
        /// Stored width and height are assigned without clamping, so they must already lie within
        /// 800–7680 and 600–4320 or the assignment throws.
        /// </summary>
        private void LoadMonitorSettings()
        {
            var settings = _pdfViewer?.GetSettings() ?? Settings.Load();
            numDiagonal.Value = (decimal)(settings.ScreenDiagonal > 0 ? settings.ScreenDiagonal : 24.0f);

            if (settings.ScreenWidthPx > 0 && settings.ScreenHeightPx > 0)
            {
                numWidth.Value = settings.ScreenWidthPx;
                numHeight.Value = settings.ScreenHeightPx;
            }
            else
            {
                var primary = Screen.PrimaryScreen;
                numWidth.Value = Math.Max(numWidth.Minimum, Math.Min(numWidth.Maximum, primary.Bounds.Width));
                numHeight.Value = Math.Max(numHeight.Minimum, Math.Min(numHeight.Maximum, primary.Bounds.Height));
            }
        }
        /// <summary>
        /// Right-aligns the two arrows 4 pixels from the group's right edge, with the down arrow
        /// outermost and the up arrow 28 pixels to its left; for a client width of 280 they land at
        /// x 252 and 224.
        /// </summary>
        private void AdjustButtonGroupLayout()
        {
            // Resize can fire before the constructor has created the scroll buttons, so the method
            // waits until both exist.
            if (_buttonGroup == null || _btnCheckScrollUp == null) return;

            int groupWidth = _buttonGroup.ClientSize.Width;
            int btnY = 20;                     // вертикаль кнопок прокрутки
            int rightMargin = groupWidth - 4;  // отступ справа

            _btnCheckScrollDown.Location = new Point(rightMargin - 24, btnY);
            _btnCheckScrollUp.Location = new Point(rightMargin - 24 - 28, btnY);
        }

        // Метод прокрутки (с учётом отрицательного смещения)
        private void ScrollCheckBoxPanel(int delta)
        {
            if (_checkBoxInnerPanel == null || _checkBoxContainer == null) return;

            int minVisible = 0;                                  // верхняя граница обрезки
            // The lowest allowed Top is container height minus content height. For example, a
            // 300-pixel container with the 628-pixel inner panel gives -328, and a shorter inner
            // panel would give a positive value that is reset to 0 so no scrolling happens.
            int maxVisible = _checkBoxContainer.Height - _checkBoxInnerPanel.Height; // нижняя граница обрезки (отрицательная)
            if (maxVisible > 0) maxVisible = 0; // если внутренняя панель меньше контейнера – прокрутка не нужна

            // Positive delta moves content up: from Top 0, three clicks of 80 go to -80, -160 and
            // -240, and a further click is clamped at the lower limit.
            int newTop = _checkBoxInnerPanel.Top - delta;
            // Ограничиваем
            if (newTop > minVisible) newTop = minVisible;
            if (newTop < maxVisible) newTop = maxVisible;

            _checkBoxInnerPanel.Top = newTop;
            UpdateCheckScrollButtons();
        }

        /// <summary>
        /// Enables the up arrow only when content is scrolled (Top below 0), and the down arrow
        /// only while Top is still above the lowest allowed position; when the content fits, both
        /// stay disabled.
        /// </summary>
        private void UpdateCheckScrollButtons()
        {
            if (_checkBoxInnerPanel == null || _checkBoxContainer == null) return;
            bool canUp = _checkBoxInnerPanel.Top < 0;
            bool canDown = _checkBoxInnerPanel.Top > _checkBoxContainer.Height - _checkBoxInnerPanel.Height;
            // Called after each scroll and whenever the group is shown, so the arrows always
            // reflect the current offset.
            _btnCheckScrollUp.Enabled = canUp;
            _btnCheckScrollDown.Enabled = canDown;
        }

        // MouseWheel по контейнеру
        private void CheckBoxContainer_MouseWheel(object sender, MouseEventArgs e)
        {
            // Only the sign of the wheel delta is used, so a notch of any size scrolls 20 pixels.
            // Wheel up (positive) becomes -20, which raises Top toward 0.
            int delta = Math.Sign(e.Delta) * 20; // шаг
            ScrollCheckBoxPanel(-delta);
        }

        private void TrackOpacity_ValueChanged(object sender, EventArgs e)
        {
            // Skips changes made by UpdateZoomSlider, so syncing from the viewer does not send the
            // same zoom back to it.
            if (_updatingZoom) return;
            _lblOpacityValue.Text = $"{_trackOpacity.Value}%";
            // The label is updated before the viewer so the percentage is shown even when no
            // viewer is attached and UpdatePreviewZoom returns early.
            UpdatePreviewZoom();
        }

        private void UpdatePreviewZoom()
        {
            if (_pdfViewer == null) return;
            // Converts the slider percent to the viewer's zoom scale: 100 gives 1.4, 50 gives 0.7
            // and 300 gives 4.2.
            float newZoom = _trackOpacity.Value * 0.014f;   // 100% = 1.4f
            _pdfViewer.SetZoom(newZoom);
        }

        // Обработчик события изменения масштаба во вьювере
        private void PdfViewer_ZoomChanged(object sender, EventArgs e)
        {
            // Keeps the slider in step when zoom changes from other sources, such as the preset
            // buttons or the magnifier.
            UpdateZoomSlider();
        }

        // Обработчик загрузки документа
        private void PdfViewer_DocumentLoaded(object sender, EventArgs e)
        {
            // A newly loaded document may start at a different zoom, so the slider is resynced.
            UpdateZoomSlider();
        }

        // Метод синхронизации слайдера с текущим масштабом
        private void UpdateZoomSlider()
        {
            if (_pdfViewer == null) return;
            // Получаем текущий масштаб из вьювера
            float currentZoom = _pdfViewer.GetZoom();
            // Inverse of UpdatePreviewZoom with rounding: a zoom of 2.1 gives 150, and 5.0 gives
            // 357, which the next line clamps to 300.
            int newValue = (int)Math.Round(currentZoom / 0.014f);
            // Ограничиваем диапазоном слайдера
            newValue = Math.Max(_trackOpacity.Minimum, Math.Min(_trackOpacity.Maximum, newValue));
            // The flag is set around the Value assignment because that assignment raises
            // ValueChanged synchronously; without it the handler would call SetZoom with the
            // rounded, clamped value and could change the viewer's zoom.
            _updatingZoom = true;      // защита, чтобы не зациклить вызовы
            _trackOpacity.Value = newValue;
            _lblOpacityValue.Text = $"{newValue}%";
            _updatingZoom = false;
        }

        /// <summary>
        /// The open and new-project buttons are always re-enabled, while print and export follow
        /// enabled. Their images switch between the colored resource and the supplied gray image
        /// only when a gray image is given; with null the current image is kept.
        /// </summary>
        public void SetPdfOutputEnabled(bool enabled, System.Drawing.Image printGray, System.Drawing.Image exportGray)
        {
            if (_btnExplorerField != null) _btnExplorerField.Enabled = true;
            if (_btnNewProjectField != null) _btnNewProjectField.Enabled = true;
            if (_btnPrintField != null)
            {
                _btnPrintField.Enabled = enabled;
                if (printGray != null)
                    _btnPrintField.Image = enabled ? PelsaTor.Properties.Resources.printer : printGray;
            }
            if (_btnExportPdfField != null)
            {
                _btnExportPdfField.Enabled = enabled;
                if (exportGray != null)
                    _btnExportPdfField.Image = enabled ? PelsaTor.Properties.Resources.export_pdf : exportGray;
            }
        }

        /// <summary>
        /// Separates the preset buttons that pass a fixed zoom factor from the one real-size
        /// button, which is wired to SetZoomToRealSize instead of a Tag value.
        /// </summary>
        private enum ZoomAction { SetZoom, RealSize }
    }
}
