// Stand-in for the host program's Composition nodes: a tree of rectangles laid out inside their
// parents (RelativeBounds are fractions of the parent), drawn children after parent.
using Composition.Layers;
using Microsoft.Xna.Framework;
using Tools;

namespace Composition.Nodes
{
    public interface IUpdateableNode
    {
        void Update(GameTime gameTime);
    }

    public interface IPreProcessable
    {
        void PreProcess(Drawer id);
    }

    public class Node : IDisposable
    {
        private readonly List<Node> children = new List<Node>();

        public Node Parent { get; private set; }
        public IEnumerable<Node> Children { get { lock (children) return children.ToArray(); } }
        public CompositorLayer CompositorLayer { get; private set; }
        public RectangleF RelativeBounds { get; set; } = new RectangleF(0, 0, 1, 1);
        public RectangleF BoundsF { get; private set; }
        public Rectangle Bounds => BoundsF.ToRectangle();
        public bool Visible { get; set; } = true;
        public float Alpha { get; set; } = 1;
        /// <summary>Whether the node draws at all.</summary>
        public virtual bool Drawable => Visible;

        public void AddChild(Node node)
        {
            lock (children) children.Add(node);
            node.Parent = this;
            node.SetCompositorLayer(CompositorLayer);
            RequestLayout();
        }

        public void RemoveChild(Node node)
        {
            lock (children) children.Remove(node);
            node.Parent = null;
        }

        public virtual void SetCompositorLayer(CompositorLayer compositor)
        {
            CompositorLayer = compositor;
            foreach (var child in Children) child.SetCompositorLayer(compositor);
        }

        /// <summary>This node's bounds inside the parent's, from RelativeBounds.</summary>
        public virtual RectangleF CalculateRelativeBounds(RectangleF parentPosition) => new RectangleF(
            parentPosition.X + RelativeBounds.X * parentPosition.Width,
            parentPosition.Y + RelativeBounds.Y * parentPosition.Height,
            RelativeBounds.Width * parentPosition.Width,
            RelativeBounds.Height * parentPosition.Height);

        public virtual void Layout(RectangleF parentBounds)
        {
            BoundsF = CalculateRelativeBounds(parentBounds);
            foreach (var child in Children) child.Layout(BoundsF);
        }

        public void RequestLayout() => CompositorLayer?.RequestLayout();

        /// <summary>The compositor draws every frame, so there is nothing to ask for here.</summary>
        public virtual void RequestRedraw() { }

        /// <summary>Nodes here never animate their bounds.</summary>
        public bool IsAnimating() => false;

        public virtual void Draw(Drawer id, float parentAlpha)
        {
            if (!Drawable) return;
            foreach (var child in Children) child.Draw(id, parentAlpha * Alpha);
        }

        /// <summary>The layer of that type in the stack this node's layer is in.</summary>
        public T GetLayer<T>() where T : Layer => CompositorLayer?.LayerStack?.GetLayer<T>();

        public virtual void Dispose()
        {
            foreach (var child in Children) child.Dispose();
        }
    }

    public class TextStyle
    {
        public Color TextColor { get; set; }
    }

    /// <summary>A node with text. Drawing text is the host renderer's work, which is not here: the text is kept, not drawn.</summary>
    public class TextNode : Node
    {
        public string Text { get; set; }
        public TextStyle Style { get; } = new TextStyle();

        public TextNode(string text, Color textColor)
        {
            Text = text;
            Style.TextColor = textColor;
        }
    }

    /// <summary>A node showing an image; loading images is the host renderer's work, which is not here: the image is named, not drawn.</summary>
    public class ImageNode : Node
    {
        public string ImagePath { get; }
        public Color Tint { get; set; } = Color.White;

        public ImageNode(string imagePath) { ImagePath = imagePath; }
    }

    /// <summary>A button of an image over a line of text; Click is what a mouse click on it does.</summary>
    public class IconButtonNode : Node
    {
        public ImageNode ImageNode { get; }
        public TextNode TextNode { get; }
        public Tools.ToolColor Background { get; }
        public Color Hover { get; }
        public string Text { get => TextNode.Text; set => TextNode.Text = value; }

        public event Action<Input.MouseInputEvent> OnClick;

        public IconButtonNode(string imagePath, string text, Tools.ToolColor background, Color hover, Color textColor, float textHeight)
        {
            Background = background;
            Hover = hover;
            ImageNode = new ImageNode(imagePath) { RelativeBounds = new RectangleF(0, 0, 1, 1 - textHeight) };
            TextNode = new TextNode(text, textColor) { RelativeBounds = new RectangleF(0, 1 - textHeight, 1, textHeight) };
            AddChild(ImageNode);
            AddChild(TextNode);
        }

        public void Click(Input.MouseInputEvent mouseInputEvent) => OnClick?.Invoke(mouseInputEvent);
    }

    public class ProgressBarNode : Node
    {
        public Color Color { get; }
        /// <summary>How far along, 0 to 1.</summary>
        public float Progress { get; set; }

        public ProgressBarNode(Color color) { Color = color; }
    }
}
