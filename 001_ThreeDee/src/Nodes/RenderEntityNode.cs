/*
 * Renders a 3D entity tree offscreen and shows the result as an image inside a compositor node.
 * Layout flags when the render target is missing or the wrong size, and Update then creates it and
 * steps the camera and entities. DrawToTexture, reached through the compositor's pre-process step,
 * renders into the target, and Draw stretches the latest texture into Bounds. Draw, Update's
 * target swap and DrawToTexture share one lock over the current and pending targets.
 * DrawnToTexture holds back scene updates until a rendered frame has been composited.
 */
using Composition;
using Composition.Input;
using Composition.Layers;
using Composition.Nodes;
using Composition.Text;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Tools;
using ThreeDee;
using ThreeDee.Entities;

namespace ThreeDee.Nodes
{
    public class RenderEntityNode : Node, IUpdateableNode, IScene, IPreProcessable
    {
        public Entity Root { get; protected set; }
        private Camera camera;
        public Camera Camera
        {
            get
            {
                return camera;
            }
            set
            {
                camera = value;
                // Any move of the camera's view raises OnLookAt and re-renders the texture through
                // RequestRedraw.
                camera.OnLookAt += RequestRedraw;
            }
        }

        public BatchModelRenderer Renderer { get; private set; }
        public GraphicsDevice GraphicsDevice { get; protected set; }
        public Matrix World { get; protected set; }
        public RenderTarget2D RenderTarget { get; protected set; }
        public Color ClearColor { get; set; }
        /// <summary>
        /// Size of the render target relative to Bounds: 2 renders at twice the node's width and
        /// height and Draw shrinks the result into Bounds, while 1 renders at node size.
        /// </summary>
        public int MultiSamples { get; protected set; }
        public bool DrawnToTexture { get; protected set; }
        /// <summary>
        /// Held by Draw, the swap in Update and DrawToTexture, so none of them sees RenderTarget
        /// and cleanUp halfway through a change.
        /// </summary>
        private object renderTargetLock;
        /// <summary>
        /// The previous target, kept while the new one has not been rendered yet so that Draw can
        /// still show the last image. DrawContent disposes it after the first render into the new
        /// target.
        /// </summary>
        private RenderTarget2D cleanUp;
        /// <summary>
        /// Layout sets this flag and Update consumes it, so the allocation happens in Update rather
        /// than during layout.
        /// </summary>
        bool needsRenderTargetCreation;

        public RenderEntityNode(bool canMultiSample)
        {
            World = Matrix.Identity;
            renderTargetLock = new object();

            if(canMultiSample)
                MultiSamples = 2;
            else
                MultiSamples = 1;
        }

        public override void Dispose()
        {
            base.Dispose();
            RenderTarget?.Dispose();
            RenderTarget = null;
            cleanUp?.Dispose();
            cleanUp = null;

            Root?.Dispose();
            Root = null;
        }

        public override void SetCompositorLayer(CompositorLayer compositor)
        {
            base.SetCompositorLayer(compositor);
            if (compositor != null)
            {
                GraphicsDevice = compositor.GraphicsDevice;
                // Each attachment to a compositor builds a fresh renderer and camera bound to that
                // compositor's device. Setting Camera also hooks its redraw event.
                Renderer = new BatchModelRenderer(GraphicsDevice);
                Camera = new PerspectiveCamera(GraphicsDevice);
                Camera.LookAt(Vector3.Backward, Vector3.Zero, Vector3.Forward);
            }
        }

        public override void Draw(Drawer id, float parentAlpha)
        {
            lock (renderTargetLock)
            {
                var renderTarget = RenderTarget;
                if (cleanUp != null)
                    renderTarget = cleanUp;

                if (renderTarget != null)
                {
                    var sourceBounds = new Rectangle(0, 0, renderTarget.Width, renderTarget.Height);
                    var bounds = Bounds;

                    // Stretches the whole texture into Bounds. Clearing DrawnToTexture lets Update
                    // advance the scene again now that this frame has been shown.
                    id.Draw(renderTarget, sourceBounds, bounds, Color.White, parentAlpha);
                    DrawnToTexture = false;
                }
                else
                {
                    // There is no texture yet. Asking for layout lets Layout flag one, and the
                    // next Update creates it.
                    RequestLayout();
                }
            }

            base.Draw(id, parentAlpha);
        }

        public override void Layout(RectangleF parentBounds)
        {
            base.Layout(parentBounds);

            bool recreateRenderTarget = false;
            if (RenderTarget == null)
            {
                recreateRenderTarget = true;
            }
            else
            {
                // While the node is animating, a size mismatch alone does not request a new
                // target, and the existing one is just stretched into the changing bounds.
                recreateRenderTarget = (RenderTarget.Width != Bounds.Width * MultiSamples || RenderTarget.Height != Bounds.Height * MultiSamples) && !IsAnimating();
            }

            // Empty bounds never flag a target, and Update checks the size again before
            // allocating.
            if (recreateRenderTarget && Bounds.Width > 0 && Bounds.Height > 0)
            {
                needsRenderTargetCreation = true;
            }
        }

        public virtual void Update(GameTime gameTime)
        {
            if(needsRenderTargetCreation && Bounds.Width > 0 && Bounds.Height > 0)
            {
                needsRenderTargetCreation = false;
                // The swap happens under the lock, so Draw never picks up a target that is being
                // replaced.
                lock (renderTargetLock)
                {
                    // A target still pending keeps the image shown; the unrendered one goes.
                    if (cleanUp == null)
                        cleanUp = RenderTarget;
                    else
                        RenderTarget?.Dispose();
                    // Example: Bounds of 300×200 with MultiSamples 2 allocate 600×400. The
                    // depth-stencil format gives the 3D pass its own depth buffer.
                    RenderTarget = new RenderTarget2D(GraphicsDevice, Bounds.Width * MultiSamples, Bounds.Height * MultiSamples, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
                }
            }

            // The camera and entities advance only after Draw has shown the last rendered texture,
            // because DrawToTexture sets the flag and Draw clears it.
            if(Visible && !DrawnToTexture)
            {
                Camera?.Update(gameTime);
            
                if(Root != null)
                    Root.Update(gameTime);
            }
        }

        protected virtual void DrawContent(GraphicsDevice graphicsDevice)
        {
            if (graphicsDevice == null)
                return;
            
            if (Renderer != null && Camera != null && RenderTarget != null)
            {
                // Device state is saved here and restored after the scene draw, so drawing outside
                // this method continues with the settings it had before.
                var originalViewport = graphicsDevice.Viewport;
                var originalBlend = graphicsDevice.BlendState;
                var originalRasterizer = graphicsDevice.RasterizerState;
                var originalSampler = graphicsDevice.SamplerStates[0];
                var originalDepthStencil = graphicsDevice.DepthStencilState;

                var viewport = new Rectangle(0, 0, RenderTarget.Width, RenderTarget.Height);
                graphicsDevice.Viewport = new Viewport(viewport);
                graphicsDevice.BlendState = BlendState.AlphaBlend;
                graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
                graphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;
                graphicsDevice.DepthStencilState = DepthStencilState.Default;
                // The camera gets the target-sized viewport, so its projection aspect and screen
                // mapping follow the texture rather than the window.
                Camera.SetViewport(graphicsDevice.Viewport);

                if (Root != null)
                    Root.Draw(Renderer, Camera, World);

                // Flushed before the states are restored, so batched models are drawn with the
                // settings above.
                Renderer.Flush();

                graphicsDevice.BlendState = originalBlend;
                graphicsDevice.RasterizerState = originalRasterizer;
                graphicsDevice.SamplerStates[0] = originalSampler;
                graphicsDevice.DepthStencilState = originalDepthStencil;
                graphicsDevice.Viewport = originalViewport;

                // The old texture is released only once content has reached the new target, so
                // Draw moves from the old image to the new one without an empty frame.
                if (cleanUp != null)
                {
                    cleanUp.Dispose();
                    cleanUp = null;
                }
            }
        }

        public void DrawToTexture()
        {
            lock (renderTargetLock)
            {
                try
                {
                    // Without a render target, SetRenderTarget would select the back buffer and the
                    // clear would wipe it.
                    if(GraphicsDevice != null && RenderTarget != null)
                    {
                        GraphicsDevice.SetRenderTarget(RenderTarget);
                        GraphicsDevice.Clear(ClearColor);
                        DrawContent(GraphicsDevice);
                    }
                }
                catch
                {
                    // Any failure while rendering drops the target. Draw then asks for layout,
                    // Layout sees no target and flags a new one, and Update creates it.
                    if(RenderTarget != null)
                    {
                        RenderTarget.Dispose();
                        RenderTarget = null;
                    }
                }
                finally
                {
                    GraphicsDevice?.SetRenderTarget(null);
                    // Set even when nothing was rendered or rendering failed, which pauses scene
                    // updates until Draw shows a texture.
                    DrawnToTexture = true;
                }
            }
        }


        protected MouseInputEvent Translate(MouseInputEvent mouseInputEvent)
        {
            // Maps screen positions into render-target pixels, so hit tests match what was
            // rendered at the texture's scale.
            var newPosition = TranslatePoint(mouseInputEvent.Position);
            var oldPosition = TranslatePoint(mouseInputEvent.OldPosition);
            return new MouseInputEvent(mouseInputEvent, newPosition, oldPosition);
        }

        private Point TranslatePoint(Point p)
        {
            if (RenderTarget == null)
                return p;

            var bounds = Bounds;
            p -= new Point(bounds.X, bounds.Y);
            // Example: Bounds at (100,50) sized 200×100 with a 400×200 target map the point
            // (150,75) to (50,25), then to (100,50).
            p.X = (int)((float)p.X / bounds.Width * RenderTarget.Width);
            p.Y = (int)((float)p.Y / bounds.Height * RenderTarget.Height);

            return p;
        }

        /// <summary>
        /// A redraw means re-rendering the texture. The node is handed to the compositor's
        /// PreProcess, and this node's own PreProcess renders through DrawToTexture.
        /// </summary>
        public override void RequestRedraw()
        {
            var compositorLayer = CompositorLayer;
            compositorLayer?.PreProcess(this, true);
        }

        public void PreProcess(Drawer id)
        {
            DrawToTexture();
        }
    }
}
