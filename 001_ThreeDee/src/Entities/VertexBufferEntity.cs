/*
 * Builds and draws meshes made in code. A subclass supplies vertices and indices through GetModel;
 * the first Draw turns them into a VertexEntityModel, keeps its bounds as the entity's BoundingBox
 * and makes one BasicEffect, and every later Draw reuses both. VertexEntityModel holds the vertex
 * and index buffers for either vertex format, and VertexPositionColorNormal is the format used for
 * lit, vertex-coloured meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ThreeDee.Entities {
    /// <summary>
    /// An entity whose mesh is built in code by GetModel. The mesh is built at the first draw,
    /// after the subclass has set the fields it is built from, and drawn at once with a BasicEffect.
    /// </summary>
    public abstract class VertexBufferEntity : Entity {
        /// <summary>
        /// Both stay null until the first visible Draw and are reset to null by Dispose, so a Draw
        /// after Dispose builds them again.
        /// </summary>
        private VertexEntityModel model;
        private BasicEffect effect;

        public GraphicsDevice GraphicsDevice { get; private set; }

        /// <summary>
        /// The texture of a mesh with texture coordinates.
        /// </summary>
        public Texture2D Texture { get; set; }

        protected VertexBufferEntity(GraphicsDevice graphicsDevice) {
            GraphicsDevice = graphicsDevice;
        }

        public abstract VertexEntityModel GetModel(GraphicsDevice graphics);

        public override void Draw(ModelRenderer drawer, Camera camera, Matrix transform) {
            if (!Visible) {
                return;
            }
            base.Draw(drawer, camera, transform);

            var graphics = drawer.Graphics;
            // The build waits until Draw because that is where a GraphicsDevice comes in and where
            // the subclass's fields are already set.
            if (model == null) {
                model = GetModel(graphics);
                BoundingBox = model.BoundingBox;
                effect = new BasicEffect(graphics);
                // A textured mesh gets no lighting, while a coloured mesh takes its colour from
                // the vertices and is lit by the default lights.
                if (model.Textured) {
                    effect.TextureEnabled = true;
                } else {
                    effect.VertexColorEnabled = true;
                    effect.EnableDefaultLighting();
                }
            }
            // An empty mesh is still built, so the check happens only once, but nothing is drawn
            // for it.
            if (model.PrimitiveCount == 0) {
                return;
            }
            effect.Texture = Texture;
            // Transform comes first: the entity's own transform is applied, then the transform
            // passed down from its parent.
            effect.World = Transform * transform;
            effect.View = camera.View;
            effect.Projection = camera.Projection;

            graphics.SetVertexBuffer(model.VertexBuffer);
            graphics.Indices = model.IndexBuffer;
            foreach (var pass in effect.CurrentTechnique.Passes) {
                pass.Apply();
                graphics.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, model.PrimitiveCount);
            }
        }

        public override void Dispose() {
            model?.Dispose();
            model = null;
            effect?.Dispose();
            effect = null;
            base.Dispose();
        }
    }

    /// <summary>
    /// A triangle-list mesh on the graphics card, with its bounds.
    /// </summary>
    public class VertexEntityModel : IDisposable {
        public VertexBuffer VertexBuffer { get; private set; }
        public IndexBuffer IndexBuffer { get; private set; }
        public int PrimitiveCount { get; private set; }
        public bool Textured { get; private set; }
        public BoundingBox BoundingBox { get; private set; }

        public VertexEntityModel(GraphicsDevice graphics, List<VertexPositionColorNormal> vertices, List<int> indices) {
            // The buffer holds at least one element even when there are no vertices, so an empty
            // mesh still gets buffers; its PrimitiveCount of 0 then keeps Draw from using them.
            VertexBuffer = new VertexBuffer(graphics, VertexPositionColorNormal.VertexDeclaration, Math.Max(1, vertices.Count), BufferUsage.WriteOnly);
            if (vertices.Count > 0) VertexBuffer.SetData(vertices.ToArray());
            SetIndices(graphics, vertices.Select(v => v.Position), indices);
        }

        public VertexEntityModel(GraphicsDevice graphics, List<VertexPositionNormalTexture> vertices, List<int> indices) {
            VertexBuffer = new VertexBuffer(graphics, VertexPositionNormalTexture.VertexDeclaration, Math.Max(1, vertices.Count), BufferUsage.WriteOnly);
            if (vertices.Count > 0) VertexBuffer.SetData(vertices.ToArray());
            Textured = true;
            SetIndices(graphics, vertices.Select(v => v.Position), indices);
        }

        private void SetIndices(GraphicsDevice graphics, IEnumerable<Vector3> positions, List<int> indices) {
            IndexBuffer = new IndexBuffer(graphics, IndexElementSize.ThirtyTwoBits, Math.Max(1, indices.Count), BufferUsage.WriteOnly);
            if (indices.Count > 0) IndexBuffer.SetData(indices.ToArray());
            // Integer division drops any leftover indices, so 7 indices make 2 triangles.
            PrimitiveCount = indices.Count / 3;
            // Checking Any avoids building a box from no points; an empty mesh gets the default
            // zero-sized box at the origin.
            BoundingBox = positions.Any() ? BoundingBox.CreateFromPoints(positions) : new BoundingBox();
        }

        public void Dispose() {
            VertexBuffer?.Dispose();
            IndexBuffer?.Dispose();
        }
    }

    /// <summary>
    /// A vertex with a position, a colour and a normal, for lit vertex-coloured meshes.
    /// </summary>
    public struct VertexPositionColorNormal : IVertexType {
        public Vector3 Position;
        public Color Color;
        public Vector3 Normal;

        /// <summary>
        /// The byte offsets follow the field sizes: Position takes 12 bytes, Color 4 bytes at
        /// offset 12, and Normal starts at 16, so each vertex is 28 bytes. The order of these
        /// elements must match the order of the fields.
        /// </summary>
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0),
            new VertexElement(16, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0));

        public VertexPositionColorNormal(Vector3 position, Color color, Vector3 normal) {
            Position = position;
            Color = color;
            Normal = normal;
        }

        VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;
    }
}
