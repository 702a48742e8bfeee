/*
 * Shows a cloud button that uploads through a SyncManager for one SyncType and shows that
 * service's progress and outcome on itself. The constructor subscribes to the manager's start,
 * per-item, error and finished events, and each handler ignores events raised for other sync
 * types. Start shows the progress bar and "Syncing.." text. Each completed item copies the
 * manager's Progress into the bar. Finish hides the bar and restores the label only on success. A
 * failure leaves red "Error" styling and keeps the exception, so the next click shows it instead
 * of syncing, and race changes reset the label and hide the bar.
 */
using System;
using ExternalData;
using Composition;
using Composition.Input;
using Composition.Layers;
using Composition.Nodes;
using Microsoft.Xna.Framework;
using RaceLib;
using Tools;
using UI;

namespace UIExtra
{
	public class SyncButtonNode : IconButtonNode
	{
		protected SyncManager syncManager;
		protected EventManager eventManager;
		/// <summary>
		/// Holds the last failure other than an empty queue; while it is set, a click pops it up
		/// and clears it rather than syncing.
		/// </summary>
		protected Exception error;

		/// <summary>
		/// Without a manager the node reports itself as not drawable, and Draw below also skips
		/// drawing in that case.
		/// </summary>
		public override bool Drawable => base.Drawable && syncManager != null;

		public ProgressBarNode ProgressBarNode { get; private set; }
		public SyncType SyncType { get; private set; }
		protected string ButtonName { get; set; }

		protected const float verticalText = 0.3f;
		protected const float verticalProgress = 0.1f;

		/// <summary>
		/// With a null syncManager nothing is subscribed or created, so ProgressBarNode stays null
		/// and the sync and click methods return early.
		/// </summary>
		public SyncButtonNode(SyncManager syncManager, EventManager eventManager, SyncType syncType = SyncType.FPVTrackside)
			: base("img/cloud.png", "Sync", Theme.Current.RightControls.Foreground, Theme.Current.Hover.XNA, Theme.Current.RightControls.Text.XNA, verticalText)
		{
			SyncType = syncType;
			ButtonName = "Sync";
			if (syncManager != null)
			{
				this.syncManager = syncManager;
				this.eventManager = eventManager;
				syncManager.OnStart += SyncManager_OnStart;
				syncManager.OnCompletedOne += CompletedOne;
				syncManager.OnError += OnError;
				syncManager.OnFinished += SyncManager_OnFinished;

				ProgressBarNode = new ProgressBarNode(Theme.Current.RightControls.Text.XNA);
				AddChild(ProgressBarNode);
				ProgressBarNode.Visible = false;
				OnClick += CloudButtonNode_OnClick;
				eventManager.RaceManager.OnRaceChanged += OnRaceChange;
				eventManager.RaceManager.OnRaceCreated += OnRaceChange;
				eventManager.RaceManager.OnRaceRemoved += OnRaceChange;
			}
		}

		private void SyncManager_OnStart(SyncType syncType)
		{
			if (syncType != SyncType)
				return;
			// Restores the normal colours in case an earlier error or empty queue left the icon
			// and text red or orange.
			ImageNode.Tint = TextNode.Style.TextColor = Theme.Current.RightControls.Text.XNA;
			Text = "Syncing..";
			ProgressBarNode.Visible = true;
			// Starts at a small non-zero value so the bar is visibly begun before the first item
			// completes.
			ProgressBarNode.Progress = 0.05f;
		}

		private void SyncManager_OnFinished(SyncType syncType, bool success)
		{
			if (syncType != SyncType)
				return;
			// On failure the colours and text set by OnError are left in place.
			if (success)
			{
				ImageNode.Tint = TextNode.Style.TextColor = Theme.Current.RightControls.Text.XNA;
				TextNode.Text = ButtonName;
			}
			ProgressBarNode.Visible = false;
			RequestRedraw();
		}

		public override void Dispose()
		{
			base.Dispose();
			// eventManager is only stored when a manager was given, so this check matches the
			// constructor's condition before detaching the race handlers.
			if (eventManager!=null)
			{
				eventManager.RaceManager.OnRaceChanged -= OnRaceChange;
				eventManager.RaceManager.OnRaceCreated -= OnRaceChange;
				eventManager.RaceManager.OnRaceRemoved -= OnRaceChange;
			}
		}

		private void OnRaceChange(Race race)
		{
			Text = ButtonName;
			ProgressBarNode.Visible = false;
			RequestRedraw();
		}

		private void CompletedOne(SyncType syncType)
		{
			if (syncType != SyncType)
				return;
			ProgressBarNode.Progress = syncManager.Progress;

			RequestLayout();
		}

		public override void Layout(RectangleF parentBounds)
		{
			// Splits the button vertically: the image fills 0 to 0.6, the text runs from 0.6 with
			// height 0.3 (to 0.9), and the progress bar fills 0.9 to 1.0, inset 5% on each side.
			float remainingHeight = 0.4f;
			ImageNode.RelativeBounds = new RectangleF(0, 0f, 1, 1f - remainingHeight);
			TextNode.RelativeBounds = new RectangleF(0.05f, 1f - remainingHeight, 0.9f, verticalText);
			ProgressBarNode.RelativeBounds = new RectangleF(0.05f, 0.9f, 0.9f, verticalProgress);
			base.Layout(parentBounds);
		}

		public override void Draw(Drawer id, float parentAlpha)
		{
			if(syncManager!=null)
				base.Draw(id, parentAlpha);
		}

		protected virtual void CloudButtonNode_OnClick(MouseInputEvent mie)
		{
			if (syncManager == null)
				return;

			// An empty queue never sets error, so after "Empty Q" a click syncs again.
			if(error != null)
			{
				PopupErrorClear();
				return;
			}

			SyncUp();
		}

		public void SyncDown()
		{
			if (syncManager == null)
				return;

			syncManager.SyncDown(SyncType);
		}
		public void SyncUp()
		{
			if (syncManager == null)
				return;

			// When the event belongs to a club other than the logged-in one, the upload waits
			// behind a confirmation that names both clubs, falling back to the generic names when
			// a name cannot be found.
			if (eventManager?.Event?.Club != null && eventManager.Event.Club.ID != syncManager.ClubID)
			{
				string loginClubName = "Login Club";
				string localClubName = "Local Club";
				if(eventManager.Event.Club != null)
				{
					localClubName = eventManager.Event.Club.Name;
				}
				using (var database = DatabaseFactory.Open())
				{
					// The login's club is looked up only to name it in the message.
					var club = database.GetObject<Club>(syncManager.ClubID);
					if(club != null)
					{
						loginClubName = club.Name;
					}
				}

				PopupLayer popupLayer = GetLayer<PopupLayer>();
				if (popupLayer == null)
					return;

				popupLayer.PopupConfirmation($"This event is currently synchronised with '{localClubName}' on racehub.example.\n Synchronising will attempt to move ownership of this event to '{loginClubName}'.",
					() =>
					{
						// The event is reassigned to the login club before the upload starts.
						ChownEvent();
						syncManager.SyncUp(SyncType);
					});
				return;
			}

			syncManager.SyncUp(SyncType);
		}

		private void ChownEvent()
		{
			using (var database = DatabaseFactory.Open())
			{
				var club = database.GetObject<Club>(syncManager.ClubID);
				// If the login club is not in the local database the event keeps its club, and the
				// SyncUp after this call still runs.
				if (club == null)
					return;

				eventManager.Event.Club = club;
				database.Update(eventManager.Event);
			}
		}

		private void OnError(SyncType syncType, WorkItem item, Exception exception)
		{
			if (syncType != SyncType)
				return;
			OnError(exception);
		}
		protected void OnError(Exception e)
		{
			// An empty queue is shown in orange but is not stored, so it produces no error popup.
			if (e is EmptyQueueException)
			{
				ImageNode.Tint = TextNode.Style.TextColor = Color.Orange;
				TextNode.Text = "Empty Q";
				return;
			}

			ImageNode.Tint = TextNode.Style.TextColor = Color.Red;
			TextNode.Text = "Error";
			error = e;
		}

		protected void PopupErrorClear()
		{
			if (error == null)
				return;
			PopupLayer popupLayer = GetLayer<PopupLayer>();
			string message = error.Message;
			// Long messages are replaced by the sync type name followed by the exception type
			// name, e.g. "FPVTracksideSystem.Net.WebException"; the full exception still goes to
			// the popup.
			if (message.Length > 128)
			{
				message = $"{SyncType}{error.GetType()}";
			}
			popupLayer.PopupError(message, error);

			// Clearing restores normal click behaviour, while the red styling stays until the next
			// sync starts.
			error = null;
		}
	}
}
