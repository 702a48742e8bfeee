/*
 * Runs the sync game example twice in one work directory against its own website process. The
 * crash log is seeded first. Between the runs the saved logins are deleted, so the second run must
 * log in afresh. The downloaded event is copied under a new ID and name that the website has not
 * seen. The second user, from the other club, answers yes to the ownership question. The tests
 * only read what the runs left behind: the two reports, the UI log, the local data files, the
 * website's records and the log of opened URLs.
 */
using Backend.Tests.Sync;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.UIExtra;

/// <summary>
/// Two sessions of the sync game example (under xvfb-run) against the stand-in website: Ann logs in,
/// downloads and opens Club Night, syncs it, reports a bug and opens its page, with a crash log
/// waiting to be sent; then Bob, of another club, opens a local copy of it that the website does
/// not have yet, is asked before its ownership moves to his club, and says yes.
/// </summary>
public sealed class GameSessions : IDisposable
{
    /// <summary>
    /// This fixture owns its own website process and disposes of it itself.
    /// </summary>
    public WebsiteServer Website { get; } = new WebsiteServer();
    public string Work { get; } = Path.Combine(Path.GetTempPath(), "syncgame-" + Guid.NewGuid().ToString("N"));
    public JObject Ann { get; }
    public JObject Bob { get; }
    /// <summary>
    /// The ID given to the copied event.
    /// </summary>
    public static readonly Guid ClubPractice = Guid.NewGuid();
    public string UiLog => File.ReadAllText(Path.Combine(Work, "log", "UI.log"));

    public GameSessions()
    {
        Directory.CreateDirectory(Path.Combine(Work, "log"));
        // The crash log exists before the first run; a test expects it to be sent and then
        // removed.
        File.WriteAllText(Path.Combine(Work, "log", "Crash.log"), "boom at the start line");
        Ann = Run("--login", "ann:secret", "--event", "Club Night", "--bug", "The start button sticks");
        // Removing every saved login file under Profiles makes the second session log in with its
        // own credentials.
        foreach (var logins in Directory.GetFiles(Path.Combine(Work, "Profiles"), "Logins.json", SearchOption.AllDirectories)) File.Delete(logins);
        string events = Path.Combine(Work, "data", "events");
        Directory.CreateDirectory(Path.Combine(events, ClubPractice.ToString()));
        // A plain text copy with the event ID and the quoted name replaced; the name is only
        // replaced in its quoted form.
        File.WriteAllText(Path.Combine(events, ClubPractice.ToString(), "Event.json"), File.ReadAllText(Path.Combine(events, WebsiteServer.ClubNight.ToString(), "Event.json"))
            .Replace(WebsiteServer.ClubNight.ToString(), ClubPractice.ToString()).Replace("\"Club Night\"", "\"Club Practice\""));
        Bob = Run("--login", "bob:hunter2", "--event", "Club Practice", "--ownership", "yes");
    }

    /// <summary>
    /// The website URL, the log file the browser test reads, and a PATH with the test's own
    /// xdg-open directory first are passed to every run.
    /// </summary>
    private JObject Run(params string[] args) => Processes.RunUnderXvfb("UIExtraExample.dll", new[] { "--work", Work }.Concat(args), new Dictionary<string, string>
    {
        ["RACEHUB_URL"] = Website.Url,
        ["XDG_OPEN_LOG"] = Path.Combine(Work, "opened.log"),
        ["PATH"] = Path.Combine(AppContext.BaseDirectory, "xdg-open") + ":" + Environment.GetEnvironmentVariable("PATH"),
    });

    public void Dispose()
    {
        Website.Dispose();
        try { Directory.Delete(Work, true); } catch (IOException) { }
    }
}

public class SyncGameTests : IClassFixture<GameSessions>
{
    private readonly GameSessions sessions;

    public SyncGameTests(GameSessions sessions) { this.sessions = sessions; }

    /// <summary>
    /// Joins path parts under the website's data directory.
    /// </summary>
    private string Website(params string[] path) => Path.Combine(new[] { sessions.Website.DataDirectory }.Concat(path).ToArray());

    /// <summary>
    /// Reads a JSON array table from the local data directory.
    /// </summary>
    private JArray Local(string table) => JArray.Parse(File.ReadAllText(Path.Combine(sessions.Work, "data", table)));

    [Fact]
    public void LoggingInDownloadsTheChosenEvent()
    {
        Assert.Equal("done", (string)sessions.Ann["result"]);
        string saved = File.ReadAllText(Path.Combine(sessions.Work, "data", "events", WebsiteServer.ClubNight.ToString(), "Event.json"));
        Assert.Contains("\"Club Night\"", saved);
        Assert.Contains(Local("Pilots.json"), p => (string)p["Name"] == "Ann" && (Guid)p["ID"] == WebsiteServer.Ann);
    }

    [Fact]
    public void SyncButtonUploadsAndAsksBeforeMovingOwnership()
    {
        var files = JArray.Parse(File.ReadAllText(Website("records", "FileUpload.json")));
        // The first session's sync must have uploaded race results for the event it downloaded.
        Assert.Contains(files, f => (string)f["Type"] == "RaceResults" && (Guid)f["EventID"] == WebsiteServer.ClubNight);
        Assert.Equal("Sync", (string)sessions.Ann["syncButton"]);

        // The logged line begins with "yes:", the answer the second run gave to the ownership
        // question.
        Assert.Contains("yes: This event is currently synchronised with 'Wing Club' on racehub.example.\n Synchronising will attempt to move ownership of this event to 'Other Club'.", sessions.UiLog);
        Assert.Equal("Sync", (string)sessions.Bob["syncButton"]);
        var saved = JObject.Parse(File.ReadAllText(Path.Combine(sessions.Work, "data", "events", GameSessions.ClubPractice.ToString(), "Event.json")));
        // The local copy now belongs to the second user's club, and the website's record of it
        // must too.
        Assert.Equal(WebsiteServer.OtherClub, (Guid)saved["Event"]["Club"]["ID"]);
        Assert.Contains(JArray.Parse(File.ReadAllText(Website("records", "Event.json"))), e => (Guid)e["ID"] == GameSessions.ClubPractice && (Guid)e["ClubID"] == WebsiteServer.OtherClub);
    }

    [Fact]
    public void BugReportAndCrashLogAreSent()
    {
        var reports = Directory.GetFiles(Website("bugreports")).Select(File.ReadAllText).ToList();
        Assert.Contains(reports, r => r.Contains("The start button sticks"));
        Assert.Contains(reports, r => r.Contains("CrashLog:  boom at the start line"));
        // Once sent, the crash log must be gone.
        Assert.False(File.Exists(Path.Combine(sessions.Work, "log", "Crash.log")));
    }

    [Fact]
    public void ReleaseCheckPromptsForTheNewerRelease()
    {
        Assert.Contains("popup: FPVTrackside is out of date. New Version is 9.0.0.5.", sessions.UiLog);
        Assert.Contains(sessions.Ann["popups"], p => ((string)p).Contains("9.0.0.5"));
    }

    [Fact]
    public void SupportersAndSponsorsAreStoredWithTheirImages()
    {
        var gerry = Local("Patreons.json").Single();
        Assert.Equal("gerry's face", File.ReadAllText((string)gerry["ThumbFilename"]));
        // Thumbnails are stored under the work directory's patreons folder.
        Assert.StartsWith(Path.Combine(sessions.Work, "patreons"), (string)gerry["ThumbFilename"]);
        var props = Local("Sponsors.json").Single();
        Assert.Equal(Path.Combine(sessions.Work, "sponsors", "props.png"), (string)props["Filename"]);
        Assert.Equal("props logo", File.ReadAllText((string)props["Filename"]));
    }

    [Fact]
    public void EventPageOpensInTheBrowser()
    {
        Assert.Contains("https://racehub.example/event/" + WebsiteServer.ClubNight + "/", File.ReadAllLines(Path.Combine(sessions.Work, "opened.log")));
    }
}
