/*
 * Drives the event, channel, pilot and round routes of a fresh host over HTTP and checks both the
 * returned JSON and what the host keeps. What it keeps includes a saved event file, a pilot
 * database that outlives removal from the event, and rounds whose deletion takes their races with
 * them. Each test gets its own host through the base class, so names such as Ann and Ben never
 * clash across tests.
 */
using System.Net;
using Xunit;

namespace Backend.Tests.Api;

public class EventTests : ApiTest
{
    [Fact]
    public void EventIsReadChangedAndKeptOnDisk()
    {
        // The whole changed event comes back in the answer, so each field sent is compared against
        // it at once; raceLengthSeconds is read as a double to match 120.0.
        var ev = Ok("PATCH", "event", new { name = "Club Champs", laps = 3, pbLaps = 2, raceLengthSeconds = 120, eventType = "TimeTrial" });
        Assert.Equal(("Club Champs", 3, 2, 120.0, "TimeTrial"), ((string)ev["name"], (int)ev["laps"], (int)ev["pbLaps"], (double)ev["raceLengthSeconds"], (string)ev["eventType"]));
        Assert.Equal("Club Champs", (string)Ok("GET", "event")["name"]);
        // The event file may sit in any subfolder of the data directory; Single also fails the
        // test if there is none or more than one.
        Assert.Contains("Club Champs", File.ReadAllText(Directory.GetFiles(Server.DataDirectory, "Event.json", SearchOption.AllDirectories).Single()));

        // Raw text goes through SendText so the body is not JSON at all; 5000 laps is expected to
        // be out of range.
        Assert.Equal(HttpStatusCode.BadRequest, Server.SendText("PATCH", "event", "not json").Status);
        Assert.Equal(HttpStatusCode.BadRequest, Send("PATCH", "event", new { laps = 5000 }).Status);
        var (status, refused) = Send("PATCH", "event", new { eventType = "None" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // The error text must hold a semicolon, or Split(';')[1] throws; the part after it must
        // not name None.
        Assert.DoesNotContain("None", ((string)refused["error"]).Split(';')[1]);
    }

    [Fact]
    public void ChannelsAreListedAndSet()
    {
        // A fresh event starts with eight channels. The second entry is given as a number rather
        // than a label and is expected back as F1, both in the event and in the channel list.
        Assert.Equal(8, Ok("GET", "channels").Count());
        var ev = Ok("PUT", "event/channels", new { channels = new[] { "R1", "5740", "R8" } });
        Assert.Equal(new[] { "R1", "F1", "R8" }, ev["channels"].Select(c => (string)c["label"]));
        Assert.Equal(new[] { "R1", "F1", "R8" }, Ok("GET", "channels").Select(c => (string)c["label"]));

        // A repeated channel and an unknown label are each refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, Send("PUT", "event/channels", new { channels = new[] { "R1", "R1" } }).Status);
        Assert.Equal(HttpStatusCode.BadRequest, Send("PUT", "event/channels", new { channels = new[] { "Z9" } }).Status);
    }

    [Fact]
    public void PilotsAreAddedListedChangedAndRemoved()
    {
        // Ann is created with a channel and an external id so she can later be found both by ext:7
        // and by the externalId query.
        var ann = Ok("POST", "pilots", new { name = "Ann", channel = "R2", externalId = 7 }, HttpStatusCode.Created);
        AddPilots("Ben");
        Assert.Equal("R2", (string)ann["channel"]["label"]);
        Assert.Equal(new[] { "Ann", "Ben" }, Ok("GET", "pilots").Select(p => (string)p["name"]));
        Assert.Equal("Ann", (string)Ok("GET", "pilots?externalId=7").Single()["name"]);
        Assert.Equal((string)ann["id"], (string)Ok("GET", "pilots/ext:7")["id"]);
        // Names clash ignoring case and surrounding spaces: " ann " is taken to be Ann and refused
        // with 409.
        Assert.Equal(HttpStatusCode.Conflict, Send("POST", "pilots", new { name = " ann " }).Status);

        // A pilot can be addressed by name in the path as well as by id, and the GET below uses
        // the id.
        var changed = Ok("PATCH", "pilots/Ann", new { aircraft = "5 inch", channel = "R4" });
        Assert.Equal(("5 inch", "R4"), ((string)changed["aircraft"], (string)changed["channel"]["label"]));
        Assert.Equal("5 inch", (string)Ok("GET", $"pilots/{ann["id"]}")["aircraft"]);

        string race = AddRace("Ann", "Ben");
        Assert.Equal(race, (string)Ok("GET", "pilots/Ann/races").Single()["id"]);

        // Deleting removes Ben from the event only; the pilot database still lists him, with
        // inEvent false.
        Ok("DELETE", "pilots/Ben");
        Assert.Equal(new[] { "Ann" }, Ok("GET", "pilots").Select(p => (string)p["name"]));
        var database = Ok("GET", "pilots/database");
        Assert.Equal(new[] { ("Ann", true), ("Ben", false) }, database.Select(p => ((string)p["name"], (bool)p["inEvent"])));
        Assert.Equal(HttpStatusCode.NotFound, Send("GET", "pilots/Nobody").Status);
        Assert.Equal(HttpStatusCode.NotFound, Send("GET", $"pilots/{Guid.NewGuid()}").Status);
    }

    [Fact]
    public void RoundsAreAddedRenamedListedAndRemoved()
    {
        // The id of this Practice round is kept for the rename, for the race placed in it and for
        // the delete.
        string first = (string)Ok("POST", "rounds", new { eventType = "Practice" }, HttpStatusCode.Created)["id"];
        var second = Ok("POST", "rounds", new { name = "Heats", externalId = 9001 }, HttpStatusCode.Created);
        // Numbered per race type: Race round 1 after Practice round 1.
        Assert.Equal(1, (int)second["number"]);
        Assert.Equal("Semi Finals", (string)Ok("PATCH", $"rounds/{first}", new { name = "Semi Finals" })["name"]);
        Assert.Equal(new[] { "Semi Finals", "Heats" }, Ok("GET", "rounds").Select(r => (string)r["name"]));
        Assert.Equal("Heats", (string)Ok("GET", "rounds/ext:9001")["name"]);

        AddPilots("Ann", "Ben");
        // A race created in a round takes the round's event type, Practice here.
        var race = Ok("POST", "races", new { roundId = first, pilots = new[] { new { pilot = "Ann" } } }, HttpStatusCode.Created);
        Assert.Equal(first, (string)Ok("GET", $"rounds/{first}/races").Single()["roundId"]);
        Assert.Equal("Practice", (string)race["eventType"]);

        // Deleting a round also deletes its races, so the race made above answers 404 afterwards.
        Ok("DELETE", $"rounds/{first}");
        Assert.Equal(new[] { "Heats" }, Ok("GET", "rounds").Select(r => (string)r["name"]));
        Assert.Equal(HttpStatusCode.NotFound, Send("GET", $"races/{race["id"]}").Status);
        Assert.Equal(HttpStatusCode.NotFound, Send("GET", $"rounds/{first}").Status);
        Assert.Equal(HttpStatusCode.BadRequest, Send("POST", "rounds", new { eventType = "Nonsense" }).Status);
    }
}
