/*
 * Integer range whose factor is computed in float, while SetFactor truncates toward zero.
 */
using Microsoft.Xna.Framework;
using System;
using System.Linq;

namespace ThreeDee.Maths
{
    public class RangedInt : Ranged<int>
    {
        public RangedInt() : base(0, 0, 0)
        {
        }

        public RangedInt(int value, int min, int max) : base(value, min, max)
        {
        }

        public override int GetRange()
        {
            return Max - Min;
        }

        public override float GetFactor()
        {
            // The float cast avoids integer division, so 3 of a range of 10 gives 0.3 rather than
            // 0.
            return (Value - Min) / (float)GetRange();
        }

        public override void SetFactor(float factor)
        {
            // With Min 0 and Max 10, SetFactor(0.39) gives 3.9, which is cut to 3, not rounded to
            // 4.
            Value = (int)(factor * GetRange()) + Min;
        }

        protected override int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }
}
