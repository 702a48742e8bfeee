/*
 * Gives a text entity a single rectangle of size Dimensions in the XY plane, built by the GetModel
 * override. The entity also owns a text renderer created from the platform tools and disposes it
 * along with itself.
 */
using System.Collections.Generic;
using Composition;
using Composition.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ThreeDee.Entities {
    public class TextEntity : VertexBufferEntity {
        ITextRenderer textRenderer;

        public string Text { get; set; }

        public Vector2 Dimensions { get; set; }

        public TextEntity(GraphicsDevice graphicsDevice, PlatformTools platformTools) : base(graphicsDevice) {
            Text = "Text";
            Dimensions = new Vector2(1, 1);
            this.textRenderer = platformTools.CreateTextRenderer();
        }

        public override void Dispose() {
            if (textRenderer != null) {
                textRenderer.Dispose();
                // Nulling the field makes a second Dispose skip the renderer.
                textRenderer = null;
            }
            base.Dispose();
        }

        public override VertexEntityModel GetModel(GraphicsDevice graphics) {
            var vertices = new List<VertexPositionNormalTexture>();
            var indices = new List<int>();
            // The list is still empty here, so vertexCount is 0 and the indices below run from 0
            // to 3.
            var vertexCount = vertices.Count;

            // Corners run from the origin up and across to Dimensions, with V flipped so the
            // texture's top row lands at Y = Dimensions.Y. The default size of 1 by 1 gives a unit
            // square facing forward.
            vertices.Add(new VertexPositionNormalTexture(new Vector3(0, 0, 0), Vector3.Forward, new Vector2(0, 1)));
            vertices.Add(new VertexPositionNormalTexture(new Vector3(0, Dimensions.Y, 0), Vector3.Forward, new Vector2(0, 0)));
            vertices.Add(new VertexPositionNormalTexture(new Vector3(Dimensions.X, Dimensions.Y, 0), Vector3.Forward, new Vector2(1, 0)));
            vertices.Add(new VertexPositionNormalTexture(new Vector3(Dimensions.X, 0, 0), Vector3.Forward, new Vector2(1, 1)));

            indices.Add(vertexCount);
            indices.Add(vertexCount + 3);
            indices.Add(vertexCount + 2);

            indices.Add(vertexCount + 2);
            indices.Add(vertexCount + 1);
            indices.Add(vertexCount);

            return new VertexEntityModel(graphics, vertices, indices);
        }
    }
}
