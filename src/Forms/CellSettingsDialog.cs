/*
 * Edits the formatting of one table cell, chosen by row and column, in a modal borderless form,
 * and offers buttons that run column-wide or row-wide operations through the editor panel. The
 * constructor builds every control, then LoadCurrentSettings fills them from the style stored in
 * TableData.CellStyles or from table-wide defaults. OK writes the controls back into that style
 * through SaveCurrentCellStyle and closes the form. The style-copy buttons also save before they
 * open their own dialog. Row 0 with ShowHeader set shows the column action panel, and any other
 * cell shows the row action panel.
 */
#region Using

using PelsaTor.Controls;
using PelsaTor.Models;
using System;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

#endregion

namespace PelsaTor.Forms
{
    public class CellSettingsDialog : Form
    {
        #region Поля

        /// <summary>
        /// Styles are written straight into this object's CellStyles dictionary, so the caller sees
        /// the changes without any return value.
        /// </summary>
        private TableData _tableData;
        private int _rowIndex;
        private int _colIndex;
        private Panel _titleBar;
        private Button _btnClose;
        private Panel _bottomPanel;
        private Panel _contentPanel;
        private ComboBox cmbHAlign;
        private ComboBox cmbVAlign;
        private Button btnBgColor;
        private Button btnTextColor;
        private NumericUpDown numFontSize;
        private CheckBox chkBold;
        private CheckBox chkItalic;
        private ComboBox cmbFormat;
        private TextBox txtComment;
        private Panel panelNumeric;
        private Panel panelDate;
        private Panel panelFIO;
        private Panel panelTime;
        private NumericUpDown numDecimals;
        private ComboBox cmbDateFormat;
        private ComboBox cmbFIOOrder;
        private ComboBox cmbTimeFormat;
        private TableEditorPanel _editor;
        private ToolTip _toolTip;

        #endregion

        #region Конструктор

        /// <summary>
        /// _toolTip must exist before InitializeComponent, because the icon builders register
        /// tooltips on it. LoadCurrentSettings must run afterwards, because it sets values on the
        /// controls built there.
        /// </summary>
        public CellSettingsDialog(TableData tableData, int rowIndex, int colIndex, TableEditorPanel editor)
        {
            _tableData = tableData;
            _rowIndex = rowIndex;
            _colIndex = colIndex;
            _editor = editor;
            _toolTip = new ToolTip();
            InitializeComponent();
            LoadCurrentSettings();
        }

        #endregion

        #region Инициализация UI

        /// <summary>
        /// Format indexes map to parameter panels as 1–3 numeric, 4 date, 5 FIO and 6 time. These
        /// panels share one location, so only one shows at a time. Each icon builder shifts the
        /// next button 35 pixels right. Action handlers set DialogResult to None so the dialog
        /// stays open after the editor call.
        /// </summary>
        private void InitializeComponent()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.MinimumSize = new Size(480, 400);
            this.Size = new Size(520, 620);

            // Заголовок
            _titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };
            var lblTitle = new Label
            {
                Text = "Настройка ячейки",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(10, 8),
                AutoSize = true
            };
            _btnClose = new Button
            {
                Text = "✖",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Size = new Size(30, 25),
                FlatAppearance = { BorderSize = 0 }
            };
            _btnClose.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            _titleBar.Controls.Add(lblTitle);
            _titleBar.Controls.Add(_btnClose);
            _titleBar.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(Handle, 0x112, (IntPtr)0xF012, IntPtr.Zero);
                }
            };
            this.Controls.Add(_titleBar);

            // Нижняя панель кнопок
            _bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(60, 60, 60)
            };
            var btnOk = new Button
            {
                Text = "OK",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12), // красный
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            btnOk.Click += BtnOk_Click;

            var btnCancel = new Button
            {
                Text = "Отмена",
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(128, 128, 128), // светлый
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            _bottomPanel.Resize += (s, e) =>
            {
                btnOk.Location = new Point(_bottomPanel.Width - btnOk.Width - 15, 10);
                btnCancel.Location = new Point(btnOk.Left - btnCancel.Width - 10, 10);
            };
            btnOk.Location = new Point(_bottomPanel.Width - btnOk.Width - 15, 10);
            btnCancel.Location = new Point(btnOk.Left - btnCancel.Width - 10, 10);
            _bottomPanel.Controls.Add(btnOk);
            _bottomPanel.Controls.Add(btnCancel);
            this.Controls.Add(_bottomPanel);

            // Основная контентная область
            _contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(225, 225, 225),
                Padding = new Padding(15)
            };
            this.Controls.Add(_contentPanel);

            // Заголовок секции выравнивания и т.д.
            var lblHeader = new Label
            {
                Text = "Выравнивание текста, настройка фона и шрифта в ячейке",
                ForeColor = Color.Black,
                Location = new Point(10, 35),
                Font = new Font("Segoe UI", 8, FontStyle.Italic),
                Size = new Size(460, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            _contentPanel.Controls.Add(lblHeader);

            int yPos = 65;
            int padding = 10;
            int labelWidth = 110;
            int comboWidth = 100;
            int spacing = 30;

            // Горизонтальное выравнивание
            var lblHAlign = new Label
            {
                Text = "Горизонтальное:",
                ForeColor = Color.Black,
                Location = new Point(padding, yPos + 2),
                Size = new Size(labelWidth, 25)
            };
            cmbHAlign = new ComboBox
            {
                Location = new Point(padding + labelWidth, yPos),
                Size = new Size(comboWidth, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            cmbHAlign.Items.AddRange(new object[] { "Лево", "Центр", "Право" });
            var lblVAlign = new Label
            {
                Text = "Вертикальное:",
                ForeColor = Color.Black,
                Location = new Point(padding + labelWidth + comboWidth + spacing, yPos + 2),
                Size = new Size(labelWidth, 25)
            };
            cmbVAlign = new ComboBox
            {
                Location = new Point(padding + labelWidth + comboWidth + spacing + labelWidth, yPos),
                Size = new Size(comboWidth, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            cmbVAlign.Items.AddRange(new object[] { "Верх", "Центр", "Низ" });
            _contentPanel.Controls.Add(lblHAlign);
            _contentPanel.Controls.Add(cmbHAlign);
            _contentPanel.Controls.Add(lblVAlign);
            _contentPanel.Controls.Add(cmbVAlign);

            yPos += 35;

            // Цвет фона и текста
            var lblBg = new Label
            {
                Text = "Цвет фона:",
                ForeColor = Color.Black,
                Location = new Point(padding, yPos + 2),
                Size = new Size(labelWidth, 25)
            };
            btnBgColor = new Button
            {
                Location = new Point(padding + labelWidth, yPos),
                Size = new Size(comboWidth, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.Black,
                FlatAppearance = { BorderSize = 1 }
            };
            btnBgColor.Click += (s, e) => PickColor(btnBgColor);
            var lblTextColor = new Label
            {
                Text = "Цвет текста:",
                ForeColor = Color.Black,
                Location = new Point(padding + labelWidth + comboWidth + spacing, yPos + 2),
                Size = new Size(labelWidth, 25)
            };
            btnTextColor = new Button
            {
                Location = new Point(padding + labelWidth + comboWidth + spacing + labelWidth, yPos),
                Size = new Size(comboWidth, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Black,
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 1 }
            };
            btnTextColor.Click += (s, e) => PickColor(btnTextColor);
            _contentPanel.Controls.Add(lblBg);
            _contentPanel.Controls.Add(btnBgColor);
            _contentPanel.Controls.Add(lblTextColor);
            _contentPanel.Controls.Add(btnTextColor);

            yPos += 35;

            // Размер шрифта и стиль
            var lblFontSize = new Label
            {
                Text = "Размер шрифта:",
                ForeColor = Color.Black,
                Location = new Point(padding, yPos + 2),
                Size = new Size(labelWidth, 25)
            };
            numFontSize = new NumericUpDown
            {
                Location = new Point(padding + labelWidth, yPos),
                Size = new Size(comboWidth, 25),
                Minimum = 4,
                Maximum = 72,
                Value = 10,
                BackColor = Color.White,
                ForeColor = Color.Black
            };
            chkBold = new CheckBox
            {
                Text = "Жирный",
                ForeColor = Color.Black,
                Location = new Point(padding + labelWidth + comboWidth + spacing + 30, yPos),
                Size = new Size(70, 25)
            };
            chkItalic = new CheckBox
            {
                Text = "Курсив",
                ForeColor = Color.Black,
                Location = new Point(padding + labelWidth + comboWidth + spacing + 130, yPos),
                Size = new Size(70, 25)
            };
            _contentPanel.Controls.Add(lblFontSize);
            _contentPanel.Controls.Add(numFontSize);
            _contentPanel.Controls.Add(chkBold);
            _contentPanel.Controls.Add(chkItalic);

            yPos += 35;

            // Формат и комментарий
            var lblFormatHeader = new Label
            {
                Text = "Формат значений ячейки и комментарий",
                ForeColor = Color.Black,
                Location = new Point(padding, yPos),
                Font = new Font("Segoe UI", 8, FontStyle.Italic),
                Size = new Size(460, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            _contentPanel.Controls.Add(lblFormatHeader);
            yPos += 30;

            var lblFormat = new Label
            {
                Text = "Формат:",
                ForeColor = Color.Black,
                Location = new Point(padding, yPos + 2),
                Size = new Size(labelWidth, 25)
            };
            cmbFormat = new ComboBox
            {
                Location = new Point(padding + labelWidth, yPos),
                Size = new Size(comboWidth, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            cmbFormat.Items.AddRange(new object[] { "Текст", "Число", "Денежный", "Процентный", "Дата", "Ф.И.О.", "Время" });
            _contentPanel.Controls.Add(lblFormat);
            _contentPanel.Controls.Add(cmbFormat);

            // Панель параметров формата (переносим вправо)
            int panelLeft = padding + labelWidth + comboWidth + 30;

            // Числовой формат
            panelNumeric = new Panel
            {
                Location = new Point(panelLeft, yPos),
                Size = new Size(200, 25),
                BackColor = Color.Transparent,
                Visible = false
            };
            var lblDecimals = new Label { Text = "Знаков после запятой:", ForeColor = Color.Black, Location = new Point(0, 2), Size = new Size(130, 25) };
            numDecimals = new NumericUpDown { Location = new Point(135, 0), Size = new Size(60, 25), Minimum = 0, Maximum = 10, Value = 2, BackColor = Color.White, ForeColor = Color.Black };
            panelNumeric.Controls.Add(lblDecimals);
            panelNumeric.Controls.Add(numDecimals);
            _contentPanel.Controls.Add(panelNumeric);

            // Дата
            panelDate = new Panel
            {
                Location = new Point(panelLeft, yPos),
                Size = new Size(200, 25),
                BackColor = Color.Transparent,
                Visible = false
            };
            var lblDateFormat = new Label { Text = "Вариант:", ForeColor = Color.Black, Location = new Point(0, 2), Size = new Size(70, 25) };
            cmbDateFormat = new ComboBox { Location = new Point(75, 0), Size = new Size(120, 25), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.White, ForeColor = Color.Black, FlatStyle = FlatStyle.Flat };
            cmbDateFormat.Items.AddRange(new object[] { "dd.MM.yyyy", "MM/dd/yyyy", "yyyy-MM-dd", "dd MMM yyyy" });
            panelDate.Controls.Add(lblDateFormat);
            panelDate.Controls.Add(cmbDateFormat);
            _contentPanel.Controls.Add(panelDate);

            // ФИО
            panelFIO = new Panel
            {
                Location = new Point(panelLeft, yPos),
                Size = new Size(260, 25),
                BackColor = Color.Transparent,
                Visible = false
            };
            var lblFIOOrder = new Label { Text = "Порядок:", ForeColor = Color.Black, Location = new Point(0, 2), Size = new Size(60, 25) };
            cmbFIOOrder = new ComboBox
            {
                Location = new Point(65, 0),
                Size = new Size(190, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            cmbFIOOrder.Items.AddRange(new object[] {
                "Фамилия Имя Отчество",
                "Имя Отчество Фамилия",
                "Имя Фамилия Отчество",
                "Авто (Фамилия Имя Отчество)",
                "Авто (Имя Отчество Фамилия)"
            });
            panelFIO.Controls.Add(lblFIOOrder);
            panelFIO.Controls.Add(cmbFIOOrder);
            _contentPanel.Controls.Add(panelFIO);

            // Время
            panelTime = new Panel
            {
                Location = new Point(panelLeft, yPos),
                Size = new Size(200, 25),
                BackColor = Color.Transparent,
                Visible = false
            };
            var lblTimeFormat = new Label { Text = "Формат:", ForeColor = Color.Black, Location = new Point(0, 2), Size = new Size(70, 25) };
            cmbTimeFormat = new ComboBox { Location = new Point(75, 0), Size = new Size(120, 25), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.White, ForeColor = Color.Black, FlatStyle = FlatStyle.Flat };
            cmbTimeFormat.Items.AddRange(new object[] { "HH:mm", "HH:mm:ss", "hh:mm tt", "hh:mm:ss tt" });
            panelTime.Controls.Add(lblTimeFormat);
            panelTime.Controls.Add(cmbTimeFormat);
            _contentPanel.Controls.Add(panelTime);

            cmbFormat.SelectedIndexChanged += (s, e) =>
            {
                int idx = cmbFormat.SelectedIndex;
                panelNumeric.Visible = (idx >= 1 && idx <= 3);
                panelDate.Visible = (idx == 4);
                panelFIO.Visible = (idx == 5);
                panelTime.Visible = (idx == 6);
            };

            yPos += 35;

            // Комментарий
            var lblComment = new Label
            {
                Text = "Комментарий:",
                ForeColor = Color.Black,
                Location = new Point(padding, yPos + 2),
                Size = new Size(labelWidth, 25)
            };
            txtComment = new TextBox
            {
                Location = new Point(padding + labelWidth, yPos),
                Size = new Size(340, 25),
                BackColor = Color.White,
                ForeColor = Color.Black,
                BorderStyle = BorderStyle.FixedSingle
            };
            _contentPanel.Controls.Add(lblComment);
            _contentPanel.Controls.Add(txtComment);

            yPos += 45; // отступ перед кнопками

            // Создаём панель, которая будет содержать кнопки функций для столбца
            Panel buttonPanelFunc = new Panel
            {
                Location = new Point(padding, 510),
                Size = new Size(500, 65),
                BackColor = Color.Transparent,
                Visible = false
            };
            if (_rowIndex == 0 && _tableData.ShowHeader)
            {
                buttonPanelFunc.Visible = true;
            }

            Label lblFuncRow = new Label
            {
                Text = "Настройки для всего столбца:",
                ForeColor = Color.Red,
                Location = new Point(10, 2),
                Font = new Font("Segoe UI", 9, FontStyle.Italic),
                Size = new Size(500, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };
            buttonPanelFunc.Controls.Add(lblFuncRow);

            // Локальная функция создания кнопки
            int iconSize = 30;
            int startX = 5;
            int iconY = 25;
            int btnSpacing = 5;


            Button CreateIconButton(string resourceName, string tooltipText, EventHandler clickHandler)
            {
                Button btn = new Button
                {
                    Size = new Size(iconSize, iconSize),
                    Location = new Point(startX, iconY),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.Transparent,
                    ForeColor = Color.Black,
                    FlatAppearance = { BorderSize = 0 },
                    Text = "",
                    Font = new Font("Segoe UI Symbol", 10),
                    TextAlign = ContentAlignment.MiddleCenter
                };

                try
                {
                    Image icon = Properties.Resources.ResourceManager.GetObject(resourceName) as Image;
                    if (icon != null)
                    {
                        btn.Image = icon;
                        btn.ImageAlign = ContentAlignment.MiddleCenter;
                    }
                }
                catch { }

                btn.Click += clickHandler;
                _toolTip.SetToolTip(btn, tooltipText);
                startX += iconSize + btnSpacing;
                return btn;
            }

            var btnFuncNumber = CreateIconButton("icon_number", "Пронумеровать столбец", (s, e) =>
            {
                _editor?.NumberColumn(_colIndex);
                DialogResult = DialogResult.None;
            });

            var btnFuncFillDates = CreateIconButton("icon_fill_dates", "Заполнить датами", (s, e) =>
            {
                using (DateFillDialog dateDlg = new DateFillDialog())
                {
                    if (dateDlg.ShowDialog() == DialogResult.OK)
                    {
                        _editor?.FillColumnWithDates(_colIndex, dateDlg.StartDate, dateDlg.StepDays, dateDlg.SelectedDays, dateDlg.DateFormat);
                        DialogResult = DialogResult.None;
                    }
                }
            });

            var btnFuncSortAsc = CreateIconButton("icon_sort_asc", "Сортировать по возрастанию", (s, e) =>
            {
                _editor?.SortColumn(_colIndex, ascending: true);
                DialogResult = DialogResult.None;
            });

            var btnFuncSortDesc = CreateIconButton("icon_sort_desc", "Сортировать по убыванию", (s, e) =>
            {
                _editor?.SortColumn(_colIndex, ascending: false);
                DialogResult = DialogResult.None;
            });

            var btnFuncSortDate = CreateIconButton("icon_sort_date", "Сортировать по дате", (s, e) =>
            {
                _editor?.SortColumn(_colIndex, ascending: true, isDate: true);
                DialogResult = DialogResult.None;
            });

            var btnFuncApplyStyle = CreateIconButton("icon_apply_style", "Применить стиль\nзаголовка к столбцу", (s, e) =>
            {
                _editor?.ApplyCellStyleToColumn(_colIndex);
                DialogResult = DialogResult.None;
            });

            var btnFuncFormatHeaderRow = CreateIconButton("icon_copy_style", "Применить стиль к строке заголовка", (s, e) =>
            {
                SaveCurrentCellStyle();
                using (StyleCopyDialog dlg = new StyleCopyDialog())
                {
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        _editor?.ApplyCellStyleToRow(0, _colIndex, dlg.SelectedAttributes);
                        DialogResult = DialogResult.None;
                    }
                }
            });

            var btnFuncSortTime = CreateIconButton("icon_sort_time", "Сортировать по времени", (s, e) =>
            {
                _editor?.SortColumnByTime(_colIndex, ascending: true);
                DialogResult = DialogResult.None;
            });

            var btnFuncRemoveDuplicates = CreateIconButton("icon_remove_duplicates", "Удалить дубликаты строк по столбцу", (s, e) =>
            {
                _editor?.RemoveDuplicates(_colIndex);
                DialogResult = DialogResult.None;
            });

            var btnFuncClear = CreateIconButton("icon_clear", "Очистить столбец", (s, e) =>
            {
                _editor?.ClearColumnData(_colIndex);
                DialogResult = DialogResult.None;
            });

            buttonPanelFunc.Controls.Add(lblFuncRow);
            buttonPanelFunc.Controls.Add(btnFuncNumber);
            buttonPanelFunc.Controls.Add(btnFuncFillDates);
            buttonPanelFunc.Controls.Add(btnFuncSortAsc);
            buttonPanelFunc.Controls.Add(btnFuncSortDesc);
            buttonPanelFunc.Controls.Add(btnFuncSortDate);
            buttonPanelFunc.Controls.Add(btnFuncSortTime);
            buttonPanelFunc.Controls.Add(btnFuncApplyStyle);
            buttonPanelFunc.Controls.Add(btnFuncRemoveDuplicates);
            buttonPanelFunc.Controls.Add(btnFuncClear);
            buttonPanelFunc.Controls.Add(btnFuncFormatHeaderRow);

            _contentPanel.Controls.Add(buttonPanelFunc);

            // Создаём панель, которая будет скрыта при активации buttonPanelFunc
            Panel buttonPanelTrans = new Panel
            {
                Location = new Point(padding, yPos + 10),
                Size = new Size(460, 40),
                BackColor = Color.Transparent,
                Visible = false
            };
            if (_rowIndex != 0 || !_tableData.ShowHeader)
            {
                buttonPanelTrans.Visible = true;
            }

            // Настройки кнопок
            int iconSizeRow = 30;
            int startXRow = 5;
            int btnSpacingRow = 5;

            // Локальная функция создания кнопки
            Button CreateRowIconButton(string resourceName, string tooltipText, EventHandler clickHandler)
            {
                Button btn = new Button
                {
                    Size = new Size(iconSizeRow, iconSizeRow),
                    Location = new Point(startXRow, 5),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.Transparent,
                    ForeColor = Color.Black,
                    FlatAppearance = { BorderSize = 0 },
                    Text = "",
                    Font = new Font("Segoe UI Symbol", 10),
                    TextAlign = ContentAlignment.MiddleCenter
                };

                try
                {
                    Image icon = Properties.Resources.ResourceManager.GetObject(resourceName) as Image;
                    if (icon != null)
                    {
                        btn.Image = icon;
                        btn.ImageAlign = ContentAlignment.MiddleCenter;
                    }
                }
                catch { }

                btn.Click += clickHandler;
                _toolTip.SetToolTip(btn, tooltipText);
                startXRow += iconSizeRow + btnSpacingRow;
                return btn;
            }

            var btnSumLeft = CreateRowIconButton("icon_sum_left", "Сумма ячеек слева", (s, e) => { _editor?.SumLeft(_rowIndex, _colIndex); DialogResult = DialogResult.None; });
            var btnSumRight = CreateRowIconButton("icon_sum_right", "Сумма ячеек справа", (s, e) => { _editor?.SumRight(_rowIndex, _colIndex); DialogResult = DialogResult.None; });
            var btnDifference = CreateRowIconButton("icon_difference", "Разность = (Σ справа) – (Σ слева)", (s, e) => { _editor?.Difference(_rowIndex, _colIndex); DialogResult = DialogResult.None; });
            var btnAddPercent = CreateRowIconButton("icon_percentage", "Вычислить процент от значения\nв данной ячейки", (s, e) =>
            {
                string cellValue = _editor?.GetCellValue(_rowIndex, _colIndex) ?? "";
                double originalValue = 0;
                if (!double.TryParse(cellValue, out originalValue))
                    double.TryParse(cellValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out originalValue);
                using (PercentInputDialog dlg = new PercentInputDialog(originalValue))
                {
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        _editor?.ApplyPercentage(_rowIndex, _colIndex, dlg.Percent, dlg.AddUnit, dlg.Unit);
                        DialogResult = DialogResult.None;
                    }
                }
            });
            var btnSumUp = CreateRowIconButton("icon_sum_up", "Сумма ячеек сверху", (s, e) =>
            {
                using (AddTotalDialog dlg = new AddTotalDialog("Сумма вверх"))
                {
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        _editor?.SumUp(_rowIndex, _colIndex, dlg.AddTotalLabel);
                        DialogResult = DialogResult.None;
                    }
                }
            });
            var btnSumDown = CreateRowIconButton("icon_sum_down", "Сумма ячеек снизу", (s, e) =>
            {
                using (AddTotalDialog dlg = new AddTotalDialog("Сумма вниз"))
                {
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        _editor?.SumDown(_rowIndex, _colIndex, dlg.AddTotalLabel);
                        DialogResult = DialogResult.None;
                    }
                }
            });
            var btnFormatRow = CreateRowIconButton("icon_copy_style", "Применить стиль к строке (выборочно)", (s, e) =>
            {
                SaveCurrentCellStyle();
                using (StyleCopyDialog dlg = new StyleCopyDialog())
                {
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        _editor?.ApplyCellStyleToRow(_rowIndex, _colIndex, dlg.SelectedAttributes);
                        DialogResult = DialogResult.None;
                    }
                }
            });
            var btnClear = CreateRowIconButton("icon_clear", "Очистить строку", (s, e) => { _editor?.ClearRow(_rowIndex); DialogResult = DialogResult.None; });
            buttonPanelTrans.Controls.Add(btnSumLeft);
            buttonPanelTrans.Controls.Add(btnSumRight);
            buttonPanelTrans.Controls.Add(btnDifference);
            buttonPanelTrans.Controls.Add(btnAddPercent);
            buttonPanelTrans.Controls.Add(btnSumUp);
            buttonPanelTrans.Controls.Add(btnSumDown);
            buttonPanelTrans.Controls.Add(btnFormatRow);
            buttonPanelTrans.Controls.Add(btnClear);

            _contentPanel.Controls.Add(buttonPanelTrans);

            // Устанавливаем кнопки диалога
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;

            // Позиция кнопки закрытия в заголовке
            this.Resize += (s, e) =>
            {
                _btnClose.Location = new Point(this.ClientSize.Width - 35, 5);
            };
            _btnClose.Location = new Point(this.ClientSize.Width - 35, 5);
        }

        #endregion

        #region DLL для перетаскивания

        /// <summary>
        /// Used by the title bar MouseDown handler so the user can drag the borderless window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        #endregion

        #region Выбор цвета

        private void PickColor(Button btn)
        {
            // The button's BackColor is where the chosen color is kept, and SaveCurrentCellStyle
            // reads it from there.
            using (var colorDlg = new CustomColorDialog(btn.BackColor))
            {
                if (colorDlg.ShowDialog() == DialogResult.OK)
                {
                    btn.BackColor = colorDlg.SelectedColor;
                    // Keeps the caption readable: a color with brightness below 0.5, such as dark
                    // navy, gets white text.
                    btn.ForeColor = colorDlg.SelectedColor.GetBrightness() < 0.5 ? Color.White : Color.Black;
                }
            }
        }

        #endregion

        #region Загрузка/сохранение стиля
        // Загрузка текущего стиля ячейки (если есть)
        private void LoadCurrentSettings()
        {
            // The key must match SaveCurrentCellStyle. For example, row 3, column 2 gives "3_2".
            string key = $"{_rowIndex}_{_colIndex}";
            if (_tableData.CellStyles.TryGetValue(key, out CellStyle style))
            {
                // The casts assume the alignment enum values follow the combo order 0..2.
                cmbHAlign.SelectedIndex = (int)style.HorizontalAlignment;
                cmbVAlign.SelectedIndex = (int)style.VerticalAlignment;
                btnBgColor.BackColor = style.BackgroundColor ?? _tableData.CellBackgroundColor;
                btnTextColor.BackColor = style.TextColor ?? _tableData.TextColor;
                // NumericUpDown rejects values outside 4..72 with an ArgumentOutOfRangeException,
                // so a stored size outside that range fails here.
                numFontSize.Value = (decimal)(style.FontSize ?? _tableData.FontSize);
                chkBold.Checked = style.Bold ?? _tableData.FontBold;
                chkItalic.Checked = style.Italic ?? _tableData.FontItalic;
                if (!string.IsNullOrEmpty(style.Format))
                {
                    cmbFormat.SelectedItem = style.Format;
                }
                else
                {
                    cmbFormat.SelectedIndex = 0; // Устанавливаем "Текст" по умолчанию
                }
                numDecimals.Value = style.Decimals ?? 2;
                if (!string.IsNullOrEmpty(style.DateFormat))
                {
                    cmbDateFormat.SelectedItem = style.DateFormat;
                }
                else
                {
                    cmbDateFormat.SelectedIndex = 0;
                }
                if (!string.IsNullOrEmpty(style.FIOOrder))
                {
                    cmbFIOOrder.SelectedItem = style.FIOOrder;
                }
                else
                {
                    cmbFIOOrder.SelectedIndex = 0;
                }
                if (!string.IsNullOrEmpty(style.TimeFormat))
                {
                    cmbTimeFormat.SelectedItem = style.TimeFormat;
                }
                else
                {
                    cmbTimeFormat.SelectedIndex = 0;
                }
                txtComment.Text = style.Comment ?? "";

                // Показ соответствующей панели формата
                int idx = cmbFormat.SelectedIndex;
                // Applies the same index-to-panel mapping as the SelectedIndexChanged handler.
                panelNumeric.Visible = (idx >= 1 && idx <= 3);
                panelDate.Visible = (idx == 4);
                panelFIO.Visible = (idx == 5);
                panelTime.Visible = (idx == 6);
            }
            else
            {
                // Настройки по умолчанию, когда ячейка ещё не изменялась
                cmbHAlign.SelectedIndex = 1;
                // Index 1 is "Центр", so a cell that has never been styled starts centered both
                // ways.
                cmbVAlign.SelectedIndex = 1;
                btnBgColor.BackColor = _tableData.CellBackgroundColor;
                btnTextColor.BackColor = _tableData.TextColor;
                // The same 4..72 range applies to the table-wide font size.
                numFontSize.Value = (decimal)_tableData.FontSize;
                chkBold.Checked = _tableData.FontBold;
                chkItalic.Checked = _tableData.FontItalic;
                cmbFormat.SelectedIndex = 0; // Ставим "Текст"
                numDecimals.Value = 2;
                cmbDateFormat.SelectedIndex = 0;
                cmbFIOOrder.SelectedIndex = 0;
                cmbTimeFormat.SelectedIndex = 0;
                txtComment.Text = "";
                panelNumeric.Visible = false;
                panelDate.Visible = false;
                panelFIO.Visible = false;
                panelTime.Visible = false;
            }
        }

        // Сохранение текущих настроек в стиль ячейки
        private void SaveCurrentCellStyle()
        {
            string key = $"{_rowIndex}_{_colIndex}";
            // Creates the entry on first save, so after this method the key is always present.
            if (!_tableData.CellStyles.ContainsKey(key))
                _tableData.CellStyles[key] = new CellStyle();
            var style = _tableData.CellStyles[key];
            style.HorizontalAlignment = (TextAlignment)cmbHAlign.SelectedIndex;
            style.VerticalAlignment = (VerticalAlignment)cmbVAlign.SelectedIndex;
            style.BackgroundColor = btnBgColor.BackColor;
            style.TextColor = btnTextColor.BackColor;
            style.FontSize = (float)numFontSize.Value;
            style.Bold = chkBold.Checked;
            style.Italic = chkItalic.Checked;
            // The display text is stored, and LoadCurrentSettings restores the selection by
            // matching this string.
            style.Format = cmbFormat.SelectedItem?.ToString();
            style.Decimals = (int)numDecimals.Value;
            // The fallbacks equal the first item of each list, which matches what
            // LoadCurrentSettings selects by default.
            style.DateFormat = cmbDateFormat.SelectedItem?.ToString() ?? "dd.MM.yyyy";
            style.FIOOrder = cmbFIOOrder.SelectedItem?.ToString() ?? "Фамилия Имя Отчество";
            style.TimeFormat = cmbTimeFormat.SelectedItem?.ToString() ?? "HH:mm";
            style.Comment = txtComment.Text;
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            // The style is saved before DialogResult is set, so the caller reads updated
            // CellStyles once ShowDialog returns OK.
            SaveCurrentCellStyle();
            DialogResult = DialogResult.OK;
            Close();
        }

        #endregion
    }
}
