/*
 * Shows a modal preview of an image file where the user picks a rotation and how the image becomes
 * a PDF page: fitted to A4, sized from its DPI, or placed on A4 as a movable annotation. The
 * constructor loads the image with its EXIF orientation applied. Each rotation change then
 * rebuilds a rotated copy, a scaled preview copy, the size report and the layout, in that order.
 * Callers read the choice from the public properties after the dialog closes, and the static
 * helper rebuilds the rotated image as PNG bytes from the file.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using PelsaTor.Services.Converters;

namespace PelsaTor.Forms
{
    public class ImageOpenSettingsDialog : Form
    {
        /// <summary>
        /// EXIF-corrected source image, kept unrotated for the dialog's lifetime; each rotation is
        /// applied to a fresh copy of it.
        /// </summary>
        private Image _baseImage;
        /// <summary>
        /// Copy of _baseImage turned by _rotation, whose pixel size drives the size report;
        /// _displayImage is that copy scaled down to fit the preview box, and it is the image
        /// handed to the PictureBox.
        /// </summary>
        private Image _previewImage;
        private Image _displayImage;
        private PictureBox _previewBox;
        private Label _lblRotation;
        private Label _lblSizeInfo;
        private Label _lblWarning;
        private Label _lblHint;
        private RadioButton rbFit;
        private RadioButton rbOriginal;
        private CheckBox _chkContinue;
        private Button _btnOk;
        private Button _btnCancel;
        private RadioButton rbAnnotation;
        private int _rotation = 0;
        private string _zoomInfoText = "";
        private Color _zoomInfoColor = Color.LightGreen;

        /// <summary>
        /// Only rbOriginal maps to OriginalSize, so the annotation option also reports FitToPage;
        /// AsMovableAnnotation tells those two apart.
        /// </summary>
        public ImagePageMode PageMode => rbOriginal.Checked ? ImagePageMode.OriginalSize : ImagePageMode.FitToPage;
        public int SelectedRotation => _rotation;
        public bool FitToPage => PageMode == ImagePageMode.FitToPage;
        public bool OriginalSize => PageMode == ImagePageMode.OriginalSize;
        public bool AsMovableAnnotation => rbAnnotation.Checked;

        public ImageOpenSettingsDialog(string imagePath)
        {
            // A missing file throws FileNotFoundException before any image or control is created.
            if (!System.IO.File.Exists(imagePath))
                throw new System.IO.FileNotFoundException(imagePath);

            // The image is loaded before InitializeComponent, and ApplyRotation(0) must run after
            // it because it writes to the labels and preview box that InitializeComponent creates.
            _baseImage = LoadImageWithExif(imagePath);

            InitializeComponent();
            ApplyRotation(0);
        }

        private void InitializeComponent()
        {
            Text = "Открытие изображения";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(60, 60, 60);
            ForeColor = Color.White;
            ClientSize = new Size(620, 650);

            var lblTitle = new Label
            {
                Text = "Настройте размер страницы и ориентацию",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(15, 8),
                Size = new Size(590, 22),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(lblTitle);

            _previewBox = new PictureBox
            {
                Location = new Point(15, 36),
                Size = new Size(590, 340),
                BackColor = Color.FromArgb(30, 30, 30),
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.CenterImage
            };
            _previewBox.Paint += PreviewBox_Paint;
            Controls.Add(_previewBox);

            int x = 15;
            foreach (int deg in new[] { 0, 90, 180, 270 })
            {
                var btn = new Button
                {
                    Text = $"{deg}°",
                    Location = new Point(x, 384),
                    Size = new Size(80, 32),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(80, 80, 80),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                btn.FlatAppearance.BorderColor = Color.Gray;
                int d = deg;
                btn.Click += (s, e) => ApplyRotation(d);
                Controls.Add(btn);
                x += 85;
            }

            _lblRotation = new Label
            {
                Text = "Текущий поворот: 0°",
                ForeColor = Color.LightGray,
                Location = new Point(370, 390),
                Size = new Size(235, 20),
                Font = new Font("Segoe UI", 9),
                TextAlign = ContentAlignment.MiddleRight
            };
            Controls.Add(_lblRotation);

            _lblSizeInfo = new Label
            {
                Text = "",
                ForeColor = Color.LightGreen,
                Location = new Point(15, 422),
                Size = new Size(590, 54),
                Font = new Font("Segoe UI", 8.5f)
            };
            Controls.Add(_lblSizeInfo);

            var grpSize = new GroupBox
            {
                Text = "Размер страницы PDF",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(15, 482),
                Size = new Size(590, 138),
                BackColor = Color.Transparent
            };

            rbFit = new RadioButton
            {
                Text = "Стандартная страница A4 (для печати)",
                Location = new Point(12, 22),
                Size = new Size(560, 22),
                Checked = true,
                ForeColor = Color.White
            };
            rbFit.CheckedChanged += (s, e) => UpdateImageSizeInfo();
            grpSize.Controls.Add(rbFit);

            rbOriginal = new RadioButton
            {
                Text = "Размер по DPI изображения (для сканов, скриншотов)",
                Location = new Point(12, 48),
                Size = new Size(560, 22),
                ForeColor = Color.White
            };
            rbOriginal.CheckedChanged += (s, e) => UpdateImageSizeInfo();
            grpSize.Controls.Add(rbOriginal);

            rbAnnotation = new RadioButton
            {
                Text = "A4 + картинка как аннотация (можно двигать)",
                Location = new Point(12, 74),
                Size = new Size(560, 22),
                ForeColor = Color.White
            };
            rbAnnotation.CheckedChanged += (s, e) => UpdateImageSizeInfo();
            grpSize.Controls.Add(rbAnnotation);

            _lblHint = new Label
            {
                Text = "",
                Location = new Point(32, 100),
                Size = new Size(550, 32),
                Font = new Font("Segoe UI", 8, FontStyle.Italic),
                ForeColor = Color.LightGray
            };
            grpSize.Controls.Add(_lblHint);

            Controls.Add(grpSize);

            _lblWarning = new Label
            {
                Text = "Изображение меньше A4 — при открытии будет пустое место.",
                ForeColor = Color.FromArgb(255, 180, 100),
                Location = new Point(15, 600),
                Size = new Size(590, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Visible = false
            };
            Controls.Add(_lblWarning);

            _chkContinue = new CheckBox
            {
                Text = "Продолжить",
                Location = new Point(15, 624),
                Size = new Size(200, 22),
                ForeColor = Color.White,
                Visible = false
            };
            _chkContinue.CheckedChanged += (s, e) => _btnOk.Enabled = _chkContinue.Checked;
            Controls.Add(_chkContinue);

            _btnOk = new Button
            {
                Text = "ОК",
                Location = new Point(385, 600),
                Size = new Size(105, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(212, 12, 12),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                DialogResult = DialogResult.OK,
                Cursor = Cursors.Hand
            };
            _btnOk.FlatAppearance.BorderSize = 0;
            Controls.Add(_btnOk);

            _btnCancel = new Button
            {
                Text = "Отмена",
                Location = new Point(500, 600),
                Size = new Size(105, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(120, 120, 120),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                DialogResult = DialogResult.Cancel,
                Cursor = Cursors.Hand
            };
            _btnCancel.FlatAppearance.BorderSize = 0;
            Controls.Add(_btnCancel);

            AcceptButton = _btnOk;
            CancelButton = _btnCancel;
        }

        /// <summary>
        /// Sets an absolute angle relative to the EXIF-corrected base, not an increment. The double
        /// modulo maps negative and oversized values into 0..359, so -90 becomes 270 and 450
        /// becomes 90. A value that is not a multiple of 90 is stored and shown, but the image
        /// stays unrotated.
        /// </summary>
        private void ApplyRotation(int degrees)
        {
            _rotation = ((degrees % 360) + 360) % 360;
            _lblRotation.Text = $"Текущий поворот: {_rotation}°";

            // The previous rotated copy is released before it is replaced, so repeated clicks do
            // not pile up bitmaps.
            _previewImage?.Dispose();
            _previewImage = null;

            if (_rotation == 0)
            {
                _previewImage = (Image)_baseImage.Clone();
            }
            else
            {
                var bmp = new Bitmap(_baseImage);
                RotateFlipType type;
                switch (_rotation)
                {
                    case 90: type = RotateFlipType.Rotate90FlipNone; break;
                    case 180: type = RotateFlipType.Rotate180FlipNone; break;
                    case 270: type = RotateFlipType.Rotate270FlipNone; break;
                    default: type = RotateFlipType.RotateNoneFlipNone; break;
                }
                bmp.RotateFlip(type);
                _previewImage = bmp;
            }

            // Order matters here. The preview and the size report both read the new _previewImage,
            // and the layout depends on the visibility that UpdateImageSizeInfo sets.
            UpdatePreviewDisplay();
            UpdateImageSizeInfo();
            AdjustFormLayout();
        }

        /// <summary>
        /// Fits _previewImage into the preview box, less one pixel on each side, keeping the aspect
        /// ratio. An image that already fits is copied at 1:1. A larger one is scaled by the
        /// smaller of the two ratios: for example, 1000×600 into 500×300 gives 0.5, a 500×300
        /// bitmap and an overlay reading 50%.
        /// </summary>
        private void UpdatePreviewDisplay()
        {
            _displayImage?.Dispose();
            _displayImage = null;

            if (_previewImage == null)
            {
                _previewBox.Image = null;
                _zoomInfoText = "";
                _previewBox.Invalidate();
                return;
            }

            int maxW = _previewBox.ClientSize.Width - 2;
            int maxH = _previewBox.ClientSize.Height - 2;
            int origW = _previewImage.Width;
            int origH = _previewImage.Height;

            if (origW <= maxW && origH <= maxH)
            {
                _displayImage = new Bitmap(_previewImage);
                _zoomInfoText = "Оригинальный размер (1:1)";
                _zoomInfoColor = Color.LightGreen;
            }
            else
            {
                float scale = Math.Min((float)maxW / origW, (float)maxH / origH);
                int newW = Math.Max(1, (int)(origW * scale));
                int newH = Math.Max(1, (int)(origH * scale));

                var resized = new Bitmap(newW, newH);
                using (var g = Graphics.FromImage(resized))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(_previewImage, 0, 0, newW, newH);
                }
                _displayImage = resized;

                int zoomPercent = (int)Math.Round(scale * 100);
                _zoomInfoText = $"Сжато до {zoomPercent}%";
                _zoomInfoColor = Color.FromArgb(255, 180, 100);
            }

            _previewBox.Image = _displayImage;
            _previewBox.Invalidate();
        }

        /// <summary>
        /// Draws the zoom text at the bottom-left of the preview, six pixels from the edges. A
        /// semi-transparent black copy sits one pixel down and right beneath the coloured text, so
        /// it stays legible over any image.
        /// </summary>
        private void PreviewBox_Paint(object sender, PaintEventArgs e)
        {
            if (string.IsNullOrEmpty(_zoomInfoText)) return;

            var g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            using (var font = new Font("Segoe UI", 8, FontStyle.Bold))
            using (var brush = new SolidBrush(_zoomInfoColor))
            using (var shadowBrush = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
            {
                var textSize = g.MeasureString(_zoomInfoText, font);
                float margin = 6;
                float y = _previewBox.ClientSize.Height - textSize.Height - margin;
                g.DrawString(_zoomInfoText, font, shadowBrush, margin + 1, y + 1);
                g.DrawString(_zoomInfoText, font, brush, margin, y);
            }
        }

        /// <summary>
        /// Averages the base image's horizontal and vertical resolution. It falls back to 96 when
        /// the result is below 1, NaN or infinite, so the millimetre maths never divides by zero.
        /// </summary>
        private float GetImageDpi()
        {
            float dpiX = _baseImage.HorizontalResolution;
            float dpiY = _baseImage.VerticalResolution;
            float dpi = (dpiX + dpiY) / 2f;
            if (dpi < 1f || float.IsNaN(dpi) || float.IsInfinity(dpi))
                dpi = 96f;
            return dpi;
        }

        /// <summary>
        /// Converts the rotated pixel size to millimetres at the image DPI and compares it with A4
        /// in the same orientation; only a strictly wider image counts as landscape. Example at 96
        /// DPI: 1000×1500 px is about 265×397 mm, not smaller than 210×297, so it fits, and A4 is
        /// reported as about 794×1123 px.
        /// </summary>
        private void UpdateImageSizeInfo()
        {
            if (_previewImage == null) return;

            float dpi = GetImageDpi();
            int imgW = _previewImage.Width;
            int imgH = _previewImage.Height;

            float origWmm = (float)imgW / dpi * 25.4f;
            float origHmm = (float)imgH / dpi * 25.4f;
            bool isLandscape = imgW > imgH;

            float a4Wmm = isLandscape ? 297f : 210f;
            float a4Hmm = isLandscape ? 210f : 297f;

            bool needsExpand = origWmm < a4Wmm || origHmm < a4Hmm;
            int a4PixelsW = (int)Math.Round(a4Wmm / 25.4f * dpi);
            int a4PixelsH = (int)Math.Round(a4Hmm / 25.4f * dpi);

            string orientText = isLandscape ? "альбомная" : "книжная";
            string expandText = needsExpand ? "→ Изображение меньше A4 — будет пустое место" : "→ Изображение помещается в A4";

            _lblSizeInfo.Text =
                $"Изображение: {imgW} × {imgH} px   ({origWmm:F0} × {origHmm:F0} мм при {dpi:F0} DPI)\n" +
                $"A4 ({orientText}): {a4PixelsW} × {a4PixelsH} px при {dpi:F0} DPI\n" +
                expandText;
            _lblSizeInfo.ForeColor = needsExpand ? Color.FromArgb(255, 180, 100) : Color.LightGreen;

            // The DPI-size option is offered only when the image is at least A4 on both sides.
            rbOriginal.Visible = !needsExpand;

            // The confirmation checkbox appears only for an undersized image in A4 mode. Whenever
            // it is hidden it is forced to checked, which enables OK; while it is shown, OK
            // follows its state through its CheckedChanged handler.
            bool showContinue = needsExpand && rbFit.Checked;
            _lblWarning.Visible = showContinue;
            _chkContinue.Visible = showContinue;
            if (!showContinue)
                _chkContinue.Checked = true;
            _btnOk.Enabled = !showContinue || _chkContinue.Checked;

            if (rbAnnotation.Checked)
            {
                _lblHint.Text = "Картинка будет помещена по центру A4 как перемещаемая\nаннотация: Ctrl+ЛКМ по ней — выделение и перетаскивание.";
                return;
            }

            if (needsExpand)
            {
                _lblHint.Text = "Изображение меньше A4 — будет использован A4\nс пустым местом. Оригинальный размер недоступен.";
            }
            else
            {
                _lblHint.Text = "«Оригинальный» — размер страницы соответствует физическому\nразмеру изображения (по DPI из файла, иначе 96 DPI).";
            }
        }

        /// <summary>
        /// Stacks the optional warning and checkbox above the buttons and resizes the form to
        /// match. With them shown, the buttons sit at 674 and the client height is 724; otherwise
        /// the buttons sit at 620 and the height is 670. Only ApplyRotation calls this method.
        /// </summary>
        private void AdjustFormLayout()
        {
            int y = 600;

            if (_chkContinue.Visible)
            {
                _lblWarning.Location = new Point(15, y);
                _chkContinue.Location = new Point(15, y + 24);
                y += 54;
            }

            y += 20;

            _btnOk.Location = new Point(385, y);
            _btnCancel.Location = new Point(500, y);

            ClientSize = new Size(620, y + 50);
        }

        /// <summary>
        /// The form owns all three images and releases them here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _displayImage?.Dispose();
                _previewImage?.Dispose();
                _baseImage?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Loads an image and applies its EXIF orientation property so the pixels appear upright;
        /// values 2 to 8 each map to a flip, a rotation or both. A missing tag, a value of 1 or any
        /// other value returns the image unchanged. The caller owns the result and must dispose it.
        /// </summary>
        public static Image LoadImageWithExif(string path)
        {
            var image = Image.FromFile(path);
            if (Array.IndexOf(image.PropertyIdList, 0x0112) < 0)
                return image;
            var prop = image.GetPropertyItem(0x0112);
            int orientation = BitConverter.ToUInt16(prop.Value, 0);
            if (orientation == 1)
                return image;
            RotateFlipType type;
            switch (orientation)
            {
                case 2: type = RotateFlipType.RotateNoneFlipX; break;
                case 3: type = RotateFlipType.Rotate180FlipNone; break;
                case 4: type = RotateFlipType.Rotate180FlipX; break;
                case 5: type = RotateFlipType.Rotate90FlipX; break;
                case 6: type = RotateFlipType.Rotate90FlipNone; break;
                case 7: type = RotateFlipType.Rotate270FlipX; break;
                case 8: type = RotateFlipType.Rotate270FlipNone; break;
                default: return image;
            }
            image.RotateFlip(type);
            return image;
        }

        /// <summary>
        /// Rebuilds the final pixels without a dialog instance: it reloads the file with EXIF
        /// orientation, applies the same normalised rotation as ApplyRotation, and returns PNG
        /// bytes. Copying into a Bitmap lets the loaded image be disposed, and an angle that is not
        /// a multiple of 90 is encoded unrotated.
        /// </summary>
        public static byte[] BuildImageBytesWithRotation(string path, int rotationDegrees)
        {
            using (var original = LoadImageWithExif(path))
            {
                var bmp = new Bitmap(original);
                try
                {
                    int r = ((rotationDegrees % 360) + 360) % 360;
                    switch (r)
                    {
                        case 90: bmp.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                        case 180: bmp.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                        case 270: bmp.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
                    }
                    using (var ms = new System.IO.MemoryStream())
                    {
                        bmp.Save(ms, ImageFormat.Png);
                        return ms.ToArray();
                    }
                }
                finally
                {
                    bmp.Dispose();
                }
            }
        }
    }
}
