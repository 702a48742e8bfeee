/*
 * Covers races from creation to deletion: line-ups and channels, race control's select, start and
 * stop cycle, crossings turned into laps and results, and the export tables. Races are flown
 * through the base class's Fly, which selects and starts the race, waits for the running state,
 * posts each crossing at its time in ms after the start and stops the race. The lap lengths
 * checked below therefore follow directly from the crossing times given.
 */
using System.Net;
using Xunit;

namespace Backend.Tests.Api;

public class RaceTests : ApiTest
{
    [Fact]
    public void RacesAreCreatedListedChangedResetAndDeleted()
    {
        AddPilots("Ann", "Ben", "Cat");
        // Ann asks for R3 and Ben for no channel; Ben is expected on R2, a channel still free in
        // the race. makeCurrent and externalId make the race findable as races/current and
        // races/ext:5001.
        var race = Ok("POST", "races", new { pilots = new[] { new { pilot = "Ann", channel = "R3" }, new { pilot = "Ben", channel = (string)null } }, makeCurrent = true, externalId = 5001 }, HttpStatusCode.Created);
        string id = (string)race["id"];
        Assert.Equal(new[] { ("Ann", "R3"), ("Ben", "R2") }, race["pilots"].Select(p => ((string)p["name"], (string)p["channel"]["label"])));
        Assert.Equal(id, (string)Ok("GET", "races/current")["id"]);
        Assert.Equal(id, (string)Ok("GET", "races/ext:5001")["id"]);
        // Filters combine: state=pending and pilot=Ann both match this race.
        Assert.Equal(id, (string)Ok("GET", "races?state=pending&pilot=Ann").Single()["id"]);
        Assert.Equal(8, (int)Ok("PATCH", $"races/{id}", new { targetLaps = 8 })["targetLaps"]);

        // Crossings at 2000 and 9000 ms give Ann one lap; reset then clears all laps and returns
        // the race to pending.
        Fly(id, new Dictionary<string, int[]> { ["Ann"] = new[] { 2000, 9000 } });
        Assert.Equal("finished", (string)Ok("GET", $"races/{id}")["state"]);
        var reset = Ok("POST", $"races/{id}/reset");
        Assert.Equal(("pending", 0), ((string)reset["state"], reset["laps"].Count()));

        Ok("DELETE", $"races/{id}");
        Assert.Equal(HttpStatusCode.NotFound, Send("GET", $"races/{id}").Status);
        // Two pilots asking for the same channel are refused, and an unknown state filter is a bad
        // request.
        Assert.Equal(HttpStatusCode.BadRequest, Send("POST", "races", new { pilots = new[] { new { pilot = "Ann", channel = "R1" }, new { pilot = "Cat", channel = "R1" } } }).Status);
        Assert.Equal(HttpStatusCode.BadRequest, Send("GET", "races?state=later").Status);
    }

    [Fact]
    public void LineUpIsSetSeatedAndTrimmed()
    {
        AddPilots("Ann", "Ben", "Cat");
        string id = AddRace("Ann");
        // PUT replaces the whole line-up, so Ann drops out; the POST below adds one pilot, and
        // Dee, not yet a pilot, is added to the event as well.
        var race = Ok("PUT", $"races/{id}/pilots", new[] { new { pilot = "Ben", channel = "R5" }, new { pilot = "Cat", channel = "R6" } });
        Assert.Equal(new[] { "Ben", "Cat" }, race["pilots"].Select(p => (string)p["name"]));
        race = Ok("POST", $"races/{id}/pilots", new { pilot = "Dee", channel = "R8" });
        Assert.Contains("Dee", race["pilots"].Select(p => (string)p["name"]));
        Assert.Contains("Dee", Ok("GET", "pilots").Select(p => (string)p["name"]));
        // Asking for R8, which Dee already holds, is a 409.
        Assert.Equal(HttpStatusCode.Conflict, Send("POST", $"races/{id}/pilots", new { pilot = "Ann", channel = "R8" }).Status);
        // Deleting a seat returns the race; the order of the rest is not relied on, hence OrderBy,
        // and a second delete is 404.
        race = Ok("DELETE", $"races/{id}/pilots/Ben");
        Assert.Equal(new[] { "Cat", "Dee" }, race["pilots"].Select(p => (string)p["name"]).OrderBy(n => n));
        Assert.Equal(HttpStatusCode.NotFound, Send("DELETE", $"races/{id}/pilots/Ben").Status);

        // The selected race is seated as the others are: on any channel free in the race.
        string current = (string)Ok("POST", "races", new { pilots = new[] { new { pilot = "Ann" } }, makeCurrent = true }, HttpStatusCode.Created)["id"];
        race = Ok("PUT", $"races/{current}/pilots", new[] { new { pilot = "Ann", channel = "F2" }, new { pilot = "Ben", channel = "R1" } });
        Assert.Equal(new[] { ("Ann", "F2"), ("Ben", "R1") }, race["pilots"].Select(p => ((string)p["name"], (string)p["channel"]["label"])));
        // Posting a pilot already in the race moves him: Ben goes from R1 to F3 while Ann keeps
        // F2.
        race = Ok("POST", $"races/{current}/pilots", new { pilot = "Ben", channel = "F3" });
        Assert.Equal(new[] { ("Ann", "F2"), ("Ben", "F3") }, race["pilots"].Select(p => ((string)p["name"], (string)p["channel"]["label"])));
    }

    [Fact]
    public void RaceControlSelectsStartsStopsAndCancels()
    {
        AddPilots("Ann", "Ben");
        string first = AddRace("Ann"), second = AddRace("Ben");
        var state = Ok("GET", "race-control");
        // With no race selected the state is none and nextRace is the first race created; starting
        // then has nothing to start and is 409.
        Assert.Equal(("none", first), ((string)state["state"], (string)state["nextRace"]["id"]));
        Assert.Equal(HttpStatusCode.Conflict, Send("POST", "race-control/start").Status);

        // next walks forward through the races in creation order and previous walks back.
        Assert.Equal(first, (string)Ok("POST", "race-control/next")["currentRace"]["id"]);
        Assert.Equal(second, (string)Ok("POST", "race-control/next")["currentRace"]["id"]);
        Assert.Equal(first, (string)Ok("POST", "race-control/previous")["currentRace"]["id"]);

        // During the countdown the current race cannot be swapped; cancel returns to ready, and a
        // second cancel has nothing to cancel.
        Assert.Equal("starting", (string)Ok("POST", "race-control/start")["state"]);
        Assert.Equal(HttpStatusCode.Conflict, Send("PUT", "race-control/current", new { raceId = second }).Status);
        Assert.Equal("ready", (string)Ok("POST", "race-control/cancel")["state"]);
        Assert.Equal(HttpStatusCode.Conflict, Send("POST", "race-control/cancel").Status);

        Ok("POST", "race-control/start");
        while ((string)Ok("GET", "race-control")["state"] != "running") Thread.Sleep(50);
        // Stopping a running race finishes it; a second stop is 409, and selecting null clears the
        // selection back to none.
        Assert.Equal("finished", (string)Ok("POST", "race-control/stop")["state"]);
        Assert.Equal(HttpStatusCode.Conflict, Send("POST", "race-control/stop").Status);
        Assert.Equal("none", (string)Ok("PUT", "race-control/current", new { raceId = (string)null })["state"]);
    }

    [Fact]
    public void LapsAreAddedCorrectedAndMakeTheResults()
    {
        AddPilots("Ann", "Ben");
        string id = AddRace("Ann", "Ben");
        // Ben crosses at 2500, 8000, 15000 and 21000 ms: the first crossing is lap 0, then laps of
        // 5.5, 7.0 and 6.0 s. Ann's 2000, 9000 and 16000 give her two laps, so Ben with three is
        // listed first.
        Fly(id, new Dictionary<string, int[]> { ["Ann"] = new[] { 2000, 9000, 16000 }, ["Ben"] = new[] { 2500, 8000, 15000, 21000 } });

        var laps = Ok("GET", $"races/{id}/laps?pilot=Ben");
        Assert.Equal(new[] { 0, 1, 2, 3 }, laps.Select(l => (int)l["number"]));
        Assert.Equal(new[] { 5.5, 7.0, 6.0 }, laps.Skip(1).Select(l => (double)l["lengthSeconds"]));
        // Seven detections: Ann's three plus Ben's four.
        Assert.Equal(7, Ok("GET", $"races/{id}/detections").Count());
        Assert.Equal(new[] { "Ben", "Ann" }, Ok("GET", $"races/{id}/results").Select(r => (string)r["name"]));

        // Discounting Ben's third crossing merges his laps 2 and 3.
        string third = (string)laps[2]["detectionId"];
        // laps[2] is Ben's 15000 ms crossing; marking it invalid leaves one 13.0 s lap from 8000
        // to 21000 after the 5.5. Making it valid again with validityType Auto is refused.
        var after = Ok("PATCH", $"races/{id}/detections/{third}", new { valid = false, validityType = "Marshall" });
        Assert.Equal(new[] { 5.5, 13.0 }, after["laps"].Where(l => (bool)l["valid"]).Skip(1).Select(l => (double)l["lengthSeconds"]));
        Assert.Equal(HttpStatusCode.BadRequest, Send("PATCH", $"races/{id}/detections/{third}", new { valid = true, validityType = "Auto" }).Status);

        // A correction puts it back as a new crossing 7 s after his second.
        string benId = (string)Ok("GET", "pilots/Ben")["id"];
        // Anchored on the 8000 ms crossing with a 7000 ms offset, the new crossing lands at 15000,
        // which restores 5.5, 7.0 and 6.0. Invalidating an unknown detection id is 400.
        var correction = Ok("POST", $"races/{id}/lap-corrections", new { pilotId = benId, add = new[] { new { anchorDetectionId = (string)laps[1]["detectionId"], offsetMs = 7000 } } });
        Assert.Equal(1, (int)correction["added"]);
        Assert.Equal(new[] { 5.5, 7.0, 6.0 }, correction["laps"].Skip(1).Select(l => (double)l["lengthSeconds"]));
        Assert.Equal(HttpStatusCode.BadRequest, Send("POST", $"races/{id}/lap-corrections", new { pilotId = benId, invalidate = new[] { Guid.NewGuid() } }).Status);

        // A crossing within 250 ms of a valid one is a retry and adds nothing.
        Assert.Empty(Ok("POST", $"races/{id}/laps", new { pilot = "Ann", raceTimeMs = 16100 }, HttpStatusCode.Created)["created"]);
        // A lap without raceTimeMs is a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, Send("POST", $"races/{id}/laps", new { pilot = "Ann" }).Status);

        // Under the event's minimum lap time a crossing ends no lap; the next lap runs from the last counted crossing.
        Ok("PATCH", "event", new { minLapTimeSeconds = 4 });
        // With a 4 s minimum, 19000 is only 3 s after Ann's 16000: the crossing is recorded but
        // her lap list stays at three. 21000 is then timed from 16000, giving 5.0 s.
        Assert.Single(Ok("POST", $"races/{id}/laps", new { pilot = "Ann", raceTimeMs = 19000 }, HttpStatusCode.Created)["created"]);
        Assert.Equal(3, Ok("GET", $"races/{id}/laps?pilot=Ann").Count());
        Ok("POST", $"races/{id}/laps", new { pilot = "Ann", raceTimeMs = 21000 }, HttpStatusCode.Created);
        Assert.Equal(5.0, (double)Ok("GET", $"races/{id}/laps?pilot=Ann").Last()["lengthSeconds"]);
    }

    [Fact]
    public void ExportTablesHoldTheRacesRun()
    {
        AddPilots("Ann", "Ben");
        Ok("PATCH", "event", new { pbLaps = 2 });
        string id = AddRace("Ann", "Ben");
        Fly(id, new Dictionary<string, int[]> { ["Ann"] = new[] { 2000, 9000, 16500 }, ["Ben"] = new[] { 3000 } });

        // Ann's crossings at 2000, 9000 and 16500 give laps of 7.0 and 7.5 s, so her best lap is
        // 7.0 and her best two laps 14.5, shown with one decimal.
        var pbs = Ok("GET", "export/pbs?decimals=1");
        Assert.Equal(new[] { "Pilot", "Best Lap", "Best 2 Laps" }, pbs["columns"].Select(c => (string)c));
        Assert.Equal(new[] { "Ann", "7.0", "14.5" }, pbs["rows"][0].Select(c => (string)c));
        // Raw laps count every crossing, lap 0 included: Ann's three plus Ben's one.
        Assert.Equal(4, Ok("GET", "export/raw-laps")["rows"].Count());
        var results = Ok("GET", "export/race-results");
        // Column 3 of each result row holds the pilot's name, Ann first.
        Assert.Equal(new[] { "Ann", "Ben" }, results["rows"].Select(r => (string)r[3]));
        // An unknown table is 404, and nine decimals is out of range.
        Assert.Equal(HttpStatusCode.NotFound, Send("GET", "export/lap-times").Status);
        Assert.Equal(HttpStatusCode.BadRequest, Send("GET", "export/pbs?decimals=9").Status);
    }
}
