using ExternalData;
using FPVWebsite;
using RaceLib;
using UI.Nodes;

namespace UIExtra
{
	/// <summary>
	/// The sync button for MultiGP.
	/// </summary>
	public class MultiGPSyncButtonNode : SyncButtonNode
	{
		public MultiGPSyncButtonNode(SyncManager syncManager, EventManager eventManager)
			: base(syncManager, eventManager, SyncType.MultiGP)
		{
			ButtonName = "MultiGP";
		}
	}

	/// <summary>
	/// Races of the event that come from MultiGP, through the event's sync manager.
	/// </summary>
	public class MultiGPRaceProvider : ExternalRaceProvider
	{
		public SyncManager SyncManager { get; }

		public MultiGPRaceProvider(SyncManager syncManager)
		{
			SyncManager = syncManager;
		}
	}

	/// <summary>
	/// The event editor with the event's sync settings.
	/// </summary>
	public class EventSyncEditor : BaseObjectEditorNode<RaceLib.Event>
	{
		public EventSyncEditor(RaceLib.Event ev)
		{
			Objects.Add(ev);
			Select(ev);
		}
	}

	/// <summary>
	/// Tracks from the race website, through the website's synchroniser once logged in.
	/// </summary>
	public class FPVWebTrackProvider
	{
		public FPVWebsiteSync Sync { get; private set; }

		public void SetSync(FPVWebsiteSync sync)
		{
			Sync = sync;
		}
	}

	/// <summary>
	/// The event screen's tabs, with the website's tracks.
	/// </summary>
	public class TracksideTabbedMultiNodeExtra : TracksideTabbedMultiNode
	{
		public FPVWebTrackProvider TrackProvider { get; }

		public TracksideTabbedMultiNodeExtra(EventManager eventManager, VideoManager videoManager, Sound.SoundManager soundManager, RoundsNode roundsNode,
			SceneManagerNode sceneManagerNode, TabButtonsNode tabButtonsNode, KeyMapper keyMapper, FPVWebTrackProvider trackProvider)
			: base(eventManager, videoManager, soundManager, roundsNode, sceneManagerNode, tabButtonsNode, keyMapper)
		{
			TrackProvider = trackProvider;
		}
	}
}
