using Microsoft.Xna.Framework;

namespace Melraren
{
    public static class HTTPFormat
    {
        /// <summary>
        /// Returns the hex value of a <see cref="Color"/>.
        /// </summary>
        /// <param name="color">The <see cref="Color"/> value.</param>
        /// <returns>The hex value of the <see cref="Color"/> value.</returns>
        public static string ToHex(this Color color)
        {
            // Alpha is dropped and X2 pads each channel to two uppercase digits, so (255, 8, 0)
            // gives "#FF0800".
            return "#" + $"{color.R:X2}" + $"{color.G:X2}" + $"{color.B:X2}";
        }            
    }
}
