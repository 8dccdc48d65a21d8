/*
 * Maps a number to a colour on a two-colour scale; the double and float overloads convert to
 * decimal and share MapValue(decimal), which clamps the value and then blends each channel through
 * Blend.
 */
using System;
using System.Drawing;

namespace garviRa
{
    /// <summary>
    /// Two-colour scale: alpha, red, green and blue each blend linearly from minColor at min to
    /// maxColor at max; values outside the range get the end colour.
    /// </summary>
    public class ColorMapper : IColorMapper
    {
        private decimal _min;
        private decimal _max;
        private Color _minColor;
        private Color _maxColor;

        public ColorMapper(decimal min, decimal max, Color minColor, Color maxColor)
        {
            _min = min;
            _max = max;
            _minColor = minColor;
            _maxColor = maxColor;
        }

        public Color MapValue(decimal val)
        {
            if (val <= _min)
            {
                return _minColor;
            }
            if (val >= _max)
            {
                return _maxColor;
            }
            // This line is reached only when _min < val < _max, so the divisor is positive and
            // fraction lies between 0 and 1; with min 0, max 10 and val 2.5 it is 0.25.
            decimal fraction = (val - _min) / (_max - _min);
            return Color.FromArgb(Blend(_minColor.A, _maxColor.A, fraction), Blend(_minColor.R, _maxColor.R, fraction),
                Blend(_minColor.G, _maxColor.G, fraction), Blend(_minColor.B, _maxColor.B, fraction));
        }

        private static int Blend(byte from, byte to, decimal fraction)
        {
            // Math.Round sends exact halves to the even neighbour; blending 0 to 255 at 0.25 gives
            // 63.75, which rounds to 64.
            return (int)Math.Round(from + (to - from) * fraction);
        }

        #region IColorMapper Members

        public Color MapValue(double val)
        {
            return MapValue(Convert.ToDecimal(val));
        }

        public Color MapValue(float val)
        {
            return MapValue(Convert.ToDecimal(val));
        }

        #endregion
    }
}
