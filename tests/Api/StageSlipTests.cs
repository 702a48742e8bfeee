using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.Api;

/// <summary>The stage rules that slips broke (shared/gaps/slips.md ST1–ST5).</summary>
public class StageSlipTests : ApiTest
{
    private JToken Stage(int id) => Ok("GET", $"stages/{id}");
    private JToken Send(int id, string race) => StageTests.RaceOf(Ok("POST", $"stages/{id}/races/{Uri.EscapeDataString(race)}/send", new { }), race);

    private int Elimination()
    {
        AddPilots(StageTests.Eight);
        return (int)Ok("POST", "stages", new { name = "Finals", pilots = StageTests.Eight, setup = new { eliminationType = "double", pilotsPerRace = 4, pilotsToAdvance = 2 } }, HttpStatusCode.Created)["id"];
    }

    /// <summary>ST1: a sync reports the races whose results it applied.</summary>
    [Fact]
    public void SyncReportsTheResultsItApplied()
    {
        int id = Elimination();
        Ok("PATCH", $"stages/{id}", new { autoResults = false });
        FlyStageRace(Send(id, "W1-1"), "P1", "P4", "P5", "P8");
        FlyStageRace(Send(id, "W1-2"), "P2", "P3", "P6", "P7");
        var sync = Ok("POST", $"stages/{id}/sync");
        Assert.Equal(new[] { "W1-1", "W1-2" }, sync["applied"].Select(a => (string)a).OrderBy(a => a));
        Assert.Equal("finished", (string)StageTests.RaceOf(sync["stage"], "W1-2")["state"]);
    }

    /// <summary>ST2: a race that ends with none of its pilots timed gives the stage no result.</summary>
    [Fact]
    public void ARaceEndedWithoutResultsIsNotRecorded()
    {
        int id = Elimination();
        FlyStageRace(Send(id, "W1-1"));
        var race = StageTests.RaceOf(Stage(id), "W1-1");
        Assert.Equal("flown", (string)race["state"]);
        Assert.Empty(race["winners"]);
    }

    /// <summary>ST4: a pilot moving up to a higher bracket keeps the channel of the race they flew last.</summary>
    [Fact]
    public void MovingUpKeepsTheChannelFlownLast()
    {
        var pilots = Enumerable.Range(1, 10).Select(i => "P" + i).ToArray();
        AddPilots(pilots);
        int id = (int)Ok("POST", "stages", new { name = "Mains", format = "mainsprogression", pilots, setup = new { pilotsPerMain = 6, bumpUp = 2, pilotsPerRace = 4, pilotsToAdvance = 2 } }, HttpStatusCode.Created)["id"];
        Ok("PATCH", $"stages/{id}", new { autoResults = false });

        var first = Send(id, "B:W1-1");
        Assert.Equal("R5", (string)first["pilots"].Single(p => (string)p["name"] == "P5")["channel"]);
        FlyStageRace(first, "P5", "P8", "P9");
        Ok("POST", $"stages/{id}/races/{Uri.EscapeDataString("B:W1-1")}/result", new { placement = new[] { "P5", "P8", "P9" } });
        foreach (var race in new[] { "B:W1-2", "B:L1-1", "B:W2-1", "B:L2-1" })
            Ok("POST", $"stages/{id}/races/{Uri.EscapeDataString(race)}/result", new { placement = StageTests.RaceOf(Stage(id), race)["pilots"].Select(p => (string)p["name"]) });

        // In the B final the operator moves P5 to R3; P5 wins it and moves up to A.
        var final = Send(id, "B:FINAL");
        string finalRace = (string)final["fpvRaceId"];
        Ok("PUT", $"races/{finalRace}/pilots", final["pilots"].Select(p => new { pilot = (string)p["name"], channel = (string)p["name"] == "P5" ? "R3" : (string)p["channel"] }));
        var order = final["pilots"].Select(p => (string)p["name"]).OrderBy(p => p != "P5").ToArray();
        FlyStageRace(final, order);
        Ok("POST", $"stages/{id}/races/{Uri.EscapeDataString("B:FINAL")}/result", new { placement = order });

        var up = Send(id, "A:W1-1");
        Assert.Equal("R3", (string)up["pilots"].Single(p => (string)p["name"] == "P5")["channel"]);
    }

    /// <summary>ST5: why a result can no longer be changed is told in the host's words.</summary>
    [Fact]
    public void LockedResultNoteUsesTheHostsWords()
    {
        var pilots = Enumerable.Range(1, 6).Select(i => "P" + i).ToArray();
        AddPilots(pilots);
        int id = (int)Ok("POST", "stages", new { name = "Mains", format = "mainsprogression", pilots, setup = new { pilotsPerMain = 4, bumpUp = 2 } }, HttpStatusCode.Created)["id"];
        Ok("POST", $"stages/{id}/races/{Uri.EscapeDataString("B:W1-1")}/result", new { placement = new[] { "P3", "P4", "P5", "P6" } });
        Ok("POST", $"stages/{id}/races/{Uri.EscapeDataString("A:W1-1")}/result", new { placement = new[] { "P1", "P2", "P3", "P4" } });
        Assert.Equal("Bracket A has already started — reset it first", (string)StageTests.RaceOf(Stage(id), "B:W1-1")["note"]);
    }
}
