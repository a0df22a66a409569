/*
 * Edits one ImageElement in place. It shows the element's current image and size, previews a
 * replacement passed in through SetNewImageFromSymbol, and offers offset and scale controls. Every
 * edit is written straight into the shared _imageElement, and after each offset, scale or replace
 * change the caller's _onChange callback is raised so the owner can redraw. Replacing and scaling
 * both swap the bitmap, reset Width, Height and Baseline, re-encode the image into ImageBase64 as
 * PNG, and then refresh the left preview with LoadCurrentImage. The Replace button stays disabled
 * until SetNewImageFromSymbol has supplied a picture, and it is disabled again once that picture
 * has been applied.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PelsaTor.Forms;
using PelsaTor.Models;

namespace PelsaTor.Controls
{
    public class ImageEditorControl : UserControl
    {
        /// <summary>
        /// All edits are written to this element. Its OffsetX and OffsetY must already lie within
        /// -200..200 when the control is built, because they become the spinners' initial Value.
        /// </summary>
        private ImageElement _imageElement;
        private PictureBox _currentImageBox;
        private PictureBox _newImageBox;
        private Button _btnReplace;
        private Label _lblCurrentSize;
        private Label _lblNewSize;
        /// <summary>
        /// Pending replacement picked through SetNewImageFromSymbol; null means there is nothing to
        /// apply, which BtnReplace_Click checks. The two size fields below come from the symbol,
        /// not from measuring this bitmap.
        /// </summary>
        private Image _selectedNewImage;
        private int _selectedWidth;
        private int _selectedHeight;
        /// <summary>
        /// Raised after each edit. It may be null, so every call goes through ?.Invoke.
        /// </summary>
        private EventHandler _onChange;

        // Кнопки для смещения изображения
        private Button _btnMoveLeft;
        private Button _btnMoveRight;
        private Button _btnMoveUp;
        private Button _btnMoveDown;
        private NumericUpDown _offsetX;
        private NumericUpDown _offsetY;
        private Label _lblOffsetX;
        private Label _lblOffsetY;

        // Для масштабирования
        private Label _lblCurrentScale;
        private GroupBox _scaleGroup;

        public ImageEditorControl(ImageElement imageElement, EventHandler onChange)
        {
            _imageElement = imageElement;
            _onChange = onChange;

            Size = new Size(700, 240);
            BackColor = Color.FromArgb(230, 248, 221);
            Padding = new Padding(10);
            AutoScroll = true;

            // Заголовок
            Label lblTitle = new Label
            {
                Text = "Редактор изображения",
                Location = new Point(10, 10),
                Size = new Size(200, 25),
                Font = new Font("Segoe UI", 11, FontStyle.Bold)
            };
            Controls.Add(lblTitle);

            // Левая колонка - текущее изображение
            Label lblCurrentLabel = new Label
            {
                Text = "Текущее:",
                Location = new Point(10, 45),
                Size = new Size(100, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            Controls.Add(lblCurrentLabel);

            Panel currentPanel = new Panel
            {
                Location = new Point(10, 65),
                Size = new Size(100, 100),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };

            _currentImageBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White
            };
            currentPanel.Controls.Add(_currentImageBox);
            Controls.Add(currentPanel);

            _lblCurrentSize = new Label
            {
                Location = new Point(10, 175),
                Size = new Size(100, 20),
                Text = "Размер: --×--",
                Font = new Font("Segoe UI", 9)
            };
            Controls.Add(_lblCurrentSize);

            // Правая колонка - новое изображение
            Label lblNewLabel = new Label
            {
                Text = "Новое:",
                Location = new Point(130, 45),
                Size = new Size(100, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            Controls.Add(lblNewLabel);

            Panel newPanel = new Panel
            {
                Location = new Point(130, 65),
                Size = new Size(100, 100),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(240, 240, 240)
            };

            _newImageBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(240, 240, 240),
                Image = null
            };
            newPanel.Controls.Add(_newImageBox);
            Controls.Add(newPanel);

            _lblNewSize = new Label
            {
                Location = new Point(130, 175),
                Size = new Size(100, 20),
                Text = "Размер: --×--",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.Gray
            };
            Controls.Add(_lblNewSize);

            // Группа для кнопок смещения
            GroupBox offsetGroup = new GroupBox
            {
                Text = "Перемещение изображения",
                Location = new Point(250, 45),
                Size = new Size(200, 160),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                BackColor = Color.FromArgb(165, 236, 162),
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Standard
            };

            // Кнопки смещения (минималистичные)
            _btnMoveLeft = new Button
            {
                Text = "←",
                Location = new Point(35, 50),
                Size = new Size(40, 30)
            };
            _btnMoveRight = new Button
            {
                Text = "→",
                Location = new Point(125, 50),
                Size = new Size(40, 30)
            };
            _btnMoveUp = new Button
            {
                Text = "↑",
                Location = new Point(80, 25),
                Size = new Size(40, 30)
            };
            _btnMoveDown = new Button
            {
                Text = "↓",
                Location = new Point(80, 75),
                Size = new Size(40, 30)
            };

            // Поля для ручного ввода смещения
            _lblOffsetX = new Label
            {
                Text = "X:",
                Location = new Point(10, 120),
                Size = new Size(20, 20)
            };
            // Minimum and Maximum are assigned before Value in this initializer, so the element's
            // offset is checked against -200..200, and NumericUpDown throws for a value outside
            // that range.
            _offsetX = new NumericUpDown
            {
                Location = new Point(30, 118),
                Size = new Size(60, 25),
                Minimum = -200,
                Maximum = 200,
                Value = _imageElement.OffsetX
            };

            _lblOffsetY = new Label
            {
                Text = "Y:",
                Location = new Point(100, 120),
                Size = new Size(20, 20)
            };
            _offsetY = new NumericUpDown
            {
                Location = new Point(120, 118),
                Size = new Size(60, 25),
                Minimum = -200,
                Maximum = 200,
                Value = _imageElement.OffsetY
            };

            // События для кнопок смещения
            _btnMoveLeft.Click += (s, e) => ChangeOffset(-5, 0);
            _btnMoveRight.Click += (s, e) => ChangeOffset(5, 0);
            _btnMoveUp.Click += (s, e) => ChangeOffset(0, -5);
            _btnMoveDown.Click += (s, e) => ChangeOffset(0, 5);

            // Each spinner passes its own new value plus the element's current value for the other
            // axis. When SetOffset writes the spinners itself, these handlers run again with
            // values that are already stored, so the nested calls stop once both spinners match,
            // though each nested call raises _onChange once more.
            _offsetX.ValueChanged += (s, e) => SetOffset((int)_offsetX.Value, _imageElement.OffsetY);
            _offsetY.ValueChanged += (s, e) => SetOffset(_imageElement.OffsetX, (int)_offsetY.Value);

            offsetGroup.Controls.AddRange(new Control[] {
                _btnMoveLeft, _btnMoveRight, _btnMoveUp, _btnMoveDown,
                _lblOffsetX, _offsetX, _lblOffsetY, _offsetY
            });

            // Группа для масштабирования
            _scaleGroup = new GroupBox
            {
                Text = "Масштаб изображения",
                Location = new Point(470, 45),
                Size = new Size(180, 130),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            // Shows the element's Width×Height. ScaleImage later finds this label again by its
            // "Текущий размер" prefix to update it.
            _lblCurrentScale = new Label
            {
                Text = $"Текущий размер: {_imageElement.Width}×{_imageElement.Height}",
                Location = new Point(10, 25),
                Size = new Size(160, 20),
                Font = new Font("Segoe UI", 8)
            };

            Button btnScaleDown = new Button
            {
                Text = "− Уменьшить",
                Location = new Point(10, 55),
                Size = new Size(70, 30),
                BackColor = Color.FromArgb(70, 130, 200),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };

            Button btnScaleUp = new Button
            {
                Text = "+ Увеличить",
                Location = new Point(90, 55),
                Size = new Size(70, 30),
                BackColor = Color.FromArgb(70, 130, 200),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };

            // Starts empty, so its text never matches the prefix that ScaleImage searches for.
            Label lblScaleInfo = new Label
            {
                Text = "",
                Location = new Point(10, 95),
                Size = new Size(160, 25),
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.Gray
            };

            // Each click rescales the current bitmap by 10%, so steps compound and are truncated.
            // For example, 30 goes up to 33, and 33 then goes down to 29, not back to 30.
            btnScaleDown.Click += (s, e) => ScaleImage(0.9f);
            btnScaleUp.Click += (s, e) => ScaleImage(1.1f);

            _scaleGroup.Controls.AddRange(new Control[] { _lblCurrentScale, btnScaleDown, btnScaleUp, lblScaleInfo });

            Controls.Add(_scaleGroup);
            Controls.Add(offsetGroup);

            // Кнопка замены
            _btnReplace = new Button
            {
                Text = "Заменить",
                Location = new Point(40, 200),
                Size = new Size(120, 35),
                BackColor = Color.FromArgb(0, 150, 100),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            _btnReplace.Click += BtnReplace_Click;
            Controls.Add(_btnReplace);

            // Runs last because it writes to _currentImageBox and _lblCurrentSize, which must
            // exist by then.
            LoadCurrentImage();
        }

        /// <summary>
        /// Adds the step to the element's stored offset and leaves range limits to SetOffset. For
        /// example, OffsetX 198 plus the right button gives 203, which is clamped to 200.
        /// </summary>
        private void ChangeOffset(int deltaX, int deltaY)
        {
            SetOffset(_imageElement.OffsetX + deltaX, _imageElement.OffsetY + deltaY);
        }

        private void SetOffset(int x, int y)
        {
            // Clamp to the spinners' range first, because assigning an out-of-range Value to a
            // NumericUpDown throws.
            x = Math.Max((int)_offsetX.Minimum, Math.Min((int)_offsetX.Maximum, x));
            y = Math.Max((int)_offsetY.Minimum, Math.Min((int)_offsetY.Maximum, y));
            // The element is updated before the spinners so that their ValueChanged handlers,
            // which read the element's other axis, see the new offsets.
            _imageElement.OffsetX = x;
            _imageElement.OffsetY = y;
            _offsetX.Value = x;
            _offsetY.Value = y;
            _onChange?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stores a candidate replacement without touching the element. A null symbol, or one
        /// without an image, is ignored and keeps any earlier selection. The size shown here, and
        /// later applied, comes from symbol.Width and symbol.Height.
        /// </summary>
        public void SetNewImageFromSymbol(CustomSymbol symbol)
        {
            if (symbol != null && symbol.GetImage() != null)
            {
                _selectedNewImage = symbol.GetImage();
                _selectedWidth = symbol.Width;
                _selectedHeight = symbol.Height;

                _newImageBox.Image = symbol.GetImage();
                _lblNewSize.Text = $"Размер: {symbol.Width}×{symbol.Height}";
                _btnReplace.Enabled = true;
            }
        }

        /// <summary>
        /// Refreshes the left preview. The size text comes from the element's Width and Height
        /// rather than from the bitmap itself.
        /// </summary>
        private void LoadCurrentImage()
        {
            var img = _imageElement.GetImage();
            if (img != null)
            {
                _currentImageBox.Image = img;
                _lblCurrentSize.Text = $"Размер: {_imageElement.Width}×{_imageElement.Height}";
            }
            else
            {
                _currentImageBox.Image = null;
                _lblCurrentSize.Text = "Размер: --×-- (изображение не загружено)";
            }
        }

        /// <summary>
        /// Applies the pending picture. The image is cast to Bitmap for SetImage, its size is taken
        /// from the symbol, and Baseline is set to half the height by integer division, so a height
        /// of 25 gives 12.
        /// </summary>
        private void BtnReplace_Click(object sender, EventArgs e)
        {
            if (_selectedNewImage == null) return;

            _imageElement.SetImage((Bitmap)_selectedNewImage);
            _imageElement.Width = _selectedWidth;
            _imageElement.Height = _selectedHeight;
            _imageElement.Baseline = _selectedHeight / 2;

            // Must follow SetImage so that the stored Base64 matches the new bitmap before the
            // preview and the owner read it.
            UpdateImageBase64();
            LoadCurrentImage();

            // Clearing the pending state and disabling the button prevents the same picture from
            // being applied twice.
            _newImageBox.Image = null;
            _lblNewSize.Text = "Размер: --×--";
            _btnReplace.Enabled = false;
            _selectedNewImage = null;

            _onChange?.Invoke(this, EventArgs.Empty);
            CustomMessageBox.Show("Изображение заменено!", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Serializes the element's current image as PNG into ImageBase64, or sets it to null when
        /// there is no image. It runs after every bitmap change to keep the two in sync.
        /// </summary>
        private void UpdateImageBase64()
        {
            var img = _imageElement.GetImage();
            if (img != null)
            {
                using (var ms = new MemoryStream())
                {
                    img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    _imageElement.ImageBase64 = Convert.ToBase64String(ms.ToArray());
                }
            }
            else
            {
                _imageElement.ImageBase64 = null;
            }
        }

        /// <summary>
        /// Resamples into a new bitmap sized to factor times the element's Width and Height, cast
        /// to int so the result is truncated. Each side is clamped to 10..200 on its own, so the
        /// aspect ratio can change at the limits. For example, 195×100 scaled up gives 214×110,
        /// which becomes 200×110, and a 10×10 image scaled down drops below 10 and is clamped back
        /// to 10.
        /// </summary>
        private void ScaleImage(float factor)
        {
            var img = _imageElement.GetImage();
            // With no image there is nothing to resample, and no callback is raised.
            if (img == null) return;

            int newWidth = (int)(_imageElement.Width * factor);
            int newHeight = (int)(_imageElement.Height * factor);

            if (newWidth < 10) newWidth = 10;
            if (newHeight < 10) newHeight = 10;
            if (newWidth > 200) newWidth = 200;
            if (newHeight > 200) newHeight = 200;

            // The whole current image is stretched into the new size with bicubic interpolation.
            // The Graphics object is disposed before the new bitmap is handed to the element.
            var scaled = new Bitmap(newWidth, newHeight);
            using (var g = Graphics.FromImage(scaled))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, 0, 0, newWidth, newHeight);
            }

            _imageElement.SetImage(scaled);
            _imageElement.Width = newWidth;
            _imageElement.Height = newHeight;
            _imageElement.Baseline = newHeight / 2;

            UpdateImageBase64();
            LoadCurrentImage();

            // Обновляем информацию о размере
            var lblInfo = _scaleGroup.Controls.OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("Текущий размер"));
            if (lblInfo != null)
                lblInfo.Text = $"Текущий размер: {newWidth}×{newHeight}";

            _onChange?.Invoke(this, EventArgs.Empty);
        }
    }
}
