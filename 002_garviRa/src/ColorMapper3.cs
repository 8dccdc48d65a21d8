/*
 * Maps a number to a color across three anchor colors by splitting the range at its midpoint and
 * passing each half to its own two-color ColorMapper. Double and float inputs become decimals
 * first.
 */
using System;
using System.Drawing;

namespace garviRa
{
    public class ColorMapper3 : IColorMapper
    {
        private ColorMapper _mapperless;
        private ColorMapper _mappergreater;
        private decimal _avg;

        public ColorMapper3(decimal min, decimal max, Color minColor, Color middleColor, Color maxColor)
        {
            // The split point is the plain average: min -10, max 30 gives 10.
            _avg = (min + max) / 2;
            _mapperless = new ColorMapper(min, _avg, minColor, middleColor);
            _mappergreater = new ColorMapper(_avg, max,  middleColor, maxColor);
        }

        /// <summary>
        /// Builds a range centered on zero: 5 gives -5 to 5.
        /// </summary>
        public ColorMapper3(decimal absolutvalue, Color minColor, Color middleColor, Color maxColor)
            : this(-absolutvalue, absolutvalue, minColor, middleColor, maxColor)
        {            
        }

        public Color MapValue(decimal val) 
        {
            // A value equal to the midpoint goes to the lower mapper, whose upper end is
            // middleColor.
            if (val <= _avg)
            {
                return _mapperless.MapValue(val);
            }
            return _mappergreater.MapValue(val);
        }

        #region IColorMapper Members

        /// <summary>
        /// Convert.ToDecimal throws OverflowException for NaN, infinity or values beyond the
        /// decimal range.
        /// </summary>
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
