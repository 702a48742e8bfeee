/*
 * Extends the event screen with synchronisation: it builds one SyncManager from the given
 * synchronisers, which may contain nulls, and adds a general sync button and a MultiGP sync button
 * to the control bar. The constructor also sets MultiGP as an external race provider when
 * applicable. It adds menu links for services with an active synchroniser and hands the
 * synchronisers to the track provider and rounds view. Button visibility is recomputed on each
 * control bar update. When any sync finishes, the scene manager is told and the pilot list is
 * rebuilt.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Composition;
using ExternalData;
using Composition.Input;
using Composition.Layers;
using Composition.Nodes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RaceLib;
using Tools;
using UI.Nodes;
using UI;

namespace UIExtra
{
	public class SyncEventLayer : EventLayer
	{
		/// <summary>
		/// Assigned only in CreateTabNode; the constructor's SetSync call relies on that having run
		/// before it.
		/// </summary>
		private FPVWebTrackProvider FPVWebTrackProvider;

		public SyncManager SyncManager { get; private set; }
		public SyncButtonNode SyncButton { get; private set; }
		public SyncButtonNode SyncMultiGP { get; private set; }
		public bool CanSyncDown { get; private set; }

		public SyncEventLayer(BaseGame game, GraphicsDevice graphicsDevice, EventManager eventManager, PlatformTools platformTools, IEnumerable<ISync> syncs)
			: base(game, graphicsDevice, eventManager, platformTools)
		{
			SyncManager= new SyncManager(syncs, eventManager);
			SyncManager.OnFinished += SyncManager_OnFinished;
			// External race data comes from MultiGP only when the event is flagged for it and a
			// MultiGP synchroniser was actually supplied.
			if (EventManager.Event.SyncWithMultiGP)
			{
				if(syncs.Any(s => s?.SyncType == SyncType.MultiGP))
				{
					eventManager.ExternalRaceProviders = new ExternalRaceProvider[] { new MultiGPRaceProvider(SyncManager) };
				}
			}
			// A service without a synchroniser is handed in as null.
			CanSyncDown = syncs.Any(s => s != null && s.CanSyncDownRoundRaces);

			// Uses the default FPVTrackside sync type.
			SyncButton = new SyncButtonNode(SyncManager, eventManager);
			SyncButton.ImageNode.Tint = Theme.Current.RightControls.Text.XNA;
			ControlButtons.AddChild(SyncButton);

			SyncMultiGP = new MultiGPSyncButtonNode(SyncManager, eventManager);
			SyncMultiGP.ImageNode.Tint = Theme.Current.RightControls.Text.XNA;
			ControlButtons.AddChild(SyncMultiGP);

			ControlButtons.OnControlButtonsUpdate += ControlButtons_OnControlButtonsUpdate;

			MenuButton.BugReport += BugReport;

			if (LoginManager.Instance.CheckLogin(SyncType.FPVTrackside))
			{
				// Null when no FPVWebsiteSync is active; it is passed on as is.
				var sync = SyncManager.ActiveSynchronisers.OfType<FPVWebsite.FPVWebsiteSync>().FirstOrDefault();
				FPVWebTrackProvider.SetSync(sync);
			}

			if (SyncManager.ActiveSynchronisers.Any(s => s.SyncType == SyncType.FPVTrackside))
			{
				MenuButton.OpenFPVTracksideSite += () =>
				{
					DataTools.StartBrowser("https://racehub.example/event/" + eventManager.EventId.ToString() + "/");
				};
			}
			if (SyncManager.ActiveSynchronisers.Any(s => s.SyncType == SyncType.MultiGP))
			{
				MenuButton.OpenMultiGPSite += () =>
				{
					DataTools.StartBrowser("https://www.multigp.com/races/view/?race=" + eventManager.Event.ExternalID.ToString());
				};
			}
			// Every active synchroniser is registered with the rounds view, not just the first.
			foreach (var sync in SyncManager.ActiveSynchronisers)
			{
				RoundsNode.SetSyncer(sync);
			}
		}

		private void ControlButtons_OnControlButtonsUpdate()
		{
			// Both buttons hide while a race runs or is in its pre-start delay, so neither can be
			// clicked then.
			bool raceInProgress = EventManager.RaceManager.RaceRunning || EventManager.RaceManager.PreRaceStartDelay;

			// The general button needs an FPVTrackside login and the manager's CanSync, while the
			// MultiGP one needs a MultiGP login and an active MultiGP synchroniser.
			SyncButton.Visible = !raceInProgress && LoginManager.Instance.HasLogin(SyncType.FPVTrackside) && SyncManager.CanSync;
			SyncMultiGP.Visible = !raceInProgress && LoginManager.Instance.HasLogin(SyncType.MultiGP) && SyncManager.ActiveSynchronisers.Any(s => s.SyncType == SyncType.MultiGP);
		}

		public override void Dispose()
		{
			// The manager is disposed before the layer's own teardown.
			SyncManager.Dispose();
			base.Dispose();
		}

		protected override void EventEditor()
		{
			var ed = new EventSyncEditor(EventManager.Event);
			ShowEventEditor(ed);
		}

		private void SyncManager_OnFinished(SyncType syncType, bool success)
		{
			// Runs for every sync type and for both success and failure.
			sceneManagerNode.SyncFinished();
			pilotList.RebuildList();
		}

		public void BugReport()
		{
			// Sends the description through the website synchroniser's static call instead of one
			// of this layer's synchronisers.
			BugReportNode brn = new BugReportNode(a => FPVWebsite.FPVWebsiteSync.MakeBugReport(a.Description));
			LayerStack.GetLayer<PopupLayer>().Popup(brn);
		}

		public override TracksideTabbedMultiNode CreateTabNode()
		{
			FPVWebTrackProvider = new FPVWebTrackProvider();
			return new TracksideTabbedMultiNodeExtra(EventManager, videoManager, SoundManager, RoundsNode, sceneManagerNode, tabButtonsNode, KeyMapper, FPVWebTrackProvider);
		}
	}
}
