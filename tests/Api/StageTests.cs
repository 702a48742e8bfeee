/*
 * Tests the stage routes end to end over the HTTP API: listing formats, seeding from time-trial
 * laps, building an eight-pilot double-elimination stage, sending its races to race control,
 * taking results back either automatically or through a sync, entering, locking and resetting
 * results by hand, and editing and deleting the stage. The Eight roster and the RaceOf lookup are
 * internal so that other test classes can reuse them. CreateElimination only builds the stage, so
 * each caller adds the Eight pilots first.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.Api;

public class StageTests : ApiTest
{
    /// <summary>
    /// The seeding order: the first round snakes it, so W1-1 gets P1, P4, P5 and P8 and W1-2 gets
    /// the rest.
    /// </summary>
    internal static readonly string[] Eight = { "P1", "P2", "P3", "P4", "P5", "P6", "P7", "P8" };

    /// <summary>
    /// Single throws unless exactly one race has the id, so each lookup also asserts that the race
    /// exists once.
    /// </summary>
    internal static JToken RaceOf(JToken stage, string id) => stage["races"].Single(r => (string)r["id"] == id);

    /// <summary>
    /// With 8 pilots, 4 per race and 2 advancing, the first round is the two winners races W1-1 and
    /// W1-2. The stage id is read from the 201 Created body, and format lets a caller reuse the
    /// same setup under another kind.
    /// </summary>
    internal int CreateElimination(string format = "elimination") =>
        (int)Ok("POST", "stages", new
        {
            name = "Finals", format, pilots = Eight,
            setup = new { eliminationType = "double", finalsFormat = "chase-the-ace", pilotsPerRace = 4, pilotsToAdvance = 2 },
        }, HttpStatusCode.Created)["id"];

    [Fact]
    public void SeedingRanksTheTimeTrialPilotsFastestFirst()
    {
        // The formats route lists the kinds in this fixed order.
        Assert.Equal(new[] { "elimination", "qualifier", "mainsprogression", "ladder", "mains" }, Ok("GET", "stages/formats").Select(f => (string)f["kind"]));
        AddPilots("Ann", "Ben", "Cat");
        string round = (string)Ok("POST", "rounds", new { eventType = "TimeTrial" }, HttpStatusCode.Created)["id"];
        string race = (string)Ok("POST", "races", new { roundId = round, pilots = new[] { new { pilot = "Ann" }, new { pilot = "Ben" } } }, HttpStatusCode.Created)["id"];
        // Times are in milliseconds from the race start. For laps=2, Ben's 1000→7000→15000 gives
        // 14.0 s and Ann's 1000→9000→17000 gives 16.0 s, so Ben is seeded first.
        Fly(race, new Dictionary<string, int[]> { ["Ann"] = new[] { 1000, 9000, 17000 }, ["Ben"] = new[] { 1000, 7000, 15000 } });

        var seeds = Ok("GET", "stages/seeding?laps=2");
        Assert.Equal(new[] { ("Ben", 14.0), ("Ann", 16.0) }, seeds.Select(s => ((string)s["name"], (double)s["bestSeconds"])));
        // pilots=all also lists Cat, who never flew.
        Assert.Equal(3, Ok("GET", "stages/seeding?pilots=all").Count());
        // A round id that does not exist gives 404, not an empty list.
        Assert.Equal(HttpStatusCode.NotFound, Send("GET", $"stages/seeding?round={Guid.NewGuid()}").Status);
    }

    [Fact]
    public void StageIsSentFlownSyncedAndRead()
    {
        AddPilots(Eight);
        int id = CreateElimination();
        // Sending the whole stage sends only the races that are ready, which here is the first
        // round.
        var sent = Ok("POST", $"stages/{id}/send", new { });
        Assert.Equal(new[] { "W1-1", "W1-2" }, sent["sent"].Select(s => (string)s));
        var w11 = RaceOf(sent["stage"], "W1-1");
        Assert.Equal("sent", (string)w11["state"]);
        Assert.Equal(new[] { "P1", "P4", "P5", "P8" }, w11["pilots"].Select(p => (string)p["name"]));
        Assert.All(w11["pilots"], p => Assert.NotNull((string)p["channel"]));

        // The race ends in race control and its result reaches the stage by itself.
        FlyStageRace(w11, "P8", "P5", "P4", "P1");
        // Automatic results are on by default, and the winners are the top two of the flown order
        // (P8, P5), not of the seeds.
        var stage = Ok("GET", $"stages/{id}");
        Assert.Equal(new[] { "P8", "P5" }, RaceOf(stage, "W1-1")["winners"].Select(w => (string)w));

        // With automatic results off, the result waits for a sync.
        Ok("PATCH", $"stages/{id}", new { autoResults = false });
        FlyStageRace(RaceOf(stage, "W1-2"), "P2", "P3", "P6", "P7");
        // With automatic results off, a flown race stays flown and has no result until a sync.
        Assert.Equal("flown", (string)RaceOf(Ok("GET", $"stages/{id}"), "W1-2")["state"]);
        stage = Ok("POST", $"stages/{id}/sync")["stage"];
        Assert.Equal(("finished", "P2"), ((string)RaceOf(stage, "W1-2")["state"], (string)RaceOf(stage, "W1-2")["winners"][0]));
        // The winners of W1-1 and W1-2 fill W2-1 once both results are in.
        Assert.Equal(new[] { "P5", "P8", "P2", "P3" }, RaceOf(stage, "W2-1")["pilots"].Select(p => (string)p["name"]));
        Assert.Equal(8, stage["standings"].Count());
        Assert.NotEmpty(stage["diagrams"][0]["nodes"]);
        // The stage list holds only this stage, and its id is 1.
        Assert.Equal(1, (int)Ok("GET", "stages").Single()["id"]);

        Assert.Equal(HttpStatusCode.NotFound, Send("GET", "stages/99").Status);
        // A non-numeric id gives 400, while an unknown numeric id gives 404.
        Assert.Equal(HttpStatusCode.BadRequest, Send("GET", "stages/first").Status);
    }

    [Fact]
    public void MainsRostersKeepTheirLetters()
    {
        AddPilots(Eight);
        // The rosters are keyed by main letter: Eight[..4] gives P1–P4 to A and Eight[4..] gives
        // P5–P8 to B.
        var stage = Ok("POST", "stages", new { name = "Mains", format = "mains", pilots = Eight, setup = new { mains = new[] { "A", "B" }, mainsRosters = new { A = Eight[..4], B = Eight[4..] } } }, HttpStatusCode.Created);
        // The keys come back as the letters that were sent, in the same order.
        Assert.Equal(new[] { "A", "B" }, ((JObject)stage["setup"]["mainsRosters"]).Properties().Select(p => p.Name));
    }

    [Fact]
    public void ResultsAreEnteredResetLockedAndTheStageChangedAndDeleted()
    {
        AddPilots(Eight);
        int id = CreateElimination();
        var stage = Ok("POST", $"stages/{id}/races/W1-1/result", new { placement = new[] { "P5", "P1", "P4", "P8" } });
        var race = RaceOf(stage, "W1-1");
        // A result entered by hand finishes the race and sets manualLock.
        Assert.Equal(("finished", true), ((string)race["state"], (bool)race["manualLock"]));
        Assert.Equal(new[] { "P5", "P1" }, race["winners"].Select(w => (string)w));
        // A placement that names a pilot who is not in the race gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, Send("POST", $"stages/{id}/races/W1-2/result", new { placement = new[] { "Nobody" } }).Status);
        // W2-1 still waits on W1-2, so a result for it gives 409.
        Assert.Equal(HttpStatusCode.Conflict, Send("POST", $"stages/{id}/races/W2-1/result", new { placement = new[] { "P5" } }).Status);

        // The lock route takes a locked flag, and false clears manualLock.
        stage = Ok("POST", $"stages/{id}/races/W1-1/lock", new { locked = false });
        Assert.False((bool)RaceOf(stage, "W1-1")["manualLock"]);
        stage = Ok("POST", $"stages/{id}/races/W1-1/reset");
        // Reset puts the race back to ready with no winners.
        Assert.Equal(("ready", 0), ((string)RaceOf(stage, "W1-1")["state"], RaceOf(stage, "W1-1")["winners"].Count()));

        stage = Ok("PATCH", $"stages/{id}", new { name = "Open Finals", seatChannels = new[] { "R1", "R3", "R5", "R7" } });
        Assert.Equal(("Open Finals", "R3"), ((string)stage["name"], (string)stage["seatChannels"][1]));
        // A channel the server does not know gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, Send("PATCH", $"stages/{id}", new { seatChannels = new[] { "Q9" } }).Status);
        Ok("POST", $"stages/{id}/races/W1-1/send", new { });
        // Once sent, the race's pilots take the seat channels in seat order.
        Assert.Equal(new[] { "R1", "R3", "R5", "R7" }, RaceOf(Ok("GET", $"stages/{id}"), "W1-1")["pilots"].Select(p => (string)p["channel"]));

        Ok("DELETE", $"stages/{id}");
        Assert.Empty(Ok("GET", "stages"));
        // After the stage is deleted, deleting it again gives 404.
        Assert.Equal(HttpStatusCode.NotFound, Send("DELETE", $"stages/{id}").Status);
    }
}
