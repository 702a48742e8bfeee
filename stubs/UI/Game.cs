// Stand-in for the host program's game and screens: a MonoGame game with a stack of layers
// (background, loading, menus, pop-ups, the event selector and the event screen). Work runs on the
// loading screen's queue; pop-ups are written to the UI log and kept until answered.
using Composition;
using Composition.Layers;
using Composition.Nodes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RaceLib;
using Tools;
using UI.Nodes;

namespace UI
{
    public abstract class BaseGame : Game
    {
        private bool started;
        protected LoadingLayer loadingLayer;
        protected EventLayer eventLayer;

        public PlatformTools PlatformTools { get; }
        /// <summary>Where the databases live.</summary>
        public DirectoryInfo Data { get; }
        public LayerStack LayerStack { get; } = new LayerStack();
        public BannerNode Banner { get; } = new BannerNode();
        public Profile Profile { get; private set; }
        public PopupLayer Popuper => LayerStack.GetLayer<PopupLayer>();
        public EventLayer EventLayer => eventLayer;
        public LoadingLayer LoadingLayer => loadingLayer;

        protected BaseGame(PlatformTools platformTools)
        {
            PlatformTools = platformTools;
            Data = new DirectoryInfo(Path.Combine(platformTools.WorkingDirectory.FullName, "data"));
            new GraphicsDeviceManager(this);
        }

        protected override void LoadContent()
        {
            Profile = new Profile(PlatformTools.WorkingDirectory, GeneralSettings.Instance.Profile);
            LayerStack.Add(new BackgroundLayer(GraphicsDevice));
            LayerStack.Add(loadingLayer = new LoadingLayer(GraphicsDevice));
            LayerStack.Add(new MenuLayer(GraphicsDevice));
            LayerStack.Add(new PopupLayer(GraphicsDevice));
            LayerStack.Add(new TestLayer(GraphicsDevice));
            base.LoadContent();
        }

        /// <summary>Called once, when the game is up.</summary>
        public virtual void Startup()
        {
        }

        protected override void Update(GameTime gameTime)
        {
            if (!started)
            {
                started = true;
                Startup();
            }
            LayerStack.Update(gameTime);
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);
            LayerStack.Draw();
            base.Draw(gameTime);
        }

        /// <summary>Shows the local events to pick one from.</summary>
        public void ShowEventSelector()
        {
            var editor = CreateEventSelectorEditor();
            editor.OnOK += EventSelected;
            LayerStack.GetLayer<EventSelectorLayer>()?.Dispose();
            LayerStack.AddAbove<BackgroundLayer>(new EventSelectorLayer(GraphicsDevice, editor));
        }

        protected virtual EventSelectorEditor CreateEventSelectorEditor() => new EventSelectorEditor(Banner, Profile);

        /// <summary>Opens the event picked in the selector.</summary>
        public virtual void EventSelected(BaseObjectEditorNode<SimpleEvent> ed)
        {
            if (ed.Selected == null) return;
            LayerStack.GetLayer<EventSelectorLayer>()?.Dispose();
            var eventManager = new EventManager(ed.Selected.ID);
            OnStartEvent(eventManager, eventManager.Event);
            CreateEventLayer(eventManager);
        }

        protected virtual void OnStartEvent(EventManager eventManager, Event selectedEvent)
        {
            Logger.UI.Log(this, "Opening " + selectedEvent.Name);
        }

        protected virtual void CreateEventLayer(EventManager eventManager)
        {
            eventLayer = new EventLayer(this, GraphicsDevice, eventManager, PlatformTools);
            LayerStack.AddAbove<BackgroundLayer>(eventLayer);
        }
    }

    public class BackgroundLayer : CompositorLayer
    {
        public BackgroundLayer(GraphicsDevice graphicsDevice) : base(graphicsDevice) { }
    }

    /// <summary>Runs the queued work in order and shows what is running; while blocking, the screens below wait.</summary>
    public class LoadingLayer : CompositorLayer
    {
        public WorkQueue WorkQueue { get; } = new WorkQueue("Loading");
        public bool BlockOnLoading { get; set; } = true;

        public LoadingLayer(GraphicsDevice graphicsDevice) : base(graphicsDevice) { }
    }

    public class MenuLayer : CompositorLayer
    {
        public MouseMenu Menu { get; private set; }

        public MenuLayer(GraphicsDevice graphicsDevice) : base(graphicsDevice) { }

        public void Show(MouseMenu menu) => Menu = menu;
    }

    /// <summary>Pop-ups: each is written to the UI log and kept until it is answered.</summary>
    public class PopupLayer : CompositorLayer
    {
        public class Shown
        {
            public string Text { get; init; }
            public Node Node { get; init; }
            public Exception Error { get; init; }
            public Action OnYes { get; init; }
        }

        private readonly List<Shown> shown = new List<Shown>();

        public PopupLayer(GraphicsDevice graphicsDevice) : base(graphicsDevice) { }

        public IEnumerable<Shown> Popups { get { lock (shown) return shown.ToArray(); } }

        private void Add(Shown popup)
        {
            lock (shown) shown.Add(popup);
            Logger.UI.Log(this, "popup: " + (popup.Text ?? popup.Node?.GetType().Name) + (popup.Error != null ? " (" + popup.Error.Message + ")" : ""));
        }

        public void Popup(Node node) => Add(new Shown { Node = node });
        public void PopupMessage(string text) => Add(new Shown { Text = text });
        public void PopupMessage(string text, Action onOk) => Add(new Shown { Text = text, OnYes = onOk });
        public void PopupConfirmation(string text, Action onYes) => Add(new Shown { Text = text, OnYes = onYes });
        public void PopupError(string text, Exception error) => Add(new Shown { Text = text, Error = error });

        /// <summary>Closes the pop-up with OK or Yes (running what that does), or with Cancel.</summary>
        public void Answer(Shown popup, bool yes)
        {
            lock (shown) if (!shown.Remove(popup)) return;
            Logger.UI.Log(this, (yes ? "yes: " : "no: ") + (popup.Text ?? popup.Node?.GetType().Name));
            if (yes) popup.OnYes?.Invoke();
        }
    }

    public class EventSelectorLayer : CompositorLayer
    {
        public EventSelectorEditor Editor { get; }

        public EventSelectorLayer(GraphicsDevice graphicsDevice, EventSelectorEditor editor) : base(graphicsDevice)
        {
            Editor = editor;
            Root.AddChild(editor);
        }

        public override void Dispose()
        {
            LayerStack?.Remove(this);
            base.Dispose();
        }
    }

    public class TestLayer : CompositorLayer
    {
        public EventLayer EventLayer { get; set; }

        public TestLayer(GraphicsDevice graphicsDevice) : base(graphicsDevice) { }
    }

    /// <summary>The event screen: its tabs, the pilot list, the right-hand buttons and the menu.</summary>
    public class EventLayer : CompositorLayer
    {
        protected SceneManagerNode sceneManagerNode = new SceneManagerNode();
        protected PilotListNode pilotList;
        protected VideoManager videoManager = new VideoManager();
        protected TabButtonsNode tabButtonsNode = new TabButtonsNode();

        public BaseGame Game { get; }
        public EventManager EventManager { get; }
        public PlatformTools PlatformTools { get; }
        public Sound.SoundManager SoundManager { get; }
        public KeyMapper KeyMapper { get; } = new KeyMapper();
        public RoundsNode RoundsNode { get; } = new RoundsNode();
        public ControlButtonsNode ControlButtons { get; } = new ControlButtonsNode();
        public MenuButtonNode MenuButton { get; } = new MenuButtonNode();
        public TracksideTabbedMultiNode TabNode { get; }
        public Node EventEditorNode { get; private set; }

        public EventLayer(BaseGame game, GraphicsDevice graphicsDevice, EventManager eventManager, PlatformTools platformTools) : base(graphicsDevice)
        {
            Game = game;
            EventManager = eventManager;
            PlatformTools = platformTools;
            SoundManager = new Sound.SoundManager(eventManager);
            pilotList = new PilotListNode(eventManager);
            TabNode = CreateTabNode();
            foreach (var node in new Node[] { TabNode, pilotList, ControlButtons, MenuButton }) Root.AddChild(node);
            eventManager.RaceManager.OnRaceChanged += RaceChanged;
            eventManager.RaceManager.OnRaceEnd += RaceChanged;
        }

        private bool shown;

        private void RaceChanged(Race race) => ControlButtons.UpdateButtons();

        protected override void OnUpdate(GameTime gameTime)
        {
            // The buttons are set up for the race state once the screen is up, then on each change.
            if (!shown)
            {
                shown = true;
                ControlButtons.UpdateButtons();
            }
            base.OnUpdate(gameTime);
        }

        public virtual TracksideTabbedMultiNode CreateTabNode() =>
            new TracksideTabbedMultiNode(EventManager, videoManager, SoundManager, RoundsNode, sceneManagerNode, tabButtonsNode, KeyMapper);

        /// <summary>What the Edit Event menu item does.</summary>
        public void OpenEventEditor() => EventEditor();

        protected virtual void EventEditor() => ShowEventEditor(new Node());

        public void ShowEventEditor(Node editor)
        {
            EventEditorNode = editor;
            Game.Popuper?.Popup(editor);
        }

        public override void Dispose()
        {
            EventManager.RaceManager.OnRaceChanged -= RaceChanged;
            EventManager.RaceManager.OnRaceEnd -= RaceChanged;
            LayerStack?.Remove(this);
            base.Dispose();
        }
    }
}
