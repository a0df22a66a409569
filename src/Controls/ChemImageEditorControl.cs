/*
 * Edits a ChemImageElement in place: it shows the current image beside a pending replacement,
 * moves the image by an offset and resizes it. A replacement arrives from outside through
 * SetNewImageFromSymbol, which fills the right-hand preview and enables the Replace button;
 * clicking that button copies the pending bitmap and size into the element. Offset buttons and
 * spinners all lead into SetOffset, and the scale buttons lead into ScaleImage. Each change writes
 * straight to the element, re-encodes the stored PNG Base64 text where the image changed, and then
 * raises the onChange callback so the owner can redraw.
 */
using PelsaTor.Forms;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PelsaTor.Controls
{
    public class ChemImageEditorControl : UserControl
    {
        private ChemImageElement _imageElement;
        private PictureBox _currentImageBox;
        private PictureBox _newImageBox;
        private Button _btnReplace;
        private Label _lblCurrentSize;
        private Label _lblNewSize;
        /// <summary>
        /// Pending replacement picked by SetNewImageFromSymbol. It is non-null exactly while the
        /// Replace button is enabled, and it is cleared after a replacement.
        /// </summary>
        private Image? _selectedNewImage;
        /// <summary>
        /// Size taken from the symbol's Width and Height rather than from the bitmap's pixel size;
        /// it is applied to the element only when Replace is clicked.
        /// </summary>
        private int _selectedWidth;
        private int _selectedHeight;
        /// <summary>
        /// Optional callback raised after each change to the element; when it is null, no one is
        /// notified.
        /// </summary>
        private EventHandler? _onChange;
        private Button _btnMoveLeft;
        private Button _btnMoveRight;
        private Button _btnMoveUp;
        private Button _btnMoveDown;
        private NumericUpDown _offsetX;
        private NumericUpDown _offsetY;
        private Label _lblOffsetX;
        private Label _lblOffsetY;
        private Label _lblCurrentScale;
        /// <summary>
        /// Kept as a field so ScaleImage can find the size label inside it after resizing.
        /// </summary>
        private GroupBox _scaleGroup;

        public ChemImageEditorControl(ChemImageElement imageElement, EventHandler? onChange)
        {
            _imageElement = imageElement;
            _onChange = onChange;
            this.Size = new Size(700, 240);
            this.BackColor = Color.FromArgb(230, 248, 221);
            this.Padding = new Padding(10);
            this.AutoScroll = true;

            var title = new Label
            {
                Text = "Редактор изображения",
                Location = new Point(10, 10),
                Size = new Size(200, 25),
                Font = new Font("Segoe UI", 11, FontStyle.Bold)
            };
            this.Controls.Add(title);

            var currentLabel = new Label
            {
                Text = "Текущее:",
                Location = new Point(10, 45),
                Size = new Size(100, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(currentLabel);

            var currentPanel = new Panel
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
            this.Controls.Add(currentPanel);

            _lblCurrentSize = new Label
            {
                Location = new Point(10, 175),
                Size = new Size(100, 20),
                Text = "Размер: --×--",
                Font = new Font("Segoe UI", 9)
            };
            this.Controls.Add(_lblCurrentSize);

            var newLabel = new Label
            {
                Text = "Новое:",
                Location = new Point(130, 45),
                Size = new Size(100, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(newLabel);

            var newPanel = new Panel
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
            this.Controls.Add(newPanel);

            _lblNewSize = new Label
            {
                Location = new Point(130, 175),
                Size = new Size(100, 20),
                Text = "Размер: --×--",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.Gray
            };
            this.Controls.Add(_lblNewSize);

            var offsetGroup = new GroupBox
            {
                Text = "Перемещение изображения",
                Location = new Point(250, 45),
                Size = new Size(200, 160),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                BackColor = Color.FromArgb(165, 236, 162),
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Standard
            };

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

            _lblOffsetX = new Label
            {
                Text = "X:",
                Location = new Point(10, 120),
                Size = new Size(20, 20)
            };
            // The element's OffsetX must already lie in -200..200, because NumericUpDown throws
            // when Value is set outside Minimum..Maximum; the same holds for OffsetY below.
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

            // Each arrow click shifts the image by 5 units. Up is negative Y and down is positive,
            // so Y grows downward.
            _btnMoveLeft.Click += (s, e) => ChangeOffset(-5, 0);
            _btnMoveRight.Click += (s, e) => ChangeOffset(5, 0);
            _btnMoveUp.Click += (s, e) => ChangeOffset(0, -5);
            _btnMoveDown.Click += (s, e) => ChangeOffset(0, 5);
            // Each spinner passes the element's current value for the other axis, so changing one
            // spinner moves only its own axis.
            _offsetX.ValueChanged += (s, e) => SetOffset((int)_offsetX.Value, _imageElement.OffsetY);
            _offsetY.ValueChanged += (s, e) => SetOffset(_imageElement.OffsetX, (int)_offsetY.Value);

            offsetGroup.Controls.AddRange(new Control[] { _btnMoveLeft, _btnMoveRight, _btnMoveUp, _btnMoveDown, _lblOffsetX, _offsetX, _lblOffsetY, _offsetY });

            _scaleGroup = new GroupBox
            {
                Text = "Масштаб изображения",
                Location = new Point(470, 45),
                Size = new Size(180, 130),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };

            // Shows the element's logical Width×Height, which ScaleImage rewrites after each
            // resize.
            _lblCurrentScale = new Label
            {
                Text = $"Текущий размер: {_imageElement.Width}×{_imageElement.Height}",
                Location = new Point(10, 25),
                Size = new Size(160, 20),
                Font = new Font("Segoe UI", 8)
            };

            var btnScaleDown = new Button
            {
                Text = "− Уменьшить",
                Location = new Point(10, 55),
                Size = new Size(70, 30),
                BackColor = Color.FromArgb(70, 130, 200),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };

            var btnScaleUp = new Button
            {
                Text = "+ Увеличить",
                Location = new Point(90, 55),
                Size = new Size(70, 30),
                BackColor = Color.FromArgb(70, 130, 200),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };

            var lblScaleHint = new Label
            {
                Text = "",
                Location = new Point(10, 95),
                Size = new Size(160, 25),
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.Gray
            };

            // Shrink and grow scale the element's current size by 10 percent, so repeated clicks
            // compound: two grow clicks take a width of 50 to 55 and then to 60.
            btnScaleDown.Click += (s, e) => ScaleImage(0.9f);
            btnScaleUp.Click += (s, e) => ScaleImage(1.1f);

            _scaleGroup.Controls.AddRange(new Control[] { _lblCurrentScale, btnScaleDown, btnScaleUp, lblScaleHint });
            this.Controls.Add(_scaleGroup);

            this.Controls.Add(offsetGroup);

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
            this.Controls.Add(_btnReplace);

            // Runs last because it writes into _currentImageBox and _lblCurrentSize, which must
            // exist by then.
            LoadCurrentImage();
        }

        /// <summary>
        /// Relative move: adds the delta to the element's stored offset. With OffsetX at 198, a
        /// right click asks for 203, which SetOffset clamps to 200.
        /// </summary>
        private void ChangeOffset(int deltaX, int deltaY)
        {
            SetOffset(_imageElement.OffsetX + deltaX, _imageElement.OffsetY + deltaY);
        }

        /// <summary>
        /// Clamps to the same -200..200 range as the spinners, then writes the element before the
        /// spinners. Setting a spinner raises its ValueChanged, which calls back into this method
        /// with the values just stored. Because the element already holds them, the nested call
        /// assigns unchanged values, and the chain ends once neither spinner changes.
        /// </summary>
        private void SetOffset(int x, int y)
        {
            x = Math.Max(-200, Math.Min(200, x));
            y = Math.Max(-200, Math.Min(200, y));
            _imageElement.OffsetX = x;
            _imageElement.OffsetY = y;
            _offsetX.Value = x;
            _offsetY.Value = y;
            _onChange?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ignores a null symbol, or one whose GetImage returns null, and leaves any earlier
        /// pending selection in place. Only a symbol with an image fills the preview and enables
        /// Replace.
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
        /// Refreshes the left preview and size label from the element. With no image, the box is
        /// emptied and the label says nothing is loaded.
        /// </summary>
        private void LoadCurrentImage()
        {
            var currentImage = _imageElement.GetImage();
            if (currentImage != null)
            {
                _currentImageBox.Image = currentImage;
                _lblCurrentSize.Text = $"Размер: {_imageElement.Width}×{_imageElement.Height}";
            }
            else
            {
                _currentImageBox.Image = null;
                _lblCurrentSize.Text = "Размер: --×-- (изображение не загружено)";
            }
        }

        /// <summary>
        /// Commits the pending image: the element takes its bitmap and the symbol's size, with
        /// Baseline set to half the height by integer division (a height of 45 gives 22). The
        /// pending selection is then cleared and Replace is disabled, so a second click needs a new
        /// symbol.
        /// </summary>
        private void BtnReplace_Click(object? sender, EventArgs e)
        {
            if (_selectedNewImage == null) return;

            // The pending image must be a Bitmap; any other Image subclass makes this cast throw
            // InvalidCastException.
            _imageElement.SetImage((Bitmap)_selectedNewImage);
            _imageElement.Width = _selectedWidth;
            _imageElement.Height = _selectedHeight;
            _imageElement.Baseline = _selectedHeight / 2;

            // Runs after SetImage so that the Base64 text encodes the new image, not the old one.
            UpdateImageBase64();

            LoadCurrentImage();

            _newImageBox.Image = null;
            _lblNewSize.Text = "Размер: --×--";
            _btnReplace.Enabled = false;
            _selectedNewImage = null;

            _onChange?.Invoke(this, EventArgs.Empty);

            CustomMessageBox.Show("Изображение заменено!", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Keeps ImageBase64 in step with the element's bitmap by encoding it as PNG. When the
        /// element has no image, the text is set to null.
        /// </summary>
        private void UpdateImageBase64()
        {
            var image = _imageElement.GetImage();
            if (image == null)
            {
                _imageElement.ImageBase64 = null;
                return;
            }

            using var ms = new MemoryStream();
            image.Save(ms, ImageFormat.Png);
            _imageElement.ImageBase64 = Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Resizes relative to the element's Width and Height, not the bitmap's pixel size. Each
        /// dimension is multiplied, truncated by the int cast and clamped to 10..200 on its own, so
        /// the aspect ratio can change at the limits: 190×100 grown by 1.1 becomes 200×110.
        /// </summary>
        private void ScaleImage(float factor)
        {
            var image = _imageElement.GetImage();
            // With no image there is nothing to resample, so the element's size stays as it was.
            if (image == null) return;

            int newWidth = (int)(_imageElement.Width * factor);
            int newHeight = (int)(_imageElement.Height * factor);

            if (newWidth < 10) newWidth = 10;
            if (newHeight < 10) newHeight = 10;
            if (newWidth > 200) newWidth = 200;
            if (newHeight > 200) newHeight = 200;

            // A new bitmap of the target size is drawn from the current one with bicubic
            // filtering, so the stored pixels change size and not only the element's numbers.
            var resizedImage = new Bitmap(newWidth, newHeight);
            using (var graphics = Graphics.FromImage(resizedImage))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, 0, 0, newWidth, newHeight);
            }

            _imageElement.SetImage(resizedImage);
            _imageElement.Width = newWidth;
            _imageElement.Height = newHeight;
            // Baseline follows the new height the same way as in BtnReplace_Click.
            _imageElement.Baseline = newHeight / 2;

            UpdateImageBase64();

            LoadCurrentImage();

            // Finds the size label in the scale group by its text prefix and rewrites it with the
            // new size.
            var scaleGroup = _scaleGroup.Controls.OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("Текущий размер"));
            if (scaleGroup != null)
                scaleGroup.Text = $"Текущий размер: {newWidth}×{newHeight}";

            _onChange?.Invoke(this, EventArgs.Empty);
        }
    }
}
