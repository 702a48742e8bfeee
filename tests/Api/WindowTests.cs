/*
 * Drives the host program's window through the API: tabs, scenes on the Live tab, view switches,
 * replay, channel groups, named commands, events, sounds, OBS and settings. Many checks read side
 * effects from Server.DataDirectory, such as the Sound and OBS logs read by Log, the exported
 * pbs.csv, ObsConfig.json, the settings JSON and an Event.json copied into place. Opening another
 * event and restarting take effect later, so those tests poll the root route (up to 50 tries, 100
 * ms apart) until the change shows before asserting.
 */
using System.Net;
using Xunit;

namespace Backend.Tests.Api;

/// <summary>The Interface, Sound, OBS and Settings routes, through the host program's window.</summary>
public class WindowTests : ApiTest
{
    /// <summary>
    /// Returns the whole text of log/&lt;name&gt;.log. When the file does not exist it returns "",
    /// so Assert.Contains fails with a message rather than File.ReadAllText throwing.
    /// </summary>
    private string Log(string name)
    {
        // The log files sit in a "log" folder under the server's data directory, one file per
        // name.
        string file = Path.Combine(Server.DataDirectory, "log", name + ".log");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    [Fact]
    public void AppStateShowsTheWindow()
    {
        // A fresh app opens on the Rounds tab, shows 10 tabs, and has Replay disabled because no
        // race has been flown yet.
        var app = Ok("GET", "app");
        Assert.Equal("Rounds", (string)app["tab"]);
        Assert.Equal(10, app["tabs"].Count());
        Assert.False((bool)app["tabs"].Single(t => (string)t["name"] == "Replay")["enabled"]);
        Assert.Equal("Auto", (string)app["scenes"].First());
        Assert.Equal("Commentators", (string)app["scenes"].Last());
        // With no current race the only button is Next.
        Assert.Equal(new[] { "Next" }, app["buttons"].Select(b => (string)b));
        Assert.Equal("Manual", (string)app["timingSystems"].Single()["type"]);

        AddPilots("Ann");
        Ok("POST", "races", new { pilots = new[] { new { pilot = "Ann" } }, makeCurrent = true }, HttpStatusCode.Created);
        // Making a race current adds Start to the buttons.
        Assert.Contains("Start", Ok("GET", "app")["buttons"].Select(b => (string)b));
    }

    [Fact]
    public void TabsAreSwitchedByName()
    {
        // Tab names match regardless of case, and the reply gives the canonical name.
        Assert.Equal("Lap Records", (string)Ok("PUT", "app/tab", new { tab = "lap records" })["tab"]);
        Assert.Equal(HttpStatusCode.NotFound, Send("PUT", "app/tab", new { tab = "Shop" }).Status);
        // Replay is refused with 409 here, and so is RSSI Analyser, while an unknown tab gives 404
        // and a blank name gives 400.
        Assert.Equal(HttpStatusCode.Conflict, Send("PUT", "app/tab", new { tab = "Replay" }).Status);
        Assert.Equal(HttpStatusCode.Conflict, Send("PUT", "app/tab", new { tab = "RSSI Analyser" }).Status);
        Assert.Equal(HttpStatusCode.BadRequest, Send("PUT", "app/tab", new { tab = " " }).Status);
    }

    [Fact]
    public void ScenesAreShownOnTheLiveTab()
    {
        // Choosing a scene also moves to the Live tab. "race results" resolves to RaceResults.
        var app = Ok("PUT", "app/scene", new { scene = "race results" });
        Assert.Equal(("Live", "RaceResults"), ((string)app["tab"], (string)app["scene"]));
        Assert.Equal("Commentators", (string)Ok("PUT", "app/scene", new { scene = "Commentators" })["scene"]);
        // Auto comes back as a concrete scene, which is EventStatus in this state.
        Assert.Equal("EventStatus", (string)Ok("PUT", "app/scene", new { scene = "Auto" })["scene"]);
        Assert.Equal(HttpStatusCode.NotFound, Send("PUT", "app/scene", new { scene = "Drone Cam" }).Status);
    }

    [Fact]
    public void ViewSwitchesChange()
    {
        var app = Ok("PATCH", "app/view", new { pilotListVisible = false, subtitlesEnabled = true, muteTts = true });
        // PATCH changes only the fields it is sent, so wormVisible stays true.
        Assert.Equal((false, true, true, true), ((bool)app["pilotListVisible"], (bool)app["wormVisible"], (bool)app["subtitlesEnabled"], (bool)app["muteTts"]));
        Ok("POST", "sound/play", new { sound = "say", text = "Quiet please" });
        // With muteTts set, a say is logged as muted speech instead of spoken.
        Assert.Contains("muted speech: Quiet please", Log("Sound"));
        // The toggle command flips pilotListVisible back from the false set above.
        Assert.True((bool)Ok("POST", "app/commands/toggle-pilot-list")["pilotListVisible"]);
        // SendText posts the body as raw text. A JSON array instead of an object gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, Server.SendText("PATCH", "app/view", "[true]").Status);
    }

    [Fact]
    public void ARaceThatRanIsReplayed()
    {
        AddPilots("Ann", "Ben");
        string flown = AddRace("Ann"), next = AddRace("Ben");
        // A race that has not been flown cannot be replayed (409).
        Assert.Equal(HttpStatusCode.Conflict, Send("POST", "app/replay", new { raceId = flown }).Status);
        Fly(flown, new Dictionary<string, int[]> { ["Ann"] = new[] { 1000 } });
        var app = Ok("POST", "app/replay", new { raceId = flown });
        // Replay opens the Replay tab and turns on replayAvailable.
        Assert.Equal(("Replay", true), ((string)app["tab"], (bool)app["replayAvailable"]));

        Ok("PUT", "race-control/current", new { raceId = next });
        Ok("POST", "race-control/start");
        while ((string)Ok("GET", "race-control")["state"] != "running") Thread.Sleep(50);
        // While another race is running, replay gives 409.
        Assert.Equal(HttpStatusCode.Conflict, Send("POST", "app/replay", new { raceId = flown }).Status);
        Assert.Equal(HttpStatusCode.NotFound, Send("POST", "app/replay", new { raceId = Guid.NewGuid() }).Status);
    }

    [Fact]
    public void ChannelGroupsAreToggledByNumber()
    {
        // Groups are numbered from 1 to 8: 9 is not found (404) and 0 is invalid (400). The
        // command form toggle-channel-group-8 is accepted too.
        Ok("POST", "app/channel-groups/1/crashed-out");
        Ok("POST", "app/commands/toggle-channel-group-8");
        Assert.Equal(HttpStatusCode.NotFound, Send("POST", "app/channel-groups/9/crashed-out").Status);
        Assert.Equal(HttpStatusCode.BadRequest, Send("POST", "app/channel-groups/0/crashed-out").Status);
    }

    [Fact]
    public void CommandsAreListedAndRun()
    {
        // Command names are lowercase and hyphenated, and tabs and scenes get tab- and scene-
        // prefixed commands.
        var commands = Ok("GET", "app/commands").Select(c => (string)c["name"]).ToList();
        Assert.Contains("start", commands);
        Assert.Contains("tab-laprecords", commands);
        Assert.Contains("scene-raceresults", commands);
        Assert.Contains("export-pbs", commands);

        AddPilots("Ann");
        AddRace("Ann");
        Ok("POST", "app/commands/next-unfinished-race");
        // Only one race exists, so next-unfinished-race makes Race 1-1 current.
        Assert.Equal("Race 1-1", (string)Ok("GET", "races/current")["name"]);
        Ok("POST", "app/commands/start");
        // Start leaves race control in starting, not running, right after the call.
        Assert.Equal("starting", (string)Ok("GET", "race-control")["state"]);
        Ok("POST", "app/commands/export-pbs");
        // The export writes pbs.csv with a header that starts with the quoted field "Pilot".
        Assert.StartsWith("\"Pilot\"", File.ReadAllText(Path.Combine(Server.DataDirectory, "pbs.csv")));
        Assert.Equal(HttpStatusCode.NotFound, Send("POST", "app/commands/make-coffee").Status);
    }

    [Fact]
    public void EventsAreListedAndOpened()
    {
        var first = Ok("GET", "app/events").Single();
        Assert.True((bool)first["open"]);
        // A second event in the data directory: a copy of the first under a new id.
        string id = (string)first["id"], other = Guid.NewGuid().ToString();
        string folder = Path.Combine(Server.DataDirectory, "events");
        Directory.CreateDirectory(Path.Combine(folder, other));
        // The copy swaps both the event id and the event name, so the new folder reads as a
        // separate event named Second.
        File.WriteAllText(Path.Combine(folder, other, "Event.json"),
            File.ReadAllText(Path.Combine(folder, id, "Event.json")).Replace(id, other).Replace((string)first["name"], "Second"));
        Assert.Equal(2, Ok("GET", "app/events").Count());

        Ok("POST", $"app/events/{other}/open");
        // Opening an event completes later, so this polls the root route's eventId for up to about
        // 5 s.
        for (int i = 0; i < 50 && (string)Server.Send("GET", "")!.Body?["eventId"] != other; i++) Thread.Sleep(100);
        Assert.Equal("Second", (string)Ok("GET", "event")["name"]);
        // An event id with no folder gives 404.
        Assert.Equal(HttpStatusCode.NotFound, Send("POST", $"app/events/{Guid.NewGuid()}/open").Status);
    }

    [Fact]
    public void SoundsArePlayedAndStopped()
    {
        var sounds = Ok("GET", "sound")["sounds"].Select(s => (string)s).ToList();
        Assert.Contains("custom5", sounds);
        // The sound list leaves out None, and names are listed in lowercase, such as custom5.
        Assert.DoesNotContain("None", sounds);

        Ok("POST", "sound/play", new { sound = "say", text = "Pilots to the start line" });
        Ok("POST", "sound/play", new { sound = "Custom2" });
        Ok("POST", "sound/stop");
        Assert.Contains("say: Pilots to the start line", Log("Sound"));
        // The stop is logged against the sound that was playing, with its name as it was sent
        // (Custom2).
        Assert.Contains("stop: Custom2", Log("Sound"));
        Assert.Equal(HttpStatusCode.NotFound, Send("POST", "sound/play", new { sound = "boing" }).Status);
        Assert.Equal(HttpStatusCode.BadRequest, Send("POST", "sound/play", new { sound = "say" }).Status);
        // An unknown sound gives 404, say without text gives 400, and untilRaceStart is refused
        // with 409 in this state.
        Assert.Equal(HttpStatusCode.Conflict, Send("POST", "sound/play", new { sound = "untilRaceStart" }).Status);

        AddPilots("Ann");
        Fly(AddRace("Ann"), new Dictionary<string, int[]> { ["Ann"] = new[] { 2000 } });
        Ok("POST", "sound/play", new { sound = "timeRemaining" });
        // After Ann's race is flown, timeRemaining announces 0 seconds for Race 1-1.
        Assert.Contains("say: 0 seconds remaining in Race 1-1", Log("Sound"));
    }

    [Fact]
    public void ObsIsSetUpAndDriven()
    {
        Assert.False((bool)Ok("GET", "obs")["enabled"]);
        // While OBS is disabled, scene changes give 409.
        Assert.Equal(HttpStatusCode.Conflict, Send("PUT", "obs/scene", new { scene = "Race" }).Status);
        var rule = new { trigger = "PointsTab", action = "scene", scene = "Leaderboard" };
        var rules = new[] { rule, new { trigger = "RaceStart", action = "scene", scene = "Start Line" } };
        var config = Ok("PUT", "obs/config", new { enabled = true, host = "localhost", port = 4455, password = "hunter22", rules });
        // The reply masks the password as eight asterisks, while ObsConfig.json holds the value
        // that was sent.
        Assert.Equal("********", (string)config["password"]);
        // A rule with an unknown action makes the whole config request fail with 400.
        Assert.Equal(HttpStatusCode.BadRequest, Send("PUT", "obs/config", new { enabled = true, host = "localhost", port = 4455, rules = new[] { new { trigger = "PointsTab", action = "explode" } } }).Status);
        Assert.Contains("hunter22", File.ReadAllText(Path.Combine(Server.DataDirectory, "ObsConfig.json")));
        Assert.True((bool)Ok("GET", "obs")["connected"]);

        // Trigger names match regardless of case, so pointstab runs the PointsTab rule.
        Ok("POST", "obs/trigger", new { trigger = "pointstab" });
        Assert.Contains("scene Leaderboard", Log("OBS"));
        // A race started through the API runs the RaceStart rules.
        AddPilots("Ann");
        Ok("POST", "races", new { pilots = new[] { new { pilot = "Ann" } }, makeCurrent = true }, HttpStatusCode.Created);
        Ok("POST", "race-control/start");
        // Starting a race through race control runs the RaceStart rule.
        Assert.Contains("scene Start Line", Log("OBS"));
        Ok("PUT", "obs/scene", new { scene = "Race Cam" });
        Ok("POST", "obs/hotkey", new { name = "OBSBasic.StartRecording" });
        Ok("POST", "obs/filter", new { source = "Camera", filter = "Blur", enabled = true });
        // The scene list holds every scene used so far, sorted alphabetically.
        Assert.Equal(new[] { "Leaderboard", "Race Cam", "Start Line" }, Ok("GET", "obs/scenes")["items"].Select(i => (string)i));
        Assert.Equal(new[] { "OBSBasic.StartRecording" }, Ok("GET", "obs/hotkeys")["items"].Select(i => (string)i));
        Assert.Equal(new[] { "Blur" }, Ok("GET", "obs/filters")["items"].Select(i => (string)i));
        // An unknown list kind gives 404.
        Assert.Equal(HttpStatusCode.NotFound, Send("GET", "obs/windows").Status);

        Assert.False((bool)Ok("PATCH", "obs", new { active = false })["active"]);
        // When OBS is made inactive, a known trigger gives 409, while an unknown trigger still
        // gives 404.
        Assert.Equal(HttpStatusCode.Conflict, Send("POST", "obs/trigger", new { trigger = "PointsTab" }).Status);
        Assert.Equal(HttpStatusCode.NotFound, Send("POST", "obs/trigger", new { trigger = "Lunch" }).Status);
    }

    [Fact]
    public void SettingsAreDescribedReadAndChanged()
    {
        var groups = Ok("GET", "settings");
        Assert.Equal(new[] { "General", "Website" }, groups.Select(g => (string)g["name"]));
        var field = groups[0]["fields"].Single(f => (string)f["name"] == "raceControl");
        // Field names are camelCase, with a label, a type and a needsRestart flag. raceControl
        // needs a restart.
        Assert.Equal(("HTTP Server race controls enabled", "boolean", true), ((string)field["label"], (string)field["type"], (bool)field["needsRestart"]));
        Assert.Equal("Time Between Races Seconds", (string)groups[0]["fields"].Single(f => (string)f["name"] == "timeBetweenRacesSeconds")["label"]);

        var result = Ok("PATCH", "settings/general", new { raceControl = false, autoRunner = false });
        // needsRestart is true because raceControl changed, and changed names only raceControl.
        Assert.Equal((true, "raceControl"), ((bool)result["needsRestart"], (string)result["changed"].Single()));
        // The saved JSON uses PascalCase keys.
        Assert.Contains("\"RaceControl\": false", File.ReadAllText(Path.Combine(Server.DataDirectory, "settings", "GeneralSettings.json")));
        Ok("PATCH", "settings/website", new { username = "ann", password = "s3cret!" });
        // Reading the website settings back masks the password.
        Assert.Equal("********", (string)Ok("GET", "settings/website")["password"]);
        Assert.Equal(HttpStatusCode.BadRequest, Send("PATCH", "settings/general", new { colour = "red" }).Status);
        // An unknown field gives 400 and an unknown group gives 404.
        Assert.Equal(HttpStatusCode.NotFound, Send("GET", "settings/audio").Status);

        // Race control goes off once the event is reloaded.
        Ok("POST", "app/restart");
        // The restart reloads the event later, so this polls raceControlEnabled until it is false.
        // After that, race-control routes give 403.
        for (int i = 0; i < 50 && (bool)Server.Send("GET", "").Body?["raceControlEnabled"] != false; i++) Thread.Sleep(100);
        Assert.Equal(HttpStatusCode.Forbidden, Send("POST", "race-control/next").Status);
    }
}
