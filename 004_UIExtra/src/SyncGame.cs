/*
 * Adds online accounts to the base game: a login step at startup, downloading remote events, and
 * sync-enabled event layers. LoadContent sets up the database factory, theme and LoginManager
 * before the base content loads, then places a login layer below the loading layer. The login
 * result either fetches remote events from every logged-in service or goes straight to the local
 * event selector. Startup queues a one-time release check and crash-log upload on the loading
 * queue, and refreshes patreon and sponsor records in the background. Events run in a
 * SyncEventLayer given the FPVTrackside and MultiGP synchronisers, and Global Qualifier events
 * need both logins.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using Composition;
using UI;
using Composition.Input;
using Composition.Layers;
using Composition.Nodes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RaceLib;
using Tools;
using ExternalData;
using UI.Nodes;
using Composition.Text;
using System.Net;
using System.Reflection;
using FPVWebsite;

namespace UIExtra
{
	public abstract class SyncGame : BaseGame
	{
		private LoginManager loginManager;
		private bool hasCheckedReleases;

		public SyncGame(PlatformTools platformTools)
			: base(platformTools)
		{
		}

		protected override void LoadContent()
		{
			var eventsDirectory = ApplicationProfileSettings.Instance.EventStorageDirectory;
			// The database factory is initialised first because later steps here and in the queued
			// work open databases.
			DatabaseFactory.Init(new DB.DatabaseFactory(Data, eventsDirectory));

			Theme.Initialise(GraphicsDevice, PlatformTools.WorkingDirectory, "FPVTrackside");

			var settings = new Profile(PlatformTools.WorkingDirectory, GeneralSettings.Instance.Profile);

			loginManager = new LoginManager(PlatformTools, settings);

			base.LoadContent();

			var loginLayer = new LoginLayer(GraphicsDevice, loadingLayer.WorkQueue);
			loginLayer.Complete += LoginComplete;
			LayerStack.AddBelow<LoadingLayer>(loginLayer);
		}

		public override void Startup()
		{
			CheckReleases(PlatformTools.InstallerExtension);
			base.Startup();
		}

		protected override void CreateEventLayer(EventManager eventManager)
		{
			List<ISync> syncs = new List<ISync>();
			// Both entries are added even when GetSync returns null; SyncEventLayer's own checks
			// allow for null entries.
			if (LoginManager.Instance != null)
			{
				var sync = LoginManager.Instance.GetSync(SyncType.FPVTrackside);
				syncs.Add(sync);
				var mgpsync = LoginManager.Instance.GetSync(SyncType.MultiGP);
				syncs.Add(mgpsync);
			}
			eventLayer = new SyncEventLayer(this, GraphicsDevice, eventManager, PlatformTools, syncs);
			// The event layer starts fully transparent.
			eventLayer.Root.Alpha = 0;
			LayerStack.AddAbove<BackgroundLayer>(eventLayer);

			var testLayer = LayerStack.GetLayer<TestLayer>();
			if (testLayer != null)
				testLayer.EventLayer = eventLayer;
		}

		private void LoginComplete(bool loggedIn)
		{
			if(loggedIn)
			{
				FetchAndShowEventDownloader();
			}
			else
			{
				loadingLayer.WorkQueue.Enqueue("Loading new events", () => ShowEventSelector());

			}
		}

		protected override EventSelectorEditor CreateEventSelectorEditor()
		{
			var edit = new EventSelectorSyncEditor(loginManager, Banner, Profile);
			// Downloading is offered only with at least one saved login, while logging in is
			// always offered.
			edit.DownloadButton.Visible = loginManager.HasAnyLogin();
			edit.LoginButton.Visible = true;
			edit.AlignVisibleButtons();

			edit.DownloadButton.OnClick += DownloadButton_OnClick;
			edit.LoginButton.OnClick += (MouseInputEvent mie) =>
			{
				MouseMenu menu = new MouseMenu(LayerStack.GetLayer<MenuLayer>());
				menu.TopToBottom = false;
				foreach (var syncWith in loginManager.SyncWiths)
				{
					string loginPrefix = "Login to ";
					// Services already logged in are offered a re-login instead.
					if (loginManager.HasLogin(syncWith))
					{
						loginPrefix = "Re-login to ";
					}
					menu.AddItem(loginPrefix+syncWith.ToString(), () => Login(syncWith));
				}

				if (loginManager.HasAnyLogin())
				{
					menu.AddItem("Clear Logins", ClearLogins);
				}

				menu.Show(edit.LoginButton);
			};

			return edit;
		}

		private void DownloadButton_OnClick(MouseInputEvent mie)
		{
			// Pending selector edits are saved before the download flow, which disposes the
			// selector layer once an event is chosen.
			LayerStack.GetLayer<EventSelectorLayer>().Editor.SaveChanges();
			FetchAndShowEventDownloader();
		}

		private void FetchAndShowEventDownloader()
		{
			// Shared by all queued fetch items, which append into it; the selection item is queued
			// after them and receives this same list.
			List<RemoteEventInfo> allEvents = new List<RemoteEventInfo>();
			foreach (var syncWith in loginManager.SyncWiths)
			{
				if (loginManager.HasLogin(syncWith))
				{
					var sync = loginManager.GetSync(syncWith);
					// Each logged-in service gets a login check and then a fetch, queued in that
					// order.
					loadingLayer.WorkQueue.Enqueue($"Logging in to {syncWith.ToString()}", () => loginManager.CheckLogin(syncWith));
					loadingLayer.WorkQueue.Enqueue($"Fetching events from {syncWith.ToString()}", () => allEvents.AddRange(sync.GetRemoteEvents()));
				}
			}

			loadingLayer.WorkQueue.Enqueue("Selecting event", () => ShowEventDownloadSelector(allEvents));
		}

		private void ShowEventDownloadSelector(List<RemoteEventInfo> events)
		{
			var ed = new EventDownloadSelector(events);
			ed.OnSelected +=
				(info) =>
				{
					var els = LayerStack.GetLayer<EventSelectorLayer>();
					// The selector layer is disposed first, and ShowEventSelector is queued after
					// the download to bring it back.
					els?.Dispose();

					var prov = loginManager.GetSync(info.Source);
					WorkSet workSet = new WorkSet();
					workSet.OnError += (wi, e) => Popuper.PopupError("Error downloading event", e);
					// Loading blocks while the download's work items run on the queue.
					loadingLayer.BlockOnLoading = true;
					prov.SyncDownEvent(workSet, loadingLayer.WorkQueue, info);
					loadingLayer.WorkQueue.Enqueue("Loading events", () => ShowEventSelector());
				};

			LayerStack.GetLayer<PopupLayer>().Popup(ed);
		}

		public void Login(SyncType syncWith)
		{
			LayerStack.GetLayer<LoginLayer>().ShowLogin(syncWith);
		}

		public override void EventSelected(BaseObjectEditorNode<SimpleEvent> ed)
		{
			if(loginManager == null || ed.Selected == null)
				return;
			// A Global Qualifier needs both logins; FPVTrackside is checked first, and either
			// failure reopens the selector instead of starting the event.
			if (ed.Selected.IsGQ && !loginManager.HasLogin(SyncType.FPVTrackside))
			{
				Popuper.PopupMessage("This is a Global Qualifier.\n It is required to be logged in to an FPVTrackside Club Level Account to synchronise race results to run this event.\n Please sign up and login using the login button below.");
				ShowEventSelector();
				return;
			}

			if (ed.Selected.IsGQ && !loginManager.HasLogin(SyncType.MultiGP))
			{
				Popuper.PopupMessage("This is a Global Qualifier.\n It is required to be logged in to MultiGP\n Please login using the login button below.");
				ShowEventSelector();
				return;
			}

			base.EventSelected(ed);
		}

		protected override void OnStartEvent(EventManager eventManager, RaceLib.Event selectedEvent)
		{
			base.OnStartEvent(eventManager, selectedEvent);
		}

		public void ErrorSyncingEvent(WorkItem item, Exception exception)
		{
			Logger.Sync.LogException(this, exception);
			Popuper.PopupMessage("Error Synchronising event.");
		}

		private void CheckReleases(string extension)
		{
			// Runs once per game instance even if Startup is called again.
			if (hasCheckedReleases)
				return;
			hasCheckedReleases = true;
			loadingLayer.WorkQueue.Enqueue("Checking for newer version", () =>
			{
				// Loading is unblocked so popups raised here can be answered, then blocked again
				// at the end, however the check ends.
				loadingLayer.BlockOnLoading = false;
				try
				{
					int pilotsRegistered;
					using (var database = DatabaseFactory.Open())
					{
						// The total of registered pilots across all local events is sent with the
						// release query.
						pilotsRegistered = database.GetSimpleEvents().Select(e => e.PilotsRegistered).Sum();
					
					}
					var releases = FPVWebsiteSync.GetReleases(pilotsRegistered).ToArray();
					if (releases.Any() == false)
					{
						return;
					}
					var version = Assembly.GetEntryAssembly()?.GetName()?.Version;
					foreach (var v in releases)
					{
						// Each release is judged by its file version with the highest
						// MinorRevision; releases without file versions are skipped.
						var release = v.FileVersions.OrderByDescending(r=>r.MinorRevision).FirstOrDefault();
						if (release == null)
							continue;
						// Prompts only for the first release that has a Windows installer with
						// this platform's extension and is newer than the running version;
						// accepting opens the downloads page and exits.
						if (v.Installers.Windows.Any(r => r.EndsWith(extension)) && release > version)
						{
							Popuper.PopupConfirmation("FPVTrackside is out of date. New Version is " + release.ToString() + ". \nDownload Now?", DownloadsPage);
							break;
						}
					}
					var noRevision = new Version(version?.Major ?? 0, version?.Minor ?? 0, version?.Build ?? 0);
					// The release of this version (revision aside) marked Disabled tells the user this
					// build is blocked.
					var thisRelease = releases.FirstOrDefault(r => r.Version == noRevision);
					if(thisRelease != null && thisRelease.Disabled)
					{
						Popuper.PopupMessage("This release of FPVTrackside has been disabled. Please visit the FPVTrackside website for more information", DownloadsPage);
					}
				}
				finally
				{
					loadingLayer.BlockOnLoading = true;
				}
			});
			loadingLayer.WorkQueue.Enqueue("Uploading Crash Log", () =>
			{
				// Any failure here is swallowed, and the crash log is cleared only when the report
				// call returns true.
				try
				{
					var contents = Logger.CrashLogger.GetContents();
					if (!string.IsNullOrEmpty(contents))
					{
						if (FPVWebsiteSync.MakeBugReport($"CrashLog:  {contents}"))
						{
							Logger.CrashLogger.Clear();
						}
					}
				}
				catch
				{
				}
			});

			Background.Enqueue("Downloading Patreons", () =>
			{
				var patreons = FPVWebsiteSync.GetPatreons().ToArray();
				// Stored patreons are replaced only when the service returned some, since the old
				// records are deleted first.
				if(patreons.Any())
				{
					using (var database = DatabaseFactory.Open())
					using (WebClient client = new WebClient())
					{
						Directory.CreateDirectory(System.IO.Path.Combine(PlatformTools.WorkingDirectory.FullName, "patreons"));
						database.Delete(database.All<Patreon>());
						foreach (var webPatreon in patreons)
						{
							var p = webPatreon.Convert(database);
							// Entries without a name are skipped and not stored.
							if (string.IsNullOrEmpty(p.Name))
								continue;
							p.ThumbFilename = GetThumbFilename(PlatformTools.WorkingDirectory, p.ID, p.ThumbURL);
							// Thumbnails already on disk are reused; an empty URL gives an empty
							// filename and no download.
							if (!System.IO.File.Exists(p.ThumbFilename) && !string.IsNullOrEmpty(p.ThumbURL))
							{
								Uri thumbUri = new Uri(p.ThumbURL);
								client.DownloadFile(thumbUri, p.ThumbFilename);
							}
							database.Upsert(p);
						}
					}
				}
			});
			Background.Enqueue("Downloading Sponsors", () =>
			{
				var sponsors = FPVWebsiteSync.GetSponsors().ToArray();
				using (var database = DatabaseFactory.Open())
				using (WebClient client = new WebClient())
				{
					// Unlike patreons, stored sponsors are deleted even when none came back.
					database.Delete(database.All<Sponsor>());
					DirectoryInfo sponsorDir = new DirectoryInfo(System.IO.Path.Combine(PlatformTools.WorkingDirectory.FullName, "sponsors"));
					sponsorDir.Create();

					foreach (var webSponsor in sponsors)
					{
						var p = webSponsor.Convert();
						if (!string.IsNullOrEmpty(p.Filename))
						{
							// The trailing slash is trimmed so a domain ending in "/" plus
							// "/img/a.png" joins with a single slash, and the file is saved as
							// a.png in the sponsors folder.
							var url = FPVWebsiteSync.Domain.TrimEnd('/') + p.Filename;
							var filename = System.IO.Path.Combine(sponsorDir.FullName, System.IO.Path.GetFileName(new Uri(url).LocalPath));
							if (!System.IO.File.Exists(filename))
							{
								Uri thumbUri = new Uri(url);
								client.DownloadFile(thumbUri, filename);
							}
							// The stored Filename becomes the local path of the downloaded image.
							p.Filename = filename;
						}
						database.Upsert(p);
					}
				}
			});
		}

		private void ClearLogins()
		{
			PopupLayer popupLayer = LayerStack.GetLayer<PopupLayer>();
			if (popupLayer == null)
				return;

			// Nothing is cleared until the user confirms.
			popupLayer.PopupConfirmation("Clear all logins?", loginManager.ClearSavedLogins);
		}

		private static string GetThumbFilename(DirectoryInfo workingDir, Guid id, String thumbURL)
		{
			// Builds a local name from the URL's last three path segments with slashes removed.
			// For example, the path /a/b.png has segments "/", "a/" and "b.png", which gives
			// "ab.png", and /a/b/c.png gives "abc.png". With fewer than three segments the ID is
			// used instead, and an empty URL returns an empty string.
			string folderEnd = "";
			if (String.IsNullOrEmpty(thumbURL))
				return folderEnd;
			Uri thumbUri = new Uri(thumbURL);
			var trim = thumbUri.Segments.Length - 3;
			if (trim >= 0)
			{
				foreach(var s in thumbUri.Segments.Skip(trim))
				{
					folderEnd += s.Replace("/", "");
				}
			}
			else
			{
				folderEnd = id.ToString();
			}
			return System.IO.Path.Combine(workingDir.FullName, $"patreons/{folderEnd}");
		}

		private void DownloadsPage()
		{
			// Opens the downloads page in the browser and then exits the game.
			DataTools.StartBrowser("https://racehub.example/download");
			Exit();
		}
	}
}
