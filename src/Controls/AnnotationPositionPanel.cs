/*
 * Provides a side panel for moving and resizing one annotation in the current PDF view.
 * SetSelectableList binds the items to the list. Picking one stores it, asks the viewer to select
 * it by Id, and copies its Bounds into the spinners. Apply builds a rectangle from the four
 * spinners, and the arrows shift the stored Bounds by the step. Both paths write Bounds, call
 * ApplyBounds with the same rectangle and re-render the current page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Drawing = System.Drawing;
using PelsaTor.Forms;      
using PelsaTor.Models;     

namespace PelsaTor.Controls
{
    public class AnnotationPositionPanel : Panel
    {
        private MainForm _mainForm;
        /// <summary>
        /// Read again from the main form on each use, so the panel follows whichever viewer is
        /// current; it can be null, hence the null-conditional calls.
        /// </summary>
        private PdfViewer viewer => _mainForm.CurrentPdfViewer;

        private NumericUpDown numX, numY, numWidth, numHeight, numStep;
        private Button btnUp, btnDown, btnLeft, btnRight, btnApply;
        private ListBox listAnnotations;
        private Label lblType;
        /// <summary>
        /// Null until a list entry is chosen; every editing handler returns early while it is null.
        /// </summary>
        private ISelectable _selectedSelectable;

        public AnnotationPositionPanel(MainForm mainForm)
        {
            _mainForm = mainForm;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Padding = new Padding(10);
            this.AutoScroll = true;

            int y = 10;

            var lblHeader = new Label
            {
                Text = "ПОЗИЦИЯ АННОТАЦИИ",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(260, 25),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblHeader); y += 35;

            lblType = new Label
            {
                Text = "Тип: —",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(260, 20),
                Font = new Font("Segoe UI", 11, FontStyle.Bold)
            };
            this.Controls.Add(lblType); y += 25;

            var gbList = new GroupBox
            {
                Text = "Выберите аннотацию",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 180),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            listAnnotations = new ListBox
            {
                Location = new Point(10, 20),
                Size = new Size(260, 160),
                BackColor = Color.White,
                FormattingEnabled = true
            };
            listAnnotations.SelectedIndexChanged += ListAnnotations_SelectedIndexChanged;
            // Each entry is named by its annotation type, as the type label names the selected one.
            listAnnotations.Format += (s, e) => e.Value = GetAnnotationTypeName(((ISelectable)e.ListItem).TypeHint);
            gbList.Controls.Add(listAnnotations);
            this.Controls.Add(gbList); y += 190;

            var gbCoords = new GroupBox
            {
                Text = "Координаты",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 60),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            AddLabeledNumeric(gbCoords, "X:", out numX, 25, xOff: 10);
            AddLabeledNumeric(gbCoords, "Y:", out numY, 25, xOff: 150);
            numX.Minimum = -10000;
            numY.Minimum = -10000;
            this.Controls.Add(gbCoords); y += 70;

            var gbSize = new GroupBox
            {
                Text = "Размер",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 60),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            AddLabeledNumeric(gbSize, "W:", out numWidth, 25, xOff: 10);
            AddLabeledNumeric(gbSize, "H:", out numHeight, 25, xOff: 150);
            this.Controls.Add(gbSize); y += 70;

            btnApply = new Button
            {
                Text = "Применить - Координаты | Размер ",
                Location = new Point(10, y),
                Size = new Size(280, 30),
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            btnApply.Click += BtnApply_Click;
            this.Controls.Add(btnApply);
            y += 40;

            var gbArrows = new GroupBox
            {
                Text = "Перемещение по шагам",
                ForeColor = Color.White,
                Location = new Point(10, y),
                Size = new Size(280, 150),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            var lblStepHeader = new Label
            {
                Text = "Установите шаг:",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, 22),
                Size = new Size(160, 25),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            gbArrows.Controls.Add(lblStepHeader);

            numStep = new NumericUpDown
            {
                Location = new Point(170, 22),
                Size = new Size(80, 25),
                Minimum = 1,
                Maximum = 100,
                Value = 5,
                BackColor = Color.White
            };
            gbArrows.Controls.Add(numStep);

            var imgUp = Properties.Resources.arrow_up;
            var imgDown = Properties.Resources.arrow_down;
            var imgLeft = Properties.Resources.arrow_left;
            var imgRight = Properties.Resources.arrow_right;

            int arrowSize = 40;

            btnUp = CreateArrowButton("up", imgUp, new Point(90, 60), arrowSize);
            btnDown = CreateArrowButton("down", imgDown, new Point(150, 100), arrowSize);
            btnLeft = CreateArrowButton("left", imgLeft, new Point(30, 80), arrowSize);
            btnRight = CreateArrowButton("right", imgRight, new Point(210, 80), arrowSize);

            gbArrows.Controls.Add(btnUp);
            gbArrows.Controls.Add(btnDown);
            gbArrows.Controls.Add(btnLeft);
            gbArrows.Controls.Add(btnRight);

            this.Controls.Add(gbArrows);
        }

        /// <summary>
        /// The spinner sits 35 pixels right of its label and has one decimal place and a 0–10000
        /// range; callers lower the minimum where negatives are needed, as for X and Y.
        /// </summary>
        private void AddLabeledNumeric(Control parent, string label,
            out NumericUpDown nud, int y, int xOff = 10)
        {
            var lbl = new Label
            {
                Text = label,
                ForeColor = Color.White,
                Location = new Point(xOff, y),
                Size = new Size(30, 25)
            };
            nud = new NumericUpDown
            {
                Location = new Point(xOff + 35, y),
                Size = new Size(80, 25),
                DecimalPlaces = 1,
                Maximum = 10000,
                BackColor = Color.White
            };
            parent.Controls.Add(lbl);
            parent.Controls.Add(nud);
        }

        /// <summary>
        /// ArrowClick switches on the direction word kept in Tag, so these strings must match its
        /// cases.
        /// </summary>
        private Button CreateArrowButton(string direction, Image icon,
            Drawing.Point location, int size)
        {
            var btn = new Button
            {
                Text = "",
                Image = icon,
                ImageAlign = Drawing.ContentAlignment.MiddleCenter,
                Location = location,
                Size = new Size(size, size),
                BackColor = Color.FromArgb(128, 128, 128),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                Tag = direction
            };
            btn.Click += ArrowClick;
            return btn;
        }

        private void ArrowClick(object sender, EventArgs e)
        {
            if (_selectedSelectable == null) return;
            float step = (float)numStep.Value;
            var btn = sender as Button;
            if (btn == null) return;
            string dir = btn.Tag as string;
            var bounds = _selectedSelectable.Bounds;

            // With step 5 and Y = 100, "up" gives Y = 95. A Tag outside the four cases leaves the
            // rectangle unchanged, but it is still applied and redrawn.
            switch (dir)
            {
                case "up": bounds.Y -= step; break;
                case "down": bounds.Y += step; break;
                case "left": bounds.X -= step; break;
                case "right": bounds.X += step; break;
            }
            // Bounds is written before UpdateValues, which reads it, so the spinners show the
            // moved position.
            _selectedSelectable.Bounds = bounds;
            _selectedSelectable.ApplyBounds(bounds);
            UpdateValues();
            viewer?.RenderCurrentPage();
        }

        private void ListAnnotations_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The pattern match ignores a null item, as when the list is cleared for rebinding,
            // and the previous selection stays.
            if (listAnnotations.SelectedItem is ISelectable item)
            {
                _selectedSelectable = item;
                viewer?.SelectItem(item.Id);
                UpdateValues();
            }
        }

        private void BtnApply_Click(object sender, EventArgs e)
        {
            if (_selectedSelectable == null) return;
            var newBounds = new RectangleF(
                (float)numX.Value, (float)numY.Value,
                (float)numWidth.Value, (float)numHeight.Value);
            _selectedSelectable.Bounds = newBounds;
            _selectedSelectable.ApplyBounds(newBounds);
            viewer?.RenderCurrentPage();
        }

        /// <summary>
        /// Assigning a value outside a spinner's range throws, so Bounds must stay within
        /// −10000–10000 for X and Y and 0–10000 for size.
        /// </summary>
        public void UpdateValues()
        {
            if (_selectedSelectable == null)
            {
                numX.Value = numY.Value = numWidth.Value = numHeight.Value = 0;
                lblType.Text = "Тип: —";
                return;
            }
            var r = _selectedSelectable.Bounds;
            numX.Value = (decimal)r.X;
            numY.Value = (decimal)r.Y;
            numWidth.Value = (decimal)r.Width;
            numHeight.Value = (decimal)r.Height;
            lblType.Text = "Тип: " + GetAnnotationTypeName(_selectedSelectable.TypeHint);
        }

        /// <summary>
        /// Types not listed here fall back to the enum member name.
        /// </summary>
        private string GetAnnotationTypeName(AnnotationType type)
        {
            switch (type)
            {
                case AnnotationType.Highlight: return "Выделение";
                case AnnotationType.Note: return "Заметка";
                case AnnotationType.Text: return "Текст";
                case AnnotationType.Underline: return "Подчёркивание";
                case AnnotationType.Line: return "Линия";
                case AnnotationType.Image: return "Изображение";
                case AnnotationType.Watermark: return "Водяной знак";
                case AnnotationType.Shape: return "Фигура";
                case AnnotationType.Formula: return "Формула";
                case AnnotationType.ChemFormula: return "Химическая формула";
                case AnnotationType.PenStroke: return "Карандаш";
                default: return type.ToString();
            }
        }

        /// <summary>
        /// Clearing DataSource first makes the list rebind even when the same list object is passed
        /// again; entry text comes from the Format handler.
        /// </summary>
        public void SetSelectableList(List<ISelectable> items)
        {
            listAnnotations.DataSource = null;
            listAnnotations.DisplayMember = null;
            listAnnotations.DataSource = items;
        }
    }
}
