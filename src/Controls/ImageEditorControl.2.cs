/*
 * A Windows Forms panel for editing one ImageElement. It shows the element's current picture and
 * lets the user stage a replacement from a CustomSymbol, nudge the picture's X/Y offset, and
 * rescale it. Every edit writes straight into the shared element. Replacing and scaling also
 * refresh its PNG Base64 copy and the preview, and the onChange callback then tells the owner that
 * something changed. Offset edits arrive from the arrow buttons or the spin boxes, and all of them
 * go through one clamping routine. That routine keeps the element and the spin boxes in agreement.
 */
using PelsaTor.Classes;
using PelsaTor.Forms;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    /// <summary>
    /// Holds no state of its own beyond the element it edits. The pending replacement lives in
    /// three fields until the user presses Replace or picks another symbol.
    /// </summary>
    public class ImageEditorControl : UserControl
    {
        /// <summary>
        /// The element is shared with the caller, so offset, size, baseline and image changes land
        /// on the caller's object at once rather than on a copy.
        /// </summary>
        private ImageElement _imageElement;

        private PictureBox _currentImageBox;
        private PictureBox _newImageBox;
        private Button _btnReplace;
        private Label _lblCurrentSize;
        private Label _lblNewSize;

        /// <summary>
        /// A replacement staged by SetNewImageFromSymbol. It stays null until a symbol with an
        /// image is chosen, and is cleared again after a successful replace.
        /// </summary>
        private System.Drawing.Image _selectedNewImage;
        /// <summary>
        /// Size taken from the symbol's Width/Height, not from the bitmap's pixels. It is applied
        /// to the element on replace even if the two differ.
        /// </summary>
        private int _selectedWidth;
        private int _selectedHeight;

        /// <summary>
        /// May be null. Each call site uses a null-conditional invoke, so an editor built without a
        /// callback still works.
        /// </summary>
        private EventHandler _onChange;
        private Button _btnMoveLeft;
        private Button _btnMoveRight;
        private Button _btnMoveUp;
        private Button _btnMoveDown;
        private NumericUpDown _offsetX;
        private NumericUpDown _offsetY;
        private Label _lblOffsetX;
        private Label _lblOffsetY;
        private Label _lblCurrentScale;
        private GroupBox _scaleGroup;

        /// <summary>
        /// Builds every child control at a fixed pixel position and wires its handlers. It then
        /// fills the current-image preview from the element before the panel is shown.
        /// </summary>
        public ImageEditorControl(ImageElement imageElement, EventHandler onChange)
        {
            _imageElement = imageElement;
            _onChange = onChange;

            this.Size = new System.Drawing.Size(700, 240);
            this.BackColor = System.Drawing.Color.FromArgb(230, 248, 221);
            this.Padding = new Padding(10);
            // AutoScroll lets the fixed layout, which reaches x≈650 and y≈235, be scrolled when
            // the host gives the panel less than 700×240.
            this.AutoScroll = true;

            // Заголовок
            Label lblTitle = new Label
            {
                Text = "Редактор изображения",
                Location = new System.Drawing.Point(10, 10),
                Size = new System.Drawing.Size(200, 25),
                Font = new System.Drawing.Font("Segoe UI", 11, System.Drawing.FontStyle.Bold)
            };
            this.Controls.Add(lblTitle);

            // Секция текущего изображения
            Label lblCurrent = new Label
            {
                Text = "Текущее:",
                Location = new System.Drawing.Point(10, 45),
                Size = new System.Drawing.Size(100, 20),
                Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold)
            };
            this.Controls.Add(lblCurrent);

            // Создаем PictureBox для текущего изображения с рамкой
            Panel currentPanel = new Panel
            {
                Location = new System.Drawing.Point(10, 65),
                Size = new System.Drawing.Size(100, 100),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = System.Drawing.Color.White
            };

            // Zoom scales the picture to fit the 100×100 frame and keeps its aspect ratio, so
            // large and small images both preview fully.
            _currentImageBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = System.Drawing.Color.White
            };
            currentPanel.Controls.Add(_currentImageBox);
            this.Controls.Add(currentPanel);

            // Информация о размерах
            _lblCurrentSize = new Label
            {
                Location = new System.Drawing.Point(10, 175),
                Size = new System.Drawing.Size(100, 20),
                Text = "Размер: --×--",
                Font = new System.Drawing.Font("Segoe UI", 9)
            };
            this.Controls.Add(_lblCurrentSize);

            // Секция нового изображения
            Label lblNew = new Label
            {
                Text = "Новое:",
                Location = new System.Drawing.Point(130, 45),
                Size = new System.Drawing.Size(100, 20),
                Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold)
            };
            this.Controls.Add(lblNew);

            // Создаем PictureBox для нового изображения с рамкой
            Panel newPanel = new Panel
            {
                Location = new System.Drawing.Point(130, 65),
                Size = new System.Drawing.Size(100, 100),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = System.Drawing.Color.FromArgb(240, 240, 240)
            };

            _newImageBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = System.Drawing.Color.FromArgb(240, 240, 240),
                Image = null
            };
            newPanel.Controls.Add(_newImageBox);
            this.Controls.Add(newPanel);

            _lblNewSize = new Label
            {
                Location = new System.Drawing.Point(130, 175),
                Size = new System.Drawing.Size(100, 20),
                Text = "Размер: --×--",
                Font = new System.Drawing.Font("Segoe UI", 9),
                ForeColor = System.Drawing.Color.Gray
            };
            this.Controls.Add(_lblNewSize);

            // Группа управления смещением
            GroupBox moveGroup = new GroupBox
            {
                Text = "Перемещение изображения",
                Location = new System.Drawing.Point(250, 45),
                Size = new System.Drawing.Size(200, 160),
                Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold),
                BackColor = System.Drawing.Color.FromArgb(165, 236, 162),
                ForeColor = System.Drawing.Color.Black,
                FlatStyle = FlatStyle.Standard
            };

            _btnMoveLeft = new Button
            {
                Text = "←",
                Location = new System.Drawing.Point(35, 50),
                Size = new System.Drawing.Size(40, 30)
            };

            _btnMoveRight = new Button
            {
                Text = "→",
                Location = new System.Drawing.Point(125, 50),
                Size = new System.Drawing.Size(40, 30)
            };

            _btnMoveUp = new Button
            {
                Text = "↑",
                Location = new System.Drawing.Point(80, 25),
                Size = new System.Drawing.Size(40, 30)
            };

            _btnMoveDown = new Button
            {
                Text = "↓",
                Location = new System.Drawing.Point(80, 75),
                Size = new System.Drawing.Size(40, 30)
            };

            _lblOffsetX = new Label
            {
                Text = "X:",
                Location = new System.Drawing.Point(10, 120),
                Size = new System.Drawing.Size(20, 20)
            };

            // The -200..200 range is also the clamp that SetOffset applies to every offset change,
            // including those from the arrow buttons.
            _offsetX = new NumericUpDown
            {
                Location = new System.Drawing.Point(30, 118),
                Size = new System.Drawing.Size(60, 25),
                Minimum = -200,
                Maximum = 200,
                Value = (decimal)_imageElement.OffsetX
            };

            _lblOffsetY = new Label
            {
                Text = "Y:",
                Location = new System.Drawing.Point(100, 120),
                Size = new System.Drawing.Size(20, 20)
            };

            _offsetY = new NumericUpDown
            {
                Location = new System.Drawing.Point(120, 118),
                Size = new System.Drawing.Size(60, 25),
                Minimum = -200,
                Maximum = 200,
                Value = (decimal)_imageElement.OffsetY
            };

            // Each arrow click moves the image 5 units along one axis, with up and left being
            // negative. For example, right from X=198 asks for 203, which SetOffset clamps to 200.
            _btnMoveLeft.Click += (s, e) => ChangeOffset(-5, 0);
            _btnMoveRight.Click += (s, e) => ChangeOffset(5, 0);
            _btnMoveUp.Click += (s, e) => ChangeOffset(0, -5);
            _btnMoveDown.Click += (s, e) => ChangeOffset(0, 5);

            // Pairs the new spin value with the element's other, unchanged offset, so editing X
            // never disturbs Y.
            _offsetX.ValueChanged += (s, e) =>
            {
                SetOffset((int)_offsetX.Value, (int)_imageElement.OffsetY);
            };

            // Mirrors the X handler: the spin box supplies Y and the element supplies X.
            _offsetY.ValueChanged += (s, e) =>
            {
                SetOffset((int)_imageElement.OffsetX, (int)_offsetY.Value);
            };

            moveGroup.Controls.AddRange(new Control[] {
                _btnMoveLeft, _btnMoveRight, _btnMoveUp, _btnMoveDown,
                _lblOffsetX, _offsetX, _lblOffsetY, _offsetY
            });

            // Группа управления масштабом
            _scaleGroup = new GroupBox
            {
                Text = "Масштаб изображения",
                Location = new System.Drawing.Point(470, 45),
                Size = new System.Drawing.Size(180, 130),
                Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold)
            };

            _lblCurrentScale = new Label
            {
                Text = $"Текущий размер: {_imageElement.Width}×{_imageElement.Height}",
                Location = new System.Drawing.Point(10, 25),
                Size = new System.Drawing.Size(160, 20),
                Font = new System.Drawing.Font("Segoe UI", 8)
            };

            Button btnScaleDown = new Button
            {
                Text = "− Уменьшить",
                Location = new System.Drawing.Point(10, 55),
                Size = new System.Drawing.Size(70, 30),
                BackColor = System.Drawing.Color.FromArgb(70, 130, 200),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };

            Button btnScaleUp = new Button
            {
                Text = "+ Увеличить",
                Location = new System.Drawing.Point(90, 55),
                Size = new System.Drawing.Size(70, 30),
                BackColor = System.Drawing.Color.FromArgb(70, 130, 200),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };

            Label lblScaleInfo = new Label
            {
                Text = "",
                Location = new System.Drawing.Point(10, 95),
                Size = new System.Drawing.Size(160, 25),
                Font = new System.Drawing.Font("Segoe UI", 8),
                ForeColor = System.Drawing.Color.Gray
            };

            // Shrinks by 10% or grows by 10% from the element's current Width/Height on each
            // click, so repeated clicks compound.
            btnScaleDown.Click += (s, e) => ScaleImage(0.9f);
            btnScaleUp.Click += (s, e) => ScaleImage(1.1f);

            _scaleGroup.Controls.AddRange(new Control[] { _lblCurrentScale, btnScaleDown, btnScaleUp, lblScaleInfo });
            this.Controls.Add(_scaleGroup);

            this.Controls.Add(moveGroup);

            // Кнопка замены
            _btnReplace = new Button
            {
                Text = "Заменить",
                Location = new System.Drawing.Point(40, 200),
                Size = new System.Drawing.Size(120, 35),
                BackColor = System.Drawing.Color.FromArgb(0, 150, 100),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            _btnReplace.Click += BtnReplace_Click;
            this.Controls.Add(_btnReplace);

            // Загружаем текущее изображение
            LoadCurrentImage();
        }

        /// <summary>
        /// Turns a relative nudge into an absolute target by adding the delta to the element's
        /// stored offset, then lets SetOffset clamp and apply it.
        /// </summary>
        private void ChangeOffset(int deltaX, int deltaY)
        {
            SetOffset(_imageElement.OffsetX + deltaX, _imageElement.OffsetY + deltaY);
        }

        /// <summary>
        /// Single path for all offset edits. It clamps to the spin boxes' range, writes the
        /// element, then mirrors the values back into the spin boxes so the buttons and the boxes
        /// never disagree.
        /// </summary>
        private void SetOffset(int x, int y)
        {
            // Math.Max/Min work in decimal here because Minimum/Maximum are decimal. For example,
            // x=-250 becomes -200 and is cast back to int.
            x = (int)Math.Max(_offsetX.Minimum, Math.Min(_offsetX.Maximum, x));
            y = (int)Math.Max(_offsetY.Minimum, Math.Min(_offsetY.Maximum, y));

            _imageElement.OffsetX = x;
            _imageElement.OffsetY = y;

            // Обновляем NumericUpDown
            _offsetX.Value = x;
            // Setting a spin value raises its ValueChanged only when the value differs. By then
            // the element already holds the same numbers, so the handler re-enters SetOffset with
            // identical values.
            _offsetY.Value = y;

            // Notifies the owner after the element and both spin boxes already show the final
            // values.
            _onChange?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called from outside to stage a replacement. A null symbol, or one whose GetImage returns
        /// null, is ignored and leaves any earlier staged image and the button state unchanged.
        /// </summary>
        public void SetNewImageFromSymbol(CustomSymbol symbol)
        {
            if (symbol != null && symbol.GetImage() != null)
            {
                // Stores the image and the symbol's declared size together so BtnReplace_Click
                // applies all three as one unit.
                _selectedNewImage = symbol.GetImage();
                _selectedWidth = symbol.Width;
                _selectedHeight = symbol.Height;

                // ОТОБРАЖАЕМ НОВОЕ ИЗОБРАЖЕНИЕ
                _newImageBox.Image = symbol.GetImage();
                _lblNewSize.Text = $"Размер: {symbol.Width}×{symbol.Height}";
                // Enabling Replace here is what makes the staged image usable.
                _btnReplace.Enabled = true;
            }
        }

        /// <summary>
        /// Refreshes the left preview and size label from the element. It runs at construction and
        /// after every replace or rescale, so the preview always follows the element's image.
        /// </summary>
        private void LoadCurrentImage()
        {
            var image = _imageElement.GetImage();
            if (image != null)
            {
                _currentImageBox.Image = image;
                _lblCurrentSize.Text = $"Размер: {_imageElement.Width}×{_imageElement.Height}";
            }
            else
            {
                // Если изображения нет - показываем пустой прямоугольник с текстом
                _currentImageBox.Image = null;
                // With no image, the label falls back to a placeholder and ignores Width/Height,
                // since no picture backs them.
                _lblCurrentSize.Text = "Размер: --×-- (изображение не загружено)";
            }
        }

        /// <summary>
        /// Commits the staged image to the element. It then re-encodes the Base64 copy, refreshes
        /// the preview, clears the staging area and disables the button so the same image is not
        /// applied twice.
        /// </summary>
        private void BtnReplace_Click(object sender, EventArgs e)
        {
            // Guards against a click when nothing is staged; the disabled button normally prevents
            // this.
            if (_selectedNewImage == null) return;

            // Обновляем изображение
            _imageElement.SetImage((System.Drawing.Bitmap)_selectedNewImage);
            // Width and Height come from the symbol, and Baseline is set to half the height using
            // integer division. For example, height 45 gives baseline 22.
            _imageElement.Width = _selectedWidth;
            _imageElement.Height = _selectedHeight;
            _imageElement.Baseline = _selectedHeight / 2;

            // ОБНОВЛЯЕМ imageBase64 для сохранения
            UpdateImageBase64();

            // Обновляем отображение
            LoadCurrentImage();
            // Empties the right-hand preview and label so the panel shows that nothing is pending.
            _newImageBox.Image = null;
            _lblNewSize.Text = "Размер: --×--";
            _btnReplace.Enabled = false;
            _selectedNewImage = null;

            // The owner hears of the change before the confirmation box opens, so the change is
            // reported even while the dialog waits.
            _onChange?.Invoke(this, EventArgs.Empty);
            CustomMessageBox.Show("Изображение заменено!", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Reads the element's image back and stores it as PNG bytes in Base64. It must run after
        /// SetImage, or the text copy would still hold the previous picture.
        /// </summary>
        private void UpdateImageBase64()
        {
            var image = _imageElement.GetImage();
            // No image means no encoded copy; the Base64 field is cleared instead of left stale.
            if (image == null)
            {
                _imageElement.ImageBase64 = null;
                return;
            }

            using (var ms = new System.IO.MemoryStream())
            {
                // PNG keeps the pixels lossless, including transparency, so re-encoding after each
                // edit loses no detail.
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                _imageElement.ImageBase64 = Convert.ToBase64String(ms.ToArray());
            }
        }
        /// <summary>
        /// Redraws the current image at the new size into a fresh bitmap and makes that bitmap the
        /// element's image. Each step resamples the previous result rather than the original, so
        /// repeated scaling accumulates resampling.
        /// </summary>
        private void ScaleImage(float factor)
        {
            var originalImage = _imageElement.GetImage();
            // With no image there is nothing to redraw, so the sizes and the baseline stay as they
            // are.
            if (originalImage == null) return;

            // Вычисляем новые размеры
            int newWidth = (int)(_imageElement.Width * factor);
            // The float product is truncated toward zero by the int cast before the limits below
            // apply.
            int newHeight = (int)(_imageElement.Height * factor);

            // Ограничиваем минимальный и максимальный размер
            if (newWidth < 10) newWidth = 10;
            // Each side is clamped to 10..200 on its own, which can change the aspect ratio. For
            // example, 195×20 grown by 10% becomes 200×22, and a 10-pixel side shrunk stays 10.
            if (newHeight < 10) newHeight = 10;
            if (newWidth > 200) newWidth = 200;
            if (newHeight > 200) newHeight = 200;

            // Создаем масштабированное изображение
            Bitmap scaledImage = new Bitmap(newWidth, newHeight);
            // The Graphics is disposed once drawing ends. The bitmap itself is kept, because it
            // becomes the element's image.
            using (Graphics g = Graphics.FromImage(scaledImage))
            {
                // High-quality bicubic interpolation gives smoother results when resizing, at the
                // cost of speed.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(originalImage, 0, 0, newWidth, newHeight);
            }

            // Same update order as a replace: image, then size, then baseline at half the new
            // height, then the Base64 copy.
            _imageElement.SetImage(scaledImage);
            _imageElement.Width = newWidth;
            _imageElement.Height = newHeight;
            _imageElement.Baseline = newHeight / 2;

            // Обновляем imageBase64
            UpdateImageBase64();

            // Re-reads the element so the left preview and its size label show the rescaled
            // picture.
            LoadCurrentImage();

            // Обновляем отображение размера в группе
            var scaleLabel = _scaleGroup.Controls.OfType<Label>()
                .FirstOrDefault(l => l.Text.StartsWith("Текущий размер"));
            // Finds the size label by its text prefix. The update is skipped if no label in the
            // group starts with that text.
            if (scaleLabel != null)
            {
                scaleLabel.Text = $"Текущий размер: {newWidth}×{newHeight}";
            }

            // Fires after the image, size, Base64 copy and both labels are updated, so the owner
            // sees a consistent element.
            _onChange?.Invoke(this, EventArgs.Empty);
        }
    }
}
