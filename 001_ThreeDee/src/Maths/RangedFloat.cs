/*
 * Float range whose factor maps linearly between Min and Max: with Min 10 and Max 30, Value 15
 * gives 0.25, and SetFactor(0.5) sets 20.
 */
using Microsoft.Xna.Framework;
using System;
using System.Linq;

namespace ThreeDee.Maths
{
    public class RangedFloat : Ranged<float>
    {
        public RangedFloat() : base(0, 0, 0)
        {
        }

        public RangedFloat(float value, float min, float max) : base(value, min, max)
        {
        }

        public override float GetRange()
        {
            return Max - Min;
        }

        public override float GetFactor()
        {
            // With Min equal to Max, as the parameterless constructor leaves it, this is 0/0 and
            // yields NaN.
            return (Value - Min) / GetRange();
        }

        public override void SetFactor(float factor)
        {
            Value = factor * GetRange() + Min;
        }

        protected override float Clamp(float value, float min, float max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }
}
