// Placeholder art for the track view: the models and texture it loads by name are not to be had,
// and the content builder does not run on every machine, so each is built in code: a plain box
// model of a size and colour per name, and a white texture.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ThreeDeeExample
{
    public class PlaceholderContent : ContentManager
    {
        /// <summary>Each model's box: its size (its base centred on the origin) and colour.</summary>
        private static readonly Dictionary<string, (Vector3 Size, Color Color)> boxes = new Dictionary<string, (Vector3, Color)>
        {
            ["Models/gate"] = (new Vector3(2.4f, 2.4f, 0.2f), Color.Orange),
            ["Models/finishgate"] = (new Vector3(2.4f, 2.4f, 0.2f), Color.White),
            ["Models/flag"] = (new Vector3(0.4f, 3, 0.1f), Color.Red),
            ["Models/cone"] = (new Vector3(0.3f, 0.4f, 0.3f), Color.OrangeRed),
            ["Models/divebody"] = (new Vector3(2.4f, 0.3f, 2.4f), Color.MediumPurple),
            ["Models/leg"] = (new Vector3(0.1f, 2, 0.1f), Color.Gray),
            ["Models/translationhandle"] = (new Vector3(1.5f, 0.1f, 0.1f), Color.Red),
            ["Models/rotationhandle"] = (new Vector3(1, 0.05f, 1), Color.Lime),
        };

        private readonly GraphicsDevice graphicsDevice;
        private readonly Dictionary<string, object> loaded = new Dictionary<string, object>();

        public PlaceholderContent(IServiceProvider services, GraphicsDevice graphicsDevice) : base(services)
        {
            this.graphicsDevice = graphicsDevice;
        }

        public override T Load<T>(string assetName)
        {
            if (!loaded.TryGetValue(assetName, out var asset))
            {
                if (typeof(T) == typeof(Texture2D))
                {
                    var texture = new Texture2D(graphicsDevice, 1, 1);
                    texture.SetData(new[] { Color.White });
                    asset = texture;
                }
                else if (typeof(T) == typeof(Model) && boxes.TryGetValue(assetName, out var box))
                {
                    asset = Box(box.Size, box.Color);
                }
                else
                {
                    throw new ContentLoadException("no placeholder for " + assetName);
                }
                loaded[assetName] = asset;
            }
            return (T)asset;
        }

        /// <summary>A box of 8 corners and 12 triangles, in one mesh part with a lit BasicEffect.</summary>
        private Model Box(Vector3 size, Color color)
        {
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = new Vector3((i & 1) == 0 ? -size.X / 2 : size.X / 2, (i & 2) == 0 ? 0 : size.Y, (i & 4) == 0 ? -size.Z / 2 : size.Z / 2);
            var center = new Vector3(0, size.Y / 2, 0);
            var vertices = corners.Select(c => new VertexPositionNormalTexture(c, Vector3.Normalize(c - center), Vector2.Zero)).ToArray();
            // Faces wound clockwise seen from outside: front (+Z), back, left, right, top, bottom.
            var indices = new short[]
            {
                4, 6, 7, 4, 7, 5,   1, 3, 2, 1, 2, 0,   0, 2, 6, 0, 6, 4,
                5, 7, 3, 5, 3, 1,   6, 2, 3, 6, 3, 7,   0, 4, 5, 0, 5, 1,
            };
            var vertexBuffer = new VertexBuffer(graphicsDevice, VertexPositionNormalTexture.VertexDeclaration, vertices.Length, BufferUsage.None);
            vertexBuffer.SetData(vertices);
            var indexBuffer = new IndexBuffer(graphicsDevice, IndexElementSize.SixteenBits, indices.Length, BufferUsage.None);
            indexBuffer.SetData(indices);
            var effect = new BasicEffect(graphicsDevice) { DiffuseColor = color.ToVector3() };
            effect.EnableDefaultLighting();
            var part = new ModelMeshPart
            {
                VertexBuffer = vertexBuffer, IndexBuffer = indexBuffer, NumVertices = vertices.Length,
                PrimitiveCount = indices.Length / 3,
            };
            var bone = new ModelBone { Index = 0, Transform = Matrix.Identity, Name = "Root" };
            var mesh = new ModelMesh(graphicsDevice, new List<ModelMeshPart> { part }) { ParentBone = bone, Name = "Box" };
            // A part's effect is kept by its mesh, so it is set once the part is in one.
            part.Effect = effect;
            bone.AddMesh(mesh);
            return new Model(graphicsDevice, new List<ModelBone> { bone }, new List<ModelMesh> { mesh }) { Root = bone };
        }
    }
}
