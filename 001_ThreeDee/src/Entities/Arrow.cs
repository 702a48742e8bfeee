/*
 * Builds a small four-sided pyramid mesh in a single color that points along Vector3.Forward, and
 * supplies it through the GetModel override of VertexBufferEntity. Each side adds four vertices
 * and two triangles. One triangle runs from the tip to two base corners, and the other closes that
 * slice of the base at the origin.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ThreeDee.Entities {
    public class Arrow : VertexBufferEntity {
        public Color Color { get; private set; }

        public Arrow(GraphicsDevice graphicsDevice, Color color) : base(graphicsDevice) {
            Color = color;
        }

        public override VertexEntityModel GetModel(GraphicsDevice graphics) {
            var vertices = new List<VertexPositionColorNormal>();
            var indices = new List<int>();

            var forward = Vector3.Forward;
            for (int i = 0; i < 4; i++) {
                int vertexCount = vertices.Count;
                // Each side covers a quarter turn, and i and i + 1 pick the two corners of side i.
                float radiansPerSide = MathHelper.TwoPi / 4;
                // Swizzling Forward (0, 0, -1) gives (-1, 0, 0), so after scaling the base corners
                // lie 0.1 from the axis. For i = 0, p2 stays at (-0.1, 0, 0) and p1 turns a
                // quarter about forward to (0, 0.1, 0).
                var v = new Vector3(forward.Z, forward.X, forward.Y);
                v *= 0.1f;

                var q1 = Quaternion.CreateFromAxisAngle(forward, radiansPerSide * (i + 1));
                var q2 = Quaternion.CreateFromAxisAngle(forward, radiansPerSide * i);
                var p1 = Vector3.Transform(v, q1);
                var p2 = Vector3.Transform(v, q2);
                var normal = Extensions.Average(new Vector3[] { p1, p2 });
                normal.Normalize();

                // The tip sits 0.25 ahead of the base. The first three vertices share the side
                // normal, and the fourth faces backward.
                vertices.Add(new VertexPositionColorNormal(forward * 0.25f, Color, normal));
                vertices.Add(new VertexPositionColorNormal(p1, Color, normal));
                vertices.Add(new VertexPositionColorNormal(p2, Color, normal));
                vertices.Add(new VertexPositionColorNormal(Vector3.Zero, Color, forward * -1));

                // Indices are offset by vertexCount, which is where the four vertices just added
                // for this side begin.
                indices.Add(vertexCount + 2);
                indices.Add(vertexCount + 1);
                indices.Add(vertexCount);

                indices.Add(vertexCount + 1);
                indices.Add(vertexCount + 2);
                indices.Add(vertexCount + 3);
            }

            return new VertexEntityModel(graphics, vertices, indices);
        }
    }
}
