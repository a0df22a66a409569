/*
 * Builds a borderless modal dialog where the user picks a shape type, colour, line width, fill,
 * corner radius and triangle orientation, and sees a live preview of the choice. Every input
 * control's change handler only invalidates the preview panel, so the panel's Paint handler reads
 * the current values straight from the controls. The chosen values reach the public properties
 * only when the form closes with an OK result. The shape combo's item order (0 diamond, 1 ellipse,
 * 2 rounded rectangle, 3 triangle) is relied on by the visibility helpers, the paint switch and
 * the closing code.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelsaTor.Models;

namespace PelsaTor.Forms
{
    public class ShapeDialog : Form
    {
        private ComboBox cmbShapeType;
        private Button btnColor;
        private NumericUpDown numLineWidth;
        private CheckBox chkFilled;
        private NumericUpDown numCornerRadius;
        private ComboBox cmbTriangleOrientation;
        /// <summary>
        /// These two labels are kept as fields, unlike the other labels, because their visibility
        /// is switched together with their input controls.
        /// </summary>
        private Label lblCornerRadius;
        private Label lblTriangleOrientation;
        private Button btnOK;
        private Button btnCancel;
        private Panel previewPanel;

        /// <summary>
        /// Until an OK close these keep their initial values: Black, width 2, unfilled, radius 10
        /// and each enum's default value.
        /// </summary>
        public ShapeType SelectedShapeType { get; private set; }
        public Color ShapeColor { get; private set; } = Color.Black;
        public float LineWidth { get; private set; } = 2f;
        public bool Filled { get; private set; }
        public float CornerRadius { get; private set; } = 10f;
        public TriangleOrientation TriangleOrientation { get; private set; }

        public ShapeDialog()
        {
            // The shape combo's starting index is set before its change handler is attached, so
            // these calls set the first visibility of the optional rows.
            InitializeComponent();
            UpdateCornerRadiusVisibility();
            UpdateTriangleVisibility();
        }

        /// <summary>
        /// Lays out a single column of label and control rows starting at y 55, with controls at x
        /// 145 (20 + 120 + 5). Most rows are 40 pixels apart. A custom title bar replaces the
        /// removed window border: its close button calls Close without setting an OK result, and
        /// pressing the left mouse button on it passes a native message to the form's own handle so
        /// the window can be dragged. The OK and Cancel buttons carry their dialog results and are
        /// also the Accept and Cancel buttons. The Resize handler re-anchors them to the right and
        /// bottom edges.
        /// </summary>
        private void InitializeComponent()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(480, 520);
            this.MinimumSize = new Size(400, 480);
            this.BackColor = Color.FromArgb(156, 156, 156);

            var titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(70, 70, 70)
            };
            var lblTitle = new Label
            {
                Text = "Выбор фигуры",
                Location = new Point(10, 8),
                Size = new Size(200, 20),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            var btnClose = new Button
            {
                Text = "✖",
                Location = new Point(this.Width - 35, 5),
                Size = new Size(30, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 }
            };
            btnClose.Click += (s, e) => Close();
            titleBar.Controls.Add(lblTitle);
            titleBar.Controls.Add(btnClose);
            titleBar.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
            };

            int y = 55;
            int labelWidth = 120;
            int controlWidth = 200;
            int controlX = 20 + labelWidth + 5;

            var lblShape = new Label
            {
                Text = "Тип фигуры:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 25),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.White
            };
            cmbShapeType = new ComboBox
            {
                Location = new Point(controlX, y),
                Size = new Size(controlWidth, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White
            };
            cmbShapeType.Items.AddRange(new[] { "Ромб", "Эллипс", "Закругленный прямоугольник", "Треугольник" });
            cmbShapeType.SelectedIndex = 0;
            cmbShapeType.SelectedIndexChanged += (s, e) =>
            {
                UpdateCornerRadiusVisibility();
                UpdateTriangleVisibility();
                previewPanel.Invalidate();
            };
            y += 40;

            var lblColor = new Label
            {
                Text = "Цвет:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 25),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.White
            };
            btnColor = new Button
            {
                Text = "Выбрать...",
                Location = new Point(controlX, y),
                Size = new Size(100, 25),
                BackColor = ShapeColor,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 }
            };
            btnColor.Click += (s, e) =>
            {
                using (var cdlg = new CustomColorDialog(btnColor.BackColor))
                {
                    if (cdlg.ShowDialog() == DialogResult.OK)
                    {
                        btnColor.BackColor = cdlg.SelectedColor;
                        previewPanel.Invalidate();
                    }
                }
            };
            y += 40;

            var lblLineWidth = new Label
            {
                Text = "Толщина линии:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 25),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.White
            };
            numLineWidth = new NumericUpDown
            {
                Location = new Point(controlX, y),
                Size = new Size(80, 25),
                Minimum = 1,
                Maximum = 20,
                Value = 2,
                DecimalPlaces = 1,
                Increment = 0.5m,
                BackColor = Color.White
            };
            numLineWidth.ValueChanged += (s, e) => previewPanel.Invalidate();
            y += 40;

            chkFilled = new CheckBox
            {
                Text = "Заливка цветом",
                Location = new Point(controlX, y),
                Size = new Size(150, 25),
                Checked = false,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            chkFilled.CheckedChanged += (s, e) => previewPanel.Invalidate();
            y += 40;

            lblCornerRadius = new Label
            {
                Text = "Радиус скругления:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 25),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.White,
                Visible = false
            };
            numCornerRadius = new NumericUpDown
            {
                Location = new Point(controlX, y),
                Size = new Size(80, 25),
                Minimum = 1,
                Maximum = 60,
                Value = 10,
                DecimalPlaces = 1,
                BackColor = Color.White,
                Visible = false
            };
            numCornerRadius.ValueChanged += (s, e) => previewPanel.Invalidate();
            y += 40;

            lblTriangleOrientation = new Label
            {
                Text = "Вершина:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 25),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.White,
                Visible = false
            };
            cmbTriangleOrientation = new ComboBox
            {
                Location = new Point(controlX, y),
                Size = new Size(controlWidth, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White,
                Visible = false
            };
            cmbTriangleOrientation.Items.AddRange(new[] { "Сверху", "Снизу", "Слева", "Справа" });
            cmbTriangleOrientation.SelectedIndex = 0;
            cmbTriangleOrientation.SelectedIndexChanged += (s, e) => previewPanel.Invalidate();
            y += 50;

            var lblPreview = new Label
            {
                Text = "Предпросмотр:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 25),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.White
            };
            previewPanel = new Panel
            {
                Location = new Point(controlX, y),
                Size = new Size(200, 100),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };
            previewPanel.Paint += PreviewPanel_Paint;
            y += 110;

            btnOK = new Button
            {
                Text = "Вставить",
                Location = new Point(this.Width - 190, y),
                Size = new Size(100, 35),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 },
                DialogResult = DialogResult.OK
            };
            btnCancel = new Button
            {
                Text = "Отмена",
                Location = new Point(this.Width - 90, y),
                Size = new Size(90, 35),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(70, 70, 70),
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 },
                DialogResult = DialogResult.Cancel
            };

            this.Controls.Add(titleBar);
            this.Controls.AddRange(new Control[] {
                lblShape, cmbShapeType, lblColor, btnColor, lblLineWidth, numLineWidth,
                chkFilled, lblCornerRadius, numCornerRadius, lblTriangleOrientation, cmbTriangleOrientation,
                lblPreview, previewPanel, btnOK, btnCancel
            });

            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;

            this.Resize += (s, e) =>
            {
                btnClose.Location = new Point(this.Width - 35, 5);
                btnOK.Location = new Point(this.Width - 250, this.ClientSize.Height - 60);
                btnCancel.Location = new Point(this.Width - 140, this.ClientSize.Height - 60);
            };
        }

        /// <summary>
        /// Index 2 is the rounded rectangle, the only shape that shows the radius row.
        /// </summary>
        private void UpdateCornerRadiusVisibility()
        {
            bool isRounded = cmbShapeType.SelectedIndex == 2;
            lblCornerRadius.Visible = isRounded;
            numCornerRadius.Visible = isRounded;
        }

        /// <summary>
        /// Index 3 is the triangle, the only shape that shows the orientation row.
        /// </summary>
        private void UpdateTriangleVisibility()
        {
            bool isTriangle = cmbShapeType.SelectedIndex == 3;
            lblTriangleOrientation.Visible = isTriangle;
            cmbTriangleOrientation.Visible = isTriangle;
        }

        /// <summary>
        /// Draws from the live control values rather than the result properties, because those are
        /// filled only when the form closes with OK.
        /// </summary>
        private void PreviewPanel_Paint(object sender, PaintEventArgs e)
        {
            if (!(sender is Panel panel))
                return;

            e.Graphics.Clear(Color.White);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Leaves a 10-pixel margin inside the 200 by 100 preview panel.
            Rectangle preview = new Rectangle(10, 10, 180, 80);
            Color color = btnColor.BackColor;
            float lineWidth = (float)numLineWidth.Value;
            bool filled = chkFilled.Checked;
            float cornerRadius = (float)numCornerRadius.Value;

            using (Pen pen = new Pen(color, lineWidth))
            {
                switch (cmbShapeType.SelectedIndex)
                {
                    case 0:
                        // The vertices are the midpoints of the four edges: (100,10), (190,50),
                        // (100,90) and (10,50).
                        Point[] diamond = new Point[]
                        {
                            new Point(preview.X + preview.Width / 2, preview.Y),
                            new Point(preview.X + preview.Width, preview.Y + preview.Height / 2),
                            new Point(preview.X + preview.Width / 2, preview.Y + preview.Height),
                            new Point(preview.X, preview.Y + preview.Height / 2)
                        };
                        if (filled)
                        {
                            // The fill uses alpha 100 out of 255 and is painted before the
                            // outline, so the full-strength outline stays on top.
                            using (Brush brush = new SolidBrush(Color.FromArgb(100, color)))
                            {
                                e.Graphics.FillPolygon(brush, diamond);
                            }
                        }
                        e.Graphics.DrawPolygon(pen, diamond);
                        break;
                    case 1:
                        if (filled)
                        {
                            using (Brush brush = new SolidBrush(Color.FromArgb(100, color)))
                            {
                                e.Graphics.FillEllipse(brush, preview);
                            }
                        }
                        e.Graphics.DrawEllipse(pen, preview);
                        break;
                    case 2:
                        float cr = cornerRadius;
                        // The integer division happens before the conversion, so min(180, 80) / 2
                        // gives 40. A radius of 60 is clamped to 40.
                        float maxR = Math.Min(preview.Width, preview.Height) / 2;
                        if (cr > maxR) cr = maxR;
                        if (cr < 1) cr = 1;
                        using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                        {
                            // Each call treats cr as both the width and the height of a corner's
                            // bounding box. The four 90-degree arcs run clockwise from the
                            // top-left corner, and CloseFigure adds the straight edge from the
                            // last arc back to the first.
                            path.AddArc(preview.X, preview.Y, cr, cr, 180, 90);
                            path.AddArc(preview.Right - cr, preview.Y, cr, cr, 270, 90);
                            path.AddArc(preview.Right - cr, preview.Bottom - cr, cr, cr, 0, 90);
                            path.AddArc(preview.X, preview.Bottom - cr, cr, cr, 90, 90);
                            path.CloseFigure();
                            if (filled)
                            {
                                using (Brush brush = new SolidBrush(Color.FromArgb(100, color)))
                                {
                                    e.Graphics.FillPath(brush, path);
                                }
                            }
                            e.Graphics.DrawPath(pen, path);
                        }
                        break;
                    case 3:
                        TriangleOrientation orientation;
                        // Uses the same index order as the orientation combo. An index of -1 falls
                        // back to Top.
                        switch (cmbTriangleOrientation.SelectedIndex)
                        {
                            case 0: orientation = TriangleOrientation.Top; break;
                            case 1: orientation = TriangleOrientation.Bottom; break;
                            case 2: orientation = TriangleOrientation.Left; break;
                            case 3: orientation = TriangleOrientation.Right; break;
                            default: orientation = TriangleOrientation.Top; break;
                        }
                        Point[] triangle = GetPreviewTrianglePoints(preview, orientation);
                        if (filled)
                        {
                            using (Brush brush = new SolidBrush(Color.FromArgb(100, color)))
                            {
                                e.Graphics.FillPolygon(brush, triangle);
                            }
                        }
                        e.Graphics.DrawPolygon(pen, triangle);
                        break;
                }
            }
        }

        /// <summary>
        /// Puts the apex at the midpoint of the named edge and the base along the opposite edge.
        /// For example, Top with the preview rectangle gives (100,10), (190,90) and (10,90). Any
        /// other enum value returns an empty array.
        /// </summary>
        private Point[] GetPreviewTrianglePoints(Rectangle rect, TriangleOrientation orientation)
        {
            int centerX = rect.X + rect.Width / 2;
            int centerY = rect.Y + rect.Height / 2;
            switch (orientation)
            {
                case TriangleOrientation.Top:
                    return new Point[] {
                        new Point(centerX, rect.Y),
                        new Point(rect.X + rect.Width, rect.Y + rect.Height),
                        new Point(rect.X, rect.Y + rect.Height)
                    };
                case TriangleOrientation.Bottom:
                    return new Point[] {
                        new Point(centerX, rect.Y + rect.Height),
                        new Point(rect.X, rect.Y),
                        new Point(rect.X + rect.Width, rect.Y)
                    };
                case TriangleOrientation.Left:
                    return new Point[] {
                        new Point(rect.X, centerY),
                        new Point(rect.X + rect.Width, rect.Y),
                        new Point(rect.X + rect.Width, rect.Y + rect.Height)
                    };
                case TriangleOrientation.Right:
                    return new Point[] {
                        new Point(rect.X + rect.Width, centerY),
                        new Point(rect.X, rect.Y),
                        new Point(rect.X, rect.Y + rect.Height)
                    };
                default:
                    return new Point[0];
            }
        }

        /// <summary>
        /// This native import and SendMessage below are used only by the title bar's drag handler.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Copies the control values into the public properties only when the close carries an OK
        /// result. Any other close, including the title-bar button, leaves the properties
        /// unchanged. The values are set before the base call raises FormClosing, so its handlers
        /// see them.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (this.DialogResult == DialogResult.OK)
            {
                switch (cmbShapeType.SelectedIndex)
                {
                    case 0: SelectedShapeType = ShapeType.Diamond; break;
                    case 1: SelectedShapeType = ShapeType.Ellipse; break;
                    case 2: SelectedShapeType = ShapeType.RoundedRectangle; break;
                    case 3: SelectedShapeType = ShapeType.Triangle; break;
                }

                // The orientation is stored only when the triangle was chosen, because its combo
                // is visible only for index 3. Otherwise the property keeps its earlier value.
                if (cmbTriangleOrientation.Visible)
                {
                    switch (cmbTriangleOrientation.SelectedIndex)
                    {
                        case 0: TriangleOrientation = TriangleOrientation.Top; break;
                        case 1: TriangleOrientation = TriangleOrientation.Bottom; break;
                        case 2: TriangleOrientation = TriangleOrientation.Left; break;
                        case 3: TriangleOrientation = TriangleOrientation.Right; break;
                    }
                }

                ShapeColor = btnColor.BackColor;
                LineWidth = (float)numLineWidth.Value;
                Filled = chkFilled.Checked;
                // The radius is copied whatever shape was picked.
                CornerRadius = (float)numCornerRadius.Value;
            }
            base.OnFormClosing(e);
        }
    }
}
