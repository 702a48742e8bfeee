/*
 * Runs the host's website sync against a website process that all tests in the class share, with a
 * fresh local directory for each test. The constructor sets two statics: the sync domain, pointed
 * at that process, and the database factory, bound to this test's directory. Each test then logs
 * in through a LoginManager and takes its sync object. Download and upload work runs on WorkSets
 * or a SyncManager and finishes later, so tests poll for it. Post asks the website directly what
 * an upload stored.
 */
using System.Net.Http;
using System.Text;
using Composition;
using ExternalData;
using FPVWebsite;
using Newtonsoft.Json;
using RaceLib;
using Tools;
using Xunit;

namespace Backend.Tests.Sync;

/// <summary>Website sync as the host joins it: logins on the profile, the website's synchroniser, a local database.</summary>
public class SyncTests : IClassFixture<WebsiteServer>, IDisposable
{
    private readonly WebsiteServer website;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty directory, which
    /// Dispose removes.
    /// </summary>
    private readonly string local = Path.Combine(Path.GetTempPath(), "sync-" + Guid.NewGuid().ToString("N"));
    private readonly LoginManager logins;

    public SyncTests(WebsiteServer website)
    {
        this.website = website;
        // The domain is static and one test points it at a closed port, so every constructor sets
        // it back.
        FPVWebsiteSync.Domain = website.Url;
        // The factory is static too, so it is rebound here to this test's directory.
        DatabaseFactory.Init(new DB.DatabaseFactory(new DirectoryInfo(local), "events"));
        logins = new LoginManager(new PlatformTools(), new Profile(new DirectoryInfo(local), "Test"));
    }

    private ISync SignedIn()
    {
        // The login is name and password joined by a colon; the error becomes the assertion
        // message.
        Assert.True(logins.Login(SyncType.FPVTrackside, "ann:secret", out string error), error);
        return logins.GetSync(SyncType.FPVTrackside);
    }

    private static void Wait(WorkSet set)
    {
        // Polls at most 300 times 50 ms, about 15 s, and returns quietly on timeout, so a stalled
        // set shows up in the assertions that follow.
        for (int i = 0; i < 300 && set.Progress < 1; i++) Thread.Sleep(50);
    }

    [Fact]
    public void LoginIsCheckedAndSavedOnTheProfile()
    {
        Assert.Equal(new[] { SyncType.FPVTrackside }, logins.SyncWiths);
        Assert.Null(logins.GetSync(SyncType.MultiGP));
        Assert.False(logins.Login(SyncType.FPVTrackside, "ann:wrong", out string error));
        Assert.Contains("wrong name or password", error);
        // A rejected login must leave nothing saved.
        Assert.False(logins.HasAnyLogin());

        var sync = SignedIn();
        Assert.Equal(WebsiteServer.WingClub, sync.ClubID);
        // A second manager on the same profile must find the saved login, which shows it was
        // written to disk; clearing it must make the check fail.
        var again = new LoginManager(new PlatformTools(), new Profile(new DirectoryInfo(local), "Test"));
        Assert.True(again.HasLogin(SyncType.FPVTrackside));
        Assert.True(again.CheckLogin(SyncType.FPVTrackside));
        again.ClearSavedLogins();
        Assert.False(again.CheckLogin(SyncType.FPVTrackside));
    }

    [Fact]
    public void MyClubsEventsAreListed()
    {
        var events = SignedIn().GetRemoteEvents().ToList();
        Assert.Contains(("Club Night", WebsiteServer.ClubNight, SyncType.FPVTrackside), events.Select(e => (e.Name, e.ID, e.Source)));
        // The other club's event must be filtered out of the list.
        Assert.DoesNotContain(events, e => e.ID == WebsiteServer.OtherNight);
    }

    [Fact]
    public void AnEventIsDownloadedIntoTheLocalDatabase()
    {
        var sync = SignedIn();
        var set = new WorkSet();
        Exception failure = null;
        set.OnError += (item, e) => failure = e;
        sync.SyncDownEvent(set, new WorkQueue(), sync.GetRemoteEvents().Single(e => e.ID == WebsiteServer.ClubNight));
        Wait(set);
        Assert.Null(failure);

        // EventManager loads from the local database, so these checks read what the download
        // wrote.
        var events = new EventManager(WebsiteServer.ClubNight);
        Assert.Equal(("Club Night", 5, 2, "Wing Club"), (events.Event.Name, events.Event.Laps, events.Event.PBLaps, events.Event.Club.Name));
        Assert.Equal(new[] { "R1", "R2" }, events.Channels.Select(c => c.GetBandChannelText()));
        var ann = events.GetPilot(WebsiteServer.Ann);
        Assert.Equal(("Ann", "R2"), (ann.Name, events.GetChannel(ann).GetBandChannelText()));

        var missing = new WorkSet();
        missing.OnError += (item, e) => failure = e;
        // Built by hand, because the other club's event is not in this user's list; the download
        // is expected to fail with a "no event" message.
        sync.SyncDownEvent(missing, new WorkQueue(), new RemoteEventInfo { ID = WebsiteServer.OtherNight, Name = "Other Night" });
        Wait(missing);
        Assert.Contains("no event", failure?.Message);
    }

    [Fact]
    public void AnEventIsUploadedWithItsResultsAndReadBack()
    {
        var sync = SignedIn();
        // Written straight to the local database, then found again by name.
        using (var db = DatabaseFactory.Open()) db.Update(new RaceLib.Event { ID = Guid.NewGuid(), Name = "Summer Cup" });
        var id = DatabaseFactory.Open().GetSimpleEvents().Single(e => e.Name == "Summer Cup").ID;
        var events = new EventManager(id);
        events.RaceManager.StartDelay = TimeSpan.Zero;
        var cat = events.GetCreatePilot("Cat");
        events.AddPilot(cat);
        var race = events.RaceManager.AddRaceToRound(events.RoundManager.CreateEmptyRound(EventTypes.Race, null, null));
        events.RaceManager.SetRacePilots(race, new[] { Tuple.Create(cat, events.Channels[0]) }, false);
        events.RaceManager.SetRace(race);
        events.RaceManager.StartRace();
        // Two detections, 2 s and 9 s after the start, are the lap data behind the uploaded
        // results checked below.
        events.RaceManager.AddLapsToRace(race, cat, new[] { race.Start.AddSeconds(2), race.Start.AddSeconds(9) });
        events.RaceManager.EndRace();

        var manager = new SyncManager(new[] { sync }, events);
        var finished = new List<bool>();
        var errors = new List<Exception>();
        // The lock guards the list in case the handler runs off the test thread.
        manager.OnFinished += (type, ok) => { lock (finished) finished.Add(ok); };
        manager.OnError += (type, item, e) => errors.Add(e);
        manager.SyncUp(SyncType.FPVTrackside);
        for (int i = 0; i < 300 && finished.Count < 1; i++) Thread.Sleep(50);
        Assert.Equal(new[] { true }, finished);
        Assert.Equal(1f, manager.Progress);

        // Reuses the sync's session to read back from the website what the upload stored.
        string session = ((FPVWebsiteSync)sync).SessionID;
        var web = Post<DownloadResponse<FPVWebsite.Event>>(new EventDownloadRequest<FPVWebsite.Event>(id) { SessionID = session }).Objects.Single();
        Assert.Equal(("Summer Cup", "Cat"), (web.Name, web.PilotChannels.Single().Pilot.Name));
        var results = Post<DownloadResponse<FileUpload>>(new EventDownloadRequest<FileUpload>(id) { SessionID = session }).Objects.Single();
        // The results are a JSON array of string rows; columns 2 to 4 of row 1 are compared.
        var rows = JsonConvert.DeserializeObject<string[][]>(results.Data);
        Assert.Equal(new[] { "1", "Cat", "1" }, new[] { rows[1][2], rows[1][3], rows[1][4] });

        // Sent again unchanged, there is nothing to send.
        manager.SyncUp(SyncType.FPVTrackside);
        for (int i = 0; i < 300 && finished.Count < 2; i++) Thread.Sleep(50);
        // The repeat upload is expected to report an EmptyQueueException and finish
        // unsuccessfully.
        Assert.IsType<EmptyQueueException>(errors.Single());
        Assert.False(finished[1]);
    }

    [Fact]
    public void BugReportIsStored()
    {
        Assert.True(FPVWebsiteSync.MakeBugReport("The start button sticks"));
        // The stored report is found by its text and must carry this machine's name.
        var report = Directory.GetFiles(Path.Combine(website.DataDirectory, "bugreports")).Select(File.ReadAllText).Single(r => r.Contains("The start button sticks"));
        Assert.Contains(Environment.MachineName, report);

        // Nothing is expected to listen on port 1, so the report must fail. The next test's
        // constructor restores the domain.
        FPVWebsiteSync.Domain = "http://localhost:1";
        Assert.False(FPVWebsiteSync.MakeBugReport("nobody hears this"));
    }

    /// <summary>
    /// Sends the request as JSON to the website's api path and blocks on the reply.
    /// </summary>
    private T Post<T>(IRequest request)
    {
        using var client = new HttpClient();
        var reply = client.PostAsync(website.Url + "api", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")).Result;
        return JsonConvert.DeserializeObject<T>(reply.Content.ReadAsStringAsync().Result);
    }

    public void Dispose()
    {
        // A failed delete is ignored so that cleanup cannot fail a test.
        try { Directory.Delete(local, true); } catch (IOException) { }
    }
}
