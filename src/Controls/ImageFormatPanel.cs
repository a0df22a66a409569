/*
 * A docked WinForms side panel that drives a PdfViewer so the user can place a page inside an A4
 * frame and then crop it. The constructor builds every control top to bottom and wires its
 * handler, but nothing reaches a viewer until SetPdfViewer supplies one, and the handlers guard
 * against a null viewer. A slider percent becomes viewer zoom when multiplied by ZOOM_BASE.
 * UpdateZoomSlider reads the viewer's zoom back into the slider and raises the slider's lower
 * bound to the value from CalculateMinZoomPercent. The Format button's caption serves as the
 * record of whether the frame is shown, and the Apply button is enabled only while that caption is
 * the hide text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using PelsaTor.Forms;

namespace PelsaTor.Controls
{
    public class ImageFormatPanel : Panel
    {
        private Forms.MainForm _mainForm;

        // Связь с просмотрщиком PDF — передаем через параметр метода
        private PdfViewer _pdfViewer;

        // Масштаб задаётся относительно базового масштаба.
        private TrackBar _zoomTrack;
        private Label _zoomLabel;
        /// <summary>
        /// Set to true around programmatic writes to slider values, so that the zoom slider's
        /// ValueChanged handler returns without pushing the same zoom back to the viewer. Only the
        /// zoom slider's handler checks this flag.
        /// </summary>
        private bool _updatingZoom = false;
        /// <summary>
        /// Converts a slider percent to viewer zoom and back: 100 becomes 1.4, 50 becomes 0.7, and
        /// a viewer zoom of 2.1 divided by this value reads back as 150.
        /// </summary>
        private const float ZOOM_BASE = 0.014f;

        // Кнопка формата и ориентация страницы
        private Button _btnFormat;
        private RadioButton _rbPortrait;
        private RadioButton _rbLandscape;

        // Кнопка сформатировать
        private Button _btnApply;
        private Button _btnReset;

        private Label _lblHint;
        /// <summary>
        /// Holds the A4 frame scale as a percent from 50 to 120; the viewer's A4FrameScale is this
        /// value divided by 100.
        /// </summary>
        private TrackBar _frameScaleTrack;

        public event EventHandler CloseRequested;

        public ImageFormatPanel(Forms.MainForm mainForm)
        {
            _mainForm = mainForm;
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.Padding = new Padding(10);
            this.AutoScroll = true;

            // Running vertical offset. Each block is placed at y, and then y grows by the block's
            // height plus a gap, so the groups stack without overlapping.
            int y = 10;

            // Заголовок
            Label title = new Label
            {
                Text = "ФОРМАТ",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(280, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(title);
            y += 30;

            // Hint
            _lblHint = new Label
            {
                Text = "Настройте масштаб и положение листа в кадре, затем нажмите «Формат», чтобы показать рамку A4.",
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 8, FontStyle.Italic),
                Location = new Point(10, y),
                Size = new Size(280, 55)
            };
            Controls.Add(_lblHint);
            y += 65;

            // Группа: масштаб (ползунок + предустановки)
            GroupBox gbZoom = new GroupBox
            {
                Text = "Масштаб",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(280, 110),
                BackColor = Color.Transparent
            };

            Label lblZoomTitle = new Label
            {
                Text = "Произвольный масштаб",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, 20),
                Size = new Size(260, 25),
                TextAlign = ContentAlignment.MiddleCenter
            };
            gbZoom.Controls.Add(lblZoomTitle);

            _zoomTrack = new TrackBar
            {
                Location = new Point(10, 50),
                Size = new Size(220, 30),
                Minimum = 50,
                Maximum = 300,
                Value = 100,
                TickFrequency = 10,
                BackColor = Color.FromArgb(60, 60, 60)
            };
            // Fires on user drags and on programmatic writes alike. It updates the label and sets
            // viewer zoom to Value × ZOOM_BASE, for example 150 × 0.014 = 2.1. It returns early
            // while _updatingZoom is set, so syncing from the viewer never loops back.
            _zoomTrack.ValueChanged += (s, e) =>
            {
                if (_updatingZoom) return;
                _zoomLabel.Text = $"{_zoomTrack.Value}%";
                _pdfViewer?.SetZoom(_zoomTrack.Value * ZOOM_BASE);
            };
            gbZoom.Controls.Add(_zoomTrack);

            _zoomLabel = new Label
            {
                Text = "100%",
                ForeColor = Color.White,
                Location = new Point(232, 55),
                Size = new Size(46, 20)
            };
            gbZoom.Controls.Add(_zoomLabel);

            // Предустановки: 50% / 100% / 150% / 200%
            int btnX = 10;
            // Each preset's scale equals its percent × ZOOM_BASE (50 → 0.7, 200 → 2.8), so the
            // label and the slider stay consistent. The scale is stored in the button's Tag.
            var zoomLevels = new[] { ("50%", 0.7f), ("100%", 1.4f), ("150%", 2.1f), ("200%", 2.8f) };
            foreach (var (label, scale) in zoomLevels)
            {
                Button btn = new Button
                {
                    Text = label,
                    Location = new Point(btnX, 82),
                    Size = new Size(62, 22),
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(80, 80, 80),
                    Font = new Font("Segoe UI", 8),
                    Cursor = Cursors.Hand,
                    Tag = scale
                };
                btn.FlatAppearance.BorderColor = Color.Gray;
                btn.Click += (s, e) =>
                {
                    // Converts the preset back to a slider percent (0.7 / 0.014 = 50). If that
                    // falls below the slider's current minimum, the viewer zoom is clamped to the
                    // minimum instead. The slider is not written here; it moves only if the
                    // viewer's ZoomChanged event reaches UpdateZoomSlider.
                    if (!(btn.Tag is float target)) return;
                    var percent = (int)Math.Round(target / ZOOM_BASE);
                    if (percent < _zoomTrack.Minimum)
                    {
                        _pdfViewer?.SetZoom(_zoomTrack.Minimum * ZOOM_BASE);
                        return;
                    }
                    _pdfViewer?.SetZoom(target);
                };
                gbZoom.Controls.Add(btn);
                // Each button is 62 px wide, so stepping by 66 leaves a 4 px gap between
                // neighbours.
                btnX += 66;
            }

            Controls.Add(gbZoom);
            y += 120;

            // Группа: ориентация
            GroupBox gbOrientation = new GroupBox
            {
                Text = "Формат страницы",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(280, 80),
                BackColor = Color.Transparent
            };

            _rbPortrait = new RadioButton
            {
                Text = "Книжный (A4)",
                Location = new Point(10, 25),
                AutoSize = true,
                ForeColor = Color.White,
                Checked = true
            };
            _rbLandscape = new RadioButton
            {
                Text = "Альбомный (A4)",
                Location = new Point(10, 50),
                AutoSize = true,
                ForeColor = Color.White
            };
            // Redraws the frame in the new orientation only while it is shown, which is detected
            // from the Format button's caption. Otherwise the choice is read on the next Format
            // click. Switching radios raises CheckedChanged on both buttons, so ShowA4Frame may
            // run twice.
            EventHandler onOrientationChanged = (s, e) =>
            {
                if (_btnFormat.Text == "Скрыть рамку")
                    _pdfViewer?.ShowA4Frame(_rbLandscape.Checked);
            };
            _rbPortrait.CheckedChanged += onOrientationChanged;
            _rbLandscape.CheckedChanged += onOrientationChanged;

            gbOrientation.Controls.Add(_rbPortrait);
            gbOrientation.Controls.Add(_rbLandscape);
            Controls.Add(gbOrientation);

            y += 90;

            // Группа: размер рамки
            GroupBox gbFrameSize = new GroupBox
            {
                Text = "Размер рамки",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(10, y),
                Size = new Size(280, 90),
                BackColor = Color.Transparent
            };

            _frameScaleTrack = new TrackBar
            {
                Location = new Point(10, 20),
                Size = new Size(220, 30),
                Minimum = 50,
                Maximum = 120,
                Value = 80,
                TickFrequency = 5,
                BackColor = Color.FromArgb(60, 60, 60)
            };
            gbFrameSize.Controls.Add(_frameScaleTrack);

            Label lblFrameScale = new Label
            {
                Text = "80 %",
                ForeColor = Color.White,
                Location = new Point(232, 25),
                Size = new Size(46, 20)
            };
            gbFrameSize.Controls.Add(lblFrameScale);

            _frameScaleTrack.ValueChanged += (s, e) =>
            {
                // The label updates even without a viewer. With a viewer, the percent goes to
                // A4FrameScale (80 → 0.8), and then UpdateZoomSlider runs because the minimum zoom
                // is computed from the frame's size.
                int pct = _frameScaleTrack.Value;
                lblFrameScale.Text = $"{pct} %";
                if (_pdfViewer == null) return;
                _pdfViewer.A4FrameScale = pct / 100f;
                UpdateZoomSlider();
            };

            Controls.Add(gbFrameSize);
            y += 100;

            // Кнопка Формат
            _btnFormat = new Button
            {
                Text = "Формат",
                Location = new Point(10, y),
                Size = new Size(280, 32),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(80, 80, 80),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnFormat.FlatAppearance.BorderSize = 1;
            _btnFormat.Click += (s, e) =>
            {
                // Toggles between showing and hiding the frame. The caption doubles as the toggle
                // state, which the orientation handler also reads, so the caption strings must
                // stay identical in every place they are compared or assigned.
                if (_pdfViewer == null) return;

                if (_btnFormat.Text == "Формат")
                {
                    _pdfViewer.ShowA4Frame(_rbLandscape.Checked);
                    _btnFormat.Text = "Скрыть рамку";
                    _btnApply.Enabled = true;
                    // While the frame is shown, the hint also mentions that Shift+left-click on
                    // the image reopens the panel.
                    _lblHint.Text = "Настройте масштаб и положение листа в кадре, затем нажмите «Формат», чтобы показать рамку A4.\n\nОткрыть панель повторно: Shift+ЛКМ по изображению.";
                }
                else
                {
                    _pdfViewer.HideA4Frame();
                    _btnFormat.Text = "Формат";
                    _btnApply.Enabled = false;
                    _lblHint.Text = "Настройте масштаб и положение листа в кадре, затем нажмите «Формат», чтобы показать рамку A4.";
                }
            };
            Controls.Add(_btnFormat);
            y += 40;

            // Кнопка Сформатировать
            _btnApply = new Button
            {
                Text = "Сформатировать",
                Location = new Point(10, y),
                Size = new Size(280, 32),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(212, 12, 12),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Enabled = false
            };
            _btnApply.FlatAppearance.BorderSize = 0;
            // Apply stays disabled until Format has shown the frame, so ApplyFormat runs only with
            // a frame present.
            _btnApply.Click += (s, e) => ApplyFormat();
            Controls.Add(_btnApply);
            y += 45;

            // Кнопка Сброс
            _btnReset = new Button
            {
                Text = "Сброс",
                Location = new Point(10, y),
                Size = new Size(280, 30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(120, 120, 120),
                Font = new Font("Segoe UI", 9),
                Cursor = Cursors.Hand
            };
            _btnReset.FlatAppearance.BorderSize = 0;
            // Returns to the state before any frame was shown, but leaves the zoom and frame-scale
            // sliders as they are. The caption is reset before portrait is checked, so the
            // orientation handler triggered by that change finds the frame hidden and does not
            // redraw it.
            _btnReset.Click += (s, e) =>
            {
                _pdfViewer?.HideA4Frame();
                _btnFormat.Text = "Формат";
                _btnApply.Enabled = false;
                _rbPortrait.Checked = true;
                _lblHint.Text = "Настройте масштаб и положение листа в кадре, затем нажмите «Формат», чтобы показать рамку A4.";
            };
            Controls.Add(_btnReset);
        }

        /// <summary>
        /// Accepts null to detach. The previous viewer's handlers are removed first, so an old
        /// viewer cannot keep driving this panel's sliders.
        /// </summary>
        public void SetPdfViewer(PdfViewer viewer)
        {
            // Отписываемся от прежнего viewer
            if (_pdfViewer != null)
            {
                _pdfViewer.ZoomChanged -= OnViewerZoomChanged;
                _pdfViewer.DocumentLoaded -= OnViewerDocumentLoaded;
            }

            _pdfViewer = viewer;

            if (_pdfViewer != null)
            {
                _pdfViewer.ZoomChanged += OnViewerZoomChanged;
                _pdfViewer.DocumentLoaded += OnViewerDocumentLoaded;
            }

            // Синхронизируем ползунок рамки A4 на текущей панели
            if (viewer != null && _frameScaleTrack != null)
            {
                // Reads the viewer's frame scale (for example 0.8 → 80) and clamps it into 50–120.
                // Setting Value raises the frame-scale handler, which does not check
                // _updatingZoom. That handler writes the clamped scale back to the viewer and
                // calls UpdateZoomSlider.
                int pct = (int)Math.Round(viewer.A4FrameScale * 100f);
                pct = Math.Max(_frameScaleTrack.Minimum, Math.Min(_frameScaleTrack.Maximum, pct));
                _updatingZoom = true;
                _frameScaleTrack.Value = pct;
                _updatingZoom = false;
            }

            // Runs even when the viewer is null, in which case it returns immediately. Otherwise
            // it aligns the zoom slider with the new viewer's zoom.
            UpdateZoomSlider();
        }

        private void OnViewerZoomChanged(object sender, EventArgs e)
        {
            UpdateZoomSlider();
        }

        private void OnViewerDocumentLoaded(object sender, EventArgs e)
        {
            UpdateZoomSlider();
        }

        /// <summary>
        /// Синхронизирует ползунок с реальным масштабом viewer.
        /// Нижняя граница диапазона вычисляется по размерам рамки A4 и текущей страницы.
        /// </summary>
        private void UpdateZoomSlider()
        {
            // The frame size, the page size or the viewer zoom may have changed, so the lower
            // bound is recomputed on every call before the current zoom is read.
            if (_pdfViewer == null || _zoomTrack == null) return;

            int minPercent = CalculateMinZoomPercent();

            if (_zoomTrack.Minimum != minPercent)
            {
                // Captured before Minimum changes, because raising Minimum can move Value into the
                // new range and the comparison would then be lost.
                bool belowMin = _zoomTrack.Value < minPercent;
                _zoomTrack.Minimum = minPercent;
                if (belowMin)
                {
                    // When the slider was below the new minimum, both the slider and the viewer
                    // are forced to the minimum, for example 30 → zoom 0.42. The method then
                    // returns, because the zoom is already known.
                    _updatingZoom = true;
                    _zoomTrack.Value = minPercent;
                    _zoomLabel.Text = $"{minPercent}%";
                    _updatingZoom = false;
                    _pdfViewer.SetZoom(minPercent * ZOOM_BASE);
                    return;
                }
            }

            // Maps the viewer zoom back to a percent, clamped into the slider range so that
            // assigning Value cannot fall outside Minimum and Maximum.
            int percent = (int)Math.Round(_pdfViewer.GetZoom() / ZOOM_BASE);
            percent = Math.Max(_zoomTrack.Minimum, Math.Min(_zoomTrack.Maximum, percent));

            _updatingZoom = true;
            _zoomTrack.Value = percent;
            _zoomLabel.Text = $"{percent}%";
            _updatingZoom = false;
        }

        private void ApplyFormat()
        {
            if (_pdfViewer == null) return;

            // The viewer does the cropping and reports success through its return value. The panel
            // only adjusts its own controls based on that result.
            bool success = _pdfViewer.FormatToA4AndSave();
            
            if (success)
            {
                // On success the controls return to the pre-frame state. On failure the frame and
                // Apply stay as they are, so the user can reposition the frame and retry.
                _btnFormat.Text = "Формат";
                _btnApply.Enabled = false;
                _lblHint.Text = "Настройте масштаб и положение листа в кадре, затем нажмите «Формат», чтобы показать рамку A4.";
            }
            else
            {
                CustomMessageBox.Show("Не удалось вырезать область. Убедитесь, что рамка A4 находится в пределах страницы.", 
                    "Ошибка", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Минимальный процент масштаба по отношению меньшей стороны рамки A4
        /// к меньшей стороне страницы; результат ограничен диапазоном от 1 до 50.
        /// </summary>
        private int CalculateMinZoomPercent()
        {
            // Returns 50, the slider's initial minimum, when there is no viewer, no document or no
            // usable page size for the current page.
            if (_pdfViewer == null)
                return 50;

            var doc = _pdfViewer.GetDocument();
            if (doc == null)
                return 50;

            var pageSize = doc.Metadata?.GetPageSize(_pdfViewer.CurrentPage);
            if (pageSize == null || pageSize.Width <= 0f || pageSize.Height <= 0f)
                return 50;

            // Compares shorter sides so that the result does not depend on page or frame
            // orientation. The frame size comes from the viewer for its current orientation.
            float pageMinSide = Math.Min(pageSize.Width, pageSize.Height);
            bool landscape = _pdfViewer.IsA4FrameLandscape;
            float frameW = _pdfViewer.GetA4FrameWidthPx(landscape);
            float frameH = _pdfViewer.GetA4FrameHeightPx(landscape);
            float frameMinSide = Math.Min(frameW, frameH);

            // The ratio of the two sides is expressed as a slider percent and rounded down. For
            // example, 280 / 595 ≈ 0.4706, and 0.4706 / 0.014 ≈ 33.6, which floors to 33.
            int minPercent = (int)Math.Floor((frameMinSide / pageMinSide) / ZOOM_BASE);
            // Capped at 50 so the computed minimum never rises above the slider's initial lower
            // bound.
            if (minPercent > 50) minPercent = 50;

            // Floored at 1, so a tiny frame or a huge page still leaves the slider a lower bound
            // of at least 1.
            if (minPercent < 1) minPercent = 1;
            return minPercent;
        }
    }
}
