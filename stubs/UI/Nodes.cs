// Stand-in for the host program's UI nodes: the event selector, menus, the bug report form and the
// parts of the event screen. Nothing is drawn; each keeps the state it would show, and what a user
// would click is a method.
using Composition.Input;
using Composition.Layers;
using Composition.Nodes;
using ExternalData;
using RaceLib;
using Tools;

namespace UI.Nodes
{
    /// <summary>A list of records with one selected.</summary>
    public class BaseObjectEditorNode<T> : Node
    {
        public List<T> Objects { get; } = new List<T>();
        public T Selected { get; private set; }

        /// <summary>Raised when the user opens the selected record.</summary>
        public event Action<BaseObjectEditorNode<T>> OnOK;

        public void Select(T item) => Selected = item;

        public void OK() => OnOK?.Invoke(this);
    }

    /// <summary>The local events to pick from; new events are made when the changes are saved.</summary>
    public class EventSelectorEditor : BaseObjectEditorNode<SimpleEvent>
    {
        private readonly List<string> added = new List<string>();

        public BannerNode Banner { get; }
        public Profile Profile { get; }

        public EventSelectorEditor(BannerNode banner, Profile profile)
        {
            Banner = banner;
            Profile = profile;
            using var db = DatabaseFactory.Open();
            Objects.AddRange(db.GetSimpleEvents().Where(e => e.Enabled).OrderByDescending(e => e.Start));
        }

        public void AddNew(string name) => added.Add(name);

        public void SaveChanges()
        {
            using var db = DatabaseFactory.Open();
            foreach (var name in added) db.Update(new Event { Name = name });
            added.Clear();
        }
    }

    public class BannerNode : Node
    {
    }

    /// <summary>A pop-up menu of items; Choose is a click on one.</summary>
    public class MouseMenu : Node
    {
        private readonly MenuLayer menuLayer;
        private readonly List<(string Text, Action Action)> items = new List<(string, Action)>();

        public bool TopToBottom { get; set; } = true;
        public IEnumerable<string> Items => items.Select(i => i.Text);

        public MouseMenu(MenuLayer menuLayer) { this.menuLayer = menuLayer; }

        public void AddItem(string text, Action action) => items.Add((text, action));

        public void Show(Node anchor) => menuLayer.Show(this);

        public void Choose(string text)
        {
            menuLayer.Show(null);
            items.First(i => i.Text == text).Action();
        }
    }

    /// <summary>The form a user reports a bug with; Send hands it to whoever takes the report.</summary>
    public class BugReportNode : Node
    {
        private readonly Func<BugReportNode, bool> send;

        public string Description { get; set; }

        public BugReportNode(Func<BugReportNode, bool> send) { this.send = send; }

        public bool Send()
        {
            bool sent = send(this);
            Logger.UI.Log(this, sent ? "bug report sent" : "bug report not sent");
            return sent;
        }
    }

    public class RoundsNode : Node
    {
        private readonly List<ISync> syncers = new List<ISync>();

        public IEnumerable<ISync> Syncers => syncers;

        /// <summary>Rounds can be synchronised with this service.</summary>
        public void SetSyncer(ISync sync) => syncers.Add(sync);
    }

    public class SceneManagerNode : Node
    {
        public int SyncsFinished { get; private set; }

        public void SyncFinished() => SyncsFinished++;
    }

    /// <summary>The event's pilots by name.</summary>
    public class PilotListNode : Node
    {
        private readonly EventManager eventManager;

        public List<string> Pilots { get; } = new List<string>();

        public PilotListNode(EventManager eventManager)
        {
            this.eventManager = eventManager;
            RebuildList();
        }

        public void RebuildList()
        {
            Pilots.Clear();
            Pilots.AddRange(eventManager.Event.Pilots.Where(p => p != null).Select(p => p.Name).OrderBy(n => n));
        }
    }

    public class TabButtonsNode : Node
    {
    }

    /// <summary>The keyboard shortcuts; the stand-in has none.</summary>
    public class KeyMapper
    {
    }

    /// <summary>The video inputs; there is no video device.</summary>
    public class VideoManager
    {
    }

    /// <summary>The buttons at the right of the event screen; they are refreshed as the race state changes.</summary>
    public class ControlButtonsNode : Node
    {
        public event Action OnControlButtonsUpdate;

        public void UpdateButtons() => OnControlButtonsUpdate?.Invoke();
    }

    /// <summary>The event screen's menu; Choose is a click on an item.</summary>
    public class MenuButtonNode : Node
    {
        public event Action BugReport, OpenFPVTracksideSite, OpenMultiGPSite;

        public void Choose(string item)
        {
            var chosen = item switch { "Report a bug" => BugReport, "Open the event's web page" => OpenFPVTracksideSite, "Open the MultiGP race page" => OpenMultiGPSite, _ => null };
            chosen?.Invoke();
        }
    }

    /// <summary>The event screen's tabs.</summary>
    public class TracksideTabbedMultiNode : Node
    {
        public EventManager EventManager { get; }

        public TracksideTabbedMultiNode(EventManager eventManager, VideoManager videoManager, Sound.SoundManager soundManager, RoundsNode roundsNode,
            SceneManagerNode sceneManagerNode, TabButtonsNode tabButtonsNode, KeyMapper keyMapper)
        {
            EventManager = eventManager;
            foreach (var node in new Node[] { roundsNode, sceneManagerNode, tabButtonsNode }) AddChild(node);
        }
    }
}
