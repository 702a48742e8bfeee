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
            if (!Visible) return;
            foreach (var child in Children) child.Draw(id, parentAlpha);
        }

        public virtual void Dispose()
        {
            foreach (var child in Children) child.Dispose();
        }
    }

    /// <summary>A node with text. Drawing text is the host renderer's work, which is not here: the text is kept, not drawn.</summary>
    public class TextNode : Node
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }

        public TextNode(string text, Color textColor)
        {
            Text = text;
            TextColor = textColor;
        }
    }
}
