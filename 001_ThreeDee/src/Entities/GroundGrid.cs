/*
 * Builds a flat textured floor on the Y = 0 plane out of square tiles GridSize wide. It keeps only
 * the tiles whose corner lies within Radius of the origin, and supplies the mesh through the
 * GetModel override.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ThreeDee.Entities {
    public class GroundGrid : VertexBufferEntity {
        public int Radius { get; private set; }

        public int GridSize { get; private set; }

        public GroundGrid(GraphicsDevice graphicsDevice, ContentManager contentManager, int radius, int gridSize = 5) : base(graphicsDevice) {
            GridSize = gridSize;
            Radius = radius;
            Texture = contentManager.Load<Texture2D>("Textures/square");
        }

        public override VertexEntityModel GetModel(GraphicsDevice graphics) {
            var vertices = new List<VertexPositionNormalTexture>();
            var indices = new List<int>();

            // With Radius 10 and GridSize 5, the corners tried are -10, -5, 0 and 5 on each axis.
            // The corner (-5, -5), at about 7.07, is kept, while (-10, 0), at exactly 10, is
            // dropped by the strict test.
            for (int x = -Radius; x < Radius; x += GridSize) {
                for (int z = -Radius; z < Radius; z += GridSize) {
                    var point = new Vector3(x, 0, z);

                    // Only the corner is tested, so a tile can reach up to GridSize past Radius;
                    // for example, the tile at (5, 5) reaches (10, 10).
                    if (point.Length() < Radius) {
                        int vertexCount = vertices.Count;

                        // Each tile maps the whole texture once, and all normals point up.
                        vertices.Add(new VertexPositionNormalTexture(point + new Vector3(0, 0, 0), Vector3.Up, new Vector2(0, 1)));
                        vertices.Add(new VertexPositionNormalTexture(point + new Vector3(0, 0, GridSize), Vector3.Up, new Vector2(0, 0)));
                        vertices.Add(new VertexPositionNormalTexture(point + new Vector3(GridSize, 0, GridSize), Vector3.Up, new Vector2(1, 0)));
                        vertices.Add(new VertexPositionNormalTexture(point + new Vector3(GridSize, 0, 0), Vector3.Up, new Vector2(1, 1)));

                        indices.Add(vertexCount);
                        indices.Add(vertexCount + 3);
                        indices.Add(vertexCount + 2);

                        indices.Add(vertexCount + 2);
                        indices.Add(vertexCount + 1);
                        indices.Add(vertexCount);
                    }
                }
            }

            return new VertexEntityModel(graphics, vertices, indices);
        }
    }
}
