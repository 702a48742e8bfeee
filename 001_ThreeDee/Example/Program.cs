// The host's part for the 3D track view, in its shortest form: a MonoGame game that builds a
// track, selects a gate in the editor, draws the scene through an EntityLayer and through a
// RenderEntityNode with a label, saves the frame as a PNG and reports what is under given points.
//
//   ThreeDeeExample [--out frame.png] [--camera x,y,z] [--target x,y,z] [--pick x,y]...
// Run it under xvfb-run where there is no display.
using System.Globalization;
using System.Text.Json;
using Composition;
using Composition.Layers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RaceLib;
using ThreeDee;
using ThreeDee.Entities;
using ThreeDee.Nodes;
using Tools;

namespace ThreeDeeExample
{
    public class Program : Game
    {
        public static readonly Color Sky = Color.CornflowerBlue;
        public const int Width = 800, Height = 600;

        private readonly string output;
        private readonly Vector3 cameraPosition, cameraTarget;
        private readonly List<Point> picks = new List<Point>();
        private EntityLayer layer;
        private CompositorLayer compositor;
        private TrackView view;
        private TrackElementLabel label;
        private Gate selected;
        private Dive dive;
        private int frame;

        public static void Main(string[] args) { using var game = new Program(args); game.Run(); }

        public Program(string[] args)
        {
            new GraphicsDeviceManager(this) { PreferredBackBufferWidth = Width, PreferredBackBufferHeight = Height };
            string Arg(string name, string fallback) { int i = Array.IndexOf(args, name); return i >= 0 ? args[i + 1] : fallback; }
            output = Arg("--out", "frame.png");
            cameraPosition = ParseVector(Arg("--camera", "0,14,18"));
            cameraTarget = ParseVector(Arg("--target", "0,0,-5"));
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--pick") picks.Add(new Point(int.Parse(args[i + 1].Split(',')[0]), int.Parse(args[i + 1].Split(',')[1])));
        }

        private static Vector3 ParseVector(string text)
        {
            var v = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        protected override void LoadContent()
        {
            var content = new PlaceholderContent(Services, GraphicsDevice);
            var finish = new Gate(content) { Name = "Start" };
            finish.SetFinish(true);
            selected = new Gate(content) { Name = "Gate 2", Position = new Vector3(8, 0, -6) };
            dive = new Dive(content) { Name = "Dive", Position = new Vector3(0, 0, -12) };
            var last = new Gate(content) { Name = "Gate 3", Position = new Vector3(-8, 0, -6) };
            selected.Rotation = Quaternion.CreateFromAxisAngle(Vector3.Up, MathHelper.PiOver4);
            var elements = new ThreeDee.Entities.TrackElement[] { finish, selected, dive, last, finish };
            var flag = new Flag(content) { Name = "Flag", Position = new Vector3(4, 0, -14) };
            var cone = new Cone(content) { Position = new Vector3(-3, 0, 3) };
            var path = new FlightPathEntity(GraphicsDevice, content, new TrackFlightPath());
            path.SetTrackElements(elements);
            path.AddPath();
            path.AddCones();
            var text = new TextEntity(GraphicsDevice, new PlatformTools()) { Text = "Example track", Dimensions = new Vector2(4, 1), Position = new Vector3(-6, 4, -15) };
            var scene = new Entity[] { new GroundGrid(GraphicsDevice, content, 20), finish, selected, dive, last, flag, cone, path, text };

            layer = new EntityLayer(GraphicsDevice);
            layer.AddRange(scene);
            // The editor is drawn last, so that its box and handles go over everything.
            var editing = new Entity();
            editing.AddChild(new EntityEditor(content) { Target = selected });
            layer.Add(editing);
            layer.Camera.LookAt(cameraPosition, cameraTarget, Vector3.Up);

            compositor = new CompositorLayer(GraphicsDevice);
            view = new TrackView(scene);
            compositor.Root.AddChild(view);
            label = new TrackElementLabel(selected, Color.White, view);
            view.AddChild(label);
        }

        protected override void Update(GameTime gameTime)
        {
            layer.Update(gameTime);
            compositor.Update(gameTime);
            // The scene does not move, so nothing else asks the view to render it again.
            view.RequestRedraw();
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            // Off-screen drawing comes first: switching back from a render target clears the screen.
            compositor.PreProcess();
            GraphicsDevice.Clear(Sky);
            layer.Draw();
            compositor.Draw();
            // The render node needs a few frames to lay out, make its target and fill it.
            if (++frame == 5)
            {
                Save();
                Report();
                Exit();
            }
            base.Draw(gameTime);
        }

        private void Save()
        {
            var pixels = new Color[Width * Height];
            GraphicsDevice.GetBackBufferData(pixels);
            using var texture = new Texture2D(GraphicsDevice, Width, Height);
            texture.SetData(pixels);
            using var file = File.Create(output);
            texture.SaveAsPng(file, Width, Height);
        }

        /// <summary>
        /// Writes, as JSON, where the selected gate and the dive's top are on screen, what is under
        /// each point asked for, and where the gate's label is in the view and where the view shows the gate.
        /// </summary>
        private void Report()
        {
            var gate = layer.Camera.WorldToScreen(selected.Position + new Vector3(0, 1.2f, 0), layer.World);
            var diveTop = layer.Camera.WorldToScreen(dive.DiveBody.GetAbsoluteTransform().Translation + new Vector3(0, 0.3f, 0), layer.World);
            var found = picks.Select(p =>
            {
                var ray = layer.Camera.ScreenToWorld(p, layer.World);
                var hit = layer.Entities.SelectMany(e => e.CastRay<ThreeDee.Entities.TrackElement>(ray, layer.World)).OrderBy(h => h.Distance).FirstOrDefault();
                return (hit?.Entity as ThreeDee.Entities.TrackElement)?.Name;
            });
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                gate = new[] { gate.X, gate.Y },
                diveTop = new[] { diveTop.X, diveTop.Y },
                picks = found.ToArray(),
                label = new { label.OnScreen, bounds = Box(label.BoundsF) },
                view = new { bounds = Box(view.BoundsF), target = new[] { view.RenderTarget.Width, view.RenderTarget.Height },
                             gate = view.Camera.Viewport.Project(selected.Position, view.Camera.Projection, view.Camera.View, view.World) is var v ? new[] { v.X, v.Y } : null },
            }));
        }

        private static float[] Box(RectangleF r) => new[] { r.X, r.Y, r.Width, r.Height };
    }

    /// <summary>The track seen from above, in the lower right corner.</summary>
    public class TrackView : RenderEntityNode
    {
        public TrackView(IEnumerable<Entity> scene) : base(false)
        {
            var root = new Entity();
            root.AddChildren(scene);
            Root = root;
            ClearColor = Color.DarkSlateGray;
            RelativeBounds = new RectangleF(0.6f, 0.6f, 0.38f, 0.38f);
        }

        public override void SetCompositorLayer(Composition.Layers.CompositorLayer compositor)
        {
            base.SetCompositorLayer(compositor);
            Camera?.LookAt(new Vector3(0, 22, -6), new Vector3(0, 0, -6), Vector3.Forward);
        }
    }
}
