/*
 * Float filter that uses XNA's MathHelper for linear and eased interpolation and for clamping, so
 * both filter Types and the optional limits work on plain floats.
 */
using Microsoft.Xna.Framework;

namespace ThreeDee.Maths
{
    public class FilterFloat : FilterClamp<float>
    {
        public override float Lerp(float v1, float v2, float factor)
        {
            return MathHelper.Lerp(v1, v2, factor);
        }

        /// <summary>
        /// Eases in and out: a factor of 0.5 still gives the midpoint, but 0.25 covers only about
        /// 15.6% of the way (3t² − 2t³).
        /// </summary>
        public override float SmoothStep(float v1, float v2, float factor)
        {
            return MathHelper.SmoothStep(v1, v2, factor);
        }

        public override float Clamp(float value, float min, float max)
        {
            return MathHelper.Clamp(value, min, max);
        }

        public FilterFloat(float springFactor) : base(springFactor)
        {
        }

        public FilterFloat(GetValue getValue, float springFactor) : base(getValue, springFactor)
        {
        }

        public FilterFloat(GetValue getValue, float springFactor, float minValue, float maxValue) : 
            base(getValue, springFactor, minValue, maxValue)
        {
        }
    }
}
