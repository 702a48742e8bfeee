/*
 * Vector3 filter that interpolates all three components together with XNA's Vector3.Lerp and
 * Vector3.SmoothStep. Unlike the float and int filters, it has no clamping.
 */
using Microsoft.Xna.Framework;

namespace ThreeDee.Maths
{
    public class FilterVector3 : Filter<Vector3>
    {
        public FilterVector3(GetValue getValue, float springFactor) : base(getValue, springFactor)
        {
        }

        public FilterVector3(float springFactor) : base(springFactor)
        {
        }

        public override Vector3 Lerp(Vector3 v1, Vector3 v2, float factor)
        {
            return Vector3.Lerp(v1, v2, factor);
        }

        public override Vector3 SmoothStep(Vector3 v1, Vector3 v2, float factor)
        {
            return Vector3.SmoothStep(v1, v2, factor);
        }
    }
}
