/*
 * Static geometry helpers: quaternion-to-Euler conversion, orientations built from facing vectors,
 * power-of-two rounding, blending of rigid transforms, and fitting one rectangle inside another at
 * its own aspect ratio. The one- and two-vector FaceDirection overloads complete a basis and pass
 * it to the three-vector overload, which turns it into a quaternion. FitBoxMaintainAspectRatio
 * gets its scale from ScaleFactor.
 */
using System;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ThreeDee;

namespace ThreeDee.Maths
{
    public class Maths
    {
        public static Vector3 ToEulerAngles(Quaternion q)
        {
            var angles = new Vector3();

            double w = q.W * q.W;
            double x = q.X * q.X;
            double y = q.Y * q.Y;
            double z = q.Z * q.Z;
            // Dividing by the squared length lets the conversion accept quaternions that are not
            // unit length.
            double sqlen = x + y + z + w;
            double t = q.X * q.Y + q.Z * q.W;
            // Near ±0.499 of the squared length the asin angle reaches ±π/2 and the other two
            // angles cannot be separated. There the X angle is pinned at ±π/2, Z is set to 0 and
            // the whole turn goes into Y.
            if (t > 0.499f * sqlen)
            {
                angles.Y = 2.0f * (float)Math.Atan2(q.X, q.W);
                angles.X = (float)(Math.PI / 2);
                angles.Z = 0;
                return angles;
            }
            if (t < -0.499f * sqlen)
            {
                angles.Y = -2.0f * (float)Math.Atan2(q.X, q.W);
                angles.X = (float)(-Math.PI / 2);
                angles.Z = 0;
                return angles;
            }

            angles.Y = (float)Math.Atan2(2.0f * q.Y * q.W - 2.0f * q.X * q.Z, x - y - z + w);
            angles.X = (float)Math.Asin(2.0f * t / sqlen);
            angles.Z = (float)Math.Atan2(2.0f * q.X * q.W - 2.0f * q.Y * q.Z, -x + y - z + w);

            return angles;
        }

        public static Quaternion FaceDirection(Vector3 direction, Vector3 up, Vector3 right)
        {
            #region Assumptions
            Debug.Assert(direction != Vector3.Zero);
            Debug.Assert(up != Vector3.Zero);
            Debug.Assert(right != Vector3.Zero);
            #endregion

            direction.Normalize();
            up.Normalize();
            right.Normalize();

            // Rows are laid out so that XNA's Forward (the negated third row) equals direction and
            // Up equals up. The matrix's Right axis is the negated third argument.
            var mat = new Matrix(-right.X, -right.Y, -right.Z, 0f,
                                up.X, up.Y, up.Z, 0f,
                                -direction.X, -direction.Y, -direction.Z, 0f,
                                0, 0, 0, 1);

            return Quaternion.CreateFromRotationMatrix(mat);
        }

        public static Quaternion FaceDirection(Vector3 direction, Vector3 up)
        {
            #region Assumptions
            Debug.Assert(direction != Vector3.Zero);
            Debug.Assert(up != Vector3.Zero);
            #endregion

            direction.Normalize();
            up.Normalize();

             // The three-argument overload takes the left vector (up x direction), as the
             // one-argument overload builds it; if up is not perpendicular to direction, the basis
             // is not orthonormal.
             Vector3 right = Vector3.Cross(up, direction);
            right.Normalize();

            return FaceDirection(direction, up, right);
        }

        public static Quaternion FaceDirection(Vector3 direction)
        {
            #region Assumptions
            Debug.Assert(direction != Vector3.Zero);
            #endregion

            direction.Normalize();

            // A horizontal vector perpendicular to direction, since their dot product cancels. For
            // direction (0,0,−1) it is (−1,0,0), the cross product gives up (0,1,0), and the
            // result is the identity rotation.
            var right = new Vector3(direction.Z, 0, -direction.X);
            right.Normalize();

            var newUp = Vector3.Cross(direction, right);
            newUp.Normalize();

            return FaceDirection(direction, newUp, right);
        }

        public static int GetRoundedUpPowerOf2(int input)
        {
            // Doubling starts at 2, so any input of 2 or less gives 2, and 5 through 8 give 8.
            for(int power = 2; true; power *= 2)
            {
                if (power >= input) return power;
            }
        }

        public static Matrix Lerp(Matrix a, Matrix b, float factor)
        {
            // Rotations are blended as quaternions and translations linearly, then recombined. The
            // result carries only rotation and translation.
            var q1 = Quaternion.CreateFromRotationMatrix(a);
            var q2 = Quaternion.CreateFromRotationMatrix(b);
            var t1 = a.Translation;
            var t2 = b.Translation;
            var q = Quaternion.Lerp(q1, q2, factor);
            var t = Vector3.Lerp(t1, t2, factor);
            return Matrix.CreateFromQuaternion(q) * Matrix.CreateTranslation(t);
        }

        private static float ScaleFactor(Rectangle outer, Rectangle inner)
        {
            // Scales to fill the height first and falls back to the width if that overflows. For
            // an outer 1920×1080 and an inner 400×300, the height gives 3.6, and the resulting
            // width of 1440 fits, so 3.6 is kept.
            float scale = outer.Height / (float)inner.Height;
            if (inner.Width * scale > outer.Width)
                scale = outer.Width / (float)inner.Width;

            return scale;
        }

        public static Rectangle FitBoxMaintainAspectRatio(Rectangle outer, Rectangle inner)
        {
            var scaleFactor = ScaleFactor(outer, inner);
            var newInner = new Rectangle(0, 0, (int)(inner.Width * scaleFactor), (int)(inner.Height * scaleFactor));

            // center horizontally/vertically
            newInner.X = outer.X + (outer.Width / 2 - newInner.Width / 2);
            // In the 1920×1080 example the 1440×1080 box lands at X = 960 − 720 = 240 past the
            // outer left edge.
            newInner.Y = outer.Y + (outer.Height / 2 - newInner.Height / 2);

            return newInner;
        }
    }
}
