using Backend.Tests.Sync;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.UIExtra;

/// <summary>
/// Two sessions of the sync game example (under xvfb-run) against the stand-in website: Ann logs in,
/// downloads and opens Club Night, syncs it, reports a bug and opens its page, with a crash log
/// waiting to be sent; then Bob, of another club, opens the same event and is asked before its
/// ownership moves, and says no.
/// </summary>
public sealed class GameSessions : IDisposable
{
    public WebsiteServer Website { get; } = new WebsiteServer();
    public string Work { get; } = Path.Combine(Path.GetTempPath(), "syncgame-" + Guid.NewGuid().ToString("N"));
    public JObject Ann { get; }
    public JObject Bob { get; }
    public string UiLog => File.ReadAllText(Path.Combine(Work, "log", "UI.log"));

    public GameSessions()
    {
        Directory.CreateDirectory(Path.Combine(Work, "log"));
        File.WriteAllText(Path.Combine(Work, "log", "Crash.log"), "boom at the start line");
        Ann = Run("--login", "ann:secret", "--event", "Club Night", "--bug", "The start button sticks");
        foreach (var logins in Directory.GetFiles(Path.Combine(Work, "Profiles"), "Logins.json", SearchOption.AllDirectories)) File.Delete(logins);
        Bob = Run("--login", "bob:hunter2", "--event", "Club Night", "--ownership", "no");
    }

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

    private string Website(params string[] path) => Path.Combine(new[] { sessions.Website.DataDirectory }.Concat(path).ToArray());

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
        Assert.Contains(files, f => (string)f["Type"] == "RaceResults" && (Guid)f["EventID"] == WebsiteServer.ClubNight);
        Assert.Equal("Sync", (string)sessions.Ann["syncButton"]);

        Assert.Contains("no: This event is currently synchronised with 'Wing Club'", sessions.UiLog);
        Assert.Equal("Sync", (string)sessions.Bob["syncButton"]);
    }

    [Fact]
    public void BugReportAndCrashLogAreSent()
    {
        var reports = Directory.GetFiles(Website("bugreports")).Select(File.ReadAllText).ToList();
        Assert.Contains(reports, r => r.Contains("The start button sticks"));
        Assert.Contains(reports, r => r.Contains("CrashLog:  boom at the start line"));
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
