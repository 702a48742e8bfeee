/*
 * Integer filter with its own linear step and clamp. It has no eased form, so SmoothStep falls
 * back to this Lerp.
 */
using System;
using System.Linq;

namespace ThreeDee.Maths
{
    public class FilterInt : FilterClamp<int>
    {
        public override int Lerp(int a, int b, float factor)
        {
            int diff = (b - a);
            // The cast truncates toward zero: from 0 to 10 at factor 0.15 the step is 1, not 1.5.
            return a + (int)(diff * factor);
        }

        public override int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(value, max));
        }

        public FilterInt(GetValue getValue, float springFactor) : base(getValue, springFactor)
        {
        }

        public FilterInt(GetValue getValue, float springFactor, int minValue, int maxValue) : 
            base(getValue, springFactor, minValue, maxValue)
        {
        }
    }
}
