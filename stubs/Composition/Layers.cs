// Stand-in for the host program's Composition layers: a Layer is updated and drawn once a frame
// by whoever holds it; a CompositorLayer holds a tree of nodes and runs their pre-processing.
using Composition.Nodes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Tools;

namespace Composition.Layers
{
    public class Layer : IDisposable
    {
        public Layer() { }

        /// <summary>The stack the layer is in; null while it is in none.</summary>
        public LayerStack LayerStack { get; internal set; }

        public void Update(GameTime gameTime) => OnUpdate(gameTime);

        public void Draw() => OnDraw();

        /// <summary>Work a layer does off screen before the frame is drawn (render targets); none by default.</summary>
        public virtual void PreProcess() { }

        protected virtual void OnUpdate(GameTime gameTime) { }

        protected virtual void OnDraw() { }

        public virtual void Dispose() { }
    }

    /// <summary>The layers of the screen, bottom first: updated and drawn in that order.</summary>
    public class LayerStack : IDisposable
    {
        private readonly List<Layer> layers = new List<Layer>();

        public IEnumerable<Layer> Layers { get { lock (layers) return layers.ToArray(); } }

        public T GetLayer<T>() where T : Layer => Layers.OfType<T>().FirstOrDefault();

        public void Add(Layer layer) => Insert(int.MaxValue, layer);

        public void AddBelow<T>(Layer layer) where T : Layer => Insert(IndexOf<T>(), layer);

        public void AddAbove<T>(Layer layer) where T : Layer => Insert(IndexOf<T>() + 1, layer);

        private int IndexOf<T>() { lock (layers) return layers.FindIndex(l => l is T); }

        private void Insert(int index, Layer layer)
        {
            lock (layers) layers.Insert(index < 0 ? layers.Count : Math.Min(index, layers.Count), layer);
            layer.LayerStack = this;
        }

        public void Remove(Layer layer)
        {
            lock (layers) layers.Remove(layer);
            layer.LayerStack = null;
        }

        public void Update(GameTime gameTime) { foreach (var layer in Layers) layer.Update(gameTime); }

        /// <summary>Every layer's off-screen work first, then the layers bottom up.</summary>
        public void Draw()
        {
            foreach (var layer in Layers) layer.PreProcess();
            foreach (var layer in Layers) layer.Draw();
        }

        public void Dispose() { foreach (var layer in Layers) layer.Dispose(); }
    }

    /// <summary>
    /// Lays out, updates and draws its node tree over the whole viewport. Nodes that asked for
    /// pre-processing get it in PreProcess, before the frame is drawn, on the graphics thread.
    /// </summary>
    public class CompositorLayer : Layer
    {
        private readonly List<IPreProcessable> preProcess = new List<IPreProcessable>();
        private readonly Drawer drawer;
        private bool needsLayout = true;

        public GraphicsDevice GraphicsDevice { get; }
        public Node Root { get; }

        public CompositorLayer(GraphicsDevice graphicsDevice)
        {
            GraphicsDevice = graphicsDevice;
            drawer = new Drawer(graphicsDevice);
            Root = new Node();
            Root.SetCompositorLayer(this);
        }

        public void RequestLayout() => needsLayout = true;

        /// <summary>Queues the node's pre-processing for the next draw.</summary>
        public void PreProcess(IPreProcessable node, bool force)
        {
            lock (preProcess) if (force || !preProcess.Contains(node)) preProcess.Add(node);
        }

        protected override void OnUpdate(GameTime gameTime)
        {
            if (needsLayout)
            {
                needsLayout = false;
                var viewport = GraphicsDevice.Viewport;
                Root.Layout(new RectangleF(viewport.X, viewport.Y, viewport.Width, viewport.Height));
            }
            Update(Root, gameTime);
        }

        private static void Update(Node node, GameTime gameTime)
        {
            if (node is IUpdateableNode updateable) updateable.Update(gameTime);
            foreach (var child in node.Children) Update(child, gameTime);
        }

        /// <summary>Runs the queued pre-processing; the host calls this before it starts drawing the frame.</summary>
        public override void PreProcess()
        {
            IPreProcessable[] queued;
            lock (preProcess)
            {
                queued = preProcess.Distinct().ToArray();
                preProcess.Clear();
            }
            foreach (var node in queued) node.PreProcess(drawer);
        }

        protected override void OnDraw()
        {
            drawer.Begin();
            Root.Draw(drawer, 1);
            drawer.End();
        }

        public override void Dispose() => Root.Dispose();
    }
}
