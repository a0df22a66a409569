/*
 * The panel lets the user pick a shape kind, colour, line width, fill with opacity, and a corner
 * radius or triangle orientation. With these settings it either starts drawing a new shape on the
 * main form's current viewer or writes them back into an existing shape annotation. The chosen
 * colour and fill alpha are kept in fields that event handlers update. Line width, fill and corner
 * radius are read straight from their controls when Apply runs. EnterEditMode loads an annotation
 * and switches the buttons to edit mode. Apply, Delete (after Yes) and Reset then each call
 * ExitEditMode and raise EditCompleted so the owner can redraw.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelsaTor.Forms;
using PelsaTor.Models;

namespace PelsaTor.Controls
{
    public class ShapeSettingsPanel : Panel
    {
        /// <summary>
        /// Set once in the constructor, which rejects null; Apply asks it for the viewer that is
        /// current at click time.
        /// </summary>
        private MainForm _mainForm;

        // Контролы
        private ComboBox _cmbShapeType;
        /// <summary>
        /// Holds the preset buttons, whose Tag is their Color, plus the "other colour" button,
        /// which has no Tag; both highlight helpers loop over all of its children.
        /// </summary>
        private Panel _colorPanel;
        private NumericUpDown _numLineWidth;
        private CheckBox _chkFilled;
        private NumericUpDown _numCornerRadius;
        private ComboBox _cmbTriangleOrientation;
        private Button _btnApply;
        /// <summary>
        /// Set only through Viewer and used only by delete; if it was never set, the
        /// null-conditional call skips the removal.
        /// </summary>
        private PdfViewer _pdfViewer;

        // Параметры для редактирования существующей фигуры
        private Annotation _editingAnnotation;
        /// <summary>
        /// Apply takes the edit branch only when this flag is set and _editingAnnotation is
        /// non-null; ExitEditMode clears both together.
        /// </summary>
        private bool _isEditing = false;
        private Button _btnDelete;
        private Button _btnReset;

        // Событие, которое вызывается при завершении редактирования (для обновления отрисовки)
        public event EventHandler EditCompleted;

        // Параметры фигуры
        private Color _selectedColor = Color.Black;
        /// <summary>
        /// These three are only staging values inside EnterEditMode; Apply reads the controls
        /// directly, not these fields.
        /// </summary>
        private float _lineWidth = 2f;
        private bool _filled = false;
        private float _cornerRadius = 10f;
        private TriangleOrientation _triangleOrientation;
        /// <summary>
        /// Alpha on a 0–255 scale, derived from the percent box; for example 50% gives
        /// (int)(50/100*255) = (int)127.5 = 127. The default of 255 matches the box's initial 100%.
        /// </summary>
        private int _fillOpacity = 255;
        private NumericUpDown _numFillOpacity;

        /// <summary>
        /// The order here fixes the button positions: x = 5, 50, 95, 140, 185, with the "other
        /// colour" button at 230.
        /// </summary>
        private readonly Color[] _presetColors = new Color[]
        {
            Color.Black,
            Color.Red,
            Color.Blue,
            Color.Green,
            Color.Gold
        };

        public ShapeSettingsPanel(MainForm mainForm)
        {
            // Throws before any control is built, so every handler can rely on _mainForm being
            // set.
            _mainForm = mainForm ?? throw new ArgumentNullException(nameof(mainForm));
            InitializeComponent();
            // Runs after all controls exist, and with index 0 selected it hides both the radius
            // and orientation groups.
            UpdateControlsVisibility();
            
            // Выделяем первый (черный) цвет по умолчанию
            foreach (Control c in _colorPanel.Controls)
            {
                // The loop matches on Tag, so the untagged "other colour" button is skipped.
                if (c is Button b && b.Tag is Color col && col == Color.Black)
                {
                    HighlightSelectedColorButton(b);
                    break;
                }
            }
        }

        /// <summary>
        /// Write-only; the viewer given here is used only for deleting annotations, while Apply
        /// uses the main form's current viewer.
        /// </summary>
        public PdfViewer Viewer
        {
            set
            {
                _pdfViewer = value;
            }
        }

        /// <summary>
        /// Uses absolute layout driven by yPos. The radius and orientation groups share the same
        /// position, and UpdateControlsVisibility finds them by their exact titles, so renaming
        /// either title breaks the show/hide logic.
        /// </summary>
        private void InitializeComponent()
        {
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Padding = new Padding(10);
            this.AutoScroll = true;

            int yPos = 10;

            // Заголовок
            Label lblTitle = new Label
            {
                Text = "НАСТРОЙКИ ФИГУР",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, yPos),
                Size = new Size(260, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblTitle);
            yPos += 35;

            // Группа: Тип фигуры
            GroupBox gbShapeType = new GroupBox
            {
                Text = "Тип фигуры",
                ForeColor = Color.White,
                Location = new Point(10, yPos),
                Size = new Size(280, 60),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _cmbShapeType = new ComboBox
            {
                Location = new Point(10, 25),
                Size = new Size(200, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White
            };
            _cmbShapeType.Items.AddRange(new string[] {
                "Прямоугольник",
                "Эллипс",
                "Ромб",
                "Треугольник",
                "Скругленный прямоугольник"
            });
            _cmbShapeType.SelectedIndex = 0;
            _cmbShapeType.SelectedIndexChanged += (s, e) => UpdateControlsVisibility();
            gbShapeType.Controls.Add(_cmbShapeType);
            this.Controls.Add(gbShapeType);
            yPos += 70;

            // Группа: Цвет
            GroupBox gbColor = new GroupBox
            {
                Text = "Цвет фигуры",
                ForeColor = Color.White,
                Location = new Point(10, yPos),
                Size = new Size(280, 80),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _colorPanel = new Panel
            {
                Location = new Point(5, 25),
                Size = new Size(270, 40),
                BackColor = Color.Transparent
            };

            int xPos = 5;
            foreach (Color color in _presetColors)
            {
                Button btn = CreateColorButton(color, xPos);
                _colorPanel.Controls.Add(btn);
                xPos += 45;
            }

            // Кнопка "Другой цвет"
            Button btnOtherColor = new Button
            {
                Location = new Point(xPos, 0),
                Size = new Size(40, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 60, 60),
                FlatAppearance = { BorderSize = 1, BorderColor = Color.White }
            };
            try
            {
                var palette = Properties.Resources.Palette;
                if (palette != null)
                {
                    btnOtherColor.Image = palette;
                    btnOtherColor.ImageAlign = ContentAlignment.MiddleCenter;
                }
                else
                {
                    btnOtherColor.Text = "...";
                }
            }
            catch
            {
                btnOtherColor.Text = "...";
            }
            btnOtherColor.Click += BtnOtherColor_Click;
            _colorPanel.Controls.Add(btnOtherColor);

            gbColor.Controls.Add(_colorPanel);
            this.Controls.Add(gbColor);
            yPos += 90;

            // Группа: Толщина линии
            GroupBox gbLineWidth = new GroupBox
            {
                Text = "Толщина линии (px)",
                ForeColor = Color.White,
                Location = new Point(10, yPos),
                Size = new Size(280, 70),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _numLineWidth = new NumericUpDown
            {
                Location = new Point(10, 25),
                Size = new Size(60, 25),
                Minimum = 1,
                Maximum = 20,
                Value = 2,
                Increment = 1,
                BackColor = Color.White
            };

            gbLineWidth.Controls.Add(_numLineWidth);
            this.Controls.Add(gbLineWidth);
            yPos += 80;

            // Группа: Заливка
            GroupBox gbFill = new GroupBox
            {
                Text = "Заливка",
                ForeColor = Color.White,
                Location = new Point(10, yPos),
                Size = new Size(280, 90),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _chkFilled = new CheckBox
            {
                Text = "Заливать фигуру",
                Location = new Point(10, 25),
                AutoSize = true,
                ForeColor = Color.White
            };
            gbFill.Controls.Add(_chkFilled);

            // Непрозрачность заливки (0-100%)
            Label lblFillOpacity = new Label
            {
                Text = "Непрозрачность заливки (%):",
                ForeColor = Color.White,
                Location = new Point(10, 50),
                Size = new Size(180, 25)
            };
            NumericUpDown numFillOpacity = new NumericUpDown
            {
                Location = new Point(200, 50),
                Size = new Size(70, 25),
                Minimum = 0,
                Maximum = 100,
                Value = 100,
                Increment = 5,
                BackColor = Color.White
            };
            gbFill.Controls.Add(lblFillOpacity);
            gbFill.Controls.Add(numFillOpacity);
            _numFillOpacity = numFillOpacity;
            numFillOpacity.ValueChanged += (s, e) => { _fillOpacity = (int)(numFillOpacity.Value / 100 * 255); };
            this.Controls.Add(gbFill);
            yPos += 100;

            // Кнопка "Применить"
            _btnApply = new Button
            {
                Text = "Применить и рисовать фигуру",
                Location = new Point(10, yPos),
                Size = new Size(280, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            _btnApply.Click += BtnApply_Click;
            this.Controls.Add(_btnApply);
            yPos += 40;

            // Кнопка "Удалить" (для режима редактирования)
            _btnDelete = new Button
            {
                Text = "Удалить",
                Location = new Point(10, yPos),
                Size = new Size(135, 30),
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Visible = false
            };
            _btnDelete.Click += BtnDelete_Click;
            this.Controls.Add(_btnDelete);

            // Кнопка "Сброс" (для режима редактирования)
            _btnReset = new Button
            {
                Text = "Сброс",
                Location = new Point(155, yPos),
                Size = new Size(135, 30),
                BackColor = Color.FromArgb(80, 80, 80),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Visible = false
            };
            _btnReset.Click += BtnReset_Click;
            this.Controls.Add(_btnReset);
            yPos += 45;

            // Группа: Радиус скругления (показывается только для скругленного прямоугольника)
            GroupBox gbCornerRadius = new GroupBox
            {
                Text = "Радиус скругления (px)",
                ForeColor = Color.White,
                Location = new Point(10, yPos),
                Size = new Size(280, 65),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _numCornerRadius = new NumericUpDown
            {
                Location = new Point(10, 25),
                Size = new Size(60, 25),
                Minimum = 0,
                Maximum = 50,
                Value = 10,
                Increment = 1,
                BackColor = Color.White
            };

            gbCornerRadius.Controls.Add(_numCornerRadius);
            this.Controls.Add(gbCornerRadius);

            // Группа: Ориентация треугольника (показывается только для треугольника, на месте радиуса скругления)
            GroupBox gbTriangleOrientation = new GroupBox
            {
                Text = "Ориентация треугольника",
                ForeColor = Color.White,
                Location = new Point(10, yPos),
                Size = new Size(280, 65),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            _cmbTriangleOrientation = new ComboBox
            {
                Location = new Point(10, 25),
                Size = new Size(150, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White
            };
            _cmbTriangleOrientation.Items.AddRange(new string[] {
                "Вершина вверх",
                "Вершина вниз",
                "Вершина влево",
                "Вершина вправо"
            });
            _cmbTriangleOrientation.SelectedIndex = 0;
            gbTriangleOrientation.Controls.Add(_cmbTriangleOrientation);
            this.Controls.Add(gbTriangleOrientation);
        }

        /// <summary>
        /// The click handler captures both this color and this btn, so each button sets its own
        /// colour and highlights itself.
        /// </summary>
        private Button CreateColorButton(Color color, int x)
        {
            Button btn = new Button
            {
                Location = new Point(x, 0),
                Size = new Size(40, 40),
                BackColor = color,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.White },
                Tag = color
            };

            btn.Click += (s, e) =>
            {
                _selectedColor = color;
                HighlightSelectedColorButton(btn);
            };

            return btn;
        }



        /// <summary>
        /// Resets every button in the colour panel to a 1px white border, then marks the given one
        /// with 2px red; passing null leaves all of them plain.
        /// </summary>
        private void HighlightSelectedColorButton(Button selectedBtn)
        {
            foreach (Control c in _colorPanel.Controls)
            {
                if (c is Button b)
                {
                    b.FlatAppearance.BorderSize = 1;
                    b.FlatAppearance.BorderColor = Color.White;
                }
            }
            
            if (selectedBtn != null)
            {
                selectedBtn.FlatAppearance.BorderSize = 2;
                selectedBtn.FlatAppearance.BorderColor = Color.Red;
            }
        }

        /// <summary>
        /// On OK, the clicked button itself is repainted with the custom colour, so it shows the
        /// last custom pick; its Tag stays unset, so HighlightSelectedColorByColor never matches
        /// it.
        /// </summary>
        private void BtnOtherColor_Click(object sender, EventArgs e)
        {
            using (var colorDialog = new CustomColorDialog(_selectedColor))
            {
                if (colorDialog.ShowDialog() == DialogResult.OK)
                {
                    _selectedColor = colorDialog.SelectedColor;
                    if (sender is Button clickedBtn)
                    {
                        clickedBtn.BackColor = _selectedColor;
                        HighlightSelectedColorButton(clickedBtn);
                    }
                }
            }
        }

        /// <summary>
        /// Indexes 3 and 4 follow the item order in _cmbShapeType, where 3 is the triangle and 4
        /// the rounded rectangle; any other choice hides both groups.
        /// </summary>
        private void UpdateControlsVisibility()
        {
            bool isRoundedRect = _cmbShapeType.SelectedIndex == 4;
            bool isTriangle = _cmbShapeType.SelectedIndex == 3;

            // Показываем/скрываем настройки скругления и ориентации треугольника
            foreach (Control c in this.Controls)
            {
            if (c is GroupBox gb)
            {
                if (gb.Text == "Радиус скругления (px)")
                    gb.Visible = isRoundedRect;
                else if (gb.Text == "Ориентация треугольника")
                    gb.Visible = isTriangle;
            }
            }
        }

        /// <summary>
        /// Both branches need a document open in the main form, otherwise an error box is shown and
        /// nothing changes.
        /// </summary>
        private void BtnApply_Click(object sender, EventArgs e)
        {
            PdfViewer currentViewer = _mainForm.CurrentPdfViewer;
            if (currentViewer == null)
            {
                CustomMessageBox.Show("Нет открытого документа.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (_isEditing && _editingAnnotation != null)
            {
                // Режим редактирования существующей фигуры
                _editingAnnotation.Color = _selectedColor;
                _editingAnnotation.LineWidth = (float)_numLineWidth.Value;
                _editingAnnotation.IsFilled = _chkFilled.Checked;
                _editingAnnotation.FillOpacity = _fillOpacity;
                _editingAnnotation.CornerRadius = (float)_numCornerRadius.Value;
                
                // Index 0, the plain rectangle, is stored as RoundedRectangle with radius 0,
                // overriding the value set above. EnterEditMode reverses this by checking radius >
                // 0, so a rounded rectangle saved with radius 0 reloads as a plain rectangle.
                switch (_cmbShapeType.SelectedIndex)
                {
                    case 0:
                        _editingAnnotation.ShapeType = ShapeType.RoundedRectangle;
                        _editingAnnotation.CornerRadius = 0f;
                        break;
                    case 1:
                        _editingAnnotation.ShapeType = ShapeType.Ellipse;
                        break;
                    case 2:
                        _editingAnnotation.ShapeType = ShapeType.Diamond;
                        break;
                    case 3:
                        _editingAnnotation.ShapeType = ShapeType.Triangle;
                        break;
                    case 4:
                        _editingAnnotation.ShapeType = ShapeType.RoundedRectangle;
                        break;
                }
                
                // Orientation is written only for triangles; other shapes keep whatever
                // orientation they already had.
                if (_editingAnnotation.ShapeType == ShapeType.Triangle)
                {
                    switch (_cmbTriangleOrientation.SelectedIndex)
                    {
                        case 0: _editingAnnotation.TriangleOrientation = TriangleOrientation.Top; break;
                        case 1: _editingAnnotation.TriangleOrientation = TriangleOrientation.Bottom; break;
                        case 2: _editingAnnotation.TriangleOrientation = TriangleOrientation.Left; break;
                        case 3: _editingAnnotation.TriangleOrientation = TriangleOrientation.Right; break;
                    }
                }
                
                // Marks the document modified, saves and redraws while the annotation is still
                // being edited; ExitEditMode then drops the reference.
                currentViewer.SetModified(true);
                currentViewer.SaveAnnotations();
                currentViewer.RenderCurrentPage();
                
                // Выходим из режима редактирования и сообщаем о его завершении
                ExitEditMode();
                EditCompleted?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // Режим создания новой фигуры
                ShapeType shapeType;
                float cornerRadius = (float)_numCornerRadius.Value;
                
                // The same index mapping as in edit mode, plus a default so shapeType is always
                // assigned before use.
                switch (_cmbShapeType.SelectedIndex)
                {
                    case 0:
                        shapeType = ShapeType.RoundedRectangle;
                        cornerRadius = 0f;
                        break;
                    case 1:
                        shapeType = ShapeType.Ellipse;
                        break;
                    case 2:
                        shapeType = ShapeType.Diamond;
                        break;
                    case 3:
                        shapeType = ShapeType.Triangle;
                        break;
                    case 4:
                        shapeType = ShapeType.RoundedRectangle;
                        break;
                    default:
                        shapeType = ShapeType.RoundedRectangle;
                        break;
                }

                // Non-triangle shapes are passed Top.
                TriangleOrientation triOrientation = TriangleOrientation.Top;
                if (shapeType == ShapeType.Triangle)
                {
                    switch (_cmbTriangleOrientation.SelectedIndex)
                    {
                        case 0: triOrientation = TriangleOrientation.Top; break;
                        case 1: triOrientation = TriangleOrientation.Bottom; break;
                        case 2: triOrientation = TriangleOrientation.Left; break;
                        case 3: triOrientation = TriangleOrientation.Right; break;
                    }
                }

                // Hands all settings to the viewer, which then handles the drawing; this panel
                // keeps no record of the new shape.
                currentViewer.ActivateShapeMode(
                    shapeType,
                    _selectedColor,
                    (float)_numLineWidth.Value,
                    _chkFilled.Checked,
                    cornerRadius,
                    triOrientation,
                    _fillOpacity
                );
            }
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            // Does nothing outside edit mode.
            if (_editingAnnotation == null) return;

            var result = CustomMessageBox.Show(
                "Вы уверены, что хотите удалить эту фигуру?",
                "Подтверждение удаления",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning
            );

            // On No, edit mode stays active with the annotation still loaded.
            if (result == DialogResult.Yes)
            {
                // Удаляем фигуру из просмотрщика
                _pdfViewer?.RemoveAnnotationFromHistory(_editingAnnotation);
                
                // Выходим из режима редактирования
                ExitEditMode();
                
                // Перерисовываем страницу
                EditCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The annotation is left as it was; the controls keep the values loaded from it.
        /// </summary>
        private void BtnReset_Click(object sender, EventArgs e)
        {
            // Выходим из режима редактирования без изменений
            ExitEditMode();
            EditCompleted?.Invoke(this, EventArgs.Empty);
        }

        // Метод для входа в режим редактирования фигуры
        public void EnterEditMode(Annotation annotation)
        {
            // Anything that is not a shape annotation is ignored, and the panel stays in its
            // current mode.
            if (annotation == null || annotation.Type != AnnotationType.Shape)
                return;

            _isEditing = true;
            _editingAnnotation = annotation;
            
            // Заполняем контролы текущими параметрами фигуры
            _selectedColor = annotation.Color;
            _lineWidth = annotation.LineWidth;
            _filled = annotation.IsFilled;
            // Converts alpha to percent and clamps it; for example, 128 gives round(50.196) = 50.
            // Setting Value fires ValueChanged, which sets _fillOpacity to 127, so the next line
            // puts back the exact stored 128.
            _numFillOpacity.Value = Math.Max(0m, Math.Min(100m, (decimal)Math.Round(annotation.FillOpacity * 100.0 / 255)));
            _fillOpacity = annotation.FillOpacity;
            _cornerRadius = annotation.CornerRadius;
            _triangleOrientation = annotation.TriangleOrientation;

            // Обновляем UI
            _numLineWidth.Value = (decimal)_lineWidth;
            _chkFilled.Checked = _filled;
            // NumericUpDown throws if the value is outside its range, so line width must be 1–20
            // and corner radius 0–50 here.
            _numCornerRadius.Value = (decimal)_cornerRadius;
            
            // Выбираем тип фигуры
            switch (annotation.ShapeType)
            {
                case Models.ShapeType.RoundedRectangle:
                    // A rounded rectangle with zero radius maps back to the plain "Прямоугольник"
                    // item.
                    _cmbShapeType.SelectedIndex = annotation.CornerRadius > 0 ? 4 : 0;
                    break;
                case Models.ShapeType.Ellipse:
                    _cmbShapeType.SelectedIndex = 1;
                    break;
                case Models.ShapeType.Diamond:
                    _cmbShapeType.SelectedIndex = 2;
                    break;
                case Models.ShapeType.Triangle:
                    _cmbShapeType.SelectedIndex = 3;
                    break;
                default:
                    _cmbShapeType.SelectedIndex = 0;
                    break;
            }
            
            // The orientation box is filled for every shape, so switching a shape to a triangle
            // starts from its stored orientation.
            switch (annotation.TriangleOrientation)
            {
                case Models.TriangleOrientation.Top: 
                    _cmbTriangleOrientation.SelectedIndex = 0; 
                    break;
                case Models.TriangleOrientation.Bottom: 
                    _cmbTriangleOrientation.SelectedIndex = 1; 
                    break;
                case Models.TriangleOrientation.Left: 
                    _cmbTriangleOrientation.SelectedIndex = 2; 
                    break;
                case Models.TriangleOrientation.Right: 
                    _cmbTriangleOrientation.SelectedIndex = 3; 
                    break;
            }

            // Runs after the combo boxes are set, so the highlight and the group visibility match
            // the loaded shape.
            HighlightSelectedColorByColor(_selectedColor);
            UpdateControlsVisibility();
            
            _btnApply.Text = "Применить изменения";
            _btnDelete.Visible = true;
            _btnReset.Visible = true;
        }

        /// <summary>
        /// When no preset matches, only the border widths go back to 1, and the border colours are
        /// left unchanged.
        /// </summary>
        private void HighlightSelectedColorByColor(Color color)
        {
            foreach (Control c in _colorPanel.Controls)
            {
                if (c is Button b && b.Tag is Color btnColor && btnColor == color)
                {
                    HighlightSelectedColorButton(b);
                    return;
                }
            }
            // Если цвет не найден в палитре, сбрасываем толщину рамок
            foreach (Control c in _colorPanel.Controls)
            {
                if (c is Button b)
                {
                    b.FlatAppearance.BorderSize = 1;
                }
            }
        }

        /// <summary>
        /// Only restores the button state and clears the edit target; the controls keep their
        /// current values for the next shape.
        /// </summary>
        private void ExitEditMode()
        {
            _isEditing = false;
            _editingAnnotation = null;
            _btnDelete.Visible = false;
            _btnReset.Visible = false;
            _btnApply.Text = "Применить и рисовать фигуру";
        }
    }
}
