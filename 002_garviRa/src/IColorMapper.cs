using System.Drawing;

namespace garviRa
{
    /// <summary>
    /// Interface IColorMapper
    /// </summary>
    public interface IColorMapper
    {
        /// <summary>
        /// Map a value to a color
        /// </summary>
        /// <param name="val">Value to be mapped.</param>
        /// <returns>Color</returns>
        Color MapValue(decimal val);
        /// <summary>
        /// The overloads let callers pass a double without converting it to decimal first.
        /// Implementations should map equal values alike across all three overloads.
        /// </summary>
        Color MapValue(double val);
        Color MapValue(float val);
    }
}
