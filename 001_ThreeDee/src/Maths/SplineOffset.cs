/*
 * Shifts points of a Spline3D along one axis by an amount that varies with distance along the
 * path, stored as an XNA Curve keyed by distance. Offsets are added with AddOffset.
 * ComputeTangents must then run before GetOffset, GetPosition or DebugDraw, which otherwise throw.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Tools;

namespace ThreeDee.Maths {
    public class SplineOffset {
        public enum OffsetType {
            X,
            Y,
            Z
        }

        public bool HasComputedTangents { get; private set; }

        private Spline3D path;
        private Curve offsetCurve;
        private OffsetType type;

        public SplineOffset(Spline3D pathToOffsetFrom, OffsetType type) {
            this.path = pathToOffsetFrom;
            this.offsetCurve = new Curve();
            this.type = type;
        }

        /// <summary>
        /// Note the argument order: the key's position is the distance, and its value is the
        /// offset.
        /// </summary>
        public void AddOffset(float offset, float distance) {
            offsetCurve.Keys.Add(new CurveKey(distance, offset));
        }

        public float GetOffset(float distance) {
            if (!HasComputedTangents) {
                throw new Exception("Must call ComputeTangents before getting position from path");
            }

            return offsetCurve.Evaluate(distance);
        }

        public Vector3 GetPosition(float distance) {
            var pathPosition = path.Evaluate(distance);
            var offset = GetOffset(distance);
            switch (type) {
                case OffsetType.X:
                return pathPosition + new Vector3(offset, 0, 0);

                case OffsetType.Y:
                return pathPosition + new Vector3(0, offset, 0);

                case OffsetType.Z:
                return pathPosition + new Vector3(0, 0, offset);
            }

            // This line is reached only for a value outside the three enum cases.
            return Vector3.Zero;
        }

        public void ComputeTangents(CurveTangent curveTangent = CurveTangent.Smooth) {
            // The flag is set once and never cleared, so keys added after this call are still
            // evaluated without their tangents being recomputed.
            HasComputedTangents = true;
            offsetCurve.ComputeTangents(curveTangent);
        }

        public void DebugDraw(GraphicsDevice graphicsDevice, int resolution = 5) {
            // Takes one sample every resolution units, with the count truncated. A length of 23
            // with resolution 5 gives 4 points, at 0, 5, 10 and 15.
            var points = new VertexPositionColor[(int)(path.Length / resolution)];
            for (int i = 0; i < points.Length; i++) {
                VertexPositionColor p;
                p.Position = GetPosition(resolution * i);
                p.Color = Color.Blue;
                points[i] = p;
            }

            // The line list pairs (i, i + 1), so 4 points give 3 segments and 6 indices.
            var indices = new short[(points.Length - 1) * 2];
            for (short i = 0; i < points.Length - 1; i++) {
                int index = i * 2;
                indices[index] = i;
                indices[index + 1] = (short)(i + 1);
            }

            graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.LineList, points, 0, points.Length, indices, 0, indices.Length / 2, VertexPositionColor.VertexDeclaration);
        }
    }
}
