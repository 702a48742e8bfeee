/*
 * Vector3 tween that eases each component in and out along a smooth-step curve.
 */
using Microsoft.Xna.Framework;

namespace ThreeDee.Maths
{
    public class SlerperVector3 : Lerper<Vector3>
    {
        protected override Vector3 Lerp(Vector3 v1, Vector3 v2, float factor)
        {
            return Vector3.SmoothStep(v1, v2, factor);
        }
    }
}
