/*
 * Draws a scroll bar itself and turns mouse input into a clamped Value. The thumb's length and
 * position come from Minimum, Maximum and LargeChange, measured along the axis a subclass picks.
 * Pressing on the thumb starts a drag, pressing on the track pages by LargeChange, and the wheel
 * steps by SmallChange. Every change goes through the Value setter, which clamps and raises
 * ValueChanged only on a real change.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTor
{
    /// <summary>
    /// Owner-drawn scroll bar. Value runs from Minimum to Maximum (Maximum is the largest reachable
    /// offset, as the panels set it); LargeChange is the visible part and sets the thumb length.
    /// </summary>
    public abstract class CustomScrollBar : Control
    {
        /// <summary>
        /// Keeps the thumb grabbable over long ranges; ThumbLength still caps it at the track
        /// length.
        /// </summary>
        private const int MinThumbLength = 20;

        /// <summary>
        /// Fixed at construction; it picks Y or X for the layout and for mouse positions.
        /// </summary>
        private readonly bool _vertical;
        private int _minimum;
        private int _maximum = 100;
        private int _value;
        private int _smallChange = 1;
        private int _largeChange = 10;
        private Color _trackColor = Color.FromArgb(240, 240, 240);
        private Color _thumbColor = Color.FromArgb(160, 160, 160);
        private Color _thumbHoverColor = Color.FromArgb(120, 120, 120);
        private Color _borderColor = Color.FromArgb(180, 180, 180);
        private bool _thumbHover;
        private bool _dragging;
        /// <summary>
        /// Distance from the thumb start to the press point, kept so the thumb does not jump under
        /// the mouse while dragging.
        /// </summary>
        private int _dragOffset;

        public event EventHandler ValueChanged;

        protected CustomScrollBar(bool vertical)
        {
            _vertical = vertical;
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw, true);
            Size = vertical ? new Size(12, 100) : new Size(100, 12);
        }

        /// <summary>
        /// Raising Minimum above Maximum pulls Maximum up with it. Value is then re-clamped, which
        /// can raise ValueChanged.
        /// </summary>
        public int Minimum
        {
            get => _minimum;
            set
            {
                _minimum = value;
                if (_maximum < value) _maximum = value;
                Value = _value;
                Invalidate();
            }
        }

        /// <summary>
        /// Lowering Maximum below Minimum pulls Minimum down with it, then re-clamps Value.
        /// </summary>
        public int Maximum
        {
            get => _maximum;
            set
            {
                _maximum = value;
                if (_minimum > value) _minimum = value;
                Value = _value;
                Invalidate();
            }
        }

        public int Value
        {
            get => _value;
            set
            {
                // For example, with Minimum 0 and Maximum 100, setting 130 stores 100.
                int v = Math.Max(_minimum, Math.Min(_maximum, value));
                // Returning early means repeating the same value raises no event and causes no
                // repaint.
                if (v == _value) return;
                _value = v;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Does not repaint, because SmallChange only affects wheel steps.
        /// </summary>
        public int SmallChange
        {
            get => _smallChange;
            set => _smallChange = value;
        }

        public int LargeChange
        {
            get => _largeChange;
            set { _largeChange = value; Invalidate(); }
        }

        public Color TrackColor
        {
            get => _trackColor;
            set { _trackColor = value; Invalidate(); }
        }

        public Color ThumbColor
        {
            get => _thumbColor;
            set { _thumbColor = value; Invalidate(); }
        }

        public Color ThumbHoverColor
        {
            get => _thumbHoverColor;
            set { _thumbHoverColor = value; Invalidate(); }
        }

        public Color BorderColor
        {
            get => _borderColor;
            set { _borderColor = value; Invalidate(); }
        }

        private int TrackLength => _vertical ? ClientSize.Height : ClientSize.Width;

        /// <summary>
        /// Example: a 200-pixel track, range 300 and LargeChange 100 give 200*100/400 = 50 pixels.
        /// A zero range fills the track, and the long cast keeps the product from overflowing.
        /// </summary>
        private int ThumbLength
        {
            get
            {
                int track = TrackLength;
                int range = _maximum - _minimum;
                if (range <= 0) return track;
                int page = Math.Max(1, _largeChange);
                int len = (int)((long)track * page / (range + page));
                // A computed length of 5 becomes 20; a track shorter than 20 gets the whole track.
                return Math.Min(track, Math.Max(MinThumbLength, len));
            }
        }

        /// <summary>
        /// Example: 150 free pixels and Value 150 of range 300 place the thumb at 75.
        /// </summary>
        private int ThumbStart
        {
            get
            {
                int range = _maximum - _minimum;
                if (range <= 0) return 0;
                return (int)((long)(TrackLength - ThumbLength) * (_value - _minimum) / range);
            }
        }

        private Rectangle ThumbRect
        {
            get
            {
                // The thumb is inset 2 pixels on the cross axis.
                return _vertical
                    ? new Rectangle(2, ThumbStart, ClientSize.Width - 4, ThumbLength)
                    : new Rectangle(ThumbStart, 2, ThumbLength, ClientSize.Height - 4);
            }
        }

        private int AlongAxis(Point p) => _vertical ? p.Y : p.X;

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var track = new SolidBrush(_trackColor))
                g.FillRectangle(track, ClientRectangle);
            using (var thumb = new SolidBrush(_thumbHover || _dragging ? _thumbHoverColor : _thumbColor))
                g.FillRectangle(thumb, ThumbRect);
            // Width and Height minus 1 keep the right and bottom border edges inside the client
            // area.
            using (var border = new Pen(_borderColor))
                g.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;

            int pos = AlongAxis(e.Location);
            if (ThumbRect.Contains(e.Location))
            {
                _dragging = true;
                _dragOffset = pos - ThumbStart;
                Invalidate();
            }
            else if (pos < ThumbStart)
            {
                // Each press pages once toward the click; holding the button does not repeat.
                Value -= _largeChange;
            }
            else
            {
                Value += _largeChange;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
            {
                // When the thumb fills the track there is no free space, so dragging changes
                // nothing and no division by zero occurs.
                int free = TrackLength - ThumbLength;
                if (free <= 0) return;
                int start = AlongAxis(e.Location) - _dragOffset;
                // This is the inverse of ThumbStart: start 75 with 150 free pixels and range 300
                // gives 150. Drags past either end are clamped by Value.
                Value = _minimum + (int)((long)start * (_maximum - _minimum) / free);
                return;
            }

            bool hover = ThumbRect.Contains(e.Location);
            if (hover != _thumbHover)
            {
                _thumbHover = hover;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_dragging)
            {
                _dragging = false;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_thumbHover)
            {
                _thumbHover = false;
                Invalidate();
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Uses only the sign of Delta, so each event moves one SmallChange regardless of its
            // size. A positive Delta lowers Value.
            Value -= Math.Sign(e.Delta) * _smallChange;
        }
    }

    /// <summary>
    /// Vertical variant: Y is the axis.
    /// </summary>
    public class CustomVScrollBar : CustomScrollBar
    {
        public CustomVScrollBar() : base(true) { }
    }

    /// <summary>
    /// Horizontal variant: X is the axis.
    /// </summary>
    public class CustomHScrollBar : CustomScrollBar
    {
        public CustomHScrollBar() : base(false) { }
    }
}
