/*
 * Float tween that eases in and out along XNA's smooth-step curve.
 */
using Microsoft.Xna.Framework;

namespace ThreeDee.Maths
{
    public class SLerperFloat : Lerper<float>
    {
        protected override float Lerp(float v1, float v2, float factor)
        {
            return MathHelper.SmoothStep(v1, v2, factor);
        }
    }
}
