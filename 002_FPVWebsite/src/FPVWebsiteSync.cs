using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using ExternalData;
using Newtonsoft.Json;
using RaceLib;
using Tools;

namespace FPVWebsite
{
	/// <summary>
	/// Synchronises events with the race website: signs in, lists the club's events, downloads one
	/// into the local database and uploads one with its results. Every request is posted as JSON to
	/// the website's API and every reply is read through DataTools.TrimJSON.
	/// </summary>
	public class FPVWebsiteSync : ISync
	{
		/// <summary>
		/// The environment variable that points the sync at another website address.
		/// </summary>
		public const string DomainVariable = "RACEHUB_URL";

		private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

		/// <summary>
		/// What was last uploaded of each event, so an unchanged event is not sent again.
		/// </summary>
		private readonly Dictionary<Guid, string> uploaded = new Dictionary<Guid, string>();

		public static string Domain { get; set; } = string.IsNullOrEmpty(Environment.GetEnvironmentVariable(DomainVariable))
			? "https://racehub.example" : Environment.GetEnvironmentVariable(DomainVariable);

		public SyncType SyncType => SyncType.FPVTrackside;
		/// <summary>
		/// No races come down, with the event or round by round: the website's event holds none.
		/// Races go up only in the results file that SyncUp sends.
		/// </summary>
		public bool CanSyncDownRoundRaces => false;
		public string SessionID { get; private set; }
		public string Club { get; private set; }
		public Guid ClubID { get; private set; }

		/// <summary>
		/// Posts the request and reads the reply; a reply that says it failed is an exception.
		/// </summary>
		private static T Send<T>(IRequest request) where T : Response
		{
			string url = Domain.TrimEnd('/') + (string.IsNullOrEmpty(request.URL) ? "/api" : request.URL);
			var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
			using var reply = http.PostAsync(url, content).Result;
			reply.EnsureSuccessStatusCode();
			var response = BaseObject.FromJSON<T>(DataTools.TrimJSON(reply.Content.ReadAsStringAsync().Result));
			if (response == null || !response.Success)
				throw new InvalidOperationException("the website refused " + request.CommandType + ": " + (response?.Error ?? "no reply"));
			return response;
		}

		private T SendSigned<T>(FPVTracksideRequest request) where T : Response
		{
			request.SessionID = SessionID;
			return Send<T>(request);
		}

		public bool Login(string auth, out string error)
		{
			try
			{
				var login = Send<LoginResponse>(new AuthCommand(auth));
				SessionID = login.SessionID;
				Club = login.Club;
				ClubID = login.ClubID;
				using (var db = DatabaseFactory.Open()) SaveClub(db);
				error = null;
				return true;
			}
			catch (Exception e)
			{
				SessionID = null;
				error = e.InnerException?.Message ?? e.Message;
				Logger.Sync.Log(this, "Login refused: " + error);
				return false;
			}
		}

		public IEnumerable<RemoteEventInfo> GetRemoteEvents()
		{
			var events = SendSigned<EventsDownloadResponse>(new EventsDownloadRequest()).Events ?? new Event[0];
			return events.Select(e => new RemoteEventInfo { Source = SyncType, ID = e.ID, Name = e.Name, Start = e.Start }).ToList();
		}

		public void SyncDownEvent(WorkSet workSet, WorkQueue workQueue, RemoteEventInfo remoteEventInfo)
		{
			Event web = null;
			workQueue.Enqueue(workSet, "Downloading " + remoteEventInfo.Name, () =>
			{
				web = SendSigned<DownloadResponse<Event>>(new EventDownloadRequest<Event>(remoteEventInfo.ID)).Objects?.FirstOrDefault()
					?? throw new InvalidOperationException(remoteEventInfo.Name + " is not on the website");
			});
			// A download that failed has said so already; there is then nothing to save.
			workQueue.Enqueue(workSet, "Saving " + remoteEventInfo.Name, () => { if (web != null) Convert(web); });
		}

		/// <summary>
		/// The website's event into the local database: the club, the pilots (by ID) and the event
		/// with its channels and each pilot's channel.
		/// </summary>
		private void Convert(Event web)
		{
			RaceLib.Club club;
			using (var db = DatabaseFactory.Open())
			{
				club = SaveClub(db);
				foreach (var pc in web.PilotChannels ?? new PilotChannel[0])
				{
					var p = db.GetObject<RaceLib.Pilot>(pc.Pilot.ID) ?? new RaceLib.Pilot { ID = pc.Pilot.ID };
					p.Name = pc.Pilot.Name;
					p.FirstName = pc.Pilot.FirstName;
					p.LastName = pc.Pilot.LastName;
					p.CatchPhrase = pc.Pilot.CatchPhrase;
					db.Upsert(p);
				}
			}
			using (var db = DatabaseFactory.Open(web.ID))
			{
				var ev = db.All<RaceLib.Event>().FirstOrDefault() ?? new RaceLib.Event { ID = web.ID };
				var pilots = db.All<RaceLib.Pilot>().ToDictionary(p => p.ID);
				ev.Name = web.Name;
				ev.Start = web.Start;
				ev.Laps = web.Laps;
				ev.PBLaps = web.Pblaps;
				ev.Club = club ?? ev.Club;
				var channels = (web.Channels ?? new Channelc[0]).Select(c => Channel.Find(c.Channel)).Where(c => c != null).ToArray();
				if (channels.Length > 0) ev.Channels = channels;
				foreach (var pc in web.PilotChannels ?? new PilotChannel[0])
				{
					var pilot = pilots[pc.Pilot.ID];
					var seat = ev.PilotChannels.FirstOrDefault(x => x.Pilot == pilot);
					if (seat == null) ev.PilotChannels.Add(seat = new RaceLib.PilotChannel { Pilot = pilot });
					seat.Channel = Channel.Find(pc.Channel) ?? seat.Channel;
				}
				db.Update(ev);
			}
		}

		/// <summary>
		/// The login's club into the local database under its website ID; null when the login has none.
		/// </summary>
		private RaceLib.Club SaveClub(IDatabase db)
		{
			if (ClubID == Guid.Empty) return null;
			var club = db.GetObject<RaceLib.Club>(ClubID) ?? new RaceLib.Club { ID = ClubID };
			club.Name = Club;
			db.Upsert(club);
			return club;
		}

		public void SyncUp(WorkSet workSet, WorkQueue workQueue, EventManager eventManager)
		{
			var ev = eventManager.Event;
			var web = new Event
			{
				ID = ev.ID, Name = ev.Name, Start = ev.Start, End = ev.Start, Laps = ev.Laps, Pblaps = ev.PBLaps,
				Channels = ev.Channels.Select(c => new Channelc { Channel = c.ID }).ToArray(),
				PilotChannels = ev.PilotChannels.Where(pc => pc.Pilot != null).Select(pc => new PilotChannel
				{
					ID = pc.Pilot.ID,
					Channel = pc.Channel?.ID ?? Guid.Empty,
					Pilot = new Pilot { ID = pc.Pilot.ID, Name = pc.Pilot.Name, FirstName = pc.Pilot.FirstName, LastName = pc.Pilot.LastName, CatchPhrase = pc.Pilot.CatchPhrase },
				}).ToArray(),
			};
			var results = JsonConvert.SerializeObject(eventManager.RaceManager.GetRaceResultsText(Units.Metric, 3));
			string sending = JsonConvert.SerializeObject(web) + results;
			lock (uploaded)
			{
				// Nothing has changed since the last upload, so nothing is queued.
				if (uploaded.TryGetValue(ev.ID, out var last) && last == sending)
					return;
			}
			workQueue.Enqueue(workSet, "Uploading pilots", () => SendSigned<Response>(new UploadRequest<Pilot>(web.PilotChannels.Select(pc => pc.Pilot).ToArray())));
			workQueue.Enqueue(workSet, "Uploading " + ev.Name, () => SendSigned<Response>(new UploadRequest<Event>(new[] { web })));
			workQueue.Enqueue(workSet, "Uploading results", () =>
			{
				SendSigned<Response>(new FileUploadRequest(ev.ID, new[] { new FileUpload(ev.ID, "RaceResults", results) }));
				lock (uploaded) uploaded[ev.ID] = sending;
			});
		}

		public static IEnumerable<Release> GetReleases(int pilotsRegistered)
		{
			return Send<DownloadResponse<Release>>(new ReleasesRequest(pilotsRegistered)).Objects ?? new Release[0];
		}

		/// <summary>
		/// Sends a bug report with this machine's name and sync log; false when it could not be sent.
		/// </summary>
		public static bool MakeBugReport(string info)
		{
			try
			{
				Send<Response>(new BugReportRequest { Info = info, Log = Logger.Sync.GetContents(), MachineName = Environment.MachineName });
				return true;
			}
			catch (Exception e)
			{
				Logger.Sync.LogException(typeof(FPVWebsiteSync), e);
				return false;
			}
		}

		public static IEnumerable<WebPatreon> GetPatreons()
		{
			return Send<DownloadResponse<WebPatreon>>(new DownloadRequest<WebPatreon>()).Objects ?? new WebPatreon[0];
		}

		public static IEnumerable<WebSponsor> GetSponsors()
		{
			return Send<DownloadResponse<WebSponsor>>(new DownloadRequest<WebSponsor>()).Objects ?? new WebSponsor[0];
		}
	}
}
