/*
 * Pairs a pen color with a line thickness.
 */
using System.Drawing;

namespace PelsaTor.Models
{
    public class PenSettings
    {
        public Color Color { get; set; }
        public float Thickness { get; set; }
    }
}
